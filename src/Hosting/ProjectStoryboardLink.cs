namespace TELTATRO.VideoProducerContext.AgentTools.Hosting;

/// <summary>
/// Which storyboard a project is showing.
/// </summary>
/// <param name="ProjectID">The project this link belongs to.</param>
/// <param name="Title">The project's title.</param>
/// <param name="StoryboardID">The storyboard being shown; null when it is none.</param>
public sealed record ProjectStoryboardLink(
    Guid ProjectID, string Title, Guid? StoryboardID);
