/*
 * Exposes a storyboard's media pool to an agent as MCP tools: listing files, putting files into
 * slots and clearing them, renaming, relinking, copying between projects, and storing takes,
 * reviews and judgements. Each tool runs inside toolbox.Read or toolbox.Write, loads the
 * storyboard first, and checks every media item against that storyboard's BinFolder through
 * Existing or Resolve before it acts. Slot changes go through WriteSlot, which retries once when
 * another writer saved in between. Linking tools then reload to confirm the slot and call
 * RecordTake, which adds the next take and a style stamp. Optional host services are either
 * swapped for Unavailable implementations in the constructor or checked for null, so that a tool
 * needing them fails with a message.
 */
using System.ComponentModel;
using TELTATRO.VideoProducerContext.AgentTools.Hosting;
using TELTATRO.VideoProducerContext.AgentTools.Inputs;
using TELTATRO.VideoProducerContext.AgentTools.Support;
using TELTATRO.VideoProducerContext.Core.Domain.MediaItems.Commands;
using TELTATRO.VideoProducerContext.Core.Domain.MediaItems.Logic;
using TELTATRO.VideoProducerContext.Core.Domain.MediaItems.Model;
using TELTATRO.VideoProducerContext.Core.Domain.Storyboards.Commands;
using TELTATRO.VideoProducerContext.Core.Domain.Storyboards.Logic;
using TELTATRO.VideoProducerContext.Core.Domain.Storyboards.Model;
using TELTATRO.VideoProducerContext.Core.Media;
using ModelContextProtocol;
using ModelContextProtocol.Server;
using Files = TELTATRO.FilesContext.Core.Files;
using Keys = TELTATRO.FilesContext.Core.Keys;
using Model = TELTATRO.VideoProducerContext.Core.Domain.Storyboards.Model;
using Presentations = TELTATRO.VideoProducerContext.Core.Domain.Presentations;

namespace TELTATRO.VideoProducerContext.AgentTools.Tools;

