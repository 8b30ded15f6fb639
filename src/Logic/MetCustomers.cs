namespace Overtime.Logic;

using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;

/// <summary>
/// Which of the pack's speakers a save has met, night by night. Each dialogue plays once a save,
/// so a speaker met on an earlier night is not drawn again. Recording a night again replaces what
/// it recorded.
///
/// A record for another save, or one that will not read, is taken as nobody met: the worst it can
/// do is let somebody come in twice.
/// </summary>
public sealed class MetCustomers
{
    public const int FormatVersion = 1;

    private const string Header = "overtime met";

    private readonly SortedDictionary<int, List<string>> _nights = new();

    private MetCustomers(int saveSeed)
    {
        SaveSeed = saveSeed;
    }

    /// <summary>The save the record belongs to.</summary>
    public int SaveSeed { get; }

    public static MetCustomers Empty(int saveSeed) => new(saveSeed);

    public static MetCustomers Decode(string? text, int saveSeed)
    {
        if (string.IsNullOrEmpty(text)) return Empty(saveSeed);

        string[] lines = text!.Replace("\r\n", "\n").Split('\n');
        // The first two lines must read "overtime met\t1" and "seed\t<number>".
        if (lines.Length < 2
            || lines[0] != Header + "\t" + FormatVersion.ToString(CultureInfo.InvariantCulture)
            || !lines[1].StartsWith("seed\t", StringComparison.Ordinal)
            || !int.TryParse(lines[1].Substring(5), NumberStyles.Integer, CultureInfo.InvariantCulture, out int seed)
            || seed != saveSeed)
        {
            return Empty(saveSeed);
        }

        MetCustomers met = Empty(saveSeed);
        for (int i = 2; i < lines.Length; i++)
        {
            if (lines[i].Length == 0) continue;
            string[] cells = lines[i].Split('\t');
            // A bad line discards the whole record; nothing read before it is kept.
            if (cells[0] != "night" || cells.Length < 2
                || !int.TryParse(cells[1], NumberStyles.Integer, CultureInfo.InvariantCulture, out int night)
                || met._nights.ContainsKey(night)
                || cells.Skip(2).Any(string.IsNullOrEmpty))
            {
                return Empty(saveSeed);
            }
            met._nights[night] = cells.Skip(2).Distinct(StringComparer.Ordinal).ToList();
        }
        return met;
    }

    public string Encode()
    {
        StringBuilder text = new();
        text.Append(Header).Append('\t').Append(FormatVersion.ToString(CultureInfo.InvariantCulture)).Append('\n');
        text.Append("seed\t").Append(SaveSeed.ToString(CultureInfo.InvariantCulture)).Append('\n');
        foreach (KeyValuePair<int, List<string>> night in _nights)
        {
            text.Append("night\t").Append(night.Key.ToString(CultureInfo.InvariantCulture));
            foreach (string id in night.Value) text.Append('\t').Append(id);
            text.Append('\n');
        }
        return text.ToString();
    }

    /// <summary>
    /// Who came in on a night, replacing what that night recorded before. Blank ids, and ids that
    /// could not be written back (tabs, line breaks), are left out.
    /// </summary>
    public void Record(int night, List<string> ids)
    {
        _nights[night] = (ids ?? new List<string>())
            .Where(id => !string.IsNullOrEmpty(id) && id.IndexOfAny(new[] { '\t', '\n', '\r' }) < 0)
            .Distinct(StringComparer.Ordinal)
            .ToList();
    }

    /// <summary>Whether the speaker came in on a night before this one.</summary>
    public bool MetBefore(string dialogueId, int night)
    {
        foreach (KeyValuePair<int, List<string>> met in _nights)
        {
            if (met.Key >= night) break;
            if (met.Value.Contains(dialogueId, StringComparer.Ordinal)) return true;
        }
        return false;
    }

    /// <summary>Every speaker met on the nights before this one, each once, earliest first.</summary>
    public IEnumerable<string> MetBeforeNight(int night) =>
        _nights.Where(met => met.Key < night).SelectMany(met => met.Value).Distinct(StringComparer.Ordinal);

    /// <summary>
    /// Draws up to <paramref name="count"/> of the candidates (one a person, by weight, see
    /// <see cref="CustomerScheduler.Choose"/>), leaving out every speaker already met before the
    /// night. The ids of <paramref name="oneMeeting"/> share one meeting: once any of them was met,
    /// none of them is drawn.
    /// </summary>
    public IReadOnlyList<CustomerSpec> Choose(int night, IReadOnlyList<CustomerSpec> candidates, int count,
        string[] oneMeeting, Func<int, int> draw)
    {
        bool shared = oneMeeting != null && oneMeeting.Any(id => MetBefore(id, night));
        List<CustomerSpec> pool = new();
        foreach (CustomerSpec spec in candidates ?? Array.Empty<CustomerSpec>())
        {
            if (spec == null || MetBefore(spec.DialogueId, night)) continue;
            if (shared && Array.IndexOf(oneMeeting!, spec.DialogueId) >= 0) continue;
            pool.Add(spec);
        }
        return CustomerScheduler.Choose(pool, count, draw);
    }
}
