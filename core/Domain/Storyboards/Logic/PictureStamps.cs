using TELTATRO.VideoProducerContext.Core.Domain.Storyboards.Model;

namespace TELTATRO.VideoProducerContext.Core.Domain.Storyboards.Logic;

/// <summary>Who changes a record's text: credited when a picture-driving text departs from its picture's baseline.</summary>
public interface IPictureChangeSource
{
    string Name { get; }
}

/// <summary>A source of change credits named by its author.</summary>
public sealed class PictureChangeSource(string author) : IPictureChangeSource
{
    /// <summary>Changes made on the app's own screens.</summary>
    public static readonly PictureChangeSource Screen = new("the storyboard screen");

    public string Name { get; } = author;
}

/// <summary>One record with a linked picture: its id, its baseline and its picture-driving text now.</summary>
public sealed record PictureRecord(Guid ID, PictureBaseline? Baseline, IReadOnlyList<PictureText> Texts);

/// <summary>One picture-driving field of a record and its text now.</summary>
public sealed record PictureText(string Field, string Label, string Text);

/// <summary>The picture-driving fields whose text differs from the baseline, with who changed them and when.</summary>
public sealed record PictureChange(IReadOnlyList<PictureFieldChange> Fields, string? ChangedBy, DateTimeOffset? ChangedAt);

public sealed record PictureFieldChange(string Field, string Label, string Was, string Now);

/// <summary>
/// Picture checks: linking a picture stamps its record's picture-driving text; a later change of that text is
/// reported until the picture is confirmed or replaced.
/// </summary>
public static class PictureStamps
{
    /// <summary>Every record of the storyboard with a linked picture.</summary>
    public static IEnumerable<PictureRecord> Of(Storyboard storyboard) =>
        Records(storyboard)
            .Where(record => record.ImageMediaItemID is not null)
            .Select(record => new PictureRecord(record._id, record.PictureBaseline, TextsOf(record)));

    /// <summary>The fields whose text now differs from the baseline; null when none does or there is no baseline.</summary>
    public static PictureChange? ChangeOf(PictureRecord record)
    {
        if (record.Baseline is not { } baseline)
            return null;
        List<PictureFieldChange> fields =
        [
            .. record.Texts
                .Select(text => new PictureFieldChange(text.Field, text.Label, baseline.Fields.GetValueOrDefault(text.Field) ?? "", text.Text))
                .Where(change => change.Was != change.Now),
        ];
        return fields.Count == 0 ? null : new PictureChange(fields, baseline.ChangedBy, baseline.ChangedAt);
    }

    /// <summary>Takes the record's text now as its picture's baseline; false when no record with that id has a picture.</summary>
    public static bool Confirm(Storyboard storyboard, Guid id, IPictureChangeSource source, DateTimeOffset now)
    {
        var record = Records(storyboard).FirstOrDefault(candidate => candidate._id == id && candidate.ImageMediaItemID is not null);
        if (record is null)
            return false;
        var baseline = Baseline(record);
        baseline.StampedAt = now;
        baseline.StampedBy = source.Name;
        record.PictureBaseline = baseline;
        return true;
    }

    /// <summary>A new baseline of the record's text now.</summary>
    internal static PictureBaseline Baseline(IPictured record) =>
        new() { Fields = TextsOf(record).ToDictionary(text => text.Field, text => text.Text) };

    internal static IEnumerable<IPictured> Records(Storyboard storyboard) =>
    [
        .. storyboard.Keyframes,
        .. storyboard.CharacterSheets,
        .. storyboard.CharacterSheets.SelectMany(sheet => sheet.Variants),
        .. storyboard.Props,
        .. storyboard.Props.SelectMany(prop => prop.States),
        .. storyboard.Locations,
        .. storyboard.Locations.SelectMany(location => location.Views),
    ];

    /// <summary>The text a record's picture is drawn from, field by field.</summary>
    internal static List<PictureText> TextsOf(IPictured record) => record switch
    {
        Keyframe card =>
        [
            new(nameof(card.Prompt), "Prompt", card.Prompt ?? ""),
            new(nameof(card.ShotType), "Shot type", card.ShotType ?? ""),
            new(nameof(card.Angle), "Angle", card.Angle ?? ""),
            new(nameof(card.Lighting), "Lighting", card.Lighting ?? ""),
            new(nameof(card.Mood), "Mood", card.Mood ?? ""),
            new(nameof(card.ChangeFromSource), "Change from the source", card.ChangeFromSource ?? ""),
        ],
        CharacterSheet sheet =>
        [
            new(nameof(sheet.Look), "Look", sheet.Look ?? ""),
            new(nameof(sheet.PanelPrompt), "Panel prompt", sheet.PanelPrompt ?? ""),
        ],
        CharacterVariant variant =>
        [
            new(nameof(variant.Outfit), "Outfit", variant.Outfit ?? ""),
            new(nameof(variant.Prompt), "Outfit prompt", variant.Prompt ?? ""),
        ],
        Prop prop =>
        [
            new(nameof(prop.Look), "Look", prop.Look ?? ""),
            new(nameof(prop.Size), "Size", prop.Size ?? ""),
            new(nameof(prop.Never), "Never", prop.Never ?? ""),
            new(nameof(prop.PropPrompt), "Prop prompt", prop.PropPrompt ?? ""),
        ],
        PropState state => [new(nameof(state.Prompt), "State prompt", state.Prompt ?? "")],
        Location location =>
        [
            new(nameof(location.BackdropPrompt), "Backdrop prompt", location.BackdropPrompt ?? ""),
            new(nameof(location.Lighting), "Lighting", location.Lighting ?? ""),
            new(nameof(location.Mood), "Mood", location.Mood ?? ""),
        ],
        LocationView view =>
        [
            new(nameof(view.Prompt), "View prompt", view.Prompt ?? ""),
            new(nameof(view.Lighting), "Lighting", view.Lighting ?? ""),
            new(nameof(view.Mood), "Mood", view.Mood ?? ""),
        ],
        _ => [],
    };
}
