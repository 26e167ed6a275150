/*
 * Checks the pure storyboard rules on storyboards built in memory, with no store involved. Covered
 * are animatic approval and its change list, music cue and hit timing, running-time format,
 * made-from status, music-hit and prop-name refusals, and credit budgets and the ledger. Two tests
 * also check that status enums serialise as camel-case JSON strings under VideoProducerHttpJson.
 * The Card and Board helpers give each card a sequence, a length and a scene. Without a label, a
 * card's shot name in the brief is its sequence.
 */
using System.Text.Json;
using TELTATRO.VideoProducerContext.Core.Domain.MediaItems.Model;
using TELTATRO.VideoProducerContext.Core.Domain.Storyboards.Logic;
using TELTATRO.VideoProducerContext.Core.Domain.Storyboards.Model;
using TELTATRO.VideoProducerContext.Core.Http;

namespace TELTATRO.VideoProducerContext.Tests;

public class StoryboardRulesTests
{
    /// <summary>
    /// Cards default to scene 1. Their order in the film comes from sequence, not from list
    /// position.
    /// </summary>
    private static Keyframe Card(int sequence, double seconds, int scene = 1, string? captions = null) =>
        new() { _id = Guid.NewGuid(), Sequence = sequence, DurationSeconds = seconds, SceneNumber = scene, Captions = captions };

    private static Storyboard Board(params Keyframe[] cards) => new() { _id = Guid.NewGuid(), Keyframes = [.. cards] };

    // Animatic

    [Fact]
    public void Animatic_names_each_change_since_approval_and_a_newer_build_does_not_count()
    {
        Keyframe kept = Card(1, 5, captions: "Top: Meet Dez"), retimed = Card(2, 4), removed = Card(3, 3);
        var storyboard = Board(kept, retimed, removed);
        // Building version 3 after approving version 2 leaves the status Approved, so only changes
        // to the cards mark it out of date.
        AnimaticApprovalRules.RecordBuilt(storyboard, 2);
        AnimaticApprovalRules.Approve(storyboard, 2);
        AnimaticApprovalRules.RecordBuilt(storyboard, 3);
        Assert.Equal(AnimaticStatus.Approved, AnimaticState.For(storyboard).Status);

        // Four kinds of change since approval: a new length, new caption text, a removed card and
        // an added card.
        retimed.DurationSeconds = 6.5;
        kept.Captions = "Top: Meet Dez Ray";
        storyboard.Keyframes.Remove(removed);
        var added = Card(4, 2);
        storyboard.Keyframes.Add(added);

        var state = AnimaticState.For(storyboard);
        Assert.Equal(AnimaticStatus.OutOfDate, state.Status);
        // Version is the approved build (2) and BuiltVersion the newest (3).
        Assert.Equal((2, 3), (state.Version!.Value, state.BuiltVersion!.Value));
        // Changes to cards still present come first, in card order, then added cards, then removed
        // ones.
        Assert.Equal(
            [
                (AnimaticChangeKind.CaptionChanged, kept._id),
                (AnimaticChangeKind.Retimed, retimed._id),
                (AnimaticChangeKind.Added, added._id),
                (AnimaticChangeKind.Removed, removed._id),
            ],
            state.Changes.Select(change => (change.Kind, change.KeyframeID)));
        Assert.Contains("from 4 to 6.5 seconds", state.Changes[1].Words);
        Assert.Contains(state.Changes[1].Words, state.Line());
        Assert.Equal("\"outOfDate\"", JsonSerializer.Serialize(state.Status, VideoProducerHttpJson.Apply(new JsonSerializerOptions())));
    }

    [Fact]
    public void Animatic_refuses_a_version_below_1_and_an_approval_past_the_newest_build()
    {
        var storyboard = Board(Card(1, 5));
        // With nothing built, even version 1 cannot be approved. A built version below 1 is
        // refused.
        Assert.Throws<AnimaticRefusedException>(() => AnimaticApprovalRules.Approve(storyboard, 1));
        Assert.Throws<AnimaticRefusedException>(() => AnimaticApprovalRules.RecordBuilt(storyboard, 0));
        AnimaticApprovalRules.RecordBuilt(storyboard, 2);
        // Approval cannot go past the newest build, which is 2 here. Refused calls leave no
        // approval behind.
        Assert.Throws<AnimaticRefusedException>(() => AnimaticApprovalRules.Approve(storyboard, 3));
        Assert.Null(storyboard.AnimaticApproval);

        AnimaticApprovalRules.Approve(storyboard, 1);
        // Clearing the approval keeps the record of the newest build.
        AnimaticApprovalRules.Clear(storyboard);
        Assert.Equal(AnimaticStatus.NotApproved, AnimaticState.For(storyboard).Status);
        Assert.Equal(2, storyboard.AnimaticBuiltVersion);
    }

