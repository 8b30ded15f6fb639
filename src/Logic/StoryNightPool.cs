namespace Overtime.Logic;

/// <summary>
/// One customer, as the night planner needs to see them. No Unity: the hook builds
/// these from the game's own list and the planner reads only these fields.
/// </summary>
public sealed class StoryCustomer
{
    public StoryCustomer(string id, bool doppel, int difficulty = 0,
                         int onlyAfter = -1, int onlyBefore = 999999, int onDay = -1,
                         int onIndex = -1,
                         System.Collections.Generic.IReadOnlyList<string> mustBeAlive = null,
                         System.Collections.Generic.IReadOnlyList<string> mustHaveSpawnedBefore = null)
    {
        // A null id becomes empty, so Family and Person are always non-null and read as empty.
        Id = id ?? string.Empty;
        Doppel = doppel;
        Difficulty = difficulty;
        // The defaults of -1 and 999999 leave the night window open on both sides.
        OnlyAfter = onlyAfter;
        OnlyBefore = onlyBefore;
        OnDay = onDay;
        OnIndex = onIndex;
        // Null lists become one shared empty array, so callers may enumerate them without checks.
        MustBeAlive = mustBeAlive ?? None;
        MustHaveSpawnedBefore = mustHaveSpawnedBefore ?? None;
        // Family and Person are worked out once here, so a changed id rule needs no recompute
        // elsewhere.
        Family = StoryPeople.FamilyOf(Id);
        Person = StoryPeople.PersonOf(Id);
    }

    public string Id { get; }
    public bool Doppel { get; }
    public int Difficulty { get; }
    public int OnlyAfter { get; }
    public int OnlyBefore { get; }

    /// <summary>The day the game already gives this customer, or -1 when any night can draw them.</summary>
    public int OnDay { get; }

    /// <summary>The single place the game allows this customer to arrive at, or -1 when any will do.</summary>
    public int OnIndex { get; }

    public System.Collections.Generic.IReadOnlyList<string> MustBeAlive { get; }
    public System.Collections.Generic.IReadOnlyList<string> MustHaveSpawnedBefore { get; }

    /// <summary>The id with its last character cut.</summary>
    public string Family { get; }

    /// <summary>The person behind the face.</summary>
    public string Person { get; }

    /// <summary>Whether the game already names the day this customer comes.</summary>
    public bool DayFixed => OnDay >= 0;

    public override string ToString() => Id;

    private static readonly string[] None = System.Array.Empty<string>();
}

/// <summary>
/// Where the night being planned is standing.
/// </summary>
public sealed class StoryNight
{
    public StoryNight(int night, int difficultyCap,
                      System.Collections.Generic.IEnumerable<string> spawnedBefore,
                      System.Collections.Generic.IEnumerable<string> killed)
    {
        Night = night;
        DifficultyCap = difficultyCap;
        // Both sets compare ordinally, so ids differing only in case count as different customers.
        SpawnedBefore = new System.Collections.Generic.HashSet<string>(
            spawnedBefore ?? System.Array.Empty<string>(), System.StringComparer.Ordinal);
        Killed = new System.Collections.Generic.HashSet<string>(
            killed ?? System.Array.Empty<string>(), System.StringComparer.Ordinal);
        // Families are taken from the spawned ids at construction; adding to SpawnedBefore later
        // does not update this set.
        SpentFamilies = new System.Collections.Generic.HashSet<string>(System.StringComparer.Ordinal);
        foreach (var id in SpawnedBefore)
            SpentFamilies.Add(StoryPeople.FamilyOf(id));
    }

    public int Night { get; }
    public int DifficultyCap { get; }

    /// <summary>
    /// Settable only at construction; 13 unless the caller says otherwise.
    /// </summary>
    public int FullThrough { get; init; } = 13;
    public System.Collections.Generic.ISet<string> SpawnedBefore { get; }
    public System.Collections.Generic.ISet<string> Killed { get; }

    /// <summary>Every family a customer who spawned before has been drawn out of.</summary>
    public System.Collections.Generic.ISet<string> SpentFamilies { get; }
}
