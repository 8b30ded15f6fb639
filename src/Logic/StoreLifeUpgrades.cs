using System.Globalization;
using System.Linq;

namespace Overtime.Logic;

/// <summary>
/// What a shop's decor does. Every effect is a multiplier the game's own
/// numbers are put through, so an unupgraded shop is untouched.
/// </summary>
public readonly struct UpgradeEffects
{
    public UpgradeEffects(
        float patience,
        float mess,
        float sales,
        float kindReviews,
        float bonus,
        float cards)
    {
        Patience = patience;
        Mess = mess;
        Sales = sales;
        KindReviews = kindReviews;
        Bonus = bonus;
        Cards = cards;
    }

    /// <summary>What an unadorned shop gives: every multiplier is neutral.</summary>
    public static UpgradeEffects None => new(1f, 1f, 1f, 0f, 1f, 1f);

    /// <summary>Customers' patience, 1 to 1.25.</summary>
    public float Patience { get; }

    /// <summary>Debt taken for a known mess, 0.6 to 1; less is better.</summary>
    public float Mess { get; }

    /// <summary>The takings of a sale, 1 to 1.2.</summary>
    public float Sales { get; }

    /// <summary>The chance a review under five stars is lifted, 0 to 0.3.</summary>
    public float KindReviews { get; }

    /// <summary>The night's closing bonus, 1 or 1.2.</summary>
    public float Bonus { get; }

    /// <summary>The cards multiplier, 1 or 2.</summary>
    public float Cards { get; }

    /// <summary>Whether anything differs from the unadorned shop.</summary>
    public bool Any => Patience != 1f || Mess != 1f || Sales != 1f
        || KindReviews > 0f || Bonus != 1f || Cards != 1f;

    public override string ToString() =>
        string.Format(
            CultureInfo.InvariantCulture,
            "patience x{0:0.00}, mess x{1:0.00}, sales x{2:0.00}, kinder reviews {3:0%}, bonus x{4:0.00}, cards x{5:0.00}",
            Patience,
            Mess,
            Sales,
            KindReviews,
            Bonus,
            Cards);
}

public static class StoreLifeUpgrades
{
    // What each piece of decor adds or takes away, and the bound each effect is
    // clamped to.
    public const float CoolerPatience = 0.15f;
    public const float BoomboxPatience = 0.08f;
    public const float MostPatience = 1.25f;

    public const float MatMess = 0.2f;
    public const float BinMess = 0.15f;
    public const float FansMess = 0.10f;
    public const float LeastMess = 0.6f;

    public const float AtmSales = 0.08f;
    public const float BasketSales = 0.05f;
    public const float SunglassesSales = 0.04f;
    public const float GumballSales = 0.03f;
    public const float MostSales = 1.2f;

    public const float PlantKindness = 0.15f;
    public const float PaintingKindness = 0.1f;
    public const float MostKindness = 0.3f;

    public const float ClockBonus = 1.2f;
    public const float MailboxCards = 2f;

    /// <summary>
    /// Appended to the upgrade's name to find the extra text it ships with.
    /// </summary>
    public const string ExtraSuffix = " Info Extra";

    // The perfect-review rows the decor mentions use.
    public const int FirstPerfectRow = 200;
    public const int LastPerfectRow = 219;

    /// <summary>
    /// The review row that names the decor a middling shop is missing.
    /// </summary>
    public const int MissingTierRow = 42;
    public const double MentionChance = 0.3;
    public const double MissingChance = 0.35;
    /// <summary>
    /// Rows among the last six used cannot be picked again, so the same decor line does not repeat
    /// within six reviews.
    /// </summary>
    public const int MentionGap = 6;

