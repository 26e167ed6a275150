using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;
using TELTATRO.VideoProducerContext.Core.Domain.MediaItems.Model;
using TELTATRO.VideoProducerContext.Core.Domain.Storyboards.Commands;
using TELTATRO.VideoProducerContext.Core.Domain.Storyboards.Logic;
using TELTATRO.VideoProducerContext.Core.Domain.Storyboards.Model;
using ModelContextProtocol;

namespace TELTATRO.VideoProducerContext.AgentTools.Support;

/// <summary>
/// The reads of a storyboard an agent takes to find out what exists before it writes anything:
/// the storyboard, one part of it, its script and its music plan.
/// </summary>
public static class StoryboardReadout
{
    /// <summary>What the get_storyboard parameters say, shown to an agent in its tool list.</summary>
    public const string CardHelp =
        "Only this card: its _id or its shot name. The reply has card and the linkedMedia it names.";

    /// <summary>What the get_storyboard parameters say, shown to an agent in its tool list.</summary>
    public const string SceneHelp =
        "Only this scene, by number: the scene record (when there is one) and its cards in order, with the linkedMedia they name.";

    /// <summary>What the get_storyboard parameters say, shown to an agent in its tool list.</summary>
    public const string PartHelp =
        "Only one record type: basePrompt, characterSheets, props, locations, scenes or keyframes (the cards), with the linkedMedia it names.";

    /// <summary>
    /// The most characters a changed field's before or after may carry in this reply.
    /// </summary>
    private const int ChangedTextMost = 300;

    /// <summary>
    /// Builds the full read: the storyboard's own fields, with two keys taken out and the
    /// animatic's state, linked media, running time, each card's madeFromState and picture flags
    /// put in.
    /// </summary>
    public static JsonObject Whole(Storyboard storyboard, List<MediaItem> rows)
    {
        JsonObject node = ToolJson.Node(storyboard);

        // These two keys are left out of the reply; the animatic's state is given whole under
        // animaticApproval instead.
        node.Remove("nextStepMarks");
        node.Remove("animaticBuiltVersion");

        node["animaticApproval"] = Animatic(storyboard);

        // The list is wrapped in an object because Node needs one, so the rows go through
        // ToolJson's options. The items array is then cloned out, since a JsonNode that already
        // has a parent cannot be added to a second one.
        node["linkedMedia"] = ToolJson.Node(new
        {
            items = rows.Select(row => MediaSummary.Of(row, storyboard)).ToList()
        })["items"]!.DeepClone();

        node["runningTime"] = RunningTime.Format(RunningTime.Total(storyboard));

        // Picture flags go last: they search every object already in the node, linked media
        // included.
        AddMadeFromStates(node, storyboard, rows);
        AddPictureFlags(node, storyboard);

        return node;
    }

    /// <summary>
    /// Expects exactly one of card, scene or part; with none given, read with Whole instead. The
    /// part is cut from Whole's reply, so it carries the same computed states and flags as the full
    /// read.
    /// </summary>
    public static JsonObject Part(Storyboard storyboard, List<MediaItem> rows, string? card, int? scene, string? part)
    {
        // A blank or whitespace card or part counts as not given.
        if (new[] { !string.IsNullOrWhiteSpace(card), scene.HasValue, !string.IsNullOrWhiteSpace(part) }.Count(given => given) > 1)
            throw new McpException("Name one of card, scene or part, not several.");

        JsonObject whole = Whole(storyboard, rows);
        JsonObject reply = new()
        {
            ["_id"] = whole["_id"]?.DeepClone(),
            ["title"] = whole["title"]?.DeepClone()
        };

        if (!string.IsNullOrWhiteSpace(card))
            reply["card"] = CardNode(whole, FindCard(storyboard, card)._id).DeepClone();
        else if (scene.HasValue)
            AddScene(reply, whole, storyboard, scene.Value);
        else
            reply[PartName(part!)] = whole[PartName(part!)]?.DeepClone();

        // A basePrompt read also brings the animatic's approval state.
        if (!string.IsNullOrWhiteSpace(part) && PartName(part) == "basePrompt")
            reply["animaticApproval"] = whole["animaticApproval"]!.DeepClone();

        // Linked media are narrowed to the ids this reply names anywhere, so a one-card read
        // carries only that card's media.
        reply["linkedMedia"] = MediaNamedIn(reply, whole["linkedMedia"]!.AsArray());

        return reply;
    }

