using System;
using System.Collections.Generic;

namespace Overtime.Logic;

/// <summary>
/// Which guest without Overtime the host picks up the phone for: the nearest one within reach of
/// it, and, when asked, only one facing it.
/// </summary>
public static class PhoneStandIn
{
    /// <summary>How close to the phone, flat, a player must stand.</summary>
    public const float Reach = 2f;

    /// <summary>How squarely they must face it: within about 60°.</summary>
    public const float MinFacing = 0.5f;

    /// <summary>The player's id, or -1 for nobody.</summary>
    public static int Who(List<PhonePlayer> players, float phoneX, float phoneZ, bool mustFace)
    {
        int who = -1;
        float best = float.PositiveInfinity;
        if (players == null) return who;
        foreach (PhonePlayer player in players)
        {
            // Somebody with Overtime readies the phone themselves.
            if (player.HasOvertime) continue;
            float dx = phoneX - player.X, dz = phoneZ - player.Z;
            float distance = (float)Math.Sqrt(dx * dx + dz * dz);
            if (!(distance <= Reach)) continue;
            if (mustFace && !Facing(player, dx, dz, distance)) continue;
            // Ties go to the lower id, so the pick does not depend on the list's order.
            if (distance < best || (distance == best && player.Id < who))
            {
                best = distance;
                who = player.Id;
            }
        }
        return who;
    }

    private static bool Facing(PhonePlayer player, float dx, float dz, float distance)
    {
        // Standing on the phone faces it whatever the heading.
        if (distance < 0.01f) return true;
        float facing = (float)Math.Sqrt(player.FacingX * player.FacingX + player.FacingZ * player.FacingZ);
        if (facing <= 0f) return false;
        return (player.FacingX * dx + player.FacingZ * dz) / (facing * distance) >= MinFacing;
    }
}
