namespace Overtime.Logic;

using System;
using System.Collections.Generic;

/// <summary>
/// A save's cast: the people of the pack this save can meet. Every save draws its own two thirds
/// of the pack from its seed, so two saves do not meet the same crowd; the arcs' people are always
/// in it.
/// </summary>
public sealed class SaveRoster
{
    /// <summary>The share of the people outside the arcs a cast holds, rounded up.</summary>
    public const double CastShare = 2.0 / 3.0;

    private readonly HashSet<string> _people;

    private SaveRoster(HashSet<string> people)
    {
        _people = people;
    }

    /// <summary>The people in the cast.</summary>
    public IReadOnlyCollection<string> People => _people;

    /// <summary>Draws the cast for a seed; the same seed and tables always give the same cast.</summary>
    public static SaveRoster For(ulong seed, IReadOnlyList<CustomerSpec> all, IReadOnlyList<CustomerSpec> arcs)
    {
        HashSet<string> people = new(StringComparer.Ordinal);
        foreach (CustomerSpec spec in arcs ?? Array.Empty<CustomerSpec>())
        {
            if (spec?.Person != null) people.Add(spec.Person);
        }

        // The others in first-seen order, so the draw depends on the seed and the table alone.
        List<string> others = new();
        foreach (CustomerSpec spec in all ?? Array.Empty<CustomerSpec>())
        {
            if (spec?.Person != null && !people.Contains(spec.Person) && !others.Contains(spec.Person)) others.Add(spec.Person);
        }

        SeededRandom random = new(seed);
        for (int i = others.Count - 1; i > 0; i--)
        {
            int j = random.Next(i + 1);
            (others[i], others[j]) = (others[j], others[i]);
        }
        int keep = (int)Math.Ceiling(others.Count * CastShare);
        for (int i = 0; i < keep; i++) people.Add(others[i]);
        return new SaveRoster(people);
    }

    /// <summary>
    /// The candidates whose person is in the cast, and any whose speaker the save already met
    /// (met is met, whatever the draw says), in their order.
    /// </summary>
    public IReadOnlyList<CustomerSpec> Filter(IReadOnlyList<CustomerSpec> candidates, Func<string, bool> metBefore)
    {
        List<CustomerSpec> kept = new();
        foreach (CustomerSpec spec in candidates ?? Array.Empty<CustomerSpec>())
        {
            if (spec == null) continue;
            if (_people.Contains(spec.Person) || (metBefore != null && metBefore(spec.DialogueId))) kept.Add(spec);
        }
        return kept;
    }
}
