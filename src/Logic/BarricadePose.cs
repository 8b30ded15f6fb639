using System;

namespace Overtime.Logic;

/// <summary>
/// Whether a reinforcement barricade is built, and how reinforced it is
/// </summary>
public readonly struct BarricadePose : IEquatable<BarricadePose>
{
    public BarricadePose(uint key, bool built, float health)
    {
        Key = key;
        Built = built;
        Health = health;
    }

    /// <summary>
    /// a key for the reinforcement barricade in this level
    /// </summary>
    public uint Key { get; }

    public bool Built { get; }

    /// <summary>how reinforced it is</summary>
    public float Health { get; }

    /// <summary>
    /// Health.Equals, unlike ==, treats NaN as equal to NaN, so a pose always equals itself.
    /// </summary>
    public bool Equals(BarricadePose other) =>
        Key == other.Key && Built == other.Built && Health.Equals(other.Health);

    public override bool Equals(object obj) => obj is BarricadePose other && Equals(other);

    /// <summary>
    /// Health is left out, which still gives equal poses equal hashes.
    /// </summary>
    public override int GetHashCode() => (int)Key ^ (Built ? 1 : 0);

    public override string ToString() =>
        Key.ToString("x8") + (Built ? " up at " + Health : " down");
}
