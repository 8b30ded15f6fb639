namespace Overtime.Logic;

using System;
using System.Collections.Generic;

/// <summary>
/// The customers whose story runs across nights: every speaker a story arc brings in, and the
/// pack's customers pinned to nights or to earlier meetings. Their people always belong to a
/// save's cast, so no arc is cut short by the cast draw.
/// </summary>
public static class CustomerArcs
{
    private static IReadOnlyList<CustomerSpec>? _all;

    public static IReadOnlyList<CustomerSpec> All => _all ??= Build();

    private static IReadOnlyList<CustomerSpec> Build()
    {
        List<CustomerSpec> arcs = new();
        HashSet<string> ids = new(StringComparer.Ordinal);
        foreach (StoryArc arc in StoryArcBook.All)
        {
            foreach (ArcBeat beat in arc.Beats)
            {
                if (beat.Surface != ArcSurface.Customer && beat.Surface != ArcSurface.Human) continue;
                foreach (string id in beat.Variants)
                {
                    CustomerSpec? spec = SpeakerRoster.Find(id);
                    if (spec != null && ids.Add(spec.DialogueId)) arcs.Add(spec);
                }
            }
        }
        foreach (CustomerSpec spec in CustomerRoster.All)
        {
            if (spec.IsArc && ids.Add(spec.DialogueId)) arcs.Add(spec);
        }
        return arcs;
    }
}
