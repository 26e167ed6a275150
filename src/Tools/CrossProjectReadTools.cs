/*
 * Exposes four read-only MCP tools that take a project's ID, resolve it to its storyboard and
 * return a JSON string built from that storyboard. Each tool runs its body inside
 * ToolFailures.Run, passing the logger and a tool-specific failure message. Each body begins with
 * Load, so a missing project, a project with no storyboard ID, or a storyboard ID with no record
 * stops the call before any readout is built. The storyboard, script and music tools stamp the
 * project's ID and title onto their reply, while the media tool lists the files under the
 * storyboard's bin folder. The class keeps no state of its own beyond the injected lookup, query
 * and logging services.
 */
using System.ComponentModel;
using TELTATRO.Common.Logging;
using TELTATRO.VideoProducerContext.AgentTools.Hosting;
using TELTATRO.VideoProducerContext.AgentTools.Support;
using TELTATRO.VideoProducerContext.Core.Domain.Storyboards.Queries;
using TELTATRO.VideoProducerContext.Core.Domain.Storyboards;
using TELTATRO.VideoProducerContext.Core.Domain.MediaItems.Queries;
using TELTATRO.VideoProducerContext.Core.Domain.MediaItems.Model;
using TELTATRO.VideoProducerContext.Core.Domain.Storyboards.Model;
using ModelContextProtocol;
using ModelContextProtocol.Server;
using System.Text.Json.Nodes;

namespace TELTATRO.VideoProducerContext.AgentTools.Tools;

/// <summary>Read-only tools for any project, found by its id: read a project's storyboard, read its script, read its
/// music brief and read a project's media pool. Each reads the record and changes nothing: to change a project, the
/// matching write tool takes its ID in the projectID argument.</summary>
[McpServerToolType]
public sealed class CrossProjectReadTools(IProjectStoryboardLookup projects, IStoryboardQueries storyboards, IMediaItemQueries media, IErrorLogger logger)
{
	/// <summary>
	/// Fetches the storyboard's media rows, then builds either the whole readout or a narrowed one,
	/// and names the project in the reply.
	/// </summary>
	[McpServerTool(Name = "get_project_storyboard", ReadOnly = true), Description(
		"Reads a project's whole storyboard, read only: title, base prompt, character sheets with outfits, props with " +
		"states, locations with views, scenes, and the cards in order with each card's fields, props and linked media " +
		"(linkedMedia), plus the running time. The same shape as get_storyboard, for any project named by its _id, with " +
		"pictureMayBeOutOfDate and pictureChange on a record whose picture-driving text changed after its picture was " +
		"linked. On a large storyboard read only what you need: card (one card), scene (one scene's cards) or part (one " +
		"record type). Nothing here changes a record: to change a project, call the write tool with the project's _id as projectID.")]
	public Task<string> GetProjectStoryboard(
		[Description("The project's _id.")] Guid projectID,
		[Description(StoryboardReadout.CardHelp)] string? card = null,
		[Description(StoryboardReadout.SceneHelp)] int? scene = null,
		[Description(StoryboardReadout.PartHelp)] string? part = null,
		CancellationToken token = default) =>
		ToolFailures.Run(logger, "Could not read the project's storyboard", async () =>
		{
			// Load throws before anything is read if the project or its storyboard cannot be
			// found.
			var (project, storyboard) = await Load(projectID, token);
			// The rows are fetched before the whole-or-part choice because both readouts take them
			// to fill in each card's linked media.
			var rows = await StoryboardMedia.Rows(media, storyboard, token);
			// IsWhole looks at card, scene and part to decide whether the full readout or a
			// narrowed one is built.
			var reply = StoryboardReadout.IsWhole(card, scene, part)
				? StoryboardReadout.Whole(storyboard, rows)
				: StoryboardReadout.Part(storyboard, rows, card, scene, part);
			// Set after the readout is built, so the reply shows which project it came from. The
			// "D" format writes the ID as 32 hex digits in 8-4-4-4-12 groups with hyphens and no
			// braces.
			reply["projectID"] = project.ProjectID.ToString("D");
			reply["projectTitle"] = project.Title;
			return reply.ToJsonString();
		});

	/// <summary>
	/// Unlike get_project_storyboard, this one needs no media rows: the script readout is built
	/// from the storyboard alone.
	/// </summary>
	[McpServerTool(Name = "get_project_script", ReadOnly = true), Description(
		"Reads a project's script, read only: the whole narration in shot order under its scene headings, the combined " +
		"script for a teleprompter, and the running time.")]
	public Task<string> GetProjectScript(
		[Description("The project's _id.")] Guid projectID,
		CancellationToken token = default) =>
		ToolFailures.Run(logger, "Could not read the project's script", async () =>
		{
			var (project, storyboard) = await Load(projectID, token);
			var reply = StoryboardReadout.Script(storyboard);
			reply["projectID"] = project.ProjectID.ToString("D");
			reply["projectTitle"] = project.Title;
			return reply.ToJsonString();
		});

