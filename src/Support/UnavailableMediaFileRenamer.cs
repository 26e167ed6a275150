using System;
using System.Threading.Tasks;
using TELTATRO.VideoProducerContext.Core.Domain.MediaItems.Commands;

namespace TELTATRO.VideoProducerContext.AgentTools.Support;

/// <summary>
/// The <see cref="IMediaFileRenamer"/> for where no disk can be reached: every call throws with <see cref="Message"/>.
/// </summary>
public sealed class UnavailableMediaFileRenamer : IMediaFileRenamer
{
    public const string Message = "This app cannot reach the files on a disk, so it cannot rename one.";

    /// <summary>
    /// Exists throws too rather than answering false, so no caller takes a disk it cannot reach for
    /// a file that is missing.
    /// </summary>
    public Task<bool> Exists(string relativePath, System.Threading.CancellationToken token = default) => throw new InvalidOperationException(Message);

    public Task Rename(string relativePath, string newRelativePath, System.Threading.CancellationToken token = default) => throw new InvalidOperationException(Message);
}
