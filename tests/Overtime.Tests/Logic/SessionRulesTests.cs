/*
 * Tests session rules that depend on settings or player state. TutorialSkip decides from a mode
 * and every player's tutorial history, and MicPlan turns microphone settings into a recorder
 * state. WaitLinePlacement fits a line of text around other boxes, and EventRoller with
 * TransientEventLedger governs which events may come up. NightCurve, NightTally and WatchdogReport
 * cover extra customers, consequence bookkeeping and a description of what holds the player.
 */
using Overtime.Logic;
using Xunit;

namespace Overtime.Tests.Logic;

public class SessionRulesTests
{
    /// <summary>
    /// Veteran has a high count and every flag set, and Newcomer has none. A null history stands
    /// for a player who never reported one.
    /// </summary>
    private static readonly TutorialHistory Veteran = new(13, true, true, true);
    private static readonly TutorialHistory Newcomer = new(1, false, false, false);

    /// <summary>
    /// Index 0 is the local player and every other index is a greeted peer, so player 1 in the
    /// reasons is the first guest.
    /// </summary>
    private static List<PlayerTutorialRecord> Players(params TutorialHistory?[] histories) =>
        histories.Select((h, i) => new PlayerTutorialRecord(i, h, i == 0 ? PeerReach.Local : PeerReach.Greeted)).ToList();

    /// <summary>
    /// Always skips even with a new guest, and Off never skips. ReturningPlayers skips only when
    /// every player is past the tutorial. Night 3 has no car tutorial, so nothing is skipped there.
    /// </summary>
    [Theory]
    [InlineData(TutorialSkipMode.Always, 4, false, true, "Skip Tutorials is Always")]
    [InlineData(TutorialSkipMode.Off, 4, true, false, "Skip Tutorials is Off")]
    [InlineData(TutorialSkipMode.ReturningPlayers, 4, true, true, "every player")]
    [InlineData(TutorialSkipMode.ReturningPlayers, 4, false, false, "player 1 has not been past it")]
    [InlineData(TutorialSkipMode.ReturningPlayers, 3, true, false, "no such tutorial")]
    public void The_car_tutorial_is_skipped_only_as_the_mode_and_histories_allow(TutorialSkipMode mode, int night, bool guestFinished, bool skip, string reason)
    {
        var verdict = TutorialSkip.Decide(mode, TutorialKind.Car, night, false, Players(Veteran, guestFinished ? Veteran : Newcomer), true);

        Assert.Equal(skip, verdict.Skip);
        Assert.Contains(reason, verdict.Reason);
    }

    [Fact]
    public void A_player_who_never_said_or_a_silent_channel_keeps_the_tutorial()
    {
        // A null history makes that player count as new. With the last argument false, the
        // tutorial is kept even when only a veteran is present.
        Assert.Contains("counts as new", TutorialSkip.Decide(TutorialSkipMode.ReturningPlayers, TutorialKind.NightOne, 1, false, Players(Veteran, null), true).Reason);
        Assert.False(TutorialSkip.Decide(TutorialSkipMode.ReturningPlayers, TutorialKind.NightOne, 1, false, Players(Veteran), false).Skip);
        // Unknown text falls back to ReturningPlayers, and matching trims spaces and ignores case.
        Assert.Equal(TutorialSkipMode.ReturningPlayers, TutorialSkip.ParseMode("nonsense"));
        Assert.Equal(TutorialSkipMode.Always, TutorialSkip.ParseMode(" always "));
    }

    [Fact]
    public void Studio_mic_off_keeps_the_games_recorder_and_on_takes_the_chosen_values()
    {
        var game = new MicState(48000, 20000, 30000, true);

        // A null settings object leaves the game's recorder untouched, with neither tuning nor
        // processing.
        var off = MicPlan.For(null, game);
        var on = MicPlan.For(new MicSettings(true, 900000, "24000", "10", true, false, true, false, false), game);
        var badChoice = MicPlan.For(new MicSettings(true, 64000, "44100", "25", false, false, false, false, false), game);

        Assert.Equal((game, false, false), (off.Recorder, off.Tuned, off.Processing));
        // With the settings on, 24000 and 10 come through as 24000 and 10000, and the bitrate of
        // 900000 is capped at 510000.
        Assert.Equal(new MicState(24000, 10000, 510000, false), on.Recorder);
        Assert.Equal("WebRTC high pass", on.DescribeProcessing());
        // Choices that are not accepted keep the game's values for those fields, while the bitrate
        // of 64000 is still taken.
        Assert.Equal(new MicState(48000, 20000, 64000, true), badChoice.Recorder);
        // With the flag true, the code 2048 becomes 2049, and with it false the code is returned
        // unchanged.
        Assert.Equal(2049, MicPlan.ApplicationFor(true, 2048));
        Assert.Equal(2048, MicPlan.ApplicationFor(false, 2048));
    }

