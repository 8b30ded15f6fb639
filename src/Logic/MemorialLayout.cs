using System;
using System.Collections.Generic;

namespace Overtime.Logic;

/// <summary>
/// Where a doorstep memorial's candles stand: in a row along the store front, a little out from
/// it at the doorstep's height, and each turned its own way about the vertical.
/// </summary>
public static class MemorialLayout
{
    /// <summary>A store front is at least this tall and this wide, in metres.</summary>
    public const float MinWallHeight = 1.5f;
    public const float MinWallWidth = 1f;

    /// <summary>How far the hit face's normal may lean from the expected facing: within about 30°.</summary>
    public const float MinFacing = 0.85f;

    /// <summary>How far out from the wall the candles stand.</summary>
    public const float OutFromWall = 0.3f;

    /// <summary>
    /// Whether what the ray hit is a wall to stand a memorial against: tall and wide enough, and
    /// upright, facing the way the doorstep expects.
    /// </summary>
    public static bool IsWall(float height, float width, Vec3 normal, Vec3 facing)
    {
        if (!(height >= MinWallHeight) || !(width >= MinWallWidth)) return false;
        float n = Length(normal), f = Length(facing);
        if (n <= 0f || f <= 0f) return false;
        return normal.Dot(facing) / (n * f) >= MinFacing;
    }

    /// <summary>
    /// One candle per spot, each an offset in metres along the wall from where the ray hit it,
    /// stood out from the wall at the ground's height.
    /// </summary>
    public static IReadOnlyList<Vec3> Candles(Vec3 ground, Vec3 wallPoint, Vec3 wallNormal, float[] spots)
    {
        var candles = new List<Vec3>();
        if (spots == null || spots.Length == 0) return candles;

        // Flat normal and the direction along the wall, both horizontal and of unit length.
        Vec3 outward = Flat(wallNormal);
        float length = Length(outward);
        if (length <= 0f) return candles;
        outward = outward * (1f / length);
        Vec3 along = new(outward.Z, 0f, -outward.X);

        Vec3 foot = new Vec3(wallPoint.X, ground.Y, wallPoint.Z) + outward * OutFromWall;
        foreach (float spot in spots)
            candles.Add(foot + along * spot);
        return candles;
    }

    /// <summary>The rotation turned a further number of degrees about the world's vertical.</summary>
    public static Quat CandleRotation(Quat rotation, float degrees)
    {
        double half = degrees * Math.PI / 360d;
        float s = (float)Math.Sin(half), c = (float)Math.Cos(half);
        // The turn (0, s, 0, c) applied after the rotation: turn * rotation.
        return new Quat(
            c * rotation.X + s * rotation.Z,
            c * rotation.Y + s * rotation.W,
            c * rotation.Z - s * rotation.X,
            c * rotation.W - s * rotation.Y);
    }

    private static Vec3 Flat(Vec3 v) => new(v.X, 0f, v.Z);

    private static float Length(Vec3 v) => (float)Math.Sqrt(v.Dot(v));
}
