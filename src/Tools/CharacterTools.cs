/*
 * Exposes three MCP tools for a storyboard's character sheets and outfits, each running its work
 * through the shared StoryboardToolbox. The upsert runs inside the toolbox's Write wrapper: it
 * loads the storyboard for the given or default project, finds or creates the sheet, lets the
 * changes apply themselves, saves, and answers with that sheet as found in the saved storyboard.
 * Both delete tools run inside Read and save nothing. They check that each id exists and return a
 * delete request with one readable label per item, which the app shows to the person for
 * confirmation.
 */
using System.ComponentModel;
using TELTATRO.VideoProducerContext.AgentTools.Hosting;
using TELTATRO.VideoProducerContext.AgentTools.Inputs;
using TELTATRO.VideoProducerContext.AgentTools.Support;
using TELTATRO.VideoProducerContext.Core.Domain.Storyboards.Logic;
using TELTATRO.VideoProducerContext.Core.Domain.Storyboards.Model;
using ModelContextProtocol;
using ModelContextProtocol.Server;

namespace TELTATRO.VideoProducerContext.AgentTools.Tools;

/// <summary>
/// Edits the storyboard's character sheets and their outfits. A sheet without
/// an _id is new, one with an _id changes the sheet that has it. The upsert
/// saves at once and returns the sheet as it is stored. Removing sheets or
/// outfits only asks the person to confirm.
/// </summary>
[McpServerToolType]
public sealed class CharacterTools
{
    private readonly StoryboardToolbox _toolbox;

    public CharacterTools(StoryboardToolbox toolbox)
    {
        _toolbox = toolbox;
    }

    [McpServerTool(Name = "upsert_character_sheet"), Description(
        "Adds a character sheet (no id) or changes one (its _id), with its " +
        "outfits: an outfit with an id is changed, one without is added. Send only " +
        "the keys to change. Saves at once and returns the sheet as stored, with the " +
        "_id of every outfit. Link the sheet's and outfits' images with link_media.")]
    public Task<string> UpsertCharacterSheet(
        [Description("The sheet's _id; leave out to add a new character.")] Guid? id = null,
        CharacterSheetChanges? changes = null,
        [Description("The _id of the project to act on. Leave out to act on this chat's own record; an agent with no record of its own must give it.")] Guid? projectID = null,
        CancellationToken token = default)
        => _toolbox.Write("save the character sheet", projectID, async () =>
        {
            // An omitted changes object becomes an empty one, so ApplyTo is never called on null
            // and a call with only an id still saves and returns the sheet.
            changes ??= new();
            var storyboard = await _toolbox.Load(projectID, token);
            CharacterSheet sheet;
            // A given id that matches no sheet fails instead of creating a sheet, so a mistyped id
            // cannot add a character.
            if (id is Guid sheetID)
                sheet = storyboard.CharacterSheets.FirstOrDefault(candidate => candidate._id == sheetID)
                    ?? throw new McpException($"There is no character sheet {sheetID}.");
            else
            {
                // The new sheet gets its id here, before any change is applied, so it can be found
                // again in the saved storyboard below.
                sheet = new CharacterSheet { _id = Guid.NewGuid() };
                // The sheet is added to the storyboard before ApplyTo runs, so the changes see it
                // as part of the storyboard.
                storyboard.CharacterSheets = storyboard.CharacterSheets.Append(sheet).ToList();
            }

            changes.ApplyTo(storyboard, sheet);

            var saved = await _toolbox.StoryboardCommands.Save(storyboard, token);
            // The reply is taken from the storyboard the save returned, not the local sheet, so it
            // shows the sheet as stored, with outfit ids. First throws if that storyboard has no
            // sheet with this id.
            return ToolJson.Of(saved.CharacterSheets.First(candidate
                => candidate._id == sheet._id));
        });

    [McpServerTool(Name = "request_delete_character_sheets"), Description(
        "Asks the person to confirm removing one or more character sheets with their " +
        "outfits. Deletes nothing: the app asks, and removes only when they confirm. " +
        "Images in the folder stay. Afterwards tell them a confirmation is waiting.")]
    public Task<string> RequestDeleteCharacterSheets(
        [Description("The sheets' _ids.")] List<Guid> sheetIDs,
        [Description("The _id of the project to act on. Leave out to act on this chat's own record; an agent with no record of its own must give it.")] Guid? projectID = null,
        CancellationToken token = default)
        => _toolbox.Read("ask to remove the characters", async () =>
        {
            var storyboard = await _toolbox.Load(projectID, token);
            // Distinct lists each sheet once even if its id is sent twice. Any unknown id throws
            // and stops the whole request, so no partial request is returned.
            var items = sheetIDs.Distinct().Select(id =>
            {
                var sheet = storyboard.CharacterSheets.FirstOrDefault(candidate => candidate._id == id)
                    ?? throw new McpException($"There is no character sheet {id}.");
                // The label counts the sheet's outfits. For a sheet named "Ada" with two outfits
                // it reads "Ada (2 outfits)".
                return new DeleteRequestItem
                {
                    ID = sheet._id,
                    Label = $"{CharacterName(sheet)} ({sheet.Variants.Count} outfits)"
                };
            }).ToList();
            // Only an empty id list reaches this, since any unknown id has already thrown.
            if (items.Count == 0)
                throw new McpException("Name at least one character sheet.");

            return DeleteRequest.For("characterSheets", storyboard._id, items).ToJson();
        });

    [McpServerTool(Name = "request_delete_outfits"), Description(
        "Asks the person to confirm removing one or more outfits of character sheets. " +
        "Deletes nothing: the app asks, and removes only when they confirm. " +
        "Afterwards tell them a confirmation is waiting.")]
    public Task<string> RequestDeleteOutfits(
        [Description("The outfits' _ids.")] List<Guid> outfitIDs,
        [Description("The _id of the project to act on. Leave out to act on this chat's own record; an agent with no record of its own must give it.")] Guid? projectID = null,
        CancellationToken token = default)
        => _toolbox.Read("ask to remove the outfits", async () =>
        {
            var storyboard = await _toolbox.Load(projectID, token);
            var items = new List<DeleteRequestItem>();
            foreach (var id in outfitIDs.Distinct())
            {
                // Outfits are looked up by id across the whole storyboard, not within one sheet.
                var outfit = TakeTargets.FindVariant(storyboard, id)
                    ?? throw new McpException($"There is no outfit {id}.");
                // The owner is looked up only after the outfit was found, and it supplies the
                // character name in the label.
                var owner = TakeTargets.OwnerOfVariant(storyboard, id)!;
                items.Add(new()
                {
                    ID = id,
                    Label = $"{CharacterName(owner)}, outfit {outfit.Outfit}"
                });
            }
            if (items.Count == 0)
                throw new McpException("Name at least one outfit.");

            // The request names the loaded storyboard's own _id, so it is complete even when
            // projectID was left out.
            return DeleteRequest.For("outfits", storyboard._id, items).ToJson();
        });

    /// <summary>A character for the people's eyes: its name, or a placeholder.</summary>
    private static string CharacterName(CharacterSheet sheet)
        => string.IsNullOrWhiteSpace(sheet.Name) ? "an unnamed character" : sheet.Name.Trim();
}
