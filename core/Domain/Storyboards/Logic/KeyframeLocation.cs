using TELTATRO.VideoProducerContext.Core.Domain.Storyboards.Model;

namespace TELTATRO.VideoProducerContext.Core.Domain.Storyboards.Logic;

/// <summary>Where a card is set: a location of the storyboard and, beside it, one of that location's views.</summary>
public static class KeyframeLocation
{
    /// <summary>Sets the card's location and view; null clears them. A view only counts beside its own location, so a
    /// view that is not one of that location's views is not kept.</summary>
    public static void Set(Storyboard storyboard, Keyframe card, Guid? locationID, Guid? viewID)
    {
        card.LocationID = locationID;
        var location = LocationOf(storyboard, card);
        card.LocationViewID = viewID is Guid id && location is not null && location.Views.Any(view => view._id == id)
            ? id
            : null;
    }

    /// <summary>The location the card names; null when it names none or that location is gone.</summary>
    public static Location? LocationOf(Storyboard storyboard, Keyframe card) =>
        card.LocationID is Guid id ? storyboard.Locations.FirstOrDefault(location => location._id == id) : null;
}
