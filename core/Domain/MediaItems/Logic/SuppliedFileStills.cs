using TELTATRO.VideoProducerContext.Core.Domain.MediaItems.Model;
using TELTATRO.VideoProducerContext.Core.Domain.Storyboards.Logic;
using TELTATRO.VideoProducerContext.Core.Domain.Storyboards.Model;

namespace TELTATRO.VideoProducerContext.Core.Domain.MediaItems.Logic;

/// <summary>
/// A supplied-file card keeps its picture in the File slot, not as a start image. A still linked as such a card's
/// start image moves to its File slot, and the start image's takes become takes of the File slot.
/// </summary>
public static class SuppliedFileStills
{
    /// <summary>The cards to save and the takes to write for a move; no cards when nothing moved.</summary>
    public sealed record Move(List<Keyframe> Cards, List<MovedTake> Takes);

    /// <summary>One file's take as it is after the move.</summary>
    public sealed record MovedTake(Guid MediaItemID, MediaTake Take);

    /// <summary>For each named supplied-file card with a start image: a copy of the card with the start image in its
    /// File slot and the start image emptied, and each take of the start image renumbered, in order, after the File
    /// slot's takes. Cards that are not on the storyboard, not supplied-file or without a start image are skipped.</summary>
    public static Move MoveToLinkedFile(Storyboard storyboard, IEnumerable<Guid> cardIDs, IEnumerable<MediaItem> rows)
    {
        List<MediaItem> listed = [.. rows];
        var moved = new Move([], []);
        foreach (var cardID in cardIDs.Distinct())
        {
            var card = storyboard.Keyframes.FirstOrDefault(candidate => candidate._id == cardID);
            if (card?.ImageMediaItemID is not Guid still || KeyframeMakings.Of(card) != KeyframeMaking.SuppliedFile)
                continue;

            var copy = card.Copy();
            copy.AssetMediaItemID = still;
            copy.ImageMediaItemID = null;
            // The card no longer has a start image, so its picture baseline goes with it, as TakeTargets.SetLinked does.
            copy.PictureBaseline = null;
            moved.Cards.Add(copy);

            var startImage = new TakeTarget(TakeTargetKind.Keyframe, card._id);
            var file = new TakeTarget(TakeTargetKind.Clip, card._id);
            var number = TakeRecords.NextNumber(file, listed);
            foreach (var row in listed.Where(row => row.Take?.Target == startImage).OrderBy(row => row.Take!.Number))
                moved.Takes.Add(new MovedTake(row._id, row.Take! with { Target = file, Number = number++ }));
        }
        return moved;
    }
}