    // Music brief

    [Fact]
    public void Music_brief_times_cues_in_running_order_and_a_continuing_cue_spans_its_scene()
    {
        // Listed out of order: the film plays them by Sequence.
        var storyboard = Board(Card(3, 5, scene: 2), Card(1, 4, scene: 1), Card(4, 3, scene: 3), Card(2, 6, scene: 1));
        // Scene 1 runs 0 to 10 seconds (cards 1 and 2, of 4 and 6 seconds), scene 2 runs 10 to 15
        // and scene 3 runs 15 to 18. Scene 2 continues Pulse, so that cue spans 0 to 15. It takes
        // scene 2's DropsOut as its join and lists shots 1 to 3.
        storyboard.Scenes =
        [
            new() { Number = 1, MusicCue = new() { Name = "Pulse", TempoBPM = 96, Join = MusicCueJoin.CarriesThrough } },
            new() { Number = 2, MusicCue = new() { ContinuesPrevious = true, Join = MusicCueJoin.DropsOut } },
            new() { Number = 3, MusicCue = new() { Name = "Lift" } },
        ];

        var brief = MusicBrief.For(storyboard);

        Assert.Equal(18, brief.RunningSeconds);
        Assert.Collection(brief.Cues,
            pulse =>
            {
                Assert.Equal(("Pulse", 0.0, 15.0, 15.0, MusicCueJoin.DropsOut), (pulse.Name, pulse.StartSeconds, pulse.EndSeconds, pulse.LengthSeconds, pulse.Join));
                Assert.Equal([1, 2], pulse.Scenes);
                Assert.Equal(["1", "2", "3"], pulse.Shots);
            },
            lift => Assert.Equal(("Lift", 15.0, 18.0), (lift.Name, lift.StartSeconds, lift.EndSeconds)));
        Assert.False(brief.IsEmpty);
    }

    [Fact]
    public void Music_brief_puts_hits_at_film_time_and_a_hit_past_its_shot_in_hits_to_fix()
    {
        Keyframe first = Card(1, 4), second = Card(2, 6), third = Card(3, 5);
        // The hit falls 1.5 seconds into the second shot, which starts after the 4-second first
        // shot, so it lands at 5.5 seconds of film time.
        second.MusicHitSeconds = 1.5;
        second.MusicHitNote = "the handshake";
        // A hit at 7 seconds in a 5-second shot is not placed on the film. It is listed to fix,
        // with both times.
        third.MusicHitSeconds = 7;
        var brief = MusicBrief.For(Board(first, second, third));

        var hit = Assert.Single(brief.Hits);
        Assert.Equal(("2", 5.5, "the handshake"), (hit.Shot, hit.Seconds, hit.Note));
        var toFix = Assert.Single(brief.HitsToFix);
        Assert.Equal(("3", 7.0, 5.0), (toFix.Shot, toFix.HitSeconds, toFix.ShotSeconds));
        // With no scenes there are no cues. One card with no hits makes an empty brief.
        Assert.Empty(brief.Cues);
        Assert.True(MusicBrief.For(Board(first)).IsEmpty);
    }

    [Fact]
    public void Running_time_shows_tenths_only_when_needed()
    {
        // 65.46 rounds to 65.5 and shows tenths. 59.96 rounds up to a whole minute and shows none.
        Assert.Equal("1:05.5", RunningTime.Format(65.46));
        Assert.Equal("1:00", RunningTime.Format(59.96));
        Assert.Equal(10.5, RunningTime.Total(Board(Card(1, 4), Card(2, 6.5))));
    }

    // Made from

