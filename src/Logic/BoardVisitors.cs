using System;
using System.Collections.Generic;

namespace Overtime.Logic;

/// <summary>
/// A paper's visitor, which is a prefab rather than a person: the person is read from the body the dialogue carries.
/// </summary>
public sealed class PaperVisitor
{
    public PaperVisitor(string dialogueId, string person, bool copy, bool car)
    {
        DialogueId = dialogueId ?? string.Empty;
        Person = person ?? string.Empty;
        Copy = copy;
        Car = car;
    }

    public string DialogueId { get; }
    public string Person { get; }

    /// <summary>Whether the prefab is a Doppel copy.</summary>
    public bool Copy { get; }
    public bool Car { get; }

    public static PaperVisitor Of(string dialogueId, string prefabName)
    {
        // The body's owner wins over the prefab name; the prefab name is used only for a dialogue
        // id with no owner.
        string person = BodyOwners.Of(dialogueId) ?? prefabName;
        // Case-sensitive: only "Doppel" as written marks a copy.
        bool copy = prefabName != null && prefabName.IndexOf("Doppel", StringComparison.Ordinal) >= 0;
        return new(dialogueId, person, copy, car: false);
    }

    public static PaperVisitor OfCar(string prefabName) => new(string.Empty, prefabName, copy: false, car: true);

    public override string ToString() => Car
        ? "the car " + Person
        : (Copy ? Person + "'s copy" : Person) + " (" + DialogueId + ")";
}

/// <summary>
/// What the save says about a visitor already met, injected as lambdas so the decision carries no reference to the game's
/// state. Every default is the answer that leaves the paper alone.
/// </summary>
public sealed class VisitorHistory
{
    /// <summary>Whether the visitor named as a person is dead.</summary>
    public Func<string, bool> HumanDead { get; init; } = _ => false;

    /// <summary>Whether that person's copy was shot, so it cannot come in again.</summary>
    public Func<string, bool> CopyShot { get; init; } = _ => false;

    /// <summary>Whether that person's copy got through, and for good.</summary>
    public Func<string, bool> CopyThrough { get; init; } = _ => false;

    /// <summary>Whether that person's face was somebody else's in this save.</summary>
    public Func<string, bool> FaceHeld { get; init; } = _ => false;

    /// <summary>Whether the save records how a copy's last visit ended.</summary>
    public bool BookKept { get; init; }
}

/// <summary>Whether tonight's paper brings its visitor in, and where a visitor goes in the day.</summary>
public static class BoardVisitors
{
    public const string NpcToken = "DAY OBJ NPC";
    public const string CarToken = "DAY OBJ CAR";

    /// <summary>
    /// Whether a dealt paper's visitor comes in: a visitor the save has already met does not come again if dead, shot,
    /// through for good or wearing a face that was somebody else's.
    /// </summary>
    public static (BoardVisit, string) Decide(BoardDeal deal, bool paperNeverDrawn, PaperVisitor visitor, VisitorHistory history)
    {
        // A missing history uses the defaults, which let every visitor through these checks.
        history ??= new();

        // A deal left to the game, or with no slot, never brings a visitor from here.
        if (deal is null || deal.Untouched || deal.Index < 0)
        {
            return (BoardVisit.Nobody, "the game drew tonight's paper itself");
        }

        if (visitor is null)
        {
            return (BoardVisit.Nobody, "the paper sends nobody");
        }

        // Cars skip the per-person checks, since a car's Person is a prefab name.
        if (!visitor.Car && history.FaceHeld(visitor.Person))
        {
            return (BoardVisit.Nobody, visitor.Person + "'s face was somebody else's in this save");
        }

        if (!visitor.Car && history.HumanDead(visitor.Person))
        {
            return (BoardVisit.Nobody, visitor.Person + " is dead");
        }

        // Only a copy is barred by its copy being shot; the person may still come.
        if (visitor.Copy && history.CopyShot(visitor.Person))
        {
            return (BoardVisit.Nobody, visitor.Person + "'s copy was shot");
        }

        if (!visitor.Car && history.CopyThrough(visitor.Person))
        {
            return (BoardVisit.Nobody, visitor.Person + "'s copy got through, it came for good");
        }

        // A first visit wins over the later checks, including the car's and the unkept book's.
        if (paperNeverDrawn && deal.Reason == BoardDealReason.NeverSeen)
        {
            return (BoardVisit.FirstTime, "the save never had this paper");
        }

        if (visitor.Car)
        {
            // A car comes only on a never-seen paper.
            return (BoardVisit.Nobody, "the car came the first time round");
        }

        // Without a record of a copy's last visit it cannot come again.
        if (visitor.Copy && !history.BookKept)
        {
            return (BoardVisit.Nobody, "no book says how the copy's last visit ended");
        }

        return (BoardVisit.Again, visitor.Copy ? "the copy was turned away or never seen to, it tries again" : visitor.Person + " is alive and can come in again");
    }

    /// <summary>Where a rolled visitor goes among the day's occurrences: never after the day ends, never before the first.</summary>
    public static int Slot(IReadOnlyList<string> occurrences, int rolled)
    {
        int count = occurrences != null ? occurrences.Count : 0;
        int end = count;
        for (int i = 0; i < count; i++)
        {
            // Only the first END DAY counts; with none, the end of the list is the limit.
            if (string.Equals(occurrences[i], "END DAY", StringComparison.Ordinal))
            {
                end = i;
                break;
            }
        }

        // Clamped to 0..end, so a roll past the end lands just before END DAY, and a negative roll
        // lands first.
        return Math.Max(0, Math.Min(rolled, end));
    }
}
