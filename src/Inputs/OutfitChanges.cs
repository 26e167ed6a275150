using System.ComponentModel;
using TELTATRO.VideoProducerContext.Core.Domain.Storyboards.Model;

namespace TELTATRO.VideoProducerContext.AgentTools.Inputs;

/// <summary>
/// One outfit of a character. With an id it changes that outfit; with
/// none it adds a new one. The outfit's image is set with link_media.
/// </summary>
[Description("One outfit of a character. With an id it changes that outfit; with none it adds a new one. " +
    "The outfit's image is set with link_media.")]
public sealed class OutfitChanges
{
    /// <summary>
    /// Not read by ApplyTo, which changes whichever variant it is given.
    /// </summary>
    public Guid? ID { get; set; }
    [Description("The outfit's name.")]
    public string? Outfit { get; set; }
    [Description("What changes from the main look.")]
    public string? Prompt { get; set; }

    /// <summary>
    /// Null keeps the current outfit or prompt, and an empty string clears it.
    /// </summary>
    public void ApplyTo(CharacterVariant variant)
    {
        variant.Outfit = Outfit ?? variant.Outfit;
        variant.Prompt = Prompt ?? variant.Prompt;
    }
}
