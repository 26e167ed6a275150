using TELTATRO.VideoProducerContext.Core.Domain.Storyboards.Model;

namespace TELTATRO.VideoProducerContext.Core.Domain.Storyboards.Logic;

/// <summary>The pieces the prompt composers share: labelled lines that vanish when blank, and the phrases
/// for a colour rule, a camera, a tint, an accent and the records a card names.</summary>
internal static class PromptText
{
    /// <summary>The lines one under another, trimmed, with blank lines (and blank lines inside a text) left out.</summary>
    public static string Lines(params IEnumerable<string?> lines) =>
        string.Join("\n", lines.SelectMany(line => (line ?? "").Split('\n'))
            .Select(line => line.Trim())
            .Where(line => line.Length > 0));

    /// <summary>"Label: text", or null when the text is blank.</summary>
    public static string? Line(string label, string? text) => Blank(text) ? null : $"{label}: {text!.Trim()}";

    /// <summary>The parts that are not blank, trimmed and joined; null when every part is blank.</summary>
    public static string? Join(string separator, params IEnumerable<string?> parts)
    {
        List<string> kept = [.. parts.Where(part => !Blank(part)).Select(part => part!.Trim())];
        return kept.Count == 0 ? null : string.Join(separator, kept);
    }

    /// <summary>The first text that is not blank, else null.</summary>
    public static string? First(params string?[] texts) => texts.FirstOrDefault(text => !Blank(text))?.Trim();

    public static bool Blank(string? text) => string.IsNullOrWhiteSpace(text);

    /// <summary>"kind name", or just the kind when the name is blank.</summary>
    public static string Named(string kind, string? name) => Blank(name) ? kind : $"{kind} {name!.Trim()}";

    /// <summary>The colour line: On asks for colour, Off for black and white, Automatic says nothing.</summary>
    public static string? Colour(ColourRuleMode mode) => mode switch
    {
        ColourRuleMode.On => "Colour: full colour.",
        ColourRuleMode.Off => "Colour: black and white only, no colour.",
        _ => null,
    };

    /// <summary>The camera line from the parts given; null when all are blank.</summary>
    public static string? Camera(string? shotType, string? angle, string? movement, string? lens) =>
        Line("Camera", Join(", ",
            Blank(shotType) ? null : $"shot type {shotType!.Trim()}",
            Blank(angle) ? null : $"angle {angle!.Trim()}",
            Blank(movement) ? null : $"movement {movement!.Trim()}",
            Blank(lens) ? null : $"lens {lens!.Trim()}"));

    /// <summary>The tint line: the line and background colours of a tinted drawing style.</summary>
    public static string? Tint(LocationTint? tint) =>
        Line("Tint", Join(", ",
            Blank(tint?.LineColour) ? null : $"line colour {tint!.LineColour!.Trim()}",
            Blank(tint?.BackgroundColour) ? null : $"background colour {tint!.BackgroundColour!.Trim()}"));

    /// <summary>The accent phrase: the colour behind the figure, or the one piece of clothing in it; null without a colour.</summary>
    public static string? Accent(CharacterAccent? accent) =>
        Blank(accent?.Colour) ? null : accent!.Placement switch
        {
            AccentPlacement.Clothing => $"{First(accent.Clothing) ?? "one piece of clothing"} in the accent colour {accent.Colour!.Trim()}",
            _ => $"accent colour {accent.Colour!.Trim()} behind the figure",
        };

    /// <summary>A character on a card: its sheet and, when named and still there, its outfit; null when the sheet is gone.</summary>
    public static (CharacterSheet Sheet, CharacterVariant? Variant)? Find(Storyboard storyboard, KeyframeCharacter onCard) =>
        storyboard.CharacterSheets.FirstOrDefault(sheet => sheet._id == onCard.CharacterSheetID) is { } found
            ? (found, found.Variants.FirstOrDefault(variant => variant._id == onCard.CharacterVariantID))
            : null;

    /// <summary>A prop on a card: the prop and, when named and still there, its state; null when the prop is gone.</summary>
    public static (Prop Prop, PropState? State)? Find(Storyboard storyboard, KeyframeProp onCard) =>
        storyboard.Props.FirstOrDefault(prop => prop._id == onCard.PropID) is { } found
            ? (found, found.States.FirstOrDefault(state => state._id == onCard.PropStateID))
            : null;

    /// <summary>The card's location and, when named and still there, its view.</summary>
    public static (Location? Location, LocationView? View) Place(Storyboard storyboard, Keyframe card)
    {
        var location = storyboard.Locations.FirstOrDefault(candidate => candidate._id == card.LocationID);
        return (location, location?.Views.FirstOrDefault(view => view._id == card.LocationViewID));
    }
}
