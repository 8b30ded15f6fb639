/*
 * Holds fixed tables of consequence content (relative visits, family calls, turned-away returns,
 * regulars, town calls, borrowed faces and shipped copy ids) and offers linear, ordinal,
 * case-sensitive lookups over them. Speakers and Calls flatten the tables into one sequence in a
 * fixed order, and FindSpeaker and FindCall return the first match. VisitFor, CallFor and
 * ReturnFor each return the first table entry whose id list contains the given id, or null.
 * CanComeBack combines GeneratedCast, the shipped-copy list and CustomerRoster to decide whether a
 * dialogue id may return.
 */
using System;
using System.Collections.Generic;

namespace Overtime.Logic;

public sealed class RelativeVisit
{
    /// <summary>
    /// Any id in victimIds triggers this visit through VisitFor, so a visitor can be triggered by
    /// another visitor's dialogue id, as Lisa and Mia Cannon list each other's 400 and 401.
    /// </summary>
    public RelativeVisit(string victim, CustomerSpec visitor, params string[] victimIds)
    {
        Victim = victim;
        Visitor = visitor;
        // Passing an explicit null array gives an empty list, so the lookups can iterate VictimIds
        // without a null check.
        VictimIds = victimIds ?? Array.Empty<string>();
    }

    public string Victim { get; }
    public CustomerSpec Visitor { get; }
    public IReadOnlyList<string> VictimIds { get; }
}

public sealed class FamilyCall
{
    public FamilyCall(string victim, PhoneScript call, params string[] victimIds)
    {
        Victim = victim;
        Call = call;
        VictimIds = victimIds ?? Array.Empty<string>();
    }

    public string Victim { get; }
    public PhoneScript Call { get; }
    public IReadOnlyList<string> VictimIds { get; }
}

/// <summary>A turned-away customer who shows up after all.</summary>
public sealed class TurnedAwayReturn
{
    /// <summary>
    /// FirstIds are the dialogue ids that ReturnFor matches to bring this speaker back.
    /// </summary>
    public TurnedAwayReturn(string person, CustomerSpec speaker, params string[] firstIds)
    {
        Person = person;
        Speaker = speaker;
        FirstIds = firstIds ?? Array.Empty<string>();
    }

    public string Person { get; }
    public CustomerSpec Speaker { get; }
    public IReadOnlyList<string> FirstIds { get; }
}

public sealed class Regular
{
    /// <summary>
    /// Both specs share the person and the first ids; they differ only in the dialogue id handed to
    /// CustomerSpec.
    /// </summary>
    public Regular(string person, CustomerSpec warm, CustomerSpec nervous, params string[] firstIds)
    {
        Person = person;
        Warm = warm;
        Nervous = nervous;
        FirstIds = firstIds ?? Array.Empty<string>();
    }

    public string Person { get; }
    public CustomerSpec Warm { get; }
    public CustomerSpec Nervous { get; }
    public IReadOnlyList<string> FirstIds { get; }
}

public sealed class BorrowedFace
{
    public BorrowedFace(string body, string record, int photo, int copies)
    {
        Body = body;
        Record = record;
        Photo = photo;
        Copies = copies;
    }

    public string Body { get; }
    public string Record { get; }
    public int Photo { get; }
    public int Copies { get; }
}

public static class ConsequenceContent
{
    /// <summary>
    /// The speaker ids in the tables fall inside this range: visits use 400 to 406, returns 410 to
    /// 414 and regulars 420 to 427, leaving gaps.
    /// </summary>
    public const int FirstDialogueId = 400;
    public const int LastDialogueId = 427;

    public const int GunReviewPerfect = 108;
    public const int CleanReviewFirst = 109;
    public const int CleanReviewSecond = 110;
    public const int GunReviewTier = 40;
    public const int TurnedAwayReviewTier = 41;

    /// <summary>
    /// These strings must match the DeputyHollis and DeputyHollis2 ids in TownCalls, because
    /// FindCall compares ids ordinally.
    /// </summary>
    public const string DeputyCall = "DeputyHollis";
    public const string DeputyAgainCall = "DeputyHollis2";

    // ---------------------------------------------------------------- data

    public static readonly IReadOnlyList<RelativeVisit> Visits = new[]
    {
        new RelativeVisit("Lisa Cannon", Speaker("400", "85", 39, "Mia Cannon"), "89", "401"),
        new RelativeVisit("Mia Cannon",  Speaker("401", "89", 40, "Lisa Cannon"),  "85", "400"),
        new RelativeVisit("Dmitri Volkov", Speaker("402", "27", 17, "Diana Volkov"), "76"),
        new RelativeVisit("Linda Carver",  Speaker("403", "193", 112, "Trey Banks"),  "35", "404"),
        new RelativeVisit("Trey Banks",    Speaker("404", "35", 21, "Linda Carver"),  "193", "403"),
        new RelativeVisit("Wendell Pike",  Speaker("405", "205", 137, "Chester Pike"), "234", "236", "406"),
        new RelativeVisit("Chester Pike",  Speaker("406", "99", 117, "Wendell Pike"),  "326", "405", "410"),
    };

