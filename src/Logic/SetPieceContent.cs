/*
 * Holds the fixed content a set-piece night draws on: dialogue ids for visiting people and their
 * copies, review indexes, phone calls, email keys and the bonus key. Review indexes are not stored
 * per kind but worked out from the kind's position in SetPieceCatalogue.Kinds, so reordering that
 * list shifts which reviews each kind gets. Calls per kind and the number stored for each call
 * live in two tables that must use the same call strings. Email keys put a shared prefix before
 * the kind's name.
 */
using System;
using System.Collections.Generic;

namespace Overtime.Logic;

/// <summary>
/// The phone lines, emails, review keys and visiting speakers behind a set-piece night.
/// </summary>
public static class SetPieceContent
{
    /// <summary>
    /// Must stay equal to the third blackout call in Calls and its key in Lines, or FindCall with
    /// it returns null.
    /// </summary>
    public const string BlackoutAfterCall = "SetPieceBlackoutAfter";

    /// <summary>Where a set piece's email lands in the inbox.</summary>
    public const string EmailCategory = "UI Text 5";

    public const string NothingTodayEmail = "Enjoy your shift!";

    public const string NetFromLine = "FROM: N.E.T.";

    /// <summary>
    /// Shares the "OvertimeEmail " prefix that EmailFor puts before a kind's name, yet stays
    /// distinct from EmailFor(SetPieceKind.Inspection), which gives "OvertimeEmail Inspection".
    /// </summary>
    public const string InspectionPassedEmail = "OvertimeEmail InspectionPassed";

    public const string InspectionFailedEmail = "OvertimeEmail InspectionFailed";

    public const string RevenueCategory = "Revenue Changes";

    public const string RegionalBonus = "Regional Bonus";

    /// <summary>
    /// These values repeat the first two People rows, where they are written again as literals, so
    /// changing one here does not reach People or FindSpeaker.
    /// </summary>
    public const string ColinHuman = "480";
    public const string ColinCopy = "481";
    public const string ColinBody = "130";
    public const int ColinCard = 71;
    public const string ColinRecord = "Colin Shirley";

    public const string OkaforHuman = "482";
    public const string OkaforCopy = "483";

    public const string BrandtHuman = "484";
    public const string BrandtCopy = "485";

    /// <summary>
    /// Listed in Copies, though its People row has no matching human row.
    /// </summary>
    public const string Impostor = "486";

    public const int FirstDialogueId = 480;
    public const int LastDialogueId = 489;

    /// <summary>The first review index of each run: two perfect reviews per kind, one tiered review per kind.</summary>
    public const int FirstPerfectReview = 130;
    /// <summary>
    /// Perfect reviews take two indexes per kind starting at 130, and tier reviews take one per
    /// kind starting at 80. A kind at position 2 in Kinds gets perfect reviews 134 and 135 and tier
    /// review 82.
    /// </summary>
    public const int FirstTierReview = 80;

    /// <summary>The key a bonus line is filed under, depending on whether the pack is shared.</summary>
    public static string BonusKey(bool packShared)
        => packShared ? RegionalBonus : "Bounty Received";

    /// <summary>The perfect reviews attached to a set-piece night, by kind.</summary>
    public static System.Collections.Generic.IReadOnlyList<int> PerfectReviewsFor(SetPieceKind kind)
    {
        // A kind missing from Kinds gives -1 and so an empty list.
        var index = IndexOf(kind);
        return index >= 0
            ? new[] { FirstPerfectReview + index * 2, FirstPerfectReview + index * 2 + 1 }
            : Array.Empty<int>();
    }

    public static System.Collections.Generic.IReadOnlyList<int> TierReviewsFor(SetPieceKind kind)
    {
        var index = IndexOf(kind);
        return index >= 0
            ? new[] { FirstTierReview + index }
            : Array.Empty<int>();
    }

    /// <summary>
    /// With eight kinds, for example, this is 130 + 16 - 1 = 145, and LastTierReview is 80 + 8 - 1
    /// = 87.
    /// </summary>
    public static int LastPerfectReview => FirstPerfectReview + SetPieceCatalogue.Kinds.Count * 2 - 1;

    public static int LastTierReview => FirstTierReview + SetPieceCatalogue.Kinds.Count - 1;

    public static IEnumerable<CustomerSpec> Speakers() => People;

