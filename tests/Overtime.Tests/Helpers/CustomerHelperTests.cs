/*
 * Covers the helpers that choose which customers appear on a night. MetCustomers records the ids
 * met on each night, saves them as text, and refuses text from another seed or in bad form.
 * SaveRoster draws a fixed cast per seed, KeptOutDraw swaps kept-out faces, and SetPieceCustomers
 * and SetPieceBeats build a set-piece night and place its beats. Each test passes a fixed picker
 * such as `n => 0`, so every draw can be traced by hand.
 */
using Overtime.Logic;
using Xunit;

namespace Overtime.Tests.Helpers;

public class CustomerHelperTests
{
    /// <summary>
    /// The first argument becomes DialogueId and the last becomes Person, as the assertions below
    /// read them.
    /// </summary>
    private static CustomerSpec Spec(string id, string donor, string person) => new(id, donor, -1, person);

    [Fact]
    public void MetCustomers_round_trips_and_answers_only_for_earlier_nights()
    {
        var met = MetCustomers.Empty(7);
        met.Record(2, new List<string> { "231", "310", "231", "" });
        met.Record(4, new List<string> { "338" });
        // Night 4 ends up holding only 313, so 338 reads as never met.
        met.Record(4, new List<string> { "313" }); // a replayed night replaces its record

        // The seed passed to Decode matches the one in the encoded text, so the record survives
        // the round trip.
        var back = MetCustomers.Decode(met.Encode(), 7);
        Assert.Equal(7, back.SaveSeed);
        // Only strictly earlier nights count: 231 was met on night 2, so it shows for night 3 but
        // not for night 2.
        Assert.True(back.MetBefore("231", 3));
        Assert.False(back.MetBefore("231", 2));
        Assert.False(back.MetBefore("338", 9));
        // The duplicate 231 and the empty id from night 2 do not appear in the list.
        Assert.Equal(new[] { "231", "310", "313" }, back.MetBeforeNight(5));
    }

    /// <summary>
    /// In order, the cases have a different seed, a different header number, a non-numeric night,
    /// night 2 twice, an empty id field, and no record at all.
    /// </summary>
    [Theory]
    [InlineData("overtime met\t1\nseed\t8\nnight\t2\t231\n")]
    [InlineData("overtime met\t2\nseed\t7\nnight\t2\t231\n")]
    [InlineData("overtime met\t1\nseed\t7\nnight\ttwo\t231\n")]
    [InlineData("overtime met\t1\nseed\t7\nnight\t2\t231\nnight\t2\t232\n")]
    [InlineData("overtime met\t1\nseed\t7\nnight\t2\t\t231\n")]
    [InlineData("nothing like a record")]
    public void MetCustomers_reads_another_save_or_bad_text_as_nobody_met(string text)
    {
        // Night 99 lies past every recorded night, so any record that survived decoding would show
        // here.
        Assert.Empty(MetCustomers.Decode(text, 7).MetBeforeNight(99));
    }

    [Fact]
    public void MetCustomers_choose_leaves_out_the_met_and_a_shared_meeting()
    {
        var met = MetCustomers.Empty(1);
        met.Record(1, new List<string> { "a1", "55" });
        var candidates = new[] { Spec("a1", "d1", "A"), Spec("b1", "d2", "B"), Spec("56", "d3", "H"), Spec("c1", "d4", "C") };

        // 55 and 56 are passed together, and 55 was met on night 1, so 56 is left out along with
        // the met a1.
        var chosen = met.Choose(2, candidates, 5, new[] { "55", "56" }, total => 0);
        Assert.Equal(new[] { "b1", "c1" }, chosen.Select(s => s.DialogueId));
    }

    [Fact]
    public void SaveRoster_draws_the_same_cast_for_a_seed_and_always_holds_the_arcs()
    {
        var all = Enumerable.Range(0, 9).Select(i => Spec("x" + i, "d" + i, "P" + i)).ToList();
        var arcs = new[] { all[8] };

        // With eight non-arc specs, two thirds is 5.33, which rounds up to 6. Adding the arc gives
        // 7.
        var cast = SaveRoster.For(11, all, arcs);
        Assert.Equal(cast.People.OrderBy(p => p), SaveRoster.For(11, all, arcs).People.OrderBy(p => p));
        Assert.Contains("P8", cast.People);
        Assert.Equal(1 + 6, cast.People.Count); // the arc, and two thirds of the other eight rounded up

        // Picks a person the seed left out. Filter drops that spec unless its dialogue id counts
        // as met.
        string outside = all.Select(s => s.Person).First(p => !cast.People.Contains(p));
        var spec = all.First(s => s.Person == outside);
        Assert.Empty(cast.Filter(new[] { spec }, _ => false));
        Assert.Single(cast.Filter(new[] { spec }, id => id == spec.DialogueId)); // met is met
    }

