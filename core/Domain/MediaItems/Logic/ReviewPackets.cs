using TELTATRO.VideoProducerContext.Core.Domain.MediaItems.Model;
using TELTATRO.VideoProducerContext.Core.Domain.Storyboards.Logic;
using TELTATRO.VideoProducerContext.Core.Domain.Storyboards.Model;

namespace TELTATRO.VideoProducerContext.Core.Domain.MediaItems.Logic;

/// <summary>What the independent reviewer is given for one take.</summary>
public static class ReviewPackets
{
    /// <summary>The packet for a start-image or clip take: the shot, the shot's text the take is judged against, the
    /// take's own file and whether the camera is locked off. Rulings are left empty. Throws InvalidOperationException
    /// with the reason when the shot is gone or the take's file is not listed or is missing.</summary>
    public static ReviewPacket For(Storyboard storyboard, MediaTake take, IEnumerable<MediaItem> rows)
    {
        var kind = take.Target.Kind switch
        {
            TakeTargetKind.Keyframe => ReviewSubjectKind.StartImage,
            TakeTargetKind.Clip => ReviewSubjectKind.Clip,
            _ => throw new InvalidOperationException($"a {take.Target.Kind} take is not a start image or a clip."),
        };
        var card = storyboard.Keyframes.FirstOrDefault(candidate => candidate._id == take.Target.SubjectID)
            ?? throw new InvalidOperationException("its shot is no longer on the storyboard.");
        var row = rows.FirstOrDefault(candidate =>
                candidate.Take?.Target == take.Target && candidate.Take.Number == take.Number)
            ?? throw new InvalidOperationException($"take {take.Number} of shot {card.ShotName()} has no file in the media folder.");
        if (row.IsMissing)
            throw new InvalidOperationException($"the file {row.RelativePath} is no longer on disk.");

        return new ReviewPacket(kind, row._id, card.ShotName(), ShotText(card), row.RelativePath, IsLockedOff(card));
    }

    /// <summary>The card's text the take is judged against, one labelled line per field that is written.</summary>
    private static string ShotText(Keyframe card) =>
        string.Join("\n", new (string Label, string? Text)[]
            {
                ("Prompt", card.Prompt),
                ("Motion", card.Motion),
                ("Camera movement", card.CameraMovement),
                ("Captions", card.Captions),
                ("Change from the source", card.ChangeFromSource),
            }
            .Where(field => !string.IsNullOrWhiteSpace(field.Text))
            .Select(field => $"{field.Label}: {field.Text!.Trim()}"));

    /// <summary>The camera does not move: no camera movement written, or one saying locked or static.</summary>
    private static bool IsLockedOff(Keyframe card) =>
        string.IsNullOrWhiteSpace(card.CameraMovement)
        || card.CameraMovement.Contains("locked", StringComparison.OrdinalIgnoreCase)
        || card.CameraMovement.Contains("static", StringComparison.OrdinalIgnoreCase);
}
