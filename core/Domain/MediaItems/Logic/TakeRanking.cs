using TELTATRO.VideoProducerContext.Core.Domain.MediaItems.Model;

namespace TELTATRO.VideoProducerContext.Core.Domain.MediaItems.Logic;

/// <summary>A reviewed take to rank: its media item and its stored review.</summary>
public sealed record RankedTake(Guid MediaItemID, TakeReview Review);

/// <summary>The application's ranking of reviewed takes of one shot.</summary>
public static class TakeRanking
{
    /// <summary>Best first: the fewest Major findings that count, then the fewest Minor, then the lower motion peak and
    /// mean motion (unmeasured takes after measured ones); ties keep their given order.</summary>
    public static List<RankedTake> Rank(IEnumerable<RankedTake> takes) =>
    [
        .. takes
            .Select(take => (Take: take, Counting: TakeReviewRules.Counting(take.Review)))
            .OrderBy(entry => entry.Counting.Count(finding => finding.Severity == FindingSeverity.Major))
            .ThenBy(entry => entry.Counting.Count(finding => finding.Severity == FindingSeverity.Minor))
            .ThenBy(entry => entry.Take.Review.Measures is null)
            .ThenBy(entry => entry.Take.Review.Measures?.MotionPeak ?? 0)
            .ThenBy(entry => entry.Take.Review.Measures?.Motion ?? 0)
            .Select(entry => entry.Take),
    ];
}
