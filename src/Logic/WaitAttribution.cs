using System;
using System.Collections.Generic;

namespace Overtime.Logic;

/// <summary>
/// Turns a gate's bare count of completions into seats. Players known to be done, and players
/// the host already pushed, are done; the rest of the count is handed to players still here, in
/// order, since somebody away is the least likely to have done it.
/// </summary>
public static class WaitAttribution
{
    public static List<WaitSeat> FromCount(List<int> ids, HashSet<int>? known, HashSet<int>? credited, int completions, Func<int, bool>? isAway)
    {
        var seats = new List<WaitSeat>();
        if (ids == null) return seats;

        var done = new HashSet<int>();
        foreach (int id in ids)
            if ((known != null && known.Contains(id)) || (credited != null && credited.Contains(id))) done.Add(id);

        int unnamed = Math.Max(0, completions - done.Count);
        // Present players first, then away ones, each in list order.
        for (int pass = 0; pass < 2 && unnamed > 0; pass++)
        {
            foreach (int id in ids)
            {
                if (unnamed == 0) break;
                if (done.Contains(id) || Away(isAway, id) != (pass == 1)) continue;
                done.Add(id);
                unnamed--;
            }
        }

        foreach (int id in ids)
            seats.Add(new WaitSeat(id, done.Contains(id), Away(isAway, id)));
        return seats;
    }

    /// <summary>
    /// How many completions the host may send: no more than the players asked for, and no more
    /// than the count still lacks.
    /// </summary>
    public static int PushesOwed(int players, int playerCount, int completions) =>
        Math.Max(0, Math.Min(players, playerCount - completions));

    private static bool Away(Func<int, bool>? isAway, int id) => isAway != null && isAway(id);
}
