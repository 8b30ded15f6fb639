using System;
using System.Collections.Generic;

namespace Overtime.Logic
{
    /// <summary>One harmless thing in the world that may turn into a monster on some nights.</summary>
    public sealed class HarmlessSighting
    {
        /// <summary>
        /// Null tells become empty, which makes CanTurn false.
        /// </summary>
        public HarmlessSighting(string id, SightingPlace place, int looksLike, TurnTell[] tells, string whyNever = null)
        {
            Id = id;
            Place = place;
            LooksLike = looksLike;
            Tells = tells ?? Array.Empty<TurnTell>();
            WhyNever = whyNever;
        }

        public string Id { get; }

        public SightingPlace Place { get; }

        /// <summary>The monster kind it could be; -1 for none.</summary>
        public int LooksLike { get; }

        public IReadOnlyList<TurnTell> Tells { get; }

        /// <summary>Why this one never turns; null where it can.</summary>
        public string WhyNever { get; }

        /// <summary>Whether this one can ever turn: it has tells and no reason it never does.</summary>
        public bool CanTurn => WhyNever == null && Tells.Count > 0;
    }

    /// <summary>A player's position and facing, for Witness.</summary>
    public readonly struct Onlooker
    {
        public Onlooker(int id, double x, double z, double facingX, double facingZ)
        {
            Id = id;
            X = x;
            Z = z;
            FacingX = facingX;
            FacingZ = facingZ;
        }

        public int Id { get; }

        public double X { get; }

        public double Z { get; }

        public double FacingX { get; }

        public double FacingZ { get; }
    }

    /// <summary>
    /// The harmless sightings a night can hold, the nights the story puts some of them up, and who
    /// witnesses a turn.
    /// </summary>
    public static class HarmlessSightings
    {
        /// <summary>The furthest a player can be from a turn and still witness it.</summary>
        public const double Reach = 45.0;

        /// <summary>The widest angle, in degrees, off a player's facing that still counts.</summary>
        public const double HalfAngleDegrees = 40.0;

        /// <summary>
        /// Tell lists shared by several sightings.
        /// </summary>
        private static readonly TurnTell[] Both = { TurnTell.Faces, TurnTell.LightsFail };
        private static readonly TurnTell[] Lights = { TurnTell.LightsFail };

        /// <summary>Every harmless sighting, with the monster kind it could be and the tells it may give.</summary>
        public static readonly IReadOnlyList<HarmlessSighting> All = new[]
        {
            new HarmlessSighting("the ambulance", SightingPlace.Outside, -1, Lights),
            new HarmlessSighting("the doppelganger at the pumps", SightingPlace.Pumps, -1, Both),
            new HarmlessSighting("the dentist by the dumpster", SightingPlace.Dumpster, 1, Both),
            new HarmlessSighting("the dentist on the bus", SightingPlace.Road, 1, Both),
            new HarmlessSighting("the dentist on the roof", SightingPlace.Roof, 1, Both),
            new HarmlessSighting("the crawling dentist", SightingPlace.Inside, 0, Both),
            new HarmlessSighting("the bathroom guy", SightingPlace.Bathroom, 1, Lights),
            new HarmlessSighting("the dentist in storage", SightingPlace.Storage, 1, Both),
            new HarmlessSighting("the camouflaged monster", SightingPlace.TreeLine, 1, Lights),
            new HarmlessSighting("the ten antlers", SightingPlace.TreeLine, 1, Lights),
            new HarmlessSighting("the antlers in the forest", SightingPlace.TreeLine, 1, Lights),
            new HarmlessSighting("the thing in the dumpster", SightingPlace.Dumpster, -1, null,
                "only out on nights 1 to 3 and in the dumpster from night 3's first beat; nothing turns before the night after a save's first hunt, night 3 at the earliest"),
            new HarmlessSighting("the creepy painting", SightingPlace.Inside, -1, null,
                "up every night from 6, scenery rather than something that happens"),
            new HarmlessSighting("Pubert", SightingPlace.Outside, -1, null,
                "a character with his own lines, and his lemonade already hurts"),
            new HarmlessSighting("Vanessa on the counter", SightingPlace.Inside, -1, null,
                "the story's own beat, three seconds long"),
            new HarmlessSighting("the corpse night call", SightingPlace.Inside, -1, null,
                "a cutscene the story needs"),
            new HarmlessSighting("the phone talking to itself", SightingPlace.Inside, -1, null,
                "a sound; nobody sees anything that could come"),
            new HarmlessSighting("the rake graffiti", SightingPlace.TreeLine, -1, null,
                "endless dressing for the rakes, which are already real there"),
            new HarmlessSighting("the rake intro", SightingPlace.TreeLine, -1, null,
                "endless dressing for the rakes, which are already real there"),
            new HarmlessSighting("the vent girl", SightingPlace.Inside, -1, null,
                "ScaryVentGirl is in the code and on no object in any scene or prefab of 1.1.0 (level0-15, sharedassets, resources.assets), so nothing ever shows her"),
        };

