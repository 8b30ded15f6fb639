/*
 * Holds an immutable snapshot of one shift's numbers, day progress and list of occurrence strings,
 * and moves it between forms. Encode writes every field to a byte array in a fixed order, and
 * TryDecode reads them back in exactly that order, so the two must change together. ApplyTo pushes
 * the same values into an IShiftStateSink through five setter calls. Equals, GetHashCode and
 * ToString let snapshots be compared and logged.
 */
namespace Overtime.Logic;

public readonly struct ShiftState : System.IEquatable<ShiftState>
{
    /// <summary>
    /// Caps the occurrence list on the wire: Encode writes at most this many and TryDecode rejects
    /// any larger count, so a 600-entry list round-trips as its first 512.
    /// </summary>
    public const int MaxOccurrences = 512;

    public ShiftState(
        float revenue,
        float hygiene,
        float stock,
        float storeRating,
        int secondsLeft,
        int doppelsLetThrough,
        int diffusersActivated,
        int completions,
        int flashlightsOn,
        int currentDay,
        int currentOccurrence,
        int occurrencesCompleted,
        int npcIndex,
        bool startedDay,
        System.Collections.Generic.IReadOnlyList<string> occurrences,
        bool endless = false)
    {
        Endless = endless;
        Revenue = revenue;
        Hygiene = hygiene;
        Stock = stock;
        StoreRating = storeRating;
        SecondsLeft = secondsLeft;
        DoppelsLetThrough = doppelsLetThrough;
        DiffusersActivated = diffusersActivated;
        Completions = completions;
        FlashlightsOn = flashlightsOn;
        CurrentDay = currentDay;
        CurrentOccurrence = currentOccurrence;
        OccurrencesCompleted = occurrencesCompleted;
        NpcIndex = npcIndex;
        StartedDay = startedDay;
        // A null list becomes an empty array, so constructed instances always have a non-null
        // Occurrences; a given list is stored as is.
        Occurrences = occurrences ?? System.Array.Empty<string>();
    }

    public float Revenue { get; }
    public float Hygiene { get; }
    public float Stock { get; }
    public float StoreRating { get; }
    public int SecondsLeft { get; }
    public int DoppelsLetThrough { get; }
    public int DiffusersActivated { get; }
    public int Completions { get; }
    public int FlashlightsOn { get; }
    public int CurrentDay { get; }
    public int CurrentOccurrence { get; }
    public int OccurrencesCompleted { get; }
    public int NpcIndex { get; }
    public bool StartedDay { get; }
    /// <summary>
    /// Null only in a default value, such as the one TryDecode leaves on failure, since that skips
    /// the constructor.
    /// </summary>
    public System.Collections.Generic.IReadOnlyList<string> Occurrences { get; }
    public bool Endless { get; }

    public byte[] Encode()
    {
        var w = new WireWriter();
        w.WriteSingle(Revenue);
        w.WriteSingle(Hygiene);
        w.WriteSingle(Stock);
        w.WriteSingle(StoreRating);
        w.WriteInt32(SecondsLeft);
        w.WriteInt32(DoppelsLetThrough);
        w.WriteInt32(DiffusersActivated);
        w.WriteInt32(Completions);
        w.WriteInt32(FlashlightsOn);
        w.WriteInt32(CurrentDay);
        w.WriteInt32(CurrentOccurrence);
        w.WriteInt32(OccurrencesCompleted);
        w.WriteInt32(NpcIndex);
        w.WriteBool(StartedDay);
        w.WriteBool(Endless);
        // The count is clamped to MaxOccurrences before the ushort cast, and the loop below stops
        // at the same limit, so the count and the strings written agree.
        w.WriteUInt16((ushort)System.Math.Min(Occurrences.Count, MaxOccurrences));
        for (var i = 0; i < Occurrences.Count && i < MaxOccurrences; i++) w.WriteString(Occurrences[i]);
        return w.ToArray();
    }

    public static bool TryDecode(byte[] payload, out ShiftState state)
    {
        // Assigned first so every false return leaves state as the default value.
        state = default;
        if (payload == null) return false;
        var r = new WireReader(payload);
        // Reads fields in the order Encode wrote them; the first short read or an over-limit count
        // ends decoding with false.
        if (!r.TryReadSingle(out var revenue)
         || !r.TryReadSingle(out var hygiene)
         || !r.TryReadSingle(out var stock)
         || !r.TryReadSingle(out var rating)
         || !r.TryReadInt32(out var secondsLeft)
         || !r.TryReadInt32(out var doppels)
         || !r.TryReadInt32(out var diffusers)
         || !r.TryReadInt32(out var completions)
         || !r.TryReadInt32(out var flashlights)
         || !r.TryReadInt32(out var day)
         || !r.TryReadInt32(out var occurrence)
         || !r.TryReadInt32(out var completed)
         || !r.TryReadInt32(out var npc)
         || !r.TryReadBool(out var startedDay)
         || !r.TryReadBool(out var endless)
         || !r.TryReadUInt16(out var count)
         || count > MaxOccurrences) return false;
        var occurrences = new string[count];
        for (var i = 0; i < count; i++) if (!r.TryReadString(out occurrences[i])) return false;
        // Trailing bytes after the last string make the whole payload invalid rather than being
        // ignored.
        if (!r.AtEnd) return false;
        state = new ShiftState(revenue, hygiene, stock, rating, secondsLeft, doppels, diffusers, completions,
            flashlights, day, occurrence, completed, npc, startedDay, occurrences, endless);
        return true;
    }

    public void ApplyTo(IShiftStateSink sink)
    {
        // A null sink is a no-op; otherwise the five setters run in this order, and the stored
        // occurrence list reference is handed over.
        if (sink == null) return;
        sink.SetRevenue(Revenue);
        sink.SetStoreNumbers(Hygiene, Stock, StoreRating, SecondsLeft, DoppelsLetThrough, DiffusersActivated, Completions);
        sink.SetFlashlightsOn(FlashlightsOn);
        sink.SetDayPhase(CurrentDay, CurrentOccurrence, OccurrencesCompleted, NpcIndex, StartedDay, Endless);
        sink.SetOccurrences(Occurrences);
    }

    /// <summary>
    /// Floats compare with Equals rather than ==, so two NaN revenues count as equal; occurrence
    /// strings compare ordinally and in order.
    /// </summary>
    public bool Equals(ShiftState other)
        => Revenue.Equals(other.Revenue)
            && Hygiene.Equals(other.Hygiene)
            && Stock.Equals(other.Stock)
            && StoreRating.Equals(other.StoreRating)
            && SecondsLeft == other.SecondsLeft
            && DoppelsLetThrough == other.DoppelsLetThrough
            && DiffusersActivated == other.DiffusersActivated
            && Completions == other.Completions
            && FlashlightsOn == other.FlashlightsOn
            && CurrentDay == other.CurrentDay
            && CurrentOccurrence == other.CurrentOccurrence
            && OccurrencesCompleted == other.OccurrencesCompleted
            && NpcIndex == other.NpcIndex
            && StartedDay == other.StartedDay
            && Endless == other.Endless
            && System.Linq.Enumerable.SequenceEqual(Occurrences, other.Occurrences, System.StringComparer.Ordinal);

    public override bool Equals(object obj) => obj is ShiftState other && Equals(other);

    public override int GetHashCode()
    {
        // Mixes only Revenue, CurrentDay, CurrentOccurrence and the occurrence count, all of which
        // Equals also compares, so equal states hash alike. Each step multiplies by 397 then XORs,
        // e.g. hash 1 with day 2 gives 397 ^ 2 = 399.
        var hash = Revenue.GetHashCode();
        hash = hash * 397 ^ CurrentDay;
        hash = hash * 397 ^ CurrentOccurrence;
        return hash * 397 ^ Occurrences.Count;
    }

    /// <summary>
    /// Gives a short log line such as "night 3, occurrence 2 of 5, revenue 120.5", with revenue
    /// formatted by the current culture.
    /// </summary>
    public override string ToString()
        => (Endless ? "endless night " : "night ") + CurrentDay + ", occurrence " + CurrentOccurrence
            + " of " + Occurrences.Count + ", revenue " + Revenue;
}
