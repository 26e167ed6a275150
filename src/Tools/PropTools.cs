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
/// Tools for changing the story's props.
/// </summary>
[McpServerToolType]
public sealed class PropTools
{
    private readonly StoryboardToolbox _toolbox;

    /// <summary>
    /// Creates the prop tools.
    /// </summary>
    public PropTools(StoryboardToolbox toolbox)
    {
        _toolbox = toolbox;
    }

    /// <summary>
    /// Adds a prop or changes an existing one.
    /// </summary>
    /// <param name="id">The _id, or nothing to add a new prop.</param>
    /// <param name="changes">The keys to change.</param>
    /// <param name="projectID">The _id of the project to act on. Leave out
    /// to act on this chat's own record; an agent with no record of its
    /// own must give it.</param>
    [McpServerTool(Name = "upsert_prop"), Description("Adds a prop (no id) or changes one (its _id), with its states: a state with an id is changed, one without is added. Send only the keys to change. A prop needs a name, and prop names (and a prop's state names) are unique ignoring capitals. Saves at once and returns the prop as stored, with the _id of every state. Link the prop's image and the states' images with link_media (slots Prop and PropState). Put a prop on a shot with the props key of add_card or update_card.")]
    public Task<string> UpsertProp(
        [Description("The prop's _id; leave out to add a new prop.")] Guid? id = null,
        PropChanges? changes = null,
        [Description("The _id of the project to act on. Leave out to act on this chat's own record; an agent with no record of its own must give it.")] Guid? projectID = null,
        CancellationToken token = default)
    {
        return _toolbox.Write("save the prop", projectID, async () =>
        {
            // With no changes, an empty set is used, so a call with only an id still runs through
            // ApplyTo and the save.
            changes ??= new PropChanges();
            var storyboard = await _toolbox.Load(projectID, token);
            Prop prop;

            if (id is not null)
            {
                var propID = id.Value;
                // An unknown id fails before the storyboard is touched.
                prop = storyboard.Props.FirstOrDefault(candidate => candidate._id == propID)
                    ?? throw new McpException($"There is no prop {propID}.");
            }
            else
            {
                // The new prop gets its _id here, before ApplyTo and the save, so the stored prop
                // can be found by it afterwards. The list is rebuilt with the prop at the end.
                prop = new Prop { _id = Guid.NewGuid() };
                storyboard.Props = storyboard.Props.Append(prop).ToList();
            }

            changes.ApplyTo(storyboard, prop);

            var saved = await _toolbox.StoryboardCommands.Save(storyboard, token);
            // The reply is taken from the saved storyboard, not from the local prop, so it holds
            // what storage returned, including each state's _id.
            return ToolJson.Of(saved.Props.First(candidate => candidate._id == prop._id));
        });
    }

    /// <summary>
    /// Asks the person to confirm removing one or more props.
    /// </summary>
    /// <param name="propIDs">The props' _ids.</param>
    /// <param name="projectID">The _id of the project to act on. Leave out
    /// to act on this chat's own record; an agent with no record of its
    /// own must give it.</param>
    [McpServerTool(Name = "request_delete_props"), Description("Asks the person to confirm removing one or more props with their states. Deletes nothing: the app asks, naming each prop with how many shots use it, and removes only when they confirm. Shots that held a removed prop drop it. Images in the folder stay. Afterwards tell them a confirmation is waiting.")]
    public Task<string> RequestDeleteProps(
        [Description("The props' _ids.")] List<Guid> propIDs,
        [Description("The _id of the project to act on. Leave out to act on this chat's own record; an agent with no record of its own must give it.")] Guid? projectID = null,
        CancellationToken token = default)
    {
        // This is a Read because it changes nothing. It only builds a request that the app shows
        // to the person, who removes the props by confirming.
        return _toolbox.Read("ask to remove the props", async () =>
        {
            var storyboard = await _toolbox.Load(projectID, token);

            // Duplicates are dropped so each prop is named once. Any unknown id fails the whole
            // request, so no partial request is sent.
            var items = propIDs.Distinct().Select(id => storyboard.Props
                .FirstOrDefault(prop => prop._id == id)
                ?? throw new McpException($"There is no prop {id}."))
                .Select(prop => StoryboardProps.DeleteItem(storyboard, prop)).ToList();

            // This is reached only with an empty list, since unknown ids have already thrown.
            if (items.Count == 0)
            {
                throw new McpException("Name at least one prop.");
            }

            // The kind string and the storyboard's _id go with the items so the request names what
            // to remove and where.
            return DeleteRequest.For("props", storyboard._id, items).ToJson();
        });
    }

    /// <summary>
    /// Asks the person to confirm removing one or more prop states.
    /// </summary>
    /// <param name="stateIDs">The states' _ids.</param>
    /// <param name="projectID">The _id of the project to act on. Leave out
    /// to act on this chat's own record; an agent with no record of its
    /// own must give it.</param>
    [McpServerTool(Name = "request_delete_prop_states"), Description("Asks the person to confirm removing one or more prop states. Deletes nothing: the app asks, and removes only when they confirm. Shots that used a removed state show the prop's main look. Afterwards tell them a confirmation is waiting.")]
    public Task<string> RequestDeletePropStates(
        [Description("The states' _ids.")] List<Guid> stateIDs,
        [Description("The _id of the project to act on. Leave out to act on this chat's own record; an agent with no record of its own must give it.")] Guid? projectID = null,
        CancellationToken token = default)
    {
        return _toolbox.Read("ask to remove the states", async () =>
        {
            var storyboard = await _toolbox.Load(projectID, token);
            var items = new List<DeleteRequestItem>();

            // Duplicate ids are dropped so each state appears once in the request.
            foreach (var stateID in stateIDs.Distinct())
            {
                var state = TakeTargets.FindState(storyboard, stateID)
                    ?? throw new McpException($"There is no prop state {stateID}.");
                // FindState has just found this state, so its owning prop is taken to exist; the !
                // relies on that.
                items.Add(StoryboardProps.DeleteItem(storyboard, TakeTargets.OwnerOfState(storyboard, stateID)!, state));
            }

            // This is reached only with an empty list, since unknown ids have already thrown.
            if (items.Count == 0)
            {
                throw new McpException("Name at least one state.");
            }

            return DeleteRequest.For("propStates", storyboard._id, items).ToJson();
        });
    }
}
