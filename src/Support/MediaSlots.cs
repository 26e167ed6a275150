using TELTATRO.VideoProducerContext.Core.Domain.Storyboards.Logic;
using TELTATRO.VideoProducerContext.Core.Domain.Storyboards.Model;
using FileKind = TELTATRO.FilesContext.Core.Files.FileKind;
using MediaItem = TELTATRO.VideoProducerContext.Core.Domain.MediaItems.Model.MediaItem;

namespace TELTATRO.VideoProducerContext.AgentTools.Support;

/// <summary>
/// The slot vocabulary of the agent tools: which file kinds a slot accepts, which slots are
/// a card's own property and which are takes, and how to read, check and write a slot's
/// linked media item on a storyboard.
/// </summary>
public static class MediaSlots
{
    // Card slots are the cards' own picture properties — one value, no history.
    // The other slots are takes.
    public static bool IsCardSlot(MediaSlotKind slot) =>
        slot is MediaSlotKind.StartImage or MediaSlotKind.EndImage
            or MediaSlotKind.Clip or MediaSlotKind.File;

    // Which file kinds a slot takes; RefusalOf gives the reason when it does not.
    public static bool Accepts(MediaSlotKind slot, FileKind kind) =>
        slot switch
        {
            MediaSlotKind.Clip => kind == FileKind.Video,
            MediaSlotKind.File => kind is FileKind.Image or FileKind.Video,
            _ => kind == FileKind.Image,
        };

    /// <summary>
    /// The texts mirror the cases of Accepts, so a slot added to one switch needs a matching case
    /// in the other.
    /// </summary>
    public static string RefusalOf(MediaSlotKind slot) =>
        slot switch
        {
            MediaSlotKind.Clip => "Only a video can be linked as a clip.",
            MediaSlotKind.File => "Only an image or a video can be linked as a shot's file.",
            _ => "Only an image can be linked here.",
        };

    /// <summary>Whether linking here should stamp a picture with the storyboard's style. Clips
    /// and files are not stamped; every other slot is.</summary>
    public static bool IsStyleStamped(MediaSlotKind slot) =>
        slot is not (MediaSlotKind.Clip or MediaSlotKind.File);

    /// <summary>
    /// The refusal for a slot that does not fit the shot's making: a supplied-file shot takes
    /// its picture in File rather than StartImage, and a generated shot has no File slot.
    /// Null when the slot fits.
    /// </summary>
    public static string WrongMakingFor(Storyboard storyboard, MediaSlotKind slot, Guid ownerID)
    {
        // Only StartImage and File depend on how the shot was made; every other slot gets no
        // refusal here.
        if (slot is not (MediaSlotKind.StartImage or MediaSlotKind.File))
            return null;
        var card = storyboard.Keyframes.FirstOrDefault(card => card._id == ownerID);
        // An unknown owner gives no refusal; whether the owner exists is left to Exists.
        if (card == null)
            return null;
        var making = KeyframeMakings.Of(card);
        // Each slot is refused for one making only: StartImage for SuppliedFile and File for
        // Generated. Every other making passes both.
        return slot switch
        {
            MediaSlotKind.StartImage when making == KeyframeMaking.SuppliedFile =>
                $"Shot {card.ShotName()} is a supplied-file shot: its picture or recording goes in the File slot, not StartImage.",
            MediaSlotKind.File when making == KeyframeMaking.Generated =>
                $"Shot {card.ShotName()} is a generated shot: it has no File slot. Use StartImage for its start image and Clip for its clip.",
            _ => null,
        };
    }

    /// <summary>
    /// The take target a slot writes to; null for slots that are not takes.
    /// </summary>
    public static TakeTarget TakeTargetOf(MediaSlotKind slot, Guid ownerID) =>
        slot switch
        {
            MediaSlotKind.StartImage => new TakeTarget(TakeTargetKind.Keyframe, ownerID),
            // File is the same take Clip is — one slot for a shot's recorded take, whatever
            // its making.
            MediaSlotKind.Clip or MediaSlotKind.File => new TakeTarget(TakeTargetKind.Clip, ownerID),
            MediaSlotKind.CharacterSheet => new TakeTarget(TakeTargetKind.CharacterCore, ownerID),
            MediaSlotKind.Outfit => new TakeTarget(TakeTargetKind.Outfit, ownerID),
            MediaSlotKind.Location => new TakeTarget(TakeTargetKind.Location, ownerID),
            MediaSlotKind.LocationView => new TakeTarget(TakeTargetKind.LocationView, ownerID),
            MediaSlotKind.Prop => new TakeTarget(TakeTargetKind.Prop, ownerID),
            MediaSlotKind.PropState => new TakeTarget(TakeTargetKind.PropState, ownerID),
            _ => null,
        };

    /// <summary>
    /// EndImage, CharacterStarter and StyleReference are not takes (TakeTargetOf gives null for
    /// them), so they are looked up directly. The style reference belongs to the storyboard itself,
    /// so any owner id passes.
    /// </summary>
    public static bool Exists(Storyboard storyboard, MediaSlotKind slot, Guid ownerID) =>
        slot switch
        {
            MediaSlotKind.EndImage => storyboard.Keyframes.Any(card => card._id == ownerID),
            MediaSlotKind.CharacterStarter => storyboard.CharacterSheets.Any(sheet => sheet._id == ownerID),
            MediaSlotKind.StyleReference => true,
            _ => TakeTargets.Exists(storyboard, TakeTargetOf(slot, ownerID)),
        };

