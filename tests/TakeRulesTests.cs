/*
 * Checks the pure take and review rules one group at a time, each nested class covering one rule
 * set: verdicts from findings, dismissing and restoring findings, ranking takes, numbering a new
 * take, moving a supplied-file card's stills onto its file slot, building review packets and
 * parsing the clip-checker's JSON report. The static helpers at the top build findings, reviews,
 * measures and media rows. Every test builds its own storyboard and rows from them, so no state is
 * shared and the tests can run in any order.
 */
using TELTATRO.VideoProducerContext.Core.Domain.MediaItems.Logic;
using TELTATRO.VideoProducerContext.Core.Domain.MediaItems.Model;
using TELTATRO.VideoProducerContext.Core.Domain.Presentations.Model;
using TELTATRO.VideoProducerContext.Core.Domain.Storyboards.Model;

namespace TELTATRO.VideoProducerContext.Tests;

/// <summary>The take and review rules: verdicts, "Not a problem" marks, ranking, numbering, the supplied-file move,
/// review packets and the clip-checker's report.</summary>
public class TakeRulesTests
{
    /// <summary>
    /// Every review and dismissal uses this fixed moment, so `DismissedAt` values can be compared
    /// exactly with `Assert.Equal`.
    /// </summary>
    private static readonly DateTimeOffset Monday = new(2025, 3, 3, 9, 0, 0, TimeSpan.Zero);

    /// <summary>
    /// The default text lets two calls build findings that compare equal by value, which the
    /// `Counting` assertion below relies on.
    /// </summary>
    private static ReviewFinding Major(string text = "hand melts") => new(FindingSeverity.Major, 1.5, text);

    private static ReviewFinding Minor(string text = "soft focus") => new(FindingSeverity.Minor, null, text);

    /// <summary>
    /// The stored verdict is worked out once, at creation, from all the findings passed in. The
    /// findings are spread into a fresh collection rather than the params array being kept.
    /// </summary>
    private static TakeReview Review(ClipMeasures? measures, params ReviewFinding[] findings) =>
        new(TakeReviewRules.VerdictOf(findings), [.. findings], measures, Monday);

    /// <summary>
    /// Only motion and motion peak vary between calls, since those are what ranking uses to break
    /// ties. The other measures are fixed plausible values.
    /// </summary>
    private static ClipMeasures Measured(double motion, double peak) =>
        new() { DurationSeconds = 5, Frames = 120, FramesPerSecond = 24, Width = 1280, Height = 720, Motion = motion, MotionPeak = peak };

    /// <summary>
    /// With no target the row has no take at all. The number only matters when a target is given.
    /// </summary>
    private static MediaItem Row(string path, TakeTarget? target = null, int number = 0) =>
        new() { _id = Guid.NewGuid(), RelativePath = path, Take = target is null ? null : new MediaTake(target, number) };

    public class Verdicts
    {
        [Fact]
        public void A_major_finding_makes_fix_first_and_minors_alone_pass()
        {
            // The order of findings does not matter: one major anywhere is enough for `FixFirst`,
            // while any number of minors alone still passes.
            Assert.Equal(ReviewVerdict.FixFirst, TakeReviewRules.VerdictOf([Minor(), Major()]));
            Assert.Equal(ReviewVerdict.Pass, TakeReviewRules.VerdictOf([Minor(), Minor("flicker")]));
        }

        [Fact]
        public void A_dismissed_major_no_longer_counts()
        {
            // `with` copies the record with a dismissal date set. The finding stays in the list
            // but should stop counting.
            var review = Review(null, Major() with { DismissedAt = Monday }, Minor());

            Assert.Equal(ReviewVerdict.Pass, TakeReviewRules.VerdictOf(review.Findings));
            Assert.Equal(ReviewVerdict.Pass, TakeReviewRules.VerdictNow(review));
            // Only the undismissed minor is left, and it matches a freshly built `Minor()` through
            // record value equality.
            Assert.Equal([Minor()], TakeReviewRules.Counting(review));
        }
    }

    public class DismissAndRestore
    {
        [Fact]
        public void Dismiss_dates_the_finding_changes_the_verdict_now_but_not_the_stored_one()
        {
            var review = Review(null, Minor(), Major());

            // Index 1 is the major, so dismissing it leaves only the minor counting.
            var dismissed = TakeReviewRules.Dismiss(review, 1, Monday);

            Assert.Equal(Monday, dismissed.Findings[1].DismissedAt);
            Assert.Null(dismissed.Findings[0].DismissedAt);
            // `Dismiss` leaves the stored verdict as it was, while `VerdictNow` recomputes it
            // without the dismissed major.
            Assert.Equal(ReviewVerdict.FixFirst, dismissed.Verdict);
            Assert.Equal(ReviewVerdict.Pass, TakeReviewRules.VerdictNow(dismissed));
            // `Dismiss` returns a new review, and the one it was given keeps its undated finding.
            Assert.Null(review.Findings[1].DismissedAt);
        }

