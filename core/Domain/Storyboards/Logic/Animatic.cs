using System.Text.Json.Serialization;
using TELTATRO.VideoProducerContext.Core.Domain.Storyboards.Model;

namespace TELTATRO.VideoProducerContext.Core.Domain.Storyboards.Logic;

/// <summary>Whether the storyboard's animatic is approved, and still matches the cards.</summary>
public enum AnimaticStatus
{
    [JsonStringEnumMemberName("notApproved")] NotApproved,
    [JsonStringEnumMemberName("approved")] Approved,
    /// <summary>Approved, but a shot was added, removed or re-timed, or a caption changed, since.</summary>
    [JsonStringEnumMemberName("outOfDate")] OutOfDate,
}

/// <summary>What changed in a shot since the animatic was approved.</summary>
public enum AnimaticChangeKind
{
    [JsonStringEnumMemberName("added")] Added,
    [JsonStringEnumMemberName("removed")] Removed,
    [JsonStringEnumMemberName("retimed")] Retimed,
    [JsonStringEnumMemberName("captionChanged")] CaptionChanged,
}

/// <summary>One change since the approval: its kind, the shot and the change in words.</summary>
public sealed record AnimaticChange(AnimaticChangeKind Kind, Guid KeyframeID, string Shot, string Words);

/// <summary>The animatic's approval state, as get_storyboard shows it.</summary>
public sealed class AnimaticState
{
    public AnimaticStatus Status { get; private init; }
    /// <summary>The approved version; null when none is approved.</summary>
    public int? Version { get; private init; }
    /// <summary>The newest built version; null when none is built.</summary>
    public int? BuiltVersion { get; private init; }
    /// <summary>The changes since the approval, in the cards' order, then the removed shots in the approved order.</summary>
    public List<AnimaticChange> Changes { get; private init; } = [];

    /// <summary>Compares the cards now with the shots the approval stamped.</summary>
    public static AnimaticState For(Storyboard storyboard)
    {
        if (storyboard.AnimaticApproval is not { } approval)
            return new() { Status = AnimaticStatus.NotApproved, BuiltVersion = storyboard.AnimaticBuiltVersion };

        List<AnimaticChange> changes = [];
        var stamped = approval.Shots.ToDictionary(shot => shot.KeyframeID);
        foreach (var card in storyboard.Keyframes.OrderBy(card => card.Sequence))
        {
            var name = card.ShotName();
            if (!stamped.TryGetValue(card._id, out var then))
            {
                changes.Add(new(AnimaticChangeKind.Added, card._id, name, $"Shot {name} was added."));
                continue;
            }
            if (then.Seconds != card.DurationSeconds)
                changes.Add(new(AnimaticChangeKind.Retimed, card._id, name,
                    $"Shot {name} was re-timed from {RunningTime.Seconds(then.Seconds)} to {RunningTime.Seconds(card.DurationSeconds)} seconds."));
            if (Captions(then.Captions) != Captions(card.Captions))
                changes.Add(new(AnimaticChangeKind.CaptionChanged, card._id, name, $"Shot {name}'s captions changed."));
        }
        var cardIDs = storyboard.Keyframes.Select(card => card._id).ToHashSet();
        changes.AddRange(approval.Shots
            .Where(shot => !cardIDs.Contains(shot.KeyframeID))
            .Select(shot => new AnimaticChange(AnimaticChangeKind.Removed, shot.KeyframeID, shot.Shot, $"Shot {shot.Shot} was removed.")));

        return new()
        {
            Status = changes.Count == 0 ? AnimaticStatus.Approved : AnimaticStatus.OutOfDate,
            Version = approval.Version,
            BuiltVersion = storyboard.AnimaticBuiltVersion,
            Changes = changes,
        };
    }

    /// <summary>The approval in one line, naming each change when it is out of date.</summary>
    public string Line() => Status switch
    {
        AnimaticStatus.NotApproved => "No animatic is approved.",
        AnimaticStatus.Approved => $"Animatic v{Version} is approved.",
        _ => $"Animatic v{Version} was approved, but the shots changed since: {string.Join(" ", Changes.Select(change => change.Words))}",
    };

    /// <summary>The newest build in one line.</summary>
    public string BuiltLine() => BuiltVersion is int built
        ? $"Animatic v{built} is the newest built."
        : "No animatic is recorded as built.";

    /// <summary>Captions compared as shown: a missing caption is an empty one, and edge spaces do not count.</summary>
    private static string Captions(string? captions) => (captions ?? "").Trim();
}

/// <summary>An animatic mark the rules refuse; the message is worded for an agent.</summary>
public sealed class AnimaticRefusedException(string message) : Exception(message);

/// <summary>The animatic marks: the newest build, and the approval that stamps each shot as the person saw it.</summary>
public static class AnimaticApprovalRules
{
    /// <summary>Records version as the newest built. An approval stays as it is: a newer build does not put it out of
    /// date. Refused below 1.</summary>
    public static void RecordBuilt(Storyboard storyboard, int version)
    {
        RequireVersion(version);
        storyboard.AnimaticBuiltVersion = version;
    }

    /// <summary>Approves version, at most the newest built, stamping each shot's seconds and captions as they are now.</summary>
    public static void Approve(Storyboard storyboard, int version)
    {
        RequireVersion(version);
        if (storyboard.AnimaticBuiltVersion is not int built)
            throw new AnimaticRefusedException(
                "No animatic is recorded as built, so none can be approved. Build the animatic and record it with set_animatic_built first.");
        if (version > built)
            throw new AnimaticRefusedException(
                $"Animatic v{version} is not built: the newest built is v{built}. Approve a built version, or record the newer build with set_animatic_built first.");
        storyboard.AnimaticApproval = new AnimaticApproval
        {
            Version = version,
            ApprovedAt = DateTimeOffset.UtcNow,
            Shots =
            [
                .. storyboard.Keyframes.OrderBy(card => card.Sequence).Select(card => new AnimaticShot
                {
                    KeyframeID = card._id, Shot = card.ShotName(), Seconds = card.DurationSeconds, Captions = card.Captions,
                }),
            ],
        };
    }

    /// <summary>Takes the approval off; the newest build stays recorded.</summary>
    public static void Clear(Storyboard storyboard) => storyboard.AnimaticApproval = null;

    private static void RequireVersion(int version)
    {
        if (version < 1)
            throw new AnimaticRefusedException(
                $"version {version} is not an animatic's number: give the n of its \"Animatic v<n>\" timeline, 1 or more.");
    }
}
