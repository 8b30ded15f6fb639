using System;
using System.Collections.Generic;

namespace Overtime.Logic
{
    public static class DumpsterPath
    {
        /// <summary>The night the dumpster path ends.</summary>
        public const int GoneOnNight = 3;

        public static List<int> Targets(int night, int occurrencesPlayed, bool endless)
        {
            var targets = new List<int>();
            // No targets in endless, outside nights 1 to 3, or once night 3 has had any
            // occurrence.
            if (endless || night < 1 || night > GoneOnNight || night == GoneOnNight && occurrencesPlayed > 0) return targets;

            var move = -1;
            foreach (var item in Moves)
            {
                // A move counts once its night is past, or it is tonight and its occurrence number
                // is below the occurrences played.
                if (item.Item1 < night || item.Item1 == night && item.Item2 < occurrencesPlayed)
                {
                    if (!targets.Contains(item.Item3)) targets.Add(item.Item3);
                    if (item.Item1 == night) move = item.Item3;
                }
            }

            // The area tonight's latest move went to is left out; with no move tonight this
            // removes -1, which is never present.
            targets.Remove(move);
            targets.Sort();
            return targets;
        }

        /// <summary>One of the targets for a roll between 0 and 1, or -1 when there are none.</summary>
        public static int Choose(IReadOnlyList<int> targets, double roll)
        {
            if (targets == null || targets.Count == 0) return -1;
            // The roll is clamped to 0..1 and a roll of exactly 1 is pulled back to the last
            // index.
            var index = (int)(Math.Max(0d, Math.Min(1d, roll)) * targets.Count);
            return targets[Math.Min(index, targets.Count - 1)];
        }

        /// <summary>Nights, occurrence played so far, area the dumpster is spelled out for tonight.</summary>
        private static readonly (int, int, int)[] Moves =
        {
            (1, 2, 2),
            (1, 4, 3),
            (1, 5, 4),
            (2, 0, 4),
            (2, 2, 5),
            (2, 3, 6),
            (2, 5, 7),
        };
    }
}
