using System;
using System.Collections.Generic;
using System.Globalization;

namespace Overtime.Logic;

/// <summary>
/// One entry of the chaos table: where the setting lives, how it moves and its default and chaos
/// values as text.
/// </summary>
public sealed class ChaosSettingRow
{
    public ChaosSettingRow(string section, string key, ChaosRule rule, string byDefault, string chaos, bool fun, string why, IReadOnlyList<string>? ladder = null)
    {
        Section = section;
        Key = key;
        Rule = rule;
        Default = byDefault;
        Chaos = chaos;
        Fun = fun;
        Why = why;
        Ladder = ladder;
    }

    public string Section { get; }

    public string Key { get; }

    /// <summary>How this answer moves.</summary>
    public ChaosRule Rule { get; }

    /// <summary>What this entry is out of the box.</summary>
    public string Default { get; }

    /// <summary>What chaos mode adjusts it to.</summary>
    public string Chaos { get; }

    /// <summary>True for an entry chaos mode raises even from off, false for one it leaves off.</summary>
    public bool Fun { get; }

    public string Why { get; }

    /// <summary>The order values climb, Off first where there is one, for <see cref="ChaosRule.Ladder"/>.</summary>
    public IReadOnlyList<string>? Ladder { get; }
}

/// <summary>
/// The chaos mode reading of one host setting, as a pure function of the value written.
/// </summary>
public static class ChaosSettings
{
    private static readonly string[] ScareLadder = { "Off", "Vanilla", "More", "Much More" };
    private static readonly string[] RoadLadder = { "Night 1 Only", "Sometimes", "Often" };

    /// <summary>
    /// Every host-facing answer chaos mode adjusts, with the ladder order where there is one.
    /// </summary>
    public static readonly IReadOnlyList<ChaosSettingRow> Rows = new[]
    {
        new ChaosSettingRow("00 Overtime", "Scares", ChaosRule.Ladder, "More", "Much More", false,
            "comfort: Off keeps the extra scares off, Vanilla goes to More", ScareLadder),
        new ChaosSettingRow("00 Overtime", "Story Variety", ChaosRule.Switch, "Auto", "Full", true,
            "fun: every night reads Full, which the doors and the roadside car need in endless"),
        new ChaosSettingRow("00 Overtime", "Solo Story Variety", ChaosRule.Switch, "Auto", "Full", true,
            "fun: the same for a solo shift"),
        new ChaosSettingRow("40 Scares", "Night Scare Budget", ChaosRule.Scale, "2", "10", false,
            "comfort: 0 keeps the extra scares off"),
        new ChaosSettingRow("40 Scares", "Minimum Gap Seconds", ChaosRule.ScaleDown, "120", "30", false,
            "comfort: the gap between two scares, a longer one stays longer"),
        new ChaosSettingRow("40 Scares", "Scale Difficulty With Players", ChaosRule.Switch, "true", "true", false,
            "comfort: bigger crews only get a bigger hunt when it is on"),
        new ChaosSettingRow("40 Scares", "Harmless Can Turn", ChaosRule.Switch, "true", "true", false,
            "comfort: a real threat, Off keeps sightings harmless"),
        new ChaosSettingRow("40 Scares", "Harmless Turn Odds", ChaosRule.Scale, "100", "300", false,
            "comfort: 0 never turns"),
        new ChaosSettingRow("40 Scares", "Stalkers", ChaosRule.Switch, "true", "true", false,
            "comfort: a real threat, Off keeps the dentist away"),
        new ChaosSettingRow("40 Scares", "Stalker Odds", ChaosRule.Scale, "100", "300", false,
            "comfort: 0 never stalks"),
        new ChaosSettingRow("45 Story Variety", "Set Pieces", ChaosRule.Switch, "true", "true", true,
            "fun: the robbery and the inspection in endless"),
        new ChaosSettingRow("45 Story Variety", "Roadside Choices", ChaosRule.Switch, "true", "true", true,
            "fun: the car is not always the trap"),
        new ChaosSettingRow("45 Story Variety", "Roadside Calls", ChaosRule.Ladder, "Sometimes", "Often", true,
            "fun: Night 1 Only counts as off and goes to Often", RoadLadder),
        new ChaosSettingRow("45 Story Variety", "Open Doors", ChaosRule.Switch, "true", "true", false,
            "comfort: an open door can let a real threat in"),
        new ChaosSettingRow("45 Story Variety", "Open Door Strength", ChaosRule.Scale, "100", "300", false,
            "comfort: the door clock runs three times as fast at the top, a slower one stays slower"),
        new ChaosSettingRow("49 Endgame", "Endless Post Game", ChaosRule.Switch, "true", "true", true,
            "fun: calls, returning people and milestones"),
        new ChaosSettingRow("49 Endgame", "Milestone Every", ChaosRule.ScaleDown, "5", "2", true,
            "fun: a milestone in every two nights, 0 counts as off and goes to 2"),
        new ChaosSettingRow("49 Endgame", "Endless Escalation", ChaosRule.Switch, "true", "true", true,
            "fun: stranger nights"),
        new ChaosSettingRow("48 Store Life", "Manager Orders", ChaosRule.Switch, "true", "true", true,
            "fun: the boss's orders"),
        new ChaosSettingRow("48 Store Life", "Orders Per Night", ChaosRule.Scale, "2", "2", true,
            "fun: two orders a night, 0 counts as off"),
        new ChaosSettingRow("48 Store Life", "Store Remembers", ChaosRule.Switch, "true", "true", true,
            "fun: the store shows what happened"),
        new ChaosSettingRow("48 Store Life", "Store Changes Per Night", ChaosRule.Scale, "6", "10", true,
            "fun: up to ten things put up a night"),
        new ChaosSettingRow("50 Humour", "Cow Behaviour", ChaosRule.Switch, "true", "true", true,
            "fun: the cow"),
        new ChaosSettingRow("50 Humour", "Wandering Customers", ChaosRule.Switch, "true", "true", true,
            "fun: customers who forget why they came in"),
        new ChaosSettingRow("50 Humour", "Odd Moments", ChaosRule.Switch, "true", "true", true,
            "fun: the odd moments"),
        new ChaosSettingRow("50 Humour", "Spin Wheel Surprises", ChaosRule.Switch, "true", "true", true,
            "fun: the wheel's second coin"),
        new ChaosSettingRow("60 Content", "Extra Customers", ChaosRule.Switch, "true", "true", true,
            "fun: new people in the queue"),
        new ChaosSettingRow("60 Content", "Extra Customers Per Night", ChaosRule.Scale, "4", "8", true,
            "fun: up to eight new people a night, 0 counts as off"),
        new ChaosSettingRow("60 Content", "Random Event Roller", ChaosRule.Switch, "true", "true", true,
            "fun: the old beats come back"),
    };