        /// <summary>The nights the story puts a sighting up, outside endless play.</summary>
        public static readonly IReadOnlyList<(int Night, string Id)> StoryNights = new (int, string)[]
        {
            (3, "the ambulance"),
            (4, "the dentist by the dumpster"),
            (7, "the camouflaged monster"),
            (7, "the doppelganger at the pumps"),
            (9, "the dentist on the bus"),
            (11, "the dentist on the roof"),
            (11, "the crawling dentist"),
            (11, "the bathroom guy"),
            (10, "the ten antlers"),
            (10, "the antlers in the forest"),
            (12, "the dentist in storage"),
        };

        /// <summary>The most sightings this night can hold: the story's own, plus turnable ones up to the scare budget.</summary>
        public static int MostTonight(int night, bool endless, int scareBudget)
        {
            HashSet<string> story = new HashSet<string>(StringComparer.Ordinal);
            if (!endless)
            {
                foreach ((int storyNight, string id) in StoryNights)
                {
                    if (storyNight == night)
                    {
                        story.Add(id);
                    }
                }
            }
            int turnable = 0;
            foreach (ScareEntry entry in ScareTable.EligibleOn(night, endless))
            {
                HarmlessSighting sighting = Find(entry.Id);
                if (sighting != null && sighting.CanTurn && !story.Contains(entry.Id))
                {
                    turnable++;
                }
            }
            // A negative budget adds none; turnable ones are counted only when the scare table
            // lists them for the night and they are not already the story's.
            return story.Count + Math.Min(Math.Max(0, scareBudget), turnable);
        }

        /// <summary>The sighting with this ID, or null.</summary>
        public static HarmlessSighting Find(string id)
        {
            foreach (HarmlessSighting entry in All)
            {
                if (string.Equals(entry.Id, id, StringComparison.Ordinal))
                {
                    return entry;
                }
            }
            return null;
        }

        /// <summary>
        /// The player who witnesses a turn at a point: within Reach of it, facing it within
        /// HalfAngleDegrees, and passing the caller's own test when one is given. A player closer than 1
        /// counts as facing it. The smallest angle wins, then the nearest; -1 for nobody. Angles compare
        /// with a tolerance, so the pick does not turn on floating point.
        /// </summary>
        public static int Witness(IReadOnlyList<Onlooker> players, double x, double z, Func<Onlooker, bool> clear = null)
        {
            // Angles within this of the best count as equal, and then distance decides.
            const double Tolerance = 1e-9;
            int best = -1;
            double bestAngle = double.MaxValue;
            double bestDistance = double.MaxValue;
            if (players == null)
            {
                return best;
            }
            foreach (Onlooker player in players)
            {
                double dx = x - player.X;
                double dz = z - player.Z;
                double distance = Math.Sqrt(dx * dx + dz * dz);
                double length = Math.Sqrt(player.FacingX * player.FacingX + player.FacingZ * player.FacingZ);
                // A player with a zero facing vector never witnesses.
                if (distance > Reach || length <= 0.0)
                {
                    continue;
                }
                // Within 1 the direction to the point is unstable, so it counts as straight ahead.
                double cosine = distance < 1.0
                    ? 1.0
                    : (dx * player.FacingX + dz * player.FacingZ) / (distance * length);
                // Rounding can push the cosine just past ±1, which would make Acos return NaN.
                cosine = Math.Max(-1.0, Math.Min(1.0, cosine));
                double angle = distance < 1.0 ? 0.0 : Math.Acos(cosine) * 180.0 / Math.PI;
                if (angle > HalfAngleDegrees)
                {
                    continue;
                }
                if (clear != null && !clear(player))
                {
                    continue;
                }
                if (angle < bestAngle - Tolerance
                    || (Math.Abs(angle - bestAngle) <= Tolerance && distance < bestDistance))
                {
                    best = player.Id;
                    bestAngle = angle;
                    bestDistance = distance;
                }
            }
            return best;
        }
    }
}
