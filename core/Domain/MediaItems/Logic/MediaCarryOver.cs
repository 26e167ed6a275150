using TELTATRO.VideoProducerContext.Core.Domain.MediaItems.Model;

namespace TELTATRO.VideoProducerContext.Core.Domain.MediaItems.Logic;

/// <summary>What a replacement media item takes over from the item it replaces: the caption when it has none, and
/// the take when it is not a take itself.</summary>
public sealed record MediaCarryOver(bool CopyCaption, bool MoveTake)
{
    /// <summary>What carries over from <paramref name="old"/> to <paramref name="replacement"/>, as they are now.</summary>
    public static MediaCarryOver Of(MediaItem old, MediaItem replacement) =>
        new(
            !string.IsNullOrWhiteSpace(old.Caption) && string.IsNullOrWhiteSpace(replacement.Caption),
            old.Take is not null && replacement.Take is null);
}
