using System.Collections.Generic;

namespace Overtime.Logic;

/// <summary>
/// How a customer's id is read when the night is being planned.
/// </summary>
public static class StoryPeople
{
    /// <summary>
    /// The family of an id: the id with its last character cut. An id of one
    /// character is its own family.
    /// </summary>
    public static string FamilyOf(string id)
    {
        if (string.IsNullOrEmpty(id)) return string.Empty;
        // A single-character id is its own key, so no digit is cut.
        return id.Length <= 1 ? id : id.Substring(0, id.Length - 1);
    }

    /// <summary>
    /// The person behind any id: the part before " Doppel", with trailing spaces
    /// and digits cut. A doppelganger and the person whose face it wears read the same.
    /// </summary>
    public static string PersonOf(string id)
    {
        if (string.IsNullOrEmpty(id)) return string.Empty;
        int marker = id.IndexOf(" Doppel", System.StringComparison.Ordinal);
        // "Ryan Holt Doppel" and "Ryan Holt 2" both read "Ryan Holt"; the cut runs from the right
        // until a character other than a space or digit.
        string name = (marker >= 0 ? id.Substring(0, marker) : id).TrimEnd(' ', '0','1','2','3','4','5','6','7','8','9');
        // An id that is all spaces and digits, like "42", keeps its whole id rather than reading
        // empty.
        return name.Length > 0 ? name : id;
    }

    /// <summary>
    /// Every person the story involves: the named ones, everyone whose day the game
    /// fixes, and everyone who leans on any of them, in turn, until nothing more is added.
    /// </summary>
    public static System.Collections.Generic.ISet<string> StoryLinked(
        System.Collections.Generic.IReadOnlyList<StoryCustomer> pool,
        System.Collections.Generic.IEnumerable<string> named)
    {
        var linked = new System.Collections.Generic.HashSet<string>(
            named ?? System.Array.Empty<string>(), System.StringComparer.Ordinal);
        if (pool == null) return linked;

        // A day the game names is a day the game means.
        foreach (var customer in pool)
            if (customer != null && customer.DayFixed) linked.Add(customer.Person);

        // Walk the chain to a fixed point.
        bool grew = true;
        // Each pass may add people that let later customers lean on them, so passes repeat until
        // one adds nothing; the pool size bounds the passes.
        while (grew)
        {
            grew = false;
            foreach (var customer in pool)
            {
                // Skipping people already linked keeps a pass from counting as growth on its own.
                if (customer == null || linked.Contains(customer.Person)) continue;
                if (!LeansOn(customer, linked)) continue;
                linked.Add(customer.Person);
                grew = true;
            }
        }
        return linked;
    }

    private static bool LeansOn(StoryCustomer customer, System.Collections.Generic.ISet<string> story)
    {
        // MustBeAlive holds names compared as they are, while MustHaveSpawnedBefore holds ids that
        // are first read down to their person.
        foreach (var name in customer.MustBeAlive)
            if (story.Contains(name)) return true;

        foreach (var id in customer.MustHaveSpawnedBefore)
            if (story.Contains(PersonOf(id))) return true;

        return false;
    }

    /// <summary>The people the game names itself.</summary>
    public static readonly System.Collections.Generic.IReadOnlyList<string> NamedByTheGame =
        new[] { "Clyde Dawson", "Ryan Holt", "Herbert", "Pubert", "Robber" };
}
