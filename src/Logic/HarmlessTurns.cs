using System;
using System.Collections.Generic;
using System.Globalization;

namespace Overtime.Logic
{
    /// <summary>
    /// Whether a harmless sighting turns into a monster on a night, as which kind, with which tell and for
    /// how long. Every draw is seeded from the night, the sighting and its ordinal.
    /// </summary>
    public static class HarmlessTurns
    {
        /// <summary>How close, flat and in height, a sighting must be to take the nearest ground.</summary>
        public const double GroundReach = 8.0;
        /// <summary>
        /// The most height difference, either way, for taking the nearest ground.
        /// </summary>
        public const double GroundRise = 2.5;

        /// <summary>The chance on the first night turns can happen.</summary>
        public const double FirstChance = 0.10;

        /// <summary>The story nights' ceiling, and the start of endless play past the finale.</summary>
        public const double StoryChance = 0.20;

        /// <summary>The night the story chance reaches StoryChance.</summary>
        public const int FullNight = 11;

        /// <summary>The finale; no turns on it or after, outside endless play.</summary>
        public const int FinaleNight = 13;

        /// <summary>Added per endless night past the finale.</summary>
        public const double EndlessStep = 0.005;

        /// <summary>
        /// The ceiling for the endless chance before the multiplier.
        /// </summary>
        public const double EndlessMost = 0.35;

        /// <summary>No chance goes above this, at any multiplier.</summary>
        public const double MostChance = 0.75;

        /// <summary>The night's ceiling at the default multiplier.</summary>
        public const double NightChance = 0.25;

        /// <summary>
        /// The multiplier, in percent, at which chances are unscaled.
        /// </summary>
        public const int MultiplierDefault = 100;

        /// <summary>The highest multiplier, in percent, that counts.</summary>
        public const int MultiplierMost = 300;

        /// <summary>How long a held dressing waits before giving up.</summary>
        public const double MostWaitSeconds = 20.0;

        /// <summary>How long a tell lasts.</summary>
        public const double TellSeconds = 2.5;

        /// <summary>
        /// The longest time a turn stays out.
        /// </summary>
        public const double MostOutSeconds = 45.0;

        /// <summary>The shortest time a turn stays out.</summary>
        public const double LeastOutSeconds = 30.0;

        /// <summary>Whether a sighting is close enough to the nearest ground to take it; never on the roof.</summary>
        public static bool TakesNearestGround(SightingPlace place, double flatDistance, double rise)
        {
            return place != SightingPlace.Roof && flatDistance <= GroundReach && Math.Abs(rise) <= GroundRise;
        }

        /// <summary>
        /// The night's chance of a turn: none until the night after the save's first hunt, then rising from
        /// FirstChance to StoryChance by FullNight; none on the finale and after outside endless play, and in
        /// endless play past the finale StoryChance plus EndlessStep a night, up to EndlessMost. Scaled by the
        /// multiplier, capped at MultiplierMost, and never above MostChance.
        /// </summary>
        public static double Chance(
            int night,
            bool endless,
            int firstHuntNight,
            int multiplierPercent)
        {
            if (night <= 1
                || firstHuntNight <= 0
                || night <= firstHuntNight
                || multiplierPercent <= 0)
            {
                return 0.0;
            }
            if (!endless && night >= FinaleNight)
            {
                return 0.0;
            }
            // Night 5 after a first hunt on night 2: first is 3 and through is 2/8, so the chance
            // is 0.10 + 0.10 * 0.25 = 0.125.
            int first = firstHuntNight + 1;
            double through = Math.Min(
                1.0,
                (night - first) / (double)Math.Max(1, FullNight - first));
            // Through reaches 1 at FullNight, giving 0.20; a first hunt past FullNight makes
            // through negative, which is held at zero.
            double nightChance = FirstChance + FirstChance * Math.Max(0.0, through);
            if (endless && night > FinaleNight)
            {
                // Night 17 in endless play gives 0.20 + 0.005 * 4 = 0.22.
                nightChance = Math.Min(
                    EndlessMost,
                    StoryChance + EndlessStep * (night - FinaleNight));
            }
            // At 300 percent, 0.22 becomes 0.66, under MostChance.
            double factor = Math.Min(multiplierPercent, MultiplierMost) / (double)MultiplierDefault;
            return Math.Min(MostChance, nightChance * factor);
        }

        /// <summary>NightChance at a multiplier, never above MostChance.</summary>
        public static double NightMost(int multiplierPercent)
        {
            if (multiplierPercent <= 0)
            {
                return 0.0;
            }
            // The same as NightChance times the capped multiplier over 100: 200 percent gives 0.5.
            return Math.Min(MostChance, (NightChance + NightChance) * Math.Min(multiplierPercent, MultiplierMost) / 200.0);
        }

        /// <summary>
        /// The per-sighting chance, for a night whose pick can carry up to mostSightings of them: the night's
        /// ceiling NightMost read as independent draws, p = 1 - (1 - NightMost)^(1/most), so that at least one
        /// of them turning comes out at NightMost. Never above the night's own chance.
        /// </summary>
        public static double Tonight(
            int night,
            bool endless,
            int firstHuntNight,
            int multiplierPercent,
            int mostSightings)
        {
            double nightChance = Chance(night, endless, firstHuntNight, multiplierPercent);
            if (nightChance <= 0.0 || mostSightings <= 1)
            {
                return Math.Min(nightChance, NightMost(multiplierPercent));
            }
            double most = NightMost(multiplierPercent);
            // With four sightings at NightMost 0.25, each draw is 1 - 0.75^(1/4), about 0.069, and
            // one or more of four turns about 25% of the time.
            double perSighting = NightMost(multiplierPercent) == 0.0
                ? 0.0
                : 1.0 - Math.Pow(1.0 - most, 1.0 / mostSightings);
            return Math.Min(nightChance, perSighting);
        }

