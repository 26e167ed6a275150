using System.ComponentModel;
using TELTATRO.VideoProducerContext.Core.Domain.Storyboards.Commands;
using TELTATRO.VideoProducerContext.Core.Domain.Storyboards.Logic;
using TELTATRO.VideoProducerContext.Core.Domain.Storyboards.Model;
using TELTATRO.VideoProducerContext.AgentTools.Hosting;
using TELTATRO.VideoProducerContext.AgentTools.Inputs;
using TELTATRO.VideoProducerContext.AgentTools.Support;
using ModelContextProtocol;
using ModelContextProtocol.Server;

namespace TELTATRO.VideoProducerContext.AgentTools.Tools;

/// <summary>The storyboard's tools: creating it, its title, its base prompt, its animatic marks and asking to delete it.</summary>
[McpServerToolType]
public sealed class StoryboardTools
{
    /// <param name="toolbox">What the storyboard's tools share.</param>
    public StoryboardTools(StoryboardToolbox toolbox)
    {
        _toolbox = toolbox;
    }

    /// <summary>Creates the storyboard for the current record, when it has none.</summary>
    /// <param name="title">The storyboard's title.</param>
    /// <param name="projectID">The _id of the project to act on. Leave out to act on this chat's own record; an agent with no record of its own must give it.</param>
    [McpServerTool(Name = "create_storyboard")]
    [Description("Creates the storyboard for the current record, when it has none. Saves at once and returns it. With projectID it only checks: another project's storyboard is started in that project.")]
    public Task<string> CreateStoryboard(
        [Description("The storyboard's title.")] string title,
        [Description("The _id of the project to act on. Leave out to act on this chat's own record; an agent with no record of its own must give it.")] Guid? projectID = null,
        CancellationToken token = default)
        => _toolbox.Write("create the storyboard", projectID, async () =>
        {
            // With projectID this branch always throws and never creates anything. It only tells
            // the agent whether that project already has a storyboard.
            if (projectID is { } by)
            {
                // Another project's storyboard is started only in that project.
                ProjectStoryboardLink link = await _toolbox.FindProject(by, token);
                if (link.StoryboardID is not null)
                {
                    throw new McpException($"The project \"{link.Title}\" already has a storyboard. Use get_project_storyboard to read it.");
                }

                // This also holds when the project has no storyboard, because a storyboard for
                // another project is started only from within that project.
                throw new McpException($"The project \"{link.Title}\" has no storyboard yet, and one is started only in that project. Nothing was saved.");
            }

            // With no projectID and no record of its own, there is nothing to attach a new
            // storyboard to.
            if (!_toolbox.Target.HasRecord)
            {
                throw new McpException("Name the project with projectID.");
            }

            // An ID that points at no stored storyboard counts as none. A new storyboard is then
            // created, and the stale ID is replaced below.
            if (_toolbox.Target.StoryboardID is { } existing
                && await _toolbox.Storyboards.ByID(existing, token) is not null)
            {
                throw new McpException("This record already has a storyboard. Use get_storyboard to read it.");
            }

            Storyboard created = await _toolbox.Start.Create(title.Trim(), token);
            // This is set only after Create returns, so a failed create leaves the record's
            // storyboard ID as it was.
            _toolbox.Target.StoryboardID = created._id;
            return ToolJson.Of(created);
        });

    /// <summary>Changes the storyboard's title.</summary>
    /// <param name="title">The new title.</param>
    /// <param name="projectID">The _id of the project to act on. Leave out to act on this chat's own record; an agent with no record of its own must give it.</param>
    [McpServerTool(Name = "update_storyboard")]
    [Description("Changes the storyboard's title. Saves at once and returns the storyboard as stored.")]
    public Task<string> UpdateStoryboard(
        [Description("The new title.")] string? title = null,
        [Description("The _id of the project to act on. Leave out to act on this chat's own record; an agent with no record of its own must give it.")] Guid? projectID = null,
        CancellationToken token = default) => _toolbox.Write("update the storyboard", projectID, async () =>
    {
        // Goes through SaveStoryboard, which retries once when another save
        // changed the storyboard since it was loaded (StoryboardChangedException).
        Storyboard saved = await SaveStoryboard(projectID, storyboard => storyboard.Title = title?.Trim() ?? storyboard.Title, token);
        // A null title keeps the stored one. The storyboard returned is the one Save handed back,
        // not the copy that was changed.
        return ToolJson.Of(saved);
    });

