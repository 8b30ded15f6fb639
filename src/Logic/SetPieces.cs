using System;
using System.Collections.Generic;

namespace Overtime.Logic;

/// <summary>The shapes a set piece can take.</summary>
public enum SetPieceKind
{
    /// <summary>No piece tonight.</summary>
    None,
    /// <summary>
    /// The names are parsed by TryParse and used in the planner's stream keys, so renaming a member
    /// changes parsing and every seeded plan.
    /// </summary>
    Blackout,
    TaskForce,
    Robbery,
    Inspection,
    Outnumbered,
    Homecoming,
    Rush,
    RoadClosed,
}

/// <summary>
/// Which nights each set piece may land on, how heavily it is dealt, and
/// its display name.
/// </summary>
public static class SetPieceCatalogue
{
    /// <summary>Every story night set pieces can land on.</summary>
    public static readonly IReadOnlyList<int> StoryNights = new[] { 5, 6, 8, 10, 11, 12 };

    /// <summary>
    /// Every real shape, in declaration order. <see cref="SetPieceKind.None"/>
    /// is the calm night, never scheduled.
    /// </summary>
    public static readonly IReadOnlyList<SetPieceKind> Kinds = new[]
    {
        SetPieceKind.Blackout, SetPieceKind.TaskForce, SetPieceKind.Robbery,
        SetPieceKind.Inspection, SetPieceKind.Outnumbered, SetPieceKind.Homecoming,
        SetPieceKind.Rush, SetPieceKind.RoadClosed,
    };

    /// <summary>The nights a shape may land on.</summary>
    public static IReadOnlyList<int> NightsFor(SetPieceKind kind) => kind switch
    {
        SetPieceKind.Blackout => new[] { 5, 6, 8, 10, 12 },
        SetPieceKind.TaskForce => new[] { 6, 8, 10, 11, 12 },
        SetPieceKind.Robbery => new[] { 8, 10, 11, 12 },
        SetPieceKind.Inspection => new[] { 5, 6, 8, 10, 11, 12 },
        SetPieceKind.Outnumbered => new[] { 6, 8, 10, 12 },
        SetPieceKind.Homecoming => new[] { 10, 11, 12 },
        SetPieceKind.Rush => new[] { 5, 6, 8, 10, 12 },
        SetPieceKind.RoadClosed => new[] { 5, 6, 8, 10, 12 },
        _ => Array.Empty<int>(),
    };

    /// <summary>
    /// A shape's weight in the schedule's deal: zero for the calm night,
    /// two for Rush and RoadClosed, three for the rest.
    /// </summary>
    public static int Weight(SetPieceKind kind) => kind switch
    {
        SetPieceKind.None => 0,
        SetPieceKind.Rush => 2,
        SetPieceKind.RoadClosed => 2,
        _ => 3,
    };

    /// <summary>Parses a shape from its enum name; anything else is <see cref="SetPieceKind.None"/>.</summary>
    public static bool TryParse(string id, out SetPieceKind kind)
    {
        // Only real shapes are tried, so "None" does not parse and returns false.
        foreach (var candidate in Kinds)
        {
            // Case-sensitive: "blackout" does not match.
            if (string.Equals(candidate.ToString(), id, StringComparison.Ordinal))
            {
                kind = candidate;
                return true;
            }
        }
        kind = SetPieceKind.None;
        return false;
    }

    /// <summary>A shape's display name.</summary>
    public static string Name(SetPieceKind kind) => kind switch
    {
        SetPieceKind.Blackout => "Blackout",
        SetPieceKind.TaskForce => "Task Force",
        SetPieceKind.Robbery => "Robbery",
        SetPieceKind.Inspection => "Inspection",
        SetPieceKind.Outnumbered => "Outnumbered",
        SetPieceKind.Homecoming => "Homecoming",
        SetPieceKind.Rush => "Rush",
        SetPieceKind.RoadClosed => "Road Closed",
        _ => "no set piece",
    };

    /// <summary>
    /// Enum names, not display names, so they compare with TryParse input.
    /// </summary>
    public static readonly string[] MidNight = { nameof(SetPieceKind.Robbery), nameof(SetPieceKind.Inspection) };
}
