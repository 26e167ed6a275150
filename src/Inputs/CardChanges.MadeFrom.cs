using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using TELTATRO.VideoProducerContext.AgentTools.Support;
using TELTATRO.VideoProducerContext.Core.Domain.Storyboards.Logic;
using TELTATRO.VideoProducerContext.Core.Domain.Storyboards.Model;
using ModelContextProtocol;

namespace TELTATRO.VideoProducerContext.AgentTools.Inputs;

public sealed partial class CardChanges
{
	/// <summary>Carries the start-from-a-frame keys onto the card: a source card or a project image, never both, with
	/// the change from it. Every refusal comes before the link is written, so a refused call leaves it as it was.</summary>
	private void ApplyMadeFrom(Storyboard storyboard, Keyframe card)
	{
		// None of the three keys sent leaves the link as it is.
		if (MadeFromKeyframeID == null && MadeFromMediaItemID == null && ChangeFromSource == null) {
			return;
		}

		if (MadeFromKeyframeID != null && MadeFromMediaItemID != null) {
			throw new McpException("Send madeFromKeyframeID or madeFromMediaItemID, not both: a start image is edited from one source. Nothing was saved.");
		}

		// The empty id is no source. A link is removed with its own tool, never by an empty id.
		if (MadeFromKeyframeID == Guid.Empty || MadeFromMediaItemID == Guid.Empty) {
			throw new McpException("The empty id names no source. To remove the card's link, use clear_card_made_from. Nothing was saved.");
		}

		// The change text the card ends with: the one sent, else the one it has. For example, a source
		// sent alone to a card that already says "the door is open" keeps that text.
		var change = ChangeFromSource ?? card.ChangeFromSource;
		var linked = MadeFromKeyframeID != null || MadeFromMediaItemID != null
			|| card.MadeFromKeyframeID != null || card.MadeFromMediaItemID != null;

		// On a card with no link, a blank or missing text is kept until a source is set.
		if (linked && string.IsNullOrWhiteSpace(change)) {
			throw new McpException("A start-from-a-frame link needs changeFromSource: say in plain words what changes from the source image; everything else stays. " +
				"To remove the link instead, use clear_card_made_from. Nothing was saved.");
		}

		// Setting one kind of source clears the other, so the card never names two.
		if (MadeFromKeyframeID is { } sourceID) {
			CheckSourceCard(storyboard, card, sourceID);
			card.MadeFromKeyframeID = sourceID;
			card.MadeFromMediaItemID = null;
		}
		else if (MadeFromMediaItemID is { } imageID) {
			card.MadeFromMediaItemID = imageID;
			card.MadeFromKeyframeID = null;
		}

		card.ChangeFromSource = change;
	}

	/// <summary>Refuses the card itself, a card that is not one of this storyboard's, and a source that already starts,
	/// link by link, from this card.</summary>
	private static void CheckSourceCard(Storyboard storyboard, Keyframe card, Guid sourceID)
	{
		if (sourceID == card._id) {
			throw new McpException($"Shot {card.ShotName()} cannot start from its own start image: give another card's _id as madeFromKeyframeID. Nothing was saved.");
		}

		var source = storyboard.Keyframes.FirstOrDefault(candidate => candidate._id == sourceID)
			?? throw new McpException($"There is no card {sourceID} in this storyboard: a shot starts only from a card of its own storyboard. " +
				"Use a card's _id from get_storyboard. Nothing was saved.");

		// The source's own links are followed until they end, meet a card already seen (a loop that does not
		// pass through this card), or reach this card. The stored copy of this card is never followed: the
		// link being set replaces its old one.
		var chain = new List<Keyframe> { source };

		while (chain[^1].MadeFromKeyframeID is { } nextID) {
			if (nextID == card._id) {
				var path = string.Join(", which starts from ", chain.Skip(1).Select(shot => $"shot {shot.ShotName()}").Append($"shot {card.ShotName()}"));
				throw new McpException($"Shot {source.ShotName()} starts from {path}, so shot {card.ShotName()} starting from shot {source.ShotName()} would close a loop. " +
					"Pick a source that does not start from this shot. Nothing was saved.");
			}

			var next = storyboard.Keyframes.FirstOrDefault(candidate => candidate._id == nextID);

			if (next == null || chain.Contains(next)) {
				break;
			}

			chain.Add(next);
		}
	}
}