    // The placed decor, by the name of the object that stands in the shop.
    static readonly (string Prefab, DecorKind Kind)[] Prefabs =
    {
        ("Water Cooler Placed", DecorKind.WaterCooler),
        ("Floor Mat Placed", DecorKind.FloorMat),
        ("TrashCanPlaced", DecorKind.TrashBin),
        ("ATM Placed", DecorKind.Atm),
        ("Basket Rack Placed", DecorKind.BasketRack),
        ("Sunglasses Rack Placed", DecorKind.SunglassesRack),
        ("Gumball Placed", DecorKind.Gumball),
        ("Boombox Placed", DecorKind.Boombox),
        ("ClockPlaced", DecorKind.Clock),
        ("MailboxPlaced", DecorKind.Mailbox),
        ("Potted Plant Placed", DecorKind.PottedPlant),
        ("Plant1 Placed", DecorKind.Plant),
        ("Plant2 Placed", DecorKind.Plant),
        ("Plant3 Placed", DecorKind.Plant),
        ("Plant4 Placed", DecorKind.Plant),
        ("Painting 1 Placed", DecorKind.Painting),
        ("Painting 2 Placed", DecorKind.Painting),
        ("Painting 3 Placed", DecorKind.Painting),
        ("PosterPlaced", DecorKind.Poster),
        ("DeerHeadPlaced", DecorKind.Deer),
        ("Fake Ivy Placed", DecorKind.Ivy),
        ("Figurine Placed", DecorKind.Figurine),
        ("Books Placed", DecorKind.Books),
        ("Burger Placed", DecorKind.Burger),
        ("String Lights Placed", DecorKind.StringLights),
        ("Banner Placed", DecorKind.Banner),
    };

    /// <summary>The shop items by name, and the decor each one is.</summary>
    public static readonly IReadOnlyList<(string Item, DecorKind Kind)> ShopItems = new (string, DecorKind)[]
    {
        ("Water Cooler", DecorKind.WaterCooler),
        ("Boombox", DecorKind.Boombox),
        ("Floor Mat", DecorKind.FloorMat),
        ("Trash Bin", DecorKind.TrashBin),
        ("Ceiling Fans", DecorKind.CeilingFans),
        ("ATM", DecorKind.Atm),
        ("Basket Rack", DecorKind.BasketRack),
        ("Sunglasses Rack", DecorKind.SunglassesRack),
        ("Gumball", DecorKind.Gumball),
        ("Clock", DecorKind.Clock),
        ("Mailbox", DecorKind.Mailbox),
        ("Plant 1", DecorKind.Plant),
        ("Plant 2", DecorKind.Plant),
        ("Plant 3", DecorKind.Plant),
        ("Plant 4", DecorKind.Plant),
        ("Potted Plant", DecorKind.PottedPlant),
        ("Painting 1", DecorKind.Painting),
        ("Painting 2", DecorKind.Painting),
        ("Painting 3", DecorKind.Painting),
        ("Fake Ivy", DecorKind.Ivy),
    };

    /// <summary>
    /// What an object is standing in for, told by its name. Unknown names are
    /// None.
    /// </summary>
    public static DecorKind KindOf(string objectName)
    {
        if (string.IsNullOrEmpty(objectName))
        {
            return DecorKind.None;
        }
        var name = objectName.Trim();
        // Unity names spawned copies with a "(Clone)" suffix; it is removed so "ATM Placed(Clone)"
        // matches "ATM Placed".
        var at = name.IndexOf("(Clone)", StringComparison.Ordinal);
        if (at >= 0)
        {
            name = name[..at].TrimEnd();
        }
        foreach (var (prefab, kind) in Prefabs)
        {
            // The match is exact and case-sensitive, so a prefab renamed even in spacing falls
            // back to None.
            if (string.Equals(name, prefab, StringComparison.Ordinal))
            {
                return kind;
            }
        }
        return DecorKind.None;
    }

