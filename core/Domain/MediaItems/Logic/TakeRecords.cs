using TELTATRO.VideoProducerContext.Core.Domain.MediaItems.Model;
using TELTATRO.VideoProducerContext.Core.Domain.Storyboards.Model;

namespace TELTATRO.VideoProducerContext.Core.Domain.MediaItems.Logic;

/// <summary>The take a file becomes when it is linked on a take shelf.</summary>
public static class TakeRecords
{
    /// <summary>The take for a file just linked on the target: numbered one after the highest take of the listed
    /// files on that target (1 for the first), made now, a draft when the target is the clip of a Draft-quality card.</summary>
    public static MediaTake Linked(Storyboard storyboard, TakeTarget target, IEnumerable<MediaItem> rows) =>
        new(target, NextNumber(target, rows))
        {
            IsDraft = target.Kind == TakeTargetKind.Clip
                && storyboard.Keyframes.FirstOrDefault(card => card._id == target.SubjectID)?.ClipQuality == ClipQuality.Draft,
            MadeAt = DateTimeOffset.UtcNow,
        };

    /// <summary>One after the highest take number the listed files hold on the target; 1 when none does.</summary>
    internal static int NextNumber(TakeTarget target, IEnumerable<MediaItem> rows) =>
        rows.Where(row => row.Take?.Target == target).Select(row => row.Take!.Number).DefaultIfEmpty(0).Max() + 1;
}