    /// <summary>Whether a read asks for the whole storyboard rather than one part.</summary>
    public static bool IsWhole(string? card, int? scene, string? part) =>
        string.IsNullOrWhiteSpace(card)
        && !scene.HasValue
        && string.IsNullOrWhiteSpace(part);

    public static JsonObject Script(Storyboard storyboard) => ToolJson.Node(new
    {
        script = ScriptText.Of(storyboard),

        combinedScript = CombinedScriptText.Of(storyboard),

        runningTime = RunningTime.Format(RunningTime.Total(storyboard))
    });

    public const string MusicBriefHelp =
        "Reads the film's music plan in running order, with real times from the cards' seconds: each cue's start, end and length, its mood, tempo in beats per minute and join "
        + "(CarriesThrough, ChangesOnCut or DropsOut: how it meets what follows), the scenes and shots it covers, and every music hit's film time and note. Make the "
        + "music track from this, one cue at a time at the length given, and place it by these times; never type a frame number by hand. A scene's cue is set with "
        + "upsert_scene (musicCue keys) and a shot's hit with update_card (musicHitSeconds, musicHitNote). Clips still carry no music.";

    /// <summary>
    /// get_music_brief's reply: the plan in running order, with real times from the cards' seconds.
    /// </summary>
    public static JsonObject Music(Storyboard storyboard)
    {
        MusicBrief brief = MusicBrief.For(storyboard);

        // hitsToFix is null when there are none, so WhenWritingNull leaves the key out of the
        // reply.
        var reply = new
        {
            runningTime = RunningTime.Format(brief.RunningSeconds),
            runningTimeSeconds = Rounded(brief.RunningSeconds),

            cues = brief.Cues.Select(cue => new
            {
                name = cue.Name,
                mood = cue.Mood,
                tempoBPM = cue.TempoBPM,
                join = cue.Join.ToString(),
                startsAt = RunningTime.Format(cue.StartSeconds),
                endsAt = RunningTime.Format(cue.EndSeconds),
                startSeconds = Rounded(cue.StartSeconds),
                endSeconds = Rounded(cue.EndSeconds),
                lengthSeconds = Rounded(cue.LengthSeconds),

                scenes = cue.Scenes,
                shots = cue.Shots
            }).ToList(),

            hits = brief.Hits.Select(hit => new
            {
                shot = hit.Shot,
                reachesAt = RunningTime.Format(hit.Seconds),
                reachesSeconds = Rounded(hit.Seconds),
                note = hit.Note
            }).ToList(),

            // The hits past the end of their shot, kept apart rather than dropped, each with what to do about it.
            hitsToFix = brief.HitsToFix.Count == 0
                ? null
                : brief.HitsToFix.Select(hit => new
                {
                    shot = hit.Shot,
                    hitAt = Rounded(hit.HitSeconds),
                    shotCardRunsTo = Rounded(hit.ShotSeconds),
                    note = hit.Note,
                    problem = "This hit is past the end of its shot, so it has no film time and is left out of hits. Move it onto the shot "
                        + "where the accent falls (update_card musicHitSeconds), or clear it (clearMusicHit)."
                }).ToList()
        };

        JsonObject node = ToolJson.Node(reply);

        // An empty plan says what is yet to be set, so a blank list is not read back as a brief.
        if (brief.IsEmpty)
            node["plan"] = "This storyboard has no music plan yet: give each scene a cue with upsert_scene, and a shot a hit with update_card where an accent should land.";

        return node;
    }

