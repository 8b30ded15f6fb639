namespace Overtime.Logic;

using System;

/// <summary>
/// One incident at the main door this session: the night, the door, the penalty it cost, and how long the caller
/// waited.
/// </summary>
public sealed class DoorIncident
{
    /// <param name="seconds">How long the caller waited; a negative value counts as zero.</param>
    public DoorIncident(int night, string? door, DoorPenalty penalty, int seconds)
    {
        Night = night;
        Door = door ?? string.Empty;
        Penalty = penalty;
        // A negative wait is stored as zero, so ToString never prints a negative duration.
        Seconds = Math.Max(0, seconds);
    }

    public int Night { get; }
    public string Door { get; }
    public DoorPenalty Penalty { get; }
    public int Seconds { get; }

    /// <summary>The catalogue entry for <see cref="Door"/>.</summary>
    public DoorSpot Spot => DoorCatalogue.Find(Door);

    public override string ToString() => "night " + Night + ": " + Door + " " + Penalty + " after " + Seconds + "s";
}
