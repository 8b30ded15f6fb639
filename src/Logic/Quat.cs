namespace Overtime.Logic;

/// <summary>A rotation as its four quaternion parts, in the engine's x, y, z, w order.</summary>
public readonly struct Quat
{
    public Quat(float x, float y, float z, float w) => (X, Y, Z, W) = (x, y, z, w);

    public float X { get; }
    public float Y { get; }
    public float Z { get; }
    public float W { get; }
}