	/// <summary>
	/// Follows the same load, read and stamp order as the script tool, using the music readout
	/// instead.
	/// </summary>
	[McpServerTool(Name = "get_project_music_brief", ReadOnly = true), Description(
		"For any project named by its _id, read only. Reads the film's music plan in running order, with real times " +
		"from the cards' seconds: each cue's start, end and length, its mood, tempo in beats per minute and join " +
		"(CarriesThrough, ChangesOnCut or DropsOut: how it meets what follows), the scenes and shots it covers, and " +
		"every music hit's film time and note. Make the music track from this, one cue at a time at the length given, " +
		"and place it by these times; never type a frame number by hand. A scene's cue is set with upsert_scene " +
		"(musicCue keys) and a shot's hit with update_card (musicHitSeconds, musicHitNote). Clips still carry no music. " +
		"To change a cue or a hit, call upsert_scene or update_card with the project's _id as projectID.")]
	public Task<string> GetProjectMusicBrief(
		[Description("The project's _id.")] Guid projectID,
		CancellationToken token = default) =>
		ToolFailures.Run(logger, "Could not read the project's music brief", async () =>
		{
			var (project, storyboard) = await Load(projectID, token);
			var reply = StoryboardReadout.Music(storyboard);
			reply["projectID"] = project.ProjectID.ToString("D");
			reply["projectTitle"] = project.Title;
			return reply.ToJsonString();
		});

	/// <summary>
	/// Lists the media under the storyboard's bin folder, first keeping only rows that match the
	/// text filter, then either returns them all or hands them to MediaListing for narrowing and
	/// paging.
	/// </summary>
	[McpServerTool(Name = "list_project_media", ReadOnly = true), Description(
		"Lists the files in a project's media folder, read only: each file's _id, path, kind, caption, whether the plan " +
		"uses it, its take and the tool it was made with. With no other argument it lists every file, which on a large " +
		"pool is too long to read: start with summary, then narrow with folder, kind, shot, used and since, order with " +
		"newestFirst, and page with offset and limit. A narrowed reply gives total, offset and, when more files follow, " +
		"nextOffset.")]
	public Task<string> ListProjectMedia(
		[Description("The project's _id.")] Guid projectID,
		[Description("Only files whose path or caption contains this text.")] string? filter = null,
		[Description(MediaListing.SummaryHelp)] bool? summary = null,
		[Description(MediaListing.FolderHelp)] string? folder = null,
		[Description(MediaListing.KindHelp)] string? kind = null,
		[Description(MediaListing.ShotHelp)] string? shot = null,
		[Description(MediaListing.UsedHelp)] bool? used = null,
		[Description(MediaListing.SinceHelp)] string? since = null,
		[Description(MediaListing.NewestFirstHelp)] bool? newestFirst = null,
		[Description(MediaListing.OffsetHelp)] int? offset = null,
		[Description(MediaListing.LimitHelp)] int? limit = null,
		CancellationToken token = default) =>
		ToolFailures.Run(logger, "Could not list the project's media", async () =>
		{
			var (project, storyboard) = await Load(projectID, token);
			// The folder comes from the storyboard, so a project without a storyboard fails in
			// Load before any file is listed.
			var rows = await media.UnderFolder(storyboard.BinFolder, token);
			// A null, empty or whitespace filter keeps every row. Otherwise a row stays if its
			// path or its caption contains the text, ignoring case. For example, "INTRO" keeps the
			// path "shots/intro_01.mp4".
			var visible = rows.Where(row => string.IsNullOrWhiteSpace(filter)
				|| row.RelativePath.Contains(filter, StringComparison.OrdinalIgnoreCase)
				|| row.Caption.Contains(filter, StringComparison.OrdinalIgnoreCase));
			// Mapping the two flags with == true turns both null and false into false.
			var listing = new MediaListing(summary == true, folder, kind, shot, used, since, newestFirst == true, offset, limit);
			// When IsPlain is true, the reply is the flat list of every visible row, with no
			// total, offset or nextOffset.
			if (listing.IsPlain)
				return ToolJson.Of(new
				{
					projectID = project.ProjectID,
					projectTitle = project.Title,
					mediaFolder = storyboard.BinFolder,
					media = visible.Select(row => MediaSummary.Of(row, storyboard)).ToList(),
				});
			// Otherwise MediaListing builds the narrowed reply, and StoryboardToolbox.Named
			// combines it with the project.
			return StoryboardToolbox.Named(project, listing.Reply(storyboard, visible).ToJsonString());
		});

	/// <summary>Finds the project and reads its storyboard.</summary>
	private async Task<(ProjectStoryboardLink Project, Storyboard Storyboard)> Load(Guid projectID, CancellationToken token)
	{
		// Resolves the project in three steps: the project, then its storyboard ID, then the
		// storyboard record. Each missing step throws an McpException with its own message.
		var project = await projects.Find(projectID, token)
			?? throw new McpException($"There is no project {projectID}.");
		// A project can exist with a null StoryboardID, meaning no storyboard has been attached to
		// it yet.
		var storyboardID = project.StoryboardID ?? throw new McpException($"The project \"{project.Title}\" has no storyboard yet.");
		// This case covers an ID that is set but points to no stored storyboard.
		var storyboard = await storyboards.ByID(storyboardID, token)
			?? throw new McpException($"The storyboard of the project \"{project.Title}\" was not found. It may have been deleted.");
		return (project, storyboard);
	}
}
