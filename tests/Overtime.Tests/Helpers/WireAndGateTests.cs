/*
 * Tests the reveal ask and answer messages, the per-guest gate on asks, IdTables' refusal of ids
 * past fixed-size tables, and NamedCall's rules for giving a night's phone call a customer's name.
 * Answer decoding must refuse unknown statuses, a missing reveal, trailing bytes, blank records
 * and other versions. The gate gives each guest a burst of asks that refills over time.
 */
using Overtime.Logic;
using Xunit;

namespace Overtime.Tests.Helpers;

public class WireAndGateTests
{
    [Fact]
    public void RevealAsk_and_answer_round_trip()
    {
        // The object id and the record name both survive the round trip.
        Assert.True(RevealAsk.TryDecode(new RevealAsk(77u, "Grace Wong").Encode(), out var ask));
        Assert.Equal((77u, "Grace Wong"), (ask.ObjectId, ask.Record));

        var sent = new RevealAnswer(77u, "Grace Wong", RevealStatus.Answered, new Reveal(true, RevealSource.Pack, "no shadow"));
        Assert.True(RevealAnswer.TryDecode(sent.Encode(), out var answer));
        Assert.Equal((RevealStatus.Answered, true, RevealSource.Pack, "no shadow"),
            (answer.Status, answer.Reveal.IsCopy, answer.Reveal.Source, answer.Reveal.Reason));

        // A HostOff answer carries no reveal, and it decodes with Reveal null.
        Assert.True(RevealAnswer.TryDecode(new RevealAnswer(5u, "x", RevealStatus.HostOff, null).Encode(), out var off));
        Assert.Null(off.Reveal);
    }

    [Theory]
    [InlineData(new byte[] { 1, 5, 0, 0, 0, 1, 0, (byte)'x', 9 })]          // unknown status
    [InlineData(new byte[] { 1, 5, 0, 0, 0, 1, 0, (byte)'x', 1 })]          // answered without its reveal
    [InlineData(new byte[] { 1, 5, 0, 0, 0, 1, 0, (byte)'x', 2, 0 })]       // trailing byte
    [InlineData(new byte[] { 1, 5, 0, 0, 0, 0, 0, 2 })]                     // blank record
    [InlineData(new byte[] { 2, 5, 0, 0, 0, 1, 0, (byte)'x', 2 })]          // another version
    public void RevealAnswer_refuses_bad_payloads(byte[] payload)
    {
        Assert.False(RevealAnswer.TryDecode(payload, out _));
    }

    [Fact]
    public void RevealAskGate_holds_a_guest_past_the_burst_until_it_refills()
    {
        var gate = new RevealAskGate();
        // Guest 3 uses its whole burst at time 0 and is refused the next ask. Guest 4 has its own
        // allowance. Guest 3 gets another ask once SecondsPerAsk has passed.
        Assert.All(Enumerable.Range(0, RevealAskGate.Burst), _ => Assert.True(gate.Allow(3, 0)));
        Assert.False(gate.Allow(3, 0));
        Assert.True(gate.Allow(4, 0));
        Assert.True(gate.Allow(3, RevealAskGate.SecondsPerAsk));
    }

    /// <summary>
    /// The first table grows and the last has size -1. The Short test below skips both, and the
    /// refusals below name only the other two.
    /// </summary>
    private static readonly IdTable[] Tables =
    {
        new("the report's faces", IdKind.Dialogue, 100, grows: true),
        new("the card photos", IdKind.Photo, 100),
        new("the other faces", IdKind.Dialogue, 150),
        new("the signatures", IdKind.Photo, -1),
    };

    /// <summary>
    /// Dialogue 120 fits within 150. Dialogue 200 goes past the 150-entry table, and photo 150 goes
    /// past the 100-entry one. Photo -1 is not checked against any table. A non-numeric id gets its
    /// own refusal message.
    /// </summary>
    [Theory]
    [InlineData("120", 50, null)]
    [InlineData("200", 50, "the other faces 150 stops short of dialogue id 200")]
    [InlineData("90", 150, "the card photos 100 stops short of card 150")]
    [InlineData("90", -1, null)]
    [InlineData("x9", 5, "dialogue id 'x9' is not a number any table can hold")]
    public void IdTables_refuse_ids_past_a_table_that_cannot_grow(string id, int photo, string? refusal)
    {
        Assert.Equal(refusal, IdTables.Refusal(id, photo, Tables));
    }

    [Fact]
    public void IdTables_short_passes_over_growing_and_unloaded_tables()
    {
        // Dialogue 150 counts as short for a table of 150, so an id must be below the size. Photo
        // 99 fits the table of 100.
        Assert.Equal(new[] { "the other faces" }, IdTables.Short(Tables, 150, 99).Select(t => t.Name));
    }

    /// <summary>
    /// These rows show which nights the named call takes. On night 5 with no script it takes at
    /// 0.6. An ordinary script needs more, and takes at 0.8. The engine flag, a pressing script, a
    /// spent night, night 2 and endless mode each refuse it.
    /// </summary>
    [Theory]
    [InlineData(5, false, null, false, false, 0.6, true)]
    [InlineData(5, false, "ordinary", false, false, 0.6, false)]
    [InlineData(5, false, "ordinary", false, false, 0.8, true)]
    [InlineData(5, false, "ordinary", true, false, 0.9, false)]
    [InlineData(5, false, "urgent", false, false, 0.9, false)]
    [InlineData(5, false, null, false, true, 0.9, false)]
    [InlineData(2, false, null, false, false, 0.9, false)]
    [InlineData(5, true, null, false, false, 0.9, false)]
    public void NamedCall_takes_the_night_only_when_urgent_enough_and_free_to(
        int night, bool endless, string? call, bool engine, bool spent, double urgency, bool takes)
    {
        // Pressing() turns the ordinary script into the pressing kind.
        PhoneScript? tonight = call == null ? null
            : call == "urgent" ? new PhoneScript("Urgent", 3, 1).Pressing() : new PhoneScript("Ordinary", 3, 1);
        Assert.Equal(takes, NamedCall.TakesTheNight(night, endless, tonight, engine, spent, urgency));
    }

    [Fact]
    public void NamedCall_names_an_ordinary_customer_still_to_come_and_carries_the_name_on_the_ring()
    {
        var queue = new List<QueuedPerson>
        {
            new(0, "Gone", false, false), new(2, "Copy", true, false), new(3, "Thief", false, true),
            new(4, "", false, false), new(5, "Grace Wong", false, false),
        };
        // From position 1, Pick skips the entry at 0, the copy, the thief and the blank name. From
        // position 6 nobody is left, so it returns null.
        Assert.Equal("Grace Wong", NamedCall.Pick(queue, 1, n => 0)?.Name);
        Assert.Null(NamedCall.Pick(queue, 6, n => 0));

        // The ring payload carries the ManagerOwed id and the name. A bare id still yields the id
        // but returns false because no name is attached.
        Assert.True(NamedCall.TryReadRing(NamedCall.RingPayload("Grace Wong"), out var id, out var named));
        Assert.Equal(("ManagerOwed", "Grace Wong"), (id, named));
        Assert.False(NamedCall.TryReadRing("ManagerOwed", out id, out _));
        Assert.Equal("ManagerOwed", id);
        // Fill replaces every <NAME> placeholder, not only the first.
        Assert.Equal("Hi Grace, Grace", NamedCall.Fill("Hi <NAME>, <NAME>", "Grace"));
    }
}
