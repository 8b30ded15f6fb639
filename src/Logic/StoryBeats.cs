using System;
using System.Collections.Generic;
using System.Linq;

namespace Overtime.Logic;

/// <summary>
/// A visitor whose night is dealt per save. <c>VanillaNight</c> is the night she has always held and stays open to her;
/// every other night in Nights goes to at most one visitor.
/// </summary>
public sealed class StoryVisitor
{
    public StoryVisitor(string person, string assetId, int vanillaNight, IReadOnlyList<int> nights)
    {
        Person = person;
        AssetId = assetId;
        VanillaNight = vanillaNight;
        Nights = nights;
    }

    public string Person { get; }
    public string AssetId { get; }
    public int VanillaNight { get; }
    public IReadOnlyList<int> Nights { get; }
}

public static class StoryBeats
{
    /// <summary>
    /// How far a visitor's night may move in either direction.
    /// </summary>
    public const int DriftReach = 2;

    /// <summary>
    /// The story's last night; from here on every customer counts as anchored.
    /// </summary>
    public const int LastNight = 13;

    /// <summary>
    /// The night this save deals a visitor, or -1 for none. Visitors are dealt in book order, so an
    /// earlier visitor's night is taken before a later one draws.
    /// </summary>
    public static int NightFor(StoryVisitor visitor, ulong saveStream)
    {
        if (visitor == null) return -1;
        var taken = new HashSet<int>();
        foreach (var one in Visitors)
        {
            // Every earlier visitor is dealt first so taken holds their nights; the result depends
            // on the whole list, not only this visitor.
            var night = Deal(one, saveStream, taken);
            if (ReferenceEquals(one, visitor)) return night;
        }
        // A visitor not in the list draws after all listed ones.
        return Deal(visitor, saveStream, taken);
    }

    private static int Deal(StoryVisitor visitor, ulong saveStream, HashSet<int> taken)
    {
        // With no nights to choose from, the visitor keeps her vanilla night.
        if (visitor.Nights == null || visitor.Nights.Count == 0) return visitor.VanillaNight;
        var open = new List<int>();
        foreach (var night in visitor.Nights)
            if (night == visitor.VanillaNight || !taken.Contains(night)) open.Add(night);
        var rng = new SeededRandom(StorySeed.Stream(saveStream, "visitor " + visitor.Person));
        // Seeded by person name, so reordering Visitors changes which nights are free but not each
        // visitor's own roll.
        var dealt = open[rng.Next(open.Count)];
        // Vanilla nights are never marked taken, so two visitors can share one.
        if (dealt != visitor.VanillaNight) taken.Add(dealt);
        return dealt;
    }

    /// <summary>
    /// Whether a customer is one the night is built on: everyone on the last night and after, the Clyde chain,
    /// and the people in AnchoredPeople.
    /// </summary>
    public static bool Anchored(StoryCustomer customer, int night)
    {
        if (customer == null || night >= LastNight) return true;
        // Ordinal prefix match, so any person whose name starts with "Clyde" is anchored.
        if (customer.Person.StartsWith("Clyde", StringComparison.Ordinal)) return true; // Clyde, and the doppel that imitates him
        foreach (var one in AnchoredPeople) if (customer.Person == one) return true;
        return false;
    }

    /// <summary>Whether a customer belongs to the Clyde chain.</summary>
    public static bool Teaches(StoryCustomer customer)
        => customer != null && customer.Person.StartsWith("Clyde", StringComparison.Ordinal);

    /// <summary>
    /// People a night's basket is built on, on any night.
    /// </summary>
    public static readonly IReadOnlyList<string> AnchoredPeople = new[]
    {
        "Ryan Holt",
        "Pubert",
        "Aria Romero",
        "Vanessa McCree",
        "Victor Hale Attack Player",
        "Robber",
        "Herbert",
    };

    /// <summary>
    /// The returning visitors, each with her release night and the nights she may be dealt.
    /// </summary>
    public static readonly IReadOnlyList<StoryVisitor> Visitors = new[]
    {
        new StoryVisitor("Bartholomew Kessler", "Bartholomew Kessler 1", 1, new[] { 1, 2, 3 }),
        new StoryVisitor("Julietta Granger", "Julietta Granger 1", 1, new[] { 1, 2, 3 }),
        new StoryVisitor("Roger Conroy", "Roger Conroy 1", 2, new[] { 2, 3, 4 }),
        new StoryVisitor("Esteban Morales", "Esteban Morales 1", 4, new[] { 4, 5, 6 }),
    };

    /// <summary>
    /// Doppels paired with the original they copy.
    /// </summary>
    public static readonly IReadOnlyList<(string Doppel, string Daemon)> Twins = new[]
    {
        ("Tommy Delgado Doppel 1", "Tommy Delgado 1"),
    };
}
