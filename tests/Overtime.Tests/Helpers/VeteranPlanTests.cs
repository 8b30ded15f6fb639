/*
 * Tests VeteranPlan.Choose and VeteranGates.Eligible, which decide whether a night gets a veteran
 * moment and which moments may be drawn. Choose refuses nights by rarity, mode, night number,
 * moments already had and nearness to the last one. It then draws from the seed among the eligible
 * moments, and the draw can still come out quiet.
 */
using Overtime.Logic;
using Xunit;

namespace Overtime.Tests.Helpers;

public class VeteranPlanTests
{
    private static readonly List<VeteranMoment> One = new() { new VeteranMoment("m", VeteranKind.ReturnVisit) };

    /// <summary>
    /// Off is disabled. Endless and non-story nights are refused, and night 2 is too early. Rare
    /// with 3 moments already had has reached its ceiling. Rare on night 6 with the last moment on
    /// night 4 is too soon.
    /// </summary>
    [Theory]
    [InlineData(5, true, false, VeteranRarity.Off, 0, 0, VeteranOutcome.Disabled)]
    [InlineData(5, true, true, VeteranRarity.Often, 0, 0, VeteranOutcome.Endless)]
    [InlineData(5, false, false, VeteranRarity.Often, 0, 0, VeteranOutcome.NotStory)]
    [InlineData(2, true, false, VeteranRarity.Often, 0, 0, VeteranOutcome.TooEarly)]
    [InlineData(9, true, false, VeteranRarity.Rare, 3, 4, VeteranOutcome.CeilingReached)]
    [InlineData(6, true, false, VeteranRarity.Rare, 1, 4, VeteranOutcome.TooSoon)]
    public void Choose_holds_back_nights_that_may_not_have_a_moment(int night, bool story, bool endless, VeteranRarity rarity, int had, int last, VeteranOutcome expected)
    {
        // The arguments are night, story, endless, rarity, seed (fixed at 1 here), moments had,
        // and night of the last one.
        var plan = new VeteranNight(night, story, endless, rarity, 1UL, had, last);
        Assert.Equal(expected, VeteranPlan.Choose(plan, One).Outcome);
    }

    [Fact]
    public void Choose_draws_from_the_seed_and_only_from_what_is_eligible()
    {
        // Seeds 0 to 199 on night 8 produce both a chosen moment and a quiet night, so the seed
        // alone decides between them.
        var outcomes = Enumerable.Range(0, 200)
            .Select(seed => VeteranPlan.Choose(new VeteranNight(8, true, false, VeteranRarity.Often, (ulong)seed, 0, 0), One))
            .ToList();
        Assert.Contains(outcomes, c => c.Outcome == VeteranOutcome.Chosen && c.Moment == One[0]);
        Assert.Contains(outcomes, c => c.Outcome == VeteranOutcome.Quiet && c.Moment == null);
        // An empty moment list gives NothingEligible rather than Quiet.
        Assert.Equal(VeteranOutcome.NothingEligible, VeteranPlan.Choose(new VeteranNight(8, true, false, VeteranRarity.Often, 1UL, 0, 0), new()).Outcome);
    }

    [Fact]
    public void Gates_leave_out_switched_off_spent_uncopied_and_unready_moments()
    {
        var all = new List<VeteranMoment>
        {
            new("visit", VeteranKind.ReturnVisit),
            new("echo", VeteranKind.ReviewEcho),
            new("spent", VeteranKind.ReturnVisit),
            new("unready", VeteranKind.SecondTell),
        };
        // With these switches, "echo" is left out. "spent" is removed by the spent-id set and
        // "unready" by the readiness check, which leaves only "visit".
        var switches = new VeteranSwitches(true, false, true, true, true, false);
        var eligible = VeteranGates.Eligible(all, 5, switches, new HashSet<string> { "spent" }, m => m.Id != "unready");
        Assert.Equal(new[] { "visit" }, eligible.Select(m => m.Id));
        // Night 2 gives nothing, and both the spent set and the readiness check may be null.
        Assert.Empty(VeteranGates.Eligible(all, 2, switches, null, null));
    }
}
