namespace TELTATRO.VideoProducerContext.AgentTools.Hosting;

/// <summary>
/// Copying a media file on disk in a host with no disk.
/// </summary>
public sealed class UnavailableMediaFileCopier : IMediaFileCopier
{
    /// <summary>
    /// Exists throws rather than returning false, so a host without a disk never reports a file as
    /// simply missing.
    /// </summary>
    public const string Message =
        "This app cannot reach the files on a disk, so it cannot copy one.";

    public Task<bool> Exists(string relativePath, CancellationToken token = default) =>
        throw new InvalidOperationException(Message);

    public Task Copy(string relativePath, string newRelativePath, CancellationToken token = default) =>
        throw new InvalidOperationException(Message);
}
