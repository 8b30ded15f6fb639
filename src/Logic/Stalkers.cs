using System;
using System.Collections.Generic;
using System.Globalization;

namespace Overtime.Logic
{
    /// <summary>
    /// The stalkers. Past the first hunt night the place hunts: one of the figures the camera
    /// has been catching comes in out of the dark. Every rule of it (the chance, the hour, how
    /// long the chase goes on, whether the figure has a body at all) is drawn from the night's
    /// seed.
    /// </summary>
    public static class Stalkers
    {
        public const double FirstHalfChance = 0.1;

        public const int SecondHalfFrom = 7;
        public const double SecondHalfChance = 0.18;
        public const double EndlessChance = 0.2;
        public const double EndlessStep = 0.005;
        public const double EndlessMost = 0.25;
        public const double MostChance = 0.6;

        public const int MultiplierDefault = 100;
        public const int MultiplierMost = 300;

        // Where in the night the figure begins to hunt, as a share of it, earliest first.
        public const double EarliestShare = 0.3;
        public const double LatestShare = 0.75;

        // How long a hunt keeps going before it walks away, and how long one first shows on
        // the camera before it moves.
        public const double LeastChaseSeconds = 45;
        public const double MostChaseSeconds = 90;
        public const double LeastPreviewSeconds = 3;
        public const double MostPreviewSeconds = 6;

        // A player farther away than this cannot be chased.
        public const double LoseReach = 40;

        // Losing it. A figure without a target for this long gives up and goes away.
        public const double LoseAfterSeconds = 6;

        // A player already chased keeps the hunt unless another is nearer by more than this.
        public const double KeepTargetMargin = 3;

        // Driven off by force: this much damage from the players and it goes away.
        public const double DriveOffDamage = 100;

        // The longest a figure spends walking away before it is gone.
        public const double MostLeaveSeconds = 15;

        // The figures seen.
        public const double SeenLeast = 6;
        public const double SeenReach = 40;     // the camera shows nothing past this
        public const double SeenHalfAngleDegrees = 60;

        /// <summary>
        /// The chance of an hour: how likely the night is to begin a hunt at all. Nothing
        /// before the first hunt, and nothing from night thirteen on outside endless play.
        /// </summary>
        public static double Chance(int night, bool endless, int firstHuntNight, int multiplierPercent)
        {
            // Night one, no first hunt night, a night at or before it, or a zero or negative
            // multiplier all give no chance at all.
            if (night <= 1 || firstHuntNight <= 0 || night <= firstHuntNight || multiplierPercent <= 0)
                return 0;
            // Outside endless play the hunt stops at night thirteen (seven plus six); endless
            // nights carry on past it.
            if (!endless && night >= SecondHalfFrom + 6)
                return 0;

            // Endless nights after thirteen climb by half a percent a night from 0.2: night 14 is
            // 0.2, night 20 is 0.23, and from night 24 on it stays at the 0.25 cap.
            double half = endless && night > 13
                ? Math.Min(EndlessMost, EndlessChance + EndlessStep * (night - 13 - 1))
                : (night < SecondHalfFrom ? FirstHalfChance : SecondHalfChance);
            // The multiplier is read as a percent and capped at 300, so 100 leaves the chance as
            // it is and 300 triples it; 0.18 at 300 gives 0.54, still under the 0.6 ceiling.
            double boost = Math.Min(multiplierPercent, MultiplierMost) / (double)MultiplierDefault;
            return Math.Min(MostChance, half * boost);
        }

        /// <summary>
        /// The whole of a night's share in the hunt, drawn from its seed so a night's plan is
        /// the same on every machine.
        /// </summary>
        public static StalkerNightPlan Plan(ulong nightSeed, double chance)
        {
            // Each part draws from its own named stream, so changing how one is used leaves the
            // others' values for the night unchanged.
            bool comes = chance > 0 && Draw(nightSeed, "comes") < chance;
            // With the shares 0.3 and 0.75, a draw of 0.5 sets the hunt at 0.525 of the night.
            double when = EarliestShare + (LatestShare - EarliestShare) * Draw(nightSeed, "when");
            double chase = LeastChaseSeconds + (MostChaseSeconds - LeastChaseSeconds) * Draw(nightSeed, "chase");
            double preview = LeastPreviewSeconds + (MostPreviewSeconds - LeastPreviewSeconds) * Draw(nightSeed, "preview");
            return new StalkerNightPlan(comes, when, chase, preview);
        }

        /// <summary>
        /// The beat a share of the night falls in.
        /// </summary>
        public static int DueBeat(double share, int beats)
        {
            // With one beat or none, everything falls in beat zero.
            if (beats <= 1) return 0;
            // A share of exactly 1 would floor to the beat count itself, so it is clamped to the
            // last beat; 0.525 of 8 beats is beat 4.
            return Math.Max(0, Math.Min(beats - 1, (int)Math.Floor(share * beats)));
        }

