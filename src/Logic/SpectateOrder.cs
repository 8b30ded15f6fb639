namespace Overtime.Logic;

using System.Collections.Generic;

/// <summary>
/// The order a watching player is passed between the players still alive.
/// Pure, so it can be checked at the desk.
/// </summary>
public static class SpectateOrder
{
    /// <summary>Nobody to move to.</summary>
    public const int Nobody = -1;

    /// <summary>Which way the control moves: on to the next player.</summary>
    public const int Forward = 1;
    /// <summary>Which way the control moves: back to the one before.</summary>
    public const int Back = -1;

    /// <summary>The next alive player after <paramref name="currentId"/>, wrapping round, or <see cref="Nobody"/>.</summary>
    public static int Next(IReadOnlyList<int> living, int currentId, int direction)
    {
        if (living == null || living.Count == 0)
            return Nobody;

        int index = IndexOf(living, currentId);
        // A current player who is not alive, or no current player, starts at the first living one.
        if (index < 0)
            return living[0];

        // Any negative direction means back and anything else, zero included, means forward.
        int step = direction < 0 ? Back : Forward;
        // Adding the count keeps the index non-negative: with three living, going back from index
        // 0 gives (0 - 1 + 3) % 3 = 2.
        int next = (index + step + living.Count) % living.Count;
        return living[next];
    }

    private static int IndexOf(IReadOnlyList<int> living, int playerId)
    {
        for (int i = 0; i < living.Count; i++)
        {
            if (living[i] == playerId)
                return i;
        }

        return -1;
    }
}
