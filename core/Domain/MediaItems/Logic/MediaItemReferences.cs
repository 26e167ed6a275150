/*
 * Finds and repoints every place a storyboard names a media item. Links walks the storyboard
 * lazily and yields, for each slot, a reference paired with a getter and a setter bound to the
 * live record: To keeps the references whose getter returns the item, and Move writes the new ID
 * through the setter. Links come in a fixed order: the style reference, then each card's five
 * slots, then character sheets with their outfits, props with their states, and locations with
 * their views. Move changes the storyboard in memory only, so the caller must save it.
 */
using TELTATRO.VideoProducerContext.Core.Domain.Storyboards.Logic;
using TELTATRO.VideoProducerContext.Core.Domain.Storyboards.Model;

namespace TELTATRO.VideoProducerContext.Core.Domain.MediaItems.Logic;

/// <summary>One place a storyboard names a media item: the slot (a <see cref="MediaSlotKind"/> name, or CardImage or
/// MadeFrom), the record that holds it (null for the storyboard's style reference) and a label for the person.</summary>
public sealed record MediaItemReference(string Slot, Guid? OwnerID, string Label);

/// <summary>Every slot and made-from link of a storyboard that names a media item.</summary>
public static class MediaItemReferences
{
    /// <summary>Every slot and made-from link naming the item, in storyboard order.</summary>
    public static List<MediaItemReference> To(Storyboard storyboard, Guid mediaItemID) =>
        [.. Links(storyboard).Where(link => link.Get() == mediaItemID).Select(link => link.Reference)];

    /// <summary>Points every slot and made-from link naming the old item at the new one; true when any did.</summary>
    public static bool Move(Storyboard storyboard, Guid oldID, Guid newID)
    {
        var moved = false;
        // A slot holding null never equals a Guid, so empty slots are skipped. Each setter writes
        // only its own field, so changing one link during the loop leaves the remaining links
        // unaffected.
        foreach (var link in Links(storyboard).Where(link => link.Get() == oldID))
        {
            link.Set(newID);
            moved = true;
        }
        // When oldID equals newID, the matching fields are rewritten unchanged and the result is
        // still true.
        return moved;
    }

    /// <summary>
    /// Get and Set capture the record itself, not a copy, so Set changes the storyboard passed to
    /// Move.
    /// </summary>
    private sealed record Link(MediaItemReference Reference, Func<Guid?> Get, Action<Guid?> Set);

    /// <summary>The storyboard's media links, one for each slot of each record.</summary>
    private static IEnumerable<Link> Links(Storyboard storyboard)
    {
        // The lambdas capture this local, so both read and write the base prompt the storyboard
        // held when enumeration reached this point.
        var basePrompt = storyboard.BasePrompt;
        yield return new(new(nameof(MediaSlotKind.StyleReference), null, "style reference"),
            () => basePrompt.StyleReferenceMediaItemID, id => basePrompt.StyleReferenceMediaItemID = id);
        foreach (var card in storyboard.Keyframes)
        {
            var shot = $"shot {card.ShotName()}";
            yield return new(new(nameof(MediaSlotKind.StartImage), card._id, $"start image of {shot}"),
                () => card.ImageMediaItemID, id => card.ImageMediaItemID = id);
            yield return new(new(nameof(MediaSlotKind.EndImage), card._id, $"end image of {shot}"),
                () => card.EndImageMediaItemID, id => card.EndImageMediaItemID = id);
            // The same AssetMediaItemID field is reported under a name that depends on how the
            // card is made: File with the label "file of shot …" for a supplied-file card,
            // otherwise Clip with "clip of shot …".
            var supplied = KeyframeMakings.Of(card) == KeyframeMaking.SuppliedFile;
            yield return new(
                new(supplied ? nameof(MediaSlotKind.File) : nameof(MediaSlotKind.Clip), card._id,
                    supplied ? $"file of {shot}" : $"clip of {shot}"),
                () => card.AssetMediaItemID, id => card.AssetMediaItemID = id);
            // CardImage and MadeFrom are plain strings rather than MediaSlotKind names.
            yield return new(new("CardImage", card._id, $"card image of {shot}"),
                () => card.CardImageMediaItemID, id => card.CardImageMediaItemID = id);
            yield return new(new("MadeFrom", card._id, $"image {shot} is made from"),
                () => card.MadeFromMediaItemID, id => card.MadeFromMediaItemID = id);
        }
        foreach (var sheet in storyboard.CharacterSheets)
        {
            var character = $"character {sheet.Name}";
            yield return new(new(nameof(MediaSlotKind.CharacterSheet), sheet._id, $"sheet of {character}"),
                () => sheet.ImageMediaItemID, id => sheet.ImageMediaItemID = id);
            yield return new(new(nameof(MediaSlotKind.CharacterStarter), sheet._id, $"starter image of {character}"),
                () => sheet.StarterMediaItemID, id => sheet.StarterMediaItemID = id);
            // An outfit's OwnerID is the variant's _id, not the sheet's; prop states and location
            // views likewise name their own record.
            foreach (var variant in sheet.Variants)
                yield return new(new(nameof(MediaSlotKind.Outfit), variant._id, $"outfit {variant.Outfit} of {character}"),
                    () => variant.ImageMediaItemID, id => variant.ImageMediaItemID = id);
        }
        foreach (var prop in storyboard.Props)
        {
            yield return new(new(nameof(MediaSlotKind.Prop), prop._id, $"prop {prop.Name}"),
                () => prop.ImageMediaItemID, id => prop.ImageMediaItemID = id);
            foreach (var state in prop.States)
                yield return new(new(nameof(MediaSlotKind.PropState), state._id, $"prop {prop.Name}, state {state.Name}"),
                    () => state.ImageMediaItemID, id => state.ImageMediaItemID = id);
        }
        foreach (var location in storyboard.Locations)
        {
            yield return new(new(nameof(MediaSlotKind.Location), location._id, $"location {location.Name}"),
                () => location.ImageMediaItemID, id => location.ImageMediaItemID = id);
            foreach (var view in location.Views)
                yield return new(new(nameof(MediaSlotKind.LocationView), view._id, $"location {location.Name}, view {view.Name}"),
                    () => view.ImageMediaItemID, id => view.ImageMediaItemID = id);
        }
    }
}