    /// <summary>
    /// The multipliers a shop earns from what stands in it.
    /// </summary>
    public static UpgradeEffects EffectsOf(IEnumerable<DecorKind> present)
    {
        // A set, so two of the same decor count once; two water coolers still add only 0.15.
        var have = new HashSet<DecorKind>(present ?? Array.Empty<DecorKind>());

        var patience = 1f;
        if (have.Contains(DecorKind.WaterCooler))
        {
            patience += CoolerPatience;
        }
        if (have.Contains(DecorKind.Boombox))
        {
            patience += BoomboxPatience;
        }

        // Mat, bin and fans together give 1 - 0.2 - 0.15 - 0.1 = 0.55, which is raised to the 0.6
        // floor.
        var mess = 1f;
        if (have.Contains(DecorKind.FloorMat))
        {
            mess -= MatMess;
        }
        if (have.Contains(DecorKind.TrashBin))
        {
            mess -= BinMess;
        }
        if (have.Contains(DecorKind.CeilingFans))
        {
            mess -= FansMess;
        }

        // All four sales items give 1.20; the cap only bites if an amount is raised.
        var sales = 1f;
        if (have.Contains(DecorKind.Atm))
        {
            sales += AtmSales;
        }
        if (have.Contains(DecorKind.BasketRack))
        {
            sales += BasketSales;
        }
        if (have.Contains(DecorKind.SunglassesRack))
        {
            sales += SunglassesSales;
        }
        if (have.Contains(DecorKind.Gumball))
        {
            sales += GumballSales;
        }

        var kindReviews = 0f;
        // Either kind of plant counts, and two plant kinds still add 0.15 only once.
        if (have.Contains(DecorKind.PottedPlant) || have.Contains(DecorKind.Plant))
        {
            kindReviews += PlantKindness;
        }
        if (have.Contains(DecorKind.Painting))
        {
            kindReviews += PaintingKindness;
        }

        return new UpgradeEffects(
            Math.Min(patience, MostPatience),
            Math.Max(mess, LeastMess),
            Math.Min(sales, MostSales),
            Math.Min(kindReviews, MostKindness),
            have.Contains(DecorKind.Clock) ? ClockBonus : 1f,
            have.Contains(DecorKind.Mailbox) ? MailboxCards : 1f);
    }

    /// <summary>
    /// What a takings reading is really worth. Only a positive "Transaction" row
    /// is multiplied, rounded to cents.
    /// </summary>
    public static float Sale(string revenueKey, float money, UpgradeEffects effects)
    {
        // Refunds, zero amounts and other revenue rows pass through untouched; 12.35 at x1.08
        // becomes 13.34.
        if (money <= 0f || !string.Equals(revenueKey, "Transaction", StringComparison.Ordinal)
            || effects.Sales <= 1f)
        {
            return money;
        }
        return (float)Math.Round(money * effects.Sales, 2, MidpointRounding.AwayFromZero);
    }

    /// <summary>
    /// The debt taken for a known mess, brought down at a shop that is kept well.
    /// </summary>
    public static float Penalty(float hygienePenalty, UpgradeEffects effects)
    {
        // Only a positive debt is scaled; a zero or negative value is returned as it came in.
        return hygienePenalty <= 0f ? hygienePenalty : hygienePenalty * effects.Mess;
    }

    /// <summary>
    /// How long a customer waits, grown by the shop's decor. A wait of zero or
    /// less is kept as it is.
    /// </summary>
    public static float PatienceFor(float patience, UpgradeEffects effects)
    {
        return patience <= 0f ? patience : patience * effects.Patience;
    }

    /// <summary>
    /// Whether a review under five stars is lifted, for a roll out of 1000.
    /// </summary>
    public static bool Kinder(int stars, int roll, UpgradeEffects effects)
    {
        // A KindReviews of 0.3 lifts rolls 0-299, so 300 of 1000 rolls; a negative star count is
        // never lifted.
        return stars >= 0 && stars < 5 && effects.KindReviews > 0f && roll < effects.KindReviews * 1000f;
    }

    /// <summary>The key the upgrade's extra reads, from the name it is bought under.</summary>
    public static string ExtraKey(string item)
    {
        return string.IsNullOrEmpty(item) ? null : item + ExtraSuffix;
    }

    /// <summary>
    /// The extra printed after the shipped text. A blank or missing extra keeps
    /// the shipped text as it is.
    /// </summary>
    public static string WithExtra(string shipped, string extra)
    {
        // The blank test runs first so IsMissing never sees a null extra; with an empty shipped
        // text the extra stands alone.
        return string.IsNullOrWhiteSpace(extra) || MissingText.IsMissing(extra)
            ? shipped
            : shipped is { Length: > 0 } ? shipped + "<br><br>" + extra : extra;
    }

