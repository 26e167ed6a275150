/*
 * Maps a path's file extension, ignoring case, to a broad file kind, and gives Other for an
 * unknown extension, no extension or a null path.
 */
namespace TELTATRO.FilesContext.Core.Files;

public enum FileKind { Image, Video, Audio, Document, PDF, Other }

/// <summary>A file's kind read from its extension.</summary>
public static class FileKindByExtension
{
    /// <summary>
    /// The ignore-case comparer lets ".PNG" and ".png" both match the Image entry.
    /// </summary>
    private static readonly Dictionary<string, FileKind> Kinds = new(StringComparer.OrdinalIgnoreCase)
    {
        [".png"] = FileKind.Image, [".jpg"] = FileKind.Image, [".jpeg"] = FileKind.Image, [".webp"] = FileKind.Image,
        [".gif"] = FileKind.Image, [".bmp"] = FileKind.Image, [".tif"] = FileKind.Image, [".tiff"] = FileKind.Image,
        [".heic"] = FileKind.Image,
        [".mp4"] = FileKind.Video, [".mov"] = FileKind.Video, [".webm"] = FileKind.Video, [".mkv"] = FileKind.Video,
        [".avi"] = FileKind.Video, [".m4v"] = FileKind.Video,
        [".mp3"] = FileKind.Audio, [".wav"] = FileKind.Audio, [".m4a"] = FileKind.Audio, [".aac"] = FileKind.Audio,
        [".ogg"] = FileKind.Audio, [".flac"] = FileKind.Audio,
        [".txt"] = FileKind.Document, [".md"] = FileKind.Document, [".doc"] = FileKind.Document,
        [".docx"] = FileKind.Document, [".rtf"] = FileKind.Document,
        [".pdf"] = FileKind.PDF,
    };

    /// <summary>
    /// Path.GetExtension returns only the last extension, dot included, so "clip.final.MOV" gives
    /// ".MOV" and maps to Video.
    /// </summary>
    public static FileKind Of(string? path) =>
        Kinds.TryGetValue(Path.GetExtension(path ?? ""), out var kind) ? kind : FileKind.Other;
}
