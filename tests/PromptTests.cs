/*
 * Checks that the prompt composers turn a storyboard and its cards into text, and that the
 * start-image and missing-image helpers pick the right case. Most tests build one shared fixture
 * with Board(), change a single field, compose again, and check the text through Has. Has also
 * guards the layout: no null value written into the text, no empty section left as a blank line,
 * and no stray newline at either end. Fixed image ids let the start-image test match each
 * attachment to the record it came from.
 */
using TELTATRO.VideoProducerContext.Core.Domain.MediaItems.Model;
using TELTATRO.VideoProducerContext.Core.Domain.Storyboards.Logic;
using TELTATRO.VideoProducerContext.Core.Domain.Storyboards.Model;

namespace TELTATRO.VideoProducerContext.Tests;

public class PromptTests
{
    /// <summary>
    /// Shared ids so that the Rows() media rows and the records in Board() point at the same
    /// images. They are fresh for each run, so tests compare them by identity and never by value.
    /// </summary>
    private static readonly Guid SheetImage = Guid.NewGuid(), OutfitImage = Guid.NewGuid(), PropImage = Guid.NewGuid(),
        ViewImage = Guid.NewGuid(), SourceImage = Guid.NewGuid();

    /// <summary>
    /// Besides checking each expected part, this rejects the literal word "null" (a missing field
    /// written into the text), any blank line (a section left empty) and a leading or trailing
    /// newline. So every composer tested through it must drop empty fields instead of printing
    /// them.
    /// </summary>
    private static void Has(string text, params string[] parts)
    {
        foreach (var part in parts)
            Assert.Contains(part, text);
        Assert.DoesNotContain("null", text);
        Assert.DoesNotContain("\n\n", text);
        Assert.False(text.StartsWith('\n') || text.EndsWith('\n'));
    }

    /// <summary>A storyboard with one of each record, a source card with a start image and a card on every record.</summary>
    private static (Storyboard Board, Keyframe Source, Keyframe Card) Board()
    {
        // The state and the view are kept in locals so the card below can name them by id. The
        // view carries its own lighting, which the card-prompt and view-prompt tests expect to
        // replace the location's daylight.
        var state = new PropState { _id = Guid.NewGuid(), Name = "Finished", Prompt = "roof on" };
        var view = new LocationView { _id = Guid.NewGuid(), Name = "Night", Prompt = "lamps on", Lighting = "lamplight", ImageMediaItemID = ViewImage };
        var board = new Storyboard
        {
            BasePrompt = new() { Style = "ink sketch", Negative = "text", ColourRule = ColourRuleMode.Off, Lighting = "flat light",
                CameraControl = new() { ShotType = "wide", Angle = "eye level", Lens = "35mm", Movement = "slow pan" } },
            CharacterSheets = [new() { _id = Guid.NewGuid(), Name = "Dez", Look = "red hair", ImageMediaItemID = SheetImage,
                Accent = new() { Colour = "#0b93c2", Placement = AccentPlacement.Clothing, Clothing = "scarf" },
                Variants = [new() { _id = Guid.NewGuid(), Outfit = "Raincoat", Prompt = "yellow coat", ImageMediaItemID = OutfitImage }] }],
            Props = [new() { _id = Guid.NewGuid(), Name = "Block house", Look = "wooden toy", Size = "shoebox", Never = "no text",
                ImageMediaItemID = PropImage, States = [state] }],
            Locations = [new() { _id = Guid.NewGuid(), Name = "Office", BackdropPrompt = "open-plan office", Lighting = "daylight", Mood = "busy",
                Tint = new() { LineColour = "#112233", BackgroundColour = "#fafafa" }, Views = [view] }],
        };
        var sheet = board.CharacterSheets[0];
        var prop = board.Props[0];
        // Label "3" is the shot name that the edit prompt is expected to quote as "shot 3".
        var source = new Keyframe { _id = Guid.NewGuid(), Label = "3", ImageMediaItemID = SourceImage };
        var card = new Keyframe
        {
            _id = Guid.NewGuid(), Prompt = "Dez builds the house", Lighting = "golden hour", Angle = "low angle",
            Characters = [new(sheet._id, sheet.Variants[0]._id)],
            Props = [new(prop._id), new(prop._id, state._id)],
            LocationID = board.Locations[0]._id, LocationViewID = view._id,
            MadeFromKeyframeID = source._id, ChangeFromSource = "the roof is on",
        };
        board.Keyframes = [source, card];
        return (board, source, card);
    }

    /// <summary>
    /// Each row's path ends in the id plus ".png", so an attachment's FileName is expected to be
    /// that last path segment, as in "{id}.png".
    /// </summary>
    private static List<MediaItem> Rows(params Guid[] ids) =>
        [.. ids.Select(id => new MediaItem { _id = id, RelativePath = $"bin/{id}.png" })];

