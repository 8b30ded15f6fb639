/*
 * Swaps one of tonight's chosen customers for the returning customer planned by the live
 * consequences module. Whenever that cannot be done, it returns the caller's list unchanged.
 * Substitute first picks a slot, then gathers the bodies and people of every other customer, and
 * asks the planner for a newcomer in an unused body. It turns the newcomer away if that person is
 * already in tonight. Placed keeps the substituted dialogue id, which the module matches when
 * WentIn reports who reached the counter.
 */
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using Il2CppInterop.Runtime;
using Overtime.Core;
using Overtime.Logic;

namespace Overtime.Features.Consequences;

/// <summary>
/// Puts tonight's returning customer in place of one of the customers already
/// chosen for the night, in a body nobody else tonight is using.
/// </summary>
internal static class ConsequenceCustomers
{
  /// <summary>
  /// This is reset to null at the start of every Substitute call, so it only ever names a customer
  /// placed by the latest call.
  /// </summary>
  public static string? Placed { get; private set; }

  public static IReadOnlyList<CustomerSpec> Substitute(
    CurrentDayManager day, IReadOnlyList<CustomerSpec> chosen, IReadOnlyList<CustomerSpec> pinned,
    System.Func<string, bool> bodyFree, System.Func<string, bool> onTonight,
    System.Func<string, bool> personTonight, System.Func<string, bool> faceKnown)
  {
    var module = ConsequencesModule.Live;
    Placed = null;
    if (module == null || day == null || chosen == null || chosen.Count == 0) return chosen;

    var echo = module.CustomerEchoFor(day.curDay);
    if (echo == null) return chosen;

    if (echo.Kind == EchoKind.CopyReturn && onTonight(echo.CopyId!))
    {
      module.LogOnce("night " + day.curDay + ": " + echo.CopyPerson
        + " comes in as themselves tonight, so " + echo.Id + " waits");
      return chosen;
    }

    // Nobody the pack pinned, and never a veteran with a speaker of their own.
    int slot = -1;
    // Walking backwards picks the last eligible slot. With four customers where index 3 is pinned,
    // slot becomes 2 if that customer is otherwise free.
    for (int i = chosen.Count - 1; i >= 0; i--)
    {
      var spec = chosen[i];
      if (spec == null || Contains(pinned, spec) || VeteranRoster.FindSpeaker(spec.DialogueId) != null) continue;
      slot = i;
      break;
    }
    if (slot < 0)
    {
      module.LogOnce("night " + day.curDay + ": every place tonight is somebody's own night, so " + echo.Id + " waits");
      return chosen;
    }

    // These hold every other customer's body and names. The slot being replaced is left out, so
    // its own body can be reused.
    var bodies = new HashSet<string>(System.StringComparer.Ordinal);
    var people = new HashSet<string>(System.StringComparer.Ordinal);
    for (int i = 0; i < chosen.Count; i++)
    {
      if (i == slot || chosen[i] == null) continue;
      bodies.Add(chosen[i].DonorDialogueId);
      people.Add(chosen[i].Person);
      people.Add(chosen[i].DatabaseName);
    }

    var newcomer = ConsequencePlanner.Place(
      echo, module.NightSeed(day.curDay),
      body => !bodies.Contains(body) && bodyFree(body), faceKnown, module.Dead);

    // Somebody who is already in tonight does not come in a second time.
    if (newcomer != null && ConsequencePlanner.ClashesTonight(echo, newcomer, p => people.Contains(p) || personTonight(p)))
    {
      module.LogOnce("night " + day.curDay + ": " + newcomer.Person + " is already in tonight, so " + echo.Id + " waits");
      return chosen;
    }
    if (newcomer == null)
    {
      module.LogOnce("night " + day.curDay + ": no free body for " + echo.Id + " tonight, so it waits");
      return chosen;
    }

    // A copy, so the caller's list is never modified.
    var result = new List<CustomerSpec>(chosen);
    result[slot] = newcomer;
    Placed = newcomer.DialogueId;
    return result;
  }

  public static void WentIn(CustomerSpec? spec) => ConsequencesModule.Live?.WentIn(spec);

  /// <summary>
  /// Matches by reference only, so a different object with equal values does not count as pinned.
  /// </summary>
  private static bool Contains(IReadOnlyList<CustomerSpec>? specs, CustomerSpec spec)
  {
    if (specs == null) return false;
    foreach (var s in specs) if (ReferenceEquals(s, spec)) return true;
    return false;
  }
}
