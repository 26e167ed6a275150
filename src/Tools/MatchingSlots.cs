using TELTATRO.VideoProducerContext.AgentTools.Support;
using TELTATRO.VideoProducerContext.Core.Domain.Storyboards.Model;
using System;
using System.Collections.Generic;
using System.Linq;

namespace TELTATRO.VideoProducerContext.AgentTools.Tools;

/// <summary>Finds the media slots of a storyboard that hold an item, and the matching slots on another storyboard.</summary>
public static class MatchingSlots
{
    /// <summary>Every slot that holds the given media item.</summary>
    public static List<Slot> Holding(Storyboard storyboard, Guid mediaItemID) => All(storyboard)
        .Where(slot => MediaSlots.Get(storyboard, slot.Kind, slot.OwnerID) == mediaItemID)
        .ToList();

    /// <summary>The named slots on another storyboard with the same kind and label as a source slot.</summary>
    public static List<Slot> MatchesOn(Storyboard target, Slot source)
    {
        // A slot with any blank name part never matches, so blank names are never paired with each
        // other.
        if (!source.HasName)
        {
            return [];
        }

        // Kind and label must both agree, ignoring case: "prop state Lamp, On" matches "prop state
        // lamp, on".
        return All(target)
            .Where(slot => slot.HasName && slot.Kind == source.Kind &&
                           string.Equals(slot.Label, source.Label, StringComparison.OrdinalIgnoreCase))
            .ToList();
    }

    /// <summary>
    /// Shot slots and the style reference are built unnamed, so Holding finds them but MatchesOn
    /// never returns them.
    /// </summary>
    private static IEnumerable<Slot> All(Storyboard storyboard)
    {
        foreach (CharacterSheet sheet in storyboard.CharacterSheets)
        {
            yield return Named(MediaSlotKind.CharacterSheet, sheet._id, "character sheet", sheet.Name);
            yield return Named(MediaSlotKind.CharacterStarter, sheet._id, "starter image of character", sheet.Name);

            foreach (CharacterVariant variant in sheet.Variants)
            {
                yield return Named(MediaSlotKind.Outfit, variant._id, "outfit", sheet.Name, variant.Outfit);
            }
        }

        foreach (Prop prop in storyboard.Props)
        {
            yield return Named(MediaSlotKind.Prop, prop._id, "prop", prop.Name);

            foreach (PropState state in prop.States)
            {
                yield return Named(MediaSlotKind.PropState, state._id, "prop state", prop.Name, state.Name);
            }
        }

        foreach (Location location in storyboard.Locations)
        {
            yield return Named(MediaSlotKind.Location, location._id, "location", location.Name);

            foreach (LocationView view in location.Views)
            {
                yield return Named(MediaSlotKind.LocationView, view._id, "location view", location.Name, view.Name);
            }
        }

        foreach (Keyframe card in storyboard.Keyframes)
        {
            yield return new Slot(MediaSlotKind.StartImage, card._id, "start image of shot " + card.ShotName(), false);
            yield return new Slot(MediaSlotKind.EndImage, card._id, "end image of shot " + card.ShotName(), false);
            yield return new Slot(MediaSlotKind.Clip, card._id, "clip of shot " + card.ShotName(), false);
        }

        // There is one style reference per storyboard, so its owner is Guid.Empty.
        yield return new Slot(MediaSlotKind.StyleReference, Guid.Empty, "style reference", false);
    }

    private static Slot Named(MediaSlotKind kind, Guid ownerID, string what, params string[] names)
    {
        // HasName is true only when every part is non-empty after trimming: sheet "Hero" with
        // outfit " " gives "outfit Hero, " and HasName false. A name never set counts as blank.
        var parts = names.Select(name => (name ?? "").Trim()).ToList();

        return new Slot(kind, ownerID, what + " " + string.Join(", ", parts), parts.All(name => name.Length > 0));
    }

    public sealed record Slot(MediaSlotKind Kind, Guid OwnerID, string Label, bool HasName);
}
