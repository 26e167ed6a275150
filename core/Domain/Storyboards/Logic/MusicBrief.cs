using TELTATRO.VideoProducerContext.Core.Domain.Storyboards.Model;

namespace TELTATRO.VideoProducerContext.Core.Domain.Storyboards.Logic;

/// <summary>The film's music plan in running order, with real times from the cards' seconds.</summary>
public sealed class MusicBrief
{
    /// <summary>The film's length.</summary>
    public double RunningSeconds { get; private init; }
    /// <summary>The cues in running order.</summary>
    public List<MusicBriefCue> Cues { get; private init; } = [];
    /// <summary>The hits that land inside their shot, at film time.</summary>
    public List<MusicBriefHit> Hits { get; private init; } = [];
    /// <summary>The hits past the end of their shot: they have no film time.</summary>
    public List<MusicHitToFix> HitsToFix { get; private init; } = [];

    /// <summary>True when no scene has a cue and no shot a hit.</summary>
    public bool IsEmpty => Cues.Count == 0 && Hits.Count == 0 && HitsToFix.Count == 0;

    /// <summary>The plan of the storyboard. The cards play in Sequence order; each run of cards on one scene number
    /// takes that scene's cue from the first card's start to the last card's end. A cue that continues the previous one
    /// stretches the cue before over its scene and takes its join. A hit lands at its card's start plus its seconds.</summary>
    public static MusicBrief For(Storyboard storyboard)
    {
        List<MusicBriefCue> cues = [];
        List<MusicBriefHit> hits = [];
        List<MusicHitToFix> toFix = [];
        var start = 0.0;
        foreach (var (number, cards) in SceneRecords.Runs(storyboard))
        {
            var runStart = start;
            foreach (var card in cards)
            {
                if (card.MusicHitSeconds is double hit)
                {
                    if (hit > card.DurationSeconds)
                        toFix.Add(new(card.ShotName(), hit, card.DurationSeconds, card.MusicHitNote));
                    else
                        hits.Add(new(card.ShotName(), start + hit, card.MusicHitNote));
                }
                start += card.DurationSeconds;
            }

            var cue = storyboard.Scenes.FirstOrDefault(scene => scene.Number == number)?.MusicCue;
            if (cue is null || cue.IsEmpty())
                continue;
            List<string> shots = [.. cards.Select(card => card.ShotName())];
            if (cue.ContinuesPrevious && cues.Count > 0)
            {
                var before = cues[^1];
                cues[^1] = before with
                {
                    Join = cue.Join, EndSeconds = start, Scenes = [.. before.Scenes, number], Shots = [.. before.Shots, .. shots],
                };
                continue;
            }
            cues.Add(new(cue.Name, cue.Mood, cue.TempoBPM, cue.Join, runStart, start, [number], shots));
        }
        return new() { RunningSeconds = start, Cues = cues, Hits = hits, HitsToFix = toFix };
    }
}

/// <summary>One cue of the music track: what it is, where it runs in the film and which scenes and shots it covers.</summary>
public sealed record MusicBriefCue(
    string? Name,
    string? Mood,
    int? TempoBPM,
    MusicCueJoin Join,
    double StartSeconds,
    double EndSeconds,
    List<int> Scenes,
    List<string> Shots)
{
    public double LengthSeconds => EndSeconds - StartSeconds;
}

/// <summary>A music hit at its film time.</summary>
public sealed record MusicBriefHit(string Shot, double Seconds, string? Note);

/// <summary>A music hit past the end of its shot: its seconds and the shot's.</summary>
public sealed record MusicHitToFix(string Shot, double HitSeconds, double ShotSeconds, string? Note);
