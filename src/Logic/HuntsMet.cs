using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;

namespace Overtime.Logic;

/// <summary>
/// What a save's hunts have sent, night by night: each monster kind with the nights it came on.
/// Kept per slot, and tied to the save's seed, so a new save in the slot starts a new record.
/// Text that cannot be read is read as no record, never half a record.
/// </summary>
public sealed class HuntsMet
{
    public const int FormatVersion = 1;
    private const string Header = "overtime hunts met";

    /// <summary>Night and kind pairs, each once.</summary>
    private readonly SortedSet<(int Night, int Kind)> _entries = new();
    private bool _tracking;
    private int _saveSeed;

    private HuntsMet()
    {
    }

    public static HuntsMet Decode(string? text)
    {
        var met = new HuntsMet();
        if (string.IsNullOrEmpty(text)) return met;

        string[] lines = text!.Replace("\r\n", "\n").Split('\n');
        if (lines.Length < 2
            || lines[0] != Header + "\t" + FormatVersion.ToString(CultureInfo.InvariantCulture)
            || !lines[1].StartsWith("seed\t", StringComparison.Ordinal)
            || !Int(lines[1].Substring(5), out int seed))
        {
            return new HuntsMet();
        }

        met._tracking = true;
        met._saveSeed = seed;
        for (int i = 2; i < lines.Length; i++)
        {
            if (lines[i].Length == 0) continue;
            string[] f = lines[i].Split('\t');
            // One bad line and the whole record is dropped.
            if (f.Length != 3 || f[0] != "met" || !Int(f[1], out int night) || !Int(f[2], out int kind)
                || night < 0 || kind < 0)
            {
                return new HuntsMet();
            }
            met._entries.Add((night, kind));
        }
        return met;
    }

    public string Encode()
    {
        var sb = new StringBuilder();
        sb.Append(Header).Append('\t').Append(FormatVersion.ToString(CultureInfo.InvariantCulture)).Append('\n');
        if (!_tracking) return sb.ToString();
        sb.Append("seed\t").Append(_saveSeed.ToString(CultureInfo.InvariantCulture)).Append('\n');
        foreach (var (night, kind) in _entries)
        {
            sb.Append("met\t").Append(night.ToString(CultureInfo.InvariantCulture))
                .Append('\t').Append(kind.ToString(CultureInfo.InvariantCulture)).Append('\n');
        }
        return sb.ToString();
    }

    /// <summary>True when this record belongs to the save with this seed.</summary>
    public bool Tracks(int saveSeed) => _tracking && _saveSeed == saveSeed;

    /// <summary>Starts the record over for this save, from what it is known to have met already.</summary>
    public void Begin(int saveSeed, IReadOnlyList<(int Night, int Kind)>? entries)
    {
        _tracking = true;
        _saveSeed = saveSeed;
        _entries.Clear();
        if (entries == null) return;
        foreach (var (night, kind) in entries)
            if (night >= 0 && kind >= 0) _entries.Add((night, kind));
    }

    /// <summary>
    /// Notes a kind sent on a night; a record for another save is started over first. True when
    /// something changed, so a repeat of a known pair writes nothing.
    /// </summary>
    public bool Record(int saveSeed, int night, int kind)
    {
        if (night < 0 || kind < 0) return false;
        if (!Tracks(saveSeed)) Begin(saveSeed, null);
        return _entries.Add((night, kind));
    }

    /// <summary>The kinds met on nights before this one, each once, lowest first; never this night.</summary>
    public IReadOnlyList<int> Met(int saveSeed, int night)
    {
        if (!Tracks(saveSeed)) return Array.Empty<int>();
        return _entries.Where(e => e.Night < night).Select(e => e.Kind).Distinct().OrderBy(k => k).ToList();
    }

    /// <summary>
    /// What the hunts had sent by the time this night began, each kind once in the order first
    /// met: a first hunt on night 3 gives nothing for night 3 and that hunt's kinds for night 4,
    /// so what a later hunt did never goes into an earlier night's answer.
    /// </summary>
    public IReadOnlyList<int> Sent(int saveSeed, int night)
    {
        if (!Tracks(saveSeed)) return Array.Empty<int>();
        return _entries.Where(e => e.Night < night).Select(e => e.Kind).Distinct().ToList();
    }

    private static bool Int(string text, out int value) =>
        int.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out value);
}
