/*
 * Holds a reviewer's verdict on one take as tool input: the clip checker's report kept as a raw
 * JsonElement, a verdict name, and findings in display order. Verdict and Findings start as an
 * empty string and an empty list.
 */
using System.ComponentModel;
using System.Text.Json;

namespace TELTATRO.VideoProducerContext.AgentTools.Inputs;

/// <summary>
/// The independent reviewer's verdict on one take.
/// </summary>
[Description("The independent reviewer's verdict on one take.")]
public sealed class TakeReviewInput
{
    [Description("The clip-checker's JSON report for a clip, exactly as it " +
        "printed it. Leave it out for a still.")]
    public JsonElement? Measures { get; set; }

    [Description("Pass, or FixFirst. FixFirst exactly when at least one " +
        "finding is Major.")]
    public string Verdict { get; set; } = "";

    [Description("Every defect found, in the order they should be shown. " +
        "Empty for a clean take.")]
    public List<ReviewFindingInput> Findings { get; set; } = [];
}
