/*
 * Applies a partial edit to a Scene. The music cue is handled first through ApplyMusicCue; then
 * non-null text keys replace stored values, and the story line is parsed from its name.
 * RequireCueBefore finds the nearest lower-numbered scene among the others. It throws when there
 * is no such scene or when that scene's music cue is empty, since a cue cannot continue from
 * nothing.
 */
using System.ComponentModel;
using ModelContextProtocol;
using TELTATRO.VideoProducerContext.AgentTools.Support;
using TELTATRO.VideoProducerContext.Core.Domain.Storyboards.Model;
using StoryLines = TELTATRO.VideoProducerContext.Core.Domain.Storyboards.Model.StoryLine;

namespace TELTATRO.VideoProducerContext.AgentTools.Inputs;

/// <summary>
/// A scene: a story label over the cards that share its number. Send only the
/// keys to change; an empty string clears a text key.
/// </summary>
[Description("A scene: a story label over the cards that share its number. Send only the keys to change; " +
    "an empty string clears a text key.")]
public sealed partial class SceneChanges
{
    [Description("The number cards give as sceneNumber. A new scene with none " +
        "takes the next unused number; changing a scene's number moves its cards " +
        "with it.")]
    public int? Number { get; set; }
    public string? Title { get; set; }
    [Description("One of: None, Setup, Desire, Conflict, Change, Result.")]
    public string? StoryLine { get; set; }
    [Description("The scene told in one line.")]
    public string? LineText { get; set; }
    [Description("The one picture the scene stands for.")]
    public string? Picture { get; set; }
    public string? People { get; set; }
    public string? Place { get; set; }
    public string? Gesture { get; set; }
    [Description("The scene's music cue's short name, for the film's one music track (never a clip prompt; clips carry no music).")]
    public string? MusicCueName { get; set; }
    [Description("The cue's mood in a few words, such as \"focused and driving\".")]
    public string? MusicCueMood { get; set; }
    [Description("The cue's tempo in beats per minute; 0 clears it.")]
    public int? MusicCueTempoBPM { get; set; }
    [Description("How the cue meets the next scene's cue. One of: " +
        "CarriesThrough, ChangesOnCut, DropsOut.")]
    public string? MusicCueJoin { get; set; }
    [Description("True: the same cue continues from the previous scene (this " +
        "scene's cue name, mood and tempo are not used). False: the scene has " +
        "its own cue.")]
    public bool? MusicCueContinuesPrevious { get; set; }
    [Description("True clears the scene's music cue, so the scene has none. Other " +
        "music keys sent with it are refused.")]
    public bool? ClearMusicCue { get; set; }

    public void ApplyTo(Scene scene, IEnumerable<Scene> otherScenes)
    {
        // Music goes first, so if ApplyMusicCue throws, none of the text keys below have been
        // written to the scene.
        ApplyMusicCue(scene, otherScenes);
        scene.Title = Title ?? scene.Title;
        scene.LineText = LineText ?? scene.LineText;
        scene.Picture = Picture ?? scene.Picture;
        scene.People = People ?? scene.People;
        scene.Place = Place ?? scene.Place;
        scene.Gesture = Gesture ?? scene.Gesture;
        // A blank story line clears to None instead of being parsed; any other text goes to
        // Names.Parse, which is given "storyLine" as the key name.
        if (StoryLine != null)
            scene.StoryLine = string.IsNullOrWhiteSpace(StoryLine)
                ? StoryLines.None
                : Names.Parse<StoryLines>(StoryLine, "storyLine");
    }

    private static void RequireCueBefore(Scene scene, IEnumerable<Scene> otherScenes)
    {
        // The scene itself is skipped by _id, so otherScenes may include it. Among lower numbers
        // the highest wins. For example, scene 4 with others numbered 1, 2 and 6 picks scene 2,
        // even though no scene 3 exists.
        Scene? before = otherScenes
            .Where(other => other._id != scene._id && other.Number < scene.Number)
            .MaxBy(other => other.Number);
        // The test is true both when before is null, because a null bool? is not equal to false,
        // and when its cue is empty. One check covers both refusals, and the message picks between
        // them.
        if (before?.MusicCue.IsEmpty() != false)
            throw new McpException(before == null
                ? $"Scene {scene.Number} is the first scene, so there is no cue before it to continue. " +
                  "Give it a cue of its own (musicCueName and the other keys). Nothing was saved."
                : $"Scene {before.Number}, the scene before scene {scene.Number}, has no music cue to " +
                  "continue. Give scene " + before.Number + " a cue first, or give scene " + scene.Number +
                  " a cue of its own. Nothing was saved.");
    }
}
