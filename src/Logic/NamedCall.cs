namespace Overtime.Logic;

using System;
using System.Collections.Generic;

/// <summary>
/// The manager's call that names somebody still to come tonight. It takes the night from an
/// ordinary call only now and then, never from an urgent one, the double shift or a call another
/// engine placed, and rings once a save. On the wire the name rides after the call's id.
/// </summary>
public static class NamedCall
{
    public const string NameToken = "<NAME>";

    /// <summary>Between the call's id and the name in a ring payload; no name carries a line break.</summary>
    public const char Separator = '\n';

    /// <summary>How urgent the call must be to take a night with no other call.</summary>
    public const double QuietNightUrgency = 1.0 - PhoneScripts.NightChance;

    /// <summary>How urgent the call must be to take the place of an ordinary call.</summary>
    public const double OverCallUrgency = 0.75;

    /// <summary>The line with every name token filled in.</summary>
    public static string Fill(string template, string name) =>
        template == null ? string.Empty : template.Replace(NameToken, name ?? string.Empty, StringComparison.Ordinal);

    /// <summary>
    /// Whether the named call takes this night from <paramref name="tonight"/>, given how urgent it
    /// is (0 to 1): not in endless, not before its first night, not once spent, never over an
    /// urgent call, the double shift or an engine's call, over an ordinary call only when very
    /// urgent, and on a quiet night when urgent enough.
    /// </summary>
    public static bool TakesTheNight(int night, bool endless, PhoneScript? tonight, bool placedByAnEngine, bool spent, double urgency)
    {
        if (endless || spent || night < PhoneScripts.Owed.FromNight) return false;
        if (tonight == null) return urgency >= QuietNightUrgency;
        if (placedByAnEngine || tonight.Urgent || string.Equals(tonight.Id, PhoneScripts.DoubleShiftId, StringComparison.Ordinal))
        {
            return false;
        }
        return urgency >= OverCallUrgency;
    }

    /// <summary>
    /// Somebody still to come, from slot <paramref name="nextSlot"/> on: an ordinary customer, not
    /// a copy, with a name on their record. Null when nobody fits.
    /// </summary>
    public static QueuedPerson? Pick(List<QueuedPerson> queue, int nextSlot, Func<int, int> draw)
    {
        List<QueuedPerson> fit = new();
        foreach (QueuedPerson person in queue ?? new List<QueuedPerson>())
        {
            if (person.Slot >= nextSlot && !person.IsCopy && !person.NotACustomer
                && !string.IsNullOrWhiteSpace(person.Name) && person.Name.IndexOf(Separator) < 0)
            {
                fit.Add(person);
            }
        }
        if (fit.Count == 0) return null;
        return fit[Math.Clamp(draw == null ? 0 : draw(fit.Count), 0, fit.Count - 1)];
    }

    /// <summary>The ring payload for the named call: its id, then the name.</summary>
    public static string RingPayload(string name) => PhoneScripts.Owed.Id + Separator + name;

    /// <summary>
    /// Reads a ring: true for the named call with a name, giving both. Otherwise false, with
    /// <paramref name="id"/> the whole payload (the named call's bare id when it came without a
    /// usable name).
    /// </summary>
    public static bool TryReadRing(string payload, out string id, out string named)
    {
        named = null!;
        id = payload ?? string.Empty;
        int cut = id.IndexOf(Separator);
        if (cut < 0) return false;
        string head = id.Substring(0, cut);
        string name = id.Substring(cut + 1);
        if (!string.Equals(head, PhoneScripts.Owed.Id, StringComparison.Ordinal)) return false;
        id = head;
        if (string.IsNullOrWhiteSpace(name)) return false;
        named = name;
        return true;
    }
}
