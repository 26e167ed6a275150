using TELTATRO.VideoProducerContext.Core.Domain.Storyboards.Model;

namespace TELTATRO.VideoProducerContext.AgentTools.Hosting;

/// <summary>Starts a new storyboard.</summary>
public interface IStoryboardStart
{
    Task<Storyboard> Create(string title, CancellationToken token = default);
}

/// <summary>Finds which storyboard a project shows.</summary>
public interface IProjectStoryboardLookup
{
    /// <summary>The project's link, or null when there is no such project.</summary>
    Task<ProjectStoryboardLink?> Find(Guid projectID, CancellationToken token = default);
}

/// <summary>Copies a media file on disk, for a copy into another project's folder.</summary>
public interface IMediaFileCopier
{
    Task<bool> Exists(string relativePath, CancellationToken token = default);

    Task Copy(string relativePath, string newRelativePath, CancellationToken token = default);
}

/// <summary>A project and the storyboard it shows.</summary>
public sealed record ProjectStoryboard(ProjectStoryboardLink Project, Storyboard Record);
