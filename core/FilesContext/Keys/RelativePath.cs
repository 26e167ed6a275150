namespace TELTATRO.FilesContext.Core.Keys;

/// <summary>Paths relative to the files root, always with '/' between segments.</summary>
public static class RelativePath
{
    /// <summary>Backslashes become '/', doubled and trailing '/' and a leading "./" go.</summary>
    public static string Normalize(string? path)
    {
        var parts = (path ?? "").Trim().Replace('\\', '/').Split('/');
        var kept = parts.Where((part, index) => part.Length > 0 && !(part == "." && index == 0));
        var normal = string.Join('/', kept);
        return (path ?? "").TrimStart().Replace('\\', '/').StartsWith('/') ? "/" + normal : normal;
    }

    /// <summary>The folder a path is in; "" at the top.</summary>
    public static string Parent(string? path)
    {
        var normal = Normalize(path);
        var cut = normal.LastIndexOf('/');
        return cut < 0 ? "" : normal[..cut];
    }

    /// <summary>The last segment.</summary>
    public static string Name(string? path)
    {
        var normal = Normalize(path);
        return normal[(normal.LastIndexOf('/') + 1)..];
    }

    public static string Join(string? folder, string? name)
    {
        var left = Normalize(folder);
        var right = Normalize(name).TrimStart('/');
        return left.Length == 0 ? right : right.Length == 0 ? left : left + "/" + right;
    }

    /// <summary>Whether the path lies below the folder, compared ignoring case; everything is under the top folder "".</summary>
    public static bool IsUnder(string? path, string? folder)
    {
        var normalPath = Normalize(path);
        var normalFolder = Normalize(folder);
        return normalFolder.Length == 0
            ? normalPath.Length > 0
            : normalPath.StartsWith(normalFolder + "/", StringComparison.OrdinalIgnoreCase);
    }
}
