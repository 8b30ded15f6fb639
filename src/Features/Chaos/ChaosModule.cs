/*
 * Runs chaos mode for a save slot, host-driven. Harmony patches write or clear a per-slot
 * PlayerPrefs marker when a save is created or reset. On each SetUpDay, the prefix decides chaos
 * from that marker and the postfix plans the night's waves. The host broadcasts the on/off state
 * over the channel and tells late joiners, while guests only apply what they receive. A slow tick
 * opens waves as the night's occurrences advance and queues each wave's acts by time offset. It
 * then performs at most one due act per interval, checking the store floor before acting.
 */
using System;
using System.Collections.Generic;
using Fusion;
using HarmonyLib;
using Il2CppInterop.Runtime;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using Overtime.Config;
using Overtime.Core;
using Overtime.Features.Polish;
using Overtime.Features.Story;
using Overtime.Logic;
using Overtime.Net;
using UnityEngine;

namespace Overtime.Features.Chaos;

/// <summary>
/// Chaos night: on a chaos save the host plans waves for each night. The
/// threats can open early, and the store fills with shoppers, the odd
/// nuisance, rats, a roach, the puberts (Pubert only when he is alive), a
/// thief and the troublemakers.
/// </summary>
internal sealed class ChaosModule : ModuleBase
{
    /// <summary>
    /// Seconds between checks of wave progress; Waves runs at most this often from Tick.
    /// </summary>
    private const float LookEvery = 0.25f;
    /// <summary>
    /// Minimum gap in seconds between two acts, so acts due at the same moment still go one by one,
    /// at least 0.1 s apart.
    /// </summary>
    private const float ActEvery = 0.1f;
    /// <summary>
    /// The occurrence token that ends the day; DayOver compares it ordinally against the tokens
    /// already spent.
    /// </summary>
    private const string EndDayToken = "END DAY";

    /// <summary>
    /// The applied instance, reached by the static patches; null before Apply and after Revert, so
    /// the patches then do nothing.
    /// </summary>
    private static ChaosModule _live;

    private readonly OvertimeConfig _config;
    /// <summary>
    /// Held so that Revert removes the same delegates that Apply added.
    /// </summary>
    private readonly Action _tick;
    private readonly Action<PlayerRef> _greeted;
    private readonly Action _closed;

    private ChannelModule _channel;

    /// <summary>
    /// The planned night; null until Built plans one and after the session closes, and Tick idles
    /// while it is null.
    /// </summary>
    private ChaosNight _night;
    /// <summary>
    /// Together with _scene and a non-null _night, identifies the planned night, so a repeated
    /// SetUpDay for the same day and scene keeps the plan and its progress.
    /// </summary>
    private int _nightNumber = -1;
    private int _scene;
    /// <summary>
    /// Index into _night.Waves of the next wave to open; waves open strictly in order.
    /// </summary>
    private int _nextWave;
    /// <summary>
    /// Far in the past, so the first wave is not held back by the 40-second gap between waves.
    /// </summary>
    private float _lastWaveAt = -1000f;

    /// <summary>
    /// Pending acts, kept sorted by due time (Time.time); Tick only ever takes the front entry.
    /// </summary>
    private readonly List<(float when, ChaosActKind kind, int wave)> _due = new List<(float, ChaosActKind, int)>();
    /// <summary>
    /// Per-kind counts of acts that went, and per-reason counts of refusals; both are cleared for
    /// each new night.
    /// </summary>
    private readonly Dictionary<ChaosActKind, int> _done = new Dictionary<ChaosActKind, int>();
    private readonly Dictionary<string, int> _skipped = new Dictionary<string, int>(StringComparer.Ordinal);
    /// <summary>
    /// Scene for which the "Chaos Tonight" line was shown, so it appears once per scene even if the
    /// night is replanned.
    /// </summary>
    private int _toldScene = -1;

    private float _nextLook;
    private float _nextAct;

    public ChaosModule(OvertimeConfig config)
        : base("Chaos")
    {
        _config = config;
        _tick = Tick;
        _greeted = OnGreeted;
        _closed = OnClosed;
    }

    protected override IEnumerable<Type> PatchTypes => new[]
    {
        typeof(ModeScreenPatch),
        typeof(SlotLabelPatch),
        typeof(NewSavePatch),
        typeof(SlotResetPatch),
        typeof(MainMenuPatch),
        typeof(NightChoosePatch),
        typeof(NightBuiltPatch),
        typeof(NuisancePickPatch)
    };

