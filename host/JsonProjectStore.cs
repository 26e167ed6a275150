using System.Text.Json;
using TELTATRO.VideoProducerContext.AgentTools.Hosting;
using TELTATRO.VideoProducerContext.Core.Http;

namespace TELTATRO.VideoProducerContext.Host;

/// <summary>The projects' records, one JSON file each under the data folder's projects folder: each project's
/// title and the storyboard it shows.</summary>
public sealed class JsonProjectStore(string dataFolder) : IProjectStoryboardLookup
{
    private static readonly JsonSerializerOptions Json =
        VideoProducerHttpJson.Apply(new JsonSerializerOptions { WriteIndented = true });

    private readonly string _folder = Path.Combine(dataFolder, "projects");
    private readonly object _gate = new();

    public Task<ProjectStoryboardLink?> Find(Guid projectID, CancellationToken token = default) =>
        Task.FromResult(Read(projectID));

    /// <summary>The project's record, created with this title when it is missing.</summary>
    public ProjectStoryboardLink Ensure(Guid projectID, string title)
    {
        lock (_gate)
            return Read(projectID) ?? Write(new ProjectStoryboardLink(projectID, title, null));
    }

    /// <summary>Keeps the storyboard the project now shows.</summary>
    public void Keep(Guid projectID, Guid storyboardID)
    {
        lock (_gate)
        {
            var link = Read(projectID) ?? throw new InvalidOperationException($"There is no project {projectID}.");
            Write(link with { StoryboardID = storyboardID });
        }
    }

    private ProjectStoryboardLink? Read(Guid projectID)
    {
        var path = PathOf(projectID);
        return File.Exists(path) ? JsonSerializer.Deserialize<ProjectStoryboardLink>(File.ReadAllText(path), Json) : null;
    }

    private ProjectStoryboardLink Write(ProjectStoryboardLink link)
    {
        Directory.CreateDirectory(_folder);
        var path = PathOf(link.ProjectID);
        File.WriteAllText(path + ".tmp", JsonSerializer.Serialize(link, Json));
        File.Move(path + ".tmp", path, overwrite: true);
        return link;
    }

    private string PathOf(Guid projectID) => Path.Combine(_folder, projectID.ToString("D") + ".json");
}
