using TELTATRO.VideoProducerContext.Core.Domain.Presentations.Model;

namespace TELTATRO.VideoProducerContext.Core.Domain.Presentations.Commands;

public interface IPresentationCommands
{
    /// <summary>Saves the presentation and returns the stored copy.</summary>
    Task<Presentation> Save(Presentation presentation, CancellationToken token = default);
}