    /// <summary>
    /// Throws unless the channel module is already live, so it must be applied before this one;
    /// _live is set last, after every hook is in place.
    /// </summary>
    protected override void Apply()
    {
        _channel = ChannelModule.Live;
        if (_channel == null)
        {
            throw new InvalidOperationException("the channel is not loaded");
        }

        ChaosState.Bind(_config);
        _channel.Handle(WireMessageId.Chaos, OnMessage);
        _channel.GuestGreeted += _greeted;
        _channel.SessionClosed += _closed;
        OvertimeDriver.AddSlow(_tick);
        _live = this;
    }

    protected override void Revert()
    {
        // Turning chaos off here makes every setting read its normal value again once the module
        // is gone.
        _channel?.Forget(WireMessageId.Chaos);
        if (_channel != null)
        {
            _channel.GuestGreeted -= _greeted;
            _channel.SessionClosed -= _closed;
        }

        OvertimeDriver.RemoveSlow(_tick);
        ChaosState.Set(false);
        _live = null;
    }

    /// <summary>
    /// Write or clear the chaos marker for the slot that was just created.
    /// </summary>
    private static void OnNewSave(SaveFileManager screen, bool endlessMode)
    {
        // curSaveFileCreating is the slot being confirmed; the marker key is derived from it.
        if (screen == null)
        {
            return;
        }

        int slot = screen.curSaveFileCreating;
        string key = ChaosSlot.Key(slot);
        // Otherwise a marker left by an earlier chaos save in this slot is deleted, so a plain
        // save never inherits chaos; Save runs in both cases.
        if (ChaosSlot.WritesMarker(ChaosMenu.Armed, endlessMode))
        {
            PlayerPrefs.SetInt(key, 1);
            _live?.Log.Info($"slot {slot.ToString(System.Globalization.CultureInfo.InvariantCulture)} is a new chaos save (an endless save to the game)");
        }
        else if (PlayerPrefs.HasKey(key))
        {
            PlayerPrefs.DeleteKey(key);
        }

        PlayerPrefs.Save();
    }

    /// <summary>Reset deletes the save, so it deletes the marker with it.</summary>
    private static void OnSlotReset(int slot)
    {
        // Save is called only when a marker was actually removed.
        string key = ChaosSlot.Key(slot);
        if (PlayerPrefs.HasKey(key))
        {
            PlayerPrefs.DeleteKey(key);
            PlayerPrefs.Save();
        }
    }

    /// <summary>
    /// Decide chaos mode for the night, before the day sets itself up:
    /// from the slot's own marker.
    /// </summary>
    private void Choose(CurrentDayManager day)
    {
        // Only the host decides; guests learn the state through OnMessage.
        if (day == null || !GameRefs.IsHost)
        {
            return;
        }

        bool on = ChaosState.IsChaosSlot(SaveManager.CurrentSaveSlot);
        // Only a change is logged and broadcast, so repeated SetUpDay calls on the same save send
        // nothing.
        if (on != ChaosState.On)
        {
            ChaosState.Set(on);
            Log.Info(on
                ? "a chaos save: every setting chaos names reads its chaos value this session"
                : "not a chaos save");
            _channel?.Broadcast(WireMessageId.Chaos, ChaosMessage.Encode(on));
        }
    }

    private void OnGreeted(PlayerRef player)
    {
        // Nothing is sent while chaos is off; a guest joining a chaos game gets the on state
        // directly.
        if (!GameRefs.IsHost || !ChaosState.On)
        {
            return;
        }

        _channel.SendToPlayer(player, WireMessageId.Chaos, ChaosMessage.Encode(true));
    }

    private void OnMessage(int sender, byte[] payload)
    {
        // The host ignores these messages; a guest drops payloads that fail to decode and ones
        // that repeat its current state.
        if (GameRefs.IsHost
            || !ChaosMessage.TryDecode(payload, out bool on)
            || on == ChaosState.On)
        {
            return;
        }

        ChaosState.Set(on);
        Log.Info(on
            ? "the host is playing a chaos save"
            : "the host's save is not a chaos save");
    }

    /// <summary>A left or crashed host: the next save they open says.</summary>
    private void OnClosed()
    {
        // With the plan and queue dropped, Tick returns early until Built plans a new night.
        ChaosState.Set(false);
        _night = null;
        _due.Clear();
    }

