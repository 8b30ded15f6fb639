/*
 * Tests the night-planning rules. HuntMix swaps monster kinds in a hunt under a price cap and
 * explains when a story hunt must stay vanilla. OccurrenceBeats shifts a night's numbered beats
 * within a window, the same way for the same seed. DoorQueue, RoadsideNights and DoorOpeners each
 * answer one narrow question about when or where something may happen.
 */
using Overtime.Logic;
using Xunit;

namespace Overtime.Tests.Logic;

public class HuntAndBeatTests
{
    /// <summary>
    /// A price list handed to both Swap and Price, so the mixed roster is priced the same way as
    /// the vanilla one.
    /// </summary>
    private static readonly int[] Costs = [6, 15, 10];

    [Fact]
    public void A_mixed_hunt_sends_as_many_within_the_nights_price_from_what_was_met()
    {
        const ulong seed = 7;
        var vanilla = HuntMix.Vanilla(9, solo: false);

        // met limits which kinds Swap may bring in. The asserts expect an unchanged count, a price
        // that never rises, only kinds already in the vanilla roster, and the same roster again
        // for the same seed.
        var mixed = HuntMix.Swap(vanilla, Costs, met: [1], seed);

        Assert.Equal(vanilla.Count, mixed.Count);
        Assert.True(HuntMix.Price(mixed, Costs) <= HuntMix.Price(vanilla, Costs));
        Assert.All(mixed, kind => Assert.Contains(kind, vanilla));
        Assert.Equal(mixed, HuntMix.Swap(vanilla, Costs, [1], seed));
    }

    /// <summary>
    /// WhyVanilla returns the first reason that holds, and null means the hunt may be mixed. The
    /// third row shows a nonzero queued count wins over the later checks.
    /// </summary>
    [Theory]
    [InlineData(6, false, true, 1, 0, "the demented's first hunt")]
    [InlineData(9, true, false, 1, 0, "the jack in the box's first hunt")]
    [InlineData(9, true, true, 1, 2, "something else queued the monsters")]
    [InlineData(4, true, true, 1, 0, "the save's first hunt is the spider alone")]
    [InlineData(2, true, true, 3, 0, "no monsters on this night")]
    [InlineData(9, true, true, 3, 0, null)]
    public void A_story_hunt_stays_vanilla_for_the_first_reason_that_holds(int night, bool demented, bool jack, int huntsDone, int queued, string? why)
    {
        Assert.Equal(why, HuntMix.WhyVanilla(new HuntSituation(night, false, false, huntsDone, demented, jack, queued)));
    }

    [Fact]
    public void Describe_counts_kinds_and_names_an_empty_roster()
    {
        // A kind that appears more than once gets a count, so [1, 0, 0] reads 2 crawler, demented,
        // and an empty roster reads nothing.
        Assert.Equal("2 crawler, demented", HuntMix.Describe([1, 0, 0]));
        Assert.Equal("nothing", HuntMix.Describe([]));
    }

    [Fact]
    public void Shifted_beats_stay_in_the_window_never_collide_and_repeat_for_a_seed()
    {
        // Over 200 seeds on night 10 with a 9-occurrence window, each moved beat fires once and is
        // held once. It fires only on occurrences 1 to 8, never where a vanilla beat already sits,
        // and the same seed must describe the same plan.
        for (ulong seed = 0; seed < 200; seed++)
        {
            var layout = OccurrenceBeats.Plan(10, 9, seed);
            var beats = OccurrenceBeats.On(10);
            var fired = Enumerable.Range(0, 9).SelectMany(at => layout.FireAt(at).Select(beat => (beat, at))).ToList();

            Assert.Equal(layout.MovedCount, fired.Count);
            Assert.Equal(layout.MovedCount, Enumerable.Range(0, 9).Sum(at => layout.HoldAt(at).Count()));
            Assert.All(fired, f => Assert.InRange(f.at, 1, 8));
            Assert.All(fired, f => Assert.DoesNotContain(beats, other => other.Occurrence == f.at));
            Assert.Equal(layout.Describe(), OccurrenceBeats.Plan(10, 9, seed).Describe());
        }
    }

    [Fact]
    public void Beats_past_the_window_and_vanilla_nights_move_nothing()
    {
        // With a window of 5, none of night 10's beats are moved.
        Assert.Equal(0, OccurrenceBeats.Plan(10, 5, 3).MovedCount);
        var vanilla = BeatLayout.Vanilla(5, "Story Variety is Off");
        Assert.Equal(0, vanilla.MovedCount);
        Assert.Contains("Story Variety is Off", vanilla.Describe());
    }

    [Fact]
    public void A_nights_beats_hold_back_an_added_customer_until_two_occurrences_after()
    {
        // BeatsStillAhead stays true up to two occurrences after the night's first beat and turns
        // false on the third. With its flag set, it is false even at the beat itself.
        int beat = OccurrenceBeats.On(3)[0].Occurrence;

        Assert.True(DoorQueue.BeatsStillAhead(3, false, beat + 2));
        Assert.False(DoorQueue.BeatsStillAhead(3, false, beat + 3));
        Assert.False(DoorQueue.BeatsStillAhead(3, true, beat));
    }

    /// <summary>
    /// Index 4, directly after the CAR at index 3, is left out of the options.
    /// </summary>
    [Fact]
    public void A_roadside_call_is_never_placed_right_behind_a_car() =>
        Assert.Equal([2, 3, 5], RoadsideNights.PlaceOptions(["NPC", "NPC", "NPC", "CAR", "NPC", "NPC", "NPC", "END DAY"], 1, true));

    /// <summary>
    /// With a count of zero, the result renders as nobody the host saw.
    /// </summary>
    [Fact]
    public void A_door_nobody_was_heard_at_was_opened_by_nobody_the_host_saw() =>
        Assert.Equal("nobody the host saw", new DoorOpeners().Opened("Back", 0).ToString());
}
