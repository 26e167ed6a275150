using TELTATRO.FilesContext.Core.Keys;
using TELTATRO.FilesContext.Core.Stores;
using TELTATRO.VideoProducerContext.Core.Domain.MediaItems.Commands;

namespace TELTATRO.VideoProducerContext.AgentTools.Support;

/// <summary>
/// Renames a generated clip's or image's file on this computer's own disk, through
/// <see cref="IFileLocalPaths"/>.
/// </summary>
public sealed class LocalMediaFileRenamer : IMediaFileRenamer
{
    private readonly IFileLocalPaths _localPaths;

    public LocalMediaFileRenamer(IFileLocalPaths localPaths) =>
        _localPaths = localPaths;

    /// <summary>
    /// A path that does not resolve reports false rather than throwing.
    /// </summary>
    public Task<bool> Exists(string relativePath, CancellationToken token = default) =>
        Task.FromResult(_localPaths.TryFullPath(relativePath, out var local) && File.Exists(local));

    public Task Rename(string relativePath, string newRelativePath, CancellationToken token = default)
    {
        // A rename never moves a file, only the name it is filed under: a different folder is a move.
        if (!string.Equals(RelativePath.Parent(relativePath), RelativePath.Parent(newRelativePath),
                StringComparison.OrdinalIgnoreCase))
        {
            throw new ArgumentException("A file is renamed inside its own folder.", nameof(newRelativePath));
        }

        // Both paths must resolve before any file is touched.
        if (!_localPaths.TryFullPath(relativePath, out var src)
            || !_localPaths.TryFullPath(newRelativePath, out var dest))
        {
            throw new InvalidOperationException("This folder is not on this computer's disk.");
        }

        // No overwrite: a silent clobber here would be unrecoverable.
        File.Move(src, dest, overwrite: false);
        // The work is synchronous, and the token is never observed.
        return Task.CompletedTask;
    }
}
