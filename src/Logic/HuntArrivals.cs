using System;
using System.Collections.Generic;
using System.Linq;

namespace Overtime.Logic;

/// <summary>
/// Spreads a hunt's held monsters over its spawn points and over time: all from one side, from
/// two, or from everywhere; all at once, one after another, or in two waves. Every choice comes
/// from the hunt's seed, so the same save, slot and night always comes in the same way.
/// </summary>
public static class HuntArrivals
{
    /// <summary>
    /// Names for the spawn points by index, for the log. A point past the list is named by its
    /// number.
    /// </summary>
    public static readonly IReadOnlyList<string> PointNames = new[]
    {
        "from the road",
        "from the woods",
        "from behind the store",
        "from the pumps",
    };

    /// <summary>The longest any arrival is held, in seconds.</summary>
    public const double LongestDelay = 45d;

    public static ArrivalPlan Plan(List<int> held, int points, ulong seed)
    {
        if (held == null || held.Count == 0 || points < 1)
            return new ArrivalPlan(Array.Empty<Arrival>(), "nowhere", "never");

        var entryDraw = new SeededRandom(StorySeed.Stream(seed, "arrival entry"));
        var timingDraw = new SeededRandom(StorySeed.Stream(seed, "arrival timing"));
        var pointDraw = new SeededRandom(StorySeed.Stream(seed, "arrival points"));

        // Where from: one point, two points, or each its own.
        int entry = points < 2 ? 0 : entryDraw.Next(3);
        int first = pointDraw.Next(points);
        int second = points < 2 ? first : (first + 1 + pointDraw.Next(points - 1)) % points;

        // When: 0 all at once, 1 one after another, 2 in two waves.
        int timing = held.Count < 2 ? 0 : timingDraw.Next(3);
        double step = 4 + timingDraw.Next(7);          // 4 to 10 s between arrivals
        double waveGap = 20 + timingDraw.Next(11);     // 20 to 30 s between the waves
        int firstWave = (held.Count + 1) / 2;

        var arrivals = new List<Arrival>(held.Count);
        for (int i = 0; i < held.Count; i++)
        {
            int point = entry switch
            {
                0 => first,
                1 => i % 2 == 0 ? first : second,
                _ => pointDraw.Next(points),
            };
            double delay = timing switch
            {
                1 => i * step,
                2 => i < firstWave ? 0d : waveGap,
                _ => 0d,
            };
            arrivals.Add(new Arrival(held[i], point, Math.Min(LongestDelay, delay)));
        }

        string entryWords = entry switch
        {
            0 => "all from one side",
            1 => "from two sides",
            _ => "from every side",
        };
        string timingWords = timing switch
        {
            1 => "one after another",
            2 => "in two waves",
            _ => "all at once",
        };
        return new ArrivalPlan(arrivals.OrderBy(a => a.Delay).ToList(), entryWords, timingWords);
    }
}
