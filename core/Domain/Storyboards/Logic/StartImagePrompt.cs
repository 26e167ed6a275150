using TELTATRO.FilesContext.Core.Keys;
using TELTATRO.VideoProducerContext.Core.Domain.MediaItems.Model;
using TELTATRO.VideoProducerContext.Core.Domain.Storyboards.Model;
using static TELTATRO.VideoProducerContext.Core.Domain.Storyboards.Logic.PromptText;

namespace TELTATRO.VideoProducerContext.Core.Domain.Storyboards.Logic;

/// <summary>What a card's start image prompt is.</summary>
public enum StartImagePromptKind
{
    /// <summary>The card is not made from a frame: its prompt is the plain text prompt.</summary>
    None,
    /// <summary>The card is made from a frame, but no change from the source is written.</summary>
    UnexplainedChange,
    /// <summary>The source card has no start image yet.</summary>
    SourceHasNoImage,
    /// <summary>The source card, or the source image, is gone or no longer on disk.</summary>
    SourceGone,
    /// <summary>An edit of the source image can be made.</summary>
    Edit,
}

/// <summary>What an attached image shows.</summary>
public enum StartImageAttachmentKind { Source, Character, Outfit, Prop, PropState, Location, LocationView }

/// <summary>The decision for a card's start image: its kind and, when an edit can be made, the frame.</summary>
public sealed record StartImagePromptChoice(StartImagePromptKind Kind, StartImageFrame? Frame = null);

/// <summary>The edit prompt and the images to attach, the source first.</summary>
public sealed record StartImageFrame(string Text, IReadOnlyList<StartImageAttachment> Attachments);

/// <summary>One image to attach; FileName is null and IsOnDisk false when the item has no row.</summary>
public sealed record StartImageAttachment(
    StartImageAttachmentKind Kind, string Label, string? FileName, Guid MediaItemID, bool IsOnDisk);

/// <summary>Start from a frame: a card whose start image is edited from another card's start image or a project image.</summary>
public static class StartImagePrompt
{
    /// <summary>Whether the card is made from a frame and, when it is, whether the edit can be made; rows are the
    /// storyboard's linked media items.</summary>
    public static StartImagePromptChoice Decide(Storyboard storyboard, Keyframe card, List<MediaItem> rows)
    {
        if (card.MadeFromKeyframeID is null && card.MadeFromMediaItemID is null)
            return new(StartImagePromptKind.None);
        var sourceShot = KeyframeMadeFrom.SourceShotOf(storyboard, card);
        if (card.MadeFromKeyframeID is not null && sourceShot is null)
            return new(StartImagePromptKind.SourceGone);
        var sourceID = sourceShot is null ? card.MadeFromMediaItemID : sourceShot.ImageMediaItemID;
        if (sourceID is Guid id && rows.FirstOrDefault(row => row._id == id) is not { IsMissing: false })
            return new(StartImagePromptKind.SourceGone);
        if (Blank(card.ChangeFromSource))
            return new(StartImagePromptKind.UnexplainedChange);
        if (sourceID is null)
            return new(StartImagePromptKind.SourceHasNoImage);

        List<StartImageAttachment> attachments = [];
        string Refer(string phrase, StartImageAttachmentKind kind, string label, Guid? imageID)
        {
            if (imageID is not Guid mediaID)
                return phrase;
            var row = rows.FirstOrDefault(candidate => candidate._id == mediaID);
            attachments.Add(new(kind, label, row is null ? null : RelativePath.Name(row.RelativePath), mediaID, row is { IsMissing: false }));
            return $"{phrase} (attached image {attachments.Count})";
        }

        var source = sourceShot is null ? "a project image" : $"the start image of shot {sourceShot.ShotName()}";
        Refer(source, StartImageAttachmentKind.Source, $"Source: {source}", sourceID);
        var people = Join("; ", card.Characters.Select(onCard => Find(storyboard, onCard) is var (sheet, variant)
            ? variant?.ImageMediaItemID is Guid outfitImage
                ? Refer($"{sheet.Name}, {Named("outfit", variant.Outfit)}", StartImageAttachmentKind.Outfit,
                    $"Outfit: {sheet.Name}, {Named("outfit", variant.Outfit)}", outfitImage)
                : Refer(variant is null ? $"{sheet.Name}" : $"{sheet.Name}, {Named("outfit", variant.Outfit)}",
                    StartImageAttachmentKind.Character, $"Character: {sheet.Name}", sheet.ImageMediaItemID)
            : null));
        var props = Join("; ", card.Props.Select(onCard => Find(storyboard, onCard) is var (prop, state)
            ? state is null
                ? Refer($"{prop.Name}", StartImageAttachmentKind.Prop, $"Prop: {prop.Name}", prop.ImageMediaItemID)
                : Refer($"{prop.Name}, {Named("state", state.Name)}", StartImageAttachmentKind.PropState,
                    $"Prop: {prop.Name}, {Named("state", state.Name)}", state.ImageMediaItemID)
            : null));
        var (location, view) = Place(storyboard, card);
        var place = location is null ? null
            : view?.ImageMediaItemID is Guid viewImage
                ? Refer($"{location.Name}, {Named("view", view.Name)}", StartImageAttachmentKind.LocationView,
                    $"Location: {location.Name}, {Named("view", view.Name)}", viewImage)
                : Refer(view is null ? $"{location.Name}" : $"{location.Name}, {Named("view", view.Name)}",
                    StartImageAttachmentKind.Location, $"Location: {location.Name}", location.ImageMediaItemID);

        var text = Lines(
            $"Edit the first attached image, {source}. Keep everything in it exactly as it is except this change:",
            card.ChangeFromSource,
            card.NoOneOnScreen ? "No one on screen." : Line("On screen", people),
            Line("Props", props),
            Line("Location", place));
        return new(StartImagePromptKind.Edit, new(text, attachments));
    }
}
