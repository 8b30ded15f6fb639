/*
 * Tests two small gating rules. JoinRequestState decides whether a join attempt on a lobby goes
 * ahead, asks for a refresh first, or is turned away as full. SetPieceInspection grades samples
 * and two counts against a chosen set of checks, and stores a pass or fail against a night.
 * JoinRequestState remembers a refresh for a lobby until Reset, so calling Refreshed before Judge
 * changes the answer.
 */
using Overtime.Logic;
using Xunit;

namespace Overtime.Tests.Helpers;

public class GateTests
{
    /// <summary>
    /// The rows expect these results. 3 of 4 members proceeds. 4 of 4 with no earlier refresh asks
    /// for Refresh and reports refreshed as false. The same count after Refreshed(77) is rejected
    /// as full and reports refreshed as true. A limit of 0 does not block 9 members.
    /// </summary>
    [Theory]
    [InlineData(3, 4, false, JoinRequestOutcome.Proceed, false)]
    [InlineData(4, 4, false, JoinRequestOutcome.Refresh, false)]
    [InlineData(4, 4, true, JoinRequestOutcome.RejectFull, true)]
    [InlineData(9, 0, false, JoinRequestOutcome.Proceed, false)]
    public void JoinRequestState_refreshes_a_lobby_that_only_looks_full(int members, int limit, bool refreshedFirst, JoinRequestOutcome expected, bool expectRefreshed)
    {
        var state = new JoinRequestState();
        // The refresh is recorded for lobby 77, the same id that Judge is asked about below.
        if (refreshedFirst) state.Refreshed(77);
        Assert.Equal(expected, state.Judge(77, members, limit, out bool refreshed));
        Assert.Equal(expectRefreshed, refreshed);
    }

    [Fact]
    public void JoinRequestState_forgets_the_refresh_on_reset()
    {
        var state = new JoinRequestState();
        state.Refreshed(77);
        // Reset drops the remembered refresh, so a full lobby again gets Refresh instead of
        // RejectFull.
        state.Reset();
        Assert.Equal(JoinRequestOutcome.Refresh, state.Judge(77, 4, 4, out _));
    }

    /// <summary>
    /// The rows show that only the chosen checks are graded. Floors with 5 walkouts still passes,
    /// and Floors fails at hygiene 0.5. Shelves fails at stock 0.5. Line passes with 1 walkout, yet
    /// All with 1 walkout fails on Line. With only Floors chosen, one shot still fails on Line.
    /// </summary>
    [Theory]
    [InlineData(InspectionChecks.Floors, 0.9, 0.1, 5, 0, true, InspectionChecks.None)]
    [InlineData(InspectionChecks.Floors, 0.5, 0.1, 5, 0, false, InspectionChecks.Floors)]
    [InlineData(InspectionChecks.Shelves, 0.9, 0.5, 0, 0, false, InspectionChecks.Shelves)]
    [InlineData(InspectionChecks.Line, 0.1, 0.1, 1, 0, true, InspectionChecks.None)]
    [InlineData(InspectionChecks.All, 0.9, 0.9, 1, 0, false, InspectionChecks.Line)]
    [InlineData(InspectionChecks.Floors, 0.9, 0.9, 0, 1, false, InspectionChecks.Line)]
    public void Inspection_grades_only_what_it_checks(InspectionChecks checks, double hygiene, double stock, int walkouts, int shot, bool passed, InspectionChecks failedOn)
    {
        // The early dirty sample falls before the inspector starts watching.
        var samples = new List<(double Hygiene, double Stock)> { (0.0, 0.0), (hygiene, stock), (hygiene, stock), (hygiene, stock) };
        // Every row passes the same 0.75 and 0.25, so the rows differ only in the checks, the
        // sample values and the two counts.
        var result = SetPieceInspection.Grade(checks, 0.75, 0.25, samples, walkouts, shot);
        Assert.Equal(passed, result.Passed);
        Assert.Equal(failedOn, result.FailedOn);
    }

    [Fact]
    public void Inspection_unseen_floors_cannot_fail_and_the_result_is_for_the_morning_after()
    {
        // With no samples at all, All still passes when both counts are zero, so floors that were
        // never seen cannot cause a failure.
        Assert.True(SetPieceInspection.Grade(InspectionChecks.All, 0.8, 0.3, new(), 0, 0).Passed);

        // A fail stored for night 6 reads as false for night 7 and as null for night 8. A stored
        // value of 0 reads as null.
        int stored = SetPieceInspection.Encode(6, passed: false);
        Assert.False(SetPieceInspection.ResultFor(stored, 7));
        Assert.Null(SetPieceInspection.ResultFor(stored, 8));
        Assert.Null(SetPieceInspection.ResultFor(0, 1));
    }
}
