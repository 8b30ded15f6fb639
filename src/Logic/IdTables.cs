namespace Overtime.Logic;

using System.Collections.Generic;
using System.Globalization;

/// <summary>
/// Whether the game's id tables reach the ids Overtime stamps. A dialogue id or photo id is an
/// index into its tables, so a table must be longer than the id. A table that did not load cannot
/// be judged and is passed over; one that grows makes room on its own.
/// </summary>
public static class IdTables
{
    /// <summary>The measured tables too short for the highest ids.</summary>
    public static IReadOnlyList<IdTable> Short(IReadOnlyList<IdTable> tables, int highestDialogueId, int highestPhotoId)
    {
        List<IdTable> short_ = new();
        foreach (IdTable table in tables ?? new List<IdTable>())
        {
            if (table != null && TooShort(table, highestDialogueId, highestPhotoId)) short_.Add(table);
        }
        return short_;
    }

    /// <summary>
    /// Why a customer's ids cannot be stamped, or null when every table reaches them. A photo id
    /// below zero has nothing to check; a dialogue id that is not a plain number never indexes a
    /// table and is refused.
    /// </summary>
    public static string? Refusal(string? dialogueId, int photoId, IReadOnlyList<IdTable> tables)
    {
        if (!int.TryParse(dialogueId, NumberStyles.None, CultureInfo.InvariantCulture, out int dialogue))
        {
            return "dialogue id '" + (dialogueId ?? "null") + "' is not a number any table can hold";
        }
        foreach (IdTable table in tables ?? new List<IdTable>())
        {
            if (table == null || !TooShort(table, dialogue, photoId)) continue;
            bool forDialogue = table.Kind == IdKind.Dialogue;
            return table + " stops short of " + (forDialogue ? "dialogue id " + dialogueId : "card " + photoId.ToString(CultureInfo.InvariantCulture));
        }
        return null;
    }

    private static bool TooShort(IdTable table, int dialogueId, int photoId)
    {
        if (!table.Measured) return false;
        return table.Kind == IdKind.Dialogue
            ? !table.CanGrow && dialogueId >= table.Length
            : photoId >= 0 && photoId >= table.Length;
    }
}
