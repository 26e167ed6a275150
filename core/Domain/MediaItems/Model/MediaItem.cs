using TELTATRO.FilesContext.Core.Files;
using TELTATRO.VideoProducerContext.Core.Domain.Presentations.Model;
using TELTATRO.VideoProducerContext.Core.Domain.Storyboards.Model;

namespace TELTATRO.VideoProducerContext.Core.Domain.MediaItems.Model;

/// <summary>One file of the media pool.</summary>
public sealed class MediaItem
{
    public Guid _id { get; set; }
    /// <summary>The file's path relative to the media root.</summary>
    public string RelativePath { get; set; } = "";
    public FileKind Kind { get; set; }
    /// <summary>What the file shows; never null.</summary>
    public string Caption { get; set; } = "";
    /// <summary>Ticked as used by the plan.</summary>
    public bool IsUsed { get; set; }
    /// <summary>The file is no longer on disk.</summary>
    public bool IsMissing { get; set; }
    public MediaTake? Take { get; set; }
    public StyleStamp? StyleStamp { get; set; }
    public DateTimeOffset DateCreated { get; set; }
    public DateTimeOffset? DateModified { get; set; }
    /// <summary>What owns the file, such as "Storyboard".</summary>
    public string OwnerKind { get; set; } = "";
    public Guid OwnerID { get; set; }
}

/// <summary>A file linked as a result for a slot: its number on that slot's shelf, notes and review.</summary>
public sealed record MediaTake(TakeTarget Target, int Number)
{
    /// <summary>What the person said was wrong, copied into later retry prompts.</summary>
    public string? WhatWasWrong { get; init; }
    public bool IsDraft { get; init; }
    /// <summary>The agent's own Right and Wrong lists.</summary>
    public string? OwnJudgement { get; init; }
    /// <summary>The independent reviewer's verdict.</summary>
    public TakeReview? Review { get; init; }
    public DateTimeOffset? MadeAt { get; init; }
}

/// <summary>The independent reviewer's verdict on a take, with its findings and, for a clip, the clip-checker's measures.</summary>
public sealed record TakeReview(
    ReviewVerdict Verdict,
    List<ReviewFinding> Findings,
    ClipMeasures? Measures,
    DateTimeOffset ReviewedAt);

/// <summary>One defect in a take; a dismissed one ("Not a problem") stays listed with its date.</summary>
public sealed record ReviewFinding(FindingSeverity Severity, double? AtSeconds, string Text)
{
    public DateTimeOffset? DismissedAt { get; init; }
}

public enum FindingSeverity { Major, Minor }

public enum ReviewVerdict { Pass, FixFirst }

/// <summary>The tool a file was made with and the storyboard style it was made in.</summary>
public sealed record StyleStamp(string? MadeWith, string? Style = null, ColourRuleMode? ColourRule = null);

/// <summary>What the reviewer looks at: a start image or a clip.</summary>
public enum ReviewSubjectKind { StartImage, Clip }

/// <summary>What the independent reviewer is given to judge one take.</summary>
public sealed record ReviewPacket(
    ReviewSubjectKind Kind,
    Guid MediaItemID,
    string Shot,
    string ShotText,
    string SubjectPath,
    bool LockedOff)
{
    /// <summary>The clip-checker's report, for a clip.</summary>
    public ClipMeasures? Measures { get; init; }
    /// <summary>The person's rulings on earlier reviews of this kind: findings marked Not a problem.</summary>
    public IReadOnlyList<string> Rulings { get; init; } = [];
}
