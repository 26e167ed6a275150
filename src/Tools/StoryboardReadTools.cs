/*
 * Exposes read-only MCP tools that load the storyboard through the shared toolbox and reply with
 * JSON text: the whole storyboard or a slice of it with its media rows, the script, the music
 * brief, and prompts composed from the records. Each tool runs its work inside _toolbox.Read,
 * passing a short phrase naming the action, and loads the storyboard again on every call. Prompt
 * requests go through Compose by kind. For cardImage, StartImagePrompt.Decide first checks whether
 * the card starts from another frame; if it does, the reply is the edit prompt plus its
 * attachments instead of the text prompt. The lookup helpers turn a null or unknown id into an
 * McpException that names the id.
 */
using System.ComponentModel;
using TELTATRO.VideoProducerContext.AgentTools.Hosting;
using TELTATRO.VideoProducerContext.AgentTools.Support;
using TELTATRO.VideoProducerContext.Core.Domain.Storyboards.Logic;
using TELTATRO.VideoProducerContext.Core.Domain.Storyboards.Model;
using ModelContextProtocol;
using ModelContextProtocol.Server;

namespace TELTATRO.VideoProducerContext.AgentTools.Tools;

/// <summary>The storyboard readers and the read-only prompt composer.</summary>
[McpServerToolType]
public sealed class StoryboardReadTools
{
	/// <summary>
	/// The only state in the class: every tool uses it both to load the storyboard and to fetch
	/// media rows.
	/// </summary>
	private readonly StoryboardToolbox _toolbox;

	public StoryboardReadTools(StoryboardToolbox toolbox)
	{
		_toolbox = toolbox;
	}

	[McpServerTool(Name = "get_storyboard", ReadOnly = true),
	 Description("Reads the whole storyboard: title, base prompt, character sheets with outfits, props with states (each prop's main image and each state's image are media item ids, with the take of each in linkedMedia), locations with views, scenes, and the cards in order with each card's fields, props and linked media. Every record has an _id: use it, never a name, to point at a record. Each card carries madeFromState: none, notMade, current, sourceReplaced (the source shot's image changed after this one was made: offer to redo it, never redo it on your own), sourceNotMade (the source shot has no image yet: make that first) or sourceMissing (the source shot or image is gone). A record whose picture-driving text changed after its picture was linked carries pictureMayBeOutOfDate: true and pictureChange (fields, each with field, label, was and now, then changedBy and changedAt); check the picture against the text, then make a new picture or clear the flag with confirm_picture. animaticApproval says whether an animatic is approved: notApproved, approved (with its version), or outOfDate with each change since named (a shot added, removed or re-timed, or a caption changed), and builtVersion, the newest animatic built (absent when none is); they are set with set_animatic_built and set_animatic_approved. On a large storyboard read only what you need: card (one card), scene (one scene's cards) or part (one record type).")]
	public Task<string> GetStoryboard(
		[Description(StoryboardReadout.CardHelp)] string? card = null,
		[Description(StoryboardReadout.SceneHelp)] int? scene = null,
		[Description(StoryboardReadout.PartHelp)] string? part = null,
		CancellationToken token = default) =>
		_toolbox.Read("read the storyboard", async () =>
		{
			var storyboard = await _toolbox.Load(ct: token);
			// Media rows are fetched before the whole-or-part choice, so both readouts get the
			// same rows.
			var media = await StoryboardMedia.Rows(_toolbox, storyboard, token);
			// IsWhole looks at the three filters together. When it is false, Part receives all
			// three and works out which slice to return.
			return (StoryboardReadout.IsWhole(card, scene, part)
					? StoryboardReadout.Whole(storyboard, media)
					: StoryboardReadout.Part(storyboard, media, card, scene, part))
				.ToJsonString();
		});

	/// <summary>
	/// The script and the music brief below are built from the loaded storyboard alone, with no
	/// media rows.
	/// </summary>
	[McpServerTool(Name = "get_script", ReadOnly = true),
	 Description("Reads the Script tab: the whole narration in shot order under its scene headings, the combined script for a teleprompter, and the running time.")]
	public Task<string> GetScript(CancellationToken token = default) =>
		_toolbox.Read("read the script", async () =>
			StoryboardReadout.Script(await _toolbox.Load(ct: token)).ToJsonString());

	[McpServerTool(Name = "get_music_brief", ReadOnly = true),
	 Description(StoryboardReadout.MusicBriefHelp)]
	public Task<string> GetMusicBrief(CancellationToken token = default) =>
		_toolbox.Read("read the music brief", async () =>
			StoryboardReadout.Music(await _toolbox.Load(ct: token)).ToJsonString());

