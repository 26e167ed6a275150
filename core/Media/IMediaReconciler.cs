namespace TELTATRO.VideoProducerContext.Core.Media;

/// <summary>Brings the media list of a folder up to date with the disk.</summary>
public interface IMediaReconciler
{
    /// <summary>Lists the folder on disk, indexes new files with their kind and the given owner, and marks items
    /// whose file is gone as missing.</summary>
    Task Reconcile(string ownerKind, Guid ownerID, string folder, CancellationToken token = default);
}
