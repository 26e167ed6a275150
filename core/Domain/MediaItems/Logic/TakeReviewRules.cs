using System.Globalization;
using TELTATRO.VideoProducerContext.Core.Domain.MediaItems.Model;

namespace TELTATRO.VideoProducerContext.Core.Domain.MediaItems.Logic;

/// <summary>How a take's review reads: which findings count, the verdict they make, and the "Not a problem" marks.</summary>
public static class TakeReviewRules
{
    /// <summary>FixFirst exactly when a finding that counts (not dismissed) is Major; else Pass.</summary>
    public static ReviewVerdict VerdictOf(IEnumerable<ReviewFinding> findings) =>
        findings.Any(finding => finding.DismissedAt is null && finding.Severity == FindingSeverity.Major)
            ? ReviewVerdict.FixFirst
            : ReviewVerdict.Pass;

    /// <summary>The findings that still count: those not marked "Not a problem".</summary>
    public static List<ReviewFinding> Counting(TakeReview review) =>
        [.. review.Findings.Where(finding => finding.DismissedAt is null)];

    /// <summary>The verdict the review's counting findings make now, which may differ from the stored one.</summary>
    public static ReviewVerdict VerdictNow(TakeReview review) => VerdictOf(Counting(review));

    /// <summary>The review with the finding at the index marked "Not a problem" at now (an earlier mark keeps its
    /// date); the stored verdict stays as the reviewer gave it.</summary>
    public static TakeReview Dismiss(TakeReview review, int index, DateTimeOffset now) =>
        Changed(review, index, finding => finding with { DismissedAt = finding.DismissedAt ?? now });

    /// <summary>The review with the finding at the index counting again; a finding not dismissed is left as it is.</summary>
    public static TakeReview Restore(TakeReview review, int index) =>
        Changed(review, index, finding => finding with { DismissedAt = null });

    /// <summary>The clip-checker's measures as plain lines for the agent; null when the take is not a clip or was not
    /// measured.</summary>
    public static List<string>? MeasureLines(TakeReview review, bool isClip)
    {
        if (!isClip || review.Measures is not { } measures)
            return null;
        var culture = CultureInfo.InvariantCulture;
        return
        [
            string.Format(culture, "Length: {0:0.##} seconds", measures.DurationSeconds),
            string.Format(culture, "Frames: {0}", measures.Frames),
            string.Format(culture, "Frame rate: {0:0.##} fps", measures.FramesPerSecond),
            string.Format(culture, "Size: {0}x{1}", measures.Width, measures.Height),
            string.Format(culture, "Motion: mean {0:0.###}, peak {1:0.###} (0 still to 1)", measures.Motion, measures.MotionPeak),
        ];
    }

    private static TakeReview Changed(TakeReview review, int index, Func<ReviewFinding, ReviewFinding> change)
    {
        ArgumentOutOfRangeException.ThrowIfNegative(index);
        ArgumentOutOfRangeException.ThrowIfGreaterThanOrEqual(index, review.Findings.Count);
        List<ReviewFinding> findings = [.. review.Findings];
        findings[index] = change(findings[index]);
        return review with { Findings = findings };
    }
}
