/*
 * Exposes MCP tools that let an agent add or change a storyboard's locations and views, and that
 * only build confirmation requests for removals. The upsert runs inside the toolbox's Write
 * wrapper. It loads the storyboard for the given or default project, finds or appends the
 * location, applies the partial changes, saves, and replies with the location read back from the
 * saved result. The three request tools run inside Read and check every named id against the
 * loaded storyboard. They return DeleteRequest JSON holding a kind string, the storyboard's _id
 * and labelled items, and never save.
 */
using TELTATRO.VideoProducerContext.AgentTools.Hosting;
using TELTATRO.VideoProducerContext.AgentTools.Inputs;
using TELTATRO.VideoProducerContext.AgentTools.Support;
using TELTATRO.VideoProducerContext.Core.Domain.Storyboards.Logic;
using TELTATRO.VideoProducerContext.Core.Domain.Storyboards.Model;
using ModelContextProtocol;
using ModelContextProtocol.Server;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace TELTATRO.VideoProducerContext.AgentTools.Tools;

/// <summary>The tools that add and change a storyboard's locations and ask to remove them or their views.</summary>
[McpServerToolType]
public sealed class LocationTools(StoryboardToolbox toolbox)
{
    private readonly StoryboardToolbox _toolbox = toolbox;

    [McpServerTool(Name = "upsert_location")]
    [Description("Adds a location (no id) or changes one (its _id), with its views: a view with an id is changed, one without is added. Send only the keys to change. Saves at once and returns the location as stored, with the _id of every view. Link the main image and the view images with link_media.")]
    public Task<string> UpsertLocation(
        [Description("The location's _id; leave out to add a new location.")] Guid? id = null,
        LocationChanges? changes = null,
        [Description("The _id of the project to act on. Leave out to act on this chat's own record; an agent with no record of its own must give it.")] Guid? projectID = null,
        CancellationToken token = default) =>
        _toolbox.Write("save the location", projectID, async () =>
        {
            // A missing changes argument becomes an empty set. A call with only an id then saves
            // and returns the location as it was, and a call with neither adds a blank location.
            changes ??= new LocationChanges();

            var storyboard = await _toolbox.Load(projectID, token);

            Location location;

            if (id is not null)
            {
                var locationID = id.Value;
                // An unknown id throws instead of falling through to the add branch, so a mistyped
                // id never creates a second location.
                location = storyboard.Locations.FirstOrDefault(candidate => candidate._id == locationID)
                           ?? throw new McpException($"There is no location {locationID}.");
            }
            else
            {
                // The _id is set here, before saving, so the same location can be found again in
                // the storyboard that Save returns.
                location = new Location { _id = Guid.NewGuid() };
                // Replaces the collection with a copy that has the new location appended. The
                // location object itself is the one that the changes are applied to next.
                storyboard.Locations = [.. storyboard.Locations, location];
            }

            // For a new location, the changes land on an object that is already in the collection
            // being saved.
            changes.ApplyTo(location);

            var saved = await _toolbox.StoryboardCommands.Save(storyboard, token);
            // Reads the location back from Save's result instead of returning the local object, so
            // the reply shows what was stored, including each view's _id. First throws if that
            // result has no location with this _id.
            var stored = saved.Locations.First(candidate => candidate._id == location._id);

            return ToolJson.Of(stored);
        });

    [McpServerTool(Name = "request_delete_location_main")]
    [Description("Asks the person to confirm making one of a location's views its main view: the view's image, lighting and mood replace the main's, the old main's image is discarded and the view is removed. Changes nothing: the app asks, and does it only when they confirm. Shots on the main or on that view use the main afterwards. Afterwards tell them a confirmation is waiting.")]
    public Task<string> RequestDeleteLocationMain(
        [Description("The location's _id.")] Guid locationID,
        [Description("The view's _id.")] Guid viewID,
        [Description("The _id of the project to act on. Leave out to act on this chat's own record; an agent with no record of its own must give it.")] Guid? projectID = null,
        CancellationToken token = default) =>
        _toolbox.Read("ask to replace the main view", async () =>
        {
            var storyboard = await _toolbox.Load(projectID, token);
            // Both lookups must succeed before any request is built. The view is searched only
            // within this location, so a view id from another location throws.
            Location target = storyboard.Locations.FirstOrDefault(candidate => candidate._id == locationID)
                              ?? throw new McpException($"There is no location {locationID}.");
            LocationView view = target.Views.FirstOrDefault(candidate => candidate._id == viewID)
                                ?? throw new McpException($"There is no view {viewID} on that location.");

            return DeleteRequest.For("locationMain", storyboard._id, [
                new DeleteRequestItem
                {
                    // This item carries the view's id plus the owning location's id in OwnerID.
                    // The other two request tools set only ID.
                    ID = view._id,
                    OwnerID = target._id,
                    Label = $"{LocationName(target)}: view {view.Name} becomes the main view",
                },
            ]).ToJson();
        });

