using System;
using System.Collections.Generic;

namespace Overtime.Logic;

/// <summary>
/// The connection between a customer and the night they belong to. Left unset, the hook answers
/// nothing.
/// </summary>
public static class SetPieceHooks
{
    /// <summary>The night-scoped people a night asks for, by dialogue id</summary>
    public static Func<int, IReadOnlyList<string>>? HomecomingPeople { get; set; }

    /// <summary>The night a save's homecoming falls on, or -1.</summary>
    public static int HomecomingNight(ulong saveStream)
    {
        // If a schedule held more than one homecoming, the first in schedule order would win.
        foreach (var piece in SetPieceSchedule.For(saveStream))
            if (piece.Kind == SetPieceKind.Homecoming)
                return piece.Night;
        return -1;
    }

    /// <summary>The asked-for people among the candidates, one per person</summary>
    public static IReadOnlyList<CustomerSpec> Asked(
        IReadOnlyList<CustomerSpec> candidates, int night)
    {
        // Asked returns an empty list, never null, when the hook is unset or there are no
        // candidates.
        var asked = HomecomingPeople?.Invoke(night);
        var picked = new List<CustomerSpec>();
        if (candidates is null || asked is null)
            return picked;

        // Keying on Person means a human and its copy yield one row, whichever is asked first. For
        // example, asking for "480" then "481" picks only 480.
        var seen = new HashSet<string>(StringComparer.Ordinal);
        foreach (var dialogueId in asked)
            foreach (var spec in candidates)
                if (spec is not null && string.Equals(spec.DialogueId, dialogueId, StringComparison.Ordinal)
                    && seen.Add(spec.Person))
                    picked.Add(spec);
        return picked;
    }

    /// <summary>The same candidates with the asked-for people first, in the night's own stated order</summary>
    public static IReadOnlyList<CustomerSpec> ArcsFirst(
        IReadOnlyList<CustomerSpec> candidates, int night)
    {
        var asked = HomecomingPeople?.Invoke(night);
        // Unlike Asked, this returns the same list unchanged, even null, when nothing is asked. It
        // removes duplicates by row, not by person.
        if (candidates is null || asked is null || asked.Count == 0)
            return candidates;

        var ordered = new List<CustomerSpec>();
        var rest = new List<CustomerSpec>();
        foreach (var dialogueId in asked)
            foreach (var spec in candidates)
                if (spec is not null && string.Equals(spec.DialogueId, dialogueId, StringComparison.Ordinal)
                    && !ordered.Contains(spec))
                    ordered.Add(spec);
        foreach (var spec in candidates)
            if (!ordered.Contains(spec))
                rest.Add(spec);

        ordered.AddRange(rest);
        return ordered;
    }
}
