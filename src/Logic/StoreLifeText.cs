using System.Globalization;
using System.Linq;

namespace Overtime.Logic;

/// <summary>
/// The groups and keys the shop's own words are written under, and the tokens
/// the words are written with.
/// </summary>
public static class StoreLifeText
{
    /// <summary>
    /// The group the dressing and board words are entered under.
    /// </summary>
    public const string Diagetic = "Diagetic Text";

    /// <summary>
    /// The group the order wording is entered under.
    /// </summary>
    public const string Objectives = "Objectives";

    /// <summary>
    /// The group the revenue changes are entered under.
    /// </summary>
    public const string Revenue = "Revenue Changes";

    /// <summary>
    /// The group the decor upgrades' extra text is entered under.
    /// </summary>
    public const string ShopInfo = "Shop Info";

    /// <summary>
    /// The group the reviews are entered under.
    /// </summary>
    public const string Reviews = "Reviews";

    /// <summary>
    /// The group the reviewers' names are read from.
    /// </summary>
    public const string ReviewerNames = "Reviewer Names";

    // How many keys each kind of dressing has.
    public const int MissingPosters = 8;
    /// <summary>
    /// These counts size DiageticKeys and the modulo in KeyFor, so a new variant needs both a
    /// higher count here and a matching key in the text files.
    /// </summary>
    public const int Memorials = 4;
    public const int ManagerPraise = 6;
    public const int ManagerGripes = 6;
    public const int EmployeeNotes = 5;
    public const int Cards = 8;

    // Written as tokens rather than as the names themselves, so the same
    // sentence holds whoever ends up in it.
    public const string NameToken = "<NAME>";
    public const string FirstToken = "<FIRST>";
    public const string ReviewToken = "<REVIEW>";
    public const string ReviewerToken = "<REVIEWER>";
    public const string StarsToken = "<STARS>";

    // Reviews keep their two words under their own keys rather than continuing
    // the card's numbering.
    public const string GoodReviewKey = "StoreLife Review Good";
    public const string BadReviewKey = "StoreLife Review Bad";

    public static string MissingKey(int variant) => "StoreLife Missing " + Number(variant);
    public static string MemorialKey(int variant) => "StoreLife Memorial " + Number(variant);
    public static string PraiseKey(int variant) => "StoreLife Praise " + Number(variant);
    public static string GripeKey(int variant) => "StoreLife Gripe " + Number(variant);
    public static string EmployeeKey(int variant) => "StoreLife Employee " + Number(variant);
    public static string CardKey(int variant) => "StoreLife Card " + Number(variant);

    /// <summary>
    /// The key a piece of dressing reads. Null where the piece's kind has no
    /// words to set.
    /// </summary>
    public static string KeyFor(DressingPiece piece)
    {
        if (piece == null)
        {
            return null;
        }

        return piece.Kind switch
        {
            DressingKind.MissingPoster => MissingKey(piece.Variant % MissingPosters),
            DressingKind.Memorial => MemorialKey(piece.Variant % Memorials),
            DressingKind.ManagerNote => piece.Variant < ManagerPraise
                ? PraiseKey(piece.Variant)
                : GripeKey((piece.Variant - ManagerPraise) % ManagerGripes),
            DressingKind.EmployeeNote => EmployeeKey(piece.Variant % EmployeeNotes),
            DressingKind.ThankYouCard => CardKey(piece.Variant % Cards),
            DressingKind.PinnedReview => piece.Variant == 0 ? GoodReviewKey : BadReviewKey,
            _ => null,
        };
    }

    /// <summary>
    /// Every dressing key entered under the diagetic group.
    /// </summary>
    public static IEnumerable<string> DiageticKeys()
    {
        for (var i = 0; i < MissingPosters; i++) yield return MissingKey(i);
        for (var i = 0; i < Memorials; i++) yield return MemorialKey(i);
        for (var i = 0; i < ManagerPraise; i++) yield return PraiseKey(i);
        for (var i = 0; i < ManagerGripes; i++) yield return GripeKey(i);
        for (var i = 0; i < EmployeeNotes; i++) yield return EmployeeKey(i);
        for (var i = 0; i < Cards; i++) yield return CardKey(i);
        yield return GoodReviewKey;
        yield return BadReviewKey;
    }

