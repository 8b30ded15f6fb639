namespace Overtime.Logic;

using System;

/// <summary>The reveal's private meaning for a shipped guest, and the words it speaks.</summary>
public static class CopyReveal
{
    /// <summary>Leads the on-screen verdict line.</summary>
    public const string Label = "TRUTH: ";

    public const string GameCopyNoReason = "the game's own copy, and its report row gives no reason";

    public const string NoReason = "no reason written for this one";

    /// <summary>Given for any copy whose record is the bare placeholder.</summary>
    public const string NoRecordReason = "A copy of one of the staff. The computer has no record for it.";

    private const string CopyWord = "Doppelganger";
    private const string HumanWord = "Human";

    /// <summary>One guest's private truth.</summary>
    public static Reveal For(RevealFacts facts)
    {
        if (facts == null) throw new ArgumentNullException(nameof(facts));
        // Worked out before the human check, so a human reveal still carries its source for the
        // headline and log.
        var source = SourceOf(facts);
        if (!facts.FlaggedCopy) return new Reveal(false, source, string.Empty);
        // A placeholder record outranks both the report row and the tell.
        if (IsPlaceholder(facts.Record)) return new Reveal(true, source, NoRecordReason);
        var own = ReasonFrom(facts.ReportRow, source);
        // The tell leads the row's reason: tell "DOB" with reason "wrong year" gives "DOB: wrong
        // year".
        return new Reveal(true, source,
            string.IsNullOrEmpty(facts.Tell) ? own : facts.Tell + ": " + own);
    }

    /// <summary>A record wrapped in square brackets: the game's bare placeholder.</summary>
    public static bool IsPlaceholder(string record)
    {
        var trimmed = record?.Trim() ?? string.Empty;
        // At least one character must sit between the brackets, so "[]" is not a placeholder but
        // "[x]" is.
        return trimmed.Length > 2 && trimmed[0] == '[' && trimmed[trimmed.Length - 1] == ']';
    }

    /// <summary>The name to show for a guest: the record itself, or for a placeholder the
    /// shown name marked as having no record.</summary>
    public static string Who(RevealFacts facts)
    {
        if (facts == null || string.IsNullOrEmpty(facts.Record)) return null;
        if (!IsPlaceholder(facts.Record)) return facts.Record;

        // The shown name is made plain first, and one that is itself bracketed yields null.
        var steered = CopyTells.Plain(facts.ShownName)?.Trim();
        if (!string.IsNullOrEmpty(steered) && !IsPlaceholder(steered))
            return steered + ", no record";

        return null;
    }

    /// <summary>Which seat a guest's verdict comes from.</summary>
    public static RevealSource SourceOf(RevealFacts facts)
    {
        var id = facts.DialogueId ?? string.Empty;
        if (GeneratedCast.TryRead(id, out var body, out var tellIndex))
        {
            // A stamped guest whose body differs from the body its generated id carries is a
            // returning copy. This is tested before the tell index, so it wins over it.
            if (facts.Stamped && !string.IsNullOrEmpty(facts.Body) && !string.Equals(facts.Body, body, StringComparison.Ordinal))
                return RevealSource.Returning;
            if (tellIndex >= 5)
                return RevealSource.OtherTell;
            return IsTaskForce(facts.Record) ? RevealSource.TaskForce : RevealSource.Generated;
        }
        // The content tables are asked in this order and the first to claim the id decides.
        // Reordering changes the source of any id that more than one table knows.
        if (SetPieceContent.FindSpeaker(id) != null) return RevealSource.SetPiece;
        if (DoorContent.FindSpeaker(id) != null) return RevealSource.OpenDoor;
        if (VeteranRoster.FindSpeaker(id) != null) return RevealSource.Veteran;
        if (ConsequenceContent.FindSpeaker(id) != null) return RevealSource.Consequence;
        if (EndgameContent.FindSpeaker(id) != null) return RevealSource.Endgame;
        var roster = CustomerRoster.Find(id);
        if (roster != null) return StoryArcBook.IsArcSpeaker(id) ? RevealSource.StoryArc : RevealSource.Pack;
        // Only a stamped guest counts as a returning shipped copy; an unstamped one falls through
        // to the game's own sources.
        if (facts.Stamped && ConsequenceContent.IsShippedCopy(id)) return RevealSource.Returning;
        return facts.TurnedTonight ? RevealSource.GameTurned : RevealSource.Game;
    }

