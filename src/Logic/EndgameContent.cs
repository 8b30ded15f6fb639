/*
 * Holds the endgame's fixed content tables as static read-only lists and offers lookups over them.
 * Farewells and Returning hold the last-night speakers, built through the private Speaker helper.
 * The four call lists are built through Call, which gives every script the same third argument of
 * 2. Epilogue maps each theme to a perfect row and a tier row, with 0 meaning no row of that kind.
 * Speakers, Calls, PerfectRows and TierRows flatten the tables in a fixed order, and FindSpeaker,
 * FindCall and RowFor scan them from the start and return the first match or null.
 */
using System.Collections.Generic;

namespace Overtime.Logic;

/// <summary>The words of the endgame, as data: which dialogue a farewell speaker uses, which recorded calls belong to
/// which thread, and the Challenge Mode rows that carry the epilogue.</summary>
public static class EndgameContent
{
    /// <summary>A farewell speaker people meet on the last night.</summary>
    public sealed class Farewell
    {
        /// <summary>
        /// A null id array becomes empty; params lets callers list the ids inline.
        /// </summary>
        public Farewell(CustomerSpec speaker, params string[] firstIds)
        {
            Speaker = speaker;
            FirstIds = firstIds ?? System.Array.Empty<string>();
        }

        public CustomerSpec Speaker { get; }
        public IReadOnlyList<string> FirstIds { get; }
        /// <summary>
        /// Read through the speaker, so it reflects whatever the speaker spec holds.
        /// </summary>
        public string Person => Speaker.Person;
    }

    public sealed class EpilogueRow
    {
        /// <summary>
        /// Perfect and Tier are row numbers, and zero marks a theme with no row of that kind.
        /// </summary>
        public EpilogueRow(EpilogueTheme theme, int perfect, int tier)
        {
            Theme = theme;
            Perfect = perfect;
            Tier = tier;
        }

        public EpilogueTheme Theme { get; }
        public int Perfect { get; }
        public int Tier { get; }
    }

    /// <summary>The dialogue rows the endgame speakers use.</summary>
    public const int FirstDialogueId = 700;
    /// <summary>
    /// The ten speaker ids in Farewells and Returning, 700 to 709, fill this range exactly.
    /// </summary>
    public const int LastDialogueId = 709;

    /// <summary>The Challenge Mode rows the epilogue draws: perfect rows 170-195 and tier rows 60-66.</summary>
    public const int FirstPerfectRow = 170, LastPerfectRow = 195;
    public const int FirstTierRow = 60, LastTierRow = 66;

    public const string FinalDeputy = "FinalDeputy";
    public const string FinalLookalike = "FinalLookalike";
    public const string FinalWrongNumber = "FinalWrongNumber";
    public const string FinalSilent = "FinalSilent";
    public const string FinalFamily = "FinalFamily";

    /// <summary>
    /// Each farewell is a speaker followed by the first dialogue ids it uses; the last entry lists
    /// two ids where the others list three.
    /// </summary>
    public static readonly IReadOnlyList<Farewell> Farewells = new[]
    {
        new Farewell(Speaker("700", "174", 128, "Elmer Grady"), "315", "420", "421"),
        new Farewell(Speaker("701", "67", 142, "Maureen Tate"), "333", "422", "423"),
        new Farewell(Speaker("702", "178", 135, "Harlan Voss"), "324", "424", "425"),
        new Farewell(Speaker("703", "25", 139, "Opal Vance"), "329", "330"),
    };

    /// <summary>Customers who come back on the last night.</summary>
    public static readonly IReadOnlyList<CustomerSpec> Returning = new[]
    {
        Speaker("704", "69", 141, "Gordon Shaw"),
        Speaker("705", "181", 144, "Hank Sorrell"),
        Speaker("706", "172", 131, "Tyrell Mack"),
        Speaker("707", "61", 129, "Otis Weller"),
        Speaker("708", "46", 145, "Wanda Pruitt"),
        Speaker("709", "176", 140, "Bobbie Jo Kettle"),
    };

    /// <summary>
    /// Manager finals come in numbered pairs; the number given to Call is passed on as the script's
    /// lines argument.
    /// </summary>
    public static readonly IReadOnlyList<PhoneScript> ManagerFinals = new[]
    {
        Call("FinalManagerClean1", 5), Call("FinalManagerClean2", 5),
        Call("FinalManagerMixed1", 5), Call("FinalManagerMixed2", 5),
        Call("FinalManagerBloody1", 5), Call("FinalManagerBloody2", 5),
        Call("FinalManagerLeaky1", 5), Call("FinalManagerLeaky2", 5),
    };

    /// <summary>
    /// Ids for these calls come from the constants above, so code naming a thread by constant and
    /// FindCall agree on the id.
    /// </summary>
    public static readonly IReadOnlyList<PhoneScript> ThreadFinals = new[]
    {
        Call(FinalDeputy, 5), Call(FinalLookalike, 5), Call(FinalWrongNumber, 5), Call(FinalSilent, 4), Call(FinalFamily, 5),
    };

    public static readonly IReadOnlyList<PhoneScript> EndlessCalls = new[]
    {
        Call("EndlessManagerStock", 4), Call("EndlessManagerRota", 4), Call("EndlessManagerCorporate", 5),
        Call("EndlessRadioHost", 4), Call("EndlessPayphone", 4), Call("EndlessNeighbour", 4),
        Call("EndlessBreathing", 3), Call("EndlessSurvey", 5),
    };

