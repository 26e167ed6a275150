/*
 * Resolves relative media paths to full local paths through IFileLocalPaths and checks or copies
 * files there. A path that cannot be resolved counts as absent for Exists but makes Copy throw.
 */
using TELTATRO.FilesContext.Core.Stores;

namespace TELTATRO.VideoProducerContext.AgentTools.Hosting;

/// <summary>
/// Copies a media file on this computer's disk.
/// </summary>
public sealed class LocalMediaFileCopier : IMediaFileCopier
{
    private readonly IFileLocalPaths _localPaths;

    public LocalMediaFileCopier(IFileLocalPaths localPaths) => _localPaths = localPaths;

    public Task<bool> Exists(string relativePath, CancellationToken token = default) =>
        Task.FromResult(_localPaths.TryFullPath(relativePath, out string path) && File.Exists(path));

    public Task Copy(string relativePath, string newRelativePath, CancellationToken token = default)
    {
        if (!_localPaths.TryFullPath(relativePath, out string source) ||
            !_localPaths.TryFullPath(newRelativePath, out string target))
            throw new InvalidOperationException("This folder is not on this computer's disk.");
        // File.Copy does not create missing folders, so the target's folder chain is made first.
        Directory.CreateDirectory(Path.GetDirectoryName(target)!);
        // Overwrite is false, so copying onto an existing file throws rather than replacing it.
        File.Copy(source, target, false);
        return Task.CompletedTask;
    }
}