    /// <summary>
    /// For the three direct slots, null means either an empty slot or a missing owner; call Exists
    /// to tell them apart.
    /// </summary>
    public static Guid? Get(Storyboard storyboard, MediaSlotKind slot, Guid ownerID) =>
        slot switch
        {
            MediaSlotKind.EndImage => storyboard.Keyframes.FirstOrDefault(card => card._id == ownerID)?.EndImageMediaItemID,
            MediaSlotKind.CharacterStarter => storyboard.CharacterSheets.FirstOrDefault(sheet => sheet._id == ownerID)?.StarterMediaItemID,
            MediaSlotKind.StyleReference => storyboard.BasePrompt.StyleReferenceMediaItemID,
            _ => TakeTargets.LinkedMediaID(storyboard, TakeTargetOf(slot, ownerID)),
        };

    /// <summary>
    /// Writes the slot's link — a card's own property, or the take shelf's link. Null clears.
    /// </summary>
    public static void Set(Storyboard storyboard, MediaSlotKind slot, Guid ownerID, Guid? mediaItemID)
    {
        // First throws when no card or sheet has the id, so check the owner with Exists before
        // calling.
        switch (slot)
        {
            case MediaSlotKind.EndImage:
                storyboard.Keyframes.First(card => card._id == ownerID).EndImageMediaItemID = mediaItemID;
                break;
            case MediaSlotKind.CharacterStarter:
                SheetSourceChoice.SetStarter(storyboard.CharacterSheets.First(sheet => sheet._id == ownerID), mediaItemID);
                break;
            case MediaSlotKind.StyleReference:
                storyboard.BasePrompt.StyleReferenceMediaItemID = mediaItemID;
                break;
            default:
                // Clip and File map to the same Clip take, so writing either one replaces the link
                // the other reads.
                TakeTargets.SetLinked(storyboard, TakeTargetOf(slot, ownerID), mediaItemID);
                break;
        }
    }
}

/// <summary>
/// The shape an agent sees for one media item: its file, where it is used on the storyboard,
/// its take details and review, and the style it was made with.
/// </summary>
public static class MediaSummary
{
    public static object Of(MediaItem item, Storyboard storyboard = null)
    {
        // Without a storyboard, uses stay empty, so isUsed is just the stored flag and usedIn is
        // null.
        var uses = storyboard == null
            ? new List<string>()
            : MediaUses.Of(storyboard, item._id).Props.Select(use => use.Label).ToList();
        // These property names are what the agent reads; renaming one changes the tool's output.
        return new
        {
            id = item._id,
            relativePath = item.RelativePath,
            kind = item.Kind,
            caption = item.Caption,
            // Used when linked anywhere or picked up by a prop.
            isUsed = item.IsUsed || uses.Count > 0,
            isMissing = item.IsMissing,
            usedIn = uses.Count == 0 ? null : uses,
            take = item.Take == null ? null : new
            {
                target = item.Take.Target.Kind,
                subject = item.Take.Target.SubjectID,
                number = item.Take.Number,
                whatWasWrong = item.Take.WhatWasWrong,
                isDraft = item.Take.IsDraft,
                ownJudgement = item.Take.OwnJudgement,
                review = ReviewOf(item.Take.Review, isClip: item.Kind == FileKind.Video),
            },
            // Null when no style was stamped on the file.
            usedStyle = string.IsNullOrWhiteSpace(item.StyleStamp?.MadeWith) ? null : item.StyleStamp.MadeWith,
        };
    }

    // The stored verdict next to the verdict computed now, the numbered findings, the
    // measure lines and the faults.
    private static object ReviewOf(Core.Domain.MediaItems.Model.TakeReview review, bool isClip)
    {
        if (review == null)
            return null;
        // Index is the zero-based position in Findings, the number the agent uses to point at a
        // finding. Reordering Findings changes it.
        var findings = review.Findings.Select((finding, index) => new
        {
            index,
            severity = finding.Severity,
            atSeconds = finding.AtSeconds,
            text = finding.Text,
            dismissedAt = finding.DismissedAt,
        }).ToList();
        // The stored verdict and the one computed now can differ; both are sent so the agent can
        // see the gap.
        return new
        {
            verdict = review.Verdict,
            computedVerdict = Core.Domain.MediaItems.Logic.TakeReviewRules.VerdictNow(review),
            reviewedAt = review.ReviewedAt,
            findings,
            measures = Core.Domain.MediaItems.Logic.TakeReviewRules.MeasureLines(review, isClip),
            // Null when nothing was measured.
            faults = review.Measures?.Faults,
        };
    }

    /// <summary>
    /// Whether the item is used on this storyboard: linked anywhere, or picked up by a prop.
    /// </summary>
    public static bool IsUsed(MediaItem item, Storyboard storyboard) =>
        item.IsUsed || MediaUses.Of(storyboard, item._id).Props.Count > 0;
}
