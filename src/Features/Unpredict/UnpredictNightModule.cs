using System;
using System.Collections.Generic;
using HarmonyLib;
using Overtime.Config;
using Overtime.Core;
using Overtime.Features.Night;
using Overtime.Features.Story;
using Overtime.Logic;
using UnityEngine;

namespace Overtime.Features.Unpredict;

/// <summary>
/// Shifted Beats (45). Some of a night's numbered occurrences are moved
/// onto other beats. A moved-in occurrence is fired on its new beat, and
/// the displaced action is held at its own beat, at the method the game
/// itself calls.
/// 
/// Car Timing moves the night's CAR line within the occurrence list once
/// per scene, and seeds the CAR pick per night so it does not disturb the
/// rest of the game's random draws.
/// </summary>
internal sealed class UnpredictNightModule : ModuleBase
{
    private const string EndDayToken = "END DAY";

    /// <summary>The live module, for patches reached independently of it.</summary>
    private static UnpredictNightModule _live;

    private readonly OvertimeConfig _config;

    private BeatLayout _layout;
    private int _layoutNight = -1;
    private int _layoutScene = -1;

    /// <summary>Holds for an occurrence running its displaced action.</summary>
    private readonly HashSet<BeatAction> _holding = new();

    /// <summary>Held dentist steps.</summary>
    private readonly List<int> _holdingSteps = new();

    /// <summary>
    /// Scenes whose CAR has already been moved.
    /// </summary>
    private readonly HashSet<int> _carMovedScenes = new();

    // The CAR pick draws from UnityEngine.Random, which the rest of the game
    // shares, so the pick gets its own seeded stream for its duration and
    // the previous state is restored afterwards.
    private int _carsTonight;
    private int _carScene = -1;
    private UnityEngine.Random.State _heldState;
    private bool _carSeeded;

    /// <summary>
    /// True while SetUpDay runs on a night that was not yet set up.
    /// </summary>
    private bool _firstPass;

    public UnpredictNightModule(OvertimeConfig config) : base("Unpredict") => _config = config;

    protected override IEnumerable<Type> PatchTypes { get; } = new[]
    {
        typeof(StepPatch),
        typeof(NightBuiltPatch),
        typeof(CarPatch),
        typeof(DumpsterPatch),
        typeof(AmbulancePatch),
        typeof(PubertPatch),
        typeof(ThiefPatch),
        typeof(PumpsPatch),
        typeof(NuisancePatch),
        typeof(CrawlingDentistPatch),
        typeof(BathroomPatch),
        typeof(TruckPatch),
        typeof(StoragePatch),
    };

    protected override void Apply() => _live = this;

    protected override void Revert()
    {
        _holding.Clear();
        _holdingSteps.Clear();
        UnseedCar();
        _live = null;
    }

    /// <summary>True while an occurrence is running its displaced action.</summary>
    internal static bool Holds(string method)
    {
        UnpredictNightModule module = _live;

        if (module is null || module._holding.Count == 0 || method is null)
            return false;

        // Any held action blocks every method it maps to, so a hold on one occurrence silences
        // that method for the whole step.
        foreach (BeatAction action in module._holding)
            if (string.Equals(MethodOf(action), method, StringComparison.Ordinal))
                return true;

        return false;
    }

    /// <summary>
    /// Why this night is not played on permuted beats, or null if it is.
    /// </summary>
    private static string StoryWhyNot(CurrentDayManager day, bool switchOn)
    {
        if (day == null) return "no night";

        bool endless = day.endlessMode || SaveManager.GetGameMode(SaveManager.CurrentSaveSlot) >= 1;
        return UnpredictGate.WhyNot(GameRefs.IsHost, endless, day.curDay,
            StoryVarietyModule.LevelTonight, switchOn, StoryVarietyModule.NotFullTonight);
    }

    private static ulong NightSeed(CurrentDayManager day) =>
        StorySeed.For(StoryVarietyModule.SaveSeed(SaveManager.Instance), SaveManager.CurrentSaveSlot, day.curDay);

