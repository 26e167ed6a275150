/*
 * Integration tests that build the real service container over a temporary folder and check what
 * the stores save, read back and refuse. Each test instance gets its own root, a fixed clock and a
 * named picture-change source, and Dispose deletes the whole folder. Storyboard tests cover ids,
 * friendly ids, revision checks, card order and change crediting. Media tests cover moving
 * references between items, reconciling the index with files on disk, and refusing unknown items.
 * The last tests check the path helpers of the files context on their own.
 */
using Microsoft.Extensions.DependencyInjection;
using TELTATRO.FilesContext.Core.Files;
using TELTATRO.FilesContext.Core.Keys;
using TELTATRO.FilesContext.Core.Stores;
using TELTATRO.VideoProducerContext.Core.Domain.MediaItems.Commands;
using TELTATRO.VideoProducerContext.Core.Domain.MediaItems.Logic;
using TELTATRO.VideoProducerContext.Core.Domain.MediaItems.Model;
using TELTATRO.VideoProducerContext.Core.Domain.MediaItems.Queries;
using TELTATRO.VideoProducerContext.Core.Domain.Storyboards;
using TELTATRO.VideoProducerContext.Core.Domain.Storyboards.Commands;
using TELTATRO.VideoProducerContext.Core.Domain.Storyboards.Logic;
using TELTATRO.VideoProducerContext.Core.Domain.Storyboards.Model;
using TELTATRO.VideoProducerContext.Core.Domain.Storyboards.Queries;
using TELTATRO.VideoProducerContext.Core.Media;

namespace TELTATRO.VideoProducerContext.Tests;

