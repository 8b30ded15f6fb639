using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace Overtime.Logic;

/// <summary>The things the story is watching for.</summary>
public enum Consequence
{
    /// <summary>
    /// Kinds are stored by name, and numeric text is rejected on read. Renaming a member makes
    /// older saves corrupt, while reordering members has no effect on them.
    /// </summary>
    CannonKilled = 0,
    MurderWitnessed,
    CopyKilled,
    ThiefShot,
    WitnessKilled,
    RelativeTurnedAway,
    FamilyCalled,
    RegularCopied,
    HumanKilled,
    CopyThrough,
    HumanTurnedAway,
    ServedClean,
    ThiefTalkedDown,
    ThiefKilled,
    DoppelgangerKilled,
    Fail,
}

/// <summary>One thing that happened to one customer.</summary>
public sealed class ConsequenceEvent
{
    /// <summary>
    /// Null ids and names become empty strings, so Encode never writes a null.
    /// </summary>
    public ConsequenceEvent(Consequence kind, string dialogueId, string person, bool driver = false)
    {
        Kind = kind;
        DialogueId = dialogueId ?? string.Empty;
        Person = person ?? string.Empty;
        Driver = driver;
    }

    public Consequence Kind { get; }
    public string DialogueId { get; }
    public string Person { get; }
    public bool Driver { get; }

    public override string ToString() =>
        Kind + " " + DialogueId + " (" + Person + ")" + (Driver ? ", driver" : string.Empty);
}

/// <summary>A night's tally.</summary>
public sealed class NightTally
{
    /// <summary>
    /// _order keeps the order of first notes. A replacement in Note keeps the customer's original
    /// position.
    /// </summary>
    private readonly List<ulong> _order = new List<ulong>();
    private readonly Dictionary<ulong, ConsequenceEvent> _byCustomer = new Dictionary<ulong, ConsequenceEvent>();

    public NightTally(int night)
    {
        Night = night;
    }

    public int Night { get; }

    public IReadOnlyList<ConsequenceEvent> Events
    {
        get
        {
            // Each read builds a new list, so callers cannot change the tally through it.
            var result = new List<ConsequenceEvent>(_order.Count);
            foreach (ulong customer in _order)
                result.Add(_byCustomer[customer]);
            return result;
        }
    }

    /// <summary>Records one event, at most one per customer.</summary>
    /// <returns>False when this customer has already been noted, and nothing changed.</returns>
    public bool Note(ulong customer, Consequence kind, string dialogueId, string person, bool driver = false)
    {
        // Only a change from not-shot to shot replaces the record. A second shot is ignored, so
        // the first shot stays. For example, MurderWitnessed followed by ThiefShot keeps
        // ThiefShot, and a later CopyKilled returns false.
        if (_byCustomer.TryGetValue(customer, out ConsequenceEvent? existing))
        {
            // A body that's on the floor is the later thing that happened to it.
            if (!IsShot(existing.Kind) && IsShot(kind))
            {
                _byCustomer[customer] = new ConsequenceEvent(kind, dialogueId, person, driver);
                return true;
            }

            return false;
        }

        _order.Add(customer);
        _byCustomer[customer] = new ConsequenceEvent(kind, dialogueId, person, driver);
        return true;
    }

    private static bool IsShot(Consequence kind) =>
        kind is Consequence.CannonKilled or Consequence.CopyKilled or Consequence.ThiefShot
            or Consequence.HumanKilled or Consequence.ThiefKilled or Consequence.DoppelgangerKilled;
}

/// <summary>
/// Everything Overtime remembers about its nights, and everything a night can be asked from it.
///
/// <para>A save with no record in it decodes to <see cref="Empty"/>.</para>
/// </summary>
public sealed class ConsequenceLedger
{
    /// <summary>
    /// Any other version in the header reads as corrupt, not as empty.
    /// </summary>
    public const int FormatVersion = 1;
    private const string Header = "overtime consequences";

    private readonly SortedDictionary<int, NightRecord> _nights = new SortedDictionary<int, NightRecord>();

    private sealed class NightRecord
    {
        public List<ConsequenceEvent> Events { get; } = new List<ConsequenceEvent>();
        public List<string> Echoes { get; } = new List<string>();
    }

    private ConsequenceLedger(int saveSeed, bool wasCorrupt)
    {
        SaveSeed = saveSeed;
        WasCorrupt = wasCorrupt;
    }