	[McpServerTool(Name = "get_composed_prompt", ReadOnly = true),
	 Description("Reads a prompt the app composes from the records, the same text its Copy button copies. kind is one of: basePrompt, cardImage, cardVideo, characterSheet, outfit, prop, propState, locationBackdrop, locationView. id is the record's _id (a prop's or a prop state's for prop and propState; not needed for basePrompt). A cardImage reply lists missingPropImages when a prop on the card has no image to attach: make that image first. For cardImage on a card that is made from another shot's or a project image (madeFromKeyframeID or madeFromMediaItemID), the prompt is the start-from-a-frame edit prompt and attachments lists the images to attach, the source first: pass them to generate-image as references in that order, then link the result with link_media. Such a card never falls back to the text prompt: when its source has no image yet, the reply says to make that image first.")]
	public Task<string> GetComposedPrompt(
		[Description("One of: basePrompt, cardImage, cardVideo, characterSheet, outfit, prop, propState, locationBackdrop, locationView.")] string kind,
		[Description("The record's _id.")] Guid? id = null,
		CancellationToken token = default) =>
		_toolbox.Read("compose the prompt", async () =>
		{
			var storyboard = await _toolbox.Load(ct: token);
			// The kind is trimmed and compared without case, as Compose does, so " CardImage "
			// takes this branch and not the plain path below.
			if(kind.Trim().Equals("cardImage", StringComparison.OrdinalIgnoreCase))
			{
				// FindCard throws here when id is null or matches no card, so Decide only ever
				// sees a real card.
				var card = FindCard(storyboard, id);
				// Decide needs the media rows to tell whether the card's source shot or image has
				// a picture yet.
				var decision = StartImagePrompt.Decide(storyboard, card, await StoryboardMedia.Rows(_toolbox, storyboard, token));
				// Any kind other than None means the card starts from a frame. Such a card never
				// falls back to the text prompt, even when the frame prompt cannot be built.
				if(decision.Kind != StartImagePromptKind.None)
				{
					return StartFromFrameReply(storyboard, card, decision);
				}
				// Compose looks the card up a second time by the same id. missingPropImages is
				// added only on this branch and on the frame reply, never for other kinds.
				return ToolJson.Of(new { kind, text = Compose(storyboard, kind, id), missingPropImages = MissingPropImages(storyboard, card) });
			}

			// Every other kind goes through Compose, which throws on a kind it does not know.
			return ToolJson.Of(new { kind, text = Compose(storyboard, kind, id) });
		});

	/// <summary>The start-from-a-frame reply: the edit prompt with the images to attach, source first. No prompt yet says why and what to make first.</summary>
	private static string StartFromFrameReply(Storyboard storyboard, Keyframe card, StartImagePromptChoice choice)
	{
		// A null Frame means there is nothing to send yet. The error joins "No prompt yet: " with
		// WhyNoPrompt's reason, for example "No prompt yet: say what changes first: set
		// changeFromSource on shot …".
		var frame = choice.Frame ?? throw new McpException("No prompt yet: "
			+ WhyNoPrompt(storyboard, card, choice.Kind));
		// Each attachment is reduced to five fields and keeps the order of frame.Attachments, so
		// the source stays first for the caller to pass on as references.
		var attachments = frame.Attachments.Select(attachment => new
		{
			attachment.Kind,
			attachment.Label,
			attachment.FileName,
			attachment.MediaItemID,
			attachment.IsOnDisk
		}).ToList();
		// The kind is fixed as "cardImage", because only that branch reaches this method.
		return ToolJson.Of(new
		{
			kind = "cardImage",
			text = frame.Text,
			attachments,
			missingPropImages = MissingPropImages(storyboard, card)
		});
	}

	/// <summary>The props the card has no image to attach for, or null when every prop can be sent.</summary>
	private static List<string>? MissingPropImages(Storyboard storyboard, Keyframe card)
	{
		// The composer's list is used as it comes back; a null or empty result both mean every
		// prop has an image to send.
		var missing = KeyframeReferenceImages.MissingPropImages(storyboard, card);
		// An empty list becomes null, so the reply carries null rather than an empty array.
		return missing is { Count: > 0 } ? missing.ToList() : null;
	}

