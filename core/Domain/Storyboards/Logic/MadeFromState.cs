using System.Text.Json.Serialization;
using TELTATRO.VideoProducerContext.Core.Domain.MediaItems.Model;
using TELTATRO.VideoProducerContext.Core.Domain.Storyboards.Model;

namespace TELTATRO.VideoProducerContext.Core.Domain.Storyboards.Logic;

/// <summary>Where a card that starts from a frame stands against its source.</summary>
public enum MadeFromStatus
{
    /// <summary>The card starts from no shot or image.</summary>
    [JsonStringEnumMemberName("none")] None,
    /// <summary>The source is there, but this card has no start image yet.</summary>
    [JsonStringEnumMemberName("notMade")] NotMade,
    /// <summary>This card's start image was made after its source's image.</summary>
    [JsonStringEnumMemberName("current")] Current,
    /// <summary>The source's image changed after this card's start image was made.</summary>
    [JsonStringEnumMemberName("sourceReplaced")] SourceReplaced,
    /// <summary>The source shot has no start image yet.</summary>
    [JsonStringEnumMemberName("sourceNotMade")] SourceNotMade,
    /// <summary>The source shot or image is gone.</summary>
    [JsonStringEnumMemberName("sourceMissing")] SourceMissing,
}

/// <summary>A card's made-from state, as get_storyboard shows it.</summary>
public static class MadeFromState
{
    /// <summary>The card's state against its source shot's start image or its source project image. rows are the
    /// storyboard's linked media; an image counts from when its take was made, else when its file last changed.</summary>
    public static MadeFromStatus Of(Storyboard storyboard, Keyframe card, List<MediaItem> rows)
    {
        MediaItem? source;
        if (card.MadeFromKeyframeID is not null)
        {
            if (KeyframeMadeFrom.SourceShotOf(storyboard, card) is not { } shot)
                return MadeFromStatus.SourceMissing;
            source = Row(rows, shot.ImageMediaItemID);
            if (source is null)
                return MadeFromStatus.SourceNotMade;
        }
        else if (card.MadeFromMediaItemID is not null)
        {
            source = Row(rows, card.MadeFromMediaItemID);
            if (source is null)
                return MadeFromStatus.SourceMissing;
        }
        else
            return MadeFromStatus.None;

        if (Row(rows, card.ImageMediaItemID) is not { } image)
            return MadeFromStatus.NotMade;
        return MadeAt(source) > MadeAt(image) ? MadeFromStatus.SourceReplaced : MadeFromStatus.Current;
    }

    /// <summary>The row of an image whose file is there; null for no id, no row or a missing file.</summary>
    private static MediaItem? Row(List<MediaItem> rows, Guid? id) =>
        id is Guid mediaID ? rows.FirstOrDefault(row => row._id == mediaID && !row.IsMissing) : null;

    private static DateTimeOffset MadeAt(MediaItem row) => row.Take?.MadeAt ?? row.DateModified ?? row.DateCreated;
}
