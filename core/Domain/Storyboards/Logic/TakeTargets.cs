using TELTATRO.VideoProducerContext.Core.Domain.Storyboards.Model;

namespace TELTATRO.VideoProducerContext.Core.Domain.Storyboards.Logic;

/// <summary>The take shelves of a storyboard: which record each target names and the file linked on it.</summary>
public static class TakeTargets
{
    /// <summary>Whether the record the target names is on the storyboard; false for no target.</summary>
    public static bool Exists(Storyboard storyboard, TakeTarget? target) =>
        target is not null && Record(storyboard, target) is not null;

    /// <summary>The file linked on the target's record; null when none is or the record is gone.</summary>
    public static Guid? LinkedMediaID(Storyboard storyboard, TakeTarget? target) =>
        target is null ? null : Record(storyboard, target) switch
        {
            Keyframe card when target.Kind == TakeTargetKind.Clip => card.AssetMediaItemID,
            { } record => record.ImageMediaItemID,
            _ => null,
        };

    /// <summary>Links a file on the target's record (null empties it). A picture linked on a record stamps the
    /// record's picture-driving text as its baseline; an emptied picture drops the baseline.</summary>
    public static void SetLinked(Storyboard storyboard, TakeTarget target, Guid? mediaItemID)
    {
        var record = Record(storyboard, target)
            ?? throw new InvalidOperationException($"There is no {target.Kind} record {target.SubjectID}.");
        if (record is Keyframe card && target.Kind == TakeTargetKind.Clip)
        {
            card.AssetMediaItemID = mediaItemID;
            return;
        }
        record.ImageMediaItemID = mediaItemID;
        record.PictureBaseline = mediaItemID is null ? null : PictureStamps.Baseline(record);
    }

    /// <summary>Every file id the storyboard links anywhere.</summary>
    public static HashSet<Guid> LinkedAnywhere(Storyboard storyboard)
    {
        IEnumerable<Guid?> ids =
        [
            storyboard.BasePrompt.StyleReferenceMediaItemID,
            .. PictureStamps.Records(storyboard).Select(record => record.ImageMediaItemID),
            .. storyboard.Keyframes.SelectMany(card => new[] { card.EndImageMediaItemID, card.AssetMediaItemID, card.CardImageMediaItemID }),
            .. storyboard.CharacterSheets.Select(sheet => sheet.StarterMediaItemID),
        ];
        return [.. ids.OfType<Guid>()];
    }

    public static CharacterVariant? FindVariant(Storyboard storyboard, Guid variantID) =>
        storyboard.CharacterSheets.SelectMany(sheet => sheet.Variants).FirstOrDefault(variant => variant._id == variantID);

    public static CharacterSheet? OwnerOfVariant(Storyboard storyboard, Guid variantID) =>
        storyboard.CharacterSheets.FirstOrDefault(sheet => sheet.Variants.Any(variant => variant._id == variantID));

    public static PropState? FindState(Storyboard storyboard, Guid stateID) =>
        storyboard.Props.SelectMany(prop => prop.States).FirstOrDefault(state => state._id == stateID);

    public static Prop? OwnerOfState(Storyboard storyboard, Guid stateID) =>
        storyboard.Props.FirstOrDefault(prop => prop.States.Any(state => state._id == stateID));

    public static LocationView? FindView(Storyboard storyboard, Guid viewID) =>
        storyboard.Locations.SelectMany(location => location.Views).FirstOrDefault(view => view._id == viewID);

    public static Location? OwnerOfView(Storyboard storyboard, Guid viewID) =>
        storyboard.Locations.FirstOrDefault(location => location.Views.Any(view => view._id == viewID));

    /// <summary>The record a target names, or null.</summary>
    private static IPictured? Record(Storyboard storyboard, TakeTarget target) => target.Kind switch
    {
        TakeTargetKind.Keyframe or TakeTargetKind.Clip => storyboard.Keyframes.FirstOrDefault(card => card._id == target.SubjectID),
        TakeTargetKind.CharacterCore => storyboard.CharacterSheets.FirstOrDefault(sheet => sheet._id == target.SubjectID),
        TakeTargetKind.Outfit => FindVariant(storyboard, target.SubjectID),
        TakeTargetKind.Location => storyboard.Locations.FirstOrDefault(location => location._id == target.SubjectID),
        TakeTargetKind.LocationView => FindView(storyboard, target.SubjectID),
        TakeTargetKind.Prop => storyboard.Props.FirstOrDefault(prop => prop._id == target.SubjectID),
        TakeTargetKind.PropState => FindState(storyboard, target.SubjectID),
        _ => null,
    };
}