    /// <summary>The reason cut from the report row, or the written stand-in when the row
    /// gives none.</summary>
    public static string ReasonFrom(string row, RevealSource source)
    {
        var text = row?.Trim() ?? string.Empty;
        int dash;
        if (text.StartsWith(HumanWord, StringComparison.OrdinalIgnoreCase))
        {
            // A row led by the human word gives no reason, whatever follows it.
            text = string.Empty;
        }
        else if (text.StartsWith(CopyWord, StringComparison.OrdinalIgnoreCase))
        {
            // "Doppelganger - wrong year." becomes "wrong year." once leading spaces, dashes, dots
            // and colons are cut.
            text = text.Substring(CopyWord.Length).TrimStart(' ', '-', '.', ':');
        }
        else if ((dash = text.IndexOf(" - ", StringComparison.Ordinal)) >= 0)
        {
            // Only the first " - " splits, so "A - B - C" keeps "B - C".
            text = text.Substring(dash + 3);
        }

        text = text.Trim();
        if (text.Length > 0) return text;

        // An empty row from one of these three sources gets the game-copy wording; every other
        // source gets the plain one.
        if (source == RevealSource.Game || source == RevealSource.GameTurned || source == RevealSource.OtherTell)
            return GameCopyNoReason;
        return NoReason;
    }

    /// <summary>Copy or Human.</summary>
    public static string KindWord(bool isCopy) => isCopy ? "Copy" : "Human";

    public static string SourceWords(RevealSource source)
    {
        switch (source)
        {
            case RevealSource.Game: return "the game's own";
            case RevealSource.GameTurned: return "the game's own, turned";
            case RevealSource.Pack: return "pack";
            case RevealSource.StoryArc: return "pack, story arc";
            case RevealSource.Generated: return "generated flip";
            case RevealSource.OtherTell: return "the game's own, other tell";
            case RevealSource.TaskForce: return "task force";
            case RevealSource.Veteran: return "veteran moment";
            case RevealSource.Returning: return "returning copy";
            case RevealSource.Consequence: return "consequence";
            case RevealSource.SetPiece: return "set piece";
            case RevealSource.OpenDoor: return "open door";
            case RevealSource.Endgame: return "endgame";
            default: return "unknown";
        }
    }

    /// <summary>The on-screen line: label, verdict and source.</summary>
    public static string HeadLine(Reveal reveal)
        => Label + KindWord(reveal.IsCopy) + ", " + SourceWords(reveal.Source);

    /// <summary>The why, on a line of its own under the verdict, or null for a human.</summary>
    public static string ReasonLine(Reveal reveal)
        => reveal.IsCopy && reveal.Reason.Length > 0 ? "- " + reveal.Reason : null;

    /// <summary>The same verdict for the plugin log, where a run is read after the fact.</summary>
    public static string LogLine(int night, string record, string dialogueId, string body, Reveal reveal)
    {
        // With no body, the id is logged in its place.
        var line = "night " + night + ", "
            + (string.IsNullOrEmpty(record) || IsPlaceholder(record) ? "no record" : record)
            + " (id " + dialogueId + ", body " + (string.IsNullOrEmpty(body) ? dialogueId : body) + "): "
            + KindWord(reveal.IsCopy) + ", " + SourceWords(reveal.Source);
        return reveal.IsCopy ? line + ". " + reveal.Reason : line;
    }

    private static bool IsTaskForce(string record)
    {
        foreach (var name in IdentityFlips.TaskForce)
        {
            if (string.Equals(name, record, StringComparison.Ordinal)) return true;
        }

        return false;
    }
}
