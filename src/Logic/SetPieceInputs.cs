namespace Overtime.Logic;

/// <summary>What <see cref="SetPiecePlanner"/> is told about the night it plans.</summary>
public sealed class SetPieceInputs
{
    public int Night { get; init; }

    /// <summary>The night's seed, which every lever's stream is drawn from.</summary>
    public ulong NightSeed { get; init; }

    /// <summary>The save's stream, for what stays the same on every night of a save.</summary>
    public ulong SaveStream { get; init; }

    public bool CallsOn { get; init; }

    /// <summary>Every machine in the session runs Overtime.</summary>
    public bool EveryMachineOvertime { get; init; }

    public bool VeteranHost { get; init; }
}