        /// <summary>
        /// How long this particular chase lasts. Nights differ from one another but one night
        /// is the same hunt every time its players play it.
        /// </summary>
        public static double ChaseSeconds(ulong nightSeed, string sightingId)
        {
            // The sighting id is part of the stream name, so two figures on the same night get
            // different lengths, while the same figure on the same night always gets the same one.
            return LeastChaseSeconds + (MostChaseSeconds - LeastChaseSeconds) * Draw(nightSeed, "chase " + sightingId);
        }

        /// <summary>
        /// The body a figure can be worn in: only the dentists have one.
        /// </summary>
        public static StalkerBody Body(string sightingId)
        {
            // A null id is never a dentist, and the match is ordinal, so case and spacing must
            // agree exactly.
            return sightingId != null && Dentists.Contains(sightingId) ? StalkerBody.Dentist : StalkerBody.None;
        }

        /// <summary>
        /// Why a figure cannot be chased, or null when it can.
        /// </summary>
        public static string WhyNoBody(string sightingId)
        {
            if (Body(sightingId) != StalkerBody.None) return null;
            // An id not in either table, null included, gets the general reason rather than a
            // null, so a null return only ever means the figure can be chased.
            return sightingId != null && NoBody.TryGetValue(sightingId, out string why) ? why : "not one of the figures";
        }

        /// <summary>
        /// Which player the figure keeps. The nearest player standing, except that one it is
        /// already keeping is held while it stays within reach and no other is clearly nearer.
        /// </summary>
        public static int PickTarget(IReadOnlyList<Chasee> players, double x, double z, int current)
        {
            if (players == null) return -1;
            int best = -1;
            double bestDistance = double.MaxValue;
            double holding = double.MaxValue;
            foreach (var player in players)
            {
                // Players who cannot be chased or are past the reach are never picked and never
                // count as held.
                if (!player.CanBeChased) continue;
                double d = Distance(x, z, player.X, player.Z);
                if (d > LoseReach) continue;
                if (player.Id == current) holding = d;
                if (d < bestDistance) { best = player.Id; bestDistance = d; }
            }
            // The current target is kept unless the nearest one is more than the margin closer:
            // held at 10, a player at 7.5 does not take over, one at 6.9 does. With no one in
            // reach the answer is -1.
            return holding < double.MaxValue && bestDistance > holding - KeepTargetMargin ? current : best;
        }

        /// <summary>How the chase ends, or nothing while it goes on.</summary>
        public static StalkerEnd Step(StalkerState state)
        {
            // The order is the priority: when several endings are true at once, the first one
            // checked is the one reported.
            if (state.NightOver) return StalkerEnd.NightOver;
            if (state.HuntCame) return StalkerEnd.HuntCame;
            if (state.DamageTaken >= DriveOffDamage) return StalkerEnd.ShotOff;
            if (state.HuntDue) return StalkerEnd.HuntDue;
            if (state.SecondsOut >= state.ChaseSeconds) return StalkerEnd.TimeUp;
            // Only one downed target is enough to end it at once; otherwise it needs six seconds
            // with nobody to follow.
            if (state.DownedItsOnly || state.SecondsWithoutTarget >= LoseAfterSeconds)
                return StalkerEnd.LostThem;
            return StalkerEnd.None;
        }

        /// <summary>Whether an ending is the figure going away rather than the hour ending.</summary>
        public static bool WalksAway(StalkerEnd end)
        {
            // Ending with the night or with the hunt proper arriving is not walking away; the
            // other four are.
            return end == StalkerEnd.TimeUp || end == StalkerEnd.ShotOff
                || end == StalkerEnd.LostThem || end == StalkerEnd.HuntDue;
        }

        /// <summary>Whether it has reached its way out and gone.</summary>
        public static bool LeftFor(double secondsLeaving, double secondsUnseen, double distanceToExit)
        {
            // Any one of three things is enough: out of sight for a moment, within reach of the
            // exit, or the walking-away time used up.
            return secondsUnseen >= UnseenToGoSeconds
                || distanceToExit < ExitReach
                || secondsLeaving >= MostLeaveSeconds;
        }

        public const double UnseenToGoSeconds = 1.5;
        public const double ExitReach = 2.5;

