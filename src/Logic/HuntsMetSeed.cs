using System.Collections.Generic;

namespace Overtime.Logic;

/// <summary>
/// A first guess at what a save's hunts had sent before anything was recorded, from what the save
/// shows: hunts done means the spider has been (kind 0), and the two spawn flags the demented
/// (kind 1) and the jack in the box (kind 2). Each is put down as met by the night before this one.
/// </summary>
public static class HuntsMetSeed
{
    public const int Spider = 0;
    public const int Demented = 1;
    public const int Jack = 2;

    public static IReadOnlyList<(int Night, int Kind)> For(int night, int huntsDone, bool demented, bool jack)
    {
        var entries = new List<(int, int)>();
        // On night 1 nothing can have come before.
        int by = night - 1;
        if (by < 1) return entries;
        if (huntsDone > 0) entries.Add((by, Spider));
        if (demented) entries.Add((by, Demented));
        if (jack) entries.Add((by, Jack));
        return entries;
    }
}
