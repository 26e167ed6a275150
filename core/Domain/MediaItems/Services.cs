using TELTATRO.VideoProducerContext.Core.Domain.MediaItems.Model;
using TELTATRO.VideoProducerContext.Core.Domain.Presentations.Model;

namespace TELTATRO.VideoProducerContext.Core.Domain.MediaItems;

/// <summary>The independent reviewer of a take: a separate session that sees only the packet.</summary>
public interface ITakeReviewer
{
    Task<TakeReviewOutcome> Review(ReviewPacket packet, CancellationToken token = default);
}

/// <summary>A review that ran, with its verdict, or did not, with the reason.</summary>
public sealed record TakeReviewOutcome(bool Ran, string Reason, TakeReview Review)
{
    public static TakeReviewOutcome DidNotRun(string reason) => new(false, reason, null!);
}

/// <summary>The clip-checker: measures a clip on disk and draws its frame sheet.</summary>
public interface IClipMeasurer
{
    Task<ClipMeasurement> Measure(string path, bool lockedOff, CancellationToken token = default);
}

/// <summary>A measuring that ran, with the frame sheet and the report, or did not, with the reason.</summary>
public sealed record ClipMeasurement(bool Ran, string Reason, string SheetPath, ClipMeasures Measures)
{
    public static ClipMeasurement DidNotRun(string reason) => new(false, reason, null!, null!);
}

/// <summary>The person's rulings on earlier reviews: the findings they marked Not a problem.</summary>
public interface IReviewRulingsSource
{
    Task<IReadOnlyList<string>> For(Guid? projectID, ReviewSubjectKind kind, CancellationToken token = default);
}