    private void Built(CurrentDayManager day)
    {
        // Plans nothing while the day reports it is still waiting on a network spawn.
        if (day == null || !GameRefs.IsHost || day._waitingOnNetworkSpawn || !ChaosState.On)
        {
            return;
        }

        int scene = day.gameObject.scene.handle;
        if (day.curDay == _nightNumber && scene == _scene && _night != null)
        {
            return;
        }

        SaveManager save = SaveManager.Instance;
        int slot = SaveManager.CurrentSaveSlot;
        _nightNumber = day.curDay;
        _scene = scene;
        // The seed is built from the save's seed, the slot and the night number, then split into a
        // "chaos" stream.
        _night = ChaosWaves.Plan(new ChaosWaveInputs
        {
            Seed = StorySeed.Stream(StorySeed.For(StoryVarietyModule.SaveSeed(save), slot, _nightNumber), "chaos"),
            Night = _nightNumber,
            Crew = Crew()
        });
        // Progress, the queue and the counts all restart for the new night.
        _nextWave = 0;
        _lastWaveAt = -1000f;
        _due.Clear();
        _done.Clear();
        _skipped.Clear();

        ThreatBook.Tonight(day);

        Log.Info(ChaosWaves.Describe(_night) + (_night.TroublemakerNight ? ", a troublemaker night" : string.Empty));
        Diagnostics.Marker("chaos " + ChaosWaves.Describe(_night));

        // The "Chaos Tonight" line is shown once per scene handle.
        if (_toldScene != scene)
        {
            _toldScene = scene;
            HistoryLines.Show("Overtime", ChaosMenu.Words("Chaos Tonight"));
        }
    }

    private void Tick()
    {
        if (_night == null || !ChaosState.On || !GameRefs.IsHost)
        {
            return;
        }

        float now = Time.time;
        CurrentDayManager day = CurrentDayManager.Instance;
        StoreManager store = StoreManager.Instance;
        // A day number that no longer matches the plan halts the tick until Built plans the new
        // night.
        if (day == null || store == null || day.curDay != _nightNumber)
        {
            return;
        }

        if (now >= _nextLook)
        {
            _nextLook = now + LookEvery;
            Waves(day, now);
        }

        // One act per tick at most, and only once ActEvery has passed. For example, three acts due
        // at the same moment run roughly at now, now+0.1 and now+0.2, depending on the tick rate.
        if (_due.Count > 0 && now >= _nextAct && _due[0].when <= now)
        {
            (float when, ChaosActKind kind, int wave) = _due[0];
            _due.RemoveAt(0);
            _nextAct = now + ActEvery;
            Act(day, store, kind, wave);
        }
    }

    /// <summary>Open the waves this night has reached, and schedule what they hold.</summary>
    private void Waves(CurrentDayManager day, float now)
    {
        // Progress is the share of occurrences spent. For example, curOccurrence 3 of 12 tokens
        // gives 0.25.
        Il2CppSystem.Collections.Generic.List<string> tokens = day.listOfOccurrences;
        int total = tokens?.Count ?? 0;
        if (total == 0)
        {
            return;
        }

        double share = (double)day.curOccurrence / total;
        // Threats open once the share reaches ThreatsFromShare, whether or not any wave has
        // opened.
        if (share >= _night.ThreatsFromShare)
        {
            OpenThreats(day, "the night got as far as the threat waves");
        }

        // The next wave waits while every wave is already out, a hunt is running, the day is over,
        // or fewer than 40 seconds have passed since the last wave.
        if (_nextWave >= _night.Waves.Count
            || Hunting()
            || DayOver(day, tokens)
            || now - _lastWaveAt < 40d)
        {
            return;
        }

        ChaosWave wave = _night.Waves[_nextWave];
        // The wave opens only once progress reaches its own share. With Share 0.5 and 12 tokens,
        // it opens at curOccurrence 6 or later.
        if (share < wave.Share)
        {
            return;
        }

        _nextWave++;
        _lastWaveAt = now;
        foreach (ChaosAct act in wave.Acts)
        {
            // Each act is due at the opening time plus its offset.
            _due.Add((now + (float)act.Offset, act.Kind, wave.Number));
        }

        // Re-sorting keeps the queue ordered when new acts fall between older ones still pending.
        _due.Sort((a, b) => a.when.CompareTo(b.when));
        Log.Info($"night {_nightNumber}: chaos wave {wave.Number} of {_night.Waves.Count}, {wave.Acts.Count} things at once");

        if (wave.ThreatsOpen)
        {
            OpenThreats(day, $"wave {wave.Number}");
        }
    }

