namespace TELTATRO.VideoProducerContext.Core.Domain.Storyboards.Model;

/// <summary>A story label over the cards that share its number.</summary>
public sealed class Scene
{
    public Guid _id { get; set; }
    public int Number { get; set; }
    public string? Title { get; set; }
    public StoryLine StoryLine { get; set; }
    public string? LineText { get; set; }
    public string? Picture { get; set; }
    public string? People { get; set; }
    public string? Place { get; set; }
    public string? Gesture { get; set; }
    public MusicCue MusicCue { get; set; } = new();
}

/// <summary>A scene's cue on the film's one music track.</summary>
public sealed class MusicCue
{
    public string? Name { get; set; }
    public string? Mood { get; set; }
    public int? TempoBPM { get; set; }
    public MusicCueJoin Join { get; set; }
    /// <summary>The cue of the scene before carries on through this one.</summary>
    public bool ContinuesPrevious { get; set; }

    /// <summary>True when nothing about the cue is set.</summary>
    public bool IsEmpty() =>
        string.IsNullOrWhiteSpace(Name) && string.IsNullOrWhiteSpace(Mood) && TempoBPM is null
        && Join == default && !ContinuesPrevious;
}

public sealed class CharacterSheet : IPictured
{
    public Guid _id { get; set; }
    public string? Name { get; set; }
    public string? Description { get; set; }
    public string? Look { get; set; }
    public string? PanelPrompt { get; set; }
    public CharacterAccent? Accent { get; set; }
    /// <summary>Another sheet this one is redrawn from.</summary>
    public Guid? SheetSourceCharacterSheetID { get; set; }
    public List<CharacterVariant> Variants { get; set; } = [];
    /// <summary>The sheet image, a take of the CharacterCore target.</summary>
    public Guid? ImageMediaItemID { get; set; }
    /// <summary>The starter image the sheet is drawn from.</summary>
    public Guid? StarterMediaItemID { get; set; }
    public PictureBaseline? PictureBaseline { get; set; }
}

/// <summary>An outfit of a character.</summary>
public sealed class CharacterVariant : IPictured
{
    public Guid _id { get; set; }
    public string? Outfit { get; set; }
    public string? Prompt { get; set; }
    public Guid? ImageMediaItemID { get; set; }
    public PictureBaseline? PictureBaseline { get; set; }
}

/// <summary>A colour that marks a character.</summary>
public sealed class CharacterAccent
{
    public string? Colour { get; set; }
    public AccentPlacement Placement { get; set; }
    public string? Clothing { get; set; }
}

/// <summary>A recurring object in the film.</summary>
public sealed class Prop : IPictured
{
    public Guid _id { get; set; }
    public string? Name { get; set; }
    public string? Description { get; set; }
    public string? Look { get; set; }
    public string? Size { get; set; }
    public PropColourRule ColourRule { get; set; }
    public string? Never { get; set; }
    public string? PropPrompt { get; set; }
    public List<PropState> States { get; set; } = [];
    public Guid? ImageMediaItemID { get; set; }
    public PictureBaseline? PictureBaseline { get; set; }
}

/// <summary>The same prop looking different.</summary>
public sealed class PropState : IPictured
{
    public Guid _id { get; set; }
    public string? Name { get; set; }
    public string? Prompt { get; set; }
    public Guid? ImageMediaItemID { get; set; }
    public PictureBaseline? PictureBaseline { get; set; }
}

public sealed class Location : IPictured
{
    public Guid _id { get; set; }
    public string? Name { get; set; }
    public string? BackdropPrompt { get; set; }
    public string? Notes { get; set; }
    public string? Lighting { get; set; }
    public string? Mood { get; set; }
    public LocationTint? Tint { get; set; }
    public List<LocationView> Views { get; set; } = [];
    public Guid? ImageMediaItemID { get; set; }
    public PictureBaseline? PictureBaseline { get; set; }
}

/// <summary>The same place drawn differently.</summary>
public sealed class LocationView : IPictured
{
    public Guid _id { get; set; }
    public string? Name { get; set; }
    public string? Prompt { get; set; }
    public string? Lighting { get; set; }
    public string? Mood { get; set; }
    public Guid? ImageMediaItemID { get; set; }
    public PictureBaseline? PictureBaseline { get; set; }
}

/// <summary>Line and background colours of a tinted drawing style.</summary>
public sealed class LocationTint
{
    public string? LineColour { get; set; }
    public string? BackgroundColour { get; set; }
}

/// <summary>The default camera.</summary>
public sealed class CameraControl
{
    public string? ShotType { get; set; }
    public string? Angle { get; set; }
    public string? Movement { get; set; }
    public string? Lens { get; set; }
}

/// <summary>A record with a picture of its own: the picture's link and the baseline of the text it was drawn from.</summary>
public interface IPictured
{
    Guid _id { get; }
    Guid? ImageMediaItemID { get; set; }
    PictureBaseline? PictureBaseline { get; set; }
}

/// <summary>The picture-driving text of a record when its picture was linked, and who changed it since.</summary>
public sealed class PictureBaseline
{
    /// <summary>Field name to its text when the picture was linked or confirmed.</summary>
    public Dictionary<string, string> Fields { get; set; } = [];
    public DateTimeOffset? StampedAt { get; set; }
    /// <summary>Who confirmed the picture against the text, when it was confirmed rather than linked.</summary>
    public string? StampedBy { get; set; }
    /// <summary>Who last changed the text away from the baseline; null when no one has.</summary>
    public string? ChangedBy { get; set; }
    public DateTimeOffset? ChangedAt { get; set; }

    public PictureBaseline Copy() => new()
    {
        Fields = new(Fields), StampedAt = StampedAt, StampedBy = StampedBy, ChangedBy = ChangedBy, ChangedAt = ChangedAt,
    };
}
