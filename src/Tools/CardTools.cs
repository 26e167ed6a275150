/*
 * Gives the MCP agent tools for editing one storyboard card (a Keyframe): adding, changing, moving
 * and asking to delete it. Write tools run their work through toolbox.Write with a label and the
 * project id, and the delete request runs through toolbox.Read because it changes nothing. Each
 * tool loads the storyboard with toolbox.Load, saves through toolbox.StoryboardCommands and
 * returns JSON built from the stored state. Card positions come from sorting by Sequence, and
 * SaveCard is public so other tools can reuse its single retry.
 */
using System.ComponentModel;
using TELTATRO.VideoProducerContext.AgentTools.Hosting;
using TELTATRO.VideoProducerContext.AgentTools.Inputs;
using TELTATRO.VideoProducerContext.AgentTools.Support;
using TELTATRO.VideoProducerContext.Core.Domain.Storyboards.Commands;
using TELTATRO.VideoProducerContext.Core.Domain.Storyboards.Logic;
using TELTATRO.VideoProducerContext.Core.Domain.Storyboards.Model;
using ModelContextProtocol;
using ModelContextProtocol.Server;

namespace TELTATRO.VideoProducerContext.AgentTools.Tools;

/// <summary>Tools that change one card, a storyboard's Keyframe.</summary>
[McpServerToolType]
public sealed class CardTools(StoryboardToolbox toolbox)
{
    /// Changes the card's start from a frame: forgets what the start frame came from, keeping the picture and the takes made from it.
    [McpServerTool(Name = "clear_card_made_from")]
    [Description(
        "Removes a card's start-from-a-frame link: the source shot or image and the change "
        + "text. The card's start image and its takes stay; its image prompt goes back to the "
        + "text prompt. Saves at once and returns the card as stored.")]
    public Task<string> ClearCardMadeFrom(
        [Description("The card's _id.")] Guid cardID,
        [Description(
            "The _id of the project to act on. Leave out to act on this chat's own record; an "
            + "agent with no record of its own must give it.")] Guid? projectID = null,
        CancellationToken token = default)
        => toolbox.Write(
            "clear the card's link",
            projectID,
            async () => ToolJson.Of(await SaveCard(
                toolbox,
                projectID,
                cardID,
                (_, card) => KeyframeMadeFrom.Clear(card),
                token)));

    /// <summary>
    /// Picks the new card's place and default scene from the card it follows, saves it, then moves
    /// it when it should not be last.
    /// </summary>
    [McpServerTool(Name = "add_card")]
    [Description(
        "Adds a card (one video shot) to the storyboard. With afterCardID it goes right after "
        + "that card; without, at the end. A new card is on the previous card's scene and 5 "
        + "seconds long unless changes say otherwise. Saves at once and returns the card and "
        + "the order of all cards. Its props go in the props key. Link its images with "
        + "link_media.")]
    public Task<string> AddCard(
        CardChanges? changes = null,
        [Description("The _id of the card this one follows; leave out to add at the end.")] Guid? afterCardID = null,
        [Description(
            "The _id of the project to act on. Leave out to act on this chat's own record; an "
            + "agent with no record of its own must give it.")] Guid? projectID = null,
        CancellationToken token = default)
        => toolbox.Write(
            "add the card",
            projectID,
            async () =>
            {
                var storyboard = await toolbox.Load(projectID, token);
                var ordered = Ordered(storyboard);
                // With no afterCardID the card follows the last one, so an empty storyboard gives
                // -1; a named card that is not found also gives -1.
                var afterIndex = afterCardID == null
                    ? ordered.Count - 1
                    : ordered.FindIndex(candidate => candidate._id == afterCardID);
                // The -1 from an empty storyboard is allowed, so only a named card that is missing
                // stops the add.
                if (afterIndex < 0 && afterCardID != null)
                {
                    throw new McpException($"There is no card {afterCardID} to add after.");
                }

                // ElementAtOrDefault(-1) gives null, so a first card starts on scene 1; after a
                // card on scene 3 it starts on scene 3.
                var card = new Keyframe
                {
                    _id = Guid.NewGuid(),
                    StoryboardID = storyboard._id,
                    SceneNumber = ordered.ElementAtOrDefault(afterIndex)?.SceneNumber ?? 1,
                    DurationSeconds = 5,
                };
                // Runs before the changes are applied and before any save, so a bad source image
                // leaves nothing stored.
                await RequireSourceImage(changes, token);
                changes?.ApplyTo(storyboard, card);
                var saved = await toolbox.StoryboardCommands.SaveKeyframe(card, token);
                // With 4 cards and afterIndex 1 the card moves to index 2, the third place;
                // afterIndex 3, or -1 on an empty storyboard, skips the move.
                if (afterIndex < ordered.Count - 1)
                {
                    await toolbox.StoryboardCommands.MoveKeyframe(saved._id, afterIndex + 1, token);
                }

                // Reloads after the save and any move so the returned card and order match what is
                // stored.
                return await CardAndOrder(saved._id, projectID, token);
            });

