namespace TELTATRO.VideoProducerContext.Core.Domain.Storyboards.Model;

public enum StoryLine { None, Setup, Desire, Conflict, Change, Result }

public enum KeyframeSource { Drawing, ScreenRecording, OnCamera, Graphic, AIGeneration, Other }

public enum KeyframeStatus { Planned, AssetReady, Recorded, InEdit, Done }

/// <summary>How a shot's picture comes to be: generated, or a file the person supplies.</summary>
public enum KeyframeMaking { Generated, SuppliedFile }

public enum ClipQuality { Full, Draft }

public enum ColourRuleMode { Automatic, On, Off }

/// <summary>How far the agents go without the person.</summary>
public enum AutomationLevel { Manual, Assisted, ShotAutopilot, FilmAutopilot }

public enum AccentPlacement { BehindFigure, Clothing }

public enum PropColourRule { FollowStoryboard, AlwaysColour, BlackAndWhite }

/// <summary>How a cue meets the next scene's cue.</summary>
public enum MusicCueJoin { CarriesThrough, ChangesOnCut, DropsOut }

/// <summary>The media slots an agent can link a file into.</summary>
public enum MediaSlotKind
{
    StartImage, EndImage, Clip, File, CharacterSheet, CharacterStarter, Outfit, Prop, PropState, Location,
    LocationView, StyleReference,
}

/// <summary>What a take is a take of.</summary>
public enum TakeTargetKind { Keyframe, Clip, CharacterCore, Outfit, Location, LocationView, Prop, PropState }

/// <summary>A take shelf: the kind of record and the record's id.</summary>
public sealed record TakeTarget(TakeTargetKind Kind, Guid SubjectID);
