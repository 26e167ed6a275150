using System.Text.Json;
using TELTATRO.VideoProducerContext.Core.Http;

namespace TELTATRO.VideoProducerContext.Core.Domain.Presentations.Model;

/// <summary>The clip-checker's JSON report on one clip: its length, frames, size, motion figures and the faults it found.</summary>
public sealed record ClipMeasures
{
    private static readonly JsonSerializerOptions Json = VideoProducerHttpJson.Apply(new JsonSerializerOptions());

    public double DurationSeconds { get; init; }
    public int Frames { get; init; }
    public double FramesPerSecond { get; init; }
    public int Width { get; init; }
    public int Height { get; init; }
    /// <summary>The mean change from one frame to the next, 0 (still) to 1.</summary>
    public double Motion { get; init; }
    /// <summary>The largest change from one frame to the next, 0 to 1: a jump or a flash.</summary>
    public double MotionPeak { get; init; }
    /// <summary>What the checker found wrong, one plain sentence each.</summary>
    public List<string> Faults { get; init; } = [];

    /// <summary>Reads a report as the clip-checker printed it; a FormatException names what could not be read.</summary>
    public static ClipMeasures Parse(string json)
    {
        ClipMeasures? measures;
        try
        {
            measures = JsonSerializer.Deserialize<ClipMeasures>(json, Json);
        }
        catch (JsonException ex)
        {
            throw new FormatException($"The clip-checker report is not readable JSON: {ex.Message}", ex);
        }
        if (measures is null || measures.Frames <= 0 || measures.DurationSeconds <= 0)
            throw new FormatException("The clip-checker report names no frames and no duration, so it is not a report of a clip.");
        return measures with { Faults = measures.Faults ?? [] };
    }
}
