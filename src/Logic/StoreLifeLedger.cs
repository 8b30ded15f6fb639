namespace Overtime.Logic;

using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;


/// <summary>One effect a played night ended on. The person is the full name it recorded.</summary>
public sealed class StoreLifeEvent
{
    public StoreLifeEvent(Consequence kind, string dialogueId, string person, bool driver,
        int car)
    {
        Kind = kind;
        // Tabs and line breaks are turned into spaces, so the values can't break the tab-separated
        // lines of the file.
        DialogueId = Clean(dialogueId);
        Person = Clean(person);
        Driver = driver;
        // Every negative car number is stored as -1.
        Car = car < 0 ? -1 : car;
    }

    public Consequence Kind { get; }
    public string DialogueId { get; }
    public string Person { get; }
    public bool Driver { get; }
    public int Car { get; }

    /// <summary>
    /// Value equality over every field, so two identical events compare equal.
    /// </summary>
    public override bool Equals(object obj) =>
        obj is StoreLifeEvent other && other.Kind == Kind &&
        other.DialogueId == DialogueId && other.Person == Person &&
        other.Driver == Driver && other.Car == Car;

    public override int GetHashCode() => HashCode.Combine(Kind, DialogueId, Person, Driver, Car);

    public override string ToString() =>
        Kind + " " + DialogueId + " (" + Person + ")" +
            (Driver ? ", driver in car " + Car : string.Empty);

    internal static string Clean(string value) =>
        (value ?? string.Empty).Replace('\t', ' ').Replace('\n', ' ').Replace('\r', ' ').Trim();
}


/// <summary>One order a night called for and how it went in.</summary>
public readonly struct StoreLifeOrderRecord
{
    public StoreLifeOrderRecord(OrderKind kind, int target, OrderStatus status)
    {
        Kind = kind;
        Target = target;
        Status = status;
    }

    public OrderKind Kind { get; }
    public int Target { get; }
    public OrderStatus Status { get; }
}


/// <summary>Everything a played night left behind outside the story flags and the counter.</summary>
public sealed class StoreLifeNightRecord
{
    public List<StoreLifeEvent> Events { get; } = new List<StoreLifeEvent>();

    public List<StoreLifeOrderRecord> Orders { get; } = new List<StoreLifeOrderRecord>();

    public List<DressingReview> Reviews { get; } = new List<DressingReview>();
}


/// <summary>
/// What the host keeps between nights: which effect each played night ended on, what
/// its orders did, and what its register printed — the reviews, with their stars and
/// reviewer.
///
/// A corrupt or unreadable file reads as a first visit — nothing on a wall, every
/// cadence back at 0. A file from a different save is never adopted.
/// </summary>
public sealed class StoreLifeLedger
{
    public const int FormatVersion = 1;
    private const string Header = "overtime store life";
    /// <summary>
    /// Sorted, so Encode writes nights in ascending order and Nights lists them that way.
    /// </summary>
    private readonly SortedDictionary<int, StoreLifeNightRecord> _nights =
        new SortedDictionary<int, StoreLifeNightRecord>();

    private StoreLifeLedger(int saveSeed, bool corrupt)
    {
        SaveSeed = saveSeed;
        WasCorrupt = corrupt;
    }

    public int SaveSeed { get; }

    /// <summary>True when a file existed but could not be read: the host still starts
    /// empty, but knows the file was bad.</summary>
    public bool WasCorrupt { get; }

    public static StoreLifeLedger Empty(int saveSeed) => new StoreLifeLedger(saveSeed, false);

    public IReadOnlyList<int> Nights => _nights.Keys.ToList();

    public bool Played(int night) => _nights.ContainsKey(night);

    public StoreLifeNightRecord On(int night) => _nights.TryGetValue(night, out var record)
        ? record : null;

    /// <summary>Records a played night, replacing whatever that night had before and
    /// forgetting every later night first: a night can only be played once, so after an
    /// early close anything recorded for the nights that never ran is the old future.</summary>
    public void Commit(int night, StoreLifeNightRecord record)
    {
        // The keys are copied to a list before removing any, because the dictionary can't change
        // while it is being enumerated.
        foreach (int later in _nights.Keys.Where(n => n >= night).ToList())
        {
            _nights.Remove(later);
        }
        // A null record is stored as an empty night, so the night still counts as played.
        _nights[night] = record ?? new StoreLifeNightRecord();
    }

