/*
 * Reads one presentation's brief by its id; the result is nullable.
 */
using TELTATRO.VideoProducerContext.Core.Domain.Presentations.Model;

namespace TELTATRO.VideoProducerContext.Core.Domain.Presentations.Queries;

public interface IPresentationQueries
{
    Task<Presentation?> ByID(Guid id, CancellationToken token = default);
}
