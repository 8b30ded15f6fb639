namespace Overtime.Logic;

using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

/// <summary>
/// One logged line: when it was written, at which level, and by which module.
/// </summary>
public readonly struct DiagnosticEntry
{
    public DiagnosticEntry(double seconds, OvertimeLogLevel level, string module, string message)
    {
        Seconds = seconds;
        Level = level;
        Module = module ?? string.Empty;
        Message = message ?? string.Empty;
    }

    public double Seconds { get; }
    public OvertimeLogLevel Level { get; }
    public string Module { get; }
    public string Message { get; }

    /// <summary>
    /// Seconds are padded to seven characters so the columns line up. For example, 12.34 formats as
    /// "[+   12.3s]".
    /// </summary>
    public string Format() => "[+" + Seconds.ToString("0.0", CultureInfo.InvariantCulture).PadLeft(7)
        + "s] [" + Module + "] " + Tag(Level) + Message;

    /// <summary>
    /// Info has no tag on purpose, so ordinary lines read without a prefix.
    /// </summary>
    public static string Tag(OvertimeLogLevel level) => level switch
    {
        OvertimeLogLevel.Error => "ERROR ",
        OvertimeLogLevel.Warning => "WARN ",
        OvertimeLogLevel.Verbose => "(v) ",
        _ => string.Empty,
    };
}

/// <summary>
/// Every module's lines for the session, bounded by the capacity given at construction (<see cref="DefaultCapacity"/>
/// is the fallback only), with per-module counts kept even after the ledger is full.
/// </summary>
public sealed class DiagnosticsLedger
{
    public const int DefaultCapacity = 5000;

    private readonly int _capacity;
    private readonly List<DiagnosticEntry> _entries = new List<DiagnosticEntry>();
    private readonly List<string> _expected = new List<string>();
    private readonly Dictionary<string, int[]> _counts = new Dictionary<string, int[]>(StringComparer.Ordinal);

    public DiagnosticsLedger(int capacity = DefaultCapacity)
    {
        if (capacity < 1) throw new ArgumentOutOfRangeException(nameof(capacity), capacity,
            "a ledger holds at least one line");
        _capacity = capacity;
    }

    public IReadOnlyList<DiagnosticEntry> Entries => _entries;
    public IReadOnlyList<string> Expected => _expected;
    public int Dropped { get; private set; }

    /// <summary>
    /// Registers a module that must appear in the summary whether or not it ever logged.
    /// </summary>
    public void Expect(string module)
    {
        // Expecting a module twice has no effect. Creating its bucket here makes it appear in
        // CountsNow with zeros even before it logs.
        if (string.IsNullOrEmpty(module) || _expected.Contains(module)) return;
        _expected.Add(module);
        Bucket(module);
    }

    /// <summary>
    /// Counts the line always; keeps it only while the ledger has room.
    /// </summary>
    public void Note(double seconds, OvertimeLogLevel level, string module, string message)
    {
        // None is not a level with a slot. Without this check, Slot would return -1 and the
        // increment would throw.
        if (level == OvertimeLogLevel.Off) return;
        var entry = new DiagnosticEntry(seconds, level, module, message);
        // The count is taken before the capacity check, so the totals stay exact after lines start
        // being dropped.
        Bucket(entry.Module)[Slot(level)]++;
        if (_entries.Count >= _capacity) { Dropped++; return; }
        _entries.Add(entry);
    }

    public int Count(string module) =>
        _counts.TryGetValue(module ?? string.Empty, out var bucket) ? Total(bucket) : 0;

    public int Count(string module, OvertimeLogLevel level) =>
        _counts.TryGetValue(module ?? string.Empty, out var bucket) && level != OvertimeLogLevel.Off
            ? bucket[Slot(level)] : 0;

    /// <summary>The registered modules that have said nothing.</summary>
    public IEnumerable<string> Silent
    {
        get
        {
            foreach (var module in _expected)
            {
                if (Count(module) == 0) yield return module;
            }
        }
    }

    /// <summary>
    /// One row per speaking module (total, then whichever levels it used), then who has said nothing. Registered
    /// modules come first, in registration order.
    /// </summary>
    public IEnumerable<string> Summary(string heading) => Summarise(heading, null);

