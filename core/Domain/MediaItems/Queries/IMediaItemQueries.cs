using TELTATRO.VideoProducerContext.Core.Domain.MediaItems.Model;

namespace TELTATRO.VideoProducerContext.Core.Domain.MediaItems.Queries;

public interface IMediaItemQueries
{
    Task<MediaItem?> ByID(Guid id, CancellationToken token = default);

    /// <summary>The item listed at this path (compared after normalising, ignoring case), or null.</summary>
    Task<MediaItem?> ByRelativePath(string relativePath, CancellationToken token = default);

    /// <summary>Every item in this folder or below it.</summary>
    Task<List<MediaItem>> UnderFolder(string folder, CancellationToken token = default);
}
