namespace Overtime.Logic;

using System;
using System.Collections.Generic;
using System.Text;

/// <summary>
/// Tonight's beats as one line the host can share with everyone.
///
/// Nothing here is remembered between nights.
/// </summary>
public sealed class NightSummary
{
    /// <summary>
    /// The most one payload may carry. A longer line is sent cut rather than whole.
    /// </summary>
    public const int MaxBytes = 1000;

    private readonly List<string> _things = new();

    public NightSummary(int night)
    {
        Night = night;
    }

    public int Night { get; }

    public string Variant { get; set; }

    public bool Any => _things.Count > 0;

    public IReadOnlyList<string> Things => _things;

    /// <summary>A beat, once: the same beat added twice is kept once.</summary>
    public void Add(string what)
    {
        // Comparison is exact and case-sensitive, so beats differing in case or spacing are both
        // kept.
        if (!string.IsNullOrWhiteSpace(what) && !_things.Contains(what))
        {
            _things.Add(what);
        }
    }

    /// <summary>
    /// One line. A night with nothing in it says so.
    /// </summary>
    public string Line()
    {
        // Null and empty Variant both leave the comma out.
        string head = "night " + Night + (string.IsNullOrEmpty(Variant) ? string.Empty : ", " + Variant);
        return _things.Count == 0
            ? head + ": nothing from Overtime"
            : head + ": " + string.Join(", ", _things);
    }

    /// <summary>
    /// The line as bytes no larger than <see cref="MaxBytes"/>, shortened until it fits.
    /// </summary>
    public byte[] Encode()
    {
        byte[] payload = Encoding.UTF8.GetBytes(Line());
        if (payload.Length <= MaxBytes)
        {
            return payload;
        }

        string line = Line();
        int cut = line.Length;
        // Steps back by a quarter of the excess bytes, since one char is at most four UTF-8 bytes
        // here; the step is at least one, so the loop ends.
        while (cut > 0 && Encoding.UTF8.GetByteCount(line[..cut]) > MaxBytes)
        {
            cut -= Math.Max(1, (Encoding.UTF8.GetByteCount(line[..cut]) - MaxBytes) / 4);
        }

        // Cutting by char index can split a surrogate pair, whose half encodes as a replacement
        // character.
        return Encoding.UTF8.GetBytes(line[..Math.Max(0, cut)]);
    }

    /// <summary>Decodes a payload, or says it carries nothing usable: empty, or too large to have come from this mod.</summary>
    public static bool TryDecode(byte[] payload, out string line)
    {
        line = null;
        // Anything over MaxBytes is refused outright, matching what Encode can produce.
        if (payload == null || payload.Length == 0 || payload.Length > MaxBytes)
        {
            return false;
        }

        line = Encoding.UTF8.GetString(payload);
        return line.Length > 0;
    }
}
