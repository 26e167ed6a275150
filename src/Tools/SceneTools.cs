using System.ComponentModel;
using TELTATRO.VideoProducerContext.AgentTools.Hosting;
using TELTATRO.VideoProducerContext.AgentTools.Inputs;
using TELTATRO.VideoProducerContext.AgentTools.Support;
using TELTATRO.VideoProducerContext.Core.Domain.Storyboards.Logic;
using TELTATRO.VideoProducerContext.Core.Domain.Storyboards.Model;
using ModelContextProtocol;
using ModelContextProtocol.Server;

namespace TELTATRO.VideoProducerContext.AgentTools.Tools;

/// <summary>
/// Tools for changing the story's scenes.
/// </summary>
[McpServerToolType]
public sealed class SceneTools
{
    private readonly StoryboardToolbox _toolbox;

    /// <summary>
    /// Creates the scene tools.
    /// </summary>
    public SceneTools(StoryboardToolbox toolbox)
    {
        _toolbox = toolbox;
    }

    /// <summary>
    /// Adds a scene or changes an existing one.
    /// </summary>
    /// <param name="id">The _id, or nothing to add a new scene.</param>
    /// <param name="changes">The keys to change.</param>
    /// <param name="projectID">The _id of the project to act on. Leave out
    /// to act on this chat's own record; an agent with no record of its
    /// own must give it.</param>
    [McpServerTool(Name = "upsert_scene"), Description("Adds a scene (no id) or changes one (its _id). Send only the keys to change. A number already used by another scene is refused. Changing a scene's number moves its cards onto the new number. The scene's music cue for the film's music track is set with the musicCue keys (get_music_brief reads the whole plan). Saves at once and returns the scene as stored.")]
    public Task<string> UpsertScene(
        [Description("The scene's _id; leave out to add a new scene.")] Guid? id = null,
        SceneChanges? changes = null,
        [Description("The _id of the project to act on. Leave out to act on this chat's own record; an agent with no record of its own must give it.")] Guid? projectID = null,
        CancellationToken token = default)
    {
        return _toolbox.Write("save the scene", projectID, async () =>
        {
            // With no changes, an empty set is used, so an add with nothing given still creates a
            // scene with the next unused number.
            changes ??= new SceneChanges();
            var storyboard = await _toolbox.Load(projectID, token);
            Scene scene;

            if (id is null)
            {
                scene = AddScene(storyboard, changes.Number);
            }
            else
            {
                var sceneID = id.Value;

                scene = storyboard.Scenes.FirstOrDefault(candidate => candidate._id == sceneID)
                    ?? throw new McpException($"There is no scene {sceneID}.");

                // The scene is renumbered only when a number is given and it differs. This runs
                // before ApplyTo, so the scene's cards move with it.
                if (changes.Number is int number && number != scene.Number)
                {
                    Renumber(storyboard, scene, number);
                }
            }

            changes.ApplyTo(scene, storyboard.Scenes);
            // The list is kept in number order after any add or renumber. For example, scenes 1
            // and 3 plus a new scene 2 are stored as 1, 2, 3.
            storyboard.Scenes = storyboard.Scenes.OrderBy(record => record.Number).ToList();

            var saved = await _toolbox.StoryboardCommands.Save(storyboard, token);
            // The reply is taken from the saved storyboard, so it shows the scene as stored.
            return ToolJson.Of(saved.Scenes.First(candidate => candidate._id == scene._id));
        });
    }

    /// <summary>
    /// Asks the person to confirm removing one or more scenes.
    /// </summary>
    /// <param name="sceneIDs">The scenes' _ids.</param>
    /// <param name="projectID">The _id of the project to act on. Leave out
    /// to act on this chat's own record; an agent with no record of its
    /// own must give it.</param>
    [McpServerTool(Name = "request_delete_scenes"), Description("Asks the person to confirm removing one or more scenes. Deletes nothing: the app asks, and removes only when they confirm. The cards on a removed scene's number keep the number. Afterwards tell them a confirmation is waiting.")]
    public Task<string> RequestDeleteScenes(
        [Description("The scenes' _ids.")] List<Guid> sceneIDs,
        [Description("The _id of the project to act on. Leave out to act on this chat's own record; an agent with no record of its own must give it.")] Guid? projectID = null,
        CancellationToken token = default)
    {
        // This is a Read because it changes nothing. The app removes the scenes only when the
        // person confirms.
        return _toolbox.Read("ask to remove the scenes", async () =>
        {
            var storyboard = await _toolbox.Load(projectID, token);

            // Duplicates are dropped, and any unknown id fails the whole request. Each item is
            // labelled with the scene's heading.
            var items = sceneIDs.Distinct().Select(id => storyboard.Scenes
                .FirstOrDefault(scene => scene._id == id)
                ?? throw new McpException($"There is no scene {id}."))
                .Select(scene => new DeleteRequestItem
                {
                    ID = scene._id,
                    Label = SceneRecords.Heading(scene)
                }).ToList();

            // This is reached only with an empty list, since unknown ids have already thrown.
            if (items.Count == 0)
            {
                throw new McpException("Name at least one scene.");
            }

            return DeleteRequest.For("scenes", storyboard._id, items).ToJson();
        });
    }

    private static Scene AddScene(Storyboard storyboard, int? requestedNumber)
    {
        // With no number given, the next unused one is taken. The duplicate check below applies
        // either way.
        var number = requestedNumber ?? SceneRecords.NextUnusedNumber(storyboard);

        if (storyboard.Scenes.Any(other => other.Number == number))
        {
            throw new McpException($"Scene {number} already exists. Pass its id to change it.");
        }

        var scene = new Scene { _id = Guid.NewGuid(), Number = number };
        storyboard.Scenes = storyboard.Scenes.Append(scene).ToList();

        return scene;
    }

    private static void Renumber(Storyboard storyboard, Scene scene, int newNumber)
    {
        // Both checks run before anything changes, so a refusal leaves the storyboard as it was.
        if (storyboard.Scenes.Any(other => other._id != scene._id && other.Number == newNumber))
        {
            throw new McpException($"Scene {newNumber} already exists.");
        }

        // Cards can keep a number with no scene, for example after that scene is removed. Moving
        // onto such a number would merge those cards into this scene, so it is refused. Moving
        // scene 2 to 5 fails if any card is on 5; otherwise every card on 2 becomes 5.
        if (storyboard.Keyframes.Any(card => card.SceneNumber == newNumber))
        {
            throw new McpException($"Cards already use scene number {newNumber}.");
        }

        // The old number is kept before it is overwritten, because it is needed to find the cards
        // to move.
        var oldNumber = scene.Number;
        scene.Number = newNumber;

        foreach (var card in storyboard.Keyframes.Where(card => card.SceneNumber == oldNumber))
        {
            card.SceneNumber = newNumber;
        }
    }
}
