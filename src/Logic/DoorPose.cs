using System;

namespace Overtime.Logic;

/// <summary>
/// The two states a door can be in - open or shut
/// </summary>
public readonly struct DoorPose : IEquatable<DoorPose>
{
    public DoorPose(uint key, bool open)
    {
        Key = key;
        Open = open;
    }

    /// <summary>a key for the door in this level</summary>
    public uint Key { get; }

    public bool Open { get; }

    public bool Equals(DoorPose other) => Key == other.Key && Open == other.Open;

    public override bool Equals(object obj) => obj is DoorPose other && Equals(other);

    /// <summary>
    /// Open flips only the lowest bit, so poses that compare equal always hash equal.
    /// </summary>
    public override int GetHashCode() => (int)Key ^ (Open ? 1 : 0);

    /// <summary>
    /// Key 255 open prints as 000000ff open.
    /// </summary>
    public override string ToString() => Key.ToString("x8") + (Open ? " open" : " shut");
}