    [McpServerTool(Name = "request_delete_locations")]
    [Description("Asks the person to confirm removing one or more locations with their views. Deletes nothing: the app asks, and removes only when they confirm. Shots set there are left with no location. Images in the folder stay. Afterwards tell them a confirmation is waiting.")]
    public Task<string> RequestDeleteLocations(
        [Description("The locations' _ids.")] List<Guid> locationIDs,
        [Description("The _id of the project to act on. Leave out to act on this chat's own record; an agent with no record of its own must give it.")] Guid? projectID = null,
        CancellationToken token = default) =>
        _toolbox.Read("ask to remove the locations", async () =>
        {
            var storyboard = await _toolbox.Load(projectID, token);

            // Duplicates are dropped before lookup, so ids [A, A, B] give two items. An unknown id
            // throws while ToList runs, so the whole request fails instead of listing only the ids
            // that were found.
            List<DeleteRequestItem> items = locationIDs
                .Distinct()
                .Select(id => storyboard.Locations.FirstOrDefault(location => location._id == id)
                              ?? throw new McpException($"There is no location {id}."))
                .Select(location => new DeleteRequestItem
                {
                    ID = location._id,
                    Label = $"{LocationName(location)} ({location.Views.Count} views)",
                })
                .ToList();

            // Every distinct id either yields an item or throws, so a count of zero means
            // locationIDs was empty.
            if (items.Count == 0)
            {
                throw new McpException("Name at least one location.");
            }

            return DeleteRequest.For("locations", storyboard._id, items).ToJson();
        });

    [McpServerTool(Name = "request_delete_location_views")]
    [Description("Asks the person to confirm removing one or more location views. Deletes nothing: the app asks, and removes only when they confirm. Shots that used a removed view fall back to the location's main image. Afterwards tell them a confirmation is waiting.")]
    public Task<string> RequestDeleteLocationViews(
        [Description("The views' _ids.")] List<Guid> viewIDs,
        [Description("The _id of the project to act on. Leave out to act on this chat's own record; an agent with no record of its own must give it.")] Guid? projectID = null,
        CancellationToken token = default) =>
        _toolbox.Read("ask to remove the views", async () =>
        {
            var storyboard = await _toolbox.Load(projectID, token);

            List<DeleteRequestItem> items = [];

            // Each view is found across all locations through TakeTargets, so the caller gives no
            // location id.
            foreach (Guid viewID in viewIDs.Distinct())
            {
                LocationView view = TakeTargets.FindView(storyboard, viewID)
                                    ?? throw new McpException($"There is no location view {viewID}.");

                items.Add(new DeleteRequestItem
                {
                    ID = viewID,
                    Label = $"{LocationName(TakeTargets.OwnerOfView(storyboard, viewID)!)}, view {view.Name}",
                });
            }

            // As with locations, zero items here means viewIDs was empty.
            if (items.Count == 0)
            {
                throw new McpException("Name at least one view.");
            }

            return DeleteRequest.For("locationViews", storyboard._id, items).ToJson();
        });

    /// <summary>
    /// A null, empty or whitespace-only name becomes "an unnamed location", and any other name is
    /// trimmed. For example, "  Dock " with 3 views gives the label "Dock (3 views)".
    /// </summary>
    private static string LocationName(Location location) =>
        string.IsNullOrWhiteSpace(location.Name) ? "an unnamed location" : location.Name.Trim();
}