    /// <summary>
    /// Every group and key pair, gathered in one place.
    /// </summary>
    public static IEnumerable<(string Group, string Key)> AllKeys()
    {
        foreach (var key in DiageticKeys())
        {
            yield return (Diagetic, key);
        }
        // Board keys share the diagetic group with dressing keys, so their names must not collide
        // with them.
        foreach (var key in StoreLifeNote.Keys())
        {
            yield return (Diagetic, key);
        }
        foreach (var key in StoreLifeOrders.TextKeys())
        {
            yield return (Objectives, key);
        }
        yield return (Revenue, "Manager Bonus");
        yield return (Revenue, "Manager Docked");
        foreach (var (item, _) in StoreLifeUpgrades.ShopItems)
        {
            yield return (ShopInfo, StoreLifeUpgrades.ExtraKey(item));
        }
        foreach (var key in StoreLifeUpgrades.ReviewKeys())
        {
            yield return (Reviews, key);
        }
    }

    /// <summary>
    /// The person's name poured into a template's name tokens: the whole name and
    /// the first word of it.
    ///
    /// An empty or null template comes back as an empty string.
    /// </summary>
    public static string FillName(string template, string person)
    {
        if (string.IsNullOrEmpty(template))
        {
            return template ?? string.Empty;
        }
        person = (person ?? string.Empty).Trim();
        // Splitting an empty name still gives one empty element, so the first-name token becomes
        // empty rather than throwing.
        var first = person.Split(' ')[0];
        // NameToken is replaced before FirstToken, so a name that itself contains the first-name
        // token will have it replaced too.
        return template.Replace(NameToken, person).Replace(FirstToken, first);
    }

    /// <summary>
    /// The review, the reviewer and the stars poured into a template.
    ///
    /// The reviewer may be empty. The stars are clamped to 0-5.
    /// </summary>
    public static string FillReview(string template, string review, string reviewer, int stars)
    {
        if (string.IsNullOrEmpty(template))
        {
            return template ?? string.Empty;
        }
        return template
            .Replace(ReviewToken, (review ?? string.Empty).Trim())
            .Replace(ReviewerToken, (reviewer ?? string.Empty).Trim())
            .Replace(StarsToken, Math.Clamp(stars, 0, 5).ToString(CultureInfo.InvariantCulture));
    }

    /// <summary>
    /// The tokens a key may hold. Unknown keys hold none.
    /// </summary>
    public static IReadOnlyList<string> TokensFor(string key)
    {
        if (key == null)
        {
            return Array.Empty<string>();
        }
        // These prefix checks also match any later key that starts the same way, so new key
        // families need prefixes distinct from these.
        if (key.StartsWith("StoreLife Missing", System.StringComparison.Ordinal)
            || key.StartsWith("StoreLife Memorial", System.StringComparison.Ordinal))
        {
            return new[] { NameToken, FirstToken };
        }
        if (key == GoodReviewKey || key == BadReviewKey)
        {
            return new[] { ReviewToken, ReviewerToken, StarsToken };
        }
        if (key == "StoreLife Board Orders")
        {
            return new[] { "<ORDERS>" };
        }
        // The prefix test comes before the list lookup so most keys skip enumerating
        // StoreLifeNote.Keys.
        if (key.StartsWith("StoreLife Board ", System.StringComparison.Ordinal)
            && StoreLifeNote.Keys().Contains(key))
        {
            return new[] { "<NUMBER>" };
        }
        if (key.StartsWith("StoreLife ", System.StringComparison.Ordinal)
            && StoreLifeOrders.TextKeys().Contains(key))
        {
            return new[] { "<NUMBER>" };
        }
        return Array.Empty<string>();
    }

    /// <summary>
    /// Keys are numbered from 1, so variant 0 reads "... 1".
    /// </summary>
    private static string Number(int variant) => (variant + 1).ToString(CultureInfo.InvariantCulture);
}