    [Fact]
    public void A_hanging_line_goes_below_then_above_then_shrinks_then_hides()
    {
        var anchor = new UiBox(0, 100, 100, 120);
        var room = new UiBox(-500, 0, 500, 300);
        var card = new UiBox(-10, 95, 110, 125);

        // The card overlaps the anchor, but the space below the card is free, so the line goes
        // below.
        Assert.Equal(LineSide.Below, WaitLinePlacement.Place(anchor, LineAlign.Center, 80, 20, [card], room).Side);

        var under = new UiBox(0, 60, 100, 95);
        // under fills the space beneath the card, so the line moves above at full scale.
        var placed = WaitLinePlacement.Place(anchor, LineAlign.Center, 80, 20, [card, under], room);
        Assert.Equal((LineSide.Above, 1f), (placed.Side, placed.Scale));
        Assert.Equal(133f, placed.CenterY);

        // tight leaves less vertical room than the line needs, so it stays below at a scale near
        // 0.85. A room narrower still hides it.
        var tight = new UiBox(-500, 80, 500, 135);
        var shrunk = WaitLinePlacement.Place(anchor, LineAlign.Center, 80, 20, [card], tight);
        Assert.Equal(LineSide.Below, shrunk.Side);
        Assert.InRange(shrunk.Scale, 0.84f, 0.851f);
        Assert.Equal(LineSide.Hidden, WaitLinePlacement.Place(anchor, LineAlign.Center, 80, 20, [card], new UiBox(-500, 90, 500, 130)).Side);
    }

    [Fact]
    public void Reprises_fit_from_their_first_night_and_a_spent_one_time_event_drops_out()
    {
        var ledger = new TransientEventLedger();
        var catalogue = EventCatalogue.FromAtlas(int.MaxValue, 0);

        // Event 3 is not eligible on night 5 but is on night 6.
        Assert.DoesNotContain(EventRoller.Eligible(catalogue, 5, ledger), spec => spec.EventIndex == 3);
        var onSix = EventRoller.Eligible(catalogue, 6, ledger);
        Assert.Contains(onSix, spec => spec.EventIndex == 3);

        // The picker always takes the first option. Rolling the event marks it spent, after which
        // it drops out of night 6's list.
        var picked = EventRoller.RollForNight(catalogue.Where(spec => spec.EventIndex == 3), 6, ledger, _ => 0);
        Assert.True(ledger.IsSpent(picked.Id));
        Assert.DoesNotContain(EventRoller.Eligible(catalogue, 6, ledger), spec => spec.EventIndex == 3);
    }

    [Fact]
    public void Extra_customers_a_night_run_as_the_settings_help_says() =>
        Assert.Equal([1, 2, 2, 3, 3, 3, 4], Enumerable.Range(1, 7).Select(NightCurve.ExtraCustomers));

    [Fact]
    public void A_shot_after_a_serve_replaces_it_and_a_second_shot_does_not()
    {
        var tally = new NightTally(4);

        // Note returns whether the event was recorded. A shot after a serve replaces it, a later
        // shot of another kind is refused, and one event remains.
        Assert.True(tally.Note(1, Consequence.ServedClean, "206", "Craig Harrelson"));
        Assert.True(tally.Note(1, Consequence.HumanKilled, "206", "Craig Harrelson"));
        Assert.False(tally.Note(1, Consequence.ThiefKilled, "206", "Craig Harrelson"));
        Assert.Equal(Consequence.HumanKilled, Assert.Single(tally.Events).Kind);
    }

    [Theory]
    [InlineData(false, false, false, "no local player")]
    [InlineData(true, true, false, "in dialogue")]
    [InlineData(true, true, true, "at a shelf")]
    public void The_watchdog_reads_what_holds_the_player(bool live, bool cameraLocked, bool shelf, string doing)
    {
        // Only live, shelf and cameraLocked vary. The last two rows show that a shelf wins over
        // the camera lock.
        var hold = new PlayerHold(true, live, false, false, false, shelf, false, cameraLocked, false, false, false, false, null);

        Assert.Equal(doing, WatchdogReport.Doing(hold, false, false));
    }
}
