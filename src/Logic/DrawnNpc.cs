namespace Overtime.Logic;

using System;
using System.Collections.Generic;

/// <summary>
/// One customer the game drew for a night, as its draw rules see it: its id, whose face it wears
/// (null for a face nobody owns), whether it is a copy, the nights it may come (after
/// <see cref="After"/>, before <see cref="Before"/> when above zero, only on
/// <see cref="OnlyDay"/> when that is zero or more), who must still be alive and who must have
/// been met.
/// </summary>
public sealed class DrawnNpc
{
    public string Id { get; init; } = string.Empty;
    public string? Owner { get; init; }
    public bool Copy { get; init; }
    public int After { get; init; }
    public int Before { get; init; }
    public int OnlyDay { get; init; } = -1;
    public IReadOnlyList<string> MustBeAlive { get; init; } = Array.Empty<string>();
    public IReadOnlyList<string> MustHaveMet { get; init; } = Array.Empty<string>();
}
