namespace Overtime.Logic;

using System;
using System.Collections.Generic;
using System.Linq;


/// <summary>
/// The building refills itself overnight, in the same number every time the night starts:
/// the missing posters go back up with a memorial, the mats and the cobwebs are where they
/// were, the letter from management is still pinned up, the new starts have signed the
/// board, the note came back out with its mark on it, and if the night went out with the
/// others every time — the letter to the house. None of it is remembered: the posters go
/// back up out of the consequence book, the rest out of the book and the seed.
/// </summary>
public static class StoreLifeDressing
{
    /// <summary>What an idle building is still most of the way through yesterday with.</summary>
    public const int DefaultMaxPieces = 6;

    /// <summary>The most any one night adds up to, however much it put up.</summary>
    public const int MostPieces = 10;

    /// <summary>The most people we still talk about.</summary>
    public const int MostPosters = 2;

    /// <summary>The most different things wrong with the building last night.</summary>
    public const int MostOffThings = 2;

    /// <summary>A memorial someone may or may not have kept up each night.</summary>
    public const double MemorialChance = 0.65;

    /// <summary>
    /// Odds a memorial from two nights back is still there, drawn only after the first-night
    /// memorial draw has passed.
    /// </summary>
    public const double SecondNightMemorialChance = 0.25;

    /// <summary>Odds a Warm copy goes over to the house.</summary>
    public const double OlderCopyChance = 0.30;

    /// <summary>The odds the letter from management is still pinned where it was.</summary>
    public const double PraiseChance = 0.70;

    /// <summary>The odds the note came back out with its mark on it.</summary>
    public const double GripeChance = 0.85;

    /// <summary>The odds the new list still says starting.</summary>
    public const double EmployeeChance = 0.60;
    /// <summary>The clean nights in a row the employee note needs.</summary>
    public const int EmployeeStreak = 3;

    /// <summary>The odds an idle building left a card on the table.</summary>
    public const double CardChance = 0.25;
    /// <summary>The clean nights in a row a thank-you card needs.</summary>
    public const int CardStreak = 2;

    /// <summary>The odds the best review still on the board is still there.</summary>
    public const double GoodReviewChance = 0.50;

    /// <summary>The odds the worst is still pinned up between a strong one and a note.</summary>
    public const double BadReviewChance = 0.60;

    /// <summary>
    /// How many slots each family has. Slots are decoration points, not interactable
    /// anchors: wall sections, the board, the doorstep, the aisle, the corners and the
    /// parking spaces.
    /// </summary>
    public static int Slots(AnchorFamily family) => family switch
    {
        AnchorFamily.Wall => 6,
        AnchorFamily.Board => 5,
        AnchorFamily.Doorstep => 3,
        AnchorFamily.Aisle => 5,
        AnchorFamily.Corner => 4,
        AnchorFamily.Parking => 2,
        _ => 0,
    };

    /// <summary>Which family a kind of thing hangs on.</summary>
    public static AnchorFamily FamilyOf(DressingKind kind) => kind switch
    {
        DressingKind.MissingPoster => AnchorFamily.Wall,
        DressingKind.Memorial => AnchorFamily.Doorstep,
        DressingKind.Cobweb => AnchorFamily.Corner,
        DressingKind.DoorMud => AnchorFamily.Doorstep,
        DressingKind.AisleMud => AnchorFamily.Aisle,
        DressingKind.ParkedCar => AnchorFamily.Parking,
        _ => AnchorFamily.Board,
    };

    /// <summary>How many wordings each kind has; a variant is clamped to this.</summary>
    public static int Variants(DressingKind kind) => kind switch
    {
        DressingKind.MissingPoster => 8,
        DressingKind.Memorial => 4,
        DressingKind.Cobweb => 2,
        DressingKind.DoorMud => 2,
        DressingKind.AisleMud => 3,
        DressingKind.ParkedCar => 2,
        DressingKind.ManagerNote => 12,
        DressingKind.EmployeeNote => 5,
        DressingKind.ThankYouCard => 8,
        DressingKind.PinnedReview => 2,
        _ => 1,
    };

    /// <summary>How many nights a poster stays up: 2, 3 or 4, fixed per person.</summary>
    public static int PosterNights(ulong saveStream, string person) =>
        2 + (int)(Hash(saveStream, "poster nights " + person) % 3UL);

