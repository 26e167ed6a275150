/*
 * Stores presentation briefs through a JsonDocumentFolder in a presentations subfolder, reading
 * one by id and saving a clone under its id.
 */
using TELTATRO.VideoProducerContext.Core.Domain.Presentations.Commands;
using TELTATRO.VideoProducerContext.Core.Domain.Presentations.Model;
using TELTATRO.VideoProducerContext.Core.Domain.Presentations.Queries;
using TELTATRO.VideoProducerContext.Core.Infrastructure;

namespace TELTATRO.VideoProducerContext.Core.Domain.Presentations.Repositories;

/// <summary>The presentations' briefs, one JSON file each in <c>&lt;dataFolder&gt;/presentations</c>.</summary>
public sealed class JsonPresentationStore : IPresentationQueries, IPresentationCommands
{
    private readonly JsonDocumentFolder<Presentation> _files;

    public JsonPresentationStore(string dataFolder) =>
        _files = new JsonDocumentFolder<Presentation>(Path.Combine(dataFolder, "presentations"));

    public Task<Presentation?> ByID(Guid id, CancellationToken token = default) => _files.Read(id, token);

    /// <summary>
    /// Unlike the media store, it takes no lock and sets no dates. An empty _id gets a new Guid;
    /// any other id is written under that id whether or not a file exists for it yet.
    /// </summary>
    public Task<Presentation> Save(Presentation presentation, CancellationToken token = default)
    {
        var saving = JsonDocumentFolder<Presentation>.Clone(presentation);
        if (saving._id == Guid.Empty)
            saving._id = Guid.NewGuid();
        return _files.Write(saving._id, saving, token);
    }
}
