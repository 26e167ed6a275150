using TELTATRO.VideoProducerContext.Core.Domain.Storyboards.Model;

namespace TELTATRO.VideoProducerContext.Core.Domain.Storyboards.Queries;

public interface IStoryboardQueries
{
    /// <summary>The stored storyboard, or null when there is none with that id.</summary>
    Task<Storyboard?> ByID(Guid id, CancellationToken token = default);
}
