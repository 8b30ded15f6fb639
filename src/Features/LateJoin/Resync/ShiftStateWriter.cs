/*
 * Receives shift values and writes them onto this machine's StoreManager, CurrentDayManager and
 * EODReportValues singletons. Each setter returns without effect when the singleton it needs is
 * missing. Most values are assigned directly. The flashlight count goes through the game's handler
 * as a change, and SetDayPhase also sets the local scenery from the day number.
 */
using System.Collections.Generic;
using Overtime.Core;
using Overtime.Logic;

namespace Overtime.Features.LateJoin.Resync;

internal sealed class ShiftStateWriter : IShiftStateSink
{
    private readonly ModuleLog _log;

    public ShiftStateWriter(ModuleLog log) => _log = log;

    public void SetRevenue(float total)
    {
        StoreManager store = StoreManager.Instance;
        if (store == null)
        {
            return;
        }

        store.actualRevenue = total;
        store.showingRevenue = total;
    }

    public void SetStoreNumbers(float hygiene, float stock, float storeRating, int secondsLeft, int doppelsLetThrough, int diffusersActivated, int completions)
    {
        StoreManager store = StoreManager.Instance;
        if (store == null)
        {
            return;
        }

        store.hygiene = hygiene;
        store.stock = stock;
        store.storeRating = storeRating;
        store.secondsLeft = secondsLeft;
        store.doppelsLetThru = doppelsLetThrough;
        store.diffusersActivated = diffusersActivated;
        store.amountOfCompletions = completions;
    }

    // The difference from the local count is passed through the game's own flashlight call, made
    // with the remote-procedure path switched on.
    public void SetFlashlightsOn(int count)
    {
        StoreManager store = StoreManager.Instance;
        if (store == null)
        {
            return;
        }

        // For example, a host count of 3 against a local 1 passes 2, and a host 0 against a local
        // 2 passes -2; equal counts make no call.
        int difference = count - store.flashlightsOnAmount;
        if (difference == 0)
        {
            return;
        }

        store.InvokeRpc = true;
        try
        {
            // The finally turns the flag off again even if the call throws.
            store.Rpc_FlashlightToggled(difference);
        }
        finally
        {
            store.InvokeRpc = false;
        }
    }

    public void SetDayPhase(int curDay, int curOccurrence, int occurrencesCompleted, int npcIndex, bool startedDay, bool endless)
    {
        CurrentDayManager day = CurrentDayManager.Instance;
        if (day == null)
        {
            return;
        }

        day.curDay = curDay;
        day.curOccurrence = curOccurrence;
        day.occurrencesCompleted = occurrencesCompleted;
        day.npcIndex = npcIndex;
        day.startedDay = startedDay;
        day.endlessMode = endless;

        EODReportValues report = EODReportValues.Instance;
        if (report != null)
        {
            // The report's endless flag is kept in step with the day manager's.
            report.endlessMode = endless;
        }

        SetScenery(day, curDay, endless);
    }

    // The part of the night's look that lives on this machine: the forest limbs and the date on
    // the computer.
    private void SetScenery(CurrentDayManager day, int curDay, bool endless)
    {
        // Day zero or below leaves the scenery untouched.
        if (curDay <= 0)
        {
            return;
        }

        DayScenery look = DayScenery.For(curDay, endless);

        // Limbs are only ever switched off here, never back on.
        if (look.LimbsOff && day.forestLimbs != null)
        {
            day.forestLimbs.SetActive(false);
        }

        JSONAccess json = JSONAccess.Instance;
        // The date is built only when JSONAccess, the computer's text and the misc row for this
        // night's key all exist. Otherwise it stays null and the computer keeps its text.
        string date = json != null && day.computerDateText != null && GameText.HasMiscRow("UI Text 5", look.DateKey) ? look.DateText(json.GetMiscText("UI Text 5", look.DateKey)) : null;
        if (date != null)
        {
            day.computerDateText.text = date;
        }

        _log.Verbose("set tonight's scenery: " + (look.LimbsOff ? "no forest limbs" : "forest limbs kept") + ", the computer says " + (date ?? "what it had"));
    }

    public void SetOccurrences(IReadOnlyList<string> occurrences)
    {
        CurrentDayManager day = CurrentDayManager.Instance;
        Il2CppSystem.Collections.Generic.List<string> list = day == null ? null : day.listOfOccurrences;
        if (list == null)
        {
            return;
        }

        // The local list is replaced outright by the host's order, so an empty host list leaves it
        // empty.
        list.Clear();
        foreach (string occurrence in occurrences)
        {
            list.Add(occurrence);
        }

        _log.Verbose("took the host's running order for tonight, " + occurrences.Count + " entries");
    }
}
