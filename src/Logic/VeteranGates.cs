using System;
using System.Collections.Generic;

namespace Overtime.Logic;

/// <summary>
/// Which moments tonight may draw from: switched on, not yet had by this save, not a copy of
/// somebody only ever written as human unless that is switched on, and ready in the world.
/// </summary>
public static class VeteranGates
{
    public static List<VeteranMoment> Eligible(IReadOnlyList<VeteranMoment>? all, int night, VeteranSwitches switches,
        ISet<string>? spent, Func<VeteranMoment, bool>? ready)
    {
        var eligible = new List<VeteranMoment>();
        if (all == null || switches == null || night < VeteranPlan.FirstNight) return eligible;
        foreach (VeteranMoment moment in all)
        {
            if (moment == null || !switches.Allows(moment.Kind)) continue;
            if (spent != null && spent.Contains(moment.Id)) continue;
            if (!switches.UncopiedCopies && moment.RidesAHuman) continue;
            // The world is asked last: it is the costly check.
            if (ready != null && !ready(moment)) continue;
            eligible.Add(moment);
        }
        return eligible;
    }
}
