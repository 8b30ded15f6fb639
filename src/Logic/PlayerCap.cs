namespace Overtime.Logic;

using System;
using System.Collections.Generic;

/// <summary>
/// How many players a lobby holds: from three, the fewest the setting allows, up to the game's hard
/// ceiling. The create lobby dropdown lists every count in that range, one per row.
/// </summary>
public static class PlayerCap
{
    public const int Fewest = 3;

    public const int Most = AdmissionPolicy.HardCeiling;

    /// <summary>The counts the dropdown offers, row by row: 3, 4, 5, 6, 7.</summary>
    public static IReadOnlyList<int> DropdownCounts { get; } = Counts();

    public static int Clamp(int wanted) => Math.Clamp(wanted, Fewest, Most);

    /// <summary>The count a dropdown row stands for; a row outside the list takes the nearest end.</summary>
    public static int CountForDropdownIndex(int index) =>
        DropdownCounts[Math.Clamp(index, 0, DropdownCounts.Count - 1)];

    /// <summary>The row that shows a count, the count clamped first.</summary>
    public static int DropdownIndexForCount(int count) => Clamp(count) - Fewest;

    /// <summary>Lifts a limit to the wanted count and never lowers one.</summary>
    public static int RaiseOnly(int current, int wanted) => Math.Max(current, wanted);

    private static IReadOnlyList<int> Counts()
    {
        List<int> counts = new();
        for (int count = Fewest; count <= Most; count++) counts.Add(count);
        return counts;
    }
}
