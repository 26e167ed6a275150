/*
 * Keeps the media pool in a JsonDocumentFolder and serves both lookups and edits. Lookups read
 * straight from the folder, by id or by scanning every item, and do not wait on the lock. Every
 * edit passes through one semaphore. Save and MoveReferences take it themselves, and the setters
 * take it through Change, which reads the stored item, applies one change and writes it back.
 * Items read or written pass through Whole so their caption is not null.
 */
using TELTATRO.FilesContext.Core.Keys;
using TELTATRO.VideoProducerContext.Core.Domain.MediaItems.Commands;
using TELTATRO.VideoProducerContext.Core.Domain.MediaItems.Logic;
using TELTATRO.VideoProducerContext.Core.Domain.MediaItems.Model;
using TELTATRO.VideoProducerContext.Core.Domain.MediaItems.Queries;
using TELTATRO.VideoProducerContext.Core.Domain.Storyboards.Repositories;
using TELTATRO.VideoProducerContext.Core.Infrastructure;

namespace TELTATRO.VideoProducerContext.Core.Domain.MediaItems.Repositories;

/// <summary>
/// The media pool, one JSON file per item in <c>&lt;dataFolder&gt;/media</c>: the items, their takes and style
/// stamps. Moving an item's references rewrites the storyboards that name it through the storyboard store.
/// </summary>
public sealed class JsonMediaItemStore : IMediaItemQueries, IMediaItemCommands, IMediaTakeCommands, IMediaStyleStampCommands
{
    private readonly JsonDocumentFolder<MediaItem> _files;
    private readonly JsonStoryboardStore _storyboards;
    private readonly TimeProvider _clock;
    /// <summary>
    /// Held by Save, Change and MoveReferences so that one edit at a time reads and writes; it is
    /// not reentrant, so code already holding it must not call Change or Save.
    /// </summary>
    private readonly SemaphoreSlim _lock = new(1, 1);

    public JsonMediaItemStore(string dataFolder, JsonStoryboardStore storyboards, TimeProvider clock)
    {
        _files = new JsonDocumentFolder<MediaItem>(Path.Combine(dataFolder, "media"));
        _storyboards = storyboards;
        _clock = clock;
    }

    public async Task<MediaItem?> ByID(Guid id, CancellationToken token = default) =>
        Whole(await _files.Read(id, token));

    public async Task<MediaItem?> ByRelativePath(string relativePath, CancellationToken token = default)
    {
        var wanted = RelativePath.Normalize(relativePath);
        // Reads every item and scans them; when two items normalise to the same path ignoring
        // case, the first one read wins.
        return (await All(token)).FirstOrDefault(item =>
            string.Equals(RelativePath.Normalize(item.RelativePath), wanted, StringComparison.OrdinalIgnoreCase));
    }

    public async Task<List<MediaItem>> UnderFolder(string folder, CancellationToken token = default) =>
    [
        .. (await All(token))
            .Where(item => RelativePath.IsUnder(item.RelativePath, folder))
            .OrderBy(item => item.RelativePath, StringComparer.OrdinalIgnoreCase),
    ];

    public async Task<MediaItem> Save(MediaItem item, CancellationToken token = default)
    {
        await _lock.WaitAsync(token);
        try
        {
            var now = _clock.GetUtcNow();
            var saving = JsonDocumentFolder<MediaItem>.Clone(item);
            // An item counts as new when it has no id or its id has no stored file, so a
            // caller-chosen id is kept. Example: an empty _id with DateCreated unset gives a fresh
            // Guid and both dates set to now.
            var isNew = saving._id == Guid.Empty || await _files.Read(saving._id, token) is null;
            if (saving._id == Guid.Empty)
                saving._id = Guid.NewGuid();
            if (isNew)
            {
                saving.DateCreated = saving.DateCreated == default ? now : saving.DateCreated;
                saving.DateModified ??= now;
            }
            saving.RelativePath = RelativePath.Normalize(saving.RelativePath);
            // Whole runs before writing and again on the result, so neither the stored file nor
            // the returned copy has a null caption.
            return Whole(await _files.Write(saving._id, Whole(saving)!, token))!;
        }
        finally
        {
            _lock.Release();
        }
    }