/// <summary>
/// The media pool: the files of the record's media folder, and the slots that
/// say what each card, character, outfit, location and prop shows.
/// </summary>
[McpServerToolType]
public sealed class MediaTools(
    StoryboardToolbox toolbox,
    IMediaFileRenamer? files = null,
    IMediaFileCopier? copier = null,
    TimeProvider? clock = null
)
{
    /// <summary>
    /// Shared by link_media and clear_media_link as the slot parameter's description. The names are
    /// parsed into MediaSlotKind by Names.Parse, so this text has to follow the enum's member
    /// names.
    /// </summary>
    const string SlotHelp =
        "One of: StartImage, EndImage, Clip (a generated card's), File (a supplied-file card's picture or recording), CharacterSheet, CharacterStarter, Outfit, Prop (a prop's main image), PropState (a prop state's image), Location, LocationView, StyleReference.";

    /// <summary>
    /// Used by every tool whose projectID is optional. A null projectID is passed on to
    /// toolbox.Load and toolbox.Write, and those calls decide which record a null means.
    /// </summary>
    const string ProjectIDHelp =
        "The _id of the project to act on. Leave out to act on this chat's own record; an agent with no record of its own must give it.";

    /// <summary>
    /// Renames files on disk for rename_media_file. When the host gives no renamer, an
    /// UnavailableMediaFileRenamer takes its place, so the field is never null.
    /// </summary>
    readonly IMediaFileRenamer _files = files ?? new UnavailableMediaFileRenamer();
    /// <summary>
    /// Serves as the disk reader as well as the copier. Exists is called by copy_media_to_project,
    /// FreePath and IndexFromDisk, and IndexFromDisk checks for UnavailableMediaFileCopier to
    /// decide whether it can look on disk at all.
    /// </summary>
    readonly IMediaFileCopier _copier = copier ?? new UnavailableMediaFileCopier();
    /// <summary>
    /// The time source for stored reviews and for the date a finding is dismissed. It falls back to
    /// the system clock, and a test can pass a fixed provider.
    /// </summary>
    readonly TimeProvider _clock = clock ?? TimeProvider.System;

    /// <summary>
    /// Read-only tool. It narrows the pool by the free-text filter first and then hands the
    /// remaining rows to MediaListing for its folder, kind, shot, used, since, order and paging
    /// options.
    /// </summary>
    [McpServerTool(Name = "list_media", ReadOnly = true)]
    [Description(
        "Lists the files in the record's media folder: each file's _id, path, kind, caption, whether the plan uses it, its take, the tool it was made with, " +
        "and usedByProps (the prop or prop state it is the image of, such as Prop: Block house, state Finished). Use the _id or the relativePath with link_media. " +
        "With no other argument it lists every file, which on a large pool is too long to read: start with summary, then " +
        "narrow with folder, kind, shot, used and since, order with newestFirst, and page with offset and limit. " +
        "A narrowed reply gives total, offset and, when more files follow, nextOffset."
    )]
    public Task<string> ListMedia(
        [Description("Only files whose path or caption contains this text.")]
            string? filter = null,
        [Description(ProjectIDHelp)] Guid? projectID = null,
        [Description(MediaListing.SummaryHelp)]
            bool? summary = null,
        [Description(MediaListing.FolderHelp)]
            string? folder = null,
        [Description(MediaListing.KindHelp)]
            string? kind = null,
        [Description(MediaListing.ShotHelp)]
            string? shot = null,
        [Description(MediaListing.UsedHelp)]
            bool? used = null,
        [Description(MediaListing.SinceHelp)]
            string? since = null,
        [Description(MediaListing.NewestFirstHelp)]
            bool? newestFirst = null,
        [Description(MediaListing.OffsetHelp)]
            int? offset = null,
        [Description(MediaListing.LimitHelp)]
            int? limit = null,
        CancellationToken token = default
    ) =>
        toolbox.Read(
            "list the media",
            async () =>
            {
                // Only the media under this storyboard's BinFolder is listed, so a project's
                // listing never shows another project's files.
                var storyboard = await toolbox.Load(projectID, token);
                // The filter matches either the path or the caption, ignoring case; a blank or
                // null filter keeps every row. Example: filter "shot-1" keeps frames/shot-1.png
                // and also any file whose caption mentions shot-1.
                var rows = (await toolbox.Media.UnderFolder(storyboard.BinFolder, token)).Where(
                    row =>
                        string.IsNullOrWhiteSpace(filter)
                        || row.RelativePath.Contains(filter, StringComparison.OrdinalIgnoreCase)
                        || row.Caption.Contains(filter, StringComparison.OrdinalIgnoreCase)
                );
                // Null flags become false through == true, so summary and newestFirst count as set
                // only when they are explicitly true.
                var listing = new MediaListing(
                    summary == true,
                    folder,
                    kind,
                    shot,
                    used,
                    since,
                    newestFirst == true,
                    offset,
                    limit
                );
                // With none of the listing options in use, the reply is the whole filtered pool
                // plus the folder, without total or offset fields.
                if (listing.IsPlain)
                {
                    return ToolJson.Of(
                        new
                        {
                            folder = storyboard.BinFolder,
                            media = rows.Select(row => MediaSummary.Of(row, storyboard))
                                .ToList(),
                        }
                    );
                }
                // Otherwise MediaListing builds a reply that can carry total, offset and
                // nextOffset for paging.
                return listing.Reply(storyboard, rows).ToJsonString();
            }
        );

    /// <summary>
    /// Writing tool. The order of checks matters: the slot and owner are checked before the file is
    /// resolved, so a bad slot is refused before a new file is indexed for it.
    /// </summary>
    [McpServerTool(Name = "link_media")]
    [Description(
        "Puts a media file into a slot: a generated card's start image, end image or clip (a video), a supplied-file card's File " +
        "(its picture or recording, an image or a video; StartImage is refused on such a card), " +
        "a character sheet's image or starter image, an outfit's image, a prop's image (slot Prop, the prop's _id), a prop state's image (slot PropState, the state's _id), a location's main image, a view's image, or the style reference. " +
        "Name the file by mediaItemID or by relativePath (a new file is indexed first). Saves at once and returns the slot as stored. A result of a composed prompt becomes the next take for its slot, as on screen. " +
        "Naming a supplied-file card's own start image as its File moves it there as the shot screen's move does: every take of the start image becomes a take of the File slot and the start image slot is emptied."
    )]
    public Task<string> LinkMedia(
        [Description(SlotHelp)] string slot,
        [Description(
            "The _id of the card, character sheet, outfit, prop, prop state, location or view the slot belongs to; not needed for StyleReference."
        )]
            Guid? ownerID = null,
        [Description("The media item's _id from list_media.")] Guid? mediaItemID = null,
        [Description(
            "The file's path as list_media shows it, or its path inside the media folder such as frames/shot-1.png."
        )]
            string? relativePath = null,
        [Description(ProjectIDHelp)] Guid? projectID = null,
        CancellationToken token = default
    ) =>
        toolbox.Write(
            "link the media",
            projectID,
            async () =>
            {
                // Parsing comes first, so an unknown slot name fails before anything is read.
                var kind = Names.Parse<MediaSlotKind>(slot, "slot");
                // StyleReference has a single slot per storyboard, so its owner is Guid.Empty and
                // any ownerID given is ignored. Every other kind needs ownerID.
                var owner = OwnerOf(kind, ownerID);
                var storyboard = await toolbox.Load(projectID, token);
                // Exists has to hold before Get, Set or WriteSlotOnce are used, because
                // WriteSlotOnce looks up a card with First, which throws when the card is missing.
                if (!MediaSlots.Exists(storyboard, kind, owner))
                {
                    throw new McpException(
                        $"There is no record {owner} that has a {kind} slot."
                    );
                }
                // WrongMakingFor returns a message when the slot does not suit how the owner is
                // made, for example StartImage on a supplied-file card, as the tool description
                // says. When it returns null, linking goes on.
                var refusal = MediaSlots.WrongMakingFor(storyboard, kind, owner);
                if (refusal is not null)
                {
                    throw new McpException(refusal);
                }
                // A mediaItemID takes precedence over relativePath. A path for a file that is not
                // listed yet gets indexed here, so this call can add a media item even when a
                // later check refuses the link.
                var row = await Resolve(storyboard, mediaItemID, relativePath, token);
                // Catches a picture sent to Clip on a supplied-file card and gives that shot a
                // clearer message than the general one from Accepts. A video file does not stop
                // here; it goes on to Accepts like any other.
                if (
                    kind == MediaSlotKind.Clip
                    && row.Kind != Files.FileKind.Video
                    && storyboard.Keyframes.FirstOrDefault(card => card._id == owner)
                        is { } motionCard
                    && KeyframeMakings.Of(motionCard) == KeyframeMaking.SuppliedFile
                )
                {
                    throw new McpException(
                        $"Shot {motionCard.ShotName()} is a supplied-file shot: its picture goes in the File slot, not Clip. Nothing was changed."
                    );
                }
                // The general rule that matches the slot kind with the file kind, such as a video
                // for Clip. It runs after the supplied-file check, so that shot-specific message
                // wins.
                if (!MediaSlots.Accepts(kind, row.Kind))
                {
                    throw new McpException(MediaSlots.RefusalOf(kind));
                }
                SuppliedFileStills.Move? moved = null;
                // Only the File slot can trigger the move. MoveStartImage returns null unless the
                // named file is the card's current start image.
                if (kind == MediaSlotKind.File)
                {
                    moved = await MoveStartImage(storyboard, owner, row, token);
                }
                // The move has already saved the card and its takes, so this branch does not call
                // WriteSlot or RecordTake again. It only rereads the slot to confirm it holds the
                // file.
                if (moved is not null)
                {
                    var afterMove = MediaSlots.Get(
                        await toolbox.Load(projectID, token),
                        kind,
                        owner
                    );
                    // On a fresh read, the File slot should now name this file. Anything else
                    // means the move did not reach storage as expected.
                    if (afterMove != row._id)
                    {
                        throw new McpException("The link could not be saved.");
                    }
                    return ToolJson.Of(
                        new
                        {
                            slot = kind,
                            ownerID = owner,
                            mediaItemID = row._id,
                            relativePath = row.RelativePath,
                            takeNumber = moved.Takes.FirstOrDefault(change =>
                                    change.MediaItemID == row._id
                                )
                                ?.Take.Number,
                            startImageTakesMoved = moved.Takes.Count,
                        }
                    );
                }
                // Kept so that RecordTake can put the old link back if storing the take fails.
                var previous = MediaSlots.Get(storyboard, kind, owner);
                await WriteSlot(storyboard, kind, owner, row._id, token);
                // Reread after the save, because WriteSlot may have retried on a fresher copy and
                // another writer may have saved after it.
                var stored = await toolbox.Load(projectID, token);
                var holds = MediaSlots.Get(stored, kind, owner);
                // A mismatch means the save went through but another writer overwrote the slot
                // straight after. The tool reports that instead of recording a take for a link
                // that no longer holds.
                if (holds != row._id)
                {
                    throw new McpException(
                        $"The link was saved, but the {kind} slot read straight after it holds {holds?.ToString() ?? "nothing"}: another writer changed it at the same moment. Read the record, then link again if it is still needed."
                    );
                }
                // Receives the stored storyboard, so TakeRecords numbers the take from the record
                // as saved.
                var take = await RecordTake(stored, kind, owner, row, previous, token);
                return ToolJson.Of(
                    new
                    {
                        slot = kind,
                        ownerID = kind == MediaSlotKind.StyleReference ? null : (Guid?)owner,
                        mediaItemID = row._id,
                        relativePath = row.RelativePath,
                        takeNumber = take?.Number,
                    }
                );
            }
        );

    /// <summary>
    /// Linking tool. It checks every named item, ranks them with TakeRanking, links the winner
    /// through LinkMedia and reports the whole ranking. Any failed check throws before the link, so
    /// nothing is linked.
    /// </summary>
    [McpServerTool(Name = "link_best_take")]
    [Description(
        "Links the best of several reviewed takes of one shot as the shot's clip, through the same link as link_media. The ranking is the application's, never yours: " +
        "the fewest Major findings that still count, then the fewest Minor, then the clip-checker's motion measures, so a take whose finding was marked " +
        "\"Not a problem\" is not penalised for it. Every media item must be a clip take of this shot with a stored review; when one is not, " +
        "nothing is linked and the reply names it. The other takes stay on the shot, and the person can switch to one on the shot screen. " +
        "Saves at once and returns the chosen take and the whole ranking, best first."
    )]
    public Task<string> LinkBestTake(
        [Description(MediaListing.ShotHelp)]
            string shot,
        [Description("The _ids of the takes of the round, from list_media; at least one.")]
            List<Guid> mediaItemIDs,
        [Description(ProjectIDHelp)] Guid? projectID = null,
        CancellationToken token = default
    ) =>
        toolbox.Write(
            "link the best take",
            projectID,
            async () =>
            {
                var storyboard = await toolbox.Load(projectID, token);
                // FindShot turns the shot argument into a card, using the same shot syntax as
                // list_media.
                var card = MediaListing.FindShot(storyboard, shot);
                // A null list is treated as empty and duplicates are removed, so naming the same
                // take twice ranks it only once.
                var ids = (mediaItemIDs ?? []).Distinct().ToList();
                if (ids.Count == 0)
                {
                    throw new McpException("Name at least one take.");
                }
                // Every take of the round has to point at this exact target: the Clip slot of this
                // card.
                var target = new TakeTarget(TakeTargetKind.Clip, card._id);
                var rows = new List<MediaItem>();
                foreach (var id in ids)
                {
                    // Existing throws for an id that is not in this storyboard's media folder,
                    // before the take checks are made.
                    rows.Add(await Existing(storyboard, id, token));
                }
                // Picks out items that are not takes at all, along with takes of another slot or
                // shot. Every offending id is listed in a single message.
                var notTakes = rows.Where(row => row.Take?.Target != target)
                    .Select(row => row._id)
                    .ToList();
                if (notTakes.Count > 0)
                {
                    throw new McpException(
                        $"These media items are not clip takes of shot {card.ShotName()}: {string.Join(", ", notTakes)}. Nothing was linked."
                    );
                }
                // Row.Take is known to be non-null here, because the previous check already
                // refused every row whose take does not target this shot.
                var unreviewed = rows.Where(row => row.Take!.Review is null)
                    .Select(row => row._id)
                    .ToList();
                if (unreviewed.Count > 0)
                {
                    throw new McpException(
                        $"These takes have no stored review, so they cannot be ranked: {string.Join(", ", unreviewed)}. Review them first. Nothing was linked."
                    );
                }
                // The ranking gets only reviewed takes. ranked[0] is the best according to the
                // rules in the tool description: fewest counting Major findings, then fewest
                // counting Minor, then clip measures.
                var ranked = TakeRanking.Rank(
                    rows.Select(row => new RankedTake(row._id, row.Take!.Review!))
                );
                var best = ranked[0];
                // Goes through the full link_media path with its checks, verification and take
                // handling. The winner is already a take of this clip target, so RecordTake keeps
                // its existing take instead of adding a new one.
                await LinkMedia(
                    MediaSlotKind.Clip.ToString(),
                    card._id,
                    best.MediaItemID,
                    null,
                    projectID,
                    token
                );
                // Reread after the link, so the reported take number is the stored one.
                var linked = await Existing(storyboard, best.MediaItemID, token);
                return ToolJson.Of(
                    new
                    {
                        shot = card.ShotName(),
                        mediaItemID = best.MediaItemID,
                        takeNumber = linked.Take?.Number,
                        ranking = ranked
                            .Select(entry =>
                            {
                                // Counting leaves out dismissed findings. The counts below
                                // therefore match what the ranking used, and a finding marked "Not
                                // a problem" is not included.
                                var findings = TakeReviewRules.Counting(entry.Review);
                                return new
                                {
                                    mediaItemID = entry.MediaItemID,
                                    takeNumber = rows.First(row => row._id == entry.MediaItemID)
                                        .Take!.Number,
                                    verdict = TakeReviewRules.VerdictNow(entry.Review).ToString(),
                                    majorFindingsThatCount = findings.Count(finding =>
                                        finding.Severity == FindingSeverity.Major
                                    ),
                                    minorFindingsThatCount = findings.Count(finding =>
                                        finding.Severity == FindingSeverity.Minor
                                    ),
                                };
                            })
                            .ToList(),
                    }
                );
            }
        );

    /// <summary>
    /// Clearing writes null into the slot. Unlike linking, it records no take and does not reread
    /// to confirm, and the file stays listed.
    /// </summary>
    [McpServerTool(Name = "clear_media_link")]
    [Description(
        "Empties a slot, as the Clear button does. A supplied-file card's picture or recording is its File slot. The file stays in the folder. Saves at once."
    )]
    public Task<string> ClearMediaLink(
        [Description(SlotHelp)] string slot,
        [Description(
            "The _id of the record the slot belongs to; not needed for StyleReference."
        )]
            Guid? ownerID = null,
        [Description(ProjectIDHelp)] Guid? projectID = null,
        CancellationToken token = default
    ) =>
        toolbox.Write(
            "clear the link",
            projectID,
            async () =>
            {
                var kind = Names.Parse<MediaSlotKind>(slot, "slot");
                var owner = OwnerOf(kind, ownerID);
                var storyboard = await toolbox.Load(projectID, token);
                if (!MediaSlots.Exists(storyboard, kind, owner))
                {
                    throw new McpException(
                        $"There is no record {owner} that has a {kind} slot."
                    );
                }
                // The making check runs only for the File slot here, so clearing any other slot
                // never meets that refusal.
                if (kind == MediaSlotKind.File)
                {
                    var refusal = MediaSlots.WrongMakingFor(storyboard, kind, owner);
                    if (refusal is not null)
                    {
                        throw new McpException(refusal);
                    }
                }
                // Passing null through WriteSlot gets the same card-save or storyboard-save path,
                // including the one retry, that a link uses.
                await WriteSlot(storyboard, kind, owner, null, token);
                return ToolJson.Of(
                    new
                    {
                        slot = kind,
                        ownerID = kind == MediaSlotKind.StyleReference ? null : (Guid?)owner,
                        cleared = true,
                    }
                );
            }
        );

    /// <summary>
    /// Every id is checked before any change is made.
    /// </summary>
    [McpServerTool(Name = "set_media_used")]
    [Description(
        "Ticks files as used or not used by the plan, as the media pool's Used tick does. Saves at once."
    )]
    public Task<string> SetMediaUsed(
        [Description("The media items' _ids.")] List<Guid> mediaItemIDs,
        [Description("True for used, false for not used.")] bool used,
        [Description(ProjectIDHelp)] Guid? projectID = null,
        CancellationToken token = default
    ) =>
        toolbox.Write(
            "set the used mark",
            projectID,
            async () =>
            {
                var storyboard = await toolbox.Load(projectID, token);
                // Duplicates are removed so that each item is checked and marked only once.
                var ids = mediaItemIDs.Distinct().ToList();
                // The first pass only checks. One unknown id makes the tool throw before any
                // item's mark changes.
                foreach (var id in ids)
                {
                    await Existing(storyboard, id, token);
                }
                // The second pass writes each mark separately. If a write fails here, the items
                // before it keep their new mark.
                foreach (var id in ids)
                {
                    await toolbox.MediaCommands.SetUsed(id, used, token);
                }
                // The count is of distinct ids. Example: [a, a, b] reports 2 files.
                return ToolJson.Of(new { files = mediaItemIDs.Distinct().Count(), used });
            }
        );

    [McpServerTool(Name = "set_media_caption")]
    [Description(
        "Sets what a media file shows (its caption). This is not a shot's captions, the on-screen text in a clip, which update_card sets. Saves at once and returns the media item."
    )]
    public Task<string> SetMediaCaption(
        [Description("The media item's _id.")] Guid mediaItemID,
        [Description("What the file shows.")] string caption,
        [Description(ProjectIDHelp)] Guid? projectID = null,
        CancellationToken token = default
    ) =>
        toolbox.Write(
            "set the caption",
            projectID,
            async () =>
            {
                // The item is checked to be in this storyboard before its caption changes, and
                // read again afterwards so the reply shows the stored caption.
                var storyboard = await toolbox.Load(projectID, token);
                await Existing(storyboard, mediaItemID, token);
                await toolbox.MediaCommands.SetCaption(mediaItemID, caption, token);
                return ToolJson.Of(
                    MediaSummary.Of(await Existing(storyboard, mediaItemID, token))
                );
            }
        );

    /// <summary>
    /// Renaming tool. The media record is renamed first and the file on disk second, and the record
    /// is put back if the disk rename fails, so the record and the disk end up matching in most
    /// failure cases.
    /// </summary>
    [McpServerTool(Name = "rename_media_file")]
    [Description(
        "Renames a media file inside its own folder and keeps every link: the media item keeps its _id, so every start image, end image, clip, character, " +
        "outfit, prop, location, view and style reference that used it still does, and no missing file is listed. newFileName is a file name only, with " +
        "the same extension; it is refused when a file of that name is already there, when the file is missing, or when the name has a folder separator or '..'. " +
        "Nothing is deleted or overwritten. Name the file by mediaItemID or relativePath. Saves at once and returns the old path, the new path and the records that use the file."
    )]
    public Task<string> RenameMediaFile(
        [Description("The new file name, with the extension, no folder.")] string newFileName,
        [Description("The media item's _id from list_media.")] Guid? mediaItemID = null,
        [Description(
            "The file's path as list_media shows it, or its path inside the media folder such as frames/shot-1.png."
        )]
            string? relativePath = null,
        [Description(ProjectIDHelp)] Guid? projectID = null,
        CancellationToken token = default
    ) =>
        toolbox.Write(
            "rename the file",
            projectID,
            async () =>
            {
                var storyboard = await toolbox.Load(projectID, token);
                var row = await Resolve(storyboard, mediaItemID, relativePath, token);
                // The new path keeps the old parent folder. CheckedFileName makes sure the new
                // name has no folder part and keeps the extension.
                var oldPath = row.RelativePath;
                var newPath = Keys.RelativePath.Join(
                    Keys.RelativePath.Parent(oldPath),
                    CheckedFileName(newFileName, oldPath)
                );
                // The comparison is exact, so a change of letter case alone is a real rename and
                // passes this check.
                if (string.Equals(oldPath, newPath, StringComparison.Ordinal))
                {
                    throw new McpException(
                        "The file already has that name. Nothing was changed."
                    );
                }
                // Checking the old file first means a record whose file is missing is refused, not
                // renamed into a second missing path.
                if (!await _files.Exists(oldPath, token))
                {
                    throw new McpException(
                        $"{oldPath} is not on disk, so it cannot be renamed. Nothing was changed."
                    );
                }
                MediaItem? taken;
                // Two refusals: another file on disk has the new name, or another media item
                // already lists that path. The disk check is skipped when the paths differ only in
                // case, because on a store that ignores case the new name would find this same
                // file. The media-list lookup runs only when the disk check did not already
                // refuse.
                if (
                    !string.Equals(oldPath, newPath, StringComparison.OrdinalIgnoreCase)
                    && await _files.Exists(newPath, token)
                    || (taken = await toolbox.Media.ByRelativePath(newPath, token)) is not null
                        && taken._id != row._id
                )
                {
                    throw new McpException(
                        $"A file named {Keys.RelativePath.Name(newPath)} is already in that folder. Nothing was changed."
                    );
                }

                // Captured before the rename. The item keeps its _id, so this list stays correct
                // afterwards and goes into the reply.
                var usedBy = MediaItemReferences.To(storyboard, row._id);
                // The record changes before the file. This ordering is why a disk failure needs
                // PutPathBack.
                await toolbox.MediaCommands.RenameFile(row._id, newPath, token);
                try
                {
                    await _files.Rename(oldPath, newPath, token);
                }
                catch (Exception ex)
                {
                    // When the record was pointed back, both sides name the old file again, and
                    // the original error is rethrown as it is.
                    if (await PutPathBack(row._id, oldPath, token))
                    {
                        throw;
                    }
                    // The record now names a path that is not on disk, so the message tells the
                    // caller how to repair it with relink_media.
                    throw new McpException(
                        $"The file could not be renamed on disk ({ex.Message}), and the media item could not be pointed back at {oldPath}. It now points at {newPath}, which is not on disk, so it is listed as missing. "
                            + $"Repair it with relink_media: oldMediaItemID {row._id}, newMediaItemID the item list_media shows for {oldPath}."
                    );
                }

                // Refresh reconciles the media list with the renamed file. It only logs its
                // failures, so the rename still reports success.
                await Refresh(storyboard, token);
                return ToolJson.Of(
                    new
                    {
                        mediaItemID = row._id,
                        previousPath = oldPath,
                        newPath,
                        usedBy,
                    }
                );
            }
        );

    /// <summary>
    /// Moves every reference from one media item to another in a single command. Both items must
    /// belong to this storyboard and be the same kind of file.
    /// </summary>
    [McpServerTool(Name = "relink_media")]
    [Description(
        "Repairs links after a file was renamed or moved outside the app: moves every reference to the old media item (its start image, end image, clip, " +
        "character, outfit, prop, location, view and style reference slots, and the takes made from it) onto the new media item in one step, and copies the " +
        "old caption when the new item has none. Both must be in this storyboard's media list and the same kind of file. Deletes nothing: the old, missing " +
        "item stays until a delete is confirmed. Saves at once and returns the records moved."
    )]
    public Task<string> RelinkMedia(
        [Description(
            "The _id of the media item the references name now (usually the one flagged missing)."
        )]
            Guid oldMediaItemID,
        [Description("The _id of the media item they should name.")] Guid newMediaItemID,
        [Description(ProjectIDHelp)] Guid? projectID = null,
        CancellationToken token = default
    ) =>
        toolbox.Write(
            "relink the media",
            projectID,
            async () =>
            {
                var storyboard = await toolbox.Load(projectID, token);
                var old = await Existing(storyboard, oldMediaItemID, token);
                var replacement = await Existing(storyboard, newMediaItemID, token);
                // Relinking an item onto itself is refused before anything is written.
                if (old._id == replacement._id)
                {
                    throw new McpException("Name two different media items. Nothing was changed.");
                }
                // The kinds must match: an image cannot take over references that expect a video,
                // and the reverse is refused too.
                if (old.Kind != replacement.Kind)
                {
                    throw new McpException(
                        $"{old.RelativePath} is {old.Kind.ToString().ToLowerInvariant()} and {replacement.RelativePath} is {replacement.Kind.ToString().ToLowerInvariant()}, so one cannot take the other's place. Nothing was changed."
                    );
                }
                // Read before the move, so the reply lists the records that pointed at the old
                // item.
                var moved = MediaItemReferences.To(storyboard, old._id);
                await toolbox.MediaCommands.MoveReferences(old._id, replacement._id, token);
                return ToolJson.Of(
                    new
                    {
                        oldMediaItemID = old._id,
                        newMediaItemID = replacement._id,
                        movedTo = moved,
                        captionCopied = MediaCarryOver
                            .Of(old, replacement)
                            .CopyCaption,
                    }
                );
            }
        );

    [McpServerTool(Name = "set_media_made_with")]
    [Description(
        "Records the image tool an image was made with. Blank clears it. Saves at once and returns the media item."
    )]
    public Task<string> SetMediaMadeWith(
        [Description("The media item's _id.")] Guid mediaItemID,
        [Description("The tool's name as you would type it.")] string madeWith,
        [Description(ProjectIDHelp)] Guid? projectID = null,
        CancellationToken token = default
    ) =>
        toolbox.Write(
            "record the tool",
            projectID,
            async () =>
            {
                // The stamp store is optional. Without it the tool refuses before it loads
                // anything.
                var stamps =
                    toolbox.Stamps
                    ?? throw new McpException("This host does not record which tool made an image.");
                var storyboard = await toolbox.Load(projectID, token);
                await Existing(storyboard, mediaItemID, token);
                await stamps.SetMadeWith(mediaItemID, madeWith, token);
                return ToolJson.Of(
                    MediaSummary.Of(await Existing(storyboard, mediaItemID, token))
                );
            }
        );

    /// <summary>
    /// Writes the person's note about a take. The note is kept separate from the reviewer's verdict
    /// and from the agent's own judgement.
    /// </summary>
    [McpServerTool(Name = "set_take_note")]
    [Description(
        "Writes what the person said was wrong with a take (a media file linked as a result), when asking to try again; it is copied into every later retry prompt for that slot. Your own Right and Wrong lists go in set_take_judgement, not here. The file must already be a take. Saves at once and returns the media item."
    )]
    public Task<string> SetTakeNote(
        [Description("The media item's _id.")] Guid mediaItemID,
        [Description("What was wrong with this take.")] string whatWasWrong,
        [Description(ProjectIDHelp)] Guid? projectID = null,
        CancellationToken token = default
    ) =>
        toolbox.Write(
            "save the take note",
            projectID,
            async () =>
            {
                // Without a take store the tool refuses before any read.
                var takes =
                    toolbox.Takes ?? throw new McpException("This host does not keep takes.");
                var storyboard = await toolbox.Load(projectID, token);
                await Existing(storyboard, mediaItemID, token);
                await takes.SetTakeNote(mediaItemID, whatWasWrong, token);
                return ToolJson.Of(
                    MediaSummary.Of(await Existing(storyboard, mediaItemID, token))
                );
            }
        );

    /// <summary>
    /// Stores a take review. ReviewOf checks the input before the storyboard is loaded, so a bad
    /// review fails without touching the store.
    /// </summary>
    [McpServerTool(Name = "set_take_review")]
    [Description(
        "For the independent shot reviewer's run only: stores its verdict on a take (a start frame or a clip), replacing any earlier review of that take. " +
        "Not for your own judgement of a draft, which goes in set_take_judgement. The verdict is FixFirst exactly when a finding is Major. " +
        "Saves at once and returns the media item with its review."
    )]
    public Task<string> SetTakeReview(
        [Description("The take's media item _id.")] Guid mediaItemID,
        [Description("The verdict, the findings and, for a clip, the clip-checker report.")]
            TakeReviewInput review,
        [Description(ProjectIDHelp)] Guid? projectID = null,
        CancellationToken token = default
    ) =>
        toolbox.Write(
            "save the take review",
            projectID,
            async () =>
            {
                var takes =
                    toolbox.Takes ?? throw new McpException("This host does not keep takes.");
                var stored = ReviewOf(review);
                var storyboard = await toolbox.Load(projectID, token);
                // Only a media item that already carries a take can hold a review. Other items are
                // refused with their id.
                var take =
                    (await Existing(storyboard, mediaItemID, token)).Take
                    ?? throw new McpException(
                        $"The media item {mediaItemID} is not a take, so it cannot be reviewed."
                    );
                // The with-expression keeps the take's other fields and replaces the review
                // completely, so earlier findings and their dismissals are lost.
                await takes.SetTake(mediaItemID, take with { Review = stored }, token);
                return ToolJson.Of(
                    MediaSummary.Of(await Existing(storyboard, mediaItemID, token))
                );
            }
        );

    /// <summary>
    /// Stores the agent's own judgement of a take. It sits next to the reviewer's verdict and is
    /// never merged into it.
    /// </summary>
    [McpServerTool(Name = "set_take_judgement")]
    [Description(
        "Writes your own judgement of a take (a start frame or a clip): your Right and Wrong lists, one item a line, each Wrong item marked Major or Minor. " +
        "It is shown beside the reviewer's verdict on the shot screen, never merged into it, and is never copied into a retry prompt. " +
        "Replaces any earlier judgement of that take; blank clears it. The file must already be a take. Saves at once and returns the media item."
    )]
    public Task<string> SetTakeJudgement(
        [Description("The take's media item _id.")] Guid mediaItemID,
        [Description("Your Right and Wrong lists for this take.")] string judgement,
        [Description(ProjectIDHelp)] Guid? projectID = null,
        CancellationToken token = default
    ) =>
        toolbox.Write(
            "save your judgement of the take",
            projectID,
            async () =>
            {
                var takes =
                    toolbox.Takes ?? throw new McpException("This host does not keep takes.");
                var storyboard = await toolbox.Load(projectID, token);
                var take =
                    (await Existing(storyboard, mediaItemID, token)).Take
                    ?? throw new McpException(
                        $"The media item {mediaItemID} is not a take, so it cannot be judged."
                    );
                await takes.SetTake(
                    mediaItemID,
                    take with
                    {
                        OwnJudgement = (judgement ?? "").Trim(),
                    },
                    token
                );
                return ToolJson.Of(
                    MediaSummary.Of(await Existing(storyboard, mediaItemID, token))
                );
            }
        );

    /// <summary>
    /// Dismissing goes through ChangeFinding. The lambda closes over findingIndex and stamps the
    /// dismissal with _clock.
    /// </summary>
    [McpServerTool(Name = "dismiss_review_finding")]
    [Description(
        "Marks one of a take's review findings \"Not a problem\", as the shot screen's button does: it stays listed with the date, and no longer counts " +
        "toward the verdict. Saves at once and returns the media item with its review."
    )]
    public Task<string> DismissReviewFinding(
        [Description("The take's media item _id.")] Guid mediaItemID,
        [Description("The finding's index as the take's review lists it, 0 for the first.")]
            int findingIndex,
        [Description(ProjectIDHelp)] Guid? projectID = null,
        CancellationToken token = default
    ) =>
        ChangeFinding(
            "dismiss the review finding",
            mediaItemID,
            findingIndex,
            projectID,
            review => TakeReviewRules.Dismiss(review, findingIndex, _clock.GetUtcNow()),
            token
        );

    /// <summary>
    /// Restoring also goes through ChangeFinding and needs no time. Restoring a finding that is not
    /// dismissed leaves it as it is, as the tool description states.
    /// </summary>
    [McpServerTool(Name = "restore_review_finding")]
    [Description(
        "Undoes \"Not a problem\" on one of a take's review findings, as the shot screen's Undo does: the finding counts toward the verdict again. " +
        "A finding that is not dismissed is left as it is. Saves at once and returns the media item with its review."
    )]
    public Task<string> RestoreReviewFinding(
        [Description("The take's media item _id.")] Guid mediaItemID,
        [Description("The finding's index as the take's review lists it, 0 for the first.")]
            int findingIndex,
        [Description(ProjectIDHelp)] Guid? projectID = null,
        CancellationToken token = default
    ) =>
        ChangeFinding(
            "restore the review finding",
            mediaItemID,
            findingIndex,
            projectID,
            review => TakeReviewRules.Restore(review, findingIndex),
            token
        );

    /// <summary>
    /// Shared by the dismiss and restore tools: it loads the take's review, applies the given
    /// change, and saves the take with the changed review.
    /// </summary>
    Task<string> ChangeFinding(
        string action,
        Guid mediaItemID,
        int findingIndex,
        Guid? projectID,
        Func<TakeReview, TakeReview> change,
        CancellationToken token
    ) =>
        toolbox.Write(
            action,
            projectID,
            async () =>
            {
                var takes =
                    toolbox.Takes ?? throw new McpException("This host does not keep takes.");
                var storyboard = await toolbox.Load(projectID, token);
                // Take can be null here. In that case review is null as well and the next
                // statement throws, so take is non-null whenever the later with-expression runs.
                var take =
                    (await Existing(storyboard, mediaItemID, token)).Take;
                var review =
                    take?.Review
                    ?? throw new McpException($"The media item {mediaItemID} has no review.");
                TakeReview changed;
                try
                {
                    // The index is checked by the TakeReviewRules method that is passed in. Its
                    // ArgumentOutOfRangeException is turned into a message giving the finding
                    // count. Example: with 3 findings, index 3 is refused as "numbered from 0".
                    changed = change(review);
                }
                catch (ArgumentOutOfRangeException)
                {
                    throw new McpException(
                        $"The review has {review.Findings.Count} findings, numbered from 0; there is no finding {findingIndex}."
                    );
                }
                await takes.SetTake(mediaItemID, take with { Review = changed }, token);
                return ToolJson.Of(
                    MediaSummary.Of(await Existing(storyboard, mediaItemID, token))
                );
            }
        );

    /// <summary>
    /// Turns the tool input into a stored TakeReview. Each finding is checked, the verdict is
    /// checked against the findings, and the time comes from _clock.
    /// </summary>
    TakeReview ReviewOf(TakeReviewInput review)
    {
        // Null findings become an empty list. Index is the finding's position in the input and is
        // used in every message about it.
        var findings = (review.Findings ?? [])
            .Select(
                (finding, index) =>
                {
                    if (string.IsNullOrWhiteSpace(finding.Text))
                    {
                        throw new McpException($"Finding {index} has no text.");
                    }
                    // The time is optional: a null AtSeconds passes this pattern, and only a
                    // negative value is refused.
                    if (finding.AtSeconds is < 0)
                    {
                        throw new McpException(
                            $"Finding {index} is at {finding.AtSeconds} seconds; a time is 0 or more."
                        );
                    }
                    // The severity is parsed per finding, so an unknown severity names the finding
                    // it came from. The text is stored trimmed.
                    return new ReviewFinding(
                        Names.Parse<FindingSeverity>(
                            finding.Severity,
                            $"Finding {index}'s severity"
                        ),
                        finding.AtSeconds,
                        finding.Text.Trim()
                    );
                }
            )
            .ToList();
        var verdict = Names.Parse<ReviewVerdict>(review.Verdict, "verdict");
        // The verdict is not taken on trust: it has to equal what VerdictOf derives, which is
        // FixFirst exactly when a finding is Major. Example: a single Major finding with any other
        // verdict is refused.
        var expected = TakeReviewRules.VerdictOf(findings);
        if (verdict != expected)
        {
            throw new McpException(
                $"The verdict is {verdict}, but the findings make it {expected}: it is FixFirst exactly when a finding is Major."
            );
        }
        return new TakeReview(verdict, findings, MeasuresOf(review.Measures), _clock.GetUtcNow());
    }

    /// <summary>
    /// Reads the optional clip-checker report. A missing value, JSON null or undefined gives no
    /// measures.
    /// </summary>
    static Presentations.Model.ClipMeasures? MeasuresOf(
        System.Text.Json.JsonElement? measures
    )
    {
        if (measures is not { } element || element.ValueKind is System.Text.Json.JsonValueKind.Undefined or System.Text.Json.JsonValueKind.Null)
        {
            return null;
        }
        try
        {
            // A JSON string is parsed from its contents. Any other JSON value, such as an object,
            // is parsed from its raw text, so both forms reach the same ClipMeasures.Parse.
            return Presentations.Model.ClipMeasures.Parse(
                element.ValueKind == System.Text.Json.JsonValueKind.String
                    ? element.GetString()!
                    : element.GetRawText()
            );
        }
        catch (FormatException ex)
        {
            // A format error becomes an McpException carrying the parser's message, so the caller
            // sees what was wrong.
            throw new McpException(ex.Message);
        }
    }

    /// <summary>
    /// Indexing only: the file is found through Resolve's path branch, which reconciles the list
    /// and then reads the disk. A file that is already listed comes back unchanged.
    /// </summary>
    [McpServerTool(Name = "index_media")]
    [Description(
        "Adds a file that is already in the media folder (copied or saved there outside the app) to the media list and returns its media item: _id, path and kind of file. " +
            "A file already listed is returned as it is. Give it its role (a character sheet, an outfit, a prop, a view) by linking it with link_media, which also indexes a file named by relativePath on its own."
    )]
    public Task<string> IndexMedia(
        [Description("The file's store-relative path, as list_media shows paths.")]
            string relativePath,
        [Description(ProjectIDHelp)] Guid? projectID = null,
        CancellationToken token = default
    ) =>
        toolbox.Write(
            "index the file",
            projectID,
            async () =>
            {
                var storyboard = await toolbox.Load(projectID, token);
                var row = await Resolve(storyboard, null, relativePath, token);
                return ToolJson.Of(MediaSummary.Of(row, storyboard));
            }
        );

    /// <summary>
    /// Copying tool. Storage is written through targetProjectID. After the file is copied, every
    /// failure is wrapped by AfterCopy so the caller does not copy it a second time.
    /// </summary>
    [McpServerTool(Name = "copy_media_to_project")]
    [Description(
        "Copies a media file from one project into another project's media folder, then links the copy where the original is linked: to the character sheet (image or starter), " +
        "outfit, prop, prop state, location or view of the same name in the target. The copy keeps its subfolder under the media folder; when a file of that name is already there " +
        "it gets a free name (name-2.png), so nothing is overwritten. It is indexed as the same kind of file and keeps the caption. A link replaces what the target slot held, and the " +
        "reply names the replaced media item. Saves at once and returns the new file, the slots linked, the slots with no match (shots, the style reference, records with no same-named " +
        "record in the target, and records whose name the target has more than once) and notLinked: matched slots whose save failed. Never copy the file again for those: link the " +
        "returned mediaItemID with link_media."
    )]
    public Task<string> CopyMediaToProject(
        [Description("The _id of the project the file is in.")] Guid sourceProjectID,
        [Description("The media item's _id in that project, from list_project_media.")]
            Guid mediaItemID,
        [Description("The _id of the project to copy it into.")] Guid targetProjectID,
        CancellationToken token = default
    ) =>
        toolbox.Write(
            "copy the file",
            targetProjectID,
            async () =>
            {
                // Both projects are loaded through LoadProject, so the source can be a project
                // other than the one this chat is working on.
                var source = (await toolbox.LoadProject(sourceProjectID, token)).Record;
                var target = (await toolbox.LoadProject(targetProjectID, token)).Record;
                if (source._id == target._id)
                {
                    throw new McpException("The source and the target are the same project. Nothing was copied.");
                }
                // The item must lie under the source's BinFolder. That is also what lets PathUnder
                // remove the folder prefix safely.
                var original = await Existing(source, mediaItemID, token);
                if (!await _copier.Exists(original.RelativePath, token))
                {
                    throw new McpException(
                        $"{original.RelativePath} is not on disk, so it cannot be copied. Nothing was copied."
                    );
                }
                // The copy keeps its subfolder under the target's media folder. Example: source
                // folder A, file A/frames/x.png, target folder B gives B/frames/x.png, or
                // B/frames/x-2.png when that name is taken.
                var newPath = await FreePath(
                    Keys.RelativePath.Join(
                        target.BinFolder,
                        PathUnder(original.RelativePath, source.BinFolder)
                    ),
                    token
                );
                // From this point the copy exists on disk, so any later exception is reported as
                // "copied but not finished" rather than as a plain failure.
                await _copier.Copy(original.RelativePath, newPath, token);
                try
                {
                    return await IndexAndLinkCopy(
                        sourceProjectID,
                        source,
                        target,
                        original,
                        newPath,
                        token
                    );
                }
                catch (Exception ex)
                {
                    throw AfterCopy(newPath, ex);
                }
            }
        );

    /// <summary>
    /// Builds the error message for a failure after the copy. Unexpected exceptions are logged; an
    /// McpException already carries a message meant for the caller and is not logged.
    /// </summary>
    McpException AfterCopy(string newPath, Exception ex)
    {
        if (ex is not McpException)
        {
            toolbox.Logger.AddToErrorLog(ex, $"Could not finish copying a file to {newPath}");
        }
        return new McpException(
            $"The file was copied to {newPath}, but the copy could not be finished: {ex.Message} Do not copy it again: link the copy with link_media."
        );
    }

    /// <summary>
    /// Indexes the copied file, carries the caption over and links it to every target slot whose record matches one that holds the original.
    /// </summary>
    async Task<string> IndexAndLinkCopy(
        Guid sourceProjectID,
        Storyboard source,
        Storyboard target,
        MediaItem original,
        string newPath,
        CancellationToken token
    )
    {
        // Indexed reconciles the target's list once if the copy is not listed yet. If it is still
        // missing, nothing is linked and AfterCopy reports the problem.
        var copy =
            await Indexed(target, newPath, token)
            ?? throw new McpException(
                "It is not in the media list yet, so nothing was linked. Ask the person to refresh the media pool."
            );
        // The caption is carried over only when the original has one and the copy does not, so a
        // caption already on the copy is kept.
        if (
            !string.IsNullOrWhiteSpace(original.Caption)
            && string.IsNullOrWhiteSpace(copy.Caption)
        )
        {
            await toolbox.MediaCommands.SetCaption(copy._id, original.Caption, token);
        }
        var linked = new List<object>();
        var notMatched = new List<string>();
        var notLinked = new List<object>();
        // Each slot in the source that holds the original is matched by record name in the target.
        foreach (
            var slot in MatchingSlots.Holding(source, original._id)
        )
        {
            // The target is reloaded for every slot, so matches reflect the links saved in earlier
            // rounds of this loop.
            var found = MatchingSlots.MatchesOn(await Reload(target, token), slot);
            // A link needs exactly one match. No match records the plain label. Several matches
            // record an ambiguity note and nothing is linked, so the file never ends up in a
            // record chosen arbitrarily.
            if (found.Count != 1)
            {
                notMatched.Add(
                    found.Count == 0
                        ? slot.Label
                        : $"{slot.Label} (ambiguous: the target has {found.Count} records of that name, so none was linked)"
                );
                continue;
            }
            var match = found[0];
            try
            {
                // A failure on one slot is recorded under notLinked and the loop goes on with the
                // remaining slots. Cancellation is not caught and stops the whole copy.
                linked.Add(await LinkCopyWithOneRetry(target, match, copy._id, token));
            }
            catch (Exception ex)
                when (ex is not OperationCanceledException)
            {
                // McpException and StoryboardChangedException are expected outcomes, so only other
                // errors reach the error log.
                if (ex is not McpException and not StoryboardChangedException)
                {
                    toolbox.Logger.AddToErrorLog(
                        ex,
                        $"Could not link the copy {newPath} to the {match.Label}"
                    );
                }
                notLinked.Add(
                    new
                    {
                        slot = match.Kind,
                        ownerID = match.OwnerID,
                        label = match.Label,
                        reason = ex.Message,
                    }
                );
            }
        }
        // The warning appears only when some matched slots failed, and it tells the caller to link
        // those slots instead of copying again.
        var warning = notLinked.Count == 0
            ? null
            : $"The file was copied, but {notLinked.Count} slot(s) could not be linked. Do not copy it again: link mediaItemID {copy._id} to each slot in notLinked with link_media.";
        return ToolJson.Of(
            new
            {
                sourceProjectID,
                fromMediaItemID = original._id,
                fromRelativePath = original.RelativePath,
                mediaItemID = copy._id,
                relativePath = copy.RelativePath,
                kind = copy.Kind,
                linked,
                slotsWithNoMatch = notMatched,
                notLinked,
                warning,
            }
        );
    }

    /// <summary>
    /// Links one copy, reloading the storyboard and retrying once when another writer saved in between.
    /// </summary>
    async Task<object> LinkCopyWithOneRetry(
        Storyboard target,
        MatchingSlots.Slot match,
        Guid copyID,
        CancellationToken token
    )
    {
        // LinkCopy reloads the target before it writes, so the second attempt works from a fresh
        // read. A second StoryboardChangedException reaches the caller.
        try
        {
            return await LinkCopy(target, match, copyID, token);
        }
        catch (StoryboardChangedException)
        {
            return await LinkCopy(target, match, copyID, token);
        }
    }

    /// <summary>
    /// Links the copy into one matched target slot. It follows link_media's sequence: keep the
    /// previous value, write, reload, then record the take.
    /// </summary>
    async Task<object> LinkCopy(
        Storyboard target,
        MatchingSlots.Slot match,
        Guid copyID,
        CancellationToken token
    )
    {
        var stored = await Reload(target, token);
        // The record may have been removed between matching and linking. Checking again keeps
        // WriteSlotOnce from looking up a card that is no longer there.
        if (!MediaSlots.Exists(stored, match.Kind, match.OwnerID))
        {
            throw new McpException($"The {match.Label} is no longer in the target's storyboard.");
        }
        var previous = MediaSlots.Get(stored, match.Kind, match.OwnerID);
        await WriteSlot(stored, match.Kind, match.OwnerID, copyID, token);
        // RecordTake needs the saved state so that it numbers the next take from it.
        var saved = await Reload(target, token);
        var take = await RecordTake(
            saved,
            match.Kind,
            match.OwnerID,
            await Existing(target, copyID, token),
            previous,
            token
        );
        return new
        {
            slot = match.Kind,
            ownerID = match.OwnerID,
            label = match.Label,
            takeNumber = take?.Number,
            replaced = previous == copyID ? null : previous,
        };
    }

    /// <summary>
    /// Read-only tool that builds a confirmation request. It deletes nothing; every id must belong
    /// to this storyboard before the request is built.
    /// </summary>
    [McpServerTool(Name = "request_delete_media_files")]
    [Description(
        "Asks the person to confirm deleting one or more media files from the folder. Deletes nothing: the app asks, naming the files, and deletes them only when they confirm; it cannot be undone. Afterwards tell them a confirmation is waiting."
    )]
    public Task<string> RequestDeleteMediaFiles(
        [Description("The media items' _ids.")] List<Guid> mediaItemIDs,
        [Description(ProjectIDHelp)] Guid? projectID = null,
        CancellationToken token = default
    ) =>
        toolbox.Read(
            "ask to delete the files",
            async () =>
            {
                var storyboard = await toolbox.Load(projectID, token);
                var items = new List<Model.DeleteRequestItem>();
                // Duplicates are removed, so each file is named once in the request. Each label is
                // the file's path.
                foreach (var id in mediaItemIDs.Distinct())
                {
                    var row = await Existing(storyboard, id, token);
                    items.Add(
                        new Model.DeleteRequestItem
                        {
                            ID = id,
                            Label = row.RelativePath,
                        }
                    );
                }
                // Reached only when the distinct list is empty, because any unknown id has already
                // thrown above.
                if (items.Count == 0)
                {
                    throw new McpException("Name at least one media item.");
                }
                return Model.DeleteRequest
                    .For("mediaFiles", storyboard._id, items)
                    .ToJson();
            }
        );

    /// <summary>
    /// Checks a new file name for rename_media_file and returns it trimmed. Example: old
    /// frames/a.png with new name "b.PNG" passes, since the extension comparison ignores case.
    /// </summary>
    static string CheckedFileName(string newFileName, string oldPath)
    {
        var name = (newFileName ?? "").Trim();
        if (name.Length == 0)
        {
            throw new McpException("Give the new file name. Nothing was changed.");
        }
        // Refuses characters that are invalid in a file name, either kind of slash, any "..", and
        // a leading dot. The result is a plain name that stays in the old file's folder.
        if (
            name.AsSpan().IndexOfAny(Path.GetInvalidFileNameChars()) >= 0
            || name.AsSpan().IndexOfAny('/', '\\') >= 0
            || name.Contains("..", StringComparison.Ordinal)
            || name.StartsWith('.')
        )
        {
            throw new McpException(
                "The new name must be a file name only: no folder, no '..' and nothing that starts with a dot. Nothing was changed."
            );
        }
        var extension = Path.GetExtension(Keys.RelativePath.Name(oldPath));
        // The extension has to stay the same. The length check also refuses a name that is nothing
        // but the extension.
        if (
            !string.Equals(Path.GetExtension(name), extension, StringComparison.OrdinalIgnoreCase)
            || name.Length == extension.Length
        )
        {
            throw new McpException(
                $"The new name must keep the extension {extension}. Nothing was changed."
            );
        }
        return name;
    }

    /// <summary>
    /// Points the media item back at the old file when the file itself could not be renamed, so the
    /// record keeps naming a file that is there. Reports whether it did, so a failure says which
    /// state the record was left in.
    /// </summary>
    async Task<bool> PutPathBack(
        Guid mediaItemID,
        string oldPath,
        CancellationToken token
    )
    {
        // A failure here is logged and turned into false instead of thrown, so the caller can
        // still report the disk error together with the record's state.
        try
        {
            await toolbox.MediaCommands.RenameFile(mediaItemID, oldPath, token);
            return true;
        }
        catch (Exception ex)
        {
            toolbox.Logger.AddToErrorLog(
                ex,
                $"Could not point the media item back at {oldPath} after the file could not be renamed."
            );
            return false;
        }
    }

    /// <summary>Brings the media list up to date after a rename; a failure other than cancellation is only logged.</summary>
    async Task Refresh(Storyboard storyboard, CancellationToken token)
    {
        // A host without a reconciler skips the refresh quietly.
        if (toolbox.Reconciler is not { } reconciler)
        {
            return;
        }
        try
        {
            // The failure is logged and not thrown, because by now the rename has already
            // succeeded both on disk and in the record.
            await reconciler.Reconcile("Storyboard", storyboard._id, storyboard.BinFolder, token);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            toolbox.Logger.AddToErrorLog(
                ex,
                "The media list could not be refreshed after a rename."
            );
        }
    }

    /// <summary>
    /// StyleReference always gets Guid.Empty. Every other kind must be given an ownerID.
    /// </summary>
    static Guid OwnerOf(MediaSlotKind kind, Guid? ownerID) =>
        kind == MediaSlotKind.StyleReference
            ? Guid.Empty
            : ownerID
                ?? throw new McpException(
                    $"ownerID is needed for a {kind} slot."
                );

    /// <summary>
    /// Finds a media item by id, but only inside this storyboard's media folder. An item outside
    /// that folder gets the same "no media item" message as an unknown id.
    /// </summary>
    async Task<MediaItem> Existing(Storyboard storyboard, Guid id, CancellationToken token)
    {
        var row = await toolbox.Media.ByID(id, token);
        if (
            row is null
            || !Keys.RelativePath.IsUnder(row.RelativePath, storyboard.BinFolder)
        )
        {
            throw new McpException($"There is no media item {id}.");
        }
        return row;
    }

    /// <summary>
    /// Resolves the file a link names: by its _id, or by its path as list_media shows it (a file
    /// the media list has not reconciled yet is indexed first). Anything outside the folder, and
    /// every "../" trick, is refused plainly.
    /// </summary>
    async Task<MediaItem> Resolve(
        Storyboard storyboard,
        Guid? mediaItemID,
        string? relativePath,
        CancellationToken token
    )
    {
        // An id takes precedence, and relativePath is then ignored.
        if (mediaItemID is { } id)
        {
            return await Existing(storyboard, id, token);
        }
        if (string.IsNullOrWhiteSpace(relativePath))
        {
            throw new McpException("Name the file with mediaItemID or relativePath.");
        }
        // Backslashes become forward slashes before the folder rule is applied, so "..\\x" is
        // caught just as "../x" is.
        var named = relativePath.Trim().Replace('\\', '/');
        if (LeavesTheFolder(named))
        {
            throw new McpException(
                $"{relativePath} is not a path inside the media folder {storyboard.BinFolder}: give a path under it, with no '..', no drive and no leading slash. Nothing was saved."
            );
        }
        // Takes either form of path: one that already starts with the media folder, as list_media
        // shows it, or one inside the folder. Example: folder media and frames/a.png give
        // media/frames/a.png.
        var path = Keys.RelativePath.IsUnder(named, storyboard.BinFolder)
            ? named
            : Keys.RelativePath.Join(storyboard.BinFolder, named);
        // First the listing, reconciled once. Only when that fails is the disk read directly.
        var row = await Indexed(storyboard, path, token) ?? await IndexFromDisk(storyboard, path, token);
        // The resolved item is checked against the folder once more before it is returned.
        if (row is not { } found || !Keys.RelativePath.IsUnder(found.RelativePath, storyboard.BinFolder))
        {
            throw new McpException(
                $"There is no file {path} in the media folder {storyboard.BinFolder}. Check the name with list_media, then try again."
            );
        }
        return found;
    }

    /// <summary>True for a path the folder rule has to refuse: a parent step, a leading slash or a drive.</summary>
    static bool LeavesTheFolder(string path)
    {
        // A leading slash and any colon, as in a drive letter, are refused outright.
        if (path.StartsWith('/') || path.Contains(':'))
        {
            return true;
        }
        // Segments are trimmed before the comparison. Example: "a/ .. /b" is refused just like
        // "a/../b".
        foreach (var segment in path.Split('/'))
        {
            if (segment.Trim() == "..")
            {
                return true;
            }
        }
        return false;
    }

    /// <summary>
    /// Adds a file that is on disk but not listed, so a file brought in outside the app can be linked as it is listed.
    /// The kind is read from its path.
    /// A store that cannot read files, or a file that is not there, gives none: the message then points at the listing.
    /// </summary>
    async Task<MediaItem?> IndexFromDisk(
        Storyboard storyboard,
        string path,
        CancellationToken token
    )
    {
        // Without a copier able to read the disk, nothing is indexed from disk, and the caller
        // then reports that the file is not there.
        if (
            _copier is UnavailableMediaFileCopier
            || !await _copier.Exists(path, token)
        )
        {
            return null;
        }
        // The new item belongs to this storyboard, and its kind comes from the file extension.
        return await toolbox.MediaCommands.Save(
            new MediaItem
            {
                RelativePath = path,
                Kind = Files.FileKindByExtension.Of(path),
                OwnerKind = "Storyboard",
                OwnerID = storyboard._id,
            },
            token
        );
    }

    /// <summary>The media item listed for a path, reconciling the media list once when it is not listed yet.</summary>
    async Task<MediaItem?> Indexed(Storyboard storyboard, string path, CancellationToken token)
    {
        // Reconciles only when the path is not listed, and only once. Without a reconciler the
        // result is simply null.
        if (await toolbox.Media.ByRelativePath(path, token) is { } found)
        {
            return found;
        }
        if (toolbox.Reconciler is not { } reconciler)
        {
            return null;
        }
        await reconciler.Reconcile("Storyboard", storyboard._id, storyboard.BinFolder, token);
        return await toolbox.Media.ByRelativePath(path, token);
    }

    /// <summary>
    /// Rereads the storyboard by id. A storyboard deleted in the meantime gives a message instead
    /// of a null.
    /// </summary>
    async Task<Storyboard> Reload(Storyboard storyboard, CancellationToken token) =>
        await toolbox.Storyboards.ByID(storyboard._id, token)
        ?? throw new McpException("The storyboard was not found. It may have been deleted.");

    /// <summary>
    /// Strips the folder plus a slash from the front of path. Example: folder "A" and path
    /// "A/frames/x.png" give "frames/x.png". The path has to be under the folder.
    /// </summary>
    static string PathUnder(string path, string folder)
    {
        // The trailing slash is removed and then added back, so a folder given with or without one
        // produces the same prefix.
        var prefix = Keys.RelativePath.Normalize(folder).TrimEnd('/') + '/';
        return path[prefix.Length..];
    }

    /// <summary>
    /// Picks a path that is free both on disk and in the media list. Example: frames/x.png taken
    /// gives frames/x-2.png, then frames/x-3.png, and so on.
    /// </summary>
    async Task<string> FreePath(string path, CancellationToken token)
    {
        var folder = Keys.RelativePath.Parent(path);
        var name = Path.GetFileNameWithoutExtension(Keys.RelativePath.Name(path));
        var extension = Path.GetExtension(path);
        var candidate = path;
        var number = 2;
        // Both checks count: a file on disk with no listing, or a listing with no file on disk,
        // each makes the name taken.
        while (
            await _copier.Exists(candidate, token)
            || await toolbox.Media.ByRelativePath(candidate, token) is not null
        )
        {
            candidate = Keys.RelativePath.Join(folder, $"{name}-{number}{extension}");
            number++;
        }
        return candidate;
    }

    /// <summary>
    /// Saves the storyboard with one slot changed: a card's slot through its own card save, the rest through the whole storyboard.
    /// A save that loses a race with another writer is retried once on a fresh read.
    /// </summary>
    async Task WriteSlot(
        Storyboard storyboard,
        MediaSlotKind kind,
        Guid owner,
        Guid? mediaItemID,
        CancellationToken token
    )
    {
        var current = storyboard;
        // There are at most two attempts. The when filter lets a second StoryboardChangedException
        // escape to the caller.
        for (var attempt = 1; ; attempt++)
        {
            try
            {
                await WriteSlotOnce(current, kind, owner, mediaItemID, token);
                return;
            }
            catch (StoryboardChangedException) when (attempt == 1)
            {
                // Rereads by the original storyboard's id. The owner is checked again because
                // another writer may have removed it.
                current = await Reload(storyboard, token);
                if (!MediaSlots.Exists(current, kind, owner))
                {
                    throw new McpException(
                        $"The record {owner} was removed while the link was being saved. Nothing was saved."
                    );
                }
            }
        }
    }

    async Task WriteSlotOnce(
        Storyboard storyboard,
        MediaSlotKind kind,
        Guid owner,
        Guid? mediaItemID,
        CancellationToken token
    )
    {
        // A card slot is saved through that card alone, so this change does not overwrite edits
        // other writers made to other parts of the storyboard.
        if (MediaSlots.IsCardSlot(kind))
        {
            // The card is copied and set on a one-card storyboard, so MediaSlots.Set can find the
            // owner without changing the storyboard that was passed in.
            var card = storyboard.Keyframes.First(candidate => candidate._id == owner).Copy();
            MediaSlots.Set(
                new Storyboard { Keyframes = new List<Keyframe>(1) { card } },
                kind,
                owner,
                mediaItemID
            );
            await toolbox.StoryboardCommands.SaveKeyframe(card, token);
        }
        else
        {
            // Every other slot changes the given storyboard in place and saves the whole
            // storyboard.
            MediaSlots.Set(storyboard, kind, owner, mediaItemID);
            await toolbox.StoryboardCommands.Save(storyboard, token);
        }
    }

    /// <summary>
    /// Moves a supplied-file card's start image into its File slot, taking its takes along. It
    /// returns null when the file is not the start image or when nothing moved, and then LinkMedia
    /// does an ordinary write.
    /// </summary>
    async Task<SuppliedFileStills.Move?> MoveStartImage(
        Storyboard storyboard,
        Guid owner,
        MediaItem row,
        CancellationToken token
    )
    {
        var startImage = storyboard.Keyframes
            .FirstOrDefault(card => card._id == owner)
            ?.ImageMediaItemID;
        // Applies only when the named file is the start image this card currently holds.
        if (startImage != row._id)
        {
            return null;
        }
        var moved = SuppliedFileStills.MoveToLinkedFile(
            storyboard,
            new[] { owner },
            await toolbox.Media.UnderFolder(storyboard.BinFolder, token)
        );
        // MoveToLinkedFile changed no card, so there is nothing to save and the ordinary link path
        // takes over.
        if (moved.Cards.Count == 0)
        {
            return null;
        }
        // The take-store check comes before any write. Without a store the tool throws and nothing
        // is changed.
        if (moved.Takes.Count > 0)
        {
            var takes =
                toolbox.Takes
                ?? throw new McpException(
                    "This host does not keep takes, so the start image's takes cannot move with it. Nothing was changed."
                );
            // The takes are saved before the cards, one call each. If one fails, the takes saved
            // before it stay saved.
            foreach (var change in moved.Takes)
            {
                await takes.SetTake(change.MediaItemID, change.Take, token);
            }
        }
        foreach (var card in moved.Cards)
        {
            await toolbox.StoryboardCommands.SaveKeyframe(card, token);
        }
        return moved;
    }

    /// <summary>
    /// Records the linked file as the next take for its slot unless it already is one, putting the slot's previous link back when that fails,
    /// and stamps the style for slots that keep one.
    /// </summary>
    async Task<MediaTake?> RecordTake(
        Storyboard stored,
        MediaSlotKind kind,
        Guid owner,
        MediaItem row,
        Guid? previous,
        CancellationToken token
    )
    {
        // Some slot kinds have no take target. They record neither a take nor a style stamp.
        var target = MediaSlots.TakeTargetOf(kind, owner);
        if (target is null)
        {
            return null;
        }
        MediaTake? take = null;
        // No take is added when the host keeps no takes, or when the file is already a take of
        // this target, as with link_best_take.
        if (
            toolbox.Takes is { } takes
            && row.Take?.Target != target
        )
        {
            // The next take is worked out from the saved storyboard and the current media list, so
            // its number follows what is stored.
            take = TakeRecords.Linked(
                stored,
                target,
                await toolbox.Media.UnderFolder(stored.BinFolder, token)
            );
            try
            {
                await takes.SetTake(row._id, take, token);
            }
            catch
            {
                // Storing the take failed, so the slot is given back its previous link from a
                // fresh read, falling back to the given storyboard, and the error is rethrown. The
                // slot and the takes then agree again.
                var fresh = await toolbox.Storyboards.ByID(stored._id, token) ?? stored;
                await WriteSlot(fresh, kind, owner, previous, token);
                throw;
            }
        }
        // The style is stamped only for kinds MediaSlots marks as stamped, and only when the host
        // has a stamp store.
        if (toolbox.Stamps is { } stamps && MediaSlots.IsStyleStamped(kind))
        {
            await Stamp(stamps, stored, row, token);
        }
        // Returns the new take, or else the take the file already carries.
        return take ?? row.Take;
    }

    /// <summary>The style the file was made in; a failure of the style record never undoes the link that was just saved.</summary>
    async Task Stamp(
        IMediaStyleStampCommands stamps,
        Storyboard stored,
        MediaItem row,
        CancellationToken token
    )
    {
        var stamp = StyleStamps.For(row, stored);
        // An unchanged stamp is not written again.
        if (stamp == row.StyleStamp)
        {
            return;
        }
        try
        {
            await stamps.SetStyleStamp(row._id, stamp, token);
        }
        catch (Exception ex)
        {
            // The failure is logged only, and the saved link and take are left in place.
            toolbox.Logger.AddToErrorLog(
                ex,
                $"Could not record the style of {row.RelativePath}."
            );
        }
    }
}
