using System.ComponentModel;
using ModelContextProtocol;
using TELTATRO.VideoProducerContext.AgentTools.Support;
using TELTATRO.VideoProducerContext.Core.Domain.Storyboards.Model;
using StoryLines = TELTATRO.VideoProducerContext.Core.Domain.Storyboards.Model.StoryLine;

namespace TELTATRO.VideoProducerContext.AgentTools.Inputs;

public sealed partial class SceneChanges
{
    /// <summary>
    /// Carries the musicCue keys onto the scene's cue. Every refusal comes before the cue is written, so a
    /// refused call leaves it as it was.
    /// </summary>
    private void ApplyMusicCue(Scene scene, IEnumerable<Scene> otherScenes)
    {
        bool cueKeySent = MusicCueName != null || MusicCueMood != null || MusicCueTempoBPM != null
            || MusicCueJoin != null || MusicCueContinuesPrevious != null;
        // Only true clears. False or null leaves the cue to the other keys.
        if (ClearMusicCue == true)
        {
            if (cueKeySent)
                throw new McpException("Send clearMusicCue alone, or the music cue keys to set, not both. Nothing was saved.");
            scene.MusicCue = new MusicCue();
            return;
        }
        // The join is parsed before anything is written, so an unknown name leaves the cue untouched.
        MusicCueJoin? join = MusicCueJoin == null ? null : Names.Parse<MusicCueJoin>(MusicCueJoin, "musicCueJoin");
        // Continuing needs a cue before it to continue. False needs nothing: the scene has its own cue.
        if (MusicCueContinuesPrevious == true)
            RequireCueBefore(scene, otherScenes);

        MusicCue cue = scene.MusicCue;
        cue.Name = MusicCueName ?? cue.Name;
        cue.Mood = MusicCueMood ?? cue.Mood;
        // 0 clears the tempo: 120 is stored, 0 stores none.
        if (MusicCueTempoBPM is int tempo)
            cue.TempoBPM = tempo == 0 ? null : tempo;
        if (join is { } chosen)
            cue.Join = chosen;
        if (MusicCueContinuesPrevious is bool continues)
            cue.ContinuesPrevious = continues;
    }
}
