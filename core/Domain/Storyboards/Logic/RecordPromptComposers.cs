using TELTATRO.VideoProducerContext.Core.Domain.Storyboards.Model;
using static TELTATRO.VideoProducerContext.Core.Domain.Storyboards.Logic.PromptText;

namespace TELTATRO.VideoProducerContext.Core.Domain.Storyboards.Logic;

/// <summary>The prompts that draw a character sheet and its outfits.</summary>
public static class CharacterSheetPromptComposer
{
    /// <summary>The sheet's panel prompt as written; when blank, one built from the base prompt's style, the look and the accent.</summary>
    public static string ComposeMain(Storyboard storyboard, CharacterSheet sheet) =>
        First(sheet.PanelPrompt) ?? Sheet(storyboard, sheet, null);

    /// <summary>The sheet's look changed by the outfit's name and prompt.</summary>
    public static string ComposeOutfit(Storyboard storyboard, CharacterSheet sheet, CharacterVariant variant) =>
        Sheet(storyboard, sheet, variant);

    private static string Sheet(Storyboard storyboard, CharacterSheet sheet, CharacterVariant? variant) => Lines(
        Line("Style", storyboard.BasePrompt.Style),
        $"Character sheet: {Join(", ", sheet.Name, variant is null ? null : Named("outfit", variant.Outfit)) ?? "a character"}, "
            + "front, side and back views on a plain background.",
        Line("Look", sheet.Look),
        Line("Change", variant?.Prompt),
        Line("Accent", Accent(sheet.Accent)));
}

/// <summary>The prompts that draw a prop's reference image and its states.</summary>
public static class PropPromptComposer
{
    /// <summary>The prop prompt as written; when blank, one built from the look, size, colour rule and never.</summary>
    public static string ComposeMain(Storyboard storyboard, Prop prop) =>
        First(prop.PropPrompt) ?? Object(storyboard, prop, null);

    /// <summary>The prop's look changed by the state's prompt.</summary>
    public static string ComposeState(Storyboard storyboard, Prop prop, PropState state) => Object(storyboard, prop, state);

    private static string Object(Storyboard storyboard, Prop prop, PropState? state) => Lines(
        $"Prop: {Join(", ", prop.Name, state is null ? null : Named("state", state.Name)) ?? "an object"}, alone on a plain background.",
        Line("Look", prop.Look),
        Line("Size", prop.Size),
        Line("Change", state?.Prompt),
        Colour(prop.ColourRule switch
        {
            PropColourRule.AlwaysColour => ColourRuleMode.On,
            PropColourRule.BlackAndWhite => ColourRuleMode.Off,
            _ => storyboard.BasePrompt.ColourRule,
        }),
        Line("Never", prop.Never));
}

/// <summary>The prompts that draw a location's empty backdrop and its views.</summary>
public static class LocationPrompt
{
    /// <summary>The empty place, no people: the backdrop prompt with the location's lighting, mood and tint.</summary>
    public static string ForBackdrop(Storyboard storyboard, Location location) => Place(location, null);

    /// <summary>The backdrop changed by the view's prompt; the view's lighting and mood win over the location's.</summary>
    public static string ForView(Storyboard storyboard, Location location, LocationView view) => Place(location, view);

    private static string Place(Location location, LocationView? view) => Lines(
        $"Location: {Join(", ", location.Name, view is null ? null : Named("view", view.Name)) ?? "a place"}, empty, no people.",
        location.BackdropPrompt,
        Line("Change", view?.Prompt),
        Line("Lighting", First(view?.Lighting, location.Lighting)),
        Line("Mood", First(view?.Mood, location.Mood)),
        Tint(location.Tint));
}
