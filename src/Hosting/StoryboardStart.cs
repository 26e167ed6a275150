using TELTATRO.VideoProducerContext.Core.Domain.Storyboards.Commands;
using TELTATRO.VideoProducerContext.Core.Domain.Storyboards.Model;

namespace TELTATRO.VideoProducerContext.AgentTools.Hosting;

/// <summary>
/// Starting a new storyboard: saving a fresh one with the given title.
/// </summary>
public sealed class StoryboardStart : IStoryboardStart
{
    private readonly IStoryboardCommands _commands;

    public StoryboardStart(IStoryboardCommands commands) => _commands = commands;

    /// <summary>
    /// Only the title is set, and every other field keeps the Storyboard defaults. Returns the
    /// storyboard that Save gives back.
    /// </summary>
    public Task<Storyboard> Create(string title, CancellationToken token = default) =>
        _commands.Save(new Storyboard { Title = title }, token);
}
