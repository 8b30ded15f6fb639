namespace Overtime.Logic;

/// <summary>A point or direction in the world, with only the maths the spray and dressing rules use.</summary>
public readonly struct Vec3
{
    public Vec3(float x, float y, float z) => (X, Y, Z) = (x, y, z);

    public float X { get; }
    public float Y { get; }
    public float Z { get; }

    public float Dot(Vec3 other) => X * other.X + Y * other.Y + Z * other.Z;

    public static Vec3 operator +(Vec3 a, Vec3 b) => new(a.X + b.X, a.Y + b.Y, a.Z + b.Z);

    public static Vec3 operator -(Vec3 a, Vec3 b) => new(a.X - b.X, a.Y - b.Y, a.Z - b.Z);

    public static Vec3 operator *(Vec3 a, float k) => new(a.X * k, a.Y * k, a.Z * k);

    /// <summary>Written into log lines, such as where a put-back item went.</summary>
    public override string ToString() => string.Create(System.Globalization.CultureInfo.InvariantCulture, $"({X:0.0}, {Y:0.0}, {Z:0.0})");
}