    /// <summary>Changes the base prompt: the style every image prompt is built from, its camera defaults, colour rule and default video tool. Only the keys sent are changed.</summary>
    /// <param name="changes">What to change, and how: the keys present are applied, a null leaves one as it is; send at least one.</param>
    /// <param name="projectID">The _id of the project to act on. Leave out to act on this chat's own record; an agent with no record of its own must give it.</param>
    [McpServerTool(Name = "set_base_prompt")]
    [Description("Changes the base prompt: the style every image prompt starts from, its camera defaults, colour rule and default video tool. Send only the keys to change. Saves at once and returns the base prompt as stored. The style reference image is set with link_media.")]
    public Task<string> SetBasePrompt(
        BasePromptChanges changes,
        [Description("The _id of the project to act on. Leave out to act on this chat's own record; an agent with no record of its own must give it.")] Guid? projectID = null,
        CancellationToken token = default) => _toolbox.Write("save the base prompt", projectID, async () =>
    {
        // On a retry, ApplyTo runs again on the freshly loaded base prompt, so the keys sent
        // overwrite whatever the other save put there. Only the base prompt goes back to the
        // agent.
        Storyboard saved = await SaveStoryboard(projectID, storyboard => changes.ApplyTo(storyboard.BasePrompt), token);
        return ToolJson.Of(saved.BasePrompt);
    });

    /// <summary>Records the newest built animatic: <paramref name="version" /> is the n of the "Animatic v&lt;n&gt;" timeline just built.</summary>
    /// <param name="version">The n of the built animatic's timeline: the <c>Animatic v&lt;n&gt;</c> name the project holds it under, 1 or more.</param>
    /// <param name="projectID">The _id of the project to act on. Leave out to act on this chat's own record; an agent with no record of its own must give it.</param>
    [McpServerTool(Name = "set_animatic_built")]
    [Description("Records the newest built animatic: version is the n of the \"Animatic v<n>\" timeline just built. Call it after building the timeline; only a built version can be approved. A newer build does not put an approval out of date. Saves at once and returns the mark as get_storyboard shows it (animaticApproval).")]
    public Task<string> SetAnimaticBuilt(
        [Description("The built animatic's version: the n of its \"Animatic v<n>\" timeline, 1 or more.")] int version,
        [Description("The _id of the project to act on. Leave out to act on this chat's own record; an agent with no record of its own must give it.")] Guid? projectID = null,
        CancellationToken token = default) => _toolbox.Write(
        "record the built animatic",
        projectID,
        () => SaveAnimatic(projectID, storyboard => AnimaticApprovalRules.RecordBuilt(storyboard, version), token));

    /// <summary>Marks the animatic approved: <paramref name="version" /> is the n of the "Animatic v&lt;n&gt;" timeline the person approved.</summary>
    /// <param name="version">The n of the approved animatic's timeline: the <c>Animatic v&lt;n&gt;</c> name the project holds it under, 1 or more.</param>
    /// <param name="projectID">The _id of the project to act on. Leave out to act on this chat's own record; an agent with no record of its own must give it.</param>
    [McpServerTool(Name = "set_animatic_approved")]
    [Description("Marks the animatic approved: version is the n of the \"Animatic v<n>\" timeline the person approved, at most the newest built (set_animatic_built). Stamps each shot's seconds and captions as they are now, so a shot added, removed or re-timed, or a caption changed, later shows the mark out of date with the change named. Set it only after the person has said yes to that animatic. Saves at once and returns the mark as get_storyboard shows it (animaticApproval).")]
    public Task<string> SetAnimaticApproved(
        [Description("The approved animatic's version: the n of its \"Animatic v<n>\" timeline, 1 or more.")] int version,
        [Description("The _id of the project to act on. Leave out to act on this chat's own record; an agent with no record of its own must give it.")] Guid? projectID = null,
        CancellationToken token = default) => _toolbox.Write(
        "mark the animatic approved",
        projectID,
        () => SaveAnimatic(projectID, storyboard => AnimaticApprovalRules.Approve(storyboard, version), token));

