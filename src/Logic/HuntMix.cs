using System.Globalization;

namespace Overtime.Logic;

/// <summary>
/// A story hunt's monsters, as kinds (0 crawler, 1 demented, 2 jack in the box, the order of the
/// game's cost table): what a night sends, what they cost, and the same number re-drawn from what
/// the save has met.
/// </summary>
public static class HuntMix
{
    private static readonly string[] Names = { "crawler", "demented", "jack in the box" };

    /// <summary>
    /// What a story night's hunt sends: none before night 3, a crawler from 3 (two with company
    /// from 5), the demented from 6 and the jack in the box from 9.
    /// </summary>
    public static IReadOnlyList<int> Vanilla(int night, bool solo)
    {
        var kinds = new List<int>();
        if (night < 3) return kinds;
        kinds.Add(0);
        if (night >= 5 && !solo) kinds.Add(0);
        if (night >= 6) kinds.Add(1);
        if (night >= 9) kinds.Add(2);
        return kinds;
    }

    public static string Name(int kind) =>
        kind >= 0 && kind < Names.Length ? Names[kind] : "monster " + kind.ToString(CultureInfo.InvariantCulture);

    /// <summary>"2 crawler, demented", or "nothing".</summary>
    public static string Describe(IReadOnlyList<int>? kinds)
    {
        if (kinds == null || kinds.Count == 0) return "nothing";
        return string.Join(", ", kinds.GroupBy(kind => kind).OrderBy(group => group.Key)
            .Select(group => group.Count() == 1 ? Name(group.Key) : group.Count().ToString(CultureInfo.InvariantCulture) + " " + Name(group.Key)));
    }

    /// <summary>The kinds' costs added up; a kind the table does not price costs nothing.</summary>
    public static int Price(IReadOnlyList<int>? kinds, IReadOnlyList<int>? costs)
    {
        if (kinds == null || costs == null) return 0;
        int total = 0;
        foreach (int kind in kinds)
            if (kind >= 0 && kind < costs.Count && costs[kind] > 0) total += costs[kind];
        return total;
    }

    /// <summary>
    /// As many monsters as the night sends, each drawn from the night's own kinds and those met,
    /// within what the night's monsters cost. A slot with nothing affordable keeps the night's own.
    /// Deterministic over <paramref name="seed"/>.
    /// </summary>
    public static IReadOnlyList<int> Swap(IReadOnlyList<int> vanilla, IReadOnlyList<int> costs, IReadOnlyList<int>? met, ulong seed)
    {
        if (vanilla == null || vanilla.Count == 0 || costs == null) return vanilla ?? Array.Empty<int>();

        var pool = vanilla.Concat(met ?? Array.Empty<int>())
            .Where(kind => kind >= 0 && kind < costs.Count && costs[kind] > 0)
            .Distinct().OrderBy(kind => kind).ToList();
        int budget = Price(vanilla, costs);
        int cheapest = pool.Count == 0 ? 0 : pool.Min(kind => costs[kind]);
        var random = new SeededRandom(StorySeed.Stream(seed, "hunt mix"));
        var mixed = new List<int>(vanilla.Count);
        for (int slot = 0; slot < vanilla.Count; slot++)
        {
            // Enough is left over for the slots still to fill at the cheapest kind.
            int spare = budget - (vanilla.Count - slot - 1) * cheapest;
            var affordable = pool.Where(kind => costs[kind] <= spare).ToList();
            int pick = affordable.Count == 0 ? vanilla[slot] : affordable[random.Next(affordable.Count)];
            mixed.Add(pick);
            budget -= pick >= 0 && pick < costs.Count ? Math.Max(0, costs[pick]) : 0;
        }
        return mixed;
    }

    /// <summary>Why a story hunt is left as the game sends it, or null when it may be mixed.</summary>
    public static string? WhyVanilla(HuntSituation hunt)
    {
        if (hunt.Endless)
            return "endless spends its own table";
        if (hunt.Queued > 0)
            return "something else queued the monsters";
        if (hunt.Night > 5 && !hunt.DementedShown)
            return "the demented's first hunt";
        if (hunt.Night > 8 && !hunt.JackShown)
            return "the jack in the box's first hunt";
        if (hunt.HuntsDone == 1)
            return "the save's first hunt is the spider alone";
        if (Vanilla(hunt.Night, hunt.Solo).Count == 0)
            return "no monsters on this night";
        return null;
    }
}
