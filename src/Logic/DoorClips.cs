using System;
using System.Collections.Generic;

namespace Overtime.Logic
{
    /// <summary>
    /// The sound clips the door feature plays, by the names the game loads them under, and the clips
    /// that may stand in for one that is not loaded.
    /// </summary>
    public static class DoorClips
    {
        /// <summary>
        /// These strings are the names the game loads clips under and must match exactly, including
        /// the odd suffixes.
        /// </summary>
        public const string Creak = "Sweep Horror 6";
        public const string Gust = "Heavy Wind 2";
        public const string Wind = "ambience-wind-blowing-through-trees-01-186986";
        public const string Buzz = "fluorescent-lamp-flickering-17625";
        public const string Rat = "Rat Squeaking";
        public const string Bush = "Rustling Bushes";
        public const string Branch = "branch_snapping_#3";
        public const string Knock = "Wood hit Light 3";
        public const string Bang = "Wood Impact Hard surface 5";
        public const string Gate = "Garage Door";
        public const string Static = "tv-static-323620";

        /// <summary>
        /// The clip asked for if it is loaded, otherwise the first of its stand-ins that is, otherwise null.
        /// </summary>
        public static string Pick(string wanted, Func<string, bool> loaded)
        {
            if (wanted == null || loaded == null) return null;
            if (loaded(wanted)) return wanted;
            if (StandIns.TryGetValue(wanted, out string[] standIns))
            {
                foreach (string standIn in standIns)
                {
                    if (loaded(standIn)) return standIn;
                }
            }
            return null;
        }

        public static readonly IReadOnlyList<string> All = new[]
        {
            Creak, Gust, Wind, Buzz, Rat, Bush, Branch, Knock, Bang, Gate, Static,
        };

        private static readonly Dictionary<string, string[]> StandIns = new Dictionary<string, string[]>(StringComparer.Ordinal)
        {
            [Gust] = new[] { Wind, Bush },
            [Wind] = new[] { Gust, Bush },
            [Branch] = new[] { Bang, Knock },
        };
    }
}
