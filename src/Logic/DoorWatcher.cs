/*
 * Computes where a watcher stands outside a door and how it behaves, as static functions over
 * stage numbers, door geometry and seeds. Place combines Outward, the stage's Distance and Spread,
 * and a seeded sideways offset to pick a point, and FacingYaw turns that point back toward the
 * door's middle. Body picks one body from the kinds sent, and Reach gives how close that body may
 * come. MayStep, Looking and OtherLooking decide from view angles whether the watcher may advance.
 * Its random draws come from StorySeed.Stream with a fixed label per stage and one for the body.
 */
using System;
using System.Collections.Generic;

namespace Overtime.Logic;

/// <summary>Where the figure outside a door stands at each stage, which body it wears, and when it may step closer.</summary>
public static class DoorWatcher
{
    public const float TreeLineMetres = 20f;
    public const float HalfwayMetres = 10f;
    public const float ThresholdMetres = 1.5f;
    public const float TreeLineSpread = 4f;
    public const float HalfwaySpread = 2f;
    public const float VanishWithinMetres = 4f;
    public const float LookingWithinDegrees = 55f;
    public const float NetworkedNearestMetres = 3f;
    public const float OthersLookingWithinDegrees = 75f;

    /// <summary>
    /// Stage 1 is the tree line at 20 m and stage 2 is halfway at 10 m; every other stage,
    /// including 0 and negatives, falls to the 1.5 m threshold.
    /// </summary>
    public static float Distance(int stage)
    {
        switch (stage)
        {
            case 1: return TreeLineMetres;
            case 2: return HalfwayMetres;
            default: return ThresholdMetres;
        }
    }

    /// <summary>
    /// Half-width of the sideways scatter: up to 4 m either side at stage 1, 2 m at stage 2, and
    /// none at any other stage.
    /// </summary>
    public static float Spread(int stage)
    {
        switch (stage)
        {
            case 1: return TreeLineSpread;
            case 2: return HalfwaySpread;
            default: return 0f;
        }
    }

    /// <summary>The flat unit direction from inside the door to outside, or straight ahead when the two coincide.</summary>
    public static (float, float) Outward(DoorSpot door)
    {
        float dx = door.Outside.X - door.Inside.X;
        float dz = door.Outside.Z - door.Inside.Z;
        float length = (float)Math.Sqrt(dx * dx + dz * dz);
        // Guards against dividing by a near-zero length when the inside and outside points
        // coincide on the flat plane.
        if (length < 0.001f)
        {
            return (0f, 1f);
        }
        return (dx / length, dz / length);
    }

    public static DoorPoint Place(DoorSpot door, int stage, ulong openingSeed, float? metres = null)
    {
        (float outX, float outZ) = Outward(door);
        // An explicit metres value overrides the stage distance, but the sideways spread still
        // follows the stage.
        float distance = metres ?? Distance(stage);
        float spread = Spread(stage);
        SeededRandom random = new SeededRandom(StorySeed.Stream(openingSeed, "watcher " + stage));
        // (draw − 1000)/1000 scales the draw to a fraction that is multiplied by spread, so a draw
        // of 1500 at stage 1 gives 0.5 × 4 = 2 m; when spread is zero no draw is taken.
        float side = spread <= 0f ? 0f : (random.Next(2001) - 1000) / 1000f * spread;
        // The side offset runs along (−outZ, outX), the outward direction turned a quarter turn,
        // so the figure slides along the door's face while Y keeps the outside point's height.
        return new DoorPoint(
            door.Outside.X + outX * distance - outZ * side,
            door.Outside.Y,
            door.Outside.Z + outZ * distance + outX * side);
    }

    public static float FacingYaw(DoorSpot door, DoorPoint at)
    {
        float dx = door.Middle.X - at.X;
        float dz = door.Middle.Z - at.Z;
        // Atan2(dx, dz) measures yaw from +Z toward +X in degrees, so a point straight on the −Z
        // side of the middle gets 0.
        return (float)(Math.Atan2(dx, dz) * 180d / Math.PI);
    }

    public static WatcherBody Body(IReadOnlyList<int> sent, ulong nightSeed)
    {
        List<WatcherBody> bodies = new List<WatcherBody>();
        // A null list is treated like an empty one.
        if (sent != null)
        {
            foreach (int kind in sent)
            {
                WatcherBody body = ForKind(kind);
                // Unknown kinds and repeated bodies are dropped.
                if (body != WatcherBody.None && !bodies.Contains(body))
                {
                    bodies.Add(body);
                }
            }
        }
        // With no usable kind, the default Figure body is used.
        if (bodies.Count == 0)
        {
            return WatcherBody.Figure;
        }
        // Sorting removes any dependence on the order the kinds arrived in, so the same set and
        // night seed pick the same body.
        bodies.Sort();
        return bodies[new SeededRandom(StorySeed.Stream(nightSeed, "watcher body")).Next(bodies.Count)];
    }

    public static WatcherBody ForKind(int kind)
    {
        switch (kind)
        {
            case 0: return WatcherBody.Crawler;
            case 1: return WatcherBody.Demented;
            case 2: return WatcherBody.Jack;
            default: return WatcherBody.None;
        }
    }

    /// <summary>
    /// It may step only when nobody is looking at its current spot or at the spot it would move to.
    /// </summary>
    public static bool MayStep(bool lookingWhereItIs, bool lookingWhereItGoes) => !lookingWhereItIs && !lookingWhereItGoes;

    /// <summary>
    /// The comparison is strict, so a target exactly 55° off does not count as looked at.
    /// </summary>
    public static bool Looking(float degreesOff, bool clearLine) => clearLine && degreesOff < LookingWithinDegrees;

    public static float Reach(WatcherBody body, int stage)
    {
        float distance = Distance(stage);
        // The Figure never comes nearer than 3 m: at stage 3 its reach is max(1.5, 3) = 3, and at
        // stage 1 it is still 20; other bodies use the plain stage distance.
        return body != WatcherBody.Figure ? distance : Math.Max(distance, NetworkedNearestMetres);
    }

    /// <summary>
    /// Decides whether an eye facing (facingX, facingZ) has the target within 75° by comparing the
    /// cosine between the flat facing and eye-to-target vectors with cos 75°, which is about 0.259.
    /// </summary>
    public static bool OtherLooking(double eyeX, double eyeZ, double facingX, double facingZ, double atX, double atZ, bool clearLine)
    {
        if (!clearLine)
        {
            return false;
        }
        double toX = atX - eyeX;
        double toZ = atZ - eyeZ;
        double toLength = Math.Sqrt(toX * toX + toZ * toZ);
        double facingLength = Math.Sqrt(facingX * facingX + facingZ * facingZ);
        // A target on top of the eye, or a facing with no length, counts as being looked at.
        if (toLength < 0.01 || facingLength < 0.01)
        {
            return true;
        }
        return (toX * facingX + toZ * facingZ) / (toLength * facingLength) > Math.Cos(OthersLookingWithinDegrees * Math.PI / 180d);
    }
}
