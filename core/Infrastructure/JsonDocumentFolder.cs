using System.Text.Json;
using TELTATRO.VideoProducerContext.Core.Http;

namespace TELTATRO.VideoProducerContext.Core.Infrastructure;

/// <summary>Documents kept one JSON file each, named by their id, in one folder. A write goes to a temporary file
/// that then replaces the document, so a reader (in this process or another) always sees a whole file.</summary>
internal sealed class JsonDocumentFolder<T> where T : class
{
    private static readonly JsonSerializerOptions Json =
        VideoProducerHttpJson.Apply(new JsonSerializerOptions { WriteIndented = true });

    private readonly string _folder;

    public JsonDocumentFolder(string folder) => _folder = Path.GetFullPath(folder);

    /// <summary>The stored document, or null when there is none with that id.</summary>
    public async Task<T?> Read(Guid id, CancellationToken token)
    {
        try
        {
            await using var stream = new FileStream(PathOf(id), FileMode.Open, FileAccess.Read,
                FileShare.ReadWrite | FileShare.Delete);
            return await JsonSerializer.DeserializeAsync<T>(stream, Json, token);
        }
        catch (Exception ex) when (ex is FileNotFoundException or DirectoryNotFoundException)
        {
            return null;
        }
    }

    /// <summary>Every stored document.</summary>
    public async Task<List<T>> ReadAll(CancellationToken token)
    {
        if (!Directory.Exists(_folder))
            return [];
        var all = new List<T>();
        foreach (var file in Directory.EnumerateFiles(_folder, "*.json"))
        {
            if (Guid.TryParse(Path.GetFileNameWithoutExtension(file), out var id) && await Read(id, token) is { } document)
                all.Add(document);
        }
        return all;
    }

    /// <summary>Writes the document under its id and returns a fresh copy read from what was written.</summary>
    public async Task<T> Write(Guid id, T document, CancellationToken token)
    {
        Directory.CreateDirectory(_folder);
        var json = JsonSerializer.Serialize(document, Json);
        var temporary = Path.Combine(_folder, $".{id:N}.{Guid.NewGuid():N}.tmp");
        await File.WriteAllTextAsync(temporary, json, token);
        File.Move(temporary, PathOf(id), overwrite: true);
        return JsonSerializer.Deserialize<T>(json, Json)!;
    }

    /// <summary>A copy that shares nothing with the document.</summary>
    public static T Clone(T document) => JsonSerializer.Deserialize<T>(JsonSerializer.Serialize(document, Json), Json)!;

    private string PathOf(Guid id) => Path.Combine(_folder, $"{id:D}.json");
}