    /// <summary>The save the record was asked about.</summary>
    public int SaveSeed { get; }

    /// <summary>True when a record was present and wouldn't read. <see cref="Decode"/> never throws; it says so here instead.</summary>
    public bool WasCorrupt { get; }

    public static ConsequenceLedger Empty(int saveSeed) => new ConsequenceLedger(saveSeed, false);

    public static ConsequenceLedger Decode(string? text, int saveSeed)
    {
        if (string.IsNullOrEmpty(text))
            return Empty(saveSeed);

        // A trailing newline leaves an empty last line, which the loop skips.
        string[] lines = text!.Replace("\r\n", "\n").Split('\n');
        // The first two lines must read "overtime consequences\t1" and then "save\t<number>".
        if (lines.Length < 2
            || lines[0] != Header + "\t" + FormatVersion.ToString(CultureInfo.InvariantCulture)
            || !lines[1].StartsWith("save\t", StringComparison.Ordinal)
            || !int.TryParse(lines[1].Substring(5), NumberStyles.Integer, CultureInfo.InvariantCulture, out int save))
        {
            return new ConsequenceLedger(saveSeed, true);
        }

        var result = Empty(saveSeed);
        // A record written for another save is not an error. It reads as an empty ledger with
        // WasCorrupt false.
        if (save != saveSeed)
            return result;

        NightRecord? current = null;
        for (int i = 2; i < lines.Length; i++)
        {
            string line = lines[i];
            if (line.Length == 0)
                continue;

            string[] f = line.Split('\t');
            switch (f[0])
            {
                case "night":
                    // Any bad line discards the whole record; nothing read before it is kept.
                    if (f.Length != 2
                        || !int.TryParse(f[1], NumberStyles.Integer, CultureInfo.InvariantCulture, out int night)
                        || result._nights.ContainsKey(night))
                        return new ConsequenceLedger(saveSeed, true);
                    current = new NightRecord();
                    result._nights[night] = current;
                    break;

                case "o":
                    // An "o" line needs a preceding night line and has four tab-separated fields
                    // after it. Numeric kinds such as "2" are refused even though Enum.TryParse
                    // would accept them.
                    if (current == null || f.Length != 5 || !Enum.TryParse(f[1], out Consequence kind) || !Enum.IsDefined(typeof(Consequence), kind)
                        || int.TryParse(f[1], out _)
                        || (f[2] != "0" && f[2] != "1"))
                        return new ConsequenceLedger(saveSeed, true);
                    // Values are not cleaned here. Commit replaces tabs and newlines before
                    // Encode, so saved fields never split wrongly.
                    current.Events.Add(new ConsequenceEvent(kind, f[3], f[4], f[2] == "1"));
                    break;

                case "e":
                    if (current == null || f.Length != 2 || f[1].Length == 0)
                        return new ConsequenceLedger(saveSeed, true);
                    current.Echoes.Add(f[1]);
                    break;

                default:
                    return new ConsequenceLedger(saveSeed, true);
            }
        }

        return result;
    }

    public string Encode()
    {
        var sb = new StringBuilder();
        // The output always ends with '\n', which Decode reads back as one empty, skipped line.
        sb.Append(Header).Append('\t').Append(FormatVersion.ToString(CultureInfo.InvariantCulture)).Append('\n');
        sb.Append("save\t").Append(SaveSeed.ToString(CultureInfo.InvariantCulture)).Append('\n');
        // Nights are written in ascending order because _nights is a SortedDictionary.
        foreach (KeyValuePair<int, NightRecord> night in _nights)
        {
            sb.Append("night\t").Append(night.Key.ToString(CultureInfo.InvariantCulture)).Append('\n');
            foreach (ConsequenceEvent e in night.Value.Events)
                sb.Append("o\t").Append(e.Kind).Append('\t').Append(e.Driver ? '1' : '0')
                    .Append('\t').Append(e.DialogueId).Append('\t').Append(e.Person).Append('\n');
            foreach (string echo in night.Value.Echoes)
                sb.Append("e\t").Append(echo).Append('\n');
        }
        return sb.ToString();
    }