    /// <summary>
    /// Builds the night's dressing. Each draw comes either from the night seed or from a hash of
    /// the save stream and a person, so replaying the same night gives the same plan. Posters and
    /// memorials are added first, so they win when the budget runs short.
    /// </summary>
    public static DressingPlan Plan(DressingNight night)
    {
        // A null night or a non-positive budget gives an empty plan, and no random draws are made.
        if (night == null || night.MaxPieces <= 0)
        {
            return new DressingPlan(night?.Night ?? 0, System.Array.Empty<DressingPiece>());
        }
        var random = new SeededRandom(
            StorySeed.Stream(night.NightSeed, "store life dressing"));
        // Slots already used in each family, so two pieces never share a slot within the same
        // family.
        var taken = new Dictionary<AnchorFamily, HashSet<int>>();
        var pieces = new List<DressingPiece>();
        // The budget is capped at MostPieces. A night asking for 20 pieces gets 10.
        int budget = System.Math.Min(night.MaxPieces, MostPieces);

        // Returns false, without adding anything, when the budget is spent or the family has no
        // free slot left.
        bool Add(DressingKind kind, int variant, int preferred,
            string name = "", string key = "", int number = 0)
        {
            // This check comes before FreeSlot, because FreeSlot claims the slot it returns.
            if (pieces.Count >= budget)
            {
                return false;
            }
            var family = FamilyOf(kind);
            int slot = FreeSlot(taken, family, preferred);
            if (slot < 0)
            {
                return false;
            }
            // The variant is clamped to fit in a byte. The slot already fits, since no family has
            // more than 6 slots.
            pieces.Add(new DressingPiece(kind, (byte)System.Math.Clamp(variant, 0, 255),
                (byte)slot, name, key, number));
            return true;
        }

        /* ---- what is still up from the nights already played ---- */

        foreach (var kill in night.Kills
            .Where(k => k.Person.Length > 0 && k.Night < night.Night &&
                night.Night <= k.Night + PosterNights(night.SaveStream, k.Person))
            .GroupBy(k => k.Person, StringComparer.Ordinal)
            .Select(g => g.OrderByDescending(k => k.Night).First())
            .OrderByDescending(k => k.Night).ThenBy(k => k.Person, StringComparer.Ordinal)
            .Take(MostPosters).ToList())
        {
            // The poster's wording and wall slot both come from the person's name and not from the
            // night seed, so a poster keeps the same look and place every night it stays up.
            Add(DressingKind.MissingPoster,
                (int)(Hash(night.SaveStream, "poster wording " + kill.Person) %
                    (ulong)Variants(DressingKind.MissingPoster)),
                (int)(Hash(night.SaveStream, "poster wall " + kill.Person) %
                    (ulong)Slots(AnchorFamily.Wall)),
                name: kill.Person, number: kill.Night);
        }

        // The newest death wins, with ties going to the ordinal name order. A death from last
        // night passes one hash draw. A death from two nights back also has to pass the stays
        // draw, so it shows with 0.65 × 0.25 ≈ 16%.
        var memorial = night.Kills
            .Where(k => k.Person.Length > 0)
            .OrderByDescending(k => k.Night).ThenBy(k => k.Person, StringComparer.Ordinal)
            .FirstOrDefault(k =>
                k.Night == night.Night - 1
                    ? Chance(night.SaveStream, "memorial " + k.Person, MemorialChance)
                    : k.Night == night.Night - 2 &&
                      Chance(night.SaveStream, "memorial " + k.Person, MemorialChance) &&
                      Chance(night.SaveStream, "memorial stays " + k.Person,
                          SecondNightMemorialChance));
        // When no kill matches, the default struct's Person is null, and this check skips it.
        if (memorial.Person?.Length > 0)
        {
            Add(DressingKind.Memorial,
                (int)(Hash(night.SaveStream, "memorial look " + memorial.Person) %
                    (ulong)Variants(DressingKind.Memorial)),
                (int)(Hash(night.SaveStream, "memorial step " + memorial.Person) %
                    (ulong)Slots(AnchorFamily.Doorstep)),
                name: memorial.Person, number: memorial.Night);
        }

        // This draw spends a value from the night seed on every copy from two nights back, so the
        // draws that follow depend on how many such copies there are.
        var copies = night.Copies.Where(c => c.Night == night.Night - 1 ||
            (c.Night == night.Night - 2 && random.Next(1000) < OlderCopyChance * 1000))
            .OrderByDescending(c => c.Night).ThenBy(c => c.DialogueId, StringComparer.Ordinal)
            .ToList();
        // Each copy brings in a different mess kind, and at most MostOffThings of them.
        var usedOffThings = new HashSet<DressingKind>();
        foreach (var copy in copies)
        {
            if (usedOffThings.Count >= MostOffThings)
            {
                break;
            }
            // A failed Add still uses up the random draws, but leaves the kind free for the next
            // copy.
            var kind = OffThing(random, usedOffThings);
            if (kind != null && Add(kind.Value, random.Next(Variants(kind.Value)),
                random.Next(Slots(FamilyOf(kind.Value))), number: copy.Night))
            {
                usedOffThings.Add(kind.Value);
            }
        }

        /* ---- what the staff pinned up after last night ---- */

        if (night.LastOrders.Count > 0)
        {
            // One failed order is enough for the gripe note, and it rules out praise even when
            // other orders were done.
            bool failed = night.LastOrders.Any(s => s == OrderStatus.Failed);
            bool done = night.LastOrders.Any(s => s == OrderStatus.Done);
            // The gripe notes use variants 6–11 and the praise notes use 0–5, splitting the 12
            // manager-note wordings.
            if (failed && random.Next(1000) < GripeChance * 1000)
            {
                Add(DressingKind.ManagerNote, 6 + random.Next(6),
                    random.Next(Slots(AnchorFamily.Board)), number: night.Night - 1);
            }
            else if (!failed && done && random.Next(1000) < PraiseChance * 1000)
            {
                Add(DressingKind.ManagerNote, random.Next(6),
                    random.Next(Slots(AnchorFamily.Board)), number: night.Night - 1);
            }
        }

        // Only last night's reviews count, and a review with no key is dropped.
        var reviews = night.Reviews.Where(r => r.Night == night.Night - 1 && r.Key.Length > 0)
            .ToList();
        var good = reviews.Where(r => r.Perfect && r.Stars >= 4)
            .OrderByDescending(r => r.Stars).ThenBy(r => r.Key, StringComparer.Ordinal)
            .FirstOrDefault();
        // The lowest stars come first. The bad review is tried first; only when it is absent or
        // fails its draw does the good review get a chance.
        var bad = reviews.Where(r => !r.Perfect && r.Stars <= 2)
            .OrderBy(r => r.Stars).ThenBy(r => r.Key, StringComparer.Ordinal)
            .FirstOrDefault();
        // The random draw is made only when a bad review exists, because && short-circuits.
        if (bad.Key?.Length > 0 && random.Next(1000) < BadReviewChance * 1000)
        {
            Add(DressingKind.PinnedReview, 1, random.Next(Slots(AnchorFamily.Board)),
                name: ReviewerName(bad.Reviewer), key: bad.Key, number: bad.Stars);
        }
        else if (good.Key?.Length > 0 && random.Next(1000) < GoodReviewChance * 1000)
        {
            Add(DressingKind.PinnedReview, 0, random.Next(Slots(AnchorFamily.Board)),
                name: ReviewerName(good.Reviewer), key: good.Key, number: good.Stars);
        }

        // Three clean nights in a row are required.
        if (night.CleanStreak >= EmployeeStreak && random.Next(1000) < EmployeeChance * 1000)
        {
            Add(DressingKind.EmployeeNote, random.Next(5), random.Next(Slots(AnchorFamily.Board)),
                number: night.CleanStreak);
        }

        // The chance grows with the card effect but stays capped at 80%. For example, Cards = 2
        // gives 0.5, and Cards = 5 gives 0.8 instead of 1.25.
        double cardChance = System.Math.Min(0.8, CardChance * night.Effects.Cards);
        if (night.CleanStreak >= CardStreak && random.Next(1000) < cardChance * 1000)
        {
            Add(DressingKind.ThankYouCard, random.Next(8), random.Next(Slots(AnchorFamily.Board)),
                number: night.CleanStreak);
        }

        return new DressingPlan(night.Night, pieces);
    }