public sealed class StoreTests : IDisposable
{
    /// <summary>
    /// A fixed instant, so the ChangedAt value of a recorded change can be compared exactly.
    /// </summary>
    private static readonly DateTimeOffset Now = new(2026, 3, 1, 9, 30, 0, TimeSpan.Zero);
    /// <summary>
    /// xUnit creates a new instance for each test, so every test writes under its own folder with a
    /// new name.
    /// </summary>
    private readonly string _root = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());
    private readonly ServiceProvider _services;

    public StoreTests() => _services = Build();

    private string Media => Path.Combine(_root, "media");
    /// <summary>
    /// The services are resolved from the provider on each use, so every access goes through the
    /// same container.
    /// </summary>
    private IStoryboardQueries Storyboards => _services.GetRequiredService<IStoryboardQueries>();
    private IStoryboardCommands Commands => _services.GetRequiredService<IStoryboardCommands>();
    private IMediaItemQueries Items => _services.GetRequiredService<IMediaItemQueries>();
    private IMediaItemCommands ItemCommands => _services.GetRequiredService<IMediaItemCommands>();

    /// <summary>
    /// The provider is disposed before the folder is deleted, so the services are ended before
    /// their files go.
    /// </summary>
    public void Dispose()
    {
        _services.Dispose();
        if (Directory.Exists(_root))
            Directory.Delete(_root, recursive: true);
    }

    /// <summary>
    /// Also used to open a second container over the same root, to prove that stored data outlives
    /// one provider.
    /// </summary>
    private ServiceProvider Build()
    {
        var services = new ServiceCollection();
        // Registered before AddVideoProducerCore, which is where this fixed clock gets into the
        // recorded timestamps.
        services.AddSingleton<TimeProvider>(new FixedClock(Now));
        services.AddVideoProducerCore(Path.Combine(_root, "data"), Media);
        // The name given here is what a picture text change is expected to be credited to.
        services.AddSingleton<IPictureChangeSource>(new PictureChangeSource("Agent Test"));
        return services.BuildServiceProvider();
    }

    /// <summary>
    /// Saves the storyboard, adds each card in turn, then reloads it. The returned copy therefore
    /// carries the stored ids, sequences and revisions.
    /// </summary>
    private async Task<Storyboard> WithCards(params string[] labels)
    {
        var saved = await Commands.Save(new Storyboard { Title = "Launch" });
        foreach (var label in labels)
            await Commands.SaveKeyframe(new Keyframe { StoryboardID = saved._id, Label = label });
        return (await Storyboards.ByID(saved._id))!;
    }

    private static string[] Order(Storyboard storyboard) => [.. storyboard.Keyframes.Select(card => card.Label!)];

    // Storyboards

    [Fact]
    public async Task A_new_storyboard_gets_its_id_friendly_id_and_media_folder()
    {
        // Friendly ids are numbered in save order, as in SB-0001 then SB-0002. The bin folder and
        // a matching folder under the media root are created on the first save.
        var first = await Commands.Save(new Storyboard { Title = "Launch" });
        var second = await Commands.Save(new Storyboard { Title = "Sequel" });

        Assert.NotEqual(Guid.Empty, first._id);
        Assert.Equal(("SB-0001", "storyboards/SB-0001"), (first.FriendlyID, first.BinFolder));
        Assert.Equal("SB-0002", second.FriendlyID);
        Assert.True(Directory.Exists(Path.Combine(Media, "storyboards", "SB-0001")));
        Assert.Equal("Launch", (await Storyboards.ByID(first._id))!.Title);
    }

    [Fact]
    public async Task A_stale_copy_is_refused_and_a_fresh_one_raises_the_revision()
    {
        // Both copies are loaded at the same revision. Saving one raises the revision by one and
        // gives its cards the same revision, which leaves the other copy stale.
        var loaded = await WithCards("a");
        var other = (await Storyboards.ByID(loaded._id))!;

        loaded.Title = "First";
        var saved = await Commands.Save(loaded);
        other.Title = "Second";

        Assert.Equal(loaded.Revision + 1, saved.Revision);
        Assert.Equal(saved.Revision, saved.Keyframes[0].Revision);
        // The stale copy is refused both as a whole storyboard and through one of its cards, and
        // the first title survives.
        await Assert.ThrowsAsync<StoryboardChangedException>(() => Commands.Save(other));
        await Assert.ThrowsAsync<StoryboardChangedException>(() => Commands.SaveKeyframe(other.Keyframes[0]));
        Assert.Equal("First", (await Storyboards.ByID(loaded._id))!.Title);
    }

    [Fact]
    public async Task Cards_are_appended_and_moved_keeping_the_others_order()
    {
        var storyboard = await WithCards("a", "b", "c", "d");
        Assert.Equal(["a", "b", "c", "d"], Order(storyboard));
        Assert.Equal([1, 2, 3, 4], storyboard.Keyframes.Select(card => card.Sequence));

        // A target past the end, such as 99, places the card last. The other cards keep their
        // relative order.
        await Commands.MoveKeyframe(storyboard.Keyframes[0]._id, 99);
        Assert.Equal(["b", "c", "d", "a"], Order((await Storyboards.ByID(storyboard._id))!));

        // Keyframes[2] is still "c" from the first load. A target below the start, such as -3,
        // moves it first, and the sequences are renumbered 1 to 4 with no gaps.
        await Commands.MoveKeyframe(storyboard.Keyframes[2]._id, -3);
        var moved = (await Storyboards.ByID(storyboard._id))!;
        Assert.Equal(["c", "b", "d", "a"], Order(moved));
        Assert.Equal([1, 2, 3, 4], moved.Keyframes.Select(card => card.Sequence));
        // Moving an id that does not belong to any card throws.
        await Assert.ThrowsAsync<InvalidOperationException>(() => Commands.MoveKeyframe(Guid.NewGuid(), 0));
    }

    [Fact]
    public async Task A_picture_text_change_is_credited_to_the_registered_source()
    {
        var storyboard = await WithCards("a");
        storyboard.Keyframes[0].Prompt = "A red door";
        // The card is linked to a take before its first save. That save records a baseline with no
        // author yet.
        TakeTargets.SetLinked(storyboard, new TakeTarget(TakeTargetKind.Keyframe, storyboard.Keyframes[0]._id), Guid.NewGuid());
        storyboard = await Commands.Save(storyboard);
        Assert.Null(storyboard.Keyframes[0].PictureBaseline!.ChangedBy);

        storyboard.Keyframes[0].Prompt = "A blue door";
        // The next prompt change is credited to the registered source at the clock's time, and the
        // baseline keeps the earlier prompt text.
        var baseline = (await Commands.Save(storyboard)).Keyframes[0].PictureBaseline!;

        Assert.Equal(("Agent Test", Now), (baseline.ChangedBy, baseline.ChangedAt));
        Assert.Equal("A red door", baseline.Fields[nameof(Keyframe.Prompt)]);
    }

    [Fact]
    public async Task A_second_store_over_the_same_folder_reads_what_the_first_wrote()
    {
        var storyboard = await WithCards("a");
        var item = await ItemCommands.Save(new MediaItem { RelativePath = "storyboards/SB-0001/a.png", Caption = "Door" });

        using var second = Build();
        Assert.Equal(["a"], Order((await second.GetRequiredService<IStoryboardQueries>().ByID(storyboard._id))!));
        Assert.Equal("Door", (await second.GetRequiredService<IMediaItemQueries>().ByID(item._id))!.Caption);
        // A new storyboard saved through the second container gets SB-0002, so friendly-id
        // numbering continues from what is stored on disk.
        Assert.Equal("SB-0002", (await second.GetRequiredService<IStoryboardCommands>().Save(new Storyboard())).FriendlyID);
    }

    // Media

    [Fact]
    public async Task MoveReferences_moves_slots_made_from_and_take_and_copies_the_caption()
    {
        var old = await ItemCommands.Save(new MediaItem { RelativePath = "storyboards/SB-0001/old.png", Caption = "Door" });
        var replacement = await ItemCommands.Save(new MediaItem { RelativePath = "storyboards/SB-0001/new.png" });
        var storyboard = await WithCards("a", "b");
        var take = new MediaTake(new TakeTarget(TakeTargetKind.Keyframe, storyboard.Keyframes[0]._id), 1);
        // The old item becomes a take of the first card before any slot refers to it, so the move
        // must carry the take as well.
        await _services.GetRequiredService<IMediaTakeCommands>().SetTake(old._id, take);
        storyboard.Keyframes[0].ImageMediaItemID = old._id;
        storyboard.Keyframes[1].MadeFromMediaItemID = old._id;
        storyboard.Props.Add(new Prop { _id = Guid.NewGuid(), Name = "Key", ImageMediaItemID = old._id });
        storyboard = await Commands.Save(storyboard);
        // One item used in three slots, a card's start image, another card's made-from and a prop
        // image, is listed in that order.
        Assert.Equal(["StartImage", "MadeFrom", "Prop"], MediaItemReferences.To(storyboard, old._id).Select(use => use.Slot));

        await ItemCommands.MoveReferences(old._id, replacement._id);

        var moved = (await Storyboards.ByID(storyboard._id))!;
        Assert.Empty(MediaItemReferences.To(moved, old._id));
        Assert.Equal(3, MediaItemReferences.To(moved, replacement._id).Count);
        var (oldAfter, newAfter) = ((await Items.ByID(old._id))!, (await Items.ByID(replacement._id))!);
        // The caption is copied to the replacement, which had none, and the take moves across,
        // leaving the old item without one.
        Assert.Equal(("Door", take), (newAfter.Caption, newAfter.Take));
        Assert.Null(oldAfter.Take);
    }

    [Fact]
    public async Task Reconcile_indexes_new_files_with_their_kind_and_marks_vanished_ones_missing()
    {
        var folder = Path.Combine(Media, "bin", "clips");
        Directory.CreateDirectory(folder);
        File.WriteAllText(Path.Combine(Media, "bin", "a.png"), "x");
        File.WriteAllText(Path.Combine(folder, "b.mp4"), "x");
        // A file whose name begins with a dot is expected not to be indexed.
        File.WriteAllText(Path.Combine(folder, ".hidden"), "x");
        var reconciler = _services.GetRequiredService<IMediaReconciler>();
        var owner = Guid.NewGuid();

        // Reconciling twice must not add duplicate rows.
        await reconciler.Reconcile("Storyboard", owner, "bin");
        await reconciler.Reconcile("Storyboard", owner, "bin");
        // The folder filter ignores case, so "BIN" finds items stored under "bin". Kinds follow
        // the file extensions.
        var listed = await Items.UnderFolder("BIN");
        Assert.Equal([("bin/a.png", FileKind.Image), ("bin/clips/b.mp4", FileKind.Video)], listed.Select(item => (item.RelativePath, item.Kind)));
        Assert.All(listed, item => Assert.Equal(("Storyboard", owner, false), (item.OwnerKind, item.OwnerID, item.IsMissing)));
        // A lookup by path accepts backslashes and other capitals and still finds the same row.
        Assert.Equal(listed[1]._id, (await Items.ByRelativePath("Bin\\clips\\B.mp4"))!._id);

        // A vanished file keeps its row with the same id and is marked missing.
        File.Delete(Path.Combine(folder, "b.mp4"));
        await reconciler.Reconcile("Storyboard", owner, "bin");
        Assert.True((await Items.ByID(listed[1]._id))!.IsMissing);

        // When the file returns, the same row is marked present again and no second row is added.
        File.WriteAllText(Path.Combine(folder, "b.mp4"), "x");
        await reconciler.Reconcile("Storyboard", owner, "bin");
        Assert.False((await Items.ByID(listed[1]._id))!.IsMissing);
        Assert.Equal(2, (await Items.UnderFolder("bin")).Count);
    }

    [Fact]
    public async Task Unknown_media_items_and_notes_on_non_takes_are_refused()
    {
        var item = await ItemCommands.Save(new MediaItem { RelativePath = "bin/a.png" });

        // Captioning an id with no row throws instead of creating one.
        await Assert.ThrowsAsync<InvalidOperationException>(() => ItemCommands.SetCaption(Guid.NewGuid(), "x"));
        // A take note is refused on an item that is not a take.
        await Assert.ThrowsAsync<InvalidOperationException>(
            () => _services.GetRequiredService<IMediaTakeCommands>().SetTakeNote(item._id, "too dark"));
    }

    // Files context

    [Fact]
    public void RelativePath_follows_its_rules()
    {
        // Normalising drops the leading "./", turns backslashes into slashes, folds repeated
        // separators and removes the trailing slash.
        Assert.Equal("clips/scene-2/a.mp4", RelativePath.Normalize(@"./clips\\scene-2//a.mp4/"));
        // A top-level name has an empty parent.
        Assert.Equal(("clips", ""), (RelativePath.Parent("clips/a.mp4"), RelativePath.Parent("a.mp4")));
        Assert.Equal("a.mp4", RelativePath.Name("clips/a.mp4"));
        Assert.Equal("clips/a.mp4", RelativePath.Join("clips/", "a.mp4"));
        // IsUnder ignores case and works by whole segments, so "clips2" is not under "clips". A
        // folder is not under itself.
        Assert.True(RelativePath.IsUnder("Clips/A.mp4", "clips"));
        Assert.False(RelativePath.IsUnder("clips2/a.mp4", "clips"));
        Assert.False(RelativePath.IsUnder("clips", "clips"));
    }

    [Fact]
    public void DiskFileLocalPaths_refuses_a_path_that_leaves_the_root()
    {
        var paths = new DiskFileLocalPaths(Media);

        // A path that climbs out of the root is refused. An accepted path resolves against the
        // root's full path.
        Assert.False(paths.TryFullPath("../x", out _));
        Assert.True(paths.TryFullPath("bin/a.png", out var full));
        Assert.Equal(Path.Combine(Path.GetFullPath(Media), "bin", "a.png"), full);
    }

    /// <summary>
    /// Only GetUtcNow is overridden, so any time read through it returns the same fixed instant.
    /// </summary>
    private sealed class FixedClock(DateTimeOffset now) : TimeProvider
    {
        public override DateTimeOffset GetUtcNow() => now;
    }
}
