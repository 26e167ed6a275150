using TELTATRO.VideoProducerContext.Core.Domain.Storyboards.Model;

namespace TELTATRO.VideoProducerContext.Core.Domain.Storyboards.Logic;

/// <summary>The reference images a card's props need.</summary>
public static class KeyframeReferenceImages
{
    /// <summary>The card's props, in card order, with no image to attach: a prop without its image, or a state
    /// without its own image, labelled like "Block house" or "Block house, state Finished".</summary>
    public static List<string> MissingPropImages(Storyboard storyboard, Keyframe card) =>
    [
        .. card.Props
            .Select(onCard => PromptText.Find(storyboard, onCard))
            .OfType<(Prop Prop, PropState? State)>()
            .Where(found => (found.State is null ? found.Prop.ImageMediaItemID : found.State.ImageMediaItemID) is null)
            .Select(found => found.State is null ? $"{found.Prop.Name}" : $"{found.Prop.Name}, {PromptText.Named("state", found.State.Name)}"),
    ];
}