    /// <summary>A staff review has a name; a hand-written one (0) stays anonymous.</summary>
    public static string ReviewerName(int reviewer) =>
        reviewer <= 0 ? string.Empty : "Name" + reviewer.ToString(System.Globalization.
            CultureInfo.InvariantCulture);

    /// <summary>What the ordinary building renders: everything but the supplied car.</summary>
    public static IReadOnlyList<DressingPiece> Shown(IReadOnlyList<DressingPiece> pieces) =>
        pieces == null ? System.Array.Empty<DressingPiece>()
            : pieces.Where(p => p != null && p.Kind != DressingKind.ParkedCar).ToList();

    /// <summary>The idle building's everyday messes, none of them wordings.</summary>
    private static DressingKind? OffThing(SeededRandom random,
        HashSet<DressingKind> used)
    {
        // Only messes that are not yet used this night can be picked. Null means all three are
        // taken.
        var open = new[] { DressingKind.Cobweb, DressingKind.DoorMud, DressingKind.AisleMud }
            .Where(k => !used.Contains(k)).ToList();
        return open.Count == 0 ? null : (DressingKind?)open[random.Next(open.Count)];
    }

    /// <summary>
    /// Returns the preferred slot if it is free, otherwise the next free one with wrap-around, or
    /// -1 when the family is full or has no slots. The slot it returns is marked as taken.
    /// </summary>
    private static int FreeSlot(Dictionary<AnchorFamily, HashSet<int>> taken,
        AnchorFamily family, int preferred)
    {
        int count = Slots(family);
        if (count <= 0)
        {
            return -1;
        }
        if (!taken.TryGetValue(family, out var families))
        {
            families = new HashSet<int>();
            taken[family] = families;
        }
        for (int i = 0; i < count; i++)
        {
            // The added count keeps the index in range for a negative preference. For example,
            // with preferred = -1 and count = 4, the first slot tried is 3.
            int slot = ((preferred % count) + count + i) % count;
            if (families.Add(slot))
            {
                return slot;
            }
        }
        return -1;
    }

    /// <summary>
    /// Works to three decimals of chance. 0.65 passes when the hash mod 1000 is below 650.
    /// </summary>
    private static bool Chance(ulong stream, string what, double chance) =>
        Hash(stream, what) % 1000UL < chance * 1000;

    private static ulong Hash(ulong stream, string what) => StorySeed.Stream(stream, what);
}