    /// <summary>
    /// The animatic's approval state: its status, the approved and built versions, their lines and the changes listed.
    /// </summary>
    public static JsonObject Animatic(Storyboard storyboard)
    {
        AnimaticState animatic = AnimaticState.For(storyboard);

        return ToolJson.Node(new
        {
            animatic.Status,
            version = animatic.Version,
            builtVersion = animatic.BuiltVersion,

            line = animatic.Line(),

            builtLine = animatic.BuiltLine(),

            changes = animatic.Changes.Select(change => new
            {
                kind = change.Kind,
                keyframeID = change.KeyframeID,
                shot = change.Shot,
                words = change.Words
            }).ToList()
        });
    }

    /// <summary>Seconds rounded as the structured reply shows them: three decimal places, halves away from zero.</summary>
    private static double Rounded(double seconds) => System.Math.Round(seconds, 3, System.MidpointRounding.AwayFromZero);

    /// <summary>
    /// Gives each card its computed state: keyed by _id, not by array order.
    /// </summary>
    private static void AddMadeFromStates(JsonObject node, Storyboard storyboard, List<MediaItem> rows)
    {
        // Entries are found by comparing the card's Guid in "D" form to the entry's _id string, so
        // a reordered array still gets the right state. A card with no entry is skipped.
        foreach (Keyframe card in storyboard.Keyframes)
        {
            JsonObject? entry = node["keyframes"]
                ?.AsArray()
                .FirstOrDefault(candidate => candidate?["_id"]?.GetValue<string>() == card._id.ToString("D"))
                ?.AsObject();

            // The state is wrapped in an object because Node needs one, then cloned out, since its
            // node already has a parent.
            if (entry != null)
                entry["madeFromState"] = ToolJson.Node(new { state = MadeFromState.Of(storyboard, card, rows) })["state"]!.DeepClone();
        }
    }

    /// <summary>
    /// Flags every record whose picture may no longer match what was reviewed, and says what for.
    /// </summary>
    private static void AddPictureFlags(JsonObject node, Storyboard storyboard)
    {
        // Only the first change for an id is kept; any later record with the same id is ignored.
        Dictionary<string, PictureChange> changes = [];

        foreach (PictureRecord record in PictureStamps.Of(storyboard))
        {
            if (PictureStamps.ChangeOf(record) is { } change)
                changes.TryAdd(record.ID.ToString("D"), change);
        }

        // The objects are listed before any is changed, because adding properties to a JsonObject
        // while it is being walked would break the walk.
        foreach (JsonObject entry in Objects(node).ToList())
        {
            // Objects whose _id is missing or not a string are never flagged.
            if (entry["_id"] is JsonValue id
                && id.TryGetValue(out string? key)
                && changes.TryGetValue(key, out PictureChange? change))
            {
                entry["pictureMayBeOutOfDate"] = true;
                entry["pictureChange"] = ToolJson.Node(new
                {
                    fields = change.Fields.Select(field => new
                    {
                        field = JsonNamingPolicy.CamelCase.ConvertName(field.Field),
                        label = field.Label,
                        was = Cut(field.Was),
                        now = Cut(field.Now)
                    }).ToList(),
                    changedBy = change.ChangedBy,
                    changedAt = change.ChangedAt
                });
            }
        }
    }

    /// <summary>
    /// Trims a before-and-after shown back to an agent, without splitting a character in two.
    /// </summary>
    private static string Cut(string text) =>
        text.Length <= ChangedTextMost
            ? text
            : text[..(char.IsHighSurrogate(text[ChangedTextMost - 1]) ? ChangedTextMost - 1 : ChangedTextMost)];

    /// <summary>
    /// Depth first, each object before what it holds. Children are copied to a list first so
    /// callers may change the objects they get back. A null child yields nothing.
    /// </summary>
    private static IEnumerable<JsonObject> Objects(JsonNode node)
    {
        if (node is JsonObject obj)
        {
            yield return obj;

            foreach (JsonNode? child in obj.Select(pair => pair.Value).ToList())
                foreach (JsonObject nested in Objects(child!))
                    yield return nested;
        }
        else if (node is JsonArray array)
        {
            foreach (JsonNode? child in array.ToList())
                foreach (JsonObject nested in Objects(child!))
                    yield return nested;
        }
    }

