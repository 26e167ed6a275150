/*
 * Applies a partial edit to a Presentation's brief. Text keys are copied as sent, and a null key
 * leaves its field unchanged. The target length, due date and status each have their own clearing
 * or parsing rule. A bad date or status throws only after the earlier fields in ApplyTo have been
 * set.
 */
using System.ComponentModel;
using TELTATRO.VideoProducerContext.AgentTools.Support;
using TELTATRO.VideoProducerContext.Core.Domain.Presentations.Model;

namespace TELTATRO.VideoProducerContext.AgentTools.Inputs;

/// <summary>
/// A presentation's brief. Send only the keys to change; an empty string
/// clears a text key.
/// </summary>
[Description("A presentation's brief. Send only the keys to change; an empty string clears a text key.")]
public sealed class PresentationBriefChanges
{
    [Description("Who the video is for.")]
    public string? Prospect { get; set; }
    [Description("What the video is for.")]
    public string? Purpose { get; set; }
    [Description("Who will watch it.")]
    public string? Audience { get; set; }
    [Description("The day it is due, year-month-day such as 2026-12-01; " +
        "an empty string clears it.")]
    public string? DueDate { get; set; }
    [Description("How long it may run, in seconds; 0 clears it.")]
    public double? TargetSeconds { get; set; }
    [Description("The line that opens the video.")]
    public string? Hook { get; set; }
    [Description("One of the presentation's status names.")]
    public string? Status { get; set; }

    public void ApplyTo(Presentation presentation)
    {
        presentation.Prospect = Prospect ?? presentation.Prospect;
        presentation.Purpose = Purpose ?? presentation.Purpose;
        presentation.Audience = Audience ?? presentation.Audience;
        presentation.Hook = Hook ?? presentation.Hook;
        // Zero or a negative number clears the target. For example, 90 sets 90 seconds, while 0 or
        // -5 sets it to null.
        if (TargetSeconds is { } target)
            presentation.TargetSeconds = target <= 0 ? null : target;
        // A blank string clears the date; any other text must parse, or the call throws.
        if (DueDate != null)
            presentation.DueDate = ReadDate(DueDate);
        // Status changes only when it is sent, and its name is parsed with "status" as the key
        // name.
        if (Status != null)
            presentation.Status = Names.Parse<PresentationStatus>(Status, "status");
    }

    // A typo gets the date asked for rather than ignored.
    private static DateOnly? ReadDate(string text)
    {
        // Null, empty and whitespace-only text all clear the date rather than failing.
        if (string.IsNullOrWhiteSpace(text))
            return null;
        // One-letter M and d accept one or two digits, so "2026-12-1" and " 2026-12-01 " both read
        // as 1 December 2026. The invariant culture keeps the host's locale out of it.
        if (!DateOnly.TryParseExact(text.Trim(), "yyyy-M-d",
            System.Globalization.CultureInfo.InvariantCulture,
            System.Globalization.DateTimeStyles.None, out DateOnly date))
            throw new ModelContextProtocol.McpException(
                $"dueDate \"{text}\" is not a year-month-day date such as 2026-12-01.");
        return date;
    }
}