    public Task SetUsed(Guid id, bool used, CancellationToken token = default) =>
        Change(id, item => item.IsUsed = used, token);

    public Task SetCaption(Guid id, string caption, CancellationToken token = default) =>
        Change(id, item => item.Caption = caption ?? "", token);

    public Task RenameFile(Guid id, string newRelativePath, CancellationToken token = default) =>
        Change(id, item =>
        {
            item.RelativePath = RelativePath.Normalize(newRelativePath);
            // Only RenameFile stamps DateModified; the other setters leave it as it was.
            item.DateModified = _clock.GetUtcNow();
        }, token);

    public async Task MoveReferences(Guid oldID, Guid newID, CancellationToken token = default)
    {
        await _lock.WaitAsync(token);
        try
        {
            // Both items are loaded before any storyboard is touched, so an unknown id throws with
            // nothing changed. Stored is called directly because Change would wait on the lock
            // already held here.
            var old = await Stored(oldID, token);
            var replacement = await Stored(newID, token);
            foreach (var storyboard in await _storyboards.All(token))
            {
                // A storyboard is saved only when Move reports that it named the old item.
                if (MediaItemReferences.Move(storyboard, oldID, newID))
                    await _storyboards.Save(storyboard, token);
            }
            // Judged on the items as loaded; when the take moves, the old item is left with none.
            var carry = MediaCarryOver.Of(old, replacement);
            if (carry.CopyCaption)
                replacement.Caption = old.Caption;
            if (carry.MoveTake)
            {
                replacement.Take = old.Take;
                old.Take = null;
            }
            if (carry.CopyCaption || carry.MoveTake)
            {
                await _files.Write(old._id, old, token);
                await _files.Write(replacement._id, replacement, token);
            }
        }
        finally
        {
            _lock.Release();
        }
    }

    public Task SetTake(Guid id, MediaTake take, CancellationToken token = default) =>
        Change(id, item => item.Take = take, token);

    /// <summary>
    /// An item with no take throws inside Change before any write; a blank note clears the stored
    /// note, and any other is trimmed.
    /// </summary>
    public Task SetTakeNote(Guid id, string whatWasWrong, CancellationToken token = default) =>
        Change(id, item => item.Take = (item.Take
                ?? throw new InvalidOperationException($"The media item {id} is not a take, so it has no take note."))
            with { WhatWasWrong = string.IsNullOrWhiteSpace(whatWasWrong) ? null : whatWasWrong.Trim() },
            token);

    public Task SetMadeWith(Guid id, string madeWith, CancellationToken token = default) =>
        Change(id, item =>
        {
            var stamp = (item.StyleStamp ?? new StyleStamp(null)) with
            {
                MadeWith = string.IsNullOrWhiteSpace(madeWith) ? null : madeWith.Trim(),
            };
            // A stamp left with no tool, style or colour rule is dropped to null. Example: ("x",
            // null, null) with a blank madeWith becomes no stamp, while ("x", "flat", null) keeps
            // its style.
            item.StyleStamp = stamp is { MadeWith: null, Style: null, ColourRule: null } ? null : stamp;
        }, token);

    public Task SetStyleStamp(Guid id, StyleStamp stamp, CancellationToken token = default) =>
        Change(id, item => item.StyleStamp = stamp, token);

    /// <summary>Every stored item.</summary>
    private async Task<List<MediaItem>> All(CancellationToken token) =>
        [.. (await _files.ReadAll(token)).Select(item => Whole(item)!)];

    /// <summary>Changes one stored item under the lock and writes it.</summary>
    private async Task Change(Guid id, Action<MediaItem> change, CancellationToken token)
    {
        await _lock.WaitAsync(token);
        try
        {
            var item = await Stored(id, token);
            change(item);
            await _files.Write(id, item, token);
        }
        finally
        {
            _lock.Release();
        }
    }

    private async Task<MediaItem> Stored(Guid id, CancellationToken token) =>
        Whole(await _files.Read(id, token)) ?? throw new InvalidOperationException($"There is no media item {id}.");

    /// <summary>The item with a caption that is never null, as read from a file that may lack one.</summary>
    private static MediaItem? Whole(MediaItem? item)
    {
        if (item is not null)
            item.Caption ??= "";
        return item;
    }
}