    [McpServerTool(Name = "update_card")]
    [Description(
        "Changes a card's fields: prompt, motion, camera, narration, the shot's captions "
        + "(on-screen text, one per line; not a media item's caption), who is on screen, the props "
        + "in the shot (props replaces the whole list), location and view, scene, seconds, the "
        + "start-from-a-frame source "
        + "(madeFromKeyframeID or madeFromMediaItemID with changeFromSource), the shot's "
        + "music hit (musicHitSeconds and musicHitNote, for the film's music track) and the rest. Send only the keys to change. Saves at once "
        + "and returns the card as stored.")]
    public Task<string> UpdateCard(
        [Description("The card's _id.")] Guid cardID,
        CardChanges changes,
        [Description(
            "The _id of the project to act on. Leave out to act on this chat's own record; an "
            + "agent with no record of its own must give it.")] Guid? projectID = null,
        CancellationToken token = default)
        => toolbox.Write(
            "update the card",
            projectID,
            async () =>
            {
                // Checks the source image before SaveCard, as add_card does, so a failure saves
                // nothing.
                await RequireSourceImage(changes, token);
                // changes.ApplyTo is passed as the change so a retry applies it again to the
                // freshly loaded storyboard.
                return ToolJson.Of(await SaveCard(toolbox, projectID, cardID, changes.ApplyTo, token));
            });

    /// Saves the card as the tool reads it; re-reads and tries again once when someone saved the storyboard first.
    public static async Task<Keyframe> SaveCard(
        StoryboardToolbox toolbox,
        Guid? projectID,
        Guid cardID,
        Action<Storyboard, Keyframe> change,
        CancellationToken token)
    {
        // The loop has no exit condition and ends only by returning the saved card or by throwing.
        for (var attempt = 1; ; attempt++)
        {
            var storyboard = await toolbox.Load(projectID, token);
            // The change is made on the result of Copy, not on the card held in the loaded list.
            var card = (storyboard.Keyframes.FirstOrDefault(candidate => candidate._id == cardID)
                ?? throw new McpException($"There is no card {cardID}.")).Copy();
            // The change can run twice, once on each load, so it must give the same result when
            // repeated.
            change(storyboard, card);
            // The catch filter matches only the first attempt: that conflict falls through to a
            // reload and a second save, while a conflict on the second attempt is thrown to the
            // caller.
            try
            {
                return await toolbox.StoryboardCommands.SaveKeyframe(card, token);
            }
            catch (StoryboardChangedException) when (attempt == 1)
            {
            }
        }
    }

    /// <summary>
    /// Turns the 1-based position into the 0-based index MoveKeyframe takes.
    /// </summary>
    [McpServerTool(Name = "move_card")]
    [Description(
        "Moves a card to a position in the storyboard, counted from 1. The other cards keep "
        + "their relative order. Saves at once and returns the new order.")]
    public Task<string> MoveCard(
        [Description("The card's _id.")] Guid cardID,
        [Description("The new position, 1 for first. A number past the end puts it last.")] int position,
        [Description(
            "The _id of the project to act on. Leave out to act on this chat's own record; an "
            + "agent with no record of its own must give it.")] Guid? projectID = null,
        CancellationToken token = default)
        => toolbox.Write(
            "move the card",
            projectID,
            async () =>
            {
                var cards = (await toolbox.Load(projectID, token)).Keyframes;
                // Checks that the card exists first so an unknown id gets a plain error instead of
                // reaching MoveKeyframe.
                if (cards.All(card => card._id != cardID))
                {
                    throw new McpException($"There is no card {cardID}.");
                }

                // Math.Max raises 0 and negative positions to 1, so position 3 gives index 2 and
                // position 0 or -2 gives index 0.
                await toolbox.StoryboardCommands.MoveKeyframe(cardID, Math.Max(position, 1) - 1, token);
                // Reloads after the move so the returned order is the stored one.
                return ToolJson.Of(new
                {
                    cards = Order(await toolbox.Load(projectID, token)),
                });
            });

