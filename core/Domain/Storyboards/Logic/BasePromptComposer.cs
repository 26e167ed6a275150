using TELTATRO.VideoProducerContext.Core.Domain.Storyboards.Model;
using static TELTATRO.VideoProducerContext.Core.Domain.Storyboards.Logic.PromptText;

namespace TELTATRO.VideoProducerContext.Core.Domain.Storyboards.Logic;

/// <summary>The base prompt as one text: the style every image prompt starts from.</summary>
public static class BasePromptComposer
{
    /// <summary>Style, subject, action, setting, lighting, mood, the colour rule, the camera and what to avoid;
    /// blank fields are left out.</summary>
    public static string Compose(BasePrompt basePrompt)
    {
        var camera = basePrompt.CameraControl;
        return Lines(
            Line("Style", basePrompt.Style),
            Line("Subject", basePrompt.Subject),
            Line("Action", basePrompt.Action),
            Line("Setting", basePrompt.Setting),
            Line("Lighting", basePrompt.Lighting),
            Line("Mood", basePrompt.Mood),
            Colour(basePrompt.ColourRule),
            Camera(camera.ShotType, camera.Angle, camera.Movement, camera.Lens),
            Line("Avoid", basePrompt.Negative));
    }
}