        /// <summary>Whether this sighting's ordinal turns, on its own draw.</summary>
        public static bool Turns(ulong nightSeed, string sightingId, int ordinal, double chance)
        {
            if (chance <= 0.0)
            {
                return false;
            }
            // Draws lie in [0, 1), so a chance of 1 always turns.
            return Draw(nightSeed, sightingId, ordinal, "turn") < chance;
        }

        /// <summary>The monster kind a turn runs as: its own kind when that was sent, else the cheapest kind sent, else -1. Kind 2 never runs.</summary>
        public static int Kind(int lookedLike, IReadOnlyList<int> sent, IReadOnlyList<int> costs)
        {
            if (sent == null || sent.Count == 0)
            {
                return -1;
            }
            // Kind 2 is never used, even when the sighting looks like it.
            if (lookedLike >= 0 && lookedLike != 2 && Contains(sent, lookedLike))
            {
                return lookedLike;
            }
            int least = -1;
            int leastCost = int.MaxValue;
            foreach (int candidate in sent)
            {
                if (candidate < 0 || candidate == 2)
                {
                    continue;
                }
                // A missing or non-positive listed cost falls back to DefaultCost.
                int cost = costs != null && candidate < costs.Count && costs[candidate] > 0
                    ? costs[candidate]
                    : DefaultCost(candidate);
                // A tie in cost goes to the lower kind, so the pick does not depend on the order
                // sent.
                if (cost < leastCost || (cost == leastCost && candidate < least))
                {
                    least = candidate;
                    leastCost = cost;
                }
            }
            return least;
        }

        /// <summary>One of the allowed tells, drawn on the same stream, or none where there is nothing to give.</summary>
        public static TurnTell Tell(
            ulong nightSeed,
            string sightingId,
            int ordinal,
            IReadOnlyList<TurnTell> allowed)
        {
            if (allowed == null || allowed.Count == 0)
            {
                return TurnTell.None;
            }
            // The draw is below 1, but Min still keeps the index inside the list.
            int index = (int)(Draw(nightSeed, sightingId, ordinal, "tell") * allowed.Count);
            return allowed[Math.Min(index, allowed.Count - 1)];
        }

        /// <summary>How long a turn stays out, for this sighting and ordinal, in seconds.</summary>
        public static double OutSeconds(ulong nightSeed, string sightingId, int ordinal)
        {
            // A draw of 0.5 gives 30 + 15 * 0.5 = 37.5 seconds.
            return LeastOutSeconds + (MostOutSeconds - LeastOutSeconds) * Draw(nightSeed, sightingId, ordinal, "out");
        }

        /// <summary>
        /// What to do with a held dressing each step: fetch it when the witness is free, otherwise wait,
        /// and give up once MostWaitSeconds have passed.
        /// </summary>
        public static TurnHoldStep Hold(bool witnessBusy, double waitedSeconds)
        {
            if (!witnessBusy)
            {
                return TurnHoldStep.Come;
            }
            // A witness who becomes free is fetched at any point; a busy one waits until
            // MostWaitSeconds have passed.
            return waitedSeconds >= MostWaitSeconds ? TurnHoldStep.GiveUp : TurnHoldStep.Wait;
        }

        /// <summary>
        /// Why a night has turns switched off, or null when they may run. <paramref name="sent"/> is what
        /// the save has sent; empty means it has not met a monster yet.
        /// </summary>
        public static string WhyNotTonight(
            int night,
            bool endless,
            int huntsDone,
            bool dementedShown,
            bool jackShown,
            IReadOnlyList<int> sent)
        {
            if (night <= 1)
            {
                return "the tutorial";
            }
            if (!endless && night >= FinaleNight)
            {
                return "the finale";
            }
            // With no monster sent yet, turns stay off even when hunts have been counted.
            if (huntsDone <= 0 || sent == null || sent.Count == 0)
            {
                return "the save has not met a monster yet";
            }
            if (!endless && night > 5 && !dementedShown)
            {
                return "tonight's hunt introduces the demented";
            }
            if (!endless && night > 8 && !jackShown)
            {
                return "tonight's hunt introduces the jack in the box";
            }
            return null;
        }

        /// <summary>The earliest night with anything sent, or 0 for none.</summary>
        public static int FirstHuntNight(
            IReadOnlyDictionary<int, IReadOnlyList<int>> sentByNight)
        {
            int first = 0;
            if (sentByNight == null)
            {
                return first;
            }
            foreach (KeyValuePair<int, IReadOnlyList<int>> entry in sentByNight)
            {
                if (entry.Value == null || entry.Value.Count == 0)
                {
                    continue;
                }
                // Zero means none found, so night 0 itself can never be the first hunt night.
                if (first == 0 || entry.Key < first)
                {
                    first = entry.Key;
                }
            }
            return first;
        }

        private static bool Contains(IReadOnlyList<int> list, int value)
        {
            foreach (int entry in list)
            {
                if (entry == value)
                {
                    return true;
                }
            }
            return false;
        }

        private static double Draw(ulong nightSeed, string sightingId, int ordinal, string what)
        {
            string purpose = "harmless " + what + " " + sightingId + " " + ordinal.ToString(CultureInfo.InvariantCulture);
            // Each purpose string gives an independent stream for the same night, so turn, tell
            // and out draws do not shift one another.
            return new SeededRandom(StorySeed.Stream(nightSeed, purpose)).Next(1000000) / 1000000.0;
        }

        private static int DefaultCost(int kind)
        {
            switch (kind)
            {
                case 0:
                    return 6;
                case 1:
                    return 15;
                default:
                    return 10;
            }
        }
    }
}