    private void BeforeStep(CurrentDayManager day)
    {
        // Holds are cleared before every early return so a hold from an earlier step never leaks
        // into one that moves nothing.
        _holding.Clear();
        _holdingSteps.Clear();

        var list = day?.listOfOccurrences;

        // An index outside the list means the game has nothing to play at this step, so nothing is
        // fired or held.
        if (list is null || day.curOccurrence < 0 || day.curOccurrence >= list.Count)
            return;

        BeatLayout layout = Layout(day);

        if (layout is null || layout.MovedCount == 0)
            return;

        int beat = day.curOccurrence;

        // Moved-in occurrences fire here.
        foreach (OccurrenceBeat beatAction in layout.FireAt(beat))
            Fire(day, beatAction);

        // And displaced actions are held for the rest of this step.
        foreach (OccurrenceBeat beatAction in layout.HoldAt(beat))
        {
            // A displaced action is blocked only while this step runs; AfterStep drops it as soon
            // as the step ends.
            _holding.Add(beatAction.Action);
            if (beatAction.Action == BeatAction.DentistStep)
                _holdingSteps.Add(beatAction.Argument);
        }
    }

    private void AfterStep()
    {
        _holding.Clear();
        _holdingSteps.Clear();
    }

    private BeatLayout Layout(CurrentDayManager day)
    {
        // The layout is keyed by night and scene, so reloading the same night in a new scene plans
        // it again, though from the same seed.
        int scene = day.gameObject.scene.handle;

        if (_layout is not null && _layoutNight == day.curDay && _layoutScene == scene)
            return _layout;

        _layoutNight = day.curDay;
        _layoutScene = scene;

        // A night that fails the gate still caches a vanilla layout, so the gate is judged once
        // per night and scene, not on every step.
        string why = StoryWhyNot(day, _config.GetBool("45 Story Variety", "Shifted Beats"));

        if (why is not null)
        {
            _layout = BeatLayout.Vanilla(day.curDay, why);
            return _layout;
        }

        var occurrences = day.listOfOccurrences;

        // The window the layout moves within. END DAY is never movable.
        int end = occurrences.IndexOf(EndDayToken);

        _layout = OccurrenceBeats.Plan(day.curDay, end < 0 ? occurrences.Count : end, NightSeed(day));

        if (_layout.MovedCount > 0)
        {
            Log.Info($"night {day.curDay}: {_layout.Describe()}");

            // Only the nights this changes.
            NightPlanModule.Note($"{_layout.MovedCount} of the night's numbered moments on another beat");
        }

        return _layout;
    }

    private void Fire(CurrentDayManager day, OccurrenceBeat beat)
    {
        Diagnostics.Doing($"moved beat {beat}");

        switch (beat.Action)
        {
            case BeatAction.Dumpster: DumpsterMonster.Instance?.SetPosition(beat.Argument); break;
            case BeatAction.Ambulance: day.Rpc_EnableAmbulance(); break;
            case BeatAction.Pubert: day.Rpc_EnablePubert(beat.Argument); break;
            case BeatAction.Thief: day.SpawnThief(); break;
            case BeatAction.PumpsDoppel: day.Rpc_EnableDoppelDrinkingPetrol(); break;
            case BeatAction.Nuisance: StoreManager.Instance?.SpawnNuisanceNPC(); break;
            case BeatAction.CrawlingDentist: day.Rpc_EnableCrawlingDentist(); break;
            case BeatAction.BathroomGuy: day.Rpc_EnableBathroomGuy(); break;
            case BeatAction.ScaryTruck: day.Rpc_ScaryTruck(); break;
            case BeatAction.DentistInStorage: day.Rpc_EnableDentistInStorage(); break;
        }

        Log.Verbose($"night {day.curDay}: {beat.Name} on beat {day.curOccurrence} instead of {beat.Occurrence}");
    }

    private bool Let(BeatAction action, int argument = -1)
    {
        // Anything not held runs as the game intends.
        if (!_holding.Contains(action)) return true;

        // A dentist step whose own argument is not held still gets to fire.
        if (action == BeatAction.DentistStep && !_holdingSteps.Contains(argument))
            return true;

        return false;
    }

