using System.ComponentModel;
using TELTATRO.FilesContext.Core.Stores;
using TELTATRO.VideoProducerContext.AgentTools.Hosting;
using TELTATRO.VideoProducerContext.AgentTools.Support;
using TELTATRO.VideoProducerContext.Core.Domain.MediaItems;
using TELTATRO.VideoProducerContext.Core.Domain.MediaItems.Logic;
using TELTATRO.VideoProducerContext.Core.Domain.MediaItems.Model;
using TELTATRO.VideoProducerContext.Core.Domain.Storyboards.Logic;
using ModelContextProtocol;
using ModelContextProtocol.Server;

namespace TELTATRO.VideoProducerContext.AgentTools.Tools;

/// <summary>
/// The storyboard agent's independent quality review over one take. The reviewer is a second, separate
/// session that never sees the agent's prompt or its notes.
///
/// The storyboard is read through the toolbox's <c>Load</c>, and the write goes through
/// <c>IMediaTakeCommands.SetTake</c>.
/// </summary>
[McpServerToolType]
public sealed class TakeReviewTools
{
    private readonly StoryboardToolbox _toolbox;
    private readonly ITakeReviewer _reviewer;
    private readonly IClipMeasurer? _measurer;
    private readonly IFileLocalPaths? _localPaths;
    private readonly IReviewRulingsSource? _rulings;

    // `localPaths` turns a clip's relative path into the absolute one the measuring tool reads.
    public TakeReviewTools(StoryboardToolbox toolbox, ITakeReviewer reviewer,
        IClipMeasurer? measurer = null, IFileLocalPaths? localPaths = null,
        IReviewRulingsSource? rulings = null) =>
        (_toolbox, _reviewer, _measurer, _localPaths, _rulings) =
            (toolbox, reviewer, measurer, localPaths, rulings);

    /// <summary>
    /// Reviews one take and stores the verdict on it.
    /// </summary>
    /// <remarks>
    /// For a clip the application is not trusting the agent to tell the truth about its own take: it
    /// runs the measuring tool on the file and sends the reviewer the numbers next to a frame sheet.
    /// A clip the tool cannot read is not reviewed at all and says why.
    /// </remarks>
    [McpServerTool(Name = "review_take")]
    [Description("Sends a take (a start frame or a clip) to the independent reviewer, waits for its verdict, stores it on the take and returns the media item " +
        "with its review. The reviewer is a separate session that never sees your prompt or your notes, and you cannot brief it. For a clip the application " +
        "measures it first with the clip-checker and the reviewer judges the dense frame sheet: you never pass measures. When the review did not run, nothing " +
        "is stored and the reply says why: say so plainly, and do not give your own verdict in its place. A review can take a few minutes. Replaces any " +
        "earlier review of that take.")]
    public Task<string> ReviewTake(
        [Description("The take's media item _id.")] Guid mediaItemID,
        [Description("The _id of the project to act on. Leave out to act on this chat's own record; an agent with no record of its own must give it.")]
        Guid? projectID = null,
        CancellationToken token = default) => _toolbox.Write("review the take", projectID, async () =>
    {
        var takes = _toolbox.Takes ?? throw new McpException("This host does not keep takes.");
        var storyboard = await _toolbox.Load(projectID, token);

        // The item is looked up only under this storyboard's bin folder. An id from elsewhere is
        // reported as not existing.
        var rows = await _toolbox.Media.UnderFolder(storyboard.BinFolder, token);
        var item = rows.FirstOrDefault(row => row._id == mediaItemID)
            ?? throw new McpException($"There is no media item {mediaItemID}.");
        var take = item.Take
            ?? throw new McpException($"The media item {mediaItemID} is not a take, so it cannot be reviewed.");

        if (take.Target.Kind is not (Core.Domain.Storyboards.Model.TakeTargetKind.Keyframe or Core.Domain.Storyboards.Model.TakeTargetKind.Clip))
            throw new McpException($"A {take.Target.Kind} take is not reviewed: only a start image or a clip is.");

        ReviewPacket packet;
        try
        {
            packet = ReviewPackets.For(storyboard, take, rows);
        }
        catch (InvalidOperationException ex)
        {
            // A packet that cannot be built becomes a tool error that carries its reason back to
            // the agent.
            throw new McpException("The take cannot be reviewed: " + ex.Message);
        }

        // With no rulings source, the packet keeps whatever Rulings ReviewPackets set.
        if (_rulings is not null)
            packet = packet with { Rulings = await _rulings.For(projectID, packet.Kind, token) };

        var prepared = await MeasuredPacket(packet, item, token);
        // A refusal stops before the reviewer is called, so an unmeasured clip is never judged.
        if (prepared.Refusal is { } refusal) throw DidNotRun(refusal);

        var outcome = await _reviewer.Review(prepared.Packet, token);
        if (!outcome.Ran) throw DidNotRun(outcome.Reason);

        // The measured numbers are what the reviewer was shown, so the stored review keeps them: a
        // verdict read back later can be reconciled against the reading it was made from.
        var reviewed = outcome.Review with { Measures = prepared.Packet.Measures };

        // The stored verdict must be the one TakeReviewRules derives from the findings. A reviewer
        // reply that disagrees with itself is reported as a review that did not run, and nothing
        // is written.
        if (TakeReviewRules.VerdictOf(reviewed.Findings) != reviewed.Verdict)
            throw DidNotRun("the verdict did not match the findings");

        // The reviewer takes minutes, so the write reads the take again first: a review made against a
        // take that has since been replaced is thrown away rather than stored against the wrong frames.
        var held = (await _toolbox.Media.ByID(mediaItemID, token))?.Take;
        // Only the target and the number identify the frames that were reviewed. A difference
        // elsewhere, such as an earlier review, does not block the write.
        if (held is null || held.Target != take.Target || held.Number != take.Number)
        {
            throw new McpException("The take changed while it was being reviewed, so the review was not stored. Review it again.");
        }

        // The fresh read `held` is written back, not `take`, so any other change made during the
        // review is kept. Only Review is replaced.
        await takes.SetTake(mediaItemID, held with { Review = reviewed }, token);

        // The item is read again so the reply shows the review just stored.
        return ToolJson.Of(MediaSummary.Of(
            (await _toolbox.Media.ByID(mediaItemID, token))
                ?? throw new McpException($"There is no media item {mediaItemID}."),
            storyboard));
    });

    private async Task<(ReviewPacket Packet, string? Refusal)> MeasuredPacket(
        ReviewPacket packet, MediaItem item, CancellationToken token)
    {
        // A start image goes through unmeasured and is never refused here.
        if (packet.Kind != ReviewSubjectKind.Clip)
            return (packet, null);

        if (_measurer is null)
            return (packet, "this host has no way to measure a clip");

        if (_localPaths is null || !_localPaths.TryFullPath(item.RelativePath, out var clipPath))
            return (packet, "the clip is not on this computer's disk");

        var measured = await _measurer.Measure(clipPath, packet.LockedOff, token);
        if (!measured.Ran)
            return (packet, measured.Reason);

        // The reviewer judges the frame sheet, not the clip file itself.
        return (packet with { SubjectPath = measured.SheetPath, Measures = measured.Measures }, null);
    }

    /// <summary>
    /// Trailing dots and spaces are trimmed so "unreadable. " gives "The review did not run:
    /// unreadable. Nothing was stored."
    /// </summary>
    private static McpException DidNotRun(string reason) =>
        new("The review did not run: " + reason.TrimEnd('.', ' ') + ". Nothing was stored.");
}