    /// <summary>Every recorded review from nights before <paramref name="night"/>, copied
    /// with the night it was recorded on.</summary>
    public IReadOnlyList<DressingReview> ReviewsBefore(int night)
    {
        var list = new List<DressingReview>();
        foreach (var played in _nights)
        {
            if (played.Key >= night)
            {
                continue;
            }
            foreach (var review in played.Value.Reviews)
            {
                // A decoded review carries night 0, so it is copied here with its real night.
                list.Add(new DressingReview(played.Key, review.Key, review.Stars, review.Reviewer));
            }
        }
        return list;
    }

    /// <summary>How a played night's orders ended, in the order they were given.</summary>
    public IReadOnlyList<OrderStatus> OrdersOn(int night) =>
        _nights.TryGetValue(night, out var record)
            ? record.Orders.Select(o => o.Status).ToList()
            : Array.Empty<OrderStatus>();

    /// <summary>The kinds ordered over the last <paramref name="nights"/> nights,
    /// newest first, so a repeat can be held off.</summary>
    public IReadOnlyList<OrderKind> RecentOrderKinds(int night, int nights = 4)
    {
        var list = new List<OrderKind>();
        // Stops at night 1. A night with no record adds nothing, but still counts toward the
        // window.
        for (int n = night - 1; n >= night - nights && n >= 1; n--)
        {
            if (_nights.TryGetValue(n, out var record))
            {
                foreach (var order in record.Orders)
                {
                    list.Add(order.Kind);
                }
            }
        }
        return list;
    }

    /* ---------------------------------------------------------------------
     * File format
     *
     *   overtime store life 1 <save seed>
     *   night <n>
     *   event<tab><effect><tab><0|1 driver><tab><car><tab><dialogue><tab><person>
     *   order<tab><order><tab><target><tab><status>
     *   review<tab><stars><tab><reviewer><tab><key>
     *   end
     *
     * ------------------------------------------------------------------- */

    public string Encode()
    {
        var sb = new StringBuilder();
        sb.Append(Header).Append(' ')
            .Append(FormatVersion.ToString(CultureInfo.InvariantCulture)).Append(' ')
            .Append(SaveSeed.ToString(CultureInfo.InvariantCulture)).Append('\n');
        foreach (var (night, record) in _nights)
        {
            sb.Append("night ").Append(night.ToString(CultureInfo.InvariantCulture)).Append('\n');
            foreach (var item in record.Events)
            {
                // Enums are written by name, and Decode reads them back with Enum.TryParse.
                sb.Append("event\t").Append(item.Kind).Append('\t')
                    .Append(item.Driver ? '1' : '0').Append('\t')
                    .Append(item.Car.ToString(CultureInfo.InvariantCulture)).Append('\t')
                    .Append(item.DialogueId).Append('\t').Append(item.Person).Append('\n');
            }
            foreach (var order in record.Orders)
            {
                sb.Append("order\t").Append(order.Kind).Append('\t')
                    .Append(order.Target.ToString(CultureInfo.InvariantCulture)).Append('\t')
                    .Append(order.Status).Append('\n');
            }
            foreach (var review in record.Reviews)
            {
                sb.Append("review\t").Append(review.Stars.ToString(CultureInfo.InvariantCulture))
                    .Append('\t')
                    .Append(review.Reviewer.ToString(CultureInfo.InvariantCulture)).Append('\t')
                    .Append(StoreLifeEvent.Clean(review.Key)).Append('\n');
            }
        }
        sb.Append("end\n");
        return sb.ToString();
    }

