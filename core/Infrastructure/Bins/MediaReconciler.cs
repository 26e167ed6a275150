/*
 * Brings a folder's stored media items in line with the files on disk, one run at a time per
 * instance. It lists the files through the scanner and loads the items already stored under the
 * folder. Each file with no matching stored path is saved as a new item, with its kind taken from
 * the extension and the given owner. Each stored item then gets its missing flag set from whether
 * its path was found on disk. Paths match without regard to case.
 */
using TELTATRO.FilesContext.Core.Files;
using TELTATRO.FilesContext.Core.Keys;
using TELTATRO.VideoProducerContext.Core.Domain.MediaItems.Commands;
using TELTATRO.VideoProducerContext.Core.Domain.MediaItems.Model;
using TELTATRO.VideoProducerContext.Core.Domain.MediaItems.Queries;
using TELTATRO.VideoProducerContext.Core.Media;

namespace TELTATRO.VideoProducerContext.Core.Infrastructure.Bins;

/// <summary>Brings the media list of a folder up to date with the disk: new files are listed, vanished ones marked
/// missing, and missing ones that are back unmarked.</summary>
public sealed class MediaReconciler : IMediaReconciler
{
    private readonly MediaFolderScanner _scanner;
    private readonly IMediaItemQueries _media;
    private readonly IMediaItemCommands _commands;
    /// <summary>
    /// Holds one permit, so two reconciles on the same instance never interleave. The wait comes
    /// before the try, so Release runs only after a wait that succeeded.
    /// </summary>
    private readonly SemaphoreSlim _lock = new(1, 1);

    public MediaReconciler(MediaFolderScanner scanner, IMediaItemQueries media, IMediaItemCommands commands)
    {
        _scanner = scanner;
        _media = media;
        _commands = commands;
    }

    public async Task Reconcile(string ownerKind, Guid ownerID, string folder, CancellationToken token = default)
    {
        await _lock.WaitAsync(token);
        try
        {
            var onDisk = _scanner.List(folder);
            var listed = await _media.UnderFolder(folder, token);
            // Stored paths are normalized before matching, so a stored path differing only in
            // letter case, such as "Clips/A.mp4" against "clips/a.mp4", still counts as listed.
            var listedPaths = listed.Select(item => RelativePath.Normalize(item.RelativePath)).ToHashSet(StringComparer.OrdinalIgnoreCase);
            foreach (var file in onDisk.Where(file => !listedPaths.Contains(file.RelativePath)))
            {
                await _commands.Save(new MediaItem
                {
                    RelativePath = file.RelativePath,
                    Kind = FileKindByExtension.Of(file.RelativePath),
                    OwnerKind = ownerKind,
                    OwnerID = ownerID,
                    DateCreated = file.WrittenAt,
                }, token);
            }
            var diskPaths = onDisk.Select(file => file.RelativePath).ToHashSet(StringComparer.OrdinalIgnoreCase);
            foreach (var item in listed)
            {
                var missing = !diskPaths.Contains(RelativePath.Normalize(item.RelativePath));
                // Only items whose flag flips are saved, and a file that is back on disk clears
                // IsMissing.
                if (item.IsMissing == missing)
                    continue;
                item.IsMissing = missing;
                await _commands.Save(item, token);
            }
        }
        finally
        {
            _lock.Release();
        }
    }
}