    /// <summary>
    /// Idempotent, and it logs only the transition.
    /// </summary>
    private void OpenThreats(CurrentDayManager day, string why)
    {
        // Returns at once if the ledger already has chaos threats open, so repeated calls change
        // and log nothing.
        ThreatLedger ledger = ThreatBook.Tonight(day);
        if (ledger.ChaosThreatsOpen)
        {
            return;
        }

        ledger.OpenChaosThreats();
        Log.Info($"night {_nightNumber}: the real threats can come now ({why})");
    }

    /// <summary>Do one thing, against the floor as it is now; skip it if it will not work.</summary>
    private void Act(CurrentDayManager day, StoreManager store, ChaosActKind kind, int wave)
    {
        // A snapshot of the store taken at the moment of acting, not when the wave opened.
        var floor = new ChaosFloor
        {
            Browsers = store.currentBrowsingNPCs?.Count ?? 0,
            Nuisances = store.currentNuisanceNPCs?.Count ?? 0,
            HuntRunning = Hunting(),
            SpawnsClosed = !store.allowedToSpawnBrowsingNPCs,
            DayOver = DayOver(day, day.listOfOccurrences)
        };

        // WhyNot checks the act against the floor and crew first; only if it raises no objection
        // does Do run, and Do can still refuse. Null from both means the act went.
        string refusal = ChaosWaves.WhyNot(kind, floor, Crew());
        refusal ??= Do(day, store, kind);

        if (refusal != null)
        {
            // Refusals are counted by reason text and logged only at verbose level.
            _skipped[refusal] = _skipped.TryGetValue(refusal, out int seen) ? seen + 1 : 1;
            Log.Verbose($"chaos wave {wave}: no {ChaosWaves.Name(kind)}, {refusal}");
            return;
        }

        _done[kind] = _done.TryGetValue(kind, out int count) ? count + 1 : 1;
    }

    /// <summary>The act itself; null when it went, the reason when it did not.</summary>
    private string Do(CurrentDayManager day, StoreManager store, ChaosActKind kind)
    {
        switch (kind)
        {
            case ChaosActKind.Browser:
                return Shopper(store);

            case ChaosActKind.Nuisance:
                return Nuisance(store);

            case ChaosActKind.Rats:
                EventManager events = EventManager.Instance;
                if (events == null)
                {
                    return "no event manager";
                }

                // The rats act spawns two rats.
                for (int i = 0; i < 2; i++)
                {
                    events.SpawnRat();
                }

                return null;

            case ChaosActKind.Roach:
                if (EventManager.Instance == null)
                {
                    return "no event manager";
                }

                EventManager.Instance.SpawnRoach();
                return null;

            case ChaosActKind.PubertAll:
                if (!PubertFree())
                {
                    return "Pubert is dead in this save";
                }

                // The all-puberts act passes three values to Rpc_EnablePubert; the bike act below
                // passes only 9.
                day.Rpc_EnablePubert(4);
                day.Rpc_EnablePubert(6);
                day.Rpc_EnablePubert(9);
                return null;

            case ChaosActKind.PubertBike:
                if (!PubertFree())
                {
                    return "Pubert is dead in this save";
                }

                day.Rpc_EnablePubert(9);
                return null;

            case ChaosActKind.Thief:
                day.SpawnThief();
                return null;

            default:
                // Every kind not listed above goes to the troublemakers wave.
                return Troublemakers(day, store);
        }
    }

    /// <summary>A shopper, spawned at a store spawn point and added to the store's list.</summary>
    private static string Shopper(StoreManager store)
    {
        // Picks a random prefab and spawn point; the integer Random.Range excludes its upper
        // bound, so both indices stay in range.
        Il2CppSystem.Collections.Generic.List<GameObject> prefabs = store.allBrowsingNpcs;
        Il2CppArrayBase<Transform> points = store.npcSpawnPoints;
        FusionNetworkManager network = FusionNetworkManager.Instance;
        if (prefabs == null || prefabs.Count == 0
            || points == null || points.Length == 0
            || network == null
            || store.currentBrowsingNPCs == null)
        {
            return "the store has no shoppers to send";
        }

        GameObject prefab = prefabs[UnityEngine.Random.Range(0, prefabs.Count)];
        NetworkObject nob = prefab == null ? null : prefab.GetComponent<NetworkObject>();
        Transform point = points[UnityEngine.Random.Range(0, points.Length)];
        if (nob == null || point == null)
        {
            return "the store has no shoppers to send";
        }

        NetworkObject spawned = network.SpawnItem(nob, point.position, Quaternion.identity, null);
        var npc = spawned == null ? null : spawned.GetComponent<RegularBrowsingNPC>();
        // A spawned object without a RegularBrowsingNPC is destroyed again, so nothing untracked
        // is left on the floor.
        if (npc == null)
        {
            if (spawned != null)
            {
                network.DestroyItem(spawned.gameObject);
            }

            return "a shopper came up without its body";
        }

        // Added to currentBrowsingNPCs so the store counts the shopper with its own.
        store.currentBrowsingNPCs.Add(npc);
        return null;
    }

