namespace Overtime.Logic;

using System;

/// <summary>
/// What the tin can do, and how a hold of the trigger is turned into spray.
/// Pure, so it can be asserted at the desk.
/// </summary>
public static class SprayRules
{
    /// <summary>How far a spray reaches, in metres.</summary>
    public const float Reach = 10f;

    /// <summary>How much we will forgive a spray's landing point.</summary>
    public const float ReachSlack = 3f;

    /// <summary>The widest a spray can <i>land</i> off the line of a player's head.</summary>
    public const float MaxAimDegrees = 70f;

    /// <summary>How long may pass between two sprays for them to be one holding of the trigger.</summary>
    public const double BurstGap = 0.3;

    /// <summary>How long may pass between two of a burst's ticks before the hold has ended.</summary>
    public const double HoldGap = 0.5;

    /// <summary>The longest one tick may count for.</summary>
    public const double LongestTick = 0.15;

    /// <summary>How long to stay quiet about a spray that could not yet be counted as real, before asking about it again.</summary>
    public const double AskAgainAfter = 2d;

    /// <summary>How much of the game's reach the flame that is seen is given.</summary>
    public const float FlameShare = 0.6f;

    /// <summary>How nearly two spots done for the same fire must agree to be the same fire.</summary>
    public const float SameFireReach = 2f;

    /// <summary>The longest the gap between what one ball of fire does may be for it all to be counted as one fire.</summary>
    public const double FireHoldGap = 1.5;

    /// <summary>How long the tin has to be held, by what it sprayed.</summary>
    public static double HoldSeconds(SprayKind kind, float size)
    {
        switch (kind)
        {
            case SprayKind.FireField:
                // A NaN fire size is treated as 2, giving 1.2 + 0.4 × 2 = 2.0 seconds.
                float reach = float.IsNaN(size) ? 2f : size;
                // Bigger fires need longer holds, kept between 1.5 and 3 seconds: size 0 gives
                // 1.2, raised to 1.5; size 5 gives 3.2, lowered to 3.0.
                return Math.Clamp(1.2 + 0.4 * reach, FireHoldGap, 3.0);
            case SprayKind.BurningPerson:
            case SprayKind.BurningPlayer:
                return 0.6;
            case SprayKind.SpunCobweb:
            case SprayKind.StoreCobweb:
            case SprayKind.OvertimeMess:
                return 0.8;
            case SprayKind.Scorch:
                return 1.2;
            case SprayKind.Graffiti:
                return 1.5;
            case SprayKind.StunMine:
                return 0.4;
            case SprayKind.Person:
                return 0.5;
            default:
                // Unknown kinds need a hold that can never be reached, so they are never asked
                // about.
                return double.MaxValue;
        }
    }

    /// <summary>Does a spot of fire with this reach catch where the tin put its burst?</summary>
    public static bool Covers(Vec3 landed, Vec3 centre, float radius)
    {
        // Fire spots are never smaller than 0.4 metres across the radius, and a NaN radius counts
        // as that minimum.
        float reach = Math.Max(0.4f, float.IsNaN(radius) ? 0f : radius);
        Vec3 off = landed - centre;
        return off.Dot(off) <= reach * reach;
    }

    /// <summary>Does the tin have someone in its nozzle?</summary>
    public static bool HostBelieves(Vec3 holder, Vec3 facing, Vec3 target)
    {
        Vec3 toTarget = target - holder;
        // Distances are compared squared; the limit is 13 metres, so 169 square metres.
        if (toTarget.Dot(toTarget) > (Reach + ReachSlack) * (Reach + ReachSlack))
            return false;

        Vec3 across = new Vec3(toTarget.X, 0.0f, toTarget.Z);
        Vec3 forward = new Vec3(facing.X, 0.0f, facing.Z);
        double distance = Math.Sqrt(across.Dot(across));
        double head = Math.Sqrt(forward.Dot(forward));
        // Closer than a metre on the ground, or with no horizontal facing, the aim is not checked
        // and the hit is believed.
        if (distance < 1.0 || head < 0.001)
            return true;

        // Only the horizontal angle matters: with 70 degrees the cosine of the angle must be at
        // least about 0.342.
        return across.Dot(forward) / (distance * head) >= Math.Cos(MaxAimDegrees * Math.PI / 180.0);
    }

    /// <summary>Is this point of the tin's fire burning where the jar has it?</summary>
    public static bool OnFire(Vec3 eye, Vec3 along, float length, Vec3 centre, float burnReach)
    {
        // The seen flame gets 60 per cent of the burn reach, never under half a metre; a NaN reach
        // counts as 1, which gives 0.6.
        float reach = Math.Max(0.5f, (float.IsNaN(burnReach) ? 1f : burnReach) * FlameShare);
        Vec3 off = eye - centre;
        // The nearest point on the flame is found by projecting onto along, clamped to the flame's
        // length; along is taken as unit length for this to hold.
        float onFlame = (float)Math.Clamp(-off.Dot(along), 0.0, Math.Max(0f, length));
        Vec3 apart = off + along * onFlame;
        return apart.Dot(apart) <= reach * reach;
    }

    /// <summary>Are two spots near enough to be the same fire?</summary>
    public static bool SameFire(Vec3 a, Vec3 b)
    {
        Vec3 off = a - b;
        return off.Dot(off) <= SameFireReach * SameFireReach;
    }

    /// <summary>How long a gap the game may be allowed between two ticks of this spray, before they count as different sprays.</summary>
    public static double HoldGapFor(SprayKind kind) => kind == SprayKind.FireField ? FireHoldGap : HoldGap;

    /// <summary>Whether a spray of this kind stays on the sprayer's own device.</summary>
    public static bool LocalOnly(SprayKind kind) =>
        kind == SprayKind.StoreCobweb || kind == SprayKind.OvertimeMess;
}
