using System;
using System.Collections.Generic;

namespace Overtime.Logic;

/// <summary>
/// What the dashboard keeps from one chaos night's whole plan: every wave and the pacing that
/// was decided off it.
/// </summary>
public sealed class ChaosNight
{
    /// <summary>
    /// The night this plan was made for.
    /// </summary>
    public int Night { get; init; }

    /// <summary>The share of the budget the threat ramp switches on at.</summary>
    public double ThreatsFromShare { get; init; }

    /// <summary>True when this night also rides the troublemaker alarm.</summary>
    public bool TroublemakerNight { get; init; }

    public IReadOnlyList<ChaosWave> Waves { get; init; } = Array.Empty<ChaosWave>();
}

/// <summary>
/// One wave's slice of the night's budget, and what it rolled for.
/// </summary>
public sealed class ChaosWave
{
    /// <summary>The wave's number, counted from the first.</summary>
    public int Number { get; init; }

    /// <summary>The wave's slice of the night's budget.</summary>
    public double Share { get; init; }

    /// <summary>
    /// How hard the wave bursts, as a fraction.
    /// </summary>
    public double Burst { get; init; }

    /// <summary>
    /// How silly the wave's acts run.
    /// </summary>
    public int Silliness { get; init; }

    /// <summary>Whether real threats are open by this wave.</summary>
    public bool ThreatsOpen { get; init; }

    /// <summary>Everything the wave decided.</summary>
    public IReadOnlyList<ChaosAct> Acts { get; init; } = Array.Empty<ChaosAct>();
}

/// <summary>
/// The deterministic wave plan's inputs.
/// </summary>
public sealed class ChaosWaveInputs
{
    /// <summary>
    /// Same seed, night and crew give the same plan on every machine.
    /// </summary>
    public ulong Seed { get; init; }

    /// <summary>
    /// The night number the plan is built for.
    /// </summary>
    public int Night { get; init; }

    /// <summary>Crew size.</summary>
    public int Crew { get; init; }
}