        [Fact]
        public void Restore_makes_a_dismissed_finding_count_again_and_leaves_one_not_dismissed()
        {
            var review = Review(null, Major() with { DismissedAt = Monday }, Minor());

            var restored = TakeReviewRules.Restore(review, 0);
            // Restoring a finding that was never dismissed changes nothing.
            var untouched = TakeReviewRules.Restore(review, 1);

            Assert.Null(restored.Findings[0].DismissedAt);
            Assert.Equal(ReviewVerdict.FixFirst, TakeReviewRules.VerdictNow(restored));
            Assert.Equal(review.Findings, untouched.Findings);
        }

        /// <summary>
        /// -1 and 2 lie just outside the two findings' valid indexes 0 and 1.
        /// </summary>
        [Theory]
        [InlineData(-1)]
        [InlineData(2)]
        public void A_bad_index_is_out_of_range(int index)
        {
            var review = Review(null, Major(), Minor());

            Assert.Throws<ArgumentOutOfRangeException>(() => TakeReviewRules.Dismiss(review, index, Monday));
            Assert.Throws<ArgumentOutOfRangeException>(() => TakeReviewRules.Restore(review, index));
        }
    }

    public class Ranking
    {
        private static List<Guid> Ranked(params RankedTake[] takes) =>
            [.. TakeRanking.Rank(takes).Select(take => take.MediaItemID)];

        private static RankedTake Take(TakeReview review) => new(Guid.NewGuid(), review);

        [Fact]
        public void Fewest_majors_first_then_fewest_minors()
        {
            var twoMinors = Take(Review(null, Minor(), Minor()));
            var oneMajor = Take(Review(null, Major()));
            var oneMinor = Take(Review(null, Minor()));

            // Expected order by (majors, minors): oneMinor (0,1), then twoMinors (0,2), then
            // oneMajor (1,0). A single major outweighs any number of minors.
            Assert.Equal([oneMinor.MediaItemID, twoMinors.MediaItemID, oneMajor.MediaItemID], Ranked(oneMajor, twoMinors, oneMinor));
        }

        [Fact]
        public void A_dismissed_major_is_not_penalised()
        {
            var dismissed = Take(Review(null, Major() with { DismissedAt = Monday }));
            var minor = Take(Review(null, Minor()));

            // The dismissed major counts as zero, so (0,0) ranks ahead of the minor's (0,1).
            Assert.Equal([dismissed.MediaItemID, minor.MediaItemID], Ranked(minor, dismissed));
        }

        [Fact]
        public void Ties_go_to_the_lower_motion_peak_then_motion_and_unmeasured_takes_last()
        {
            var unmeasured = Take(Review(null));
            var jumpy = Take(Review(Measured(0.02, 0.40)));
            var busier = Take(Review(Measured(0.05, 0.10)));
            var calm = Take(Review(Measured(0.02, 0.10)));

            // None of these takes has findings, so measures decide. Peak comes first: 0.10 beats
            // 0.40. The two with peak 0.10 are then split by motion, 0.02 before 0.05. A take with
            // no measures goes last.
            Assert.Equal([calm.MediaItemID, busier.MediaItemID, jumpy.MediaItemID, unmeasured.MediaItemID],
                Ranked(unmeasured, jumpy, busier, calm));
        }

        [Fact]
        public void Equal_takes_keep_their_order()
        {
            var first = Take(Review(Measured(0.02, 0.10)));
            var second = Take(Review(Measured(0.02, 0.10)));

            // Identical takes come out in input order, so the ranking must be stable.
            Assert.Equal([first.MediaItemID, second.MediaItemID], Ranked(first, second));
        }
    }

    public class Numbering
    {
        [Fact]
        public void The_next_take_follows_the_highest_on_that_target_only()
        {
            var card = new Keyframe { _id = Guid.NewGuid(), ClipQuality = ClipQuality.Draft };
            var storyboard = new Storyboard { Keyframes = [card] };
            var clip = new TakeTarget(TakeTargetKind.Clip, card._id);
            List<MediaItem> rows =
            [
                Row("a.mp4", clip, 1), Row("b.mp4", clip, 3), Row("c.png", new TakeTarget(TakeTargetKind.Keyframe, card._id), 7), Row("d.png"),
            ];

            var take = TakeRecords.Linked(storyboard, clip, rows);

            // Next number is 3 + 1 = 4, taken from the clip target's highest take and ignoring the
            // keyframe's 7.
            Assert.Equal(4, take.Number);
            Assert.Equal(clip, take.Target);
            // The card's `Draft` clip quality shows up on the new take as `IsDraft`.
            Assert.True(take.IsDraft);
            // A target that has no takes starts numbering at 1.
            Assert.Equal(1, TakeRecords.Linked(storyboard, new TakeTarget(TakeTargetKind.Clip, Guid.NewGuid()), rows).Number);
        }
    }

