using System.ComponentModel;
using TELTATRO.VideoProducerContext.Core.Domain.Storyboards.Model;

namespace TELTATRO.VideoProducerContext.AgentTools.Inputs;

/// <summary>
/// Line and background colours for a tinted drawing style, as hex colours.
/// </summary>
[Description("Line and background colours for a tinted drawing style, as hex colours.")]
public sealed class TintChanges
{
    public string? LineColour { get; set; }
    public string? BackgroundColour { get; set; }

    /// <summary>
    /// Null keeps a colour. Other text is stored as sent, with no check that it is hex.
    /// </summary>
    public void ApplyTo(LocationTint tint)
    {
        tint.LineColour = LineColour ?? tint.LineColour;
        tint.BackgroundColour = BackgroundColour ?? tint.BackgroundColour;
    }
}
