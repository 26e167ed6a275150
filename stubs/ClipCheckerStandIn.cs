// Stand-in for the clip-checker, the outside tool that measures a generated clip and draws its frame sheet for the
// independent reviewer. This one hands the measuring to Debian's ffprobe and ffmpeg, writes the frame sheet with
// ffmpeg, and prints its JSON report (to standard error, since standard output is the MCP channel) in the form
// ClipMeasures.Parse reads.
using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.Text.Json;
using System.Text.Json.Nodes;
using TELTATRO.VideoProducerContext.Core.Domain.MediaItems;
using TELTATRO.VideoProducerContext.Core.Domain.Presentations.Model;
using TELTATRO.VideoProducerContext.Core.Http;

namespace TELTATRO.VideoProducerContext.Host.Stubs;

public sealed class ClipCheckerStandIn : IClipMeasurer
{
    private static readonly JsonSerializerOptions Json = VideoProducerHttpJson.Apply(new JsonSerializerOptions());

    /// <summary>The mean change a frame above which a locked-off shot is said to move.</summary>
    private const double LockedOffMotion = 0.02;

    /// <summary>The mean change a frame below which a clip is said to stand still.</summary>
    private const double StillMotion = 0.001;

    /// <summary>The change from one frame to the next above which it is a jump or a flash.</summary>
    private const double JumpMotion = 0.2;

    public async Task<ClipMeasurement> Measure(string path, bool lockedOff, CancellationToken token = default)
    {
        if (!File.Exists(path))
            return ClipMeasurement.DidNotRun("the clip is not on disk");
        try
        {
            var probe = await Run("ffprobe", token, "-v", "error", "-select_streams", "v:0", "-count_frames",
                "-show_entries", "stream=width,height,avg_frame_rate,nb_read_frames:format=duration", "-of", "json", path);
            var stream = (JsonNode.Parse(probe)?["streams"] as JsonArray)?.FirstOrDefault();
            if (stream is null)
                return ClipMeasurement.DidNotRun("the clip-checker found no picture in the file");
            var frames = int.Parse(stream["nb_read_frames"]?.GetValue<string>() ?? "0", CultureInfo.InvariantCulture);
            var duration = double.Parse(JsonNode.Parse(probe)?["format"]?["duration"]?.GetValue<string>() ?? "0", CultureInfo.InvariantCulture);
            if (frames == 0 || duration <= 0)
                return ClipMeasurement.DidNotRun("the clip-checker could read no frames from the clip");

            // Each frame's mean difference from the one before, 0 to 255, with its time.
            var changes = ChangesOf(await Run("ffmpeg", token, "-v", "error", "-i", path, "-vf",
                "scale=160:-2,tblend=all_mode=difference,signalstats,metadata=print:key=lavfi.signalstats.YAVG:file=-",
                "-f", "null", "-"));
            var motion = changes.Count == 0 ? 0 : changes.Average(change => change.Value) / 255;
            var peak = changes.Count == 0 ? default : changes.MaxBy(change => change.Value);

            var sheet = Path.Combine(Path.GetTempPath(), "clip-sheets", $"{Path.GetFileNameWithoutExtension(path)}-{Guid.NewGuid():N}.png");
            Directory.CreateDirectory(Path.GetDirectoryName(sheet)!);
            await Run("ffmpeg", token, "-v", "error", "-y", "-i", path, "-vf",
                string.Create(CultureInfo.InvariantCulture, $"fps={12 / duration:0.###},scale=320:-2,tile=4x3"),
                "-frames:v", "1", sheet);

            var report = JsonSerializer.Serialize(new
            {
                durationSeconds = duration,
                frames,
                framesPerSecond = Rate(stream["avg_frame_rate"]?.GetValue<string>()),
                width = stream["width"]?.GetValue<int>() ?? 0,
                height = stream["height"]?.GetValue<int>() ?? 0,
                motion,
                motionPeak = peak.Value / 255,
                faults = Faults(lockedOff, frames, motion, peak.Value / 255, peak.Seconds),
            }, Json);
            Console.Error.WriteLine(report);
            return new ClipMeasurement(true, "", sheet, ClipMeasures.Parse(report));
        }
        catch (Win32Exception)
        {
            return ClipMeasurement.DidNotRun("the clip-checker needs ffprobe and ffmpeg, which are not installed on this computer");
        }
        catch (Exception ex) when (ex is InvalidOperationException or FormatException or JsonException)
        {
            return ClipMeasurement.DidNotRun($"the clip-checker could not read the clip ({ex.Message})");
        }
    }

    private static List<string> Faults(bool lockedOff, int frames, double motion, double peak, double peakAt)
    {
        var faults = new List<string>();
        if (lockedOff && motion > LockedOffMotion)
            faults.Add(string.Create(CultureInfo.InvariantCulture, $"The camera is to be locked off, but the picture moves: {motion:P1} of it changes a frame on average."));
        if (frames > 1 && motion < StillMotion)
            faults.Add("The picture does not move: the clip is a still.");
        if (peak > JumpMotion)
            faults.Add(string.Create(CultureInfo.InvariantCulture, $"A jump or flash at {peakAt:0.00} seconds: {peak:P0} of the picture changes at once."));
        return faults;
    }

    private static List<(double Seconds, double Value)> ChangesOf(string printed)
    {
        var changes = new List<(double, double)>();
        double seconds = 0;
        foreach (var line in printed.Split('\n', StringSplitOptions.TrimEntries))
        {
            if (line.StartsWith("frame:") && line.IndexOf("pts_time:", StringComparison.Ordinal) is var at and >= 0)
                seconds = double.Parse(line[(at + 9)..].Split(' ')[0], CultureInfo.InvariantCulture);
            else if (line.StartsWith("lavfi.signalstats.YAVG="))
                changes.Add((seconds, double.Parse(line["lavfi.signalstats.YAVG=".Length..], CultureInfo.InvariantCulture)));
        }
        return changes;
    }

    private static double Rate(string? fraction) =>
        fraction?.Split('/') is [var top, var bottom] && double.TryParse(bottom, CultureInfo.InvariantCulture, out var under) && under > 0
            ? double.Parse(top, CultureInfo.InvariantCulture) / under
            : 0;

    /// <summary>Runs a program and returns what it printed; a failure is an InvalidOperationException with its error.</summary>
    private static async Task<string> Run(string program, CancellationToken token, params string[] arguments)
    {
        var start = new ProcessStartInfo(program) { RedirectStandardOutput = true, RedirectStandardError = true };
        foreach (var argument in arguments)
            start.ArgumentList.Add(argument);
        using var process = Process.Start(start)!;
        var output = process.StandardOutput.ReadToEndAsync(token);
        var error = process.StandardError.ReadToEndAsync(token);
        await process.WaitForExitAsync(token);
        if (process.ExitCode != 0)
            throw new InvalidOperationException((await error).Split('\n')[0].Trim());
        return await output;
    }
}
