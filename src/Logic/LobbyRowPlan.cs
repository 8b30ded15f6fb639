namespace Overtime.Logic;

using System.Collections.Generic;

/// <summary>
/// Where the rows the screen has room for go (in the order they were asked for), the titles of
/// those it has no room for, and where Start and Back move to.
/// </summary>
public sealed class LobbyRowPlan
{
    public IReadOnlyList<PlacedControl> Placed { get; init; } = new List<PlacedControl>();
    public IReadOnlyList<string> Refused { get; init; } = new List<string>();
    public float StartX { get; init; }
    public float StartY { get; init; }
    public float BackX { get; init; }
    public float BackY { get; init; }
    /// <summary>True when Start and Back end up on one line, next to each other.</summary>
    public bool ButtonsSideBySide { get; init; }
}
