using System.ComponentModel;
using TELTATRO.VideoProducerContext.Core.Domain.Storyboards.Model;

namespace TELTATRO.VideoProducerContext.AgentTools.Inputs;

/// <summary>
/// One state of a prop, the same object looking different. With an id it
/// changes that state; with none it adds a new one. The state's image is set
/// with link_media.
/// </summary>
[Description("One state of a prop, the same object looking different. With an id it changes that state; " +
    "with none it adds a new one. The state's image is set with link_media.")]
public sealed class PropStateChanges
{
    /// <summary>
    /// Not read by ApplyTo. PropChanges uses it to find the state, and a missing id adds a state.
    /// </summary>
    public Guid? ID { get; set; }
    [Description("The state's name, such as \"Half built\". Unique within the " +
        "prop, ignoring capitals.")]
    public string? Name { get; set; }
    [Description("What changes from the prop's main look, such as \"the key is turned and " +
        "the lock glows\".")]
    public string? Prompt { get; set; }

    /// <summary>
    /// Null keeps the current name or prompt, and an empty string clears it. Nothing here checks
    /// that the name is unique.
    /// </summary>
    public void ApplyTo(PropState state)
    {
        state.Name = Name ?? state.Name;
        state.Prompt = Prompt ?? state.Prompt;
    }
}