    /// <summary>
    /// Every action not listed falls through to the storage dentist's method, so any new BeatAction
    /// must get its own arm here.
    /// </summary>
    private static string MethodOf(BeatAction action) => action switch
    {
        BeatAction.Dumpster => nameof(DumpsterMonster.SetPosition),
        BeatAction.Ambulance => nameof(CurrentDayManager.Rpc_EnableAmbulance),
        BeatAction.Pubert => nameof(CurrentDayManager.Rpc_EnablePubert),
        BeatAction.Thief => nameof(CurrentDayManager.SpawnThief),
        BeatAction.PumpsDoppel => nameof(CurrentDayManager.Rpc_EnableDoppelDrinkingPetrol),
        BeatAction.Nuisance => nameof(StoreManager.SpawnNuisanceNPC),
        BeatAction.CrawlingDentist => nameof(CurrentDayManager.Rpc_EnableCrawlingDentist),
        BeatAction.BathroomGuy => nameof(CurrentDayManager.Rpc_EnableBathroomGuy),
        BeatAction.ScaryTruck => nameof(CurrentDayManager.Rpc_ScaryTruck),
        _ => nameof(CurrentDayManager.Rpc_EnableDentistInStorage),
    };

    // ---- CAR timing ----------------------------------------------------

    private void BeforeSetUp(CurrentDayManager day)
    {
        // Only a night that is not yet set up has its CAR moved.
        _firstPass = day != null && !day.alreadySetUpDay;
    }

    private void AfterSetUp(CurrentDayManager day)
    {
        // A scene is moved once.
        if (!_firstPass || day == null || day.listOfOccurrences is null) return;
        if (StoryWhyNot(day, _config.GetBool("45 Story Variety", "Car Timing")) != null) return;

        int scene = day.gameObject.scene.handle;

        // Add returns false for a scene already seen, so a second SetUpDay in the same scene never
        // moves the CAR twice.
        if (!_carMovedScenes.Add(scene)) return;

        var list = day.listOfOccurrences;
        // CarTiming works on a managed copy; the game's list is changed only by the single remove
        // and insert below.
        var moved = new List<string>(list.Count);

        for (int i = 0; i < list.Count; i++)
            moved.Add(list[i]);

        int carBeat = CarTiming.Move(moved, day.curDay, false, NightSeed(day));

        // A negative beat means CarTiming left the CAR where it was.
        if (carBeat < 0) return;

        int vanilla = moved.IndexOf("CAR");

        // The vanilla index is found in the copy, which matches the game's list until this point.
        // Inserting after removing means carBeat counts positions in the list without the CAR.
        list.RemoveAt(vanilla);
        list.Insert(carBeat, "CAR");

        Log.Info($"night {day.curDay}: the car pulls in on beat {carBeat}, not {vanilla}");
    }

    private void BeforeCar(CurrentDayManager day)
    {
        // Only this dispatch is seeded, and only when the gates pass.
        if (day == null || day.curDay == 4 || day.curDay >= 13) return;
        if (StoryWhyNot(day, _config.GetBool("45 Story Variety", "Car Timing")) != null) return;

        // The count is per scene, so every night's picks start from the first.
        int scene = day.gameObject.scene.handle;

        // The counter resets on a new scene, so the first car of every night draws from stream
        // "car pick 1" and replays identically.
        if (scene != _carScene)
        {
            _carScene = scene;
            _carsTonight = 0;
        }

        _carsTonight++;

        // The shared Random state is saved before reseeding, and UnseedCar puts it back once
        // SpawnCar returns.
        _heldState = UnityEngine.Random.state;
        UnityEngine.Random.InitState(StorySeed.ForUnity(StorySeed.Stream(NightSeed(day), "car pick " + _carsTonight)));
        _carSeeded = true;
    }

    private void UnseedCar()
    {
        // Restores only if BeforeCar seeded, so skipped dispatches never overwrite the game's
        // Random state.
        if (!_carSeeded) return;
        UnityEngine.Random.state = _heldState;
        _carSeeded = false;
    }

    // ---- patches -------------------------------------------------------

    [HarmonyPatch(typeof(CurrentDayManager), nameof(CurrentDayManager.PlayNextOccurence))]
    internal static class StepPatch
    {
        /// <summary>
        /// Runs last among prefixes and clears first among postfixes, so other mods' prefixes and
        /// postfixes run outside the hold window.
        /// </summary>
        [HarmonyPriority(Priority.Last)]
        private static void Prefix(CurrentDayManager __instance)
        {
            if (_live is not null && GameRefs.IsHost) _live.BeforeStep(__instance);
        }

        [HarmonyPriority(Priority.First)]
        private static void Postfix() => _live?.AfterStep();
    }

