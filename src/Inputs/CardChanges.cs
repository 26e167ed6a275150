/*
 * Holds one partial edit of a storyboard card and writes it onto a Keyframe. Every key is nullable
 * or a reference, so null means "leave as is", while any value that is sent replaces the card's
 * value, even an empty string. ApplyTo copies the plain keys first and then parses the named
 * choices. Next it checks character, prop and location ids against the storyboard and links the
 * start-from source. Last, it checks the music hit against the card's updated length. A refused
 * value throws McpException with a message the caller can read and retry from.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using TELTATRO.VideoProducerContext.AgentTools.Support;
using TELTATRO.VideoProducerContext.Core.Domain.Storyboards.Logic;
using TELTATRO.VideoProducerContext.Core.Domain.Storyboards.Model;
using ModelContextProtocol;

namespace TELTATRO.VideoProducerContext.AgentTools.Inputs;

/// <summary>What a storyboard card says and shows. Send only the keys to change; an empty string clears a text key.
/// Images and the clip are set with link_media, never here.</summary>
[Description("What a storyboard card says and shows. Send only the keys to change; an empty string clears a text key. Images and the clip are set with link_media, never here.")]
public sealed partial class CardChanges
{
	[Description("Shot label such as 17a.")]
	public string Label { get; set; }

	[Description("The shot's short name.")]
	public string Title { get; set; }

	/// <summary>
	/// Nullable like every value key here: an omitted key arrives as null, and ApplyTo then keeps
	/// the card's scene number.
	/// </summary>
	public int? SceneNumber { get; set; }

	public double? DurationSeconds { get; set; }

	[Description("The video prompt for this shot (what the start image shows).")]
	public string Prompt { get; set; }

	public string Motion { get; set; }

	public string CameraMovement { get; set; }

	[Description("How the shot ends or cuts to the next (the transition out).")]
	public string Transition { get; set; }

	[Description("How the shot comes in from the one before (the transition in), stored beside the transition out.")]
	public string TransitionIn { get; set; }

	public string Notes { get; set; }

	public string ShotType { get; set; }

	public string Angle { get; set; }

	[Description("One of: Drawing, ScreenRecording, OnCamera, Graphic, AIGeneration, Other. Empty clears it.")]
	public string Source { get; set; }

	public string SourceReference { get; set; }

	public string CueIn { get; set; }
	public string CueOut { get; set; }
	public string Narration { get; set; }
	public string Why { get; set; }
	public string Overlay { get; set;}

	[Description("The shot's captions (on-screen text that goes on as Text+ titles on the DaVinci Resolve rough-cut timeline; never sent to a generator), one caption per line; a line may say where and when it shows, such as \"Top: Meet Dez (first 2 seconds)\". Not a media item's caption (that is set_media_caption). An empty string clears them. Changing a caption changes only its title on the timeline, never the clip.")]
	public string Captions { get; set;}

	[Description("A music hit: seconds from the shot's start where an accent of the film's one music track should land (never a clip prompt; clips carry no music). From 0 to the shot's seconds; a time past the shot's length is refused. Most shots have none.")]
	public double? MusicHitSeconds { get; set;}

	[Description("What the music hit marks, in a few words, such as \"the handshake\". Needs a hit time.")]
	public string MusicHitNote { get; set; }

	/// <summary>
	/// Only true does anything; false behaves the same as leaving the key out, because
	/// ApplyMusicHit tests for == true.
	/// </summary>
	[Description("True removes the shot's music hit and its note. Other music hit keys sent with it are refused.")]
	public bool? ClearMusicHit { get; set; }

	[Description("One of: Planned, AssetReady, Recorded, InEdit, Done.")]
	public string Status { get; set; }

	[Description("One of: None, Setup, Desire, Conflict, Change, Result. Empty follows the card's scene.")]
	public string StoryLine { get; set; }

	[Description("Who is on screen: replaces the whole list. Each has the character sheet's id and the outfit's id (leave the outfit out for the main look).")]
	public List<KeyframeCharacter> Characters { get; set; }

	public bool? NoOneOnScreen { get; set; }

	[Description(
		"The props in the shot: replaces the whole list. Each has the prop's id as propID and the state's id as propStateID (leave propStateID out for the prop's main look). " +
		"A prop may be on a shot more than once in different states (two boxes, one open and one shut); the same prop in the same state twice is refused. An unknown id refuses the whole call and saves nothing.")]
	public List<KeyframeProp> Props { get; set; }

	/// <summary>
	/// Sending this routes to ApplyLocation, which also settles the view; LocationViewID is handled
	/// on its own only when this key is absent.
	/// </summary>
	[Description("A location's id; the empty id 00000000-0000-0000-0000-000000000000 clears it (and its view).")]
	public Guid? LocationID { get; set; }

	[Description("One of that location's view ids; the empty id clears it (the location's main image).")]
	public Guid? LocationViewID { get; set; }

	public string Lighting { get; set; }

	public string Mood { get; set; }

	[Description("One of: Generated, SuppliedFile. Empty follows the source.")]
	public string Making { get; set; }

	public string VideoMadeWith { get; set; }

	[Description("True asks for sound effects and room tone (never music); describe two to four effects tied to the action in the card's prompt.")]
	public bool? WithAudio { get; set; }

	[Description("One of: Full, Draft.")]
	public string ClipQuality { get; set; }
	
	[Description("Start from a frame: the _id of another card whose start image this card's start image is edited from. Send it with changeFromSource. Refused for the card itself, a card of another storyboard, and a link that closes a loop. Never together with madeFromMediaItemID. Remove a link with clear_card_made_from.")]
	public Guid? MadeFromKeyframeID { get; set; } 

	[Description("Start from a frame: the _id of one project image this card's start image is edited from (a media item, for this card's own image). Send it with changeFromSource. Never together with madeFromKeyframeID.")]
	public Guid? MadeFromMediaItemID { get; set; } 

	[Description("What changes from the source image, in plain words; everything else stays. A link needs it. Sent alone it changes the text of the card's link; on a card with no link it is kept until a source is set.")]
	public string ChangeFromSource { get; set; } 

	/// <summary>Copies the provided values onto the card.</summary>
	public void ApplyTo(Storyboard storyboard, Keyframe card)
	{
		// Each ?? keeps the card's value when the key was not sent. An empty string is not null,
		// so Title = "" overwrites "Opening" with "", which is how a text key is cleared.
		card.Label = Label ?? card.Label;
		card.Title = Title ?? card.Title;
		card.SceneNumber = SceneNumber ?? card.SceneNumber;
		card.DurationSeconds = DurationSeconds ?? card.DurationSeconds;
		card.Prompt = Prompt ?? card.Prompt;
		card.Motion = Motion ?? card.Motion;
		card.CameraMovement = CameraMovement ?? card.CameraMovement;
		card.Transition = Transition ?? card.Transition;
		card.TransitionIn = TransitionIn ?? card.TransitionIn;
		card.Notes = Notes ?? card.Notes;
		card.ShotType = ShotType ?? card.ShotType;
		card.Angle = Angle ?? card.Angle;
		card.SourceReference = SourceReference ?? card.SourceReference;
		card.CueIn = CueIn ?? card.CueIn;
		card.CueOut = CueOut ?? card.CueOut;
		card.Narration = Narration ?? card.Narration;
		card.Why = Why ?? card.Why;
		card.Overlay = Overlay ?? card.Overlay;
		card.Captions = Captions ?? card.Captions;
		card.Lighting = Lighting ?? card.Lighting;
		card.Mood = Mood ?? card.Mood;
		card.VideoMadeWith = VideoMadeWith ?? card.VideoMadeWith;
		// For the bool? keys, false is a real value and is written; only null leaves the card
		// alone.
		card.WithAudio = WithAudio ?? card.WithAudio;
		card.NoOneOnScreen = NoOneOnScreen ?? card.NoOneOnScreen;

		// Each choice key is parsed only when it is sent. Source, Making and StoryLine go through
		// ParseOrNull, while Status and ClipQuality go through Parse.
		if (Source != null) {
			card.Source = Names.ParseOrNull<KeyframeSource>(Source, "source");
		}

		if (Making != null) {
			card.Making = Names.ParseOrNull<KeyframeMaking>(Making, "making");
		}

		if (Status != null) {
			card.Status = Names.Parse<KeyframeStatus>(Status, "status");
		}

		if (ClipQuality != null) {
			card.ClipQuality = Names.Parse<ClipQuality>(ClipQuality, "clipQuality");
		}

		if (StoryLine != null) {
			card.StoryLine = Names.ParseOrNull<StoryLine>(StoryLine, "storyLine");
		}

		// A sent list replaces the whole list, but only after every id in it has been checked; an
		// empty list passes the checks and leaves no one listed.
		if (Characters != null) {
			card.Characters = CheckedCharacters(storyboard, Characters);
		}

		if (Props != null) {
			card.Props = CheckedProps(storyboard, Props);
		}

		// LocationID takes priority: when both ids are sent, ApplyLocation handles the view as
		// well, and ApplyView runs only for a view sent without a location.
		if (LocationID is { } locationID) {
			ApplyLocation(storyboard, card, locationID);
		}
		else if (LocationViewID is { } viewID) {
			ApplyView(storyboard, card, viewID);
		}
		
		ApplyMadeFrom(storyboard, card);
		// Runs last so that a DurationSeconds sent in the same call is already on the card when
		// the hit is checked against the shot's length.
		ApplyMusicHit(card);
	}
	
	private void ApplyMusicHit(Keyframe card)
	{
		// Sending either hit key counts as a request to set the hit, and that request clashes with
		// ClearMusicHit.
		var hitGiven = MusicHitSeconds != null || MusicHitNote != null;

		if (ClearMusicHit == true) {
			if (hitGiven) {
				throw new McpException("Send clearMusicHit alone, or the music hit keys to set, not both. Nothing was saved.");
			}

			// After clearing, the two assignments below change nothing, because both hit keys are
			// null on this path.
			MusicHits.Clear(card);
		}

		card.MusicHitSeconds = MusicHitSeconds ?? card.MusicHitSeconds;
		card.MusicHitNote = MusicHitNote ?? card.MusicHitNote;

		// A new duration sent alone also triggers the check, so a card with a hit at 4 seconds
		// whose duration drops to 3 is checked again.
		if (hitGiven || DurationSeconds != null) {
			var refusal = MusicHits.Refusal(card);

			if (refusal != null) {
				throw new McpException(refusal + " Nothing was saved.");
			}
		}
	}

	/// <summary>
	/// Walks every link and throws at the first sheet id not in the storyboard, or at the first
	/// outfit id not among that sheet's variants; a link without an outfit id skips the outfit
	/// check. On success it returns a new list built from the input.
	/// </summary>
	private static List<KeyframeCharacter> CheckedCharacters(Storyboard storyboard, List<KeyframeCharacter> links)
	{
		foreach (var link in links) {
			var sheet = storyboard.CharacterSheets.FirstOrDefault(candidate => candidate._id == link.CharacterSheetID)
				?? throw new McpException($"There is no character sheet {link.CharacterSheetID}. " +
					"Save the character first and use the id the tool returned.");

			if (link.CharacterVariantID is { } variantID &&
				sheet.Variants.All(variant => variant._id != variantID)) {
				throw new McpException($"The outfit {variantID} is not an outfit of {sheet.Name}.");
			}
		}

		return links.ToList();
	}

	/// <summary>Refuses an unknown prop or an unknown state before anything is saved, and the same prop in the same state
	/// twice (which draws the same thing twice and is never what is wanted). The same prop in two different states is
	/// allowed.</summary>
	private static List<KeyframeProp> CheckedProps(Storyboard storyboard, List<KeyframeProp> links)
	{
		// Checks run in list order, so the message names the first bad entry. The prop lookup
		// comes first because a state can only be checked on a prop that was found.
		foreach (var link in links) {
			var prop = storyboard.Props.FirstOrDefault(candidate => candidate._id == link.PropID)
				?? throw new McpException($"There is no prop {link.PropID}. Save the prop first and use the id the tool returned. Nothing was saved.");

			if (link.PropStateID is { } stateID && prop.States.All(state => state._id != stateID)) {
				throw new McpException($"The state {stateID} is not a state of {prop.Name}. Nothing was saved.");
			}

			// The same prop and the same state twice draws the same thing twice; two states of one prop do not.
			if (links.Count(other => other == link) > 1) {
				throw new McpException($"{prop.Name} is listed twice in the same state. To show it twice, give each its own state. Nothing was saved.");
			}
		}

		return links.ToList();
	}

	/// <summary>Carries a location onto the card: the location, and a view only when one is given (an unknown view is
	/// refused, never silently dropped). Moving to another location clears a view of the old one that was not named.</summary>
	private void ApplyLocation(Storyboard storyboard, Keyframe card, Guid locationID)
	{
		// Settles the view before anything else: a sent view wins; otherwise the card's current
		// view is kept only if the location is unchanged. Example: a card on location A with view
		// V that is sent A again keeps V, while one sent B gets null, so V is dropped.
		var keepView = LocationViewID
			?? (locationID == card.LocationID ? card.LocationViewID : null);

		// The empty id clears both location and view and returns before any view check, so a view
		// sent with it is ignored.
		if (locationID == Guid.Empty) {
			KeyframeLocation.Set(storyboard, card, null, null);
			return;
		}

		if (storyboard.Locations.All(location => location._id != locationID)) {
			throw new McpException($"There is no location {locationID}. Save the location first and use the id the tool returned.");
		}

		// First cannot fail here, because the check above already threw for a missing id.
		var location = storyboard.Locations.First(candidate => candidate._id == locationID);

		// A kept view of Guid.Empty skips the check and is stored as null below, so a location
		// sent with the empty view id gets the location's main image.
		if (keepView is { } checkedView && checkedView != Guid.Empty &&
			location.Views.All(view => view._id != checkedView)) {
			throw new McpException($"The view {checkedView} is not a view of {location.Name}. {ViewsOf(location)} Nothing was saved.");
		}

		KeyframeLocation.Set(storyboard, card, locationID, keepView == Guid.Empty ? null : keepView);
	}

	/// <summary>Carries a view alone; the card's location must already be the same one, since a view only counts
	/// beside its own location.</summary>
	private static void ApplyView(Storyboard storyboard, Keyframe card, Guid viewID)
	{
		// The empty id clears the view even on a card with no location, and it needs no lookup.
		if (viewID == Guid.Empty) {
			card.LocationViewID = null;
			return;
		}

		if (card.LocationID == null) {
			throw new McpException("Set the card's locationID with the view: a view only counts beside its own location.");
		}

		// The location can still be null when the card's id names no stored location; that case is
		// refused the same way as an unknown view, without a views list.
		var location = KeyframeLocation.LocationOf(storyboard, card);

		if (location == null || location.Views.All(view => view._id != viewID)) {
			throw new McpException($"The view {viewID} is not a view of the card's location. {(location == null ? "" : ViewsOf(location))} Nothing was saved.");
		}

		card.LocationViewID = viewID;
	}

	/// <summary>Names a location's views for a reply that was refused, so the retry uses ones that exist.</summary>
	private static string ViewsOf(Location location)
	{
		// Example: a location named Roof with two views gives "Roof's views as stored now: Dawn
		// (id); Night (id).", one entry per view, joined by semicolons.
		return location.Views.Count == 0
			? $"{location.Name} has no views as stored now."
			: $"{location.Name}'s views as stored now: {string.Join("; ", location.Views.Select(view => $"{view.Name} ({view._id})"))}.";
	}
}