    public class StartImageMove
    {
        [Fact]
        public void A_supplied_file_cards_start_image_and_its_takes_move_onto_the_file_slot()
        {
            var card = new Keyframe { _id = Guid.NewGuid(), Making = KeyframeMaking.SuppliedFile };
            var start = new TakeTarget(TakeTargetKind.Keyframe, card._id);
            var file = new TakeTarget(TakeTargetKind.Clip, card._id);
            var oldFile = Row("old.mp4", file, 2);
            var later = Row("still-b.png", start, 5);
            var earlier = Row("still-a.png", start, 1);
            // The card's start image is the later still, number 5.
            card.ImageMediaItemID = later._id;
            var storyboard = new Storyboard { Keyframes = [card] };

            var moved = SuppliedFileStills.MoveToLinkedFile(storyboard, [card._id], [oldFile, later, earlier]);

            var saved = Assert.Single(moved.Cards);
            Assert.Equal(later._id, saved.AssetMediaItemID);
            Assert.Null(saved.ImageMediaItemID);
            // The card object passed in keeps its start image. The saved card in `moved.Cards` is
            // a changed copy that holds it as the asset instead.
            Assert.Equal(later._id, card.ImageMediaItemID);
            // The file slot already has take 2, so the stills are renumbered after it in their old
            // order: `earlier` (1) becomes 3 and `later` (5) becomes 4.
            Assert.Equal(
                [(earlier._id, new MediaTake(file, 3)), (later._id, new MediaTake(file, 4))],
                moved.Takes.Select(change => (change.MediaItemID, change.Take)));
        }

        [Fact]
        public void A_generated_card_or_one_without_a_start_image_does_not_move()
        {
            var generated = new Keyframe { _id = Guid.NewGuid(), Making = KeyframeMaking.Generated, ImageMediaItemID = Guid.NewGuid() };
            // This card has no start image, so there is nothing to move even though its id is
            // passed in.
            var empty = new Keyframe { _id = Guid.NewGuid(), Source = KeyframeSource.ScreenRecording };
            var storyboard = new Storyboard { Keyframes = [generated, empty] };

            var moved = SuppliedFileStills.MoveToLinkedFile(storyboard, [generated._id, empty._id], []);

            Assert.Empty(moved.Cards);
            Assert.Empty(moved.Takes);
        }
    }

    public class Packets
    {
        private static (Storyboard Storyboard, MediaTake Take, MediaItem Row) ClipTake()
        {
            // With the camera movement "Static tripod", the packet built below reports `LockedOff`
            // as true.
            var card = new Keyframe { _id = Guid.NewGuid(), Label = "Door opens", Prompt = "A red door", CameraMovement = "Static tripod" };
            var row = Row("clips/door.mp4", new TakeTarget(TakeTargetKind.Clip, card._id), 2);
            return (new Storyboard { Keyframes = [card] }, row.Take!, row);
        }

        [Fact]
        public void The_packet_names_the_takes_own_file_and_the_shot()
        {
            var (storyboard, take, row) = ClipTake();

            // Another row sits on the same target as take 1. The packet must pick the row whose
            // take number matches, 2, and use its path.
            var packet = ReviewPackets.For(storyboard, take, [Row("clips/other.mp4", take.Target, 1), row]);

            Assert.Equal(ReviewSubjectKind.Clip, packet.Kind);
            Assert.Equal(row._id, packet.MediaItemID);
            Assert.Equal("clips/door.mp4", packet.SubjectPath);
            Assert.Equal("Door opens", packet.Shot);
            Assert.Contains("A red door", packet.ShotText);
            Assert.True(packet.LockedOff);
        }

        [Fact]
        public void A_take_whose_file_is_gone_is_refused()
        {
            var (storyboard, take, row) = ClipTake();
            // A row that is still listed but marked missing is refused the same way as a row that
            // is absent.
            row.IsMissing = true;

            Assert.Throws<InvalidOperationException>(() => ReviewPackets.For(storyboard, take, [row]));
            Assert.Throws<InvalidOperationException>(() => ReviewPackets.For(storyboard, take, []));
        }

        [Fact]
        public void A_take_whose_shot_is_gone_is_refused()
        {
            var (_, take, row) = ClipTake();

            // An empty storyboard lacks the card the take points at, so no shot can be found for
            // it.
            Assert.Throws<InvalidOperationException>(() => ReviewPackets.For(new Storyboard(), take, [row]));
        }
    }

    public class ClipReports
    {
        [Fact]
        public void Parse_reads_the_checkers_report()
        {
            // The raw string literal holds the checker's camelCase JSON. `faults` arrives as a
            // list of messages.
            var measures = ClipMeasures.Parse(
                """{"durationSeconds":4.5,"frames":108,"framesPerSecond":24,"width":1920,"height":1080,"motion":0.03,"motionPeak":0.2,"faults":["A flash at 2.1 s."]}""");

            Assert.Equal(108, measures.Frames);
            Assert.Equal(4.5, measures.DurationSeconds);
            Assert.Equal(0.2, measures.MotionPeak);
            Assert.Equal(["A flash at 2.1 s."], measures.Faults);
        }

        [Theory]
        [InlineData("not json")]
        [InlineData("""{"width":640}""")]
        public void Parse_refuses_junk(string report) =>
            Assert.Throws<FormatException>(() => ClipMeasures.Parse(report));
    }
}
