using System.Collections.Generic;
using Overtime.Core;
using Overtime.Logic;

namespace Overtime.Features.CutContent;

/// <summary>
/// Fills the manager's call lines in with the player's name.
///
/// The template is captured from the game's own line the first time it is seen, so there
/// is no copy of the line in this file to drift, and every write can be reverted.
/// </summary>
internal static class NamedCallText
{
    private static readonly Dictionary<string, string> Templates = new(System.StringComparer.Ordinal);
    private static readonly Dictionary<string, string> Filled = new(System.StringComparer.Ordinal);

    /// <summary>Returns true when any line carried the token and was rewritten.</summary>
    public static bool Fill(string name)
    {
        Il2CppSystem.Collections.Generic.List<JSONAccess.ValueEntry> values = GameText.DialogueEntry("ManagerOwed")?.values;
        if (values == null)
        {
            return false;
        }

        // Filled only holds the latest fill, so Restore reverts what was last written.
        Filled.Clear();
        bool any = false;
        for (int i = 0; i < values.Count; i++)
        {
            JSONAccess.ValueEntry entry = values[i];
            if (entry == null || entry.key == null || !entry.key.StartsWith("ChatDialogue", System.StringComparison.Ordinal))
            {
                continue;
            }

            string value = entry.value;
            // Once a line is filled it no longer contains the token, so the first captured
            // template is kept and refilling with a new name starts from it.
            if (value != null && value.Contains("<NAME>"))
            {
                Templates[entry.key] = value;
            }

            if (!Templates.TryGetValue(entry.key, out string template))
            {
                continue;
            }

            string filled = NamedCall.Fill(template, name);
            entry.value = filled;
            Filled[entry.key] = filled;
            any = true;
        }
        return any;
    }

    /// <summary>
    /// Put each line back, but only where the game still carries what was written.
    /// </summary>
    public static void Restore()
    {
        Il2CppSystem.Collections.Generic.List<JSONAccess.ValueEntry> values = GameText.DialogueEntry("ManagerOwed")?.values;
        // With no table or nothing filled, there is nothing to revert, but the record is still
        // cleared.
        if (values == null || Filled.Count == 0)
        {
            Filled.Clear();
            return;
        }

        for (int i = 0; i < values.Count; i++)
        {
            JSONAccess.ValueEntry entry = values[i];
            if (entry?.key != null && Filled.TryGetValue(entry.key, out string ours)
                && string.Equals(entry.value, ours, System.StringComparison.Ordinal)
                && Templates.TryGetValue(entry.key, out string template))
            {
                entry.value = template;
            }
        }
        Filled.Clear();
    }
}
