using TELTATRO.VideoProducerContext.Core.Domain.Storyboards.Model;

namespace TELTATRO.VideoProducerContext.Core.Domain.Storyboards.Logic;

/// <summary>The naming rule of props: every prop has a name no other prop has, and a prop's states have names no
/// other state of that prop has, ignoring capitals.</summary>
public static class PropNames
{
    /// <summary>Why the prop's name or its states' names cannot stand, worded for an agent; null when they can.</summary>
    public static string? Refusal(Storyboard storyboard, Prop prop)
    {
        if (string.IsNullOrWhiteSpace(prop.Name))
            return "A prop needs a name: send name.";
        var name = prop.Name.Trim();
        if (storyboard.Props.Any(other => other._id != prop._id && SameName(other.Name, name)))
            return $"There is already a prop named \"{name}\" (names are compared ignoring capitals): give this one another name, or change that prop by its _id.";
        var twice = prop.States
            .Where(state => !string.IsNullOrWhiteSpace(state.Name))
            .GroupBy(state => state.Name!.Trim(), StringComparer.OrdinalIgnoreCase)
            .FirstOrDefault(group => group.Count() > 1);
        return twice is null
            ? null
            : $"{name} has two states named \"{twice.Key}\" (names are compared ignoring capitals): give each state of a prop its own name, or change the state by its id.";
    }

    private static bool SameName(string? a, string b) =>
        string.Equals(a?.Trim(), b, StringComparison.OrdinalIgnoreCase);
}

/// <summary>The props of a storyboard as a delete request names them.</summary>
public static class StoryboardProps
{
    /// <summary>The prop, labelled with its name and how many shots use it in any state.</summary>
    public static DeleteRequestItem DeleteItem(Storyboard storyboard, Prop prop) => new()
    {
        ID = prop._id,
        Label = $"{prop.Name?.Trim()} (used in {Shots(storyboard.Keyframes.Count(card => card.Props.Any(link => link.PropID == prop._id)))})",
    };

    /// <summary>One state of the prop, labelled with the prop's name, the state's and how many shots show that state.</summary>
    public static DeleteRequestItem DeleteItem(Storyboard storyboard, Prop prop, PropState state) => new()
    {
        ID = state._id,
        OwnerID = prop._id,
        Label = $"{prop.Name?.Trim()}, state {state.Name?.Trim()} (used in "
            + $"{Shots(storyboard.Keyframes.Count(card => card.Props.Contains(new KeyframeProp(prop._id, state._id))))})",
    };

    private static string Shots(int count) => count switch
    {
        0 => "no shot",
        1 => "1 shot",
        _ => $"{count} shots",
    };
}
