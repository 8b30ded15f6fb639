namespace Overtime.Logic;

using System;
using System.Collections.Generic;
using System.Linq;

/// <summary>
/// Every speaker Overtime writes onto a customer, from all its tables: the pack's customers, the
/// consequence, set piece, endgame and door people, and the veterans. The face rules need them
/// all, since any of them may already wear somebody's body in a save.
/// </summary>
public static class SpeakerRoster
{
    private static IReadOnlyList<CustomerSpec>? _written;

    /// <summary>
    /// The speakers in table order, each dialogue id once; where two tables share an id the first
    /// table's speaker is kept.
    /// </summary>
    public static IReadOnlyList<CustomerSpec> Written() => _written ??= Build();

    /// <summary>The written speaker with this dialogue id, or null.</summary>
    public static CustomerSpec? Find(string dialogueId)
    {
        if (dialogueId == null) return null;
        foreach (CustomerSpec spec in Written())
        {
            if (string.Equals(spec.DialogueId, dialogueId, StringComparison.Ordinal)) return spec;
        }
        return null;
    }

    private static IReadOnlyList<CustomerSpec> Build()
    {
        IEnumerable<CustomerSpec?> all = CustomerRoster.All
            .Concat(ConsequenceContent.Speakers())
            .Concat(SetPieceContent.Speakers())
            .Concat(EndgameContent.Speakers())
            .Concat(DoorContent.Speakers())
            .Concat(VeteranRoster.All.Select(moment => moment.Speaker));
        List<CustomerSpec> written = new();
        HashSet<string> ids = new(StringComparer.Ordinal);
        foreach (CustomerSpec? spec in all)
        {
            if (spec != null && spec.DialogueId != null && ids.Add(spec.DialogueId)) written.Add(spec);
        }
        return written;
    }
}