    /// <summary>
    /// Builds a delete request for the app to confirm and writes nothing itself.
    /// </summary>
    [McpServerTool(Name = "request_delete_cards")]
    [Description(
        "Asks the person to confirm deleting one or more cards of the storyboard. Deletes "
        + "nothing: the app asks, naming the cards by position and title, and deletes only when "
        + "they confirm. Linked media files stay on disk. Afterwards tell them a confirmation "
        + "is waiting.")]
    public Task<string> RequestDeleteCards(
        [Description("The cards' _ids.")] List<Guid> cardIDs,
        [Description(
            "The _id of the project to act on. Leave out to act on this chat's own record; an "
            + "agent with no record of its own must give it.")] Guid? projectID = null,
        CancellationToken token = default)
        => toolbox.Read(
            "ask to delete the cards",
            async () =>
            {
                var storyboard = await toolbox.Load(projectID, token);
                var items = new List<DeleteRequestItem>();
                // Distinct turns repeated ids into a single item, and any id with no card fails
                // the whole request.
                foreach (var id in cardIDs.Distinct())
                {
                    var card = storyboard.Keyframes.FirstOrDefault(candidate => candidate._id == id)
                        ?? throw new McpException($"There is no card {id}.");
                    items.Add(new DeleteRequestItem { ID = id, Label = CardLabel(card) });
                }

                // Reached only when cardIDs is empty, since every other id either adds an item or
                // throws.
                if (items.Count == 0)
                {
                    throw new McpException("Name at least one card.");
                }

                // Ties the request to this storyboard's id so the confirmed delete acts on the
                // right record.
                return DeleteRequest.For("cards", storyboard._id, items).ToJson();
            });

    /// The card's name for a person: its shot name and, when it has one, its title.
    public static string CardLabel(Keyframe card) =>
        string.IsNullOrWhiteSpace(card.Title)
            ? $"Shot {card.ShotName()}"
            : $"Shot {card.ShotName()}: {card.Title.Trim()}";

    /// Refuses to save when a stated source-image id names no image in the media list.
    private async Task RequireSourceImage(CardChanges? changes, CancellationToken token)
    {
        // A null id skips the check; otherwise it fails when ByID finds nothing or finds an item
        // whose Kind is not Image.
        if (changes?.MadeFromMediaItemID is { } sourceImageID
            && sourceImageID != Guid.Empty
            && await toolbox.Media.ByID(sourceImageID, token) is not
            { Kind: TELTATRO.FilesContext.Core.Files.FileKind.Image })
        {
            throw new McpException(
                $"There is no image {sourceImageID} in the media list. Nothing was saved.");
        }
    }

    /// <summary>
    /// Sorts by Sequence; a card's position in the tools' output is its index in this list plus
    /// one.
    /// </summary>
    static List<Keyframe> Ordered(Storyboard storyboard) =>
        storyboard.Keyframes.OrderBy(card => card.Sequence).ToList();

    static List<object> Order(Storyboard storyboard) =>
        Ordered(storyboard)
            .Select((card, index) => (object)new
            {
                // Counts from 1, as move_card's position does, so a position read here can be
                // passed back to move_card unchanged.
                position = index + 1,
                cardID = card._id,
                shot = card.ShotName(),
                title = card.Title,
            })
            .ToList();

    async Task<string> CardAndOrder(Guid cardID, Guid? projectID, CancellationToken token)
    {
        // Uses First, so a card missing from the reloaded storyboard throws
        // InvalidOperationException instead of returning null.
        var storyboard = await toolbox.Load(projectID, token);
        return ToolJson.Of(new
        {
            card = storyboard.Keyframes.First(candidate => candidate._id == cardID),
            cards = Order(storyboard),
        });
    }
}
