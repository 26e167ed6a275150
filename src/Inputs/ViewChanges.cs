using System.ComponentModel;
using TELTATRO.VideoProducerContext.Core.Domain.Storyboards.Model;

namespace TELTATRO.VideoProducerContext.AgentTools.Inputs;

/// <summary>
/// One view of a location, the same place drawn differently. With an id it
/// changes that view; with none it adds a new one. The view's image is set
/// with link_media.
/// </summary>
[Description("One view of a location, the same place drawn differently. With an id it changes that view; " +
    "with none it adds a new one. The view's image is set with link_media.")]
public sealed class ViewChanges
{
    /// <summary>
    /// Not read by ApplyTo. LocationChanges uses it to find the view, and no id adds a view.
    /// </summary>
    public Guid? ID { get; set; }
    public string? Name { get; set; }
    [Description("What changes from the main image, such as \"same room at night, " +
        "lamps on\".")]
    public string? Prompt { get; set; }
    public string? Lighting { get; set; }
    public string? Mood { get; set; }

    /// <summary>
    /// Null keys keep the view's current value, and an empty string clears one.
    /// </summary>
    public void ApplyTo(LocationView view)
    {
        view.Name = Name ?? view.Name;
        view.Prompt = Prompt ?? view.Prompt;
        view.Lighting = Lighting ?? view.Lighting;
        view.Mood = Mood ?? view.Mood;
    }
}
