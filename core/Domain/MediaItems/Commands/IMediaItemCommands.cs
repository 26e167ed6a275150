using TELTATRO.VideoProducerContext.Core.Domain.MediaItems.Model;

namespace TELTATRO.VideoProducerContext.Core.Domain.MediaItems.Commands;

public interface IMediaItemCommands
{
    /// <summary>Saves an item (a new one gets its _id and dates) and returns the stored copy.</summary>
    Task<MediaItem> Save(MediaItem item, CancellationToken token = default);

    Task SetUsed(Guid id, bool used, CancellationToken token = default);

    Task SetCaption(Guid id, string caption, CancellationToken token = default);

    /// <summary>Points the item at another path; the file itself is renamed by <see cref="IMediaFileRenamer"/>.</summary>
    Task RenameFile(Guid id, string newRelativePath, CancellationToken token = default);

    /// <summary>Moves every slot, made-from link and take of the old item onto the new one, and carries the caption
    /// over when the new one has none.</summary>
    Task MoveReferences(Guid oldID, Guid newID, CancellationToken token = default);
}

public interface IMediaTakeCommands
{
    /// <summary>Replaces the item's take.</summary>
    Task SetTake(Guid id, MediaTake take, CancellationToken token = default);

    /// <summary>Writes what was wrong with the take.</summary>
    Task SetTakeNote(Guid id, string whatWasWrong, CancellationToken token = default);
}

public interface IMediaStyleStampCommands
{
    /// <summary>Records the tool the file was made with; blank clears it.</summary>
    Task SetMadeWith(Guid id, string madeWith, CancellationToken token = default);

    Task SetStyleStamp(Guid id, StyleStamp stamp, CancellationToken token = default);
}

/// <summary>Renames a media file on disk.</summary>
public interface IMediaFileRenamer
{
    Task<bool> Exists(string relativePath, CancellationToken token = default);

    Task Rename(string relativePath, string newRelativePath, CancellationToken token = default);
}
