using System;
using System.Collections.Generic;
using Overtime.Logic;

namespace Overtime.Features.Scares;

/// <summary>
/// One hookable moment: how to find out it belongs in the night pool, and how to make it happen.
/// Keeping both in one entry means an id with no entry can never be fired.
/// </summary>
internal sealed class ScareHook
{
    public ScareHook(Func<CurrentDayManager, UnityEngine.GameObject> subject, Action<CurrentDayManager> fire)
    {
        Subject = subject;
        Fire = fire;
    }

    /// <summary>
    /// The object whose active state is the game's switch for this moment.
    /// </summary>
    public Func<CurrentDayManager, UnityEngine.GameObject> Subject { get; }

    /// <summary>
    /// The vanilla Rpc_Enable* for this moment.
    /// </summary>
    public Action<CurrentDayManager> Fire { get; }
}

internal static class ScareCatalogue
{
    /// <summary>
    /// Keys are the ids matched against the night pool's entry ids and reported back as the chosen
    /// moment, so renaming one here drops that scare from every night.
    /// </summary>
    private static readonly Dictionary<string, ScareHook> Hooks = new Dictionary<string, ScareHook>
    {
        ["the ambulance"] = new ScareHook(day => day.ambulance, day => day.Rpc_EnableAmbulance()),
        ["the creepy painting"] = new ScareHook(day => day.creepyPainting, day => day.Rpc_EnableCreepyPainting()),
        ["the doppelganger at the pumps"] = new ScareHook(day => day.doppelDrinkingPetrol,
            day => day.Rpc_EnableDoppelDrinkingPetrol()),
        ["the dentist on the bus"] = new ScareHook(day => day.dentistOnBus, day => day.Rpc_EnableDentistOnBus()),
        ["the dentist on the roof"] = new ScareHook(day => day.dentistOnRoof, day => day.Rpc_EnableDentistOnRoof()),
        ["the crawling dentist"] = new ScareHook(day => day.crawlingDentist, day => day.Rpc_EnableCrawlingDentist()),
        ["the bathroom guy"] = new ScareHook(day => day.bathroomGuy, day => day.Rpc_EnableBathroomGuy()),
        ["the dentist in storage"] = new ScareHook(day => day.dentistInStorage,
            day => day.Rpc_EnableDentistInStorage()),
    };

    /// <summary>
    /// The ids whose flag is still off tonight, on the pool the night began with.
    /// </summary>
    public static List<MomentOption> EligibleIn(CurrentDayManager day)
    {
        var result = new List<MomentOption>(Hooks.Count);
        // Without a day there is no pool to read, so nothing is offered.
        if (day == null) return result;

        foreach (ScareEntry entry in ScareTable.EligibleOn(day.curDay, day.endlessMode))
        {
            // A pool entry with no hook here is skipped, so only ids that can be fired ever reach
            // the scheduler.
            if (!Hooks.TryGetValue(entry.Id, out ScareHook hook)) continue;

            // An active subject means the game has already switched this moment on tonight, so
            // offering it again would repeat a scare.
            UnityEngine.GameObject subject = hook.Subject(day);
            // A missing subject has nothing to show, so it is not offered.
            if (subject != null && !subject.activeSelf)
                result.Add(new MomentOption(entry.Id, entry.Weight));
        }
        return result;
    }

    public static bool Fire(CurrentDayManager day, string id)
    {
        // A null day or id fails quietly with false, so the caller can log the miss instead of
        // throwing.
        if (day == null || id == null) return false;
        if (!Hooks.TryGetValue(id, out ScareHook hook)) return false;

        // The scare goes out only through the game's own enable call; no object is toggled
        // directly.
        hook.Fire(day);
        return true;
    }
}