    public static StoreLifeLedger Decode(string text, int saveSeed)
    {
        if (string.IsNullOrWhiteSpace(text))
        {
            return Empty(saveSeed);
        }
        // CRLF files are normalized first, so a stray carriage return can't end up in a value.
        string[] lines = text.Replace("\r\n", "\n").Split('\n');
        string[] head = lines[0].Split(' ');
        if (head.Length != 5 || head[0] + " " + head[1] + " " + head[2] != Header ||
            !int.TryParse(head[3], NumberStyles.Integer, CultureInfo.InvariantCulture,
                out int version) || version != FormatVersion ||
            !int.TryParse(head[4], NumberStyles.Integer, CultureInfo.InvariantCulture, out int seed))
        {
            // A bad header counts as corrupt, while a file from another seed further down is
            // treated as just empty.
            return new StoreLifeLedger(saveSeed, true);
        }
        if (seed != saveSeed)
        {
            // A readable file that belongs to a different save is ignored, and is not flagged as
            // corrupt.
            return Empty(saveSeed);
        }

        var ledger = new StoreLifeLedger(saveSeed, false);
        StoreLifeNightRecord current = null;
        bool ended = false;
        for (int i = 1; i < lines.Length; i++)
        {
            string raw = lines[i];
            if (raw.Length == 0)
            {
                continue;
            }
            // Any non-blank line after "end" makes the whole file corrupt.
            if (ended)
            {
                return new StoreLifeLedger(saveSeed, true);
            }
            if (raw == "end")
            {
                ended = true;
                continue;
            }
            if (raw.StartsWith("night ", StringComparison.Ordinal))
            {
                // Night numbers must be 1 or higher and can't repeat. Any error discards the whole
                // file rather than keeping part of it.
                if (!int.TryParse(raw.Substring(6), NumberStyles.Integer, CultureInfo.InvariantCulture,
                        out int night) || night < 1 || ledger._nights.ContainsKey(night))
                {
                    return new StoreLifeLedger(saveSeed, true);
                }
                current = new StoreLifeNightRecord();
                ledger._nights[night] = current;
                continue;
            }
            string[] parts = raw.Split('\t');
            // A record line that comes before any "night" line has nowhere to go, so it counts as
            // corruption.
            if (current == null || !Read(parts, current))
            {
                return new StoreLifeLedger(saveSeed, true);
            }
        }
        // A file with no "end" line is treated as cut short, and so as corrupt.
        return ended ? ledger : new StoreLifeLedger(saveSeed, true);
    }

    /// <summary>Records one record line into the played night it belongs to, or rejects it.</summary>
    private static bool Read(string[] parts, StoreLifeNightRecord record)
    {
        switch (parts[0])
        {
            case "event":
            {
                // IsDefined rejects numeric strings that TryParse would accept, such as an
                // out-of-range "99".
                if (parts.Length != 6 || !Enum.TryParse(parts[1], out Consequence kind) ||
                    !Enum.IsDefined(typeof(Consequence), kind) ||
                    parts[2] is not ("0" or "1") ||
                    !int.TryParse(parts[3], NumberStyles.Integer, CultureInfo.InvariantCulture,
                        out int car))
                {
                    break;
                }
                record.Events.Add(new StoreLifeEvent(kind, parts[4], parts[5], parts[2] == "1", car));
                return true;
            }
            case "order":
            {
                if (parts.Length != 4 || !Enum.TryParse(parts[1], out OrderKind order) ||
                    !Enum.IsDefined(typeof(OrderKind), order) ||
                    !int.TryParse(parts[2], NumberStyles.Integer, CultureInfo.InvariantCulture,
                        out int target) ||
                    !Enum.TryParse(parts[3], out OrderStatus status) ||
                    !Enum.IsDefined(typeof(OrderStatus), status))
                {
                    break;
                }
                record.Orders.Add(new StoreLifeOrderRecord(order, target, status));
                return true;
            }
            case "review":
            {
                if (parts.Length != 4 ||
                    !int.TryParse(parts[1], NumberStyles.Integer, CultureInfo.InvariantCulture,
                        out int stars) ||
                    !int.TryParse(parts[2], NumberStyles.Integer, CultureInfo.InvariantCulture,
                        out int reviewer))
                {
                    break;
                }
                // The night is left at 0 here, and ReviewsBefore adds the real one.
                record.Reviews.Add(new DressingReview(0, parts[3], stars, reviewer));
                return true;
            }
        }
        // An unknown tag, or a line that fails validation, falls through to here.
        return false;
    }
}
