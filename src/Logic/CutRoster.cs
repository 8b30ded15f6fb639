namespace Overtime.Logic;

using System;
using System.Collections.Generic;

/// <summary>
/// Cut speakers that can stand in for a donor speaker. Entries are matched by exact ordinal id, and
/// roster order decides which wins when several share a donor.
/// </summary>
public static class CutRoster
{
    public const int FirstCarNight = 4;
    public const int FirstThiefNight = 7;

    /// <summary>
    /// The speakers of <paramref name="kind"/> that <paramref name="night"/> can still produce, in roster order,
    /// leaving out those <paramref name="spent"/> reports as already used.
    /// </summary>
    public static IReadOnlyList<CutBodySpec> Eligible(CutBodyKind kind, int night, Func<string, bool> spent)
    {
        var eligible = new List<CutBodySpec>();
        foreach (var body in All)
        {
            // A speaker joins from its FromNight onward, so "301" first appears on night 6
            // although it shares donor "53" with "300".
            if (body.Kind != kind || night < body.FromNight) continue;
            // A null spent callback counts nothing as used.
            if (spent is not null && spent(body.DialogueId)) continue;
            eligible.Add(body);
        }
        return eligible;
    }

    /// <summary>
    /// Which cut speaker, if any, takes <paramref name="donorDialogueId"/>'s seat this trip.
    /// <paramref name="roll"/> is the caller's one roll; a roll at or above <paramref name="chance"/> selects nothing.
    /// </summary>
    public static CutBodySpec? For(CutBodyKind kind, string donorDialogueId, int night,
        Func<string, bool> spent, double roll, double chance)
    {
        // The roll is tested before the roster is scanned, so a failed roll costs nothing. With
        // chance 0.25, rolls 0.0 to just under 0.25 select and 0.25 or above never do.
        if (roll >= chance) return null;
        foreach (var body in Eligible(kind, night, spent))
        {
            // The first eligible match in roster order wins. For donor "53", "300" is returned
            // until it is spent, and only then "301".
            if (string.Equals(body.DonorDialogueId, donorDialogueId, StringComparison.Ordinal))
            {
                return body;
            }
        }
        return null;
    }

    /// <summary>
    /// The cut speaker that owns <paramref name="dialogueId"/>, or null when none does.
    /// </summary>
    public static CutBodySpec? Find(string dialogueId)
    {
        foreach (var body in All)
        {
            if (string.Equals(body.DialogueId, dialogueId, StringComparison.Ordinal)) return body;
        }
        return null;
    }

    /// <summary>
    /// Thieves carry no fourth argument and get null in its place. Two entries may share a donor;
    /// the one listed first is preferred.
    /// </summary>
    public static readonly IReadOnlyList<CutBodySpec> All = new[]
    {
        new CutBodySpec("ThiefNervous", CutBodyKind.Thief, "60", FirstThiefNight, null),
        new CutBodySpec("ThiefIndignant", CutBodyKind.Thief, "39", FirstThiefNight, null),

        new CutBodySpec("246", CutBodyKind.CarDriver, "63", FirstCarNight, "7TR9"),

        new CutBodySpec("247", CutBodyKind.CarDriver, "64", FirstCarNight, "QX44"),

        new CutBodySpec("248", CutBodyKind.CarDriver, "135", FirstCarNight, "N1TEOWL"),

        new CutBodySpec("300", CutBodyKind.CarDriver, "53", FirstCarNight, "7CSD"),
        new CutBodySpec("301", CutBodyKind.CarDriver, "53", 6, "7CSD"),
        new CutBodySpec("302", CutBodyKind.CarDriver, "143", FirstCarNight, "VACMAN"),
        new CutBodySpec("303", CutBodyKind.CarDriver, "145", 5, "WK39"),

        new CutBodySpec("304", CutBodyKind.CarDriver, "71", 6, "XB91"),
    };
}
