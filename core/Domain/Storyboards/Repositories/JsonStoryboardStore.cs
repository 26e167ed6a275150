/*
 * Loads and saves storyboards as JSON documents and makes sure nothing is written from an
 * out-of-date copy. The three writers (Save, SaveKeyframe, MoveKeyframe) all wait on one lock, so
 * only one write runs at a time in this store. Each writer reads the stored document again inside
 * the lock, raises its Revision, renumbers the cards with Renumber and writes the whole document.
 * The two saves also compare Revisions to reject a stale copy, and they pass the before and after
 * states to PictureChangeTracking before writing, so the credited change is saved in the same
 * write.
 */
using System.Globalization;
using TELTATRO.FilesContext.Core.Keys;
using TELTATRO.FilesContext.Core.Stores;
using TELTATRO.VideoProducerContext.Core.Domain.Storyboards.Commands;
using TELTATRO.VideoProducerContext.Core.Domain.Storyboards.Logic;
using TELTATRO.VideoProducerContext.Core.Domain.Storyboards.Model;
using TELTATRO.VideoProducerContext.Core.Domain.Storyboards.Queries;
using TELTATRO.VideoProducerContext.Core.Domain.Storyboards.Services;
using TELTATRO.VideoProducerContext.Core.Infrastructure;

namespace TELTATRO.VideoProducerContext.Core.Domain.Storyboards.Repositories;

/// <summary>
/// The storyboards, one JSON file each in <c>&lt;dataFolder&gt;/storyboards</c>. Every save checks the copy is not
/// stale (the storyboard's Revision, or for one card the card's Revision), raises the Revision by one and credits
/// picture-text changes to the registered source.
/// </summary>
public sealed class JsonStoryboardStore : IStoryboardQueries, IStoryboardCommands
{
    private const string FriendlyPrefix = "SB-";

    private readonly JsonDocumentFolder<Storyboard> _files;
    private readonly IPictureChangeSource _source;
    private readonly TimeProvider _clock;
    private readonly IFileLocalPaths _media;
    /// <summary>
    /// One lock shared by every storyboard, not one per storyboard, so a card move can never run
    /// between another save's read and its write.
    /// </summary>
    private readonly SemaphoreSlim _lock = new(1, 1);

    public JsonStoryboardStore(string dataFolder, IPictureChangeSource source, TimeProvider clock, IFileLocalPaths media)
    {
        _files = new JsonDocumentFolder<Storyboard>(Path.Combine(dataFolder, "storyboards"));
        _source = source;
        _clock = clock;
        _media = media;
    }

    public Task<Storyboard?> ByID(Guid id, CancellationToken token = default) => _files.Read(id, token);

    /// <summary>Every stored storyboard.</summary>
    public Task<List<Storyboard>> All(CancellationToken token = default) => _files.ReadAll(token);

    public async Task<Storyboard> Save(Storyboard storyboard, CancellationToken token = default)
    {
        await _lock.WaitAsync(token);
        try
        {
            // A storyboard with no _id, or with an _id that has no file yet, is treated as new and
            // gets no staleness check.
            var stored = storyboard._id == Guid.Empty ? null : await _files.Read(storyboard._id, token);
            if (stored is not null && stored.Revision != storyboard.Revision)
                throw new StoryboardChangedException();
            var saving = JsonDocumentFolder<Storyboard>.Clone(storyboard);
            if (stored is null)
                await Start(saving, token);
            // A new storyboard starts at Revision 1, and an existing one goes up by one, from 4 to
            // 5 for example.
            saving.Revision = (stored?.Revision ?? 0) + 1;
            // OrderBy is stable, so cards with equal Sequence keep their list order: sequences 3,
            // 1, 3 sort to 1, 3, 3 and Renumber then gives 1, 2, 3.
            saving.Keyframes = [.. saving.Keyframes.OrderBy(card => card.Sequence)];
            Renumber(saving);
            foreach (var card in saving.Keyframes)
            {
                card.StoryboardID = saving._id;
                card.Revision = saving.Revision;
            }
            // Runs before the write so the ChangedBy and ChangedAt it sets are stored with this
            // save.
            PictureChangeTracking.Credit(stored, saving, _source, _clock.GetUtcNow());
            return await _files.Write(saving._id, saving, token);
        }
        finally
        {
            _lock.Release();
        }
    }

