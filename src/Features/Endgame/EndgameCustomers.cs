using Overtime.Logic;

namespace Overtime.Features.Endgame;

/// <summary>
/// Puts the people due back tonight into free customer slots, each in a free body, without
/// clashing with anyone who is already in tonight. What was placed is remembered so the
/// endgame module hears when they go in.
/// </summary>
internal static class EndgameCustomers
{
    private static readonly Dictionary<string, Echo> Placed = new(StringComparer.Ordinal);

    public static IReadOnlyList<CustomerSpec>? Substitute(CurrentDayManager day, IReadOnlyList<CustomerSpec>? chosen,
        IReadOnlyList<CustomerSpec>? pinned, Func<string, bool> bodyFree, Func<string, bool> onTonight,
        Func<string, bool> personTonight, Func<string, bool> faceKnown)
    {
        var module = EndgameModule.Live;
        // Cleared on every call, even the early returns, so WentIn never matches a placement from
        // an earlier night.
        Placed.Clear();
        if (module is null || day == null || chosen is null || chosen.Count == 0)
        {
            return chosen;
        }
        var due = module.PeopleFor(day);
        if (due.Count == 0)
        {
            return chosen;
        }
        // A copy of chosen; the caller's list is not changed, and the copy is returned even when
        // nothing was placed.
        var result = new List<CustomerSpec?>(chosen);
        var used = new HashSet<int>();
        foreach (var echo in due)
        {
            // A copy return stays away when the person it copies is already on tonight.
            if (echo.Kind == EchoKind.CopyReturn && onTonight(echo.CopyId))
            {
                // The person is coming in as themselves tonight.
                module.LogOnce("night " + day.curDay + ": " + echo.CopyPerson + " comes in as themselves tonight, so " + echo.Id + " stays away");
                continue;
            }
            // The last ordinary slot that nothing else has taken.
            var slot = FreeSlot(result, pinned, used);
            if (slot < 0)
            {
                module.LogOnce("night " + day.curDay + ": no place left tonight for " + echo.Id);
                // Slots are taken from the end and never freed, so once none is left no later echo
                // can be placed either.
                break;
            }
            var bodies = new HashSet<string>(StringComparer.Ordinal);
            var people = new HashSet<string>(StringComparer.Ordinal);
            for (var i = 0; i < result.Count; i++)
            {
                // The slot being filled is left out, so the customer it replaces does not block
                // its own body or name.
                if (i == slot || result[i] is null)
                {
                    continue;
                }
                bodies.Add(result[i]!.DonorDialogueId);
                people.Add(result[i]!.Person);
                // Both the person and the database name are recorded, so a clash is caught under
                // either name.
                people.Add(result[i]!.DatabaseName);
            }
            // A body already used by another slot tonight, or otherwise busy, is skipped.
            var spec = ConsequencePlanner.Place(echo, module.NightSeed(day.curDay),
                body => !bodies.Contains(body) && bodyFree(body),
                faceKnown, module.Dead);
            if (spec is null)
            {
                module.LogOnce("night " + day.curDay + ": no free body for " + echo.Id + " tonight");
                continue;
            }
            // Skipped when the placed person is already in tonight.
            if (ConsequencePlanner.ClashesTonight(echo, spec,
                person => people.Contains(person) || personTonight(person)))
            {
                module.LogOnce("night " + day.curDay + ": " + spec.Person + " is already in tonight, so " + echo.Id + " stays away");
                continue;
            }
            result[slot] = spec;
            // The slot is marked taken only on success; a skipped echo leaves it for the next one.
            used.Add(slot);
            // Keyed by dialogue id; a second spec with the same id replaces the earlier entry.
            Placed[spec.DialogueId] = echo;
        }
        return result;
    }

    /// <summary>
    /// Called when a customer goes in; hands a placed return back to the endgame module.
    /// </summary>
    public static void WentIn(CustomerSpec? spec)
    {
        if (spec is not null && Placed.TryGetValue(spec.DialogueId, out var echo))
        {
            EndgameModule.Live?.WentIn(echo, spec);
        }
    }

    /// <summary>
    /// The last slot that holds an ordinary customer: not pinned, not already taken, and not
    /// one of the scripted or generated speakers. A pinned spot is never taken.
    /// </summary>
    private static int FreeSlot(IReadOnlyList<CustomerSpec?> chosen, IReadOnlyList<CustomerSpec?>? pinned, ISet<int> taken)
    {
        // Searched from the end, so returns replace the last ordinary customers of the night
        // first.
        for (var i = chosen.Count - 1; i >= 0; i--)
        {
            var spec = chosen[i];
            if (spec is null || taken.Contains(i) || Contains(pinned, spec)
                || VeteranRoster.FindSpeaker(spec.DialogueId) is not null
                || Overtime.Logic.ConsequenceContent.FindSpeaker(spec.DialogueId) is not null
                || Overtime.Logic.EndgameContent.FindSpeaker(spec.DialogueId) is not null
                || GeneratedCast.IsCopy(spec.DialogueId))
            {
                continue;
            }
            return i;
        }
        return -1;
    }

    private static bool Contains(IReadOnlyList<CustomerSpec?>? specs, CustomerSpec spec)
    {
        if (specs is null)
        {
            return false;
        }
        foreach (var held in specs)
        {
            // Pinned specs are matched by reference, so an equal but separate spec does not count
            // as pinned.
            if (ReferenceEquals(held, spec))
            {
                return true;
            }
        }
        return false;
    }
}