    /// <summary>Who stands behind the counter for a numbered line, copies included.</summary>
    public static CustomerSpec? FindSpeaker(string dialogueId)
    {
        // An ordinal scan in People order. Dialogue ids are distinct there, so at most one row
        // matches, and a null or unknown id falls through to null.
        foreach (var spec in People)
            if (string.Equals(spec.DialogueId, dialogueId, StringComparison.Ordinal))
                return spec;
        return null;
    }

    /// <summary>Whether a dialogue line belongs to a copy rather than the real person.</summary>
    public static bool IsCopy(string dialogueId)
        => dialogueId is not null && Array.IndexOf(Copies, dialogueId) >= 0;

    /// <summary>One line describing what a planned set piece turned out to be.</summary>
    public static string? Summary(SetPiecePlan plan)
    {
        if (plan is null)
            return null;

        // Kinds not named below, such as None, give null. A robbery with Thieves 3 and SecondWave
        // 1 reads "a crew of 3 thieves, and they came back", and a negative RefailPlace keeps a
        // blackout to the short line.
        return plan.Kind switch
        {
            SetPieceKind.Blackout => plan.RefailPlace >= 0
                ? "a blackout, and the lights went twice"
                : "a blackout",
            SetPieceKind.TaskForce => plan.ColinIsACopy
                ? "the task force stopped in, and Colin was not Colin"
                : "the task force stopped in",
            SetPieceKind.Robbery => "a crew of " + plan.Thieves + " thieves"
                                    + (plan.SecondWave > 0 ? ", and they came back" : string.Empty),
            SetPieceKind.Inspection => "regional watched the cameras (" + plan.Checks + ")",
            SetPieceKind.Outnumbered => "most of the new people were not people",
            SetPieceKind.Homecoming => "the regulars came back",
            SetPieceKind.Rush => "everybody stopped at once",
            SetPieceKind.RoadClosed => "the road was shut and people came anyway",
            _ => null,
        };
    }

    private static int IndexOf(SetPieceKind kind)
    {
        for (var i = 0; i < SetPieceCatalogue.Kinds.Count; i++)
            if (SetPieceCatalogue.Kinds[i] == kind)
                return i;
        return -1;
    }

    /// <summary>
    /// Each copy row repeats its human row's last three values, so FindSpeaker gives the same
    /// values for 481 as for 480.
    /// </summary>
    private static readonly CustomerSpec[] People =
    {
        new("480", "130", 71, "Colin Shirley"),
        new("481", "130", 71, "Colin Shirley"),
        new("482", "182", 170, "Terrence Okafor"),
        new("483", "182", 170, "Terrence Okafor"),
        new("484", "180", 171, "Nadia Brandt"),
        new("485", "180", 171, "Nadia Brandt"),
        new("486", "15", 172, "Gary Lund"),
    };

    /// <summary>
    /// IsCopy matches these by ordinal string equality. The human ids 480, 482 and 484 are absent,
    /// so they read as the real person.
    /// </summary>
    private static readonly string[] Copies = { ColinCopy, OkaforCopy, BrandtCopy, Impostor };

    /// <summary>
    /// Every call id here needs a key in Lines, since FindCall and PhoneCalls read only Lines.
    /// </summary>
    private static readonly Dictionary<SetPieceKind, string[]> Calls = new()
    {
        [SetPieceKind.Blackout] = new[] { "SetPieceBlackoutStorm", "SetPieceBlackoutCounty", "SetPieceBlackoutAfter" },
        [SetPieceKind.TaskForce] = new[] { "SetPieceTaskForceColin", "SetPieceTaskForceManager", "SetPieceTaskForceDispatch" },
        [SetPieceKind.Robbery] = new[] { "SetPieceRobberyDeputy", "SetPieceRobberyDarlene", "SetPieceRobberyManager" },
        [SetPieceKind.Inspection] = new[] { "SetPieceInspectionFloors", "SetPieceInspectionShelves", "SetPieceInspectionLine", "SetPieceInspectionDistrict" },
        [SetPieceKind.Outnumbered] = new[] { "SetPieceOutnumberedColin", "SetPieceOutnumberedUs", "SetPieceOutnumberedUndercover" },
        [SetPieceKind.Homecoming] = new[] { "SetPieceHomecomingIrene", "SetPieceHomecomingManager" },
        [SetPieceKind.Rush] = new[] { "SetPieceRushGame", "SetPieceRushDetour" },
        [SetPieceKind.RoadClosed] = new[] { "SetPieceRoadClosedDeputy", "SetPieceRoadClosedManager" },
    };

