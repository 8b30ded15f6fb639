using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace Overtime.Logic;

/// <summary>
/// The played-to mark each night of a save was dealt under on Auto, so a night already dealt keeps
/// its level when it is played again. Kept per slot for one save seed: a new save in the slot
/// starts with no pins. Text that cannot be read is read as no pins.
/// </summary>
public sealed class AutoNightPins
{
    public const int FormatVersion = 1;
    private const string Header = "overtime auto nights";

    private readonly SortedDictionary<int, int> _pins = new();
    private int _saveSeed;
    private bool _hasSeed;

    private AutoNightPins()
    {
    }

    public static AutoNightPins Decode(string? text)
    {
        var pins = new AutoNightPins();
        if (string.IsNullOrEmpty(text)) return pins;

        string[] lines = text!.Replace("\r\n", "\n").Split('\n');
        if (lines.Length < 2
            || lines[0] != Header + "\t" + FormatVersion.ToString(CultureInfo.InvariantCulture)
            || !lines[1].StartsWith("seed\t", StringComparison.Ordinal)
            || !Int(lines[1].Substring(5), out int seed))
        {
            return new AutoNightPins();
        }

        pins._saveSeed = seed;
        pins._hasSeed = true;
        for (int i = 2; i < lines.Length; i++)
        {
            if (lines[i].Length == 0) continue;
            string[] f = lines[i].Split('\t');
            if (f.Length != 3 || f[0] != "night" || !Int(f[1], out int night) || !Int(f[2], out int playedTo)
                || night < 1 || playedTo < 0 || pins._pins.ContainsKey(night))
            {
                return new AutoNightPins();
            }
            pins._pins[night] = playedTo;
        }
        return pins;
    }

    public string Encode()
    {
        var sb = new StringBuilder();
        sb.Append(Header).Append('\t').Append(FormatVersion.ToString(CultureInfo.InvariantCulture)).Append('\n');
        if (!_hasSeed) return sb.ToString();
        sb.Append("seed\t").Append(_saveSeed.ToString(CultureInfo.InvariantCulture)).Append('\n');
        foreach (var pin in _pins)
        {
            sb.Append("night\t").Append(pin.Key.ToString(CultureInfo.InvariantCulture))
                .Append('\t').Append(pin.Value.ToString(CultureInfo.InvariantCulture)).Append('\n');
        }
        return sb.ToString();
    }

    /// <summary>
    /// Pins the mark a night was dealt under. A night already pinned for this save keeps its
    /// first pin; a pin for another save throws the old pins away first.
    /// </summary>
    public void MarkFor(int saveSeed, int night, int playedTo)
    {
        if (night < 1) return;
        if (!_hasSeed || _saveSeed != saveSeed)
        {
            _pins.Clear();
            _saveSeed = saveSeed;
            _hasSeed = true;
        }
        if (!_pins.ContainsKey(night)) _pins[night] = Math.Max(0, playedTo);
    }

    /// <summary>The mark the night was dealt under, or <paramref name="fallback"/> when it has no pin for this save.</summary>
    public int Peek(int saveSeed, int night, int fallback) =>
        _hasSeed && _saveSeed == saveSeed && _pins.TryGetValue(night, out int pinned) ? pinned : fallback;

    private static bool Int(string text, out int value) =>
        int.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out value);
}
