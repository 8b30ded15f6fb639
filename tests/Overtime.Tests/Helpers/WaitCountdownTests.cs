/*
 * Tests WaitCountdown, which watches a shared wait: it starts counting when the first player is
 * done and then names the stragglers to push. It also tests WaitAttribution, which builds seats
 * from counts. Observe is called repeatedly with the time and the current seats. The countdown
 * runs while some players are done and others are not, and stops once all are done.
 */
using Overtime.Logic;
using Xunit;

namespace Overtime.Tests.Helpers;

public class WaitCountdownTests
{
    /// <summary>
    /// Seats are built from (id, done, away) tuples.
    /// </summary>
    private static List<WaitSeat> Seats(params (int Id, bool Done, bool Away)[] seats) =>
        seats.Select(s => new WaitSeat(s.Id, s.Done, s.Away)).ToList();

    [Fact]
    public void Counts_from_the_first_done_and_pushes_the_rest_when_time_is_up()
    {
        // Observe takes the time, the seats, the limit in seconds and whether it may push.
        var countdown = new WaitCountdown(WaitKind.Bus, false);
        Assert.Equal(WaitVerdict.Idle, countdown.Observe(0f, Seats((1, false, false), (2, false, false)), 30, true));
        Assert.False(countdown.Running);

        // Counting starts at 10, when player 1 finishes, and player 2 is the straggler. At 15 with
        // a 30 s limit, 25 s remain.
        Assert.Equal(WaitVerdict.Counting, countdown.Observe(10f, Seats((1, true, false), (2, false, false)), 30, true));
        Assert.Equal(10f, countdown.StartedAt);
        Assert.Equal(new[] { 2 }, countdown.Stragglers);
        Assert.Equal(25f, countdown.Remaining(15f, 30));

        // At 40, 30 s after the start, the limit is reached and player 2 is named to push.
        Assert.Equal(WaitVerdict.Push, countdown.Observe(40f, Seats((1, true, false), (2, false, false)), 30, true));
        Assert.Equal(new[] { 2 }, countdown.ToPush);
        // A push that has not taken yet is not repeated every look.
        Assert.Equal(WaitVerdict.Counting, countdown.Observe(41f, Seats((1, true, false), (2, false, false)), 30, true));
        // At 41 there is no push, but at 46, 6 s after the push at 40, player 2 is pushed again.
        Assert.Equal(WaitVerdict.Push, countdown.Observe(46f, Seats((1, true, false), (2, false, false)), 30, true));

        // When everyone is done, the countdown goes idle and stops running.
        Assert.Equal(WaitVerdict.Idle, countdown.Observe(47f, Seats((1, true, false), (2, true, false)), 30, true));
        Assert.False(countdown.Running);
    }

    [Fact]
    public void Nobody_away_is_waited_on()
    {
        var countdown = new WaitCountdown(WaitKind.Report, false);
        // Player 2 is away, so it is pushed at once and is not counted as a straggler.
        var verdict = countdown.Observe(5f, Seats((1, true, false), (2, false, true), (3, true, false)), 45, true);
        Assert.Equal(WaitVerdict.Push, verdict);
        Assert.Equal(new[] { 2 }, countdown.ToPush);
        Assert.Empty(countdown.Stragglers);
    }

    [Theory]
    [InlineData(true, false)]
    [InlineData(false, true)]
    public void Solo_never_counts_and_a_count_that_may_not_push_only_counts(bool solo, bool running)
    {
        // Solo never starts counting. Without permission to push, a shared countdown keeps running
        // at 200 s, well past its 10 s limit.
        var countdown = new WaitCountdown(WaitKind.Paper, solo);
        var verdict = countdown.Observe(100f, Seats((1, true, false), (2, false, false)), 10, mayPush: false);
        countdown.Observe(200f, Seats((1, true, false), (2, false, false)), 10, mayPush: false);
        Assert.NotEqual(WaitVerdict.Push, verdict);
        Assert.Equal(running, countdown.Running);
    }

    [Fact]
    public void Attribution_hands_unnamed_completions_to_players_still_here()
    {
        // A count of 2 done includes the named player 4, so one more completion is handed out.
        // Player 1 is passed over by the predicate, and player 2 takes it.
        var seats = WaitAttribution.FromCount(new List<int> { 1, 2, 3, 4 }, new HashSet<int> { 4 }, new HashSet<int>(), 2, id => id == 1);
        Assert.Equal(new[] { 2, 4 }, seats.Where(s => s.Done).Select(s => s.PlayerId));
        // With the same first two arguments, 3 gives one push owed and 5 gives none.
        Assert.Equal(1, WaitAttribution.PushesOwed(3, 4, 3));
        Assert.Equal(0, WaitAttribution.PushesOwed(3, 4, 5));
    }
}