    public async Task<Keyframe> SaveKeyframe(Keyframe card, CancellationToken token = default)
    {
        await _lock.WaitAsync(token);
        try
        {
            var storyboard = await _files.Read(card.StoryboardID, token)
                ?? throw new InvalidOperationException($"There is no storyboard {card.StoryboardID} to save the card into.");
            var saving = card.Copy();
            if (saving._id == Guid.Empty)
                saving._id = Guid.NewGuid();
            // A card whose _id is not in the storyboard is added as a new card, with no staleness
            // check.
            var index = storyboard.Keyframes.FindIndex(candidate => candidate._id == saving._id);
            var before = index < 0 ? null : storyboard.Keyframes[index];
            // Staleness is checked only against this card's Revision, so edits to other cards
            // since it was loaded do not block the save.
            if (before is not null && before.Revision != card.Revision)
                throw new StoryboardChangedException();
            // Each side is wrapped in a storyboard holding only this card, so only this card's
            // text changes get credited.
            PictureChangeTracking.Credit(
                before is null ? null : new Storyboard { Keyframes = [before] },
                new Storyboard { Keyframes = [saving] },
                _source,
                _clock.GetUtcNow());
            if (index < 0)
                storyboard.Keyframes.Add(saving);
            else
                storyboard.Keyframes[index] = saving;
            // Only the saved card takes the new Revision; the other cards keep theirs, so copies
            // of them stay valid.
            storyboard.Revision++;
            saving.Revision = storyboard.Revision;
            // There is no sort here, so the card keeps its list position and a new card goes last;
            // the Sequence it was sent with is overwritten.
            Renumber(storyboard);
            var written = await _files.Write(storyboard._id, storyboard, token);
            return written.Keyframes.First(candidate => candidate._id == saving._id);
        }
        finally
        {
            _lock.Release();
        }
    }

    public async Task MoveKeyframe(Guid cardID, int index, CancellationToken token = default)
    {
        await _lock.WaitAsync(token);
        try
        {
            // The card is found by searching every stored storyboard, because only its id is
            // given.
            var storyboard = (await _files.ReadAll(token)).FirstOrDefault(candidate => candidate.Keyframes.Any(card => card._id == cardID))
                ?? throw new InvalidOperationException($"There is no card {cardID} in any storyboard.");
            var card = storyboard.Keyframes.First(candidate => candidate._id == cardID);
            storyboard.Keyframes.Remove(card);
            // The index counts from 0 and is clamped after the card is removed: with 5 cards and
            // index 99 the card goes to position 4, the end, and gets Sequence 5.
            storyboard.Keyframes.Insert(Math.Clamp(index, 0, storyboard.Keyframes.Count), card);
            storyboard.Revision++;
            Renumber(storyboard);
            await _files.Write(storyboard._id, storyboard, token);
        }
        finally
        {
            _lock.Release();
        }
    }

    /// <summary>Gives a storyboard saved for the first time its _id (when it has none), its FriendlyID (the next
    /// running number) and its media folder under the media root, which is made on disk.</summary>
    private async Task Start(Storyboard storyboard, CancellationToken token)
    {
        if (storyboard._id == Guid.Empty)
            storyboard._id = Guid.NewGuid();
        if (string.IsNullOrWhiteSpace(storyboard.FriendlyID))
        {
            // Only IDs that are "SB-" followed by digits count; any other ID counts as 0. With
            // SB-0007 and SB-0012 stored, the next is SB-0013.
            var last = (await _files.ReadAll(token))
                .Select(stored => stored.FriendlyID.StartsWith(FriendlyPrefix, StringComparison.Ordinal)
                    && int.TryParse(stored.FriendlyID[FriendlyPrefix.Length..], NumberStyles.None, CultureInfo.InvariantCulture, out var number)
                        ? number
                        : 0)
                .DefaultIfEmpty(0)
                .Max();
            // D4 pads to at least four digits, so 10000 prints in full.
            storyboard.FriendlyID = $"{FriendlyPrefix}{last + 1:D4}";
        }
        if (string.IsNullOrWhiteSpace(storyboard.BinFolder))
            storyboard.BinFolder = RelativePath.Join("storyboards", storyboard.FriendlyID);
        // The folder is made on disk only when the path stays inside the media root.
        if (_media.TryFullPath(storyboard.BinFolder, out var folder))
            Directory.CreateDirectory(folder);
    }

    /// <summary>Numbers the cards 1..n in their list order.</summary>
    private static void Renumber(Storyboard storyboard)
    {
        for (var i = 0; i < storyboard.Keyframes.Count; i++)
            storyboard.Keyframes[i].Sequence = i + 1;
    }
}