    /// <summary>
    /// Every module's counts right now, as an independent copy.
    /// </summary>
    public Dictionary<string, int[]> CountsNow()
    {
        var copy = new Dictionary<string, int[]>(StringComparer.Ordinal);
        foreach (var pair in _counts) copy[pair.Key] = (int[])pair.Value.Clone();
        return copy;
    }

    /// <summary>
    /// <see cref="Summary"/>'s rows for what was counted since <paramref name="baseline"/>. A module missing from the
    /// baseline is counted in full.
    /// </summary>
    public IEnumerable<string> SummarySince(Dictionary<string, int[]>? baseline, string heading)
    {
        var deltas = new Dictionary<string, int[]>(StringComparer.Ordinal);
        foreach (var pair in _counts)
        {
            var delta = (int[])pair.Value.Clone();
            if (baseline is not null && baseline.TryGetValue(pair.Key, out var was))
            {
                // The loop runs only over the slots both arrays have. A module that first spoke
                // after the baseline keeps its full count.
                for (var i = 0; i < delta.Length && i < was.Length; i++) delta[i] -= was[i];
            }
            deltas[pair.Key] = delta;
        }
        return Summarise(heading, deltas);
    }

    public void Clear()
    {
        _entries.Clear();
        // Clear removes the expected modules as well, so callers must register them again with
        // Expect.
        _counts.Clear();
        _expected.Clear();
        Dropped = 0;
    }

    private IEnumerable<string> Summarise(string heading, Dictionary<string, int[]>? counts)
    {
        var source = counts ?? _counts;
        var lines = new List<string> { heading ?? string.Empty };
        var spoke = new HashSet<string>(StringComparer.Ordinal);
        var silent = new List<string>();
        foreach (var module in _expected)
        {
            spoke.Add(module);
            // Expected modules keep registration order and are listed as silent when their total
            // is zero. Other modules follow in dictionary order.
            if (source.TryGetValue(module, out var bucket) && Total(bucket) > 0) lines.Add(Row(module, bucket));
            else silent.Add(module);
        }
        foreach (var pair in source)
        {
            if (spoke.Contains(pair.Key) || Total(pair.Value) <= 0) continue;
            lines.Add(Row(pair.Key, pair.Value));
        }
        lines.Add(silent.Count == 0 ? "every module spoke" : "said nothing: " + string.Join(", ", silent));
        // Only the live summary mentions dropped lines; a delta summary would attribute them to
        // the wrong period.
        if (counts is null && Dropped > 0) lines.Add(Dropped + " lines dropped after the ledger filled");
        return lines;
    }

    private static string Row(string module, int[] bucket)
    {
        var sb = new System.Text.StringBuilder();
        sb.Append(module).Append(": ").Append(Total(bucket)).Append(Total(bucket) == 1 ? " line" : " lines");
        var parts = new List<string>();
        // Slots follow the Levels order: 0 error, 1 warning, 2 info, 3 verbose.
        if (bucket[0] > 0) parts.Add(bucket[0] + " error" + (bucket[0] == 1 ? "" : "s"));
        if (bucket[1] > 0) parts.Add(bucket[1] + " warning" + (bucket[1] == 1 ? "" : "s"));
        if (bucket[2] > 0) parts.Add(bucket[2] + " info");
        if (bucket[3] > 0) parts.Add(bucket[3] + " verbose");
        if (parts.Count > 0)
        {
            sb.Append(" (").Append(string.Join(", ", parts)).Append(')');
        }
        return sb.ToString();
    }

    private static int Total(int[] bucket)
    {
        var total = 0;
        foreach (var n in bucket) total += n;
        return total;
    }

    private int[] Bucket(string module)
    {
        if (!_counts.TryGetValue(module, out var bucket))
        {
            // The bucket is sized from Levels, so adding a level widens every bucket. Row,
            // however, prints only slots 0 to 3.
            bucket = new int[Levels.Length];
            _counts[module] = bucket;
        }
        return bucket;
    }

    private static readonly OvertimeLogLevel[] Levels = { OvertimeLogLevel.Error, OvertimeLogLevel.Warning, OvertimeLogLevel.Info, OvertimeLogLevel.Verbose };

    /// <summary>
    /// Returns -1 for a level not in Levels, including None.
    /// </summary>
    private static int Slot(OvertimeLogLevel level) => Array.IndexOf(Levels, level);
}