    [Fact]
    public void Base_prompt_gives_every_field_and_leaves_blanks_out()
    {
        var basePrompt = new BasePrompt
        {
            Style = "ink sketch", Subject = "a founder", Action = "pitching", Setting = "garage", Lighting = "neon", Mood = "hopeful",
            Negative = "logos", ColourRule = ColourRuleMode.On,
            CameraControl = new() { ShotType = "close-up", Angle = "high", Movement = "dolly in", Lens = "50mm" },
        };
        Has(BasePromptComposer.Compose(basePrompt), "ink sketch", "a founder", "pitching", "garage", "neon", "hopeful",
            "full colour", "close-up", "high", "dolly in", "50mm", "Avoid: logos");

        // With only a style and colour Off, exactly two lines come out, style first, so any field
        // left blank writes no line at all.
        var text = BasePromptComposer.Compose(new BasePrompt { Style = "ink sketch", ColourRule = ColourRuleMode.Off });
        Assert.Equal("Style: ink sketch\nColour: black and white only, no colour.", text);
        // A default BasePrompt composes to the empty string, so the default colour rule writes no
        // colour line either.
        Assert.Equal("", BasePromptComposer.Compose(new BasePrompt()));
    }

    [Fact]
    public void Card_prompts_carry_the_card_and_the_records_it_names()
    {
        var (board, _, card) = Board();
        // Adds references to a character and a prop that the storyboard does not contain. Has then
        // proves they are skipped without leaving a blank or "null" in the text.
        card.Characters.Add(new(Guid.NewGuid()));
        card.Props.Add(new(Guid.NewGuid()));
        var image = KeyframeImagePromptComposer.Compose(board, card);
        // The card's own lighting and angle win over the view and the base prompt, mood comes from
        // the location, and the base shot type, lens and negative are still used.
        Has(image, "ink sketch", "Dez builds the house", "Dez", "red hair", "Raincoat", "yellow coat", "scarf in the accent colour #0b93c2",
            "Block house", "wooden toy", "shoebox", "Finished", "roof on", "Office", "open-plan office", "Night", "lamps on",
            "Lighting: golden hour", "Mood: busy", "#112233", "#fafafa", "shot type wide", "angle low angle", "35mm",
            "black and white", "Avoid: text");
        // The base camera movement belongs to the video prompt only, because a still image has no
        // movement.
        Assert.DoesNotContain("slow pan", image);

        // NoOneOnScreen drops the character block. Clearing the card's lighting makes the prompt
        // fall back to the view's lamplight, not the location's daylight.
        card.NoOneOnScreen = true;
        card.Lighting = null;
        image = KeyframeImagePromptComposer.Compose(board, card);
        Has(image, "No one on screen.", "Lighting: lamplight");
        Assert.DoesNotContain("red hair", image);

        card.Motion = "hammer swings";
        card.DurationSeconds = 4.5;
        // With WithAudio off, the video prompt calls the shot silent. It also states the duration,
        // "4.5 seconds", says no music, and uses the base camera movement when the card has none.
        var video = KeyframePromptComposer.ComposeVideo(board, card).Text;
        Has(video, "Dez builds the house", "hammer swings", "slow pan", "4.5 seconds", "no music");
        Assert.Contains("silent", video);
        // Turning audio on swaps "silent" for sound effects and room tone, but music is still
        // excluded. The card's own camera movement then appears in the text.
        card.WithAudio = true;
        card.CameraMovement = "tilt up";
        video = KeyframePromptComposer.ComposeVideo(board, card).Text;
        Has(video, "sound effects and room tone", "tilt up", "no music");
        Assert.DoesNotContain("silent", video);
    }

    [Fact]
    public void Record_prompts_use_a_written_prompt_as_written_else_build_one()
    {
        var (board, _, _) = Board();
        var sheet = board.CharacterSheets[0];
        Has(CharacterSheetPromptComposer.ComposeMain(board, sheet), "ink sketch", "Dez", "red hair", "scarf", "#0b93c2");
        Has(CharacterSheetPromptComposer.ComposeOutfit(board, sheet, sheet.Variants[0]), "Dez", "red hair", "Raincoat", "yellow coat");
        // A written panel prompt is returned trimmed and with nothing added: no base style and no
        // accent.
        sheet.PanelPrompt = " Dez, turnaround sheet ";
        Assert.Equal("Dez, turnaround sheet", CharacterSheetPromptComposer.ComposeMain(board, sheet));

        var prop = board.Props[0];
        var built = PropPromptComposer.ComposeMain(board, prop);
        // The prop follows the storyboard's colour rule, which is Off, so the text says black and
        // white. Its Never field comes out as a "Never:" line.
        Has(built, "Block house", "wooden toy", "shoebox", "black and white", "Never: no text");
        // AlwaysColour on the prop overrides the storyboard's Off rule.
        prop.ColourRule = PropColourRule.AlwaysColour;
        Has(PropPromptComposer.ComposeMain(board, prop), "full colour");
        // Automatic on the board with FollowStoryboard on the prop writes no colour line at all,
        // so the word "Colour" is absent.
        board.BasePrompt.ColourRule = ColourRuleMode.Automatic;
        prop.ColourRule = PropColourRule.FollowStoryboard;
        Assert.DoesNotContain("Colour", PropPromptComposer.ComposeMain(board, prop));
        Has(PropPromptComposer.ComposeState(board, prop, prop.States[0]), "Block house", "wooden toy", "Finished", "roof on");
        // As with the character sheet, a written prop prompt is used as written.
        prop.PropPrompt = "a toy house, plain";
        Assert.Equal("a toy house, plain", PropPromptComposer.ComposeMain(board, prop));

        var location = board.Locations[0];
        var backdrop = LocationPrompt.ForBackdrop(board, location);
        // The backdrop prompt asks for no people and uses the location's own lighting, mood and
        // tint colours.
        Has(backdrop, "Office", "no people", "open-plan office", "daylight", "busy", "#112233", "#fafafa");
        var view = LocationPrompt.ForView(board, location, location.Views[0]);
        // The view prompt keeps the location's backdrop and mood but takes the view's lighting, so
        // the location's daylight must be absent.
        Has(view, "Office", "Night", "open-plan office", "lamps on", "Lighting: lamplight", "Mood: busy");
        Assert.DoesNotContain("daylight", view);
    }

