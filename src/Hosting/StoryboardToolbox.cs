using System.Text.Json.Nodes;
using ModelContextProtocol;
using TELTATRO.Common.Logging;
using TELTATRO.VideoProducerContext.AgentTools.Support;
using TELTATRO.VideoProducerContext.Core.Domain.MediaItems.Commands;
using TELTATRO.VideoProducerContext.Core.Domain.MediaItems.Queries;
using TELTATRO.VideoProducerContext.Core.Domain.Storyboards.Commands;
using TELTATRO.VideoProducerContext.Core.Domain.Storyboards.Model;
using TELTATRO.VideoProducerContext.Core.Domain.Storyboards.Queries;
using TELTATRO.VideoProducerContext.Core.Media;

namespace TELTATRO.VideoProducerContext.AgentTools.Hosting;

/// <summary>
/// What the storyboard tools share: the record they act on, the stores, and the one way a tool's work is run.
/// </summary>
public sealed class StoryboardToolbox(
    StoryboardToolTarget target,
    IStoryboardQueries storyboards,
    IStoryboardCommands storyboardCommands,
    IStoryboardStart start,
    IMediaItemQueries media,
    IMediaItemCommands mediaCommands,
    IProjectStoryboardLookup projects,
    IErrorLogger logger,
    IMediaTakeCommands? takes = null,
    IMediaStyleStampCommands? stamps = null,
    IMediaReconciler? reconciler = null)
{
    public StoryboardToolTarget Target { get; } = target;
    public IStoryboardQueries Storyboards { get; } = storyboards;
    public IStoryboardCommands StoryboardCommands { get; } = storyboardCommands;
    public IStoryboardStart Start { get; } = start;
    public IMediaItemQueries Media { get; } = media;
    public IMediaItemCommands MediaCommands { get; } = mediaCommands;
    /// <summary>Null in a host that keeps no takes.</summary>
    public IMediaTakeCommands? Takes { get; } = takes;
    /// <summary>Null in a host that records no style stamps.</summary>
    public IMediaStyleStampCommands? Stamps { get; } = stamps;
    /// <summary>Null in a host that cannot list a folder on disk.</summary>
    public IMediaReconciler? Reconciler { get; } = reconciler;
    public IErrorLogger Logger { get; } = logger;

    /// <summary>The named project's storyboard, or with no project the record's own.</summary>
    public async Task<Storyboard> Load(Guid? projectID = null, CancellationToken ct = default)
    {
        if (projectID is Guid id)
            return (await LoadProject(id, ct)).Record;
        if (!Target.HasRecord)
            throw new McpException("Name the project with projectID: this chat has no record of its own.");
        var storyboardID = Target.StoryboardID
            ?? throw new McpException("This record has no storyboard yet. Start one with create_storyboard.");
        return await Storyboards.ByID(storyboardID, ct)
            ?? throw new McpException("This record's storyboard was not found. It may have been deleted; start one with create_storyboard.");
    }

    /// <summary>A project and its storyboard; clear messages when either is missing.</summary>
    public async Task<ProjectStoryboard> LoadProject(Guid projectID, CancellationToken ct = default)
    {
        var project = await FindProject(projectID, ct);
        var storyboardID = project.StoryboardID
            ?? throw new McpException($"The project \"{project.Title}\" has no storyboard yet.");
        var storyboard = await Storyboards.ByID(storyboardID, ct)
            ?? throw new McpException($"The storyboard of the project \"{project.Title}\" was not found. It may have been deleted.");
        return new ProjectStoryboard(project, storyboard);
    }

    public async Task<ProjectStoryboardLink> FindProject(Guid projectID, CancellationToken ct = default) =>
        await projects.Find(projectID, ct) ?? throw new McpException($"There is no project {projectID}.");

    /// <summary>Runs a tool's read.</summary>
    public Task<string> Read(string action, Func<Task<string>> work) =>
        ToolFailures.Run(Logger, $"Could not {action}", work);

    /// <summary>Runs a tool's write on the named project, or the record's own.</summary>
    public Task<string> Write(string action, Guid? projectID, Func<Task<string>> work) =>
        ToolFailures.Run(Logger, projectID is Guid id ? $"Could not {action} in project {id}" : $"Could not {action}", work);

    public Task<string> Write(string action, Func<Task<string>> work) => Write(action, null, work);

    /// <summary>Adds the project's id and title to a JSON object reply.</summary>
    public static string Named(ProjectStoryboardLink project, string json)
    {
        var node = JsonNode.Parse(json)!.AsObject();
        node["projectID"] = project.ProjectID.ToString("D");
        node["projectTitle"] = project.Title;
        return node.ToJsonString();
    }
}