        /// <summary>
        /// The way out the figure leaves by: the one farthest from every player not dead.
        /// Two exits that tie go to the first of them.
        /// </summary>
        public static int Exit(IReadOnlyList<(double x, double z)> exits, IReadOnlyList<Chasee> players)
        {
            if (exits == null || exits.Count == 0) return -1;
            const double TieMargin = 1e-9;
            // With no living players every exit scores double.MaxValue, so the first exit wins.
            int best = 0;
            double bestDistance = -1;
            for (int i = 0; i < exits.Count; i++)
            {
                double nearest = double.MaxValue;
                for (int p = 0; players != null && p < players.Count; p++)
                    if (!players[p].Dead)
                        nearest = Math.Min(nearest, Distance(exits[i].x, exits[i].z, players[p].X, players[p].Z));
                // An exit must beat the best so far by more than the tie margin, so equal
                // distances keep the earlier exit.
                if (nearest > bestDistance + TieMargin) { best = i; bestDistance = nearest; }
            }
            return best;
        }

        // --------- the figures seen on the camera

        /// <summary>
        /// The place to put a sighting: in the view of somebody's camera, and if there is none
        /// to put it in, in a hall. No candidate at all is no sighting.
        ///
        /// A spot only counts as seen when <paramref name="clear"/> says nothing stands between
        /// the player and it. <see cref="Sees"/> alone cannot see walls, so a null predicate
        /// means: in cone and in reach, no questions asked.
        /// </summary>
        public static int PickSpot(IReadOnlyList<StalkerSpot> spots, IReadOnlyList<Onlooker> players,
            Func<Onlooker, StalkerSpot, bool> clear, ulong nightSeed)
        {
            if (spots == null || spots.Count == 0) return -1;
            // A hall no camera sees is a last resort.
            var lit = new List<int>();
            var dark = new List<int>();
            for (int i = 0; i < spots.Count; i++)
            {
                var spot = spots[i];
                bool visible = false;
                // Every hall is kept as a fallback whether or not it is seen, so a seen hall can
                // be in both lists.
                if (spot.Kind == StalkerSpotKind.Hall) dark.Add(i);
                if (players != null) foreach (var player in players)
                {
                    if (!Sees(player, spot)) continue;
                    if (clear != null && !clear(player, spot)) continue;
                    visible = true;
                    break;
                }
                if (visible) lit.Add(i);
            }
            var fits = lit.Count > 0 ? lit : (dark.Count > 0 ? dark : null);
            // The draw is clamped so that the top of the range can never index past the end of the
            // list.
            return fits == null ? -1 : fits[Math.Min(fits.Count - 1, (int)(Draw(nightSeed, "spot") * fits.Count))];
        }

        private static bool Sees(Onlooker player, StalkerSpot spot)
        {
            double dx = spot.X - player.X, dz = spot.Z - player.Z;
            double reach = Math.Sqrt(dx * dx + dz * dz);
            double facing = Math.Sqrt(player.FacingX * player.FacingX + player.FacingZ * player.FacingZ);
            // A spot nearer than SeenLeast, past the reach, or seen by a player with no facing is
            // never counted.
            if (reach < SeenLeast || reach > SeenReach || facing <= 0) return false;
            double aim = (dx * player.FacingX + dz * player.FacingZ) / (reach * facing);
            // The cosine is clamped to [-1, 1] because rounding can push it just outside, where
            // Acos gives NaN.
            return Math.Acos(Math.Max(-1, Math.Min(1, aim))) * 180 / Math.PI <= SeenHalfAngleDegrees;
        }

        // Why a sighting gets no body put into it.
        private static readonly Dictionary<string, string> NoBody = new Dictionary<string, string>(StringComparer.Ordinal)
        {
            ["the ambulance"] = "a vehicle; nothing it could get out of chases",
            ["the doppelganger at the pumps"] = "no networked chaser wears that copy's body, so it still turns into a monster",
            ["the bathroom guy"] = "no networked chaser wears his body, and he is behind a door",
            ["the camouflaged monster"] = "no networked chaser wears it (ChasingNathan wears Nathan), so it still turns into a monster",
            ["the ten antlers"] = "no networked chaser wears the antlered figures, so they still turn into a monster",
            ["the antlers in the forest"] = "no networked chaser wears the antlered figures, so they still turn into a monster",
        };

        /// <summary>
        /// The sightings that can be worn as a dentist's body.
        /// </summary>
        private static readonly HashSet<string> Dentists = new HashSet<string>(StringComparer.Ordinal)
        {
            "the dentist by the dumpster",
            "the dentist on the bus",
            "the dentist on the roof",
            "the crawling dentist",
            "the dentist in storage",
        };

        private static double Distance(double ax, double az, double bx, double bz)
        {
            double x = ax - bx, z = az - bz;
            return Math.Sqrt(x * x + z * z);
        }

        /// <summary>A draw in [0, 1) from a stream of the night.</summary>
        private static double Draw(ulong seed, string what)
        {
            // Every draw takes six decimal digits, so a result is a multiple of one millionth and
            // is always below 1.
            return new SeededRandom(StorySeed.Stream(seed, "stalker " + what.ToString(CultureInfo.InvariantCulture))).Next(1_000_000) / 1_000_000.0;
        }
    }
}
