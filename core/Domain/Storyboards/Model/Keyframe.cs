namespace TELTATRO.VideoProducerContext.Core.Domain.Storyboards.Model;

/// <summary>A storyboard card: one video shot.</summary>
public sealed class Keyframe : IPictured
{
    public Guid _id { get; set; }
    public Guid StoryboardID { get; set; }
    /// <summary>The card's place in the storyboard's order.</summary>
    public int Sequence { get; set; }
    /// <summary>The storyboard revision this card was last saved at; a copy from before a later save is stale.</summary>
    public int Revision { get; set; }
    public string? Label { get; set; }
    public string? Title { get; set; }
    public int SceneNumber { get; set; } = 1;
    public double DurationSeconds { get; set; } = 5;
    public string? Prompt { get; set; }
    public string? Motion { get; set; }
    public string? CameraMovement { get; set; }
    public string? Transition { get; set; }
    public string? TransitionIn { get; set; }
    public string? Notes { get; set; }
    public string? ShotType { get; set; }
    public string? Angle { get; set; }
    public KeyframeSource? Source { get; set; }
    public string? SourceReference { get; set; }
    public string? CueIn { get; set; }
    public string? CueOut { get; set; }
    public string? Narration { get; set; }
    public string? Why { get; set; }
    public string? Overlay { get; set; }
    public string? Captions { get; set; }
    public double? MusicHitSeconds { get; set; }
    public string? MusicHitNote { get; set; }
    public KeyframeStatus Status { get; set; }
    public StoryLine? StoryLine { get; set; }
    public List<KeyframeCharacter> Characters { get; set; } = [];
    public bool NoOneOnScreen { get; set; }
    public List<KeyframeProp> Props { get; set; } = [];
    public Guid? LocationID { get; set; }
    public Guid? LocationViewID { get; set; }
    public string? Lighting { get; set; }
    public string? Mood { get; set; }
    public KeyframeMaking? Making { get; set; }
    public string? VideoMadeWith { get; set; }
    public bool WithAudio { get; set; }
    public ClipQuality ClipQuality { get; set; }
    /// <summary>Start from a frame: the card whose start image this one's is edited from.</summary>
    public Guid? MadeFromKeyframeID { get; set; }
    /// <summary>Start from a frame: the project image this card's start image is edited from.</summary>
    public Guid? MadeFromMediaItemID { get; set; }
    public string? ChangeFromSource { get; set; }
    /// <summary>The start image (a generated card's), a take of the Keyframe target.</summary>
    public Guid? ImageMediaItemID { get; set; }
    public Guid? EndImageMediaItemID { get; set; }
    /// <summary>The clip of a generated card, or the supplied file of a supplied-file card.</summary>
    public Guid? AssetMediaItemID { get; set; }
    /// <summary>A still saved from the card.</summary>
    public Guid? CardImageMediaItemID { get; set; }
    public PictureBaseline? PictureBaseline { get; set; }

    /// <summary>The card's shot name: its label, else its place in the storyboard's order.</summary>
    public string ShotName() => string.IsNullOrWhiteSpace(Label) ? Sequence.ToString() : Label.Trim();

    /// <summary>A copy that shares no list with this card.</summary>
    public Keyframe Copy()
    {
        var copy = (Keyframe)MemberwiseClone();
        copy.Characters = [.. Characters];
        copy.Props = [.. Props];
        copy.PictureBaseline = PictureBaseline?.Copy();
        return copy;
    }
}

/// <summary>Who is on a card: a character sheet and, for an outfit, its id.</summary>
public sealed record KeyframeCharacter(Guid CharacterSheetID, Guid? CharacterVariantID = null);

/// <summary>A prop on a card: the prop and, for a state, its id.</summary>
public sealed record KeyframeProp(Guid PropID, Guid? PropStateID = null);