    /// <summary>
    /// A perfect-review row that mentions decor the shop has, on 30% of picks,
    /// keeping clear of the rows used most recently. -1 when none is picked.
    /// </summary>
    public static int PickMention(
        IEnumerable<DecorKind> present,
        IReadOnlyList<int> recentRows,
        SeededRandom random)
    {
        // The 30% roll is drawn before the decor is looked at, so the random stream moves on the
        // same way whatever is standing in the shop.
        if (random is null || random.Next(1000) >= MentionChance * 1000)
        {
            return -1;
        }

        var have = new HashSet<DecorKind>(present ?? Array.Empty<DecorKind>());
        // Only the last six entries of recentRows count, so the list is expected oldest first.
        var recent = new HashSet<int>((recentRows ?? Array.Empty<int>()).TakeLast(MentionGap));
        var eligible = Mentions
            .Where(m => have.Contains(m.Kind) && !recent.Contains(m.Row))
            .Select(m => m.Row)
            .ToList();
        // The index is only drawn when eligible rows exist, so an empty result uses one draw and a
        // pick uses two.
        return eligible.Count == 0 ? -1 : eligible[random.Next(eligible.Count)];
    }

    /// <summary>
    /// The decor that answers a review axis. Unknown axes are None.
    /// </summary>
    public static DecorKind FixFor(string axis) => axis switch
    {
        "Decor" => DecorKind.Plant,
        "Hygiene" => DecorKind.TrashBin,
        "Stock" => DecorKind.BasketRack,
        _ => DecorKind.None,
    };

    /// <summary>
    /// On 35% of picks, the row that names the decor a middling shop lacks for
    /// the axis it is read by; -1 when the shop has it or nothing is picked.
    /// </summary>
    public static int PickMissing(
        string axis,
        IEnumerable<DecorKind> present,
        SeededRandom random)
    {
        var fix = FixFor(axis);
        // The roll is skipped for unknown axes, so the random stream advances only for Decor,
        // Hygiene and Stock.
        if (fix == DecorKind.None || random is null || random.Next(1000) >= MissingChance * 1000)
        {
            return -1;
        }
        var have = new HashSet<DecorKind>(present ?? Array.Empty<DecorKind>());
        // A potted plant satisfies the Decor axis as well as the plain plants.
        return fix == DecorKind.Plant
            ? have.Contains(DecorKind.PottedPlant) || have.Contains(DecorKind.Plant)
                ? -1
                : MissingTierRow
            : have.Contains(fix) ? -1 : MissingTierRow;
    }

    /// <summary>
    /// The review keys the decor uses: a perfect review per mention row, and the
    /// missing-decor row for each level and axis.
    /// </summary>
    public static IEnumerable<string> ReviewKeys()
    {
        foreach (var mention in Mentions)
        {
            yield return "Perfect Review " + mention.Row.ToString(CultureInfo.InvariantCulture);
        }
        foreach (var level in new[] { "Mid", "Bad" })
        {
            foreach (var axis in new[] { "Decor", "Hygiene", "Stock" })
            {
                // Every level and axis pair shares row 42, giving six keys from one row number.
                yield return level + " " + axis + " Review "
                    + MissingTierRow.ToString(CultureInfo.InvariantCulture);
            }
        }
    }

    /// <summary>
    /// A perfect-review row and the decor it mentions.
    /// </summary>
    public sealed class Mention
    {
        public Mention(int row, DecorKind kind)
        {
            Row = row;
            Kind = kind;
        }

        public int Row { get; }
        public DecorKind Kind { get; }
    }

    /// <summary>
    /// Rows must stay within 200-219 to match FirstPerfectRow and LastPerfectRow, and each row
    /// needs a Perfect Review key in the text files.
    /// </summary>
    public static readonly IReadOnlyList<Mention> Mentions = new[]
    {
        new Mention(200, DecorKind.WaterCooler),
        new Mention(201, DecorKind.WaterCooler),
        new Mention(202, DecorKind.FloorMat),
        new Mention(203, DecorKind.TrashBin),
        new Mention(204, DecorKind.Atm),
        new Mention(205, DecorKind.BasketRack),
        new Mention(206, DecorKind.SunglassesRack),
        new Mention(207, DecorKind.Gumball),
        new Mention(208, DecorKind.Boombox),
        new Mention(209, DecorKind.Clock),
        new Mention(210, DecorKind.Plant),
        new Mention(211, DecorKind.PottedPlant),
        new Mention(212, DecorKind.Painting),
        new Mention(213, DecorKind.Deer),
        new Mention(214, DecorKind.Mailbox),
        new Mention(215, DecorKind.Books),
        new Mention(216, DecorKind.StringLights),
        new Mention(217, DecorKind.Ivy),
        new Mention(218, DecorKind.Burger),
        new Mention(219, DecorKind.Banner),
    };
}
