namespace Overtime.Logic;

using System.Collections.Generic;


/// <summary>
/// Reads the ledger into what the building is still carrying: the people it lost and
/// which of them are still up, the Warm copies its walls knew, and how many nights
/// running it went out with everyone at the end.
/// </summary>
public static class StoreLifeHistory
{
    /// <summary>Every person a Fail recorded, by the night it happened.</summary>
    public static IReadOnlyList<DressingKill> Kills(ConsequenceLedger book, int night)
    {
        // Empty when there is no book. Only nights before the given one are read.
        var list = new List<DressingKill>();
        if (book == null)
        {
            return list;
        }
        foreach (var played in book.Nights)
        {
            if (played >= night)
            {
                continue;
            }
            foreach (var item in book.On(played))
            {
                if (item.Kind == Consequence.Fail && !string.IsNullOrWhiteSpace(item.Person))
                {
                    // Names are trimmed, so two records that differ only by surrounding whitespace
                    // group together as one person.
                    list.Add(new DressingKill(played, item.Person.Trim()));
                }
            }
        }
        return list;
    }

    /// <summary>Every Warm copy the walls of played nights held.</summary>
    public static IReadOnlyList<DressingCopy> Copies(ConsequenceLedger book, int night)
    {
        var list = new List<DressingCopy>();
        if (book == null)
        {
            return list;
        }
        foreach (var played in book.Nights)
        {
            if (played >= night)
            {
                continue;
            }
            foreach (var item in book.On(played))
            {
                if (item.Kind == Consequence.CopyThrough)
                {
                    list.Add(new DressingCopy(played, item.DialogueId));
                }
            }
        }
        return list;
    }

    /// <summary>How many nights running, counted back from the last played one, came out
    /// with nobody down and no copy through. A night with no ledger entries at all counts
    /// as clean.</summary>
    public static int CleanStreak(ConsequenceLedger book, int night)
    {
        if (book == null)
        {
            return 0;
        }
        int streak = 0;
        // Stops at the first gap in played nights, so an unplayed night ends the streak even if
        // the nights before it were clean.
        for (int played = night - 1; played >= 1 && book.Played(played); played--)
        {
            foreach (var item in book.On(played))
            {
                switch (item.Kind)
                {
                    case Consequence.Fail:
                    case Consequence.CopyThrough:
                        // A night with a fail or a copy through ends the count, and that night is
                        // not added.
                        return streak;
                }
            }
            streak++;
        }
        return streak;
    }
}