    [HarmonyPatch(typeof(CurrentDayManager), nameof(CurrentDayManager.SetUpDay))]
    internal static class NightBuiltPatch
    {
        private static void Prefix(CurrentDayManager __instance) => _live?.BeforeSetUp(__instance);

        private static void Postfix(CurrentDayManager __instance)
        {
            // The car is moved only on the host, but BeforeSetUp runs everywhere to keep
            // _firstPass current.
            if (GameRefs.IsHost) _live?.AfterSetUp(__instance);
        }
    }

    [HarmonyPatch(typeof(CurrentDayManager), nameof(CurrentDayManager.SpawnCar))]
    internal static class CarPatch
    {
        /// <summary>
        /// Seeds before any other prefix draws, and restores only after every other postfix, so all
        /// of SpawnCar's draws come from the seeded stream.
        /// </summary>
        [HarmonyPriority(Priority.First)]
        private static void Prefix(CurrentDayManager __instance)
        {
            if (_live is not null && GameRefs.IsHost) _live.BeforeCar(__instance);
        }

        [HarmonyPriority(Priority.Last)]
        private static void Postfix() => _live?.UnseedCar();
    }

    [HarmonyPatch(typeof(DumpsterMonster), nameof(DumpsterMonster.SetPosition))]
    internal static class DumpsterPatch
    {
        /// <summary>
        /// The dumpster position is passed as the argument, though only dentist steps compare
        /// arguments in Let.
        /// </summary>
        private static bool Prefix(int pos) =>
            _live is null || _live.Let(BeatAction.Dumpster, pos);
    }

    [HarmonyPatch(typeof(CurrentDayManager), "Rpc_EnableAmbulance")]
    internal static class AmbulancePatch
    {
        private static bool Prefix(CurrentDayManager __instance) =>
            __instance.InvokeRpc || _live is null || _live.Let(BeatAction.Ambulance);
    }

    [HarmonyPatch(typeof(CurrentDayManager), "Rpc_EnablePubert")]
    internal static class PubertPatch
    {
        private static bool Prefix(CurrentDayManager __instance) =>
            __instance.InvokeRpc || _live is null || _live.Let(BeatAction.Pubert);
    }

    [HarmonyPatch(typeof(CurrentDayManager), nameof(CurrentDayManager.SpawnThief))]
    internal static class ThiefPatch
    {
        private static bool Prefix() => _live is null || _live.Let(BeatAction.Thief);
    }

    [HarmonyPatch(typeof(CurrentDayManager), "Rpc_EnableDoppelDrinkingPetrol")]
    internal static class PumpsPatch
    {
        private static bool Prefix(CurrentDayManager __instance) =>
            __instance.InvokeRpc || _live is null || _live.Let(BeatAction.PumpsDoppel);
    }

    [HarmonyPatch(typeof(StoreManager), nameof(StoreManager.SpawnNuisanceNPC))]
    internal static class NuisancePatch
    {
        private static bool Prefix() => _live is null || _live.Let(BeatAction.Nuisance);
    }

    [HarmonyPatch(typeof(CurrentDayManager), "Rpc_EnableCrawlingDentist")]
    internal static class CrawlingDentistPatch
    {
        private static bool Prefix(CurrentDayManager __instance) =>
            __instance.InvokeRpc || _live is null || _live.Let(BeatAction.CrawlingDentist);
    }

    [HarmonyPatch(typeof(CurrentDayManager), "Rpc_EnableBathroomGuy")]
    internal static class BathroomPatch
    {
        private static bool Prefix(CurrentDayManager __instance) =>
            __instance.InvokeRpc || _live is null || _live.Let(BeatAction.BathroomGuy);
    }

    [HarmonyPatch(typeof(CurrentDayManager), "Rpc_ScaryTruck")]
    internal static class TruckPatch
    {
        private static bool Prefix(CurrentDayManager __instance) =>
            __instance.InvokeRpc || _live is null || _live.Let(BeatAction.ScaryTruck);
    }

    [HarmonyPatch(typeof(CurrentDayManager), "Rpc_EnableDentistInStorage")]
    internal static class StoragePatch
    {
        private static bool Prefix(CurrentDayManager __instance) =>
            __instance.InvokeRpc || _live is null || _live.Let(BeatAction.DentistInStorage);
    }
}
