using System;
using System.Collections.Generic;

namespace Overtime.Logic
{
    /// <summary>
    /// Scales monster point costs and story hunt rosters for crews larger than the floor.
    /// </summary>
    public static class HuntBudget
    {
        /// <summary>Up to this many players the costs stay unscaled.</summary>
        public const int ScalingFloor = 3;

        /// <summary>The extra share of every player beyond the floor.</summary>
        public const double PerExtraPlayer = 0.25;

        /// <summary>The lowest scaled cost.</summary>
        public const int MinimumCost = 1;

        /// <summary>The most monsters a grown story roster may hold.</summary>
        public const int MostStoryMonsters = 10;

        /// <summary>The cost multiplier for a crew: 1.0 through the floor, up a quarter per head from four to seven.</summary>
        public static double Multiplier(int playerCount)
        {
            if(playerCount <= ScalingFloor)
                return 1;
            // Crews above seven are counted as seven, so the multiplier never exceeds 1 + 4 * 0.25
            // = 2.0.
            int counted = playerCount > 7 ? 7 : playerCount;
            return 1 + (counted - ScalingFloor) * PerExtraPlayer;
        }

        /// <summary>Divides every positive cost by the multiplier, a non-positive one untouched.</summary>
        public static int[] ScaleCosts(int[] costs, int playerCount)
        {
            // Null or empty input comes back as the same reference, not a copy.
            if(costs == null || costs.Length == 0)
                return costs;
            double factor = Multiplier(playerCount);
            // Through the floor the caller's own array is returned; only a real scaling allocates
            // a new one.
            if(factor <= 1)
                return costs;
            int[] scaled = new int[costs.Length];
            for(int i = 0; i < costs.Length; i++)
            {
                if(costs[i] <= 0)
                {
                    scaled[i] = costs[i];
                    continue;
                }
                // E.g. a cost of 5 with five players (factor 1.5) gives 3.33, rounded to 3;
                // midpoints round up, so 3 at factor 2.0 gives 2.
                int value = (int)Math.Round(costs[i] / factor, MidpointRounding.AwayFromZero);
                // A tiny positive cost never scales down to zero, so a positive cost stays
                // positive.
                scaled[i] = value < MinimumCost ? MinimumCost : value;
            }
            return scaled;
        }

        /// <summary>
        /// The crew a round is scaled for: the session's player count when there is one, the store's count otherwise.
        /// </summary>
        public static int Crew(int sessionPlayers, int storePlayers)
        {
            // A session count of zero or less is treated as no session.
            return sessionPlayers > 0 ? sessionPlayers : storePlayers;
        }

        /// <summary>
        /// Why a story hunt stays vanilla, or null when it may grow.
        /// </summary>
        public static string WhyStoryHuntStays(HuntSituation hunt, int playerCount)
        {
            // The checks run in this order, so the first reason that applies is the one reported.
            if(Multiplier(playerCount) <= 1)
                return "three or fewer players";
            if(hunt.Endless)
                return "endless spends the scaled table itself";
            if(hunt.Queued > 0)
                return "something else queued the monsters";
            if(hunt.Night > 5 && !hunt.DementedShown)
                return "the demented's first hunt";
            if(hunt.Night > 8 && !hunt.JackShown)
                return "the jack in the box's first hunt";
            if(hunt.HuntsDone == 1)
                return "the save's first hunt is the spider alone";
            if(HuntMix.Vanilla(hunt.Night, hunt.Solo).Count == 0)
                return "no monsters on this night";
            return null;
        }

        /// <summary>
        /// Grows a story night's roster with already shown monsters (the spider excepted) until the extra money of
        /// a bigger crew is spent or the roster is full. Deterministic over <paramref name="seed"/>.
        /// </summary>
        public static IReadOnlyList<int> GrowStoryRoster(IReadOnlyList<int> roster, IReadOnlyList<int> costs, IReadOnlyList<int> shown, int playerCount, ulong seed)
        {
            double factor = Multiplier(playerCount);
            if(roster == null || roster.Count == 0 || costs == null || factor <= 1)
                return roster;
            // The roster's unscaled price is what the bigger crew's extra money is measured from.
            int target = HuntMix.Price(roster, costs);
            if(target <= 0)
                return roster;
            List<int> candidates = new List<int>();
            if(shown != null)
                foreach(int index in shown)
                    if(index != 2 && index >= 0 && index < costs.Count && costs[index] > 0 && !candidates.Contains(index))
                        candidates.Add(index);
            if(candidates.Count == 0)
                return roster;
            // Sorting makes the candidate order, and so the seeded picks, independent of the order
            // shown was given in.
            candidates.Sort();
            List<int> grown = new List<int>(roster);
            // E.g. a roster worth 10 for six players (factor 1.75) has 7.5, rounded to 8, extra to
            // spend.
            int extra = (int)Math.Round(target * (factor - 1), MidpointRounding.AwayFromZero);
            SeededRandom random = new SeededRandom(StorySeed.Stream(seed, "hunt growth"));
            while(grown.Count < MostStoryMonsters)
            {
                List<int> affordable = new List<int>();
                foreach(int index in candidates)
                    if(costs[index] < extra * 2)
                        affordable.Add(index);
                if(affordable.Count == 0)
                    break;
                int pick = affordable[random.Next(affordable.Count)];
                grown.Add(pick);
                extra -= costs[pick];
            }
            return grown;
        }
    }
}