    private static string Nuisance(StoreManager store)
    {
        int browsers = store.allBrowsingNpcs?.Count ?? 0;
        int nuisances = store.allNuisanceNpcs?.Count ?? 0;
        if (nuisances == 0)
        {
            return "the store has no nuisances to send";
        }

        // The store's browsing index is set through ChaosDial.SafeNuisanceIndex from the two
        // counts, before SpawnNuisanceNPC is called.
        store.curBrowsingNpcIndex = ChaosDial.SafeNuisanceIndex(store.curBrowsingNpcIndex, browsers, nuisances);
        store.SpawnNuisanceNPC();
        return null;
    }

    /// <summary>
    /// The game's own troublemakers moment, its night 13 wave, on a chaos night.
    /// </summary>
    private string Troublemakers(CurrentDayManager day, StoreManager store)
    {
        int browsers = store.allBrowsingNpcs?.Count ?? 0;
        int nuisances = store.allNuisanceNpcs?.Count ?? 0;
        // Requires more nuisances than min(13, browsers - 1). For example, 20 browsers and 13
        // nuisances gives min 13, so 13 is refused and 14 passes; with 5 browsers, 5 nuisances are
        // enough.
        if (browsers == 0 || nuisances <= Math.Min(13, browsers - 1))
        {
            return "the store has too few nuisances for the whole wave";
        }

        // The index is set to -1 before the RPC fires the wave.
        store.curBrowsingNpcIndex = -1;
        Log.Info($"night {_nightNumber}: the troublemakers, the game's own night 13 wave");
        day.Rpc_NuisanceEvent();
        return null;
    }

    private static bool PubertFree()
    {
        // Reads the slot number followed by "PubertKilled"; a missing key reads as 0, so Pubert
        // counts as free unless the value is 1.
        return PlayerPrefs.GetInt(SaveManager.CurrentSaveSlot.ToString(System.Globalization.CultureInfo.InvariantCulture) + "PubertKilled", 0) != 1;
    }

    private static bool Hunting()
    {
        HuntManager hunt = GameRefs.Hunt;
        return hunt != null && hunt.huntInProgress;
    }

    private static bool DayOver(CurrentDayManager day, Il2CppSystem.Collections.Generic.List<string> tokens)
    {
        // With no token list, the day counts as over.
        if (tokens == null)
        {
            return true;
        }

        // The cues are spent in order; once END DAY is spent the day is over.
        int at = day.curOccurrence;
        // Only spent tokens, those at indexes below curOccurrence, are scanned. For tokens [A, END
        // DAY, B], curOccurrence 2 finds END DAY and the day is over; curOccurrence 1 scans only
        // A.
        for (int i = 0; i < tokens.Count && i < at; i++)
        {
            if (string.Equals(tokens[i], EndDayToken, StringComparison.Ordinal))
            {
                return true;
            }
        }

        // The day is also over once every token is spent.
        return at >= tokens.Count;
    }

    /// <summary>The crew as the hunt budget counts it: players, or the store's own seats.</summary>
    private static int Crew()
    {
        StoreManager store = StoreManager.Instance;
        SessionInfo session = GameRefs.Runner?.SessionInfo;
        // The session's player count is used only when the session info is valid, otherwise 0; the
        // seat count is 0 without a store. HuntBudget.Crew combines the two.
        return HuntBudget.Crew(
            session is { IsValid: true } ? session.PlayerCount : 0,
            store == null || store.playerMans == null ? 0 : store.playerMans.Count);
    }

