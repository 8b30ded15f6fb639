using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;

namespace Overtime.Logic;

/// <summary>
/// The veteran moments a save has had, one per night at most, kept in the save so a moment is
/// had once. A record for another save, or one that cannot be read, reads as empty.
/// </summary>
public sealed class VeteranLedger
{
    public const int FormatVersion = 1;
    private const string Header = "overtime veteran moments";

    private readonly SortedDictionary<int, string> _nights = new();

    private VeteranLedger(int saveSeed)
    {
        SaveSeed = saveSeed;
    }

    public int SaveSeed { get; }

    /// <summary>Moments recorded.</summary>
    public int Count => _nights.Count;

    /// <summary>The night of the last moment, 0 for none.</summary>
    public int LastNight => _nights.Count == 0 ? 0 : _nights.Keys.Max();

    public static VeteranLedger Empty(int saveSeed) => new(saveSeed);

    public static VeteranLedger Decode(string? text, int saveSeed)
    {
        if (string.IsNullOrEmpty(text)) return Empty(saveSeed);

        string[] lines = text!.Replace("\r\n", "\n").Split('\n');
        if (lines.Length < 2
            || lines[0] != Header + "\t" + FormatVersion.ToString(CultureInfo.InvariantCulture)
            || !lines[1].StartsWith("save\t", StringComparison.Ordinal)
            || !int.TryParse(lines[1].Substring(5), NumberStyles.Integer, CultureInfo.InvariantCulture, out int save))
        {
            return Empty(saveSeed);
        }

        var ledger = Empty(saveSeed);
        if (save != saveSeed) return ledger;

        for (int i = 2; i < lines.Length; i++)
        {
            if (lines[i].Length == 0) continue;
            string[] f = lines[i].Split('\t');
            if (f.Length != 3 || f[0] != "night"
                || !int.TryParse(f[1], NumberStyles.Integer, CultureInfo.InvariantCulture, out int night)
                || night < 1 || f[2].Length == 0 || ledger._nights.ContainsKey(night))
            {
                return Empty(saveSeed);
            }
            ledger._nights[night] = f[2];
        }
        return ledger;
    }

    public string Encode()
    {
        var sb = new StringBuilder();
        sb.Append(Header).Append('\t').Append(FormatVersion.ToString(CultureInfo.InvariantCulture)).Append('\n');
        sb.Append("save\t").Append(SaveSeed.ToString(CultureInfo.InvariantCulture)).Append('\n');
        foreach (var night in _nights)
        {
            sb.Append("night\t").Append(night.Key.ToString(CultureInfo.InvariantCulture))
                .Append('\t').Append(night.Value).Append('\n');
        }
        return sb.ToString();
    }

    /// <summary>
    /// The moment a night had. A night played again replaces what it had, and the nights after it
    /// are dropped: that future has not happened any more.
    /// </summary>
    public void Record(int night, string momentId)
    {
        if (night < 1 || string.IsNullOrEmpty(momentId)) return;
        foreach (int later in _nights.Keys.Where(n => n > night).ToList()) _nights.Remove(later);
        _nights[night] = momentId.Replace('\t', ' ').Replace('\n', ' ').Replace('\r', ' ');
    }

    /// <summary>The moments already had.</summary>
    public ISet<string> SpentIds() => new HashSet<string>(_nights.Values, StringComparer.Ordinal);
}
