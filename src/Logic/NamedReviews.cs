using System.Globalization;

namespace Overtime.Logic;

/// <summary>
/// The named reviews: perfect review rows 160 and up (clear of the set piece, veteran and door
/// rows), each about a customer of <see cref="CustomerRoster"/>.
/// </summary>
public static class NamedReviews
{
    /// <summary>The share of perfect reviews that become a named one when one can.</summary>
    public const float Chance = 0.25f;

    public static IReadOnlyList<NamedReview> All { get; } = new[]
    {
        new NamedReview(160, "206"),
        new NamedReview(161, "210"),
        new NamedReview(162, "216"),
        new NamedReview(163, "225"),
    };

    /// <summary>
    /// A row about somebody met and not yet used, or -1: none can be drawn, or the roll (0 to 1)
    /// is not under <see cref="Chance"/>. <paramref name="draw"/> gives 0 up to its count, left out.
    /// </summary>
    public static int Pick(Func<string, bool> met, Func<int, bool> used, float roll, Func<int, int> draw)
    {
        var open = All.Where(review => met(review.DialogueId) && !used(review.Row)).ToList();
        if (open.Count == 0 || roll >= Chance) return -1;
        int index = draw(open.Count);
        return open[Math.Clamp(index, 0, open.Count - 1)].Row;
    }

    /// <summary>The player preference that marks a row used in a save slot.</summary>
    public static string FlagKey(int saveSlot, int row) =>
        saveSlot.ToString(CultureInfo.InvariantCulture) + "OvertimeNamedReview." + row.ToString(CultureInfo.InvariantCulture);
}
