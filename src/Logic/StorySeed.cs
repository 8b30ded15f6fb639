using System;

namespace Overtime.Logic
{
    /*
       One seeded stream per night out of a save's seed.

       The seed has to agree between the host, every client, and a save
       played again later on a different machine, so it is derived from
       numbers that already do: the save's seed, its slot number, and the
       night. Nothing is rolled from the system clock or the global RNG.

       Each lever then works on its own copy of that stream, so changing
       one lever's menu never moves another lever's story.
    */
    public static class StorySeed
    {
        // The night's seed, mixed from the save's seed, its slot and the
        // night with this file's Mix
        public static ulong For(int saveSeed, int saveSlot, int night)
        {
            // This fixed starting constant must never change, because every save's story would
            // shift if it did.
            ulong value = 0x4F76657274696D65UL;
            // Casting through uint keeps a negative seed from sign-extending into the high 32
            // bits.
            value = Mix(value ^ (uint)saveSeed);
            // The slot is moved into the high half so it cannot cancel out against the seed in the
            // low half before mixing.
            value = Mix(value ^ ((ulong)(uint)saveSlot << 32));
            value = Mix(value ^ (uint)night);
            return value;
        }

        // Folds a lever's name into the night's seed by FNV-1a, then takes
        // the stream that lever's story reads. Pure.
        public static ulong Stream(ulong nightSeed, string lever)
        {
            ulong folded = 0xCBF29CE484222325UL;
            string name = lever ?? string.Empty;
            for (int i = 0; i < name.Length; i++)
            {
                // The string is folded per UTF-16 char, not per byte, so a lever name must never
                // be renamed or its stream moves.
                folded ^= name[i];
                folded *= 0x100000001B3UL;
            }

            return Mix(nightSeed ^ folded);
        }

        // The save's story seed, the component Overtime's own draws read from.
        public static ulong ForSave(int saveSeed, int saveSlot) =>
            Stream(For(saveSeed, saveSlot, 0), "save");

        // Unity's Random.InitState takes an int; the full ulong is kept for
        // anything that wants all 64 bits.
        public static int ForUnity(ulong seed) => unchecked((int)(seed ^ (seed >> 32)));

        internal static ulong Mix(ulong value)
        {
            // This is the SplitMix64 finaliser; its constants and shift amounts must stay exactly
            // as they are for replays to match.
            value = (value ^ (value >> 30)) * 0xBF58476D1CE4E5B9UL;
            value = (value ^ (value >> 27)) * 0x94D049BB133111EBUL;
            return value ^ (value >> 31);
        }
    }

    /*
       The stream itself: every story decision that asks for a random
       number asks Next for a seeded one instead.

       SplitMix64, bounded by rejection so no value in range is more likely
       than another.
    */
    public sealed class SeededRandom
    {
        public SeededRandom(ulong seed) => _state = seed;

        ulong _state;

        public int Next(int bound)
        {
            // A bound below 2 always returns 0 and never advances the state, so it consumes no
            // draw.
            if (bound < 2) return 0;

            // limit is the largest multiple of bound, so values at or above it are drawn again.
            // For bound 10001, the loop is almost never taken more than once.
            ulong limit = ulong.MaxValue - (ulong.MaxValue % (ulong)bound);
            for (; ; )
            {
                // The state advances before mixing, so the first value depends on seed + gamma,
                // not on the raw seed.
                _state += 0x9E3779B97F4A7C15UL;
                ulong value = StorySeed.Mix(_state);
                if (value < limit) return (int)(value % (ulong)bound);
            }
        }

        // A Func so a method group is used where the shape is stated once.
        public Func<int, int> AsDraw() => Next;
    }
}
