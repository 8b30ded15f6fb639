namespace Overtime.Logic;

using System;
using System.Collections.Generic;
using System.Linq;

/// <summary>
/// Who a set piece lets into the night: its cap on copies, the copies it sends first, and the
/// people its net brings in.
/// </summary>
public static class SetPieceCustomers
{
    /// <summary>
    /// Picks up to <paramref name="count"/> people with <paramref name="choose"/>. A plan that
    /// sends copies first draws them first, up to its copy cap, and fills the rest from the
    /// others; a plan with only a cap keeps no more copies than the cap and refills from the
    /// others. Without either the choice is <paramref name="choose"/>'s alone.
    /// </summary>
    public static IEnumerable<CustomerSpec> Pick(
        List<CustomerSpec> candidates,
        int count,
        NightPlan? plan,
        Func<IReadOnlyList<CustomerSpec>, int, IReadOnlyList<CustomerSpec>> choose)
    {
        if (count <= 0 || candidates == null || choose == null) return Array.Empty<CustomerSpec>();
        bool first = plan != null && plan.CopiesFirst;
        int cap = plan != null && plan.CopyCap > 0 ? plan.CopyCap : int.MaxValue;
        if (!first && cap == int.MaxValue) return choose(candidates, count);

        List<CustomerSpec> copies = candidates.Where(spec => spec != null && spec.IsCopy).ToList();
        List<CustomerSpec> picked = new();
        if (first)
        {
            picked.AddRange(choose(copies, Math.Min(count, cap)));
        }
        else
        {
            int kept = 0;
            foreach (CustomerSpec spec in choose(candidates, count))
            {
                if (spec.IsCopy && kept >= cap) continue;
                if (spec.IsCopy) kept++;
                picked.Add(spec);
            }
        }

        if (picked.Count < count)
        {
            HashSet<string> people = new(picked.Select(spec => spec.Person), StringComparer.Ordinal);
            List<CustomerSpec> others = candidates
                .Where(spec => spec != null && !spec.IsCopy && !people.Contains(spec.Person))
                .ToList();
            picked.AddRange(choose(others, count - picked.Count));
        }
        return picked;
    }

    /// <summary>
    /// The night with the set piece's net people in it: each net person whose body can come
    /// tonight, then the chosen who must stay (<paramref name="keep"/>), then the other chosen
    /// while there is room in <paramref name="wanted"/>. Nobody shares a person or a body, and
    /// with a cap above zero no chosen copy comes past <paramref name="copyCap"/> copies.
    /// </summary>
    public static IReadOnlyList<CustomerSpec> WithNet(
        IReadOnlyList<CustomerSpec> chosen,
        List<CustomerSpec> net,
        int wanted,
        int copyCap,
        Func<CustomerSpec, bool> keep,
        Func<string, bool> bodyFree)
    {
        List<CustomerSpec> result = new();
        HashSet<string> people = new(StringComparer.Ordinal);
        HashSet<string> bodies = new(StringComparer.Ordinal);
        int copies = 0;

        bool Take(CustomerSpec spec)
        {
            if (!people.Add(spec.Person)) return false;
            if (!bodies.Add(spec.DonorDialogueId))
            {
                people.Remove(spec.Person);
                return false;
            }
            result.Add(spec);
            if (spec.IsCopy) copies++;
            return true;
        }

        foreach (CustomerSpec spec in net ?? new List<CustomerSpec>())
        {
            if (spec != null && (bodyFree == null || bodyFree(spec.DonorDialogueId))) Take(spec);
        }

        List<CustomerSpec> rest = new();
        foreach (CustomerSpec spec in chosen ?? Array.Empty<CustomerSpec>())
        {
            if (spec == null) continue;
            if (keep != null && keep(spec)) Take(spec);
            else rest.Add(spec);
        }

        foreach (CustomerSpec spec in rest)
        {
            if (result.Count >= wanted) break;
            if (spec.IsCopy && copyCap > 0 && copies >= copyCap) continue;
            Take(spec);
        }
        return result;
    }
}
