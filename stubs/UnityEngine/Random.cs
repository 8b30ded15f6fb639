// Stand-in for UnityEngine.Random: a seeded xorshift128 generator whose whole state can be read and put back.
namespace UnityEngine;

public static class Random
{
    [Serializable]
    public struct State
    {
        internal uint s0, s1, s2, s3;
    }

    private static State _state = Seeded(Environment.TickCount);

    private static State Seeded(int seed)
    {
        // Spread the seed over the four words with a simple linear step, as xorshift needs a non-zero state.
        uint s = unchecked((uint)seed);
        var st = new State();
        st.s0 = s;
        st.s1 = st.s0 * 1812433253u + 1u;
        st.s2 = st.s1 * 1812433253u + 1u;
        st.s3 = st.s2 * 1812433253u + 1u;
        if ((st.s0 | st.s1 | st.s2 | st.s3) == 0) st.s3 = 1;
        return st;
    }

    public static State state { get => _state; set => _state = value; }

    public static void InitState(int seed) => _state = Seeded(seed);

    private static uint Next()
    {
        uint t = _state.s0 ^ (_state.s0 << 11);
        _state.s0 = _state.s1;
        _state.s1 = _state.s2;
        _state.s2 = _state.s3;
        _state.s3 = _state.s3 ^ (_state.s3 >> 19) ^ t ^ (t >> 8);
        return _state.s3;
    }

    // In [0, 1], both ends included.
    public static float value => (Next() & 0x7FFFFF) / (float)0x7FFFFF;

    // Ints: max excluded (min returned when max <= min). Floats: both ends included.
    public static int Range(int minInclusive, int maxExclusive)
    {
        if (maxExclusive <= minInclusive) return minInclusive;
        ulong span = (ulong)((long)maxExclusive - minInclusive);
        return (int)(minInclusive + (long)(Next() % span));
    }
}