	/// <summary>Why a start-from-a-frame card has no prompt: what the user must do first.</summary>
	private static string WhyNoPrompt(Storyboard storyboard, Keyframe card, StartImagePromptKind kind) =>
		kind switch
		{
			StartImagePromptKind.UnexplainedChange => $"say what changes first: set changeFromSource on shot {card.ShotName()}.",
			StartImagePromptKind.SourceHasNoImage => $"make shot {KeyframeMadeFrom.SourceShotOf(storyboard, card).ShotName()}'s start image first.",
			_ => $"the shot or image shot {card.ShotName()} starts from is gone: pick another source with update_card, or remove the link with clear_card_made_from."
		};

	/// <summary>Compose one prompt from the storyboard through the composers the app's Copy buttons use.</summary>
	private static string Compose(Storyboard storyboard, string kind, Guid? id) => kind.Trim().ToLowerInvariant() switch
	{
		"baseprompt" => BasePromptComposer.Compose(storyboard.BasePrompt),
		"cardimage" => KeyframeImagePromptComposer.Compose(storyboard, FindCard(storyboard, id)),
		"cardvideo" => KeyframePromptComposer.ComposeVideo(storyboard, FindCard(storyboard, id)).Text,
		"charactersheet" => CharacterSheetPromptComposer.ComposeMain(storyboard, FindSheet(storyboard, id)),
		"outfit" => ComposeOutfit(storyboard, id),
		"prop" => PropPromptComposer.ComposeMain(storyboard, FindProp(storyboard, id)),
		"propstate" => ComposePropState(storyboard, id),
		"locationbackdrop" => LocationPrompt.ForBackdrop(storyboard, FindLocation(storyboard, id)),
		"locationview" => ComposeView(storyboard, id),
		_ => throw new McpException($"kind \"{kind}\" is not one of: basePrompt, cardImage, cardVideo, characterSheet, outfit, prop, propState, locationBackdrop, locationView.")
	};

	/// <summary>
	/// Resolves the state first and then its owning prop from the state's _id, because the state
	/// composer needs both.
	/// </summary>
	private static string ComposePropState(Storyboard storyboard, Guid? id)
	{
		// A null id becomes Guid.Empty, so it fails the lookup like an unknown id and gives "There
		// is no prop state ." with the id left blank.
		var state = TakeTargets.FindState(storyboard, id ?? Guid.Empty) ?? throw new McpException($"There is no prop state {id}.");
		return PropPromptComposer.ComposeState(storyboard, TakeTargets.OwnerOfState(storyboard, state._id), state);
	}

	/// <summary>
	/// Same pattern as the prop state: find the outfit variant, then its owning character sheet,
	/// before composing.
	/// </summary>
	private static string ComposeOutfit(Storyboard storyboard, Guid? id)
	{
		var variant = TakeTargets.FindVariant(storyboard, id ?? Guid.Empty) ?? throw new McpException($"There is no outfit {id}.");
		return CharacterSheetPromptComposer.ComposeOutfit(storyboard,
			TakeTargets.OwnerOfVariant(storyboard, variant._id), variant);
	}

	/// <summary>
	/// Same pattern again: find the view, then its owning location; a null id fails through
	/// Guid.Empty.
	/// </summary>
	private static string ComposeView(Storyboard storyboard, Guid? id)
	{
		var view = TakeTargets.FindView(storyboard, id ?? Guid.Empty) ?? throw new McpException($"There is no location view {id}.");
		return LocationPrompt.ForView(storyboard, TakeTargets.OwnerOfView(storyboard, view._id), view);
	}

	/// <summary>
	/// The id.HasValue test sits inside the predicate, so a null id matches no card and throws,
	/// with an empty id in the message.
	/// </summary>
	private static Keyframe FindCard(Storyboard storyboard, Guid? id) =>
		storyboard.Keyframes.FirstOrDefault(card => id.HasValue && card._id == id.Value)
		?? throw new McpException($"There is no card {id}.");

	/// <summary>
	/// Character sheets, props and locations are looked up the same way: the first _id match wins,
	/// and null or unknown ids throw.
	/// </summary>
	private static CharacterSheet FindSheet(Storyboard storyboard, Guid? id) =>
		storyboard.CharacterSheets.FirstOrDefault(sheet => id.HasValue && sheet._id == id.Value)
		?? throw new McpException($"There is no character sheet {id}.");

	private static Prop FindProp(Storyboard storyboard, Guid? id) =>
		storyboard.Props.FirstOrDefault(prop => id.HasValue && prop._id == id.Value)
		?? throw new McpException($"There is no prop {id}.");

	private static Location FindLocation(Storyboard storyboard, Guid? id) =>
		storyboard.Locations.FirstOrDefault(location => id.HasValue && location._id == id.Value)
		?? throw new McpException($"There is no location {id}.");
}
