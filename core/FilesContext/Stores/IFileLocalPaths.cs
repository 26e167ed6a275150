using TELTATRO.FilesContext.Core.Keys;

namespace TELTATRO.FilesContext.Core.Stores;

/// <summary>Where a stored file is on this computer's disk.</summary>
public interface IFileLocalPaths
{
    /// <summary>The full path of a relative path; false for a path that leaves the root.</summary>
    bool TryFullPath(string relativePath, out string fullPath);
}

/// <summary>The files under one root folder on this computer's disk.</summary>
public sealed class DiskFileLocalPaths : IFileLocalPaths
{
    private readonly string _root;

    public DiskFileLocalPaths(string root) => _root = Path.GetFullPath(root);

    public bool TryFullPath(string relativePath, out string fullPath)
    {
        var normal = RelativePath.Normalize(relativePath);
        fullPath = Path.GetFullPath(Path.Combine(_root, normal));
        var inside = normal.Length > 0 && !normal.StartsWith('/') && !normal.Contains(':')
            && fullPath.StartsWith(_root.TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar, StringComparison.Ordinal);
        if (!inside)
            fullPath = "";
        return inside;
    }
}
