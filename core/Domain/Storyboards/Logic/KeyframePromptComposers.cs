using System.Globalization;
using TELTATRO.VideoProducerContext.Core.Domain.Storyboards.Model;
using static TELTATRO.VideoProducerContext.Core.Domain.Storyboards.Logic.PromptText;

namespace TELTATRO.VideoProducerContext.Core.Domain.Storyboards.Logic;

/// <summary>A card's start image prompt, composed from the card and the records it names.</summary>
public static class KeyframeImagePromptComposer
{
    /// <summary>The base prompt's style, the card's prompt, who is on screen (or no one), its props, its location
    /// with lighting, mood and tint, the camera, the colour rule and what to avoid.</summary>
    public static string Compose(Storyboard storyboard, Keyframe card)
    {
        var basePrompt = storyboard.BasePrompt;
        var (location, view) = Place(storyboard, card);
        IEnumerable<string?> people = card.NoOneOnScreen
            ? ["No one on screen."]
            : card.Characters.Select(onCard => Find(storyboard, onCard) is var (sheet, variant)
                ? Line("Character", Join("; ",
                    sheet.Name,
                    sheet.Look,
                    variant is null ? null : Join(": ", Named("outfit", variant.Outfit), variant.Prompt),
                    Accent(sheet.Accent)))
                : null);
        return Lines([
            Line("Style", basePrompt.Style),
            Line("Shot", card.Prompt),
            .. people,
            .. card.Props.Select(onCard => Find(storyboard, onCard) is var (prop, state)
                ? Line("Prop", Join("; ",
                    prop.Name,
                    prop.Look,
                    Blank(prop.Size) ? null : $"size: {prop.Size!.Trim()}",
                    state is null ? null : Join(": ", Named("state", state.Name), state.Prompt)))
                : null),
            location is null ? null : Line("Location", Join("; ",
                location.Name,
                location.BackdropPrompt,
                view is null ? null : Join(": ", Named("view", view.Name), view.Prompt))),
            Line("Lighting", First(card.Lighting, view?.Lighting, location?.Lighting, basePrompt.Lighting)),
            Line("Mood", First(card.Mood, view?.Mood, location?.Mood, basePrompt.Mood)),
            Tint(location?.Tint),
            Camera(First(card.ShotType, basePrompt.CameraControl.ShotType), First(card.Angle, basePrompt.CameraControl.Angle),
                null, basePrompt.CameraControl.Lens),
            Colour(basePrompt.ColourRule),
            Line("Avoid", basePrompt.Negative),
        ]);
    }
}

/// <summary>A card's video prompt.</summary>
public static class KeyframePromptComposer
{
    /// <summary>The card's prompt, motion, camera movement (else the base prompt's), length in seconds and sound:
    /// with audio, sound effects and room tone; without, a silent clip. A clip never carries music.</summary>
    public static KeyframeVideoPrompt ComposeVideo(Storyboard storyboard, Keyframe card) => new(Lines(
        card.Prompt,
        Line("Motion", card.Motion),
        Line("Camera movement", First(card.CameraMovement, storyboard.BasePrompt.CameraControl.Movement)),
        $"Length: {card.DurationSeconds.ToString("0.##", CultureInfo.InvariantCulture)} seconds.",
        card.WithAudio
            ? "Sound: sound effects and room tone tied to the action only; no music."
            : "Sound: none, a silent clip; no music."));
}

/// <summary>A composed video prompt.</summary>
public sealed record KeyframeVideoPrompt(string Text);