    /// <summary>Each call's script index.</summary>
    private static readonly Dictionary<string, int> Lines = new(StringComparer.Ordinal)
    {
        ["SetPieceBlackoutStorm"] = 5,
        ["SetPieceBlackoutCounty"] = 4,
        ["SetPieceBlackoutAfter"] = 4,

        ["SetPieceTaskForceColin"] = 5,
        ["SetPieceTaskForceManager"] = 4,
        ["SetPieceTaskForceDispatch"] = 4,

        ["SetPieceRobberyDeputy"] = 4,
        ["SetPieceRobberyDarlene"] = 4,
        ["SetPieceRobberyManager"] = 4,

        ["SetPieceInspectionFloors"] = 4,
        ["SetPieceInspectionShelves"] = 4,
        ["SetPieceInspectionLine"] = 4,
        ["SetPieceInspectionDistrict"] = 5,

        ["SetPieceOutnumberedColin"] = 5,
        ["SetPieceOutnumberedUs"] = 4,
        ["SetPieceOutnumberedUndercover"] = 4,

        ["SetPieceHomecomingIrene"] = 4,
        ["SetPieceHomecomingManager"] = 4,
        ["SetPieceRushGame"] = 4,
        ["SetPieceRushDetour"] = 4,

        ["SetPieceRoadClosedDeputy"] = 4,
        ["SetPieceRoadClosedManager"] = 4,
    };

    /// <summary>The checks an inspection call stands for.</summary>
    private static readonly Dictionary<string, InspectionChecks> Checks = new(StringComparer.Ordinal)
    {
        ["SetPieceInspectionFloors"] = InspectionChecks.Floors,
        ["SetPieceInspectionShelves"] = InspectionChecks.Shelves,
        ["SetPieceInspectionLine"] = InspectionChecks.Line,
        ["SetPieceInspectionDistrict"] = InspectionChecks.All,
    };

    public static System.Collections.Generic.IReadOnlyList<string> CallsFor(SetPieceKind kind)
        => Calls.TryGetValue(kind, out var calls) ? calls : Array.Empty<string>();

    /// <summary>
    /// A null id, an unknown id, or any call that is not an inspection call gives All. For example,
    /// "SetPieceRobberyDeputy" maps to All and "SetPieceInspectionShelves" to Shelves.
    /// </summary>
    public static InspectionChecks ChecksFor(string? callId)
        => callId is not null && Checks.TryGetValue(callId, out var checks) ? checks : InspectionChecks.All;

    /// <summary>Every phone call a set-piece night can offer.</summary>
    public static IEnumerable<PhoneScript> PhoneCalls()
    {
        // Every call of every kind, each tied to the first story night. Dictionary enumeration
        // order is unspecified, so the order here is not one to rely on.
        foreach (var line in Lines)
            yield return new PhoneScript(line.Key, line.Value, SetPieceCatalogue.StoryNights[0]);
    }

    public static PhoneScript? FindCall(string id)
    {
        // The null test comes first because Dictionary.TryGetValue throws on a null key.
        if (id is null || !Lines.TryGetValue(id, out var count))
            return null;
        return new PhoneScript(id, count, SetPieceCatalogue.StoryNights[0]);
    }

    /// <summary>The setup email key for a kind, or null when there is no set piece.</summary>
    public static string? EmailFor(SetPieceKind kind) => kind switch
    {
        SetPieceKind.None => null,
        _ => "OvertimeEmail " + kind,
    };

    /// <summary>Whether the setup email for a kind comes from N.E.T.</summary>
    public static bool EmailFromNet(SetPieceKind kind)
        => kind is SetPieceKind.TaskForce or SetPieceKind.Outnumbered;

    /// <summary>The whole inbox category, so the page can clear what a set piece put there.</summary>
    public static IEnumerable<string> EmailKeys()
    {
        // Setup keys come in Kinds order, followed by the two verdict keys, so clearing the
        // category removes both sorts.
        foreach (var kind in SetPieceCatalogue.Kinds)
            yield return EmailFor(kind);

        yield return InspectionPassedEmail;
        yield return InspectionFailedEmail;
    }

    /// <summary>
    /// Read from ReviewRanges.TierRuns once, when this class is initialized.
    /// </summary>
    public static readonly IReadOnlyList<string> TierRuns = ReviewRanges.TierRuns;
}