    /// <summary>
    /// A Guid match wins over a shot-name match. Shot names are trimmed and compared ignoring case,
    /// and when two cards share a name, the first in storyboard order is taken.
    /// </summary>
    private static Keyframe FindCard(Storyboard storyboard, string card)
    {
        string needle = card.Trim();

        return storyboard.Keyframes.FirstOrDefault(candidate => System.Guid.TryParse(needle, out System.Guid id) && candidate._id == id)
            ?? storyboard.Keyframes.FirstOrDefault(candidate => candidate.ShotName().Equals(needle, System.StringComparison.OrdinalIgnoreCase))
            ?? throw new McpException($"There is no card \"{card}\": give its _id or its shot name.");
    }

    /// <summary>
    /// Throws if the id is absent; every card id comes from the same storyboard Whole was built
    /// from.
    /// </summary>
    private static JsonNode CardNode(JsonObject whole, System.Guid id) =>
        whole["keyframes"]!.AsArray().First(candidate => candidate?["_id"]?.GetValue<string>() == id.ToString("D"));

    /// <summary>
    /// Lookups ignore case, and a few aliases map to the stored key, so "Cards" and "shots" both
    /// read keyframes.
    /// </summary>
    private static readonly Dictionary<string, string> Parts = new(System.StringComparer.OrdinalIgnoreCase)
    {
        ["basePrompt"] = "basePrompt",
        ["characterSheets"] = "characterSheets",
        ["characters"] = "characterSheets",
        ["props"] = "props",
        ["locations"] = "locations",
        ["scenes"] = "scenes",
        ["keyframes"] = "keyframes",
        ["cards"] = "keyframes",
        ["shots"] = "keyframes"
    };

    /// <summary>
    /// The input is trimmed before lookup; an unknown name throws with the list of accepted names.
    /// </summary>
    private static string PartName(string part) =>
        Parts.TryGetValue(part.Trim(), out string? name)
            ? name
            : throw new McpException($"part \"{part}\" is not one of: basePrompt, characterSheets, props, locations, scenes, keyframes.");

    /// <summary>Puts one scene's record, when there is one, and its cards in order into the reply.</summary>
    private static void AddScene(JsonObject reply, JsonObject whole, Storyboard storyboard, int number)
    {
        // Cards keep their storyboard order.
        List<Keyframe> cards = [.. storyboard.Keyframes.Where(card => card.SceneNumber == number)];
        Scene? record = storyboard.Scenes.FirstOrDefault(candidate => candidate.Number == number);

        // A scene counts as existing if it has a record or at least one card.
        if (record == null && cards.Count == 0)
            throw new McpException($"There is no scene {number}.");

        if (record != null)
            reply["scene"] = whole["scenes"]!.AsArray().First(candidate => candidate?["_id"]?.GetValue<string>() == record._id.ToString("D")).DeepClone();

        reply["keyframes"] = new JsonArray([.. cards.Select(card => CardNode(whole, card._id).DeepClone())]);
    }

    /// <summary>Keeps only the linked media whose id the part names somewhere.</summary>
    private static JsonArray MediaNamedIn(JsonObject part, JsonArray media)
    {
        // Every string leaf in the reply counts, not only media fields, and ids match ignoring
        // case.
        HashSet<string> named = new(Values(part), System.StringComparer.OrdinalIgnoreCase);

        return new JsonArray(media
            .Where(row => row?["id"]?.GetValue<string>() is { } id && named.Contains(id))
            .Select(row => row!.DeepClone())
            .ToArray());
    }

    /// <summary>Every string leaf value in a node.</summary>
    private static IEnumerable<string> Values(JsonNode node) => node switch
    {
        JsonObject obj => obj.SelectMany(pair => Values(pair.Value!)),
        JsonArray list => list.SelectMany(Values),
        JsonValue value when value.TryGetValue(out string? leaf) => [leaf],
        _ => []
    };
}