    /// <summary>
    /// Several victim ids here are speaker ids from other tables; for example "420" and "421" are
    /// Elmer Grady's regular dialogues, so either one finds the CallFirstBaptist entry.
    /// </summary>
    public static readonly IReadOnlyList<FamilyCall> FamilyCalls = new[]
    {
        new FamilyCall("Harold Brant", Call("CallMacyBrant", 5),    "54", "55"),
        new FamilyCall("Bronte Phelps", Call("CallHarrisonPhelps", 5), "176"),
        new FamilyCall("Tony Marconi", Call("CallSallyMarconi", 5), "192"),
        new FamilyCall("Lyle Budd",    Call("CallNadineBudd", 5),   "310", "311"),
        new FamilyCall("Dale Rusk",    Call("CallAndreaRusk", 5),   "228", "229"),
        new FamilyCall("Agnes Mulcahy",Call("CallStBrigids", 5),    "334", "411"),
        new FamilyCall("Mateo Benitez",Call("CallRalphBenitez", 4), "169"),
        new FamilyCall("Elmer Grady",  Call("CallFirstBaptist", 5), "315", "420", "421"),
        new FamilyCall("Carla Ruiz",   Call("CallHector", 5),       "320", "426", "427"),
        new FamilyCall("Harlan Voss",  Call("CallEthanVoss", 5),    "324", "424", "425"),
    };

    /// <summary>
    /// A return can reuse another speaker's body and photo: Chester Pike's 410 uses body "205" and
    /// photo 137, the same values as Wendell Pike's visitor.
    /// </summary>
    public static readonly IReadOnlyList<TurnedAwayReturn> TurnedAwayReturns = new[]
    {
        new TurnedAwayReturn("Chester Pike", Speaker("410", "205", 137, "Chester Pike"), "326"),
        new TurnedAwayReturn("Agnes Mulcahy", Speaker("411", "80", -1, "Agnes Mulcahy"), "334"),
        new TurnedAwayReturn("Otis Weller", Speaker("412", "61", 129, "Otis Weller"), "316"),
        new TurnedAwayReturn("Wes Colter", Speaker("413", "191", 138, "Wes Colter"), "328"),
        new TurnedAwayReturn("Hao Chen", Speaker("414", "131", 73, "Hao Chen"), "131"),
    };

    public static readonly IReadOnlyList<Regular> Regulars = new[]
    {
        new Regular("Elmer Grady", Speaker("420", "174", 128, "Elmer Grady"), Speaker("421", "174", 128, "Elmer Grady"), "315"),
        new Regular("Maureen Tate", Speaker("422", "67", 142, "Maureen Tate"), Speaker("423", "67", 142, "Maureen Tate"), "333"),
        new Regular("Harlan Voss", Speaker("424", "178", 135, "Harlan Voss"), Speaker("425", "178", 135, "Harlan Voss"), "324"),
        new Regular("Carla Ruiz", Speaker("426", "78", 132, "Carla Ruiz"), Speaker("427", "78", 132, "Carla Ruiz"), "320"),
    };

    /// <summary>
    /// The Call helper fixes the third PhoneScript argument at 2, so only the id and line count
    /// vary between entries.
    /// </summary>
    public static readonly IReadOnlyList<PhoneScript> TownCalls = new[]
    {
        Call("DeputyHollis", 5),
        Call("DeputyHollis2", 5),
        Call("LookalikeHusband", 5),
        Call("LookalikeSister", 5),
        Call("TurnedAwayNeighbour", 4),
        Call("TurnedAwayPumps", 4),
    };

    /// <summary>
    /// Both subset lists must name ids that exist in TownCalls, because lookups by these strings go
    /// through FindCall.
    /// </summary>
    public static readonly IReadOnlyList<string> LookalikeCalls =
        new[] { "LookalikeHusband", "LookalikeSister" };

    public static readonly IReadOnlyList<string> TurnedAwayCalls =
        new[] { "TurnedAwayNeighbour", "TurnedAwayPumps" };

    public static readonly IReadOnlyList<BorrowedFace> Faces = new[]
    {
        new BorrowedFace("32", "Lena Rowe", 19, 4),
        new BorrowedFace("33", "Martha Collins", 20, 4),
        new BorrowedFace("44", "Daniel Flores", 23, 4),
        new BorrowedFace("66", "Natasha Lin", 31, 3),
        new BorrowedFace("73", "Pan Yu", 34, 4),
        new BorrowedFace("81", "Ray Rowland", 38, 2),
        new BorrowedFace("87", "Elena Park", 41, 3),
        new BorrowedFace("101", "Amiah Gutierrez", 53, 2),
        new BorrowedFace("118", "Keith Hargreaves", 64, 3),
        new BorrowedFace("161", "Corey Bishop", 86, 4),
        new BorrowedFace("165", "Dimitri Markou", 87, 4),
        new BorrowedFace("186", "Nico Sethi", 105, 2),
    };

