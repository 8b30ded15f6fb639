/*
 * Drives MomentScheduler, which decides on each call whether a scripted moment fires during a
 * night. StartNight must come before Consider. Consider checks the night state, warmup, the
 * per-night budget and the gap since the last fire, then picks an option by a weighted roll.
 * ConsiderOwed ignores warmup and the gap but still gives way to an active hunt.
 */
using Overtime.Logic;
using Xunit;

namespace Overtime.Tests.Helpers;

public class MomentSchedulerTests
{
    /// <summary>
    /// Two options weighted 1 and 3. Roll 0 picks "a" and roll 0.3 picks "b".
    /// </summary>
    private static List<MomentOption> Options() => new() { new MomentOption("a", 1), new MomentOption("b", 3) };

    /// <summary>
    /// Every helper scheduler uses ScareLevel.More and starts night 5 with a bonus of 0 and a pace
    /// of 1.0.
    /// </summary>
    private static MomentScheduler Started(int budget = 2, int gap = 120)
    {
        var scheduler = new MomentScheduler(MomentPlan.For(ScareLevel.More, budget, gap), "test");
        scheduler.StartNight(5, 0, 1.0);
        return scheduler;
    }

    /// <summary>
    /// At 300 s, a night that is not running, an open report or an active hunt each holds the
    /// moment back. At 10 s the night is still in warmup. Only a running night with none of these
    /// fires.
    /// </summary>
    [Theory]
    [InlineData(300f, false, false, false, MomentOutcome.NightNotRunning)]
    [InlineData(300f, true, false, true, MomentOutcome.ReportShowing)]
    [InlineData(300f, true, true, false, MomentOutcome.HuntActive)]
    [InlineData(10f, true, false, false, MomentOutcome.InWarmup)]
    [InlineData(300f, true, false, false, MomentOutcome.Fired)]
    public void Consider_holds_back_outside_a_running_night(float seconds, bool running, bool hunt, bool report, MomentOutcome expected)
    {
        var decision = Started().Consider(new NightMoment(seconds, running, hunt, report), Options(), 0f);
        Assert.Equal(expected, decision.Outcome);
    }

    [Fact]
    public void Budget_and_gap_spread_the_moments_over_the_night()
    {
        // Budget 2, gap 120. A moment fires at 100. At 200 only 100 s have passed, so it is
        // refused. At 220 exactly 120 s have passed, so it fires. At 900 both moments are spent.
        var scheduler = Started(budget: 2, gap: 120);
        Assert.Equal(MomentOutcome.Fired, scheduler.Consider(new NightMoment(100f, true, false, false), Options(), 0f).Outcome);
        Assert.Equal(MomentOutcome.GapNotElapsed, scheduler.Consider(new NightMoment(200f, true, false, false), Options(), 0f).Outcome);
        Assert.Equal(MomentOutcome.Fired, scheduler.Consider(new NightMoment(220f, true, false, false), Options(), 0f).Outcome);
        Assert.Equal(MomentOutcome.BudgetSpent, scheduler.Consider(new NightMoment(900f, true, false, false), Options(), 0f).Outcome);
        Assert.Equal(2, scheduler.Fired);

        // A new night starts the count and the gap again, with its bonus on top of the budget.
        scheduler.StartNight(6, 1, 1.0);
        Assert.Equal(0, scheduler.Fired);
        // It fires at 100 right after the new night starts, so the last fire at 220 no longer
        // counts against the gap.
        Assert.Equal(MomentOutcome.Fired, scheduler.Consider(new NightMoment(100f, true, false, false), Options(), 0f).Outcome);
    }

    [Fact]
    public void Owed_moments_skip_warmup_and_gap_but_not_the_hunt()
    {
        var scheduler = Started();
        // Owed moments fire at 5 s and again at 6 s, inside warmup and with no gap between them.
        Assert.Equal(MomentOutcome.Fired, scheduler.ConsiderOwed(new NightMoment(5f, true, false, false), Options(), 0f).Outcome);
        Assert.Equal(MomentOutcome.Fired, scheduler.ConsiderOwed(new NightMoment(6f, true, false, false), Options(), 0f).Outcome);
        // A fresh scheduler with a hunt active still refuses an owed moment.
        Assert.Equal(MomentOutcome.HuntActive, Started().ConsiderOwed(new NightMoment(5f, true, true, false), Options(), 0f).Outcome);
    }

    [Theory]
    [InlineData(0.0f, "a")]
    [InlineData(0.3f, "b")]
    public void The_roll_picks_by_weight(float roll, string expected)
    {
        Assert.Equal(expected, Started().Consider(new NightMoment(300f, true, false, false), Options(), roll).MomentId);
    }

    [Fact]
    public void Nothing_weighted_or_a_plan_turned_off_fires_nothing()
    {
        // An option with weight 0 is never eligible, so the roll has nothing to land on.
        var empty = new List<MomentOption> { new MomentOption("x", 0) };
        Assert.Equal(MomentOutcome.NothingEligible, Started().Consider(new NightMoment(300f, true, false, false), empty, 0f).Outcome);

        // ScareLevel.Off disables the plan even with a budget of 5 and a bonus of 3.
        var off = new MomentScheduler(MomentPlan.For(ScareLevel.Off, 5, 60), "off");
        off.StartNight(5, 3, 1.0);
        Assert.Equal(MomentOutcome.Disabled, off.Consider(new NightMoment(300f, true, false, false), Options(), 0f).Outcome);
    }

    [Fact]
    public void Pace_shrinks_the_gap()
    {
        // A pace of 1/3 shrinks the 120 s gap to 40 s. After a fire at 100, a call at 141 is 41 s
        // later and fires.
        var scheduler = Started(budget: 3, gap: 120);
        scheduler.StartNight(5, 0, 1 / 3d);
        scheduler.Consider(new NightMoment(100f, true, false, false), Options(), 0f);
        Assert.Equal(MomentOutcome.Fired, scheduler.Consider(new NightMoment(141f, true, false, false), Options(), 0f).Outcome);
    }
}
