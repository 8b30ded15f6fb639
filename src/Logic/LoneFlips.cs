using System;
using System.Collections.Generic;

namespace Overtime.Logic;

/// <summary>
/// Which doors a late joiner needs pressed for them alone. A joiner's doors start shut, so every
/// door open on the host needs one press; a boarded door is left to its barricade.
/// </summary>
public static class LoneFlips
{
    /// <summary>The names to press, in the order read, each once.</summary>
    public static List<string> For(List<(string Door, bool Open)> readings, IReadOnlyCollection<string> boarded)
    {
        var names = new List<string>();
        var seen = new HashSet<string>(StringComparer.Ordinal);
        if (readings == null) return names;
        foreach (var (door, open) in readings)
        {
            if (!open || door == null || (boarded != null && boarded.Contains(door, StringComparer.Ordinal)) || !seen.Add(door)) continue;
            names.Add(door);
        }
        return names;
    }

    /// <summary>The line for the log, or null when no door needed pressing.</summary>
    public static string? Line(int playerId, List<string> pressed, List<string> failed)
    {
        bool anyPressed = pressed != null && pressed.Count > 0;
        bool anyFailed = failed != null && failed.Count > 0;
        if (!anyPressed && !anyFailed) return null;

        string line = "late join: player " + playerId;
        if (anyPressed) line += " had " + string.Join(", ", pressed!) + " pressed open for them";
        if (anyFailed) line += (anyPressed ? "; " : " ") + "could not have " + string.Join(", ", failed!) + " pressed";
        return line;
    }
}