    /// <summary>
    /// Keyed as "section / key" with ordinal comparison, so case and spacing must match the config
    /// exactly.
    /// </summary>
    private static readonly Dictionary<string, ChaosSettingRow> ByName = Index();

    /// <summary>
    /// What chaos mode writes over a host's value, or the value itself for anything the table does
    /// not hold and for raw values the adjustment does not recognise.
    /// </summary>
    public static string Adjust(string section, string key, string raw)
    {
        // A null raw value is handed back unchanged.
        if (raw == null || !ByName.TryGetValue(section + " / " + key, out var row))
            return raw;

        return row.Rule switch
        {
            ChaosRule.Switch => Switch(row, raw),
            ChaosRule.Scale => Scale(row, raw, lessIsMore: false),
            ChaosRule.ScaleDown => Scale(row, raw, lessIsMore: true),
            _ => Ladder(row, raw),
        };
    }

    /// <summary>Whether the table holds this exact entry.</summary>
    public static bool Names(string section, string key) => ByName.ContainsKey(section + " / " + key);

    private static Dictionary<string, ChaosSettingRow> Index()
    {
        var index = new Dictionary<string, ChaosSettingRow>(StringComparer.Ordinal);
        foreach (var row in Rows)
            index[row.Section + " / " + row.Key] = row;
        return index;
    }

    private static string Switch(ChaosSettingRow row, string raw)
    {
        // Only text bool.TryParse reads counts; any other text is replaced only for a Fun entry.
        if (bool.TryParse(raw, out bool current))
        {
            // Off stays off unless this entry is one chaos mode raises.
            return current || row.Fun ? "true" : "false";
        }

        return row.Fun ? row.Chaos : raw;
    }

    private static string Scale(ChaosSettingRow row, string raw, bool lessIsMore)
    {
        if (!int.TryParse(raw, NumberStyles.Integer, CultureInfo.InvariantCulture, out int current))
            return raw;

        var spec = ConfigSchema.Find(row.Section, row.Key);
        int min = (int)(spec?.Min ?? 0);
        int max = (int)(spec?.Max ?? int.MaxValue);
        // The Default and Chaos strings are parsed without a check, so every Scale row must hold
        // integers; a default of 0 would divide by zero below.
        int byDefault = int.Parse(row.Default, CultureInfo.InvariantCulture);
        int chaos = int.Parse(row.Chaos, CultureInfo.InvariantCulture);

        if (current == 0)
            return row.Fun ? row.Chaos : raw; // Off is off unless this is one chaos mode raises.

        // The host's value as a share of the default, capped at the default for a budget and
        // floored there for a gap.
        double share = lessIsMore ? (double)current / byDefault : Math.Min(1, (double)current / byDefault);
        if (lessIsMore)
            share = Math.Max(1, share);

        int scaled = (int)Math.Round(chaos * share, MidpointRounding.AwayFromZero);
        // Chaos never lowers a budget or lengthens a gap from what the host already wrote.
        scaled = lessIsMore ? Math.Min(current, scaled) : Math.Max(current, scaled);

        // Clamped to the schema's range, with 0 and int.MaxValue as bounds where no entry is
        // found.
        return Math.Max(min, Math.Min(max, scaled)).ToString(CultureInfo.InvariantCulture);
    }

    private static string Ladder(ChaosSettingRow row, string raw)
    {
        int current = IndexOf(row.Ladder, raw);
        if (current < 0)
            return raw;

        int byDefault = IndexOf(row.Ladder, row.Default);
        int chaos = IndexOf(row.Ladder, row.Chaos);

        // Rung 0 is treated as Off, so for the roads ladder Night 1 Only counts as off.
        if (current == 0)
            return row.Fun ? row.Chaos : raw; // Off is off unless this is one chaos mode raises.

        // One rung below chaos per rung the host sits below the default, never down to Off.
        int steps = Math.Max(0, byDefault - current);
        // Example on the scares ladder: from Vanilla, one rung under More, it gives More; More or
        // Much More gives Much More.
        return row.Ladder[Math.Min(chaos, Math.Max(1, chaos - steps))];
    }

    private static int IndexOf(IReadOnlyList<string> list, string value)
    {
        for (int i = 0; i < list.Count; i++)
            if (string.Equals(list[i], value, StringComparison.OrdinalIgnoreCase))
                return i;
        return -1;
    }
}
