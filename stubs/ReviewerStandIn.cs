// Stand-in for the independent reviewer. In the app the reviewer is a separate AI session that looks at the take and
// never sees the agent's prompt or notes; that session cannot be had here. This stand-in reads the packet's subject
// file (the start image, or the clip's frame sheet), finds the clip-checker's faults as Major findings and adds its
// own checks of the file, leaves out what the person already ruled Not a problem, and gives the verdict
// TakeReviewRules makes of its findings.
using TELTATRO.FilesContext.Core.Stores;
using TELTATRO.VideoProducerContext.Core.Domain.MediaItems;
using TELTATRO.VideoProducerContext.Core.Domain.MediaItems.Logic;
using TELTATRO.VideoProducerContext.Core.Domain.MediaItems.Model;

namespace TELTATRO.VideoProducerContext.Host.Stubs;

public sealed class ReviewerStandIn(IFileLocalPaths paths, TimeProvider clock) : ITakeReviewer
{
    /// <summary>The shortest side, in pixels, a start image needs for its detail to be judged.</summary>
    private const int SmallestSide = 256;

    public async Task<TakeReviewOutcome> Review(ReviewPacket packet, CancellationToken token = default)
    {
        var path = Path.IsPathRooted(packet.SubjectPath) ? packet.SubjectPath
            : paths.TryFullPath(packet.SubjectPath, out var full) ? full : null;
        if (path is null || !File.Exists(path))
            return TakeReviewOutcome.DidNotRun("the file to review is not on disk");
        var bytes = await File.ReadAllBytesAsync(path, token);
        if (bytes.Length == 0)
            return TakeReviewOutcome.DidNotRun("the file to review is empty");

        var findings = (packet.Measures?.Faults ?? []).Select(fault => new ReviewFinding(FindingSeverity.Major, null, fault)).ToList();
        if (SizeOf(bytes) is not var (width, height))
            findings.Add(new(FindingSeverity.Major, null, "The file is not a picture the reviewer can read (PNG, JPEG or GIF)."));
        else if (packet.Kind == ReviewSubjectKind.StartImage && Math.Min(width, height) < SmallestSide)
            findings.Add(new(FindingSeverity.Minor, null, $"The picture is only {width}x{height} pixels, too small to judge the shot's detail."));

        findings.RemoveAll(finding => packet.Rulings.Contains(finding.Text, StringComparer.OrdinalIgnoreCase));
        return new TakeReviewOutcome(true, "",
            new TakeReview(TakeReviewRules.VerdictOf(findings), findings, packet.Measures, clock.GetUtcNow()));
    }

    /// <summary>A PNG's, GIF's or JPEG's width and height, read from its header; null for anything else.</summary>
    private static (int Width, int Height)? SizeOf(byte[] bytes)
    {
        if (bytes.Length >= 24 && bytes[0] == 0x89 && bytes[1] == 'P' && bytes[2] == 'N' && bytes[3] == 'G')
            return (BigEndian(bytes, 16, 4), BigEndian(bytes, 20, 4));
        if (bytes.Length >= 10 && bytes[0] == 'G' && bytes[1] == 'I' && bytes[2] == 'F')
            return (bytes[6] | bytes[7] << 8, bytes[8] | bytes[9] << 8);
        if (bytes.Length < 4 || bytes[0] != 0xFF || bytes[1] != 0xD8)
            return null;
        // A JPEG: walk the segments to the frame header (SOF0 to SOF15, less DHT, JPG and DAC).
        for (var at = 2; at + 9 < bytes.Length && bytes[at] == 0xFF;)
        {
            var marker = bytes[at + 1];
            if (marker is >= 0xC0 and <= 0xCF and not (0xC4 or 0xC8 or 0xCC))
                return (BigEndian(bytes, at + 7, 2), BigEndian(bytes, at + 5, 2));
            at += 2 + BigEndian(bytes, at + 2, 2);
        }
        return null;
    }

    private static int BigEndian(byte[] bytes, int at, int length)
    {
        var value = 0;
        for (var i = 0; i < length; i++)
            value = value << 8 | bytes[at + i];
        return value;
    }
}
