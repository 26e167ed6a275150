/*
 * Carries one defect found in a take as tool input: an optional time in the clip, a severity name
 * and a one-sentence description. Severity and Text start as empty strings rather than null.
 */
using System.ComponentModel;

namespace TELTATRO.VideoProducerContext.AgentTools.Inputs;

/// <summary>
/// One defect in a take.
/// </summary>
[Description("One defect in a take.")]
public sealed class ReviewFindingInput
{
    [Description("Where in the clip the defect is, in seconds from its " +
        "start. Leave it out for a still.")]
    public double? AtSeconds { get; set; }

    [Description("Major (the take must be fixed before anyone sees it) or Minor.")]
    public string Severity { get; set; } = "";

    [Description("What is wrong, in one plain sentence.")]
    public string Text { get; set; } = "";
}
