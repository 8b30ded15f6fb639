using System;
using System.Globalization;

namespace Overtime.Logic
{
    /// <summary>
    /// The endless modes' run seed — saved, not per-night. Rolls through the
    /// injected Func so both fallbacks stay testable.
    /// </summary>
    public static class EndlessRunSeed
    {
        /// <summary>
        /// Returns the run's own seed, and the "seed|furthest" string to save back.
        /// A night at or past the stored furthest night hands back the stored seed;
        /// anything else — nothing stored, or an earlier night — rolls a new one.
        /// </summary>
        public static ulong Resolve(int night, string stored, Func<ulong> roll, out string store)
        {
            // A stored seed is reused only when play is at or past the furthest saved night.
            // Replaying an earlier night starts a new seed.
            if (TryRead(stored, out ulong seed, out int furthest) && night >= furthest)
            {
                // The furthest night moves up to the current night.
                store = Write(seed, night);
                return seed;
            }

            // Without a roller, the seed falls back to 0.
            seed = roll == null ? 0UL : roll();
            store = Write(seed, night);
            return seed;
        }

        static string Write(ulong seed, int night)
        {
            return seed.ToString(CultureInfo.InvariantCulture) + "|"
                + night.ToString(CultureInfo.InvariantCulture);
        }

        static bool TryRead(string stored, out ulong seed, out int furthest)
        {
            seed = 0;
            furthest = 0;
            if (string.IsNullOrEmpty(stored))
            {
                return false;
            }
            int bar = stored.IndexOf('|');
            // NumberStyles.None rejects signs and spaces, so any malformed store is read as
            // nothing stored.
            return bar > 0
                && ulong.TryParse(stored.Substring(0, bar), NumberStyles.None,
                    CultureInfo.InvariantCulture, out seed)
                && int.TryParse(stored.Substring(bar + 1), NumberStyles.None,
                    CultureInfo.InvariantCulture, out furthest);
        }
    }
}
