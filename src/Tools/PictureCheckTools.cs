using System.ComponentModel;
using TELTATRO.VideoProducerContext.AgentTools.Hosting;
using TELTATRO.VideoProducerContext.AgentTools.Support;
using TELTATRO.VideoProducerContext.Core.Domain.Storyboards.Logic;
using ModelContextProtocol;
using ModelContextProtocol.Server;

namespace TELTATRO.VideoProducerContext.AgentTools.Tools;

/// <summary>
/// Tools for looking at pictures when their text has changed.
/// </summary>
[McpServerToolType]
public sealed class PictureCheckTools
{
    private readonly StoryboardToolbox _toolbox;
    private readonly IPictureChangeSource _source;
    private readonly TimeProvider _clock;

    /// <summary>
    /// Creates the picture check tools.
    /// </summary>
    public PictureCheckTools(StoryboardToolbox toolbox, IPictureChangeSource source, TimeProvider clock)
    {
        _toolbox = toolbox;
        _source = source;
        _clock = clock;
    }

    /// <summary>
    /// Confirms one record's linked picture against its current text.
    /// </summary>
    /// <param name="id">The _id of the record.</param>
    /// <param name="projectID">The _id of the project to act on. Leave out
    /// to act on this chat's own record; an agent with no record of its
    /// own must give it.</param>
    [McpServerTool(Name = "confirm_picture"), Description("Clears pictureMayBeOutOfDate on one record (a card, character sheet, outfit, prop, prop state, location or location view): the record's text changed after its picture was linked, and someone has looked and the picture still fits. Only confirm after checking the picture against the text, or when the person says it fits; when it does not fit, make a new picture and link it with link_media, which clears the flag too. Saves at once.")]
    public Task<string> ConfirmPicture(
        [Description("The record's _id.")] Guid id,
        [Description("The _id of the project to act on. Leave out to act on this chat's own record; an agent with no record of its own must give it.")] Guid? projectID = null,
        CancellationToken token = default)
    {
        return _toolbox.Write("confirm the picture", projectID, async () =>
        {
            var storyboard = await _toolbox.Load(projectID, token);

            // Confirm returns false when no record with this id has a picture linked. The call
            // then fails before anything is saved.
            if (!PictureStamps.Confirm(storyboard, id, _source, _clock.GetUtcNow()))
            {
                throw new McpException($"There is no record {id} with a picture linked.");
            }

            // A card is saved on its own through SaveKeyframe as a copy. Every other kind of
            // record lives on the storyboard, so the whole storyboard is saved instead.
            var card = storyboard.Keyframes.FirstOrDefault(card => card._id == id);

            if (card is not null)
            {
                await _toolbox.StoryboardCommands.SaveKeyframe(card.Copy(), token);
            }
            else
            {
                await _toolbox.StoryboardCommands.Save(storyboard, token);
            }

            // The flag is always false here, because Confirm succeeded before this line is
            // reached.
            return ToolJson.Of(new { id, pictureMayBeOutOfDate = false });
        });
    }
}
