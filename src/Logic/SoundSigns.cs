namespace Overtime.Logic;

using System;
using System.Collections.Generic;

/// <summary>
/// The signs that the Nightcrawler's sounds reach a player.
/// </summary>
public static class SoundSigns
{
    /// <summary>How near you have to be to the noise for a door sign to be credited.</summary>
    public const double NearMetres = 25d;

    /// <summary>
    /// The idle door sign that should count as heard: the nearest one the Crawler has
    /// noticed that this level has not yet fired and tonight has not been used for. <c>-1</c> for none.
    /// </summary>
    public static int Door(IReadOnlyList<OpenDoorSign> doors, double x, double z, bool alreadyUsedTonight)
    {
        // A list that is null, or a night whose door sign has already been used, gives no door at
        // all.
        if (alreadyUsedTonight || doors == null) return -1;
        int chosen = -1;
        double best = double.MaxValue;
        for (int i = 0; i < doors.Count; i++)
        {
            OpenDoorSign sign = doors[i];
            // Only signs the Crawler has noticed and that are still at stage zero can be credited.
            if (!sign.Noticed || sign.Stage != 0) continue;
            // Distance is measured on the ground plane outside the door, so height is ignored.
            double near = Math.Sqrt((sign.OutsideX - x) * (sign.OutsideX - x) + (sign.OutsideZ - z) * (sign.OutsideZ - z));
            // Ties keep the earlier sign, since only a strictly nearer one replaces it; beyond 25
            // metres nothing counts, however near it is compared with the rest.
            if (near > NearMetres || near >= best) continue;
            chosen = i;
            best = near;
        }
        return chosen;
    }

    /// <summary>Whether an object is one of the audio triggers, by its own name and by being part of the pack that owns it.</summary>
    public static bool IsSoundTrigger(string name, string parentName)
        => string.Equals(name, "Sphere", StringComparison.Ordinal)
           && parentName != null
           && (parentName.StartsWith("Shakey Bush Trigger", StringComparison.Ordinal)
               || parentName.StartsWith("SFX Trigger", StringComparison.Ordinal));
}
