namespace Overtime.Logic;

using System.Collections.Generic;

/// <summary>Which behaviour a held press is played back to.</summary>
public static class ReplayTarget
{
    /// <summary>
    /// The behaviour that took the press, when it is still there and of the press's kind;
    /// otherwise the first of that kind, one on the object itself before one on a child. The
    /// candidate's index, or -1 when none takes this kind of press.
    /// </summary>
    public static int Pick(List<ReplayCandidate> candidates, PendingInteract pending)
    {
        if (candidates == null || pending == null) return -1;
        ReplayCandidate? child = null;
        ReplayCandidate? root = null;
        foreach (ReplayCandidate candidate in candidates)
        {
            if (candidate == null || candidate.Kind != pending.Kind) continue;
            if (candidate.Index == pending.BehaviourIndex) return candidate.Index;
            if (candidate.OnRoot) root ??= candidate;
            else child ??= candidate;
        }
        return (root ?? child)?.Index ?? -1;
    }
}
