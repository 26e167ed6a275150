/*
 * Holds one partial edit of a character sheet and writes it onto a stored CharacterSheet; null
 * means "leave as is", and an empty string overwrites. ApplyTo copies the text keys and hands the
 * accent to AccentChanges. It then checks the redraw source against the storyboard and merges the
 * outfit list by id. A refused value throws McpException.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using TELTATRO.VideoProducerContext.Core.Domain.Storyboards.Model;
using ModelContextProtocol;

namespace TELTATRO.VideoProducerContext.AgentTools.Inputs;

/// <summary>A character sheet with its outfits. Send only the keys to change; an empty string clears a text key. The
/// sheet image and starter image are set with link_media.</summary>
[Description("A character sheet with its outfits. Send only the keys to change; an empty string clears a text key. The sheet image and starter image are set with link_media.")]
public sealed class CharacterSheetChanges
{
	public string Name { get; set; }

	[Description("Who the character is: story notes, never sent to the image tool.")]
	public string Description { get; set; }

	[Description("What the character looks like, in drawable words.")]
	public string Look { get; set; }

	[Description("The prompt that draws the character sheet image; blank lets the app write one from the look.")]
	public string PanelPrompt { get; set; }

	public AccentChanges Accent { get; set; }

	[Description("The id of another character whose sheet this one is redrawn from; the empty id clears it.")]
	public Guid? SheetSourceCharacterSheetID { get; set; }

	[Description("Outfits to add or change, matched by id. Outfits not listed stay as they are.")]
	public List<OutfitChanges> Outfits { get; set; }

	public void ApplyTo(Storyboard storyboard, CharacterSheet sheet)
	{
		sheet.Name = Name ?? sheet.Name;
		sheet.Description = Description ?? sheet.Description;
		sheet.Look = Look ?? sheet.Look;
		sheet.PanelPrompt = PanelPrompt ?? sheet.PanelPrompt;

		if (Accent != null) {
			// ??= creates an accent on a sheet that has none, so AccentChanges always has an
			// object to write into.
			Accent.ApplyTo(sheet.Accent ??= new CharacterAccent());
		}

		if (SheetSourceCharacterSheetID is { } sourceID) {
			sheet.SheetSourceCharacterSheetID = CheckedSource(storyboard, sheet, sourceID);
		}

		if (Outfits != null) {
			ApplyOutfits(sheet);
		}
	}

	private static Guid? CheckedSource(Storyboard storyboard, CharacterSheet sheet, Guid sourceID)
	{
		// Guid.Empty maps to null, which clears the source when ApplyTo assigns it.
		if (sourceID == Guid.Empty) {
			return null;
		}

		// A sheet cannot be its own image's source.
		if (sourceID == sheet._id) {
			throw new McpException("A sheet cannot be redrawn from itself.");
		}

		if (storyboard.CharacterSheets.All(other => other._id != sourceID)) {
			throw new McpException($"There is no character sheet {sourceID} to redraw from.");
		}

		return sourceID;
	}

	private void ApplyOutfits(CharacterSheet sheet)
	{
		foreach (var outfit in Outfits) {
			// An entry with an id edits that outfit in place and throws if the sheet has no such
			// outfit; an entry without an id becomes a new outfit with a freshly made id. Example:
			// one entry carrying X's id and one with no id change X and add one outfit, leaving
			// unlisted outfits untouched.
			if (outfit.ID is { } id) {
				var existing = sheet.Variants.FirstOrDefault(candidate => candidate._id == id)
					?? throw new McpException($"{sheet.Name} has no outfit {id}.");
				outfit.ApplyTo(existing);
			}
			else {
				var added = new CharacterVariant();
				added._id = Guid.NewGuid();
				outfit.ApplyTo(added);
				// Append followed by ToList builds a new list holding the old outfits plus the
				// added one, and that list is assigned back to the sheet.
				sheet.Variants = sheet.Variants.Append(added).ToList();
			}
		}
	}
}
