using System.Globalization;
using System.Text;
using TELTATRO.VideoProducerContext.Core.Domain.Storyboards.Model;

namespace TELTATRO.VideoProducerContext.Core.Domain.Storyboards.Logic;

/// <summary>The film's length, from the cards' seconds.</summary>
public static class RunningTime
{
    /// <summary>The seconds of every card together.</summary>
    public static double Total(Storyboard storyboard) => storyboard.Keyframes.Sum(card => card.DurationSeconds);

    /// <summary>Seconds as minutes and seconds, to the tenth: 65.5 is "1:05.5", 65 is "1:05", 4.25 is "0:04.3".</summary>
    public static string Format(double seconds)
    {
        var tenths = (long)Math.Round(seconds * 10, MidpointRounding.AwayFromZero);
        var sign = tenths < 0 ? "-" : "";
        tenths = Math.Abs(tenths);
        var text = $"{sign}{tenths / 600}:{tenths % 600 / 10:00}";
        return tenths % 10 == 0 ? text : $"{text}.{tenths % 10}";
    }

    /// <summary>Seconds as a plain number for a message: 5, 6.5, 2.25.</summary>
    internal static string Seconds(double seconds) => seconds.ToString("0.###", CultureInfo.InvariantCulture);
}

/// <summary>The Script tab: the narration in shot order under its scene headings.</summary>
public static class ScriptText
{
    /// <summary>Each scene as the film plays it, its heading (the scene record's, else "Scene n") and under it each
    /// narrated shot as "Shot 1a: narration"; a scene with no narration says so. Empty with no cards.</summary>
    public static string Of(Storyboard storyboard)
    {
        var text = new StringBuilder();
        foreach (var (number, cards) in SceneRecords.Runs(storyboard))
        {
            if (text.Length > 0)
                text.Append('\n');
            text.Append(SceneRecords.HeadingOf(storyboard, number)).Append('\n');
            var narrated = cards.Where(card => !string.IsNullOrWhiteSpace(card.Narration)).ToList();
            if (narrated.Count == 0)
                text.Append("(no narration)\n");
            foreach (var card in narrated)
                text.Append("Shot ").Append(card.ShotName()).Append(": ").Append(card.Narration!.Trim()).Append('\n');
        }
        return text.ToString().TrimEnd('\n');
    }
}

/// <summary>The combined script: the whole narration as one plain text for a teleprompter.</summary>
public static class CombinedScriptText
{
    /// <summary>The narration in shot order with no headings or shot names: one paragraph per scene as the film plays
    /// them, its shots' lines run together.</summary>
    public static string Of(Storyboard storyboard) =>
        string.Join("\n\n", SceneRecords.Runs(storyboard)
            .Select(run => string.Join(" ", run.Cards
                .Where(card => !string.IsNullOrWhiteSpace(card.Narration))
                .Select(card => card.Narration!.Trim())))
            .Where(paragraph => paragraph.Length > 0));
}
