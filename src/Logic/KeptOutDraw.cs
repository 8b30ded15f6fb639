namespace Overtime.Logic;

using System;
using System.Collections.Generic;

/// <summary>
/// Swaps the customers of the game's own draw whose face somebody else already wore in the save
/// for others from the same pool, under the game's own draw rules.
/// </summary>
public static class KeptOutDraw
{
    /// <summary>
    /// For each drawn customer not pinned to a day whose owner is kept out, the index and a
    /// replacement, or null when nobody can come instead. A replacement is of the same kind (copy
    /// or not), not drawn or chosen already, not met or killed in the save, free to come tonight,
    /// and wears no kept out face; it is picked with <paramref name="draw"/> from those that fit.
    /// </summary>
    public static IEnumerable<(int index, DrawnNpc? replacement)> Replace(
        List<DrawnNpc> drawn,
        List<DrawnNpc> pooled,
        int night,
        HashSet<string> met,
        HashSet<string> killed,
        Func<string, bool> keptOut,
        Func<int, int> draw)
    {
        List<(int, DrawnNpc?)> swaps = new();
        if (drawn == null) return swaps;

        HashSet<string> taken = new(StringComparer.Ordinal);
        foreach (DrawnNpc npc in drawn)
        {
            if (npc != null) taken.Add(npc.Id);
        }

        for (int index = 0; index < drawn.Count; index++)
        {
            DrawnNpc npc = drawn[index];
            if (npc?.Owner == null || npc.OnlyDay >= 0 || keptOut == null || !keptOut(npc.Owner)) continue;

            List<DrawnNpc> fit = new();
            foreach (DrawnNpc candidate in pooled ?? new List<DrawnNpc>())
            {
                if (candidate != null && candidate.Copy == npc.Copy && !taken.Contains(candidate.Id)
                    && CanCome(candidate, night, met, killed)
                    && (candidate.Owner == null || !keptOut(candidate.Owner)))
                {
                    fit.Add(candidate);
                }
            }

            DrawnNpc? replacement = null;
            if (fit.Count > 0)
            {
                replacement = fit[Math.Clamp(draw == null ? 0 : draw(fit.Count), 0, fit.Count - 1)];
                taken.Add(replacement.Id);
            }
            swaps.Add((index, replacement));
        }
        return swaps;
    }

    private static bool CanCome(DrawnNpc npc, int night, HashSet<string> met, HashSet<string> killed)
    {
        if (met != null && met.Contains(npc.Id)) return false;
        if (killed != null && killed.Contains(npc.Id)) return false;
        if (npc.OnlyDay >= 0 && npc.OnlyDay != night) return false;
        if (night <= npc.After) return false;
        if (npc.Before > 0 && night >= npc.Before) return false;
        foreach (string alive in npc.MustBeAlive)
        {
            if (killed != null && killed.Contains(alive)) return false;
        }
        foreach (string seen in npc.MustHaveMet)
        {
            if (met == null || !met.Contains(seen)) return false;
        }
        return true;
    }
}
