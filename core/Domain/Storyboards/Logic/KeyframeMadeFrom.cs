using TELTATRO.VideoProducerContext.Core.Domain.Storyboards.Model;

namespace TELTATRO.VideoProducerContext.Core.Domain.Storyboards.Logic;

/// <summary>How a card's picture comes to be.</summary>
public static class KeyframeMakings
{
    /// <summary>The card's making, else the one its source implies: a screen recording or an on-camera shot is a
    /// supplied file, anything else is generated.</summary>
    public static KeyframeMaking Of(Keyframe card) =>
        card.Making ?? (card.Source is KeyframeSource.ScreenRecording or KeyframeSource.OnCamera
            ? KeyframeMaking.SuppliedFile
            : KeyframeMaking.Generated);
}

/// <summary>A card's start-from-a-frame link.</summary>
public static class KeyframeMadeFrom
{
    /// <summary>Forgets the source shot or image and the change text; the start image and its takes stay.</summary>
    public static void Clear(Keyframe card)
    {
        card.MadeFromKeyframeID = null;
        card.MadeFromMediaItemID = null;
        card.ChangeFromSource = null;
    }

    /// <summary>The card this one's start image is edited from; null when it names none or that card is gone.</summary>
    public static Keyframe? SourceShotOf(Storyboard storyboard, Keyframe card) =>
        card.MadeFromKeyframeID is Guid sourceID
            ? storyboard.Keyframes.FirstOrDefault(candidate => candidate._id == sourceID)
            : null;
}
