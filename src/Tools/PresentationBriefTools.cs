/*
 * Exposes two agent tools over one presentation's brief, which holds its prospect, purpose,
 * audience, due date, target seconds, hook and status. Both tools load the presentation named by
 * the injected target and fail with an McpException when it is not found. Reading runs inside the
 * toolbox's Read wrapper and changing runs inside Write. Both tools shape their reply with the
 * same Brief projection, so they return the same JSON keys.
 */
using System.ComponentModel;
using TELTATRO.VideoProducerContext.AgentTools.Hosting;
using TELTATRO.VideoProducerContext.AgentTools.Inputs;
using TELTATRO.VideoProducerContext.AgentTools.Support;
using TELTATRO.VideoProducerContext.Core.Domain.Presentations.Commands;
using TELTATRO.VideoProducerContext.Core.Domain.Presentations.Model;
using TELTATRO.VideoProducerContext.Core.Domain.Presentations.Queries;
using ModelContextProtocol;
using ModelContextProtocol.Server;

namespace TELTATRO.VideoProducerContext.AgentTools.Tools;

/// <summary>
/// Tools for reading and changing the presentation's brief.
/// </summary>
[McpServerToolType]
public sealed class PresentationBriefTools
{
    /// <summary>
    /// Fixes which presentation both tools act on; unlike the storyboard tools, neither tool takes
    /// a project id.
    /// </summary>
    private readonly PresentationToolTarget _target;
    private readonly IPresentationQueries _queries;
    private readonly IPresentationCommands _commands;
    private readonly StoryboardToolbox _toolbox;

    /// <summary>
    /// Creates the brief tools.
    /// </summary>
    public PresentationBriefTools(
        PresentationToolTarget target,
        IPresentationQueries queries,
        IPresentationCommands commands,
        StoryboardToolbox toolbox)
    {
        _target = target;
        _queries = queries;
        _commands = commands;
        _toolbox = toolbox;
    }

    /// <summary>
    /// Reads the presentation's brief.
    /// </summary>
    [McpServerTool(Name = "get_presentation_brief", ReadOnly = true), Description("Reads the presentation's brief: prospect, purpose, audience, due date, target length, hook and status.")]
    public Task<string> GetPresentationBrief(CancellationToken token = default)
    {
        return _toolbox.Read("read the brief", async () => ToolJson.Of(Brief(await Load(token))));
    }

    /// <summary>
    /// Changes the presentation's brief.
    /// </summary>
    [McpServerTool(Name = "update_presentation_brief"), Description("Changes the presentation's brief. Send only the keys to change. Saves at once and returns the brief as stored.")]
    public Task<string> UpdatePresentationBrief(
        PresentationBriefChanges changes,
        CancellationToken token = default)
    {
        return _toolbox.Write("save the brief", async () =>
        {
            var presentation = await Load(token);
            // ApplyTo is given the loaded record, and that same object is then passed to Save.
            changes.ApplyTo(presentation);
            // The reply is built from the record Save returns rather than the local copy, so it
            // shows the brief as stored.
            var saved = await _commands.Save(presentation, token);
            return ToolJson.Of(Brief(saved));
        });
    }

    private async Task<Presentation> Load(CancellationToken token)
    {
        // A null result from ByID becomes an McpException, so Load never returns null.
        return await _queries.ByID(_target.PresentationID, token)
            ?? throw new McpException("The presentation was not found.");
    }

    /// <summary>
    /// The due date is written as year-month-day with dashes, and a missing due date stays null in
    /// the JSON.
    /// </summary>
    private static object Brief(Presentation presentation) => new
    {
        id = presentation._id,
        prospect = presentation.Prospect,
        purpose = presentation.Purpose,
        audience = presentation.Audience,
        dueDate = presentation.DueDate?.ToString("yyyy-MM-dd"),
        targetSeconds = presentation.TargetSeconds,
        hook = presentation.Hook,
        status = presentation.Status
    };
}