    public static readonly IReadOnlyList<PhoneScript> MilestoneCalls = new[]
    {
        Call("MilestoneOwner", 5), Call("MilestoneLastClerk", 5), Call("MilestoneHollis", 5),
        Call("MilestoneCounty", 5), Call("MilestoneDentist", 4), Call("MilestoneNobody", 4),
    };

    /// <summary>
    /// Perfect rows that PerfectRows appends after the epilogue's own.
    /// </summary>
    public static readonly IReadOnlyList<int> MilestoneReviews = new[] { 190, 191, 192, 193, 194, 195 };

    /// <summary>
    /// Tier 0 marks themes that have no tier row, so TierRows skips them and yields 60 to 66; the
    /// perfect rows run 170 to 184 in list order.
    /// </summary>
    public static readonly IReadOnlyList<EpilogueRow> Epilogue = new[]
    {
        new EpilogueRow(EpilogueTheme.NobodyShot, 170, 0),
        new EpilogueRow(EpilogueTheme.FewShot, 171, 0),
        new EpilogueRow(EpilogueTheme.ManyShot, 172, 60),
        new EpilogueRow(EpilogueTheme.NoCopyThrough, 173, 0),
        new EpilogueRow(EpilogueTheme.SomeCopiesThrough, 174, 61),
        new EpilogueRow(EpilogueTheme.ManyCopiesThrough, 175, 62),
        new EpilogueRow(EpilogueTheme.LeftWaiting, 176, 63),
        new EpilogueRow(EpilogueTheme.CleanStreak, 177, 0),
        new EpilogueRow(EpilogueTheme.Deputy, 178, 64),
        new EpilogueRow(EpilogueTheme.Regulars, 179, 0),
        new EpilogueRow(EpilogueTheme.Thieves, 180, 0),
        new EpilogueRow(EpilogueTheme.Nervous, 181, 65),
        new EpilogueRow(EpilogueTheme.CopiesStopped, 182, 0),
        new EpilogueRow(EpilogueTheme.ArcEnded, 183, 0),
        new EpilogueRow(EpilogueTheme.LastNight, 184, 66),
    };

    private static CustomerSpec Speaker(string id, string body, int photo, string person) =>
        new CustomerSpec(id, body, photo, person);

    /// <summary>
    /// Every endgame call gets 2 as its third argument.
    /// </summary>
    private static PhoneScript Call(string id, int lines) => new PhoneScript(id, lines, 2);

    /// <summary>
    /// Yields farewell speakers first, then returning ones, which is also the order FindSpeaker
    /// searches.
    /// </summary>
    public static IEnumerable<CustomerSpec> Speakers()
    {
        foreach (Farewell farewell in Farewells)
        {
            yield return farewell.Speaker;
        }
        foreach (CustomerSpec back in Returning)
        {
            yield return back;
        }
    }

    /// <summary>
    /// Yields manager, thread, endless and milestone calls in that order, and FindCall returns the
    /// first id match along it.
    /// </summary>
    public static IEnumerable<PhoneScript> Calls()
    {
        foreach (PhoneScript script in ManagerFinals)
        {
            yield return script;
        }
        foreach (PhoneScript script in ThreadFinals)
        {
            yield return script;
        }
        foreach (PhoneScript script in EndlessCalls)
        {
            yield return script;
        }
        foreach (PhoneScript script in MilestoneCalls)
        {
            yield return script;
        }
    }

    /// <summary>
    /// Yields the epilogue's non-zero perfect rows in list order, then the milestone rows 190–195.
    /// </summary>
    public static IEnumerable<int> PerfectRows()
    {
        foreach (EpilogueRow row in Epilogue)
        {
            if (row.Perfect > 0)
            {
                yield return row.Perfect;
            }
        }
        foreach (int row in MilestoneReviews)
        {
            yield return row;
        }
    }

    public static IEnumerable<int> TierRows()
    {
        foreach (EpilogueRow row in Epilogue)
        {
            if (row.Tier > 0)
            {
                yield return row.Tier;
            }
        }
    }

    /// <summary>The speaker a dialogue id belongs to, or null for the vanilla cast.</summary>
    public static CustomerSpec FindSpeaker(string dialogueId)
    {
        // Compares ids with ordinal matching, so case and culture never merge two ids.
        foreach (CustomerSpec speaker in Speakers())
        {
            if (string.Equals(speaker.DialogueId, dialogueId, System.StringComparison.Ordinal))
            {
                return speaker;
            }
        }
        return null;
    }

    public static PhoneScript FindCall(string id)
    {
        foreach (PhoneScript script in Calls())
        {
            if (string.Equals(script.Id, id, System.StringComparison.Ordinal))
            {
                return script;
            }
        }
        return null;
    }

    /// <summary>
    /// Returns the first row with the theme, or null when the theme has no row in the table.
    /// </summary>
    public static EpilogueRow RowFor(EpilogueTheme theme)
    {
        foreach (EpilogueRow row in Epilogue)
        {
            if (row.Theme == theme)
            {
                return row;
            }
        }
        return null;
    }
}