    /// <summary>Takes the approval off, when the person withdraws it: no record and no file are removed.</summary>
    /// <param name="projectID">The _id of the project to act on. Leave out to act on this chat's own record; an agent with no record of its own must give it.</param>
    [McpServerTool(Name = "clear_animatic_approval")]
    [Description("Takes the \"Animatic approved\" mark off the storyboard, when the person withdraws the approval. Removes no record and no file. Saves at once and returns the mark as get_storyboard shows it (animaticApproval).")]
    public Task<string> ClearAnimaticApproval(
        [Description("The _id of the project to act on. Leave out to act on this chat's own record; an agent with no record of its own must give it.")] Guid? projectID = null,
        CancellationToken token = default) => _toolbox.Write(
        "clear the animatic approval",
        projectID,
        () => SaveAnimatic(projectID, AnimaticApprovalRules.Clear, token));

    /// <summary>Saves the storyboard with its animatic mark changed, and returns the new mark. A refused change (<see cref="AnimaticRefusedException"/>) is reported with its message and nothing saved.</summary>
    /// <param name="projectID">The project to act on, per <see cref="SaveStoryboard"/>.</param>
    /// <param name="change">Changes the animatic mark on the loaded storyboard.</param>
    /// <param name="token">Cancels the call.</param>
    private async Task<string> SaveAnimatic(Guid? projectID, Action<Storyboard> change, CancellationToken token)
    {
        try
        {
            // The whole storyboard is saved, but only its animatic mark is returned, in the shape
            // get_storyboard shows.
            return StoryboardReadout.Animatic(await SaveStoryboard(projectID, change, token)).ToJsonString();
        }
        catch (AnimaticRefusedException refused)
        {
            // The refusal is thrown by the change before Save is called, which is why the message
            // can say nothing was saved.
            throw new McpException($"{refused.Message} Nothing was saved.");
        }
    }

    /// <summary>Changes a storyboard and saves it, re-loading and retrying once when another save changed it since it was loaded (<see cref="StoryboardChangedException"/>).</summary>
    /// <param name="projectID">The project to act on, per <see cref="StoryboardToolbox.Load"/>.</param>
    /// <param name="change">Changes the loaded storyboard; run at most twice.</param>
    /// <param name="token">Cancels the save.</param>
    private async Task<Storyboard> SaveStoryboard(Guid? projectID, Action<Storyboard> change, CancellationToken token)
    {
        // Each pass loads the storyboard again and reapplies the change, so the change runs at
        // most twice. Only the first StoryboardChangedException is caught. One on the second pass
        // reaches the caller, so there is never a third pass.
        for (int attempt = 1; ; attempt++)
        {
            // This reloads on every pass, so a retry works on the version the other save left
            // behind rather than on the copy Save refused.
            Storyboard storyboard = await _toolbox.Load(projectID, token);
            // The change runs outside the try, so an exception it throws, such as
            // AnimaticRefusedException, is not retried and leaves before Save is reached.
            change(storyboard);
            try
            {
                return await _toolbox.StoryboardCommands.Save(storyboard, token);
            }
            catch (StoryboardChangedException) when (attempt == 1)
            {
                // Changed since that load: re-load and retry once,
                // then let the error reach the person.
            }
        }
    }

    /// <summary>Asks the person to confirm deleting the whole storyboard with its cards. Deletes nothing: the app asks and carries it out on confirmation only.</summary>
    /// <param name="projectID">The _id of the project to act on. Leave out to act on this chat's own record; an agent with no record of its own must give it.</param>
    [McpServerTool(Name = "request_delete_storyboard")]
    [Description("Asks the person to confirm deleting the whole storyboard with its cards. Deletes nothing: the app asks, and deletes only when they confirm. Linked media files stay on disk. Afterwards tell them a confirmation is waiting.")]
    public Task<string> RequestDeleteStoryboard(
        [Description("The _id of the project to act on. Leave out to act on this chat's own record; an agent with no record of its own must give it.")] Guid? projectID = null,
        CancellationToken token = default) => _toolbox.Read("ask to delete the storyboard", async () =>
    {
        // This goes through Read, not Write, because the tool saves nothing. The deletion happens
        // only when the person confirms.
        Storyboard storyboard = await _toolbox.Load(projectID, token);
        // A storyboard titled "Launch" with 12 keyframes gives its FriendlyID followed by "Launch
        // (12 cards)". The cards are counted here but not listed one by one.
        string label = $"{storyboard.FriendlyID} {storyboard.Title} ({storyboard.Keyframes.Count} cards)";
        // The request holds a single item, the storyboard itself, under the same _id that names
        // the request.
        return DeleteRequest.For("storyboard", storyboard._id, [new DeleteRequestItem { ID = storyboard._id, Label = label }]).ToJson();
    });

    private readonly StoryboardToolbox _toolbox;
}
