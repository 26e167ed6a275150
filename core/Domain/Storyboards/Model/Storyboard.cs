namespace TELTATRO.VideoProducerContext.Core.Domain.Storyboards.Model;

/// <summary>One film's plan: its base prompt, its records and its cards, stored as one document.</summary>
public sealed class Storyboard
{
    public Guid _id { get; set; }
    public string FriendlyID { get; set; } = "";
    public string Title { get; set; } = "";
    /// <summary>The storyboard's media folder, relative to the media root.</summary>
    public string BinFolder { get; set; } = "";
    /// <summary>Counts the saves; a copy loaded at another revision is stale.</summary>
    public int Revision { get; set; }
    public BasePrompt BasePrompt { get; set; } = new();
    public List<CharacterSheet> CharacterSheets { get; set; } = [];
    public List<Prop> Props { get; set; } = [];
    public List<Location> Locations { get; set; } = [];
    public List<Scene> Scenes { get; set; } = [];
    public List<Keyframe> Keyframes { get; set; } = [];
    public CreditLedger CreditLedger { get; set; } = new();
    /// <summary>The n of the newest "Animatic v&lt;n&gt;" built; null when none is.</summary>
    public int? AnimaticBuiltVersion { get; set; }
    /// <summary>The approval stamp; null when no animatic is approved.</summary>
    public AnimaticApproval? AnimaticApproval { get; set; }
}

/// <summary>What an animatic's approval stamped: its version, when, and each shot's seconds and captions then.</summary>
public sealed class AnimaticApproval
{
    public int Version { get; set; }
    public DateTimeOffset ApprovedAt { get; set; }
    public List<AnimaticShot> Shots { get; set; } = [];
}

/// <summary>One shot as the approved animatic had it.</summary>
public sealed class AnimaticShot
{
    public Guid KeyframeID { get; set; }
    public string Shot { get; set; } = "";
    public double Seconds { get; set; }
    public string? Captions { get; set; }
}
