/*
 * Exercises the agent tools end to end, one test per job, by calling them by name through a
 * ToolSession started over a fresh temporary folder. xUnit builds a new instance for each test, so
 * each test gets its own folder, project id and presentation id, and InitializeAsync starts the
 * session before the test runs. Most tests first call Board, which creates the storyboard and
 * records its media subfolder in _bin; OnDisk, Linked and index_media rely on that folder, so
 * Board must come first. Tools answer with JSON nodes that the tests read by property name;
 * Refusal returns the refusal text for asserting on.
 */
using System.Diagnostics;
using System.Text.Json.Nodes;
using TELTATRO.VideoProducerContext.AgentTools;
using TELTATRO.VideoProducerContext.Core.Domain.Storyboards.Logic;

namespace TELTATRO.VideoProducerContext.Tests;

/// <summary>One test a job: each calls the tools over MCP, on a server joined by the start's own registration, over
/// JSON stores in a temporary folder.</summary>
public sealed class JobTests : IAsyncLifetime
{
    /// <summary>
    /// A new random folder under the system temp path, so tests never share stores or media;
    /// DisposeAsync deletes it with everything inside.
    /// </summary>
    private readonly string _root = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());
    /// <summary>
    /// The project the session is started for; tools that take no projectID act on this project's
    /// record.
    /// </summary>
    private readonly Guid _project = Guid.NewGuid();
    private readonly Guid _presentation = Guid.NewGuid();
    /// <summary>
    /// Set by InitializeAsync before any test body runs; Job02 and Job23 dispose it and replace it
    /// with a restarted session.
    /// </summary>
    private ToolSession _tools = null!;
    /// <summary>
    /// The storyboard's media subfolder name, empty until Board runs; OnDisk puts files under
    /// media/&lt;_bin&gt;, so files written before Board land straight in the media folder.
    /// </summary>
    private string _bin = "";

    public async Task InitializeAsync() => _tools = await ToolSession.Start(_root, _project, _presentation);

    public async Task DisposeAsync()
    {
        // The session is disposed before the folder is deleted, so it no longer holds the store
        // files open when they are removed.
        await _tools.DisposeAsync();
        Directory.Delete(_root, recursive: true);
    }

    /// <summary>
    /// Creates the storyboard titled Launch and keeps its binFolder, which later relative media
    /// paths resolve under.
    /// </summary>
    private async Task<JsonNode> Board()
    {
        var board = await _tools.Call("create_storyboard", """{"title":"Launch"}""");
        _bin = (string)board["binFolder"]!;
        return board;
    }

    /// <summary>
    /// Adds a card with the given changes object, spliced in as raw JSON, and returns the new
    /// card's _id; the default "{}" adds a card with nothing set.
    /// </summary>
    private async Task<string> Card(string changes = "{}") =>
        (string)(await _tools.Call("add_card", $$"""{"changes":{{changes}}}"""))["card"]!["_id"]!;

    /// <summary>Puts a file into the storyboard's media folder and returns its path there.</summary>
    private string OnDisk(string name, byte[]? bytes = null)
    {
        // The returned value is the bare name, not this full path, because the tools take paths
        // relative to the storyboard's bin folder.
        var path = Path.Combine(_root, "media", _bin, name);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllBytes(path, bytes ?? Png(512, 288));
        return name;
    }

    /// <summary>The head of a PNG of the given size: its signature and header chunk.</summary>
    private static byte[] Png(int width, int height) =>
        [0x89, (byte)'P', (byte)'N', (byte)'G', 13, 10, 26, 10, 0, 0, 0, 13, (byte)'I', (byte)'H', (byte)'D', (byte)'R',
         .. BitConverter.GetBytes(width).Reverse(), .. BitConverter.GetBytes(height).Reverse(), 8, 2, 0, 0, 0];

    /// <summary>
    /// Links a file, given relative to the bin folder, into the named slot of the owner record, and
    /// returns the media item id the tool made for it.
    /// </summary>
    private async Task<string> Linked(string slot, string owner, string file) =>
        (string)(await _tools.Call("link_media", $$"""{"slot":"{{slot}}","ownerID":"{{owner}}","relativePath":"{{file}}"}"""))["mediaItemID"]!;

    /// <summary>
    /// Finds one media item's summary by id in a list_media page of up to 200 items with an empty
    /// filter; First throws if the id is not on that page.
    /// </summary>
    private async Task<JsonNode> Summary(string id) =>
        (await _tools.Call("list_media", $$"""{"filter":"","limit":200}"""))["items"]!.AsArray().First(item => (string)item!["id"]! == id)!;

    [Fact]
    public async Task Job01_the_start_serves_the_record_set_or_the_chat_project_set()
    {
        // A session started with a project must offer at least these record tools; Superset allows
        // it to offer more.
        var names = await _tools.ToolNames();
        Assert.Superset(new HashSet<string>
        {
            "create_storyboard", "get_storyboard", "get_composed_prompt", "link_media", "confirm_picture", "record_credit_spend",
            "get_project_storyboard", "get_project_script", "get_project_music_brief", "list_project_media",
            "get_presentation_brief", "update_presentation_brief", "review_take",
        }, names.ToHashSet());

        // A session with no project is the chat set: project reads that take a projectID are
        // offered, and the storyboard-bound tools are not.
        await using var chat = await ToolSession.Start(Path.Combine(_root, "chat"), project: null);
        var chatNames = await chat.ToolNames();
        Assert.Contains("get_project_storyboard", chatNames);
        Assert.DoesNotContain("get_storyboard", chatNames);
        // Tools that still answer in this session refuse until they are told which project to act
        // on.
        Assert.Contains("Name the project with projectID", await chat.Refusal("create_storyboard", """{"title":"X"}"""));
        Assert.Contains("Name the project with projectID", await chat.Refusal("list_media"));
    }

    [Fact]
    public async Task Job02_create_storyboard_keeps_it_on_the_project_record_for_the_next_start()
    {
        // Before Board runs, both the storyboard read and the media list refuse, even when the
        // project is named.
        Assert.Contains("has no storyboard yet", await _tools.Refusal("get_storyboard"));
        Assert.Contains("has no storyboard yet", await _tools.Refusal("list_media", $$"""{"projectID":"{{_project}}"}"""));
        var board = await Board();
        // The first storyboard under this root gets friendly id SB-0001.
        Assert.Equal(("Launch", "SB-0001"), ((string)board["title"]!, (string)board["friendlyID"]!));
        Assert.Contains("already has a storyboard", await _tools.Refusal("create_storyboard", """{"title":"Again"}"""));

        // Restarting over the same folder and project proves the storyboard was kept on disk, not
        // only in the session's memory.
        await _tools.DisposeAsync();
        _tools = await ToolSession.Start(_root, _project);
        Assert.Equal("Launch", (string)(await _tools.Call("get_storyboard"))["title"]!);
        Assert.Equal((string)board["_id"]!, (string)(await _tools.Call("get_project_storyboard", $$"""{"projectID":"{{_project}}"}"""))["_id"]!);
    }

    [Fact]
    public async Task Job03_get_storyboard_reads_the_whole_or_one_card()
    {
        await Board();
        var card = await Card("""{"label":"1A","prompt":"A lighthouse"}""");
        var whole = await _tools.Call("get_storyboard");
        // A card with no duration set still gives a running time of 0:05, and a card with no
        // source frame reports madeFromState none.
        Assert.Equal(("0:05", "notApproved", "none"), ((string)whole["runningTime"]!, (string)whole["animaticApproval"]!["status"]!,
            (string)whole["keyframes"]![0]!["madeFromState"]!));

        // The lookup by label matches "1a" to the card labelled "1A", so it ignores case.
        var one = await _tools.Call("get_storyboard", """{"card":"1a"}""");
        Assert.Equal(card, (string)one["card"]!["_id"]!);
        // Only one of card, scene or part may be named per call; naming two is refused.
        Assert.Contains("Name one of card, scene or part", await _tools.Refusal("get_storyboard", """{"card":"1A","part":"props"}"""));
    }

    [Fact]
    public async Task Job04_get_script_gives_the_narration_in_shot_order_under_scene_headings()
    {
        await Board();
        await _tools.Call("upsert_scene", """{"changes":{"number":1,"title":"Arrival"}}""");
        await Card("""{"narration":"First we arrive."}""");
        await Card("""{"narration":"Then we stay."}""");
        var script = (string)(await _tools.Call("get_script"))["script"]!;
        // Positions in the script text prove the order: the scene heading comes before its first
        // line, and the cards keep the order they were added in.
        Assert.True(script.IndexOf("Arrival", StringComparison.Ordinal) < script.IndexOf("First we arrive.", StringComparison.Ordinal));
        Assert.True(script.IndexOf("First we arrive.", StringComparison.Ordinal) < script.IndexOf("Then we stay.", StringComparison.Ordinal));
    }

    [Fact]
    public async Task Job05_get_music_brief_times_cues_and_hits_from_the_cards_seconds()
    {
        await Board();
        // Scene 1 starts the cue Drive, and scene 2 continues it, so the brief must report one cue
        // spanning both scenes.
        await _tools.Call("upsert_scene", """{"changes":{"number":1,"musicCueName":"Drive","musicCueTempoBPM":120}}""");
        await _tools.Call("upsert_scene", """{"changes":{"number":2,"musicCueContinuesPrevious":true}}""");
        await Card("""{"durationSeconds":4}""");
        // This card goes into scene 2; the hit falls 2.5 seconds into this 6-second card.
        await Card("""{"sceneNumber":2,"durationSeconds":6,"musicHitSeconds":2.5,"musicHitNote":"the handshake"}""");

        var brief = await _tools.Call("get_music_brief");
        var cue = brief["cues"]!.AsArray().Single()!;
        // Traced: scene 1's card runs 0 to 4 seconds and scene 2's card 4 to 10, so the continued
        // cue runs from 0.0 to 10.0.
        Assert.Equal(("Drive", 0.0, 10.0), ((string)cue["name"]!, (double)cue["startSeconds"]!, (double)cue["endSeconds"]!));
        // The hit is reached at 4 + 2.5 = 6.5 seconds, the first card's length plus the hit's
        // offset into the second card.
        Assert.Equal(6.5, (double)brief["hits"]![0]!["reachesSeconds"]!);
    }

    [Fact]
    public async Task Job06_get_composed_prompt_composes_from_the_records_and_starts_a_card_from_a_frame()
    {
        await Board();
        await _tools.Call("set_base_prompt", """{"changes":{"style":"ink wash"}}""");
        var source = await Card("""{"prompt":"A harbour at dawn"}""");
        Assert.Contains("A harbour at dawn", (string)(await _tools.Call("get_composed_prompt", $$"""{"kind":"cardImage","id":"{{source}}"}"""))["text"]!);
        Assert.Contains("ink wash", (string)(await _tools.Call("get_composed_prompt", """{"kind":"basePrompt"}"""))["text"]!);

        // This card is made from the source card's frame with a change, so its prompt depends on
        // that source having a picture.
        var edited = await Card($$"""{"madeFromKeyframeID":"{{source}}","changeFromSource":"the boats have sailed"}""");
        var ask = $$"""{"kind":"cardImage","id":"{{edited}}"}""";
        // Until the source card has a start image there is nothing to change, so composing the
        // edited card's prompt is refused.
        Assert.Contains("No prompt yet: make shot", await _tools.Refusal("get_composed_prompt", ask));

        var image = await Linked("StartImage", source, OnDisk("harbour.png"));
        var frame = await _tools.Call("get_composed_prompt", ask);
        Assert.Contains("the boats have sailed", (string)frame["text"]!);
        // Once linked, the source's start image is handed over as the first attachment, beside a
        // text that carries the change.
        Assert.Equal(image, (string)frame["attachments"]![0]!["mediaItemID"]!);
    }

    [Fact]
    public async Task Job07_update_storyboard_and_set_base_prompt_keep_the_level_and_budget_rules()
    {
        await Board();
        // The padded title comes back trimmed.
        Assert.Equal("Launch 2", (string)(await _tools.Call("update_storyboard", """{"title":" Launch 2 "}"""))["title"]!);
        // Refused because ShotAutopilot cannot be set yet, even with a budget given in the same
        // call.
        Assert.Contains("cannot be set yet", await _tools.Refusal("set_base_prompt", """{"changes":{"level":"ShotAutopilot","creditBudget":100}}"""));

        var prompt = await _tools.Call("set_base_prompt", """{"changes":{"automaticMode":true,"maxDrafts":50,"creditBudget":300,"cameraControl":{"lens":"35mm"}}}""");
        // The test expects automaticMode to give the Assisted level and the 50 asked drafts to
        // come back as 10.
        Assert.Equal(("Assisted", 10, 300, "35mm"), ((string)prompt["level"]!, (int)prompt["maxDrafts"]!, (int)prompt["creditBudget"]!,
            (string)prompt["cameraControl"]!["lens"]!));
        // A budget of 0 clears it: creditBudget comes back absent rather than 0.
        Assert.Null((await _tools.Call("set_base_prompt", """{"changes":{"creditBudget":0}}"""))["creditBudget"]);
    }

    [Fact]
    public async Task Job08_the_animatic_is_built_approved_put_out_of_date_and_cleared()
    {
        await Board();
        var card = await Card();
        // Approving version 1 before any animatic is built is refused and nothing is stored.
        Assert.Contains("Nothing was saved", await _tools.Refusal("set_animatic_approved", """{"version":1}"""));
        await _tools.Call("set_animatic_built", """{"version":2}""");
        Assert.Equal("approved", (string)(await _tools.Call("set_animatic_approved", """{"version":2}"""))["status"]!);

        // Changing a card's duration after approval is what puts the approval out of date.
        await _tools.Call("update_card", $$"""{"cardID":"{{card}}","changes":{"durationSeconds":8} }""");
        var mark = (await _tools.Call("get_storyboard", """{"part":"basePrompt"}"""))["animaticApproval"]!;
        Assert.Equal("outOfDate", (string)mark["status"]!);
        // The out-of-date mark names the changed card by its keyframeID, so the person can see
        // which shot moved.
        Assert.Equal(card, (string)mark["changes"]![0]!["keyframeID"]!);
        Assert.Equal("notApproved", (string)(await _tools.Call("clear_animatic_approval"))["status"]!);
    }

    [Fact]
    public async Task Job09_cards_are_added_changed_moved_and_started_from_a_frame()
    {
        await Board();
        var first = await Card("""{"label":"A"}""");
        await Card("""{"label":"C","sceneNumber":2}""");
        // Inserted after A, so the list reads A, B, C, and B takes A's scene 1 rather than C's
        // scene 2.
        var added = await _tools.Call("add_card", $$"""{"afterCardID":"{{first}}","changes":{"label":"B","title":"Middle"} }""");
        Assert.Equal(["A", "B", "C"], added["cards"]!.AsArray().Select(card => (string)card!["shot"]!));
        Assert.Equal(1, (int)added["card"]!["sceneNumber"]!);

        // Position 9 is past the end of three cards, and the card lands last.
        var moved = await _tools.Call("move_card", $$"""{"cardID":"{{first}}","position":9}""");
        Assert.Equal(["B", "C", "A"], moved["cards"]!.AsArray().Select(card => (string)card!["shot"]!));

        var second = (string)added["card"]!["_id"]!;
        // A card cannot be made from its own frame; the refusal saves nothing.
        Assert.Contains("Nothing was saved", await _tools.Refusal("update_card", $$"""{"cardID":"{{first}}","changes":{"madeFromKeyframeID":"{{first}}","changeFromSource":"x"} }"""));
        var linked = await _tools.Call("update_card", $$"""{"cardID":"{{second}}","changes":{"madeFromKeyframeID":"{{first}}","changeFromSource":"night"} }""");
        Assert.Equal(first, (string)linked["madeFromKeyframeID"]!);
        // B is made from A, so making A from B would form a cycle and is refused.
        Assert.Contains("close a loop", await _tools.Refusal("update_card", $$"""{"cardID":"{{first}}","changes":{"madeFromKeyframeID":"{{second}}","changeFromSource":"day"} }"""));
        Assert.Null((await _tools.Call("clear_card_made_from", $$"""{"cardID":"{{second}}"}"""))["madeFromKeyframeID"]);
    }

    [Fact]
    public async Task Job10_scenes_are_added_renumbered_with_their_cards_and_given_music_cues()
    {
        await Board();
        // The join "changes on cut" is given in words and stored as ChangesOnCut.
        var scene = await _tools.Call("upsert_scene", """{"changes":{"title":"Opening","musicCueName":"Calm","musicCueJoin":"changes on cut"}}""");
        Assert.Equal((1, "ChangesOnCut"), ((int)scene["number"]!, (string)scene["musicCue"]!["join"]!));
        var card = await Card();

        // Renumbering the scene to 4 also moves its card, whose sceneNumber then reads 4.
        await _tools.Call("upsert_scene", $$"""{"id":"{{scene["_id"]}}","changes":{"number":4,"clearMusicCue":true} }""");
        Assert.Equal(4, (int)(await _tools.Call("get_storyboard", $$"""{"card":"{{card}}"}"""))["card"]!["sceneNumber"]!);
        // The scene is now the first one, so there is no earlier cue for it to continue.
        Assert.Contains("is the first scene", await _tools.Refusal("upsert_scene", $$"""{"id":"{{scene["_id"]}}","changes":{"musicCueContinuesPrevious":true} }"""));
        // Clearing the cue and naming a new one in the same call contradict each other and are
        // refused.
        Assert.Contains("Send", await _tools.Refusal("upsert_scene", $$"""{"id":"{{scene["_id"]}}","changes":{"clearMusicCue":true,"musicCueName":"X"} }"""));
    }

    [Fact]
    public async Task Job11_character_sheets_and_outfits_are_added_and_changed()
    {
        await Board();
        var sheet = await _tools.Call("upsert_character_sheet", """{"changes":{"name":"Dez","look":"tall, red coat","accent":{"colour":"#0b93c2","placement":"Clothing","clothing":"scarf"},"outfits":[{"outfit":"Night","prompt":"dark jacket"}]}}""");
        var outfit = (string)sheet["variants"]![0]!["_id"]!;
        // The outfit is matched by its id, so its prompt is changed in place; fields not sent,
        // such as the accent, keep their values.
        var changed = await _tools.Call("upsert_character_sheet", $$"""{"id":"{{sheet["_id"]}}","changes":{"outfits":[{"id":"{{outfit}}","prompt":"dark raincoat"}]} }""");
        Assert.Equal(("dark raincoat", "Clothing"), ((string)changed["variants"]![0]!["prompt"]!, (string)changed["accent"]!["placement"]!));
        // An outfit's composed prompt includes its character's name.
        Assert.Contains("Dez", (string)(await _tools.Call("get_composed_prompt", $$"""{"kind":"outfit","id":"{{outfit}}"}"""))["text"]!);
    }

    [Fact]
    public async Task Job12_props_and_states_are_added_with_unique_names()
    {
        await Board();
        var prop = await _tools.Call("upsert_prop", """{"changes":{"name":"Block house","look":"wooden blocks","states":[{"name":"Finished","prompt":"roof on"}]}}""");
        Assert.Equal("Finished", (string)prop["states"]![0]!["name"]!);
        // Prop names are unique without regard to case, so "block HOUSE" clashes with "Block
        // house".
        Assert.Contains("Nothing was saved", await _tools.Refusal("upsert_prop", """{"changes":{"name":"block HOUSE"}}"""));
        // State names are unique within a prop in the same way: "finished" clashes with
        // "Finished".
        Assert.Contains("Nothing was saved", await _tools.Refusal("upsert_prop", $$"""{"id":"{{prop["_id"]}}","changes":{"states":[{"name":"finished"}]} }"""));
    }

    [Fact]
    public async Task Job13_locations_and_views_are_added_and_set_on_a_card()
    {
        await Board();
        var location = await _tools.Call("upsert_location", """{"changes":{"name":"Harbour","backdropPrompt":"quay and boats","tint":{"lineColour":"#222"},"views":[{"name":"Night","prompt":"lamps lit"}]}}""");
        var view = (string)location["views"]![0]!["_id"]!;
        var card = await Card($$"""{"locationID":"{{location["_id"]}}","locationViewID":"{{view}}"}""");
        Assert.Equal(view, (string)(await _tools.Call("get_storyboard", $$"""{"card":"{{card}}"}"""))["card"]!["locationViewID"]!);
        Assert.Contains("lamps lit", (string)(await _tools.Call("get_composed_prompt", $$"""{"kind":"locationView","id":"{{view}}"}"""))["text"]!);
    }

    [Fact]
    public async Task Job14_removals_are_asked_of_the_person_and_nothing_is_deleted()
    {
        await Board();
        var card = await Card("""{"label":"7","title":"Dock"}""");
        var prop = (string)(await _tools.Call("upsert_prop", """{"changes":{"name":"Lamp"}}"""))["_id"]!;
        await _tools.Call("update_card", $$"""{"cardID":"{{card}}","changes":{"props":[{"propID":"{{prop}}"}]} }""");

        // The request tools only describe what would go; the card's label is built as "Shot
        // <label>: <title>".
        var cards = await _tools.Call("request_delete_cards", $$"""{"cardIDs":["{{card}}"]}""");
        Assert.Equal(("cards", "Shot 7: Dock"), ((string)cards["kind"]!, (string)cards["items"]![0]!["label"]!));
        Assert.Contains("1", (string)(await _tools.Call("request_delete_props", $$"""{"propIDs":["{{prop}}"]}"""))["items"]![0]!["label"]!);
        // The storyboard's removal label counts its cards, here 1.
        Assert.Contains("Launch (1 cards)", (string)(await _tools.Call("request_delete_storyboard"))["items"]![0]!["label"]!);
        // After all three requests the card is still there, so nothing was deleted.
        Assert.Single((await _tools.Call("get_storyboard"))["keyframes"]!.AsArray());
    }

    [Fact]
    public async Task Job15_list_media_lists_summarises_filters_and_pages()
    {
        await Board();
        OnDisk("frames/a.png");
        OnDisk("frames/b.png");
        // A single byte is enough here; the listing goes by name and folder, not by content.
        OnDisk("clips/c.mp4", [0]);
        await _tools.Call("index_media", """{"relativePath":"frames/a.png"}""");

        // Only a.png was indexed, yet all three files are listed, so the listing includes files
        // found in the folder.
        Assert.Equal(3, (await _tools.Call("list_media"))["media"]!.AsArray().Count);
        var summary = await _tools.Call("list_media", """{"summary":true}""");
        Assert.Equal((2, 1), ((int)summary["byKind"]!["Image"]!, (int)summary["byFolder"]!["clips"]!));
        var page = await _tools.Call("list_media", """{"kind":"image","limit":1}""");
        // Two images with a limit of 1 give total 2 and a next offset of 1, where the second page
        // starts.
        Assert.Equal((2, 1), ((int)page["total"]!, (int)page["nextOffset"]!));
    }

    [Fact]
    public async Task Job16_index_media_adds_a_file_already_in_the_folder()
    {
        await Board();
        var item = await _tools.Call("index_media", $$"""{"relativePath":"{{OnDisk("stills/dock.jpg")}}"}""");
        // The path given is relative to the bin folder; the stored path is prefixed with it.
        Assert.Equal(($"{_bin}/stills/dock.jpg", "Image"), ((string)item["relativePath"]!, (string)item["kind"]!));
        // Indexing the same file again returns the same item instead of making a second one.
        Assert.Equal((string)item["id"]!, (string)(await _tools.Call("index_media", """{"relativePath":"stills/dock.jpg"}"""))["id"]!);
        // A path that climbs out of the media folder with ".." is refused.
        Assert.Contains("is not a path inside the media folder", await _tools.Refusal("index_media", """{"relativePath":"../secret.png"}"""));
    }

    [Fact]
    public async Task Job17_link_media_makes_the_next_take_and_clear_media_link_empties_the_slot()
    {
        await Board();
        var card = await Card();
        // The slot name "start image" is accepted as well as StartImage.
        var first = await _tools.Call("link_media", $$"""{"slot":"start image","ownerID":"{{card}}","relativePath":"{{OnDisk("one.png")}}"}""");
        var second = await _tools.Call("link_media", $$"""{"slot":"StartImage","ownerID":"{{card}}","relativePath":"{{OnDisk("two.png")}}"}""");
        // Each link into the same slot makes the next take, numbered 1 then 2.
        Assert.Equal((1, 2), ((int)first["takeNumber"]!, (int)second["takeNumber"]!));
        // The Clip slot takes only videos, so a PNG is refused there.
        Assert.Contains("Only a video", await _tools.Refusal("link_media", $$"""{"slot":"Clip","ownerID":"{{card}}","relativePath":"one.png"}"""));

        await _tools.Call("clear_media_link", $$"""{"slot":"StartImage","ownerID":"{{card}}"}""");
        // Clearing the slot leaves the card with no image item at all.
        Assert.Null((await _tools.Call("get_storyboard", $$"""{"card":"{{card}}"}"""))["card"]!["imageMediaItemID"]);
    }

    [Fact]
    public async Task Job18_files_are_marked_used_captioned_and_stamped_with_their_tool()
    {
        await Board();
        var id = (string)(await _tools.Call("index_media", $$"""{"relativePath":"{{OnDisk("a.png")}}"}"""))["id"]!;
        await _tools.Call("set_media_used", $$"""{"mediaItemIDs":["{{id}}"],"used":true}""");
        await _tools.Call("set_media_caption", $$"""{"mediaItemID":"{{id}}","caption":"the quay"}""");
        var made = await _tools.Call("set_media_made_with", $$"""{"mediaItemID":"{{id}}","madeWith":"Imagen"}""");
        // The tool given to set_media_made_with comes back as usedStyle.
        Assert.Equal((true, "the quay", "Imagen"), ((bool)made["isUsed"]!, (string)made["caption"]!, (string)made["usedStyle"]!));
    }

    [Fact]
    public async Task Job19_rename_keeps_the_links_and_relink_repairs_them_after_a_move()
    {
        await Board();
        var card = await Card();
        var id = await Linked("StartImage", card, OnDisk("old.png"));
        // The rename moves the file on disk and keeps the card's link to the same item.
        var renamed = await _tools.Call("rename_media_file", $$"""{"mediaItemID":"{{id}}","newFileName":"dock.png"}""");
        Assert.Equal($"{_bin}/dock.png", (string)renamed["newPath"]!);
        Assert.True(File.Exists(Path.Combine(_root, "media", _bin, "dock.png")));
        // The new name must keep the file's extension; .png to .jpg is refused.
        Assert.Contains("keep the extension", await _tools.Refusal("rename_media_file", $$"""{"mediaItemID":"{{id}}","newFileName":"dock.jpg"}"""));

        // Moving the file outside the tools breaks its item; indexing the new name makes a new
        // item, and relink moves the card's link onto it.
        File.Move(Path.Combine(_root, "media", _bin, "dock.png"), Path.Combine(_root, "media", _bin, "moved.png"));
        var moved = (string)(await _tools.Call("index_media", """{"relativePath":"moved.png"}"""))["id"]!;
        await _tools.Call("relink_media", $$"""{"oldMediaItemID":"{{id}}","newMediaItemID":"{{moved}}"}""");
        Assert.Equal(moved, (string)(await _tools.Call("get_storyboard", $$"""{"card":"{{card}}"}"""))["card"]!["imageMediaItemID"]!);
        // The old item stays listed but is marked missing, since its file is gone.
        Assert.True((bool)(await Summary(id))["isMissing"]!);
    }

    [Fact]
    public async Task Job20_takes_keep_notes_judgements_reviews_dismissals_and_the_best_take()
    {
        await Board();
        var card = await Card("""{"label":"3"}""");
        // Both clips are takes in the same card's Clip slot, so the ranking below compares them.
        var poor = await Linked("Clip", card, OnDisk("poor.mp4", [0]));
        var good = await Linked("Clip", card, OnDisk("good.mp4", [0]));
        await _tools.Call("set_take_note", $$"""{"mediaItemID":"{{poor}}","whatWasWrong":"too dark"}""");
        await _tools.Call("set_take_judgement", $$"""{"mediaItemID":"{{poor}}","judgement":"Wrong: Major dark"}""");
        var review = """{"verdict":"FixFirst","findings":[{"severity":"Major","text":"The boat vanishes."},{"severity":"Minor","atSeconds":1,"text":"Soft focus."}]}""";
        // A Pass verdict with a Major finding is refused: FixFirst must be given exactly when the
        // findings call for it.
        Assert.Contains("FixFirst exactly when", await _tools.Refusal("set_take_review", $$"""{"mediaItemID":"{{poor}}","review":{"verdict":"Pass","findings":[{"severity":"Major","text":"x"}]} }"""));
        await _tools.Call("set_take_review", $$"""{"mediaItemID":"{{poor}}","review":{{review}}}""");
        await _tools.Call("set_take_review", $$"""{"mediaItemID":"{{good}}","review":{"verdict":"Pass","findings":[{"severity":"Minor","text":"Grain."}]} }""");

        var dismissed = await _tools.Call("dismiss_review_finding", $$"""{"mediaItemID":"{{poor}}","findingIndex":0}""");
        // With the one Major finding dismissed, only the Minor one is left, so the computed
        // verdict becomes Pass while the stored verdict stays FixFirst.
        Assert.Equal(("FixFirst", "Pass"), ((string)dismissed["take"]!["review"]!["verdict"]!, (string)dismissed["take"]!["review"]!["computedVerdict"]!));
        // Index 5 is beyond the two findings, and the refusal names it.
        Assert.Contains("there is no finding 5", await _tools.Refusal("restore_review_finding", $$"""{"mediaItemID":"{{poor}}","findingIndex":5}"""));
        await _tools.Call("restore_review_finding", $$"""{"mediaItemID":"{{poor}}","findingIndex":0}""");

        // Shot 3 is named by the card's label; the best take is chosen from both given items and
        // both are ranked.
        var best = await _tools.Call("link_best_take", $$"""{"shot":"3","mediaItemIDs":["{{poor}}","{{good}}"]}""");
        Assert.Equal((good, 2), ((string)best["mediaItemID"]!, best["ranking"]!.AsArray().Count));
        Assert.Equal(("too dark", "Wrong: Major dark"), ((string)(await Summary(poor))["take"]!["whatWasWrong"]!, (string)(await Summary(poor))["take"]!["ownJudgement"]!));
    }

    [Fact]
    public async Task Job21_review_take_has_a_still_and_a_clip_reviewed_independently()
    {
        await Board();
        var card = await Card("""{"prompt":"A quay","cameraMovement":"locked off"}""");
        var still = await Linked("StartImage", card, OnDisk("still.png", Png(64, 64)));
        var reviewed = await _tools.Call("review_take", $$"""{"mediaItemID":"{{still}}"}""");
        Assert.Equal("Pass", (string)reviewed["take"]!["review"]!["verdict"]!);
        Assert.Contains("too small", (string)reviewed["take"]!["review"]!["findings"]![0]!["text"]!);

        var clip = Path.Combine(_root, "media", _bin, "clip.mp4");
        // Needs ffmpeg on the path: it renders a plain navy colour source at 24 frames a second
        // for 2 seconds into the bin folder.
        using (var ffmpeg = Process.Start("ffmpeg", ["-v", "error", "-f", "lavfi", "-i", "color=c=navy:size=320x240:rate=24:duration=2", "-pix_fmt", "yuv420p", clip]))
            await ffmpeg.WaitForExitAsync();
        var take = await Linked("Clip", card, "clip.mp4");
        var measured = (await _tools.Call("review_take", $$"""{"mediaItemID":"{{take}}"}"""))["take"]!["review"]!;
        // The clip-checker's faults reach the reviewer as Major findings, so a still clip gives
        // FixFirst.
        Assert.Equal("FixFirst", (string)measured["verdict"]!);
        Assert.Contains("does not move", (string)measured["faults"]![0]!);
        // 24 frames a second for 2 seconds gives the 48 frames the measures report.
        Assert.Contains("Frames: 48", measured["measures"]!.AsArray().Select(line => (string)line!));
    }

    [Fact]
    public async Task Job22_copy_media_to_project_copies_the_file_and_links_it_to_the_same_named_record()
    {
        await Board();
        var lamp = (string)(await _tools.Call("upsert_prop", """{"changes":{"name":"Lamp"}}"""))["_id"]!;
        var image = await Linked("Prop", lamp, OnDisk("props/lamp.png"));
        var unnamed = (string)(await _tools.Call("upsert_character_sheet", """{"changes":{}}"""))["_id"]!;
        // The same file is also linked to a sheet with no name, which cannot be matched in another
        // project.
        await Linked("CharacterSheet", unnamed, "props/lamp.png");

        var other = Guid.NewGuid();
        // A second project over the same root gets its own storyboard, an unnamed sheet and a prop
        // named "lamp"; the session is closed before the copy.
        await using (var there = await ToolSession.Start(_root, other))
        {
            await there.Call("create_storyboard", """{"title":"Sequel"}""");
            await there.Call("upsert_character_sheet", """{"changes":{}}""");
            await there.Call("upsert_prop", """{"changes":{"name":"lamp"}}""");
        }
        var copy = await _tools.Call("copy_media_to_project", $$"""{"sourceProjectID":"{{_project}}","mediaItemID":"{{image}}","targetProjectID":"{{other}}"}""");
        // The copy goes under the target's storyboard folder, keeping the props/lamp.png subpath;
        // that storyboard is the second under this root, so SB-0002.
        Assert.Equal("storyboards/SB-0002/props/lamp.png", (string)copy["relativePath"]!);
        // The source prop Lamp is matched to the target's prop "lamp", so names match without
        // regard to case.
        Assert.Equal("prop lamp", (string)copy["linked"]![0]!["label"]!);
        // The unnamed sheet's label is "character sheet " with an empty name after it, and it is
        // reported as having no match.
        Assert.Equal("character sheet ", (string)copy["slotsWithNoMatch"]![0]!);
        var props = (await _tools.Call("get_project_storyboard", $$"""{"projectID":"{{other}}","part":"props"}"""))["props"]!;
        Assert.Equal((string)copy["mediaItemID"]!, (string)props[0]!["imageMediaItemID"]!);
    }

    [Fact]
    public async Task Job23_a_changed_picture_text_is_flagged_with_who_changed_it_until_confirm_picture()
    {
        await _tools.DisposeAsync();
        // Restarts with a picture-change source that stamps changes as "Agent Test", so the flag
        // below can name who changed the text.
        _tools = await ToolSession.Start(_root, _project, more: services =>
            services.UseVideoProducerPictureSource(new PictureChangeSource("Agent Test")));
        await Board();
        var sheet = (string)(await _tools.Call("upsert_character_sheet", """{"changes":{"name":"Dez","look":"red coat"}}"""))["_id"]!;
        await Linked("CharacterSheet", sheet, OnDisk("dez.png"));
        // The look changes after a picture was linked, which is what flags the picture as perhaps
        // out of date.
        await _tools.Call("upsert_character_sheet", $$"""{"id":"{{sheet}}","changes":{"look":"blue coat"} }""");

        var flagged = (await _tools.Call("get_storyboard", """{"part":"characterSheets"}"""))["characterSheets"]![0]!;
        Assert.True((bool)flagged["pictureMayBeOutOfDate"]!);
        Assert.Equal(("look", "red coat", "blue coat", "Agent Test"), ((string)flagged["pictureChange"]!["fields"]![0]!["field"]!,
            (string)flagged["pictureChange"]!["fields"]![0]!["was"]!, (string)flagged["pictureChange"]!["fields"]![0]!["now"]!,
            (string)flagged["pictureChange"]!["changedBy"]!));

        await _tools.Call("confirm_picture", $$"""{"id":"{{sheet}}"}""");
        // Confirming clears the flag; it then comes back absent, not false.
        Assert.Null((await _tools.Call("get_storyboard", """{"part":"characterSheets"}"""))["characterSheets"]![0]!["pictureMayBeOutOfDate"]);
        // An id with no record and linked picture is refused.
        Assert.Contains("with a picture linked", await _tools.Refusal("confirm_picture", $$"""{"id":"{{Guid.NewGuid()}}"}"""));
    }

    [Fact]
    public async Task Job24_the_credit_ledger_answers_against_the_budget_and_records_spends()
    {
        await Board();
        // With no budget set the check answers "no budget" instead of judging the amount.
        Assert.Equal("no budget", (string)(await _tools.Call("check_credit_budget", """{"credits":10}"""))["answer"]!);
        await _tools.Call("set_base_prompt", """{"changes":{"creditBudget":100}}""");
        await _tools.Call("record_credit_spend", """{"credits":30,"what":"draft of 1A","balanceBefore":500,"balanceAfter":470}""");
        var spend = await _tools.Call("record_credit_spend", """{"credits":10,"what":"draft of 1B","balanceBefore":460,"balanceAfter":450}""");
        // Traced: 30 + 10 = 40 spent of 100 leaves 60; the balance fell from 470 to 460 between
        // the two records, so 10 credits went unrecorded.
        Assert.Equal((40, 60, 10), ((int)spend["spent"]!, (int)spend["left"]!, (int)spend["unrecordedCredits"]!));
        // 61 is more than the 60 left, so it would pass the budget; 60 exactly still fits.
        Assert.Equal("would pass", (string)(await _tools.Call("check_credit_budget", """{"credits":61}"""))["answer"]!);
        Assert.Equal("fits", (string)(await _tools.Call("check_credit_budget", """{"credits":60}"""))["answer"]!);
    }

    [Fact]
    public async Task Job25_any_project_is_read_by_its_id()
    {
        Assert.Contains("has no storyboard yet", await _tools.Refusal("get_project_script", $$"""{"projectID":"{{_project}}"}"""));
        // A project id that matches no project is refused differently from a project with no
        // storyboard.
        Assert.Contains("There is no project", await _tools.Refusal("get_project_storyboard", $$"""{"projectID":"{{Guid.NewGuid()}}"}"""));
        await Board();
        await Card("""{"narration":"Welcome aboard."}""");
        var asked = $$"""{"projectID":"{{_project}}"}""";
        Assert.Contains("Welcome aboard.", (string)(await _tools.Call("get_project_script", asked))["script"]!);
        // The music brief titles the project "Project " followed by its id.
        Assert.Equal("Project " + _project, (string)(await _tools.Call("get_project_music_brief", asked))["projectTitle"]!);
        OnDisk("a.png");
        await _tools.Call("index_media", """{"relativePath":"a.png"}""");
        Assert.Single((await _tools.Call("list_project_media", asked))["media"]!.AsArray());
    }

    [Fact]
    public async Task Job26_the_presentation_brief_is_read_and_changed()
    {
        // The brief's id is the presentation id the session was started with.
        Assert.Equal(_presentation.ToString(), (string)(await _tools.Call("get_presentation_brief"))["id"]!);
        // The due date is sent with a one-digit month and day; the test expects it back
        // zero-padded.
        var brief = await _tools.Call("update_presentation_brief", """{"changes":{"prospect":"Harbour Co","dueDate":"2026-3-5","targetSeconds":90,"status":"InProduction"}}""");
        Assert.Equal(("Harbour Co", "2026-03-05", 90.0, "InProduction"), ((string)brief["prospect"]!, (string)brief["dueDate"]!,
            (double)brief["targetSeconds"]!, (string)brief["status"]!));
        // Text that is not a year-month-day date is refused.
        Assert.Contains("is not a year-month-day date", await _tools.Refusal("update_presentation_brief", """{"changes":{"dueDate":"next week"}}"""));
    }
}
