using System.Globalization;

namespace Overtime.Logic;

/// <summary>
/// The review rows the game draws from, and how far a merged content table widens them: a range
/// grows only over rows that follow its last one without a gap.
/// </summary>
public static class ReviewRanges
{
    public static readonly RollRange VanillaPerfect = new(1, ContentIntegrity.PerfectReach);
    public static readonly RollRange VanillaTier = new(1, ContentIntegrity.TierReach);
    public static readonly RollRange VanillaReviewerName = new(1, ContentIntegrity.ReviewerNameReach);

    /// <summary>The key prefixes of the tiered reviews; one tier row is drawn for all of them.</summary>
    public static readonly IReadOnlyList<string> TierRuns = new[]
    {
        "Mid Decor Review", "Mid Hygiene Review", "Mid Stock Review",
        "Bad Decor Review", "Bad Hygiene Review", "Bad Stock Review",
    };

    public static RollRange PerfectFromTable(ContentEntry? reviews) =>
        Widen(VanillaPerfect, row => Has(reviews, "Perfect Review " + Row(row)));

    /// <summary>A tier row counts only when every tier prefix carries it.</summary>
    public static RollRange TierFromTable(ContentEntry? reviews) =>
        Widen(VanillaTier, row => TierRuns.All(prefix => Has(reviews, prefix + " " + Row(row))));

    public static RollRange ReviewerNameFromTable(ContentEntry? names) =>
        Widen(VanillaReviewerName, row => Has(names, "Name" + Row(row)));

    private static RollRange Widen(RollRange vanilla, Func<int, bool> carried)
    {
        int last = vanilla.Last;
        while (last < int.MaxValue && carried(last + 1))
            last++;
        return new RollRange(vanilla.First, last);
    }

    private static bool Has(ContentEntry? entry, string key) =>
        entry?.Find(key) is { } value && !MissingText.IsMissing(value.Value);

    private static string Row(int row) => row.ToString(CultureInfo.InvariantCulture);
}
