/*
 * Applies a partial edit to a Prop within its storyboard. Non-null text keys replace stored
 * values, the colour rule is parsed from its name, and listed states are edited by id or appended.
 * PropNames.Refusal then checks the edited prop against the storyboard. A refusal or an unknown
 * state id throws an McpException whose text says nothing was saved, while the prop object already
 * holds the edits made before the throw.
 */
using System.ComponentModel;
using ModelContextProtocol;
using TELTATRO.VideoProducerContext.AgentTools.Support;
using TELTATRO.VideoProducerContext.Core.Domain.Storyboards.Logic;
using TELTATRO.VideoProducerContext.Core.Domain.Storyboards.Model;

namespace TELTATRO.VideoProducerContext.AgentTools.Inputs;

/// <summary>
/// A prop (a recurring object in the film) with its states. Send only the keys
/// to change; an empty string clears a text key. The prop's image and each
/// state's image are set with link_media.
/// </summary>
[Description("A prop (a recurring object in the film) with its states. Send only the keys to change; " +
    "an empty string clears a text key. The prop's image and each state's image are set with link_media.")]
public sealed class PropChanges
{
    [Description("The prop's name. Unique within the storyboard, ignoring capitals.")]
    public string? Name { get; set; }
    [Description("What the prop is in the story: notes for people, never sent to " +
        "the image tool.")]
    public string? Description { get; set; }
    [Description("What the prop looks like, in drawable words.")]
    public string? Look { get; set; }
    [Description("How big the prop is, such as \"the size of a shoebox\".")]
    public string? Size { get; set; }
    [Description("One of: FollowStoryboard, AlwaysColour, BlackAndWhite. Empty " +
        "means FollowStoryboard.")]
    public string? ColourRule { get; set; }
    [Description("What the prop must never look like or do, such as \"no text, " +
        "never held in a hand\".")]
    public string? Never { get; set; }
    [Description("The prompt that draws the prop's reference image, used as written; " +
        "blank lets the app write one from the look and size.")]
    public string? PropPrompt { get; set; }
    [Description("States to add or change, matched by id. States not listed " +
        "stay as they are.")]
    public List<PropStateChanges>? States { get; set; }

    public void ApplyTo(Storyboard storyboard, Prop prop)
    {
        prop.Name = Name ?? prop.Name;
        prop.Description = Description ?? prop.Description;
        prop.Look = Look ?? prop.Look;
        prop.Size = Size ?? prop.Size;
        prop.Never = Never ?? prop.Never;
        prop.PropPrompt = PropPrompt ?? prop.PropPrompt;
        // When ParseOrNull gives null, the rule is set to the enum's default value rather than
        // keeping the prop's old rule.
        if (ColourRule != null)
            prop.ColourRule = Names.ParseOrNull<PropColourRule>(ColourRule, "colourRule") ?? default;
        // States are applied before the refusal check, so the check sees the final name and states
        // together.
        if (States != null)
            ApplyStates(prop);
        // A null result lets the edit stand; any text is a reason to refuse, and it is sent back
        // with " Nothing was saved." appended.
        string? refusal = PropNames.Refusal(storyboard, prop);
        if (refusal != null)
            throw new McpException(refusal + " Nothing was saved.");
    }

    private void ApplyStates(Prop prop)
    {
        foreach (PropStateChanges changes in States!)
        {
            if (changes.ID is Guid id)
            {
                // States are matched by _id; an id not on this prop throws and stops the loop, so
                // states listed after it are not applied.
                PropState? found = prop.States.FirstOrDefault(candidate => candidate._id == id);
                changes.ApplyTo(found ?? throw new McpException($"{prop.Name} has no state {id}."));
                continue;
            }
            // A state without an id is new: it gets a fresh Guid, and prop.States is replaced by a
            // longer list.
            var state = new PropState { _id = Guid.NewGuid() };
            changes.ApplyTo(state);
            prop.States = prop.States.Append(state).ToList();
        }
    }
}