    /// <summary>
    /// Mark the empty nuisance slots as taken for the one pick; the returned
    /// list is what gives them back afterwards.
    /// </summary>
    private static List<int> HideEmpty()
    {
        // Returns null when there is no manager, busy list or animation array; the postfix then
        // gives nothing back.
        NuisanceCustomerManager manager = NuisanceCustomerManager.Instance;
        Il2CppSystem.Collections.Generic.List<int> busy = manager == null ? null : manager.nuisancesAlreadyBeingDone;
        Il2CppArrayBase<string> animations = manager == null ? null : manager.nuisanceAnimations;
        if (busy == null || animations == null)
        {
            return null;
        }

        // The game's animations and busy indexes are copied into managed arrays for ChaosDial.
        var all = new string[animations.Length];
        for (int i = 0; i < all.Length; i++)
        {
            all[i] = animations[i];
        }

        var taken = new List<int>();
        for (int i = 0; i < busy.Count; i++)
        {
            taken.Add(busy[i]);
        }

        // The indexes ChaosDial picks are added to the game's busy list, and exactly these are
        // returned for ShowEmpty to remove.
        var hidden = new List<int>(ChaosDial.HideEmptyNuisances(all, taken));
        foreach (int pose in hidden)
        {
            busy.Add(pose);
        }

        return hidden;
    }

    private static void ShowEmpty(List<int> hidden)
    {
        Il2CppSystem.Collections.Generic.List<int> busy = NuisanceCustomerManager.Instance?.nuisancesAlreadyBeingDone;
        if (hidden == null || busy == null)
        {
            return;
        }

        // Removes only the indexes HideEmpty added, leaving slots the game marked itself
        // untouched.
        foreach (int pose in hidden)
        {
            busy.Remove(pose);
        }
    }

    #region Patches

    /// <summary>
    /// Shows the chaos choice on the new-save screen.
    /// </summary>
    [HarmonyPatch(typeof(SaveFileManager), nameof(SaveFileManager.CreateNewSave))]
    internal static class ModeScreenPatch
    {
        private static void Postfix(SaveFileManager __instance) => ChaosMenu.Show(__instance);
    }

    /// <summary>
    /// Labels the slots each time the save values load.
    /// </summary>
    [HarmonyPatch(typeof(SaveFileManager), nameof(SaveFileManager.LoadAllSaveFileValues))]
    internal static class SlotLabelPatch
    {
        private static void Postfix(SaveFileManager __instance) => ChaosMenu.Label(__instance);
    }

    [HarmonyPatch(typeof(SaveFileManager), nameof(SaveFileManager.ConfirmCreateNewSave))]
    internal static class NewSavePatch
    {
        private static void Postfix(SaveFileManager __instance, bool endlessMode) => OnNewSave(__instance, endlessMode);
    }

    /// <summary>
    /// __0 is ResetSave's first argument, taken as the slot number.
    /// </summary>
    [HarmonyPatch(typeof(SaveSystem), nameof(SaveSystem.ResetSave))]
    internal static class SlotResetPatch
    {
        private static void Postfix(int __0) => OnSlotReset(__0);
    }

    /// <summary>
    /// Back at the main menu, chaos is off until a save says otherwise.
    /// </summary>
    [HarmonyPatch(typeof(MainMenu), nameof(MainMenu.Start))]
    internal static class MainMenuPatch
    {
        private static void Postfix() => ChaosState.Set(false);
    }

    /// <summary>Before the day sets itself up.</summary>
    [HarmonyPatch(typeof(CurrentDayManager), nameof(CurrentDayManager.SetUpDay))]
    internal static class NightChoosePatch
    {
        /// <summary>
        /// Runs ahead of other prefixes on SetUpDay, so chaos is decided before anything reads it
        /// for the day.
        /// </summary>
        [HarmonyPriority(Priority.First)]
        private static void Prefix(CurrentDayManager __instance) => _live?.Choose(__instance);
    }

    /// <summary>After the day is set up.</summary>
    [HarmonyPatch(typeof(CurrentDayManager), nameof(CurrentDayManager.SetUpDay))]
    internal static class NightBuiltPatch
    {
        private static void Postfix(CurrentDayManager __instance) => _live?.Built(__instance);
    }

    /// <summary>
    /// On the host of a chaos save, the empty nuisance slots are hidden for
    /// the pick and given back after it.
    /// </summary>
    [HarmonyPatch(typeof(NuisanceCustomer), nameof(NuisanceCustomer.SelectNuisanceType))]
    internal static class NuisancePickPatch
    {
        /// <summary>
        /// __state carries the hidden list from prefix to postfix; it is null off chaos or on a
        /// guest, and ShowEmpty then does nothing.
        /// </summary>
        private static void Prefix(out List<int> __state)
            => __state = ChaosState.On && GameRefs.IsHost ? HideEmpty() : null;

        private static void Postfix(List<int> __state) => ShowEmpty(__state);
    }

    #endregion
}
