namespace Overtime.Logic;

/// <summary>
/// What the store holds at a moment, counted the way the game counts it.
/// </summary>
/// <remarks>
/// <para>
/// This is a coordinator, so it reads the living registries of the game and
/// says how many of each are out there. Nothing here decides anything; the
/// decision of whether to spend a point is made where the point is spent,
/// and it sees this same answer, so the two cannot disagree about whether a
/// thief is already creeping or whether the shift is over.
/// </para>
/// <para>
/// Browsers and nuisances are kept apart because they are capped apart, and
/// neither includes puberts, which are not spawned for that purpose.
/// </para>
/// </remarks>
public sealed class ChaosFloor
{
    /// <summary>
    /// Counted against BrowserCap by WhyNot; a browser is refused once this reaches the cap for the
    /// crew size.
    /// </summary>
    public int Browsers { get; init; }

    /// <summary>
    /// Counted against NuisanceCap apart from browsers, so a full crowd of browsers does not block
    /// nuisances.
    /// </summary>
    public int Nuisances { get; init; }

    /// <summary>
    /// The guards are on somebody's heels, or already have somebody, or the
    /// whole store is being swept by arrest alarms. Before the first guard
    /// spawns none of those is true and the building is still empty, so this
    /// is the whole of "has the hunt begun".
    /// </summary>
    public bool HuntRunning { get; init; }

    /// <summary>
    /// The store has stopped letting people in, individually or as a whole.
    /// </summary>
    public bool SpawnsClosed { get; init; }

    /// <summary>
    /// Checked first in WhyNot, so a finished shift refuses every kind whatever else the floor
    /// says.
    /// </summary>
    public bool DayOver { get; init; }
}
