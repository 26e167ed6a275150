using TELTATRO.VideoProducerContext.Core.Domain.Storyboards.Model;

namespace TELTATRO.VideoProducerContext.Core.Domain.Storyboards.Logic;

/// <summary>Where a storyboard's records pick up a media item as their image.</summary>
public sealed class MediaUses
{
    /// <summary>Each prop or prop state whose image is the item.</summary>
    public List<MediaUse> Props { get; } = [];

    /// <summary>The uses of the item on the storyboard.</summary>
    public static MediaUses Of(Storyboard storyboard, Guid mediaItemID)
    {
        var uses = new MediaUses();
        foreach (var prop in storyboard.Props)
        {
            if (prop.ImageMediaItemID == mediaItemID)
                uses.Props.Add(new MediaUse($"Prop: {prop.Name?.Trim()}"));
            foreach (var state in prop.States.Where(state => state.ImageMediaItemID == mediaItemID))
                uses.Props.Add(new MediaUse($"Prop: {prop.Name?.Trim()}, state {state.Name?.Trim()}"));
        }
        return uses;
    }
}

/// <summary>One use of a media item, labelled for the agent, such as "Prop: Block house, state Finished".</summary>
public sealed record MediaUse(string Label);
