/*
 * Applies a partial edit to a Location. Non-null text keys replace stored values, and tint colours
 * are merged into the existing tint or a new one. Listed views are edited in place by id or
 * appended as new views with fresh ids. An unknown view id throws an McpException after earlier
 * keys have already been written to the location object.
 */
using System.ComponentModel;
using ModelContextProtocol;
using TELTATRO.VideoProducerContext.Core.Domain.Storyboards.Model;

namespace TELTATRO.VideoProducerContext.AgentTools.Inputs;

/// <summary>
/// A location with its views. Send only the keys to change; an empty
/// string clears a text key. The main image is set with link_media.
/// </summary>
[Description("A location with its views. Send only the keys to change; an empty string clears a text key. " +
    "The main image is set with link_media.")]
public sealed class LocationChanges
{
    public string? Name { get; set; }
    [Description("The prompt that draws the empty place, no people.")]
    public string? BackdropPrompt { get; set; }
    public string? Notes { get; set; }
    public string? Lighting { get; set; }
    public string? Mood { get; set; }
    public TintChanges? Tint { get; set; }
    [Description("Views to add or change, matched by id. Views not listed stay as they are.")]
    public List<ViewChanges>? Views { get; set; }

    public void ApplyTo(Location location)
    {
        location.Name = Name ?? location.Name;
        location.BackdropPrompt = BackdropPrompt ?? location.BackdropPrompt;
        location.Notes = Notes ?? location.Notes;
        location.Lighting = Lighting ?? location.Lighting;
        location.Mood = Mood ?? location.Mood;

        // The ?. skips the whole call, including the ??= inside it, when no tint is sent, so a
        // location without a tint stays without one.
        Tint?.ApplyTo(location.Tint ??= new LocationTint());

        if (Views != null)
            ApplyViews(location);
    }

    private void ApplyViews(Location location)
    {
        foreach (ViewChanges changes in Views!)
        {
            // A view with an id must already exist; the throw stops the loop, so views listed
            // after an unknown id are not applied.
            if (changes.ID is Guid id)
            {
                LocationView? found = location.Views.FirstOrDefault(candidate => candidate._id == id);
                changes.ApplyTo(found ?? throw new McpException($"{location.Name} has no view {id}."));
                continue;
            }
            // A view without an id is new: it gets a fresh Guid, and location.Views is replaced by
            // a longer list rather than added to.
            var view = new LocationView { _id = Guid.NewGuid() };
            changes.ApplyTo(view);
            location.Views = location.Views.Append(view).ToList();
        }
    }
}
