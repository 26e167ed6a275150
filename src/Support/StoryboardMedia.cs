using TELTATRO.VideoProducerContext.AgentTools.Hosting;
using TELTATRO.VideoProducerContext.Core.Domain.MediaItems.Model;
using TELTATRO.VideoProducerContext.Core.Domain.MediaItems.Queries;
using TELTATRO.VideoProducerContext.Core.Domain.Storyboards.Logic;
using TELTATRO.VideoProducerContext.Core.Domain.Storyboards.Model;

namespace TELTATRO.VideoProducerContext.AgentTools.Support;

/// <summary>
/// The media items a storyboard links: everything the take shelves link plus the item each
/// shot was made from — per storyboard, so the agent never browses another project's media.
/// </summary>
public static class StoryboardMedia
{
    /// <summary>The bare ids the storyboard links.</summary>
    public static HashSet<Guid> LinkedIDs(Storyboard storyboard)
    {
        // Made-from ids go into the set LinkedAnywhere returns. The set drops duplicates, so an
        // item that is both linked and a shot's source is read once.
        var ids = TakeTargets.LinkedAnywhere(storyboard);
        foreach (var card in storyboard.Keyframes)
            if (card.MadeFromMediaItemID is Guid fromID) ids.Add(fromID);
        return ids;
    }

    /// <summary>The rows themselves, read one by one; ids without a row are skipped.</summary>
    public static Task<List<MediaItem>> Rows(StoryboardToolbox toolbox, Storyboard storyboard, CancellationToken token) =>
        Rows(toolbox.Media, storyboard, token);

    public static async Task<List<MediaItem>> Rows(IMediaItemQueries media, Storyboard storyboard, CancellationToken token)
    {
        var rows = new List<MediaItem>();
        // There is one query per id, in the set's order rather than storyboard order. Ids whose
        // row is gone are dropped silently, so the list can be shorter than LinkedIDs.
        foreach (var id in LinkedIDs(storyboard))
        {
            var item = await media.ByID(id, token);
            if (item != null) rows.Add(item);
        }
        return rows;
    }
}
