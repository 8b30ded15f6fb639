/*
 * Tests the text encodings of three per-save records: VeteranLedger for moments spent by night,
 * HuntsMet for entries by save and night, and AutoNightPins for a pin stored under a pair of keys.
 * Each Decode must read text meant for another save or format, or badly formed text, as an empty
 * record instead of failing.
 */
using Overtime.Logic;
using Xunit;

namespace Overtime.Tests.Helpers;

public class LedgerTests
{
    [Fact]
    public void VeteranLedger_round_trips_and_a_replayed_night_drops_its_future()
    {
        // The ledger is tied to save seed 42, and Decode below must be given the same seed.
        var ledger = VeteranLedger.Empty(42);
        ledger.Record(3, "return-a");
        ledger.Record(6, "echo-b");
        ledger.Record(8, "family-c");
        // Recording night 6 again drops every entry from night 6 onward. echo-b and family-c go,
        // tell-d is added, and two entries remain.
        ledger.Record(6, "tell-d");

        var back = VeteranLedger.Decode(ledger.Encode(), 42);
        Assert.Equal(2, back.Count);
        Assert.Equal(6, back.LastNight);
        Assert.Equal(new[] { "return-a", "tell-d" }, back.SpentIds().OrderBy(s => s));
    }

    /// <summary>
    /// Each row must decode as empty. The first is stored for save 7 but read with seed 8. The
    /// second has a version 2 header. The third gives the night as a word. The fourth lists night 3
    /// twice.
    /// </summary>
    [Theory]
    [InlineData("overtime veteran moments\t1\nsave\t7\nnight\t3\tx\n", 8)]
    [InlineData("overtime veteran moments\t2\nsave\t7\n", 7)]
    [InlineData("overtime veteran moments\t1\nsave\t7\nnight\tthree\tx\n", 7)]
    [InlineData("overtime veteran moments\t1\nsave\t7\nnight\t3\tx\nnight\t3\ty\n", 7)]
    public void VeteranLedger_reads_another_save_or_bad_text_as_empty(string text, int seed)
    {
        var ledger = VeteranLedger.Decode(text, seed);
        Assert.Equal(0, ledger.Count);
    }

    [Fact]
    public void HuntsMet_round_trips_and_answers_only_for_nights_before()
    {
        var met = HuntsMet.Decode(string.Empty);
        // Begin for save 9 starts from one earlier entry. Record returns true for a new entry and
        // false for an exact duplicate.
        met.Begin(9, new[] { (2, 0) });
        Assert.True(met.Record(9, 5, 1));
        Assert.False(met.Record(9, 5, 1));

        var back = HuntsMet.Decode(met.Encode());
        Assert.True(back.Tracks(9));
        // Answers cover only nights before the one asked about. The night-2 entry shows at night
        // 5, the night-5 entry shows only from night 6, nothing shows at night 2, and save 10 gets
        // nothing.
        Assert.Empty(back.Sent(9, 2));
        Assert.Equal(new[] { 0 }, back.Sent(9, 5));
        Assert.Equal(new[] { 0, 1 }, back.Met(9, 6));
        Assert.Empty(back.Met(10, 6));
    }

    [Fact]
    public void HuntsMet_record_for_another_save_starts_over()
    {
        var met = HuntsMet.Decode(string.Empty);
        // Recording for save 2 replaces save 1's entries, so save 1 then answers nothing.
        met.Record(1, 3, 0);
        Assert.True(met.Record(2, 4, 1));
        Assert.Empty(met.Sent(1, 10));
        Assert.Equal(new[] { 1 }, met.Sent(2, 10));
    }

    [Fact]
    public void AutoNightPins_keep_the_first_pin_and_round_trip()
    {
        // A null text decodes as an empty set of pins.
        var pins = AutoNightPins.Decode(null);
        pins.MarkFor(5, 3, 2);
        // The second mark for the same pair leaves the first pin, 2, in place.
        pins.MarkFor(5, 3, 7);

        var back = AutoNightPins.Decode(pins.Encode());
        // Peek returns the pin for the matching pair and gives back the fallback, 11, for any
        // other pair.
        Assert.Equal(2, back.Peek(5, 3, 11));
        Assert.Equal(11, back.Peek(5, 4, 11));
        Assert.Equal(11, back.Peek(6, 3, 11));

        // After marking pair (6, 4), the old pair's pin is gone, so only the latest pair is held.
        back.MarkFor(6, 4, 1);
        Assert.Equal(11, back.Peek(5, 3, 11));
    }

}