    /// <summary>
    /// IsShippedCopy scans this list in order, and CanComeBack uses it both for plain ids and for
    /// the bed id of generated ids.
    /// </summary>
    public static readonly IReadOnlyList<string> ShippedCopies = new[]
    {
        "9", "13", "14", "15", "16", "18", "22", "23", "31", "34",
        "36", "38", "45", "47", "52", "57", "59", "62", "67", "68",
        "70", "72", "74", "75", "77", "79", "80", "82", "83", "84",
        "86", "88", "90", "92", "94", "96", "97", "102", "104", "107",
        "108", "117", "119", "121", "122", "124", "125", "132", "149", "150",
        "152", "153", "157", "159", "160", "162", "164", "166", "170", "173",
        "175", "183", "189", "190", "196", "197", "198", "199", "200", "201",
        "202", "203", "204", "205",
    };

    // ---------------------------------------------------------------- lookups

    public static IEnumerable<CustomerSpec> Speakers()
    {
        // The order of these loops sets lookup priority, because FindSpeaker takes the first
        // speaker whose id matches.
        foreach (RelativeVisit v in Visits)
            yield return v.Visitor;
        foreach (TurnedAwayReturn r in TurnedAwayReturns)
            yield return r.Speaker;
        foreach (Regular r in Regulars)
        { yield return r.Warm; yield return r.Nervous; }
    }

    /// <summary>
    /// Family calls come before town calls, so if two calls share an id, FindCall returns the
    /// family one.
    /// </summary>
    public static IEnumerable<PhoneScript> Calls()
    {
        foreach (FamilyCall fc in FamilyCalls)
            yield return fc.Call;
        foreach (PhoneScript t in TownCalls)
            yield return t;
    }

    /// <summary>
    /// Every call rebuilds the Speakers sequence and scans it, so each lookup costs time linear in
    /// the table sizes.
    /// </summary>
    public static CustomerSpec? FindSpeaker(string dialogueId)
    {
        foreach (CustomerSpec s in Speakers())
            if (string.Equals(s.DialogueId, dialogueId, StringComparison.Ordinal))
                return s;
        return null;
    }

    public static PhoneScript? FindCall(string id)
    {
        foreach (PhoneScript c in Calls())
            if (string.Equals(c.Id, id, StringComparison.Ordinal))
                return c;
        return null;
    }

    /// <summary>
    /// Generated ids are checked first. For example, if TryRead yields bed "9" and generation 5,
    /// the result is true because "9" is a shipped copy; with generation 4 it is false.
    /// </summary>
    public static bool CanComeBack(string dialogueId)
    {
        if (GeneratedCast.TryRead(dialogueId, out string bedId, out int generation))
            return generation >= 5 && IsShippedCopy(bedId);

        // A plain id that is not shipped can still come back if the roster marks it as a copy; a
        // null roster result compares unequal to true and gives false.
        if (!IsShippedCopy(dialogueId))
            return CustomerRoster.Find(dialogueId)?.IsCopy == true;

        // Reached only for plain ids found in ShippedCopies.
        return true;
    }

    public static bool IsShippedCopy(string dialogueId)
    {
        foreach (string c in ShippedCopies)
            if (string.Equals(c, dialogueId, StringComparison.Ordinal))
                return true;
        return false;
    }

    /// <summary>
    /// Only the first matching visit is returned, so an id listed in two visits would trigger only
    /// the earlier one.
    /// </summary>
    public static RelativeVisit? VisitFor(string victimId)
    {
        foreach (RelativeVisit v in Visits)
            if (Contains(v.VictimIds, victimId))
                return v;
        return null;
    }

    /// <summary>
    /// For example, "426" returns the Carla Ruiz entry, whose call is CallHector with 5 lines.
    /// </summary>
    public static FamilyCall? CallFor(string victimId)
    {
        foreach (FamilyCall c in FamilyCalls)
            if (Contains(c.VictimIds, victimId))
                return c;
        return null;
    }

    /// <summary>
    /// Matches on FirstIds, not on the speaker's own dialogue id; Hao Chen's return is found by
    /// "131".
    /// </summary>
    public static TurnedAwayReturn? ReturnFor(string dialogueId)
    {
        foreach (TurnedAwayReturn r in TurnedAwayReturns)
            if (Contains(r.FirstIds, dialogueId))
                return r;
        return null;
    }

    /// <summary>
    /// The comparison is ordinal, so "085" and "85" count as different ids.
    /// </summary>
    private static bool Contains(IReadOnlyList<string> ids, string id)
    {
        foreach (string s in ids)
            if (string.Equals(s, id, StringComparison.Ordinal))
                return true;
        return false;
    }

    // ---------------------------------------------------------------- helpers

    private static CustomerSpec Speaker(string id, string body, int photo, string person) =>
        new CustomerSpec(id, body, photo, person);

    /// <summary>
    /// Every call built here gets 2 as its third PhoneScript argument.
    /// </summary>
    private static PhoneScript Call(string id, int lines) => new PhoneScript(id, lines, 2);
}