    [Fact]
    public void Made_from_state_tells_each_of_the_six_apart()
    {
        var at = new DateTimeOffset(2025, 3, 1, 12, 0, 0, TimeSpan.Zero);
        // Every image is a take made the given number of minutes after the shared instant, so
        // made-from status is decided by comparing MadeAt times.
        MediaItem Image(int minutes) => new() { _id = Guid.NewGuid(), DateCreated = at, Take = new(new(TakeTargetKind.Keyframe, Guid.Empty), 1) { MadeAt = at.AddMinutes(minutes) } };
        MediaItem sourceImage = Image(0), madeAfter = Image(5), madeBefore = Image(-5), projectImage = Image(10);
        List<MediaItem> rows = [sourceImage, madeAfter, madeBefore, projectImage];

        var source = Card(1, 5);
        source.ImageMediaItemID = sourceImage._id;
        var unmadeSource = Card(2, 5);
        var storyboard = Board(source, unmadeSource);
        Keyframe From(Guid? card = null, Guid? image = null, Guid? own = null) =>
            new() { _id = Guid.NewGuid(), MadeFromKeyframeID = card, MadeFromMediaItemID = image, ChangeFromSource = "door open", ImageMediaItemID = own };
        MadeFromStatus Of(Keyframe card) => MadeFromState.Of(storyboard, card, rows);

        Assert.Equal(MadeFromStatus.None, Of(Card(3, 5)));
        Assert.Equal(MadeFromStatus.NotMade, Of(From(card: source._id)));
        // An own image made after the source image is current. One made before the source counts
        // as the source having been replaced.
        Assert.Equal(MadeFromStatus.Current, Of(From(card: source._id, own: madeAfter._id)));
        Assert.Equal(MadeFromStatus.SourceReplaced, Of(From(card: source._id, own: madeBefore._id)));
        // A project image used as the source was made at minute 10, after the card's own image at
        // minute 5, so this also counts as replaced.
        Assert.Equal(MadeFromStatus.SourceReplaced, Of(From(image: projectImage._id, own: madeAfter._id)));
        // A source card without an image gives SourceNotMade. An unknown card or media id gives
        // SourceMissing.
        Assert.Equal(MadeFromStatus.SourceNotMade, Of(From(card: unmadeSource._id, own: madeAfter._id)));
        Assert.Equal(MadeFromStatus.SourceMissing, Of(From(card: Guid.NewGuid(), own: madeAfter._id)));
        Assert.Equal(MadeFromStatus.SourceMissing, Of(From(image: Guid.NewGuid(), own: madeAfter._id)));
        Assert.Equal("\"sourceNotMade\"", JsonSerializer.Serialize(MadeFromStatus.SourceNotMade, VideoProducerHttpJson.Apply(new JsonSerializerOptions())));
    }

    // Music hits

    [Fact]
    public void Music_hit_is_refused_past_the_shot_and_as_a_note_without_a_time()
    {
        var card = Card(1, 5);
        // A hit exactly at the shot's end is allowed; half a second past it is refused.
        card.MusicHitSeconds = 5;
        Assert.Null(MusicHits.Refusal(card));

        card.MusicHitSeconds = 5.5;
        Assert.Contains("past the end", MusicHits.Refusal(card));

        // After the hit time is cleared, a note on its own is refused for lacking a time.
        MusicHits.Clear(card);
        card.MusicHitNote = "the handshake";
        Assert.Contains("needs a hit time", MusicHits.Refusal(card));
    }

    // Prop names

    [Fact]
    public void Prop_names_need_a_name_and_are_unique_ignoring_capitals_as_are_a_props_state_names()
    {
        var house = new Prop { _id = Guid.NewGuid(), Name = "Block house" };
        var other = new Prop { _id = Guid.NewGuid(), Name = "Key" };
        var storyboard = new Storyboard { Props = [house, other] };
        // A prop is not compared with itself, so its own name does not clash.
        Assert.Null(PropNames.Refusal(storyboard, other));

        other.Name = " ";
        Assert.Contains("needs a name", PropNames.Refusal(storyboard, other));

        // Name clashes ignore case, so "BLOCK HOUSE" clashes with "Block house". The same rule
        // applies to the state names within one prop.
        other.Name = "BLOCK HOUSE";
        Assert.Contains("already a prop", PropNames.Refusal(storyboard, other));

        other.Name = "Key";
        house.States = [new() { _id = Guid.NewGuid(), Name = "Finished" }, new() { _id = Guid.NewGuid(), Name = "finished" }];
        Assert.Contains("two states", PropNames.Refusal(storyboard, house));
    }

    // Credits

    [Fact]
    public void Autopilot_levels_need_a_credit_budget()
    {
        // Both autopilot levels need a budget, and the refusal names the level. Assisted needs
        // none.
        Assert.Contains("Film autopilot", CreditBudgets.Refusal(AutomationLevel.FilmAutopilot, null));
        Assert.NotNull(CreditBudgets.Refusal(AutomationLevel.ShotAutopilot, null));
        Assert.Null(CreditBudgets.Refusal(AutomationLevel.ShotAutopilot, 200));
        Assert.Null(CreditBudgets.Refusal(AutomationLevel.Assisted, null));
    }

    [Fact]
    public void Ledger_fits_would_pass_and_never_passes_with_no_budget()
    {
        var ledger = new CreditLedger();
        // Recorded costs of 60 and 10 leave 100 - 70 = 30 of a 100 budget.
        ledger.Record(60, "draft of 1B", DateTimeOffset.UnixEpoch, 500, 440);
        ledger.Record(10, "still of 2", DateTimeOffset.UnixEpoch, 440, 430);

        Assert.Equal(30, ledger.Left(100));
        // A cost equal to what is left, 30, does not pass the budget; 31 does.
        Assert.False(ledger.WouldPass(100, 30));
        Assert.True(ledger.WouldPass(100, 31));
        // Without a budget nothing is left to report, and no cost passes.
        Assert.Null(ledger.Left(null));
        Assert.False(ledger.WouldPass(null, 1000));
    }
}