    /// <summary>
    /// Replaces this night's events and echoes, and drops anything a later night had recorded: the
    /// night that's now being played has been lived again, and its future has changed.
    /// </summary>
    public void Commit(int night, IEnumerable<ConsequenceEvent> events, IEnumerable<string> echoes)
    {
        // Keys are collected first because removing entries while enumerating the dictionary would
        // throw.
        var later = new List<int>();
        foreach (int n in _nights.Keys)
            if (n > night)
                later.Add(n);
        foreach (int n in later)
            _nights.Remove(n);

        var record = new NightRecord();
        // Null events are skipped. Events are copied with cleaned text and may repeat, while
        // echoes are deduplicated ordinally.
        foreach (ConsequenceEvent e in events ?? Array.Empty<ConsequenceEvent>())
            if (e != null)
                record.Events.Add(new ConsequenceEvent(e.Kind, Clean(e.DialogueId), Clean(e.Person), e.Driver));
        foreach (string e in echoes ?? Array.Empty<string>())
        {
            string id = Clean(e);
            // Empty echoes are dropped because Decode treats an empty "e" field as corrupt.
            if (id.Length > 0 && !record.Echoes.Contains(id))
                record.Echoes.Add(id);
        }

        _nights[night] = record;
    }

    public IReadOnlyList<int> Nights => new List<int>(_nights.Keys);

    public bool Played(int night) => _nights.ContainsKey(night);

    public IReadOnlyList<ConsequenceEvent> On(int night) =>
        _nights.TryGetValue(night, out NightRecord? record) ? record.Events : (IReadOnlyList<ConsequenceEvent>)Array.Empty<ConsequenceEvent>();

    public IReadOnlyList<string> EchoesOn(int night) =>
        _nights.TryGetValue(night, out NightRecord? record) ? record.Echoes : (IReadOnlyList<string>)Array.Empty<string>();

    /// <summary>
    /// Events of <paramref name="kind"/> across the record, for the nights strictly before
    /// <paramref name="night"/>.
    /// </summary>
    public int Count(Consequence kind, int night)
    {
        int count = 0;
        foreach (KeyValuePair<int, NightRecord> n in _nights)
        {
            // Stopping here relies on the keys being ascending.
            if (n.Key >= night)
                break;
            foreach (ConsequenceEvent e in n.Value.Events)
                if (e.Kind == kind)
                    count++;
        }
        return count;
    }

    /// <summary>
    /// The first night strictly before <paramref name="night"/> at which <paramref name="count"/> events
    /// of <paramref name="kind"/> had been recorded, or 0 when they never had.
    /// </summary>
    public int NightCountReached(Consequence kind, int count, int night)
    {
        // With a count of 0 or less, the first matching event's night is returned. Example: one
        // event on night 2 and two on night 4 with count 2 gives 4.
        int seen = 0;
        foreach (KeyValuePair<int, NightRecord> n in _nights)
        {
            if (n.Key >= night)
                break;
            foreach (ConsequenceEvent e in n.Value.Events)
                if (e.Kind == kind && ++seen >= count)
                    return n.Key;
        }
        return 0;
    }

    /// <summary>
    /// True when a night strictly before <paramref name="night"/> recorded an echo with exactly this
    /// identifier.
    /// </summary>
    public bool EchoedBefore(string echoId, int night)
    {
        foreach (KeyValuePair<int, NightRecord> n in _nights)
        {
            if (n.Key >= night)
                break;
            if (n.Value.Echoes.Contains(echoId))
                return true;
        }
        return false;
    }

    /// <summary>
    /// The latest night before <paramref name="night"/> that recorded an echo with this prefix, or 0.
    /// </summary>
    public int LastEchoNight(string idPrefix, int night)
    {
        int last = 0;
        foreach (KeyValuePair<int, NightRecord> n in _nights)
        {
            if (n.Key >= night)
                break;
            foreach (string id in n.Value.Echoes)
                if (id.StartsWith(idPrefix ?? string.Empty, StringComparison.Ordinal))
                    last = n.Key;
        }
        return last;
    }

    /// <summary>
    /// Control characters, tab and newline among them, become spaces and the ends are trimmed. For
    /// example, "a\tb\n" becomes "a b".
    /// </summary>
    private static string Clean(string? text)
    {
        if (string.IsNullOrEmpty(text))
            return string.Empty;
        var sb = new StringBuilder(text!.Length);
        foreach (char c in text)
            sb.Append(char.IsControl(c) ? ' ' : c);
        return sb.ToString().Trim();
    }
}