    [Fact]
    public void KeptOutDraw_replaces_a_kept_out_face_with_one_of_its_kind_that_may_come()
    {
        var drawn = new List<DrawnNpc>
        {
            new() { Id = "n1", Owner = "Kept" },
            new() { Id = "n2", Owner = "Kept", OnlyDay = 4 }, // pinned to its day, left alone
            new() { Id = "n3", Owner = "Free" },
        };
        var pool = new List<DrawnNpc>
        {
            new() { Id = "p1", Owner = "Free", Copy = true },          // another kind
            new() { Id = "p2", Owner = "Other", After = 5 },            // not before night 6
            new() { Id = "p3", Owner = "Other", MustHaveMet = new[] { "zz" } },
            new() { Id = "p4", Owner = "Other", MustBeAlive = new[] { "dead" } },
            new() { Id = "p5", Owner = "Kept" },                        // the same kept out face
            new() { Id = "met" },
            new() { Id = "p6", Owner = "Other" },
        };
        // The arguments are night 4, the met ids, the dead ids, the kept-out owner test, and a
        // picker that always takes the first fit.
        var swaps = KeptOutDraw.Replace(drawn, pool, 4, new HashSet<string> { "met" },
            new HashSet<string> { "dead" }, owner => owner == "Kept", n => 0).ToList();

        // Only n1 is replaced. Every pool entry before p6 fails one rule: wrong kind, too late,
        // unmet requirement, a dead requirement, the same kept face, or already met.
        Assert.Equal(new[] { (0, "p6") }, swaps.Select(s => (s.index, s.replacement?.Id)));
    }

    [Fact]
    public void SetPieceCustomers_let_the_net_in_first_and_cap_the_copies()
    {
        var net = new List<CustomerSpec> { Spec("480", "n1", "Colin"), Spec("482", "busy", "Okafor") };
        var chosen = new[]
        {
            Spec("209", "168", "Crystal Compton"),   // a copy
            Spec("211", "101", "Grace Wong"),        // a copy past the cap
            Spec("310", "51", "Lyle Budd"),
            Spec("pinned", "n1", "Somebody"),        // kept, but Colin already wears that body
        };
        // The net comes first: 480 takes body n1, and 482 is skipped because its body is busy.
        // Then 209 fills the one copy slot, 211 goes over the cap, 310 fits, and pinned is dropped
        // because n1 is taken.
        var result = SetPieceCustomers.WithNet(chosen, net, wanted: 3, copyCap: 1,
            keep: s => s.DialogueId == "pinned", bodyFree: body => body != "busy");

        Assert.Equal(new[] { "480", "209", "310" }, result.Select(s => s.DialogueId));
    }

    [Fact]
    public void SetPieceBeats_draws_copies_into_the_late_half_and_places_beats_along_the_night()
    {
        var plan = new NightPlan { CopiesLate = true };
        var chosen = new[] { Spec("310", "51", "Lyle Budd"), Spec("209", "168", "Crystal Compton") };

        var draw = SetPieceBeats.Ordered(chosen, plan, size => size - 1);
        Assert.Equal(9, draw(10)); // anywhere
        Assert.Equal(9, draw(10)); // the copy: 5 + (5 - 1)

        // With a picker of 0, the first spec lands at slot 0 and the copy at 5, the start of the
        // late half.
        var first = SetPieceBeats.Ordered(chosen, plan, size => 0);
        Assert.Equal(0, first(10));
        Assert.Equal(5, first(10));

        // 10 × 0.45 is 4.5, which lands on slot 4. A fraction past 1 still lands on 9, the last
        // slot of a ten-beat night.
        Assert.Equal(4, SetPieceBeats.BeatAt(10, 0.45));
        Assert.Equal(9, SetPieceBeats.BeatAt(10, 1.2));
    }
}
