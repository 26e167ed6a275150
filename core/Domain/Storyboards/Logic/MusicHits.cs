using TELTATRO.VideoProducerContext.Core.Domain.Storyboards.Model;

namespace TELTATRO.VideoProducerContext.Core.Domain.Storyboards.Logic;

/// <summary>A shot's music hit: where, in seconds from the shot's start, an accent of the film's music track lands.</summary>
public static class MusicHits
{
    /// <summary>Removes the hit and its note.</summary>
    public static void Clear(Keyframe card)
    {
        card.MusicHitSeconds = null;
        card.MusicHitNote = null;
    }

    /// <summary>Why the card's hit cannot stand, worded for an agent; null when it can. A hit lies from 0 to the
    /// card's seconds, and a note needs a hit time.</summary>
    public static string? Refusal(Keyframe card)
    {
        var length = RunningTime.Seconds(card.DurationSeconds);
        if (card.MusicHitSeconds is not double hit)
            return string.IsNullOrWhiteSpace(card.MusicHitNote)
                ? null
                : $"A music hit note needs a hit time: send musicHitSeconds with it, from 0 to shot {card.ShotName()}'s {length} seconds.";
        if (hit < 0)
            return $"musicHitSeconds {RunningTime.Seconds(hit)} is before the start of shot {card.ShotName()}: give a time from 0 to {length}.";
        if (hit > card.DurationSeconds)
            return $"A music hit at {RunningTime.Seconds(hit)} seconds is past the end of shot {card.ShotName()}, which runs {length} seconds: "
                + $"give a time from 0 to {length}, or put the hit on the shot where the accent falls.";
        return null;
    }
}
