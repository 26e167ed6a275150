using TELTATRO.VideoProducerContext.Core.Domain.Storyboards.Model;

namespace TELTATRO.VideoProducerContext.Core.Domain.Storyboards.Logic;

/// <summary>The scenes of a storyboard: their headings and numbering.</summary>
public static class SceneRecords
{
    /// <summary>The scene's heading: "Scene 2: The pitch", or "Scene 2" with no title.</summary>
    public static string Heading(Scene scene) =>
        string.IsNullOrWhiteSpace(scene.Title) ? $"Scene {scene.Number}" : $"Scene {scene.Number}: {scene.Title.Trim()}";

    /// <summary>The number after the highest any scene or card uses; 1 on an empty storyboard.</summary>
    public static int NextUnusedNumber(Storyboard storyboard) =>
        storyboard.Scenes.Select(scene => scene.Number)
            .Concat(storyboard.Keyframes.Select(card => card.SceneNumber))
            .DefaultIfEmpty(0)
            .Max() + 1;

    /// <summary>The heading of a scene number: its record's, else "Scene n".</summary>
    internal static string HeadingOf(Storyboard storyboard, int number) =>
        storyboard.Scenes.FirstOrDefault(scene => scene.Number == number) is { } record ? Heading(record) : $"Scene {number}";

    /// <summary>The cards in Sequence order, cut into runs of one scene number: the scenes as the film plays them.</summary>
    internal static List<(int Number, List<Keyframe> Cards)> Runs(Storyboard storyboard)
    {
        List<(int Number, List<Keyframe> Cards)> runs = [];
        foreach (var card in storyboard.Keyframes.OrderBy(card => card.Sequence))
        {
            if (runs.Count == 0 || runs[^1].Number != card.SceneNumber)
                runs.Add((card.SceneNumber, []));
            runs[^1].Cards.Add(card);
        }
        return runs;
    }
}