    [Fact]
    public void Start_image_prompt_chooses_each_branch()
    {
        var (board, source, card) = Board();
        // No row exists for PropImage, and the outfit row is marked missing. This gives two
        // different ways for an attachment to be off disk.
        var rows = Rows(SourceImage, SheetImage, OutfitImage, ViewImage);
        rows[2].IsMissing = true;

        var edit = StartImagePrompt.Decide(board, card, rows);
        Assert.Equal(StartImagePromptKind.Edit, edit.Kind);
        // The edit prompt quotes the source card's label and the change text, and names each
        // record the card refers to.
        Has(edit.Frame!.Text, "shot 3", "the roof is on", "Dez", "Raincoat", "Block house", "Finished", "Office", "Night");
        // The sheet image is not attached because the chosen outfit variant has its own image.
        // Both references to the one prop give a single Prop attachment.
        Assert.Equal(
            [StartImageAttachmentKind.Source, StartImageAttachmentKind.Outfit, StartImageAttachmentKind.Prop, StartImageAttachmentKind.LocationView],
            edit.Frame.Attachments.Select(attachment => attachment.Kind));
        Assert.Equal([SourceImage, OutfitImage, PropImage, ViewImage], edit.Frame.Attachments.Select(attachment => attachment.MediaItemID));
        // An attachment is still listed when its file is not on disk. The outfit row is missing
        // and the prop has no row at all, so only the source and view are true.
        Assert.Equal([true, false, false, true], edit.Frame.Attachments.Select(attachment => attachment.IsOnDisk));
        Assert.Equal($"{SourceImage}.png", edit.Frame.Attachments[0].FileName);
        Assert.Equal("Prop: Block house", edit.Frame.Attachments[2].Label);

        // A change text made only of whitespace counts as no explanation, so StartImagePrompt
        // returns UnexplainedChange.
        card.ChangeFromSource = " ";
        Assert.Equal(StartImagePromptKind.UnexplainedChange, StartImagePrompt.Decide(board, card, rows).Kind);
        card.ChangeFromSource = "the roof is on";
        source.ImageMediaItemID = null;
        Assert.Equal(StartImagePromptKind.SourceHasNoImage, StartImagePrompt.Decide(board, card, rows).Kind);
        // Once the source card is removed from the storyboard, the result is SourceGone, not
        // SourceHasNoImage.
        board.Keyframes.Remove(source);
        Assert.Equal(StartImagePromptKind.SourceGone, StartImagePrompt.Decide(board, card, rows).Kind);

        // A card can also be made from a media item directly. That works while the item's row
        // exists and is not missing.
        card.MadeFromKeyframeID = null;
        card.MadeFromMediaItemID = SourceImage;
        Assert.Equal(StartImagePromptKind.Edit, StartImagePrompt.Decide(board, card, rows).Kind);
        // A missing row, or no rows at all, gives SourceGone with no frame.
        rows[0].IsMissing = true;
        var gone = StartImagePrompt.Decide(board, card, rows);
        Assert.Equal(StartImagePromptKind.SourceGone, gone.Kind);
        Assert.Null(gone.Frame);
        Assert.Equal(StartImagePromptKind.SourceGone, StartImagePrompt.Decide(board, card, []).Kind);

        card.MadeFromMediaItemID = null;
        // With neither a source card nor a source item, the result equals a plain None choice,
        // compared by record equality.
        Assert.Equal(new StartImagePromptChoice(StartImagePromptKind.None), StartImagePrompt.Decide(board, card, rows));
    }

    [Fact]
    public void Missing_prop_images_are_listed_in_card_order()
    {
        var (board, _, card) = Board();
        // At first the prop has an image but its state has none, so only the stated reference is
        // listed. The plain reference is covered by the prop's image.
        Assert.Equal(["Block house, state Finished"], KeyframeReferenceImages.MissingPropImages(board, card));
        // Now the state has an image and the prop does not, so only the plain reference is listed.
        // The entries follow the order of the card's props.
        board.Props[0].ImageMediaItemID = null;
        board.Props[0].States[0].ImageMediaItemID = Guid.NewGuid();
        Assert.Equal(["Block house"], KeyframeReferenceImages.MissingPropImages(board, card));
    }
}
