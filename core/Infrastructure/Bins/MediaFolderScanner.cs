using TELTATRO.FilesContext.Core.Keys;
using TELTATRO.FilesContext.Core.Stores;

namespace TELTATRO.VideoProducerContext.Core.Infrastructure.Bins;

/// <summary>A file found in a media folder on disk: its path relative to the media root and when it was last written.</summary>
public sealed record BinFile(string RelativePath, DateTimeOffset WrittenAt);

/// <summary>Lists the files of a media folder on disk, with its subfolders.</summary>
public sealed class MediaFolderScanner
{
    private readonly IFileLocalPaths _paths;

    public MediaFolderScanner(IFileLocalPaths paths) => _paths = paths;

    /// <summary>Every file in the folder or below it, paths with '/'; hidden files and folders (a name starting with
    /// '.') are left out, and a folder that is not on disk lists nothing.</summary>
    public List<BinFile> List(string folder)
    {
        var top = RelativePath.Normalize(folder);
        if (!_paths.TryFullPath(top, out var fullFolder) || !Directory.Exists(fullFolder))
            return [];
        var files = new List<BinFile>();
        Add(new DirectoryInfo(fullFolder), top, files);
        return files;
    }

    private static void Add(DirectoryInfo directory, string relativeFolder, List<BinFile> files)
    {
        foreach (var entry in directory.EnumerateFileSystemInfos())
        {
            if (entry.Name.StartsWith('.'))
                continue;
            var path = RelativePath.Join(relativeFolder, entry.Name);
            if (entry is DirectoryInfo subfolder)
                Add(subfolder, path, files);
            else
                files.Add(new BinFile(path, new DateTimeOffset(entry.LastWriteTimeUtc, TimeSpan.Zero)));
        }
    }
}
