using TELTATRO.VideoProducerContext.Core.Domain.Storyboards.Logic;
using TELTATRO.VideoProducerContext.Core.Domain.Storyboards.Model;

namespace TELTATRO.VideoProducerContext.Core.Domain.Storyboards.Services;

/// <summary>Credits the picture-text changes a save makes to whoever made them, for the picture checks.</summary>
public static class PictureChangeTracking
{
    /// <summary>Credits each record whose picture-driving text this save changes: to the source at that time while
    /// the text departs from its baseline, and to no one once it is back. <paramref name="stored"/> is the storyboard
    /// as stored before the save, or null for a new one.</summary>
    public static void Credit(Storyboard? stored, Storyboard incoming, IPictureChangeSource source, DateTimeOffset now)
    {
        var before = stored is null ? [] : PictureStamps.Records(stored).ToDictionary(record => record._id);
        foreach (var record in PictureStamps.Records(incoming))
        {
            if (record.PictureBaseline is not { } baseline)
                continue;
            var texts = PictureStamps.TextsOf(record);
            var was = before.TryGetValue(record._id, out var old) ? PictureStamps.TextsOf(old) : null;
            if (was is not null && was.SequenceEqual(texts))
                continue;
            var departs = texts.Any(text => (baseline.Fields.GetValueOrDefault(text.Field) ?? "") != text.Text);
            baseline.ChangedBy = departs ? source.Name : null;
            baseline.ChangedAt = departs ? now : null;
        }
    }
}
