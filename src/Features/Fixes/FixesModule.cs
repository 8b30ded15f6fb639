/*
 * Each fix is a Harmony patch that checks a static on/off flag before it does anything, so a fix
 * that is switched off leaves the game's own method to run. ReadSwitches sets every flag from one
 * of two master switches together with that fix's own key, and it runs again whenever any watched
 * key changes. Apply reads the switches, hooks the join and leave events, starts the long-running
 * helpers and then sets _live. Revert undoes all of this and clears the shared helpers. Patches
 * reach the module only through _live, for logging and for the scene-ready reset, so while it is
 * null they skip both.
 */
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using Overtime.Config;
using Overtime.Core;
using Overtime.Logic;
using UnityEngine;

namespace Overtime.Features.Fixes;

/// <summary>
/// small corrections, each on its own switch so a player can turn off the one that disagrees with how
/// they play
/// </summary>
internal sealed class FixesModule : ModuleBase
{
    /// <summary>
    /// set only by ReadSwitches, and each one is a master switch ANDed with the fix's own key, so
    /// every flag reads false until Apply has run
    /// </summary>
    internal static bool KeybindCacheOn { get; private set; }
    internal static bool CountdownRateOn { get; private set; }
    internal static bool CountingClampOn { get; private set; }
    internal static bool InteractRetryOn { get; private set; }
    internal static bool ShelfReleaseOn { get; private set; }
    internal static bool QuitWatchdogOn { get; private set; }
    internal static bool RestockRaceOn { get; private set; }
    internal static bool SplashTimingOn { get; private set; }
    internal static bool SplashVideoOn { get; private set; }
    internal static bool RunInBackgroundOn { get; private set; }
    internal static bool SavedVolumeOn { get; private set; }
    internal static bool MissingTextOn { get; private set; }
    internal static bool StallWatchOn { get; private set; }
    internal static bool ReportCountOn { get; private set; }
    internal static bool PlayerListOnJoinOn { get; private set; }
    internal static bool TutorialGateOn { get; private set; }
    internal static bool CarComputerReleaseOn { get; private set; }
    internal static bool QuestionPauseOn { get; private set; }
    internal static bool VideoBackOn { get; private set; }
    internal static bool GuestHostRpcsOn { get; private set; }
    internal static bool ShotSpeakerGuardOn { get; private set; }
    internal static bool ReportCloseGuardOn { get; private set; }
    internal static bool LeavingCustomerGuardOn { get; private set; }
    internal static bool OtherCustomerExitOn { get; private set; }
    internal static bool HostLeftMessageOn { get; private set; }
    internal static bool MicPickerQuietOn { get; private set; }
    internal static bool SubtitleEndHoldOn { get; private set; }
    internal static bool InteractionInputOn { get; private set; }
    internal static bool StuckWatchOn { get; private set; }
    internal static bool MissionItemsBackOn { get; private set; }
    internal static bool FlashlightPickupGuardOn { get; private set; }

    /// <summary>
    /// shared helpers that last as long as the process; they are static so the static patch classes
    /// can reach them, and Revert and OnSceneReady clear them instead of replacing them
    /// </summary>
    internal static KeyCodeCache Keybinds { get; } = new KeyCodeCache();
    internal static InteractReplay Interacts { get; } = new InteractReplay();
    internal static RestockTopUp Restock { get; } = new RestockTopUp();
    internal static NightStallMonitor Stalls { get; } = new NightStallMonitor();
    internal static ReportCount Report { get; } = new ReportCount();
    internal static JoinCatchUp Joins { get; } = new JoinCatchUp();
    internal static LockReleases Locks { get; } = new LockReleases();
    internal static StuckWatchdog Watchdog { get; } = new StuckWatchdog();
    internal static MissionItems Missions { get; } = new MissionItems();

    /// <summary>
    /// the keys under "20 Bug Fixes" that trigger a reread; ReadSwitches reads its detail keys
    /// whether or not they are listed here, but a key missing from this list would only take effect
    /// when some other watched key changed
    /// </summary>
    private static readonly string[] Switches = ["Keybind Lookup Cache", "Countdown Text Rate", "Counting Script Clamp", "Splash Timing", "Splash Video", "Run In Background", "Saved Volume At Start", "Interact Retry Queue", "Shelf Release", "Quit Watchdog", "Restock Race", "Missing Text Fallback", "Night Stall Watch", "Report Player Count", "Player List On Join", "Tutorial Gate", "Car Computer Release", "Question Pause", "Video Back Button", "Guest Host Rpcs", "Shot Speaker Guard", "Report Close Guard", "Leaving Customer Guard", "Other Customer Exit", "Host Left Message", "Mic Picker Quiet", "Subtitle End Hold", "Interaction Controls After Talk", "Stuck Watch", "Mission Items Come Back", "Flashlight Pickup Guard"];

    /// <summary>
    /// set as the last step of Apply and cleared in Revert; every patch uses ?. on it, so logging
    /// and scene resets stop while the module is off
    /// </summary>
    private static FixesModule? _live;
    private readonly OvertimeConfig _config;

    public FixesModule(OvertimeConfig config) : base("Fixes")
    {
        _config = config;
    }

    protected override IEnumerable<System.Type> PatchTypes =>
    [
        typeof(InventoryKeybindPatch), typeof(PlayerKeybindPatch),
        typeof(RatCountdownPatch), typeof(RoachCountdownPatch), typeof(CountingScriptPatch),
        typeof(SplashTimingPatch), typeof(SplashVideoPatch), typeof(SplashPreparedOncePatch), typeof(SavedVolumePatch),
        typeof(VentInteractPatch), typeof(TrashInteractPatch), typeof(IdCardInteractPatch), typeof(GunCaseInteractPatch), typeof(ShelfReleasePatch),
        typeof(QuitWatchdog.MenuQuitPatch), typeof(QuitWatchdog.EndQuitPatch),
        typeof(ShelfQueuePatch), typeof(ShelfPlacePatch), typeof(ShelfTakePatch), typeof(ShelfReloadPatch),
        typeof(DialogueTextPatch), typeof(MiscTextPatch), typeof(SceneReadyPatch), typeof(ReportCountPatch), typeof(ScannerOpenedPatch), typeof(DownedPatch), typeof(DialogueExitPatch),
        typeof(AutoAdvancePatch),
        typeof(VideoBackRewire.MainMenuStartPatch),
        typeof(VanillaGuards.SpawnTokenPatch), typeof(VanillaGuards.HuntLightPatch), typeof(VanillaGuards.ChasingNathanPatch), typeof(VanillaGuards.ShotSpeakerPatch), typeof(VanillaGuards.ReportClosePatch), typeof(VanillaGuards.LeavingCustomerPatch), typeof(VanillaGuards.HostGoneLinePatch), typeof(VanillaGuards.HostLeftPatch), typeof(VanillaGuards.MicPickerPatch), typeof(DetectionIndexGuard.SendPatch), typeof(DetectionIndexGuard.ReceivePatch), typeof(EndlessHuntSpend),
        typeof(MissionItems.PickupPatch), typeof(MissionItems.PourPatch), typeof(MissionItems.FlashlightTagPatch),
    ];

    protected override void Apply()
    {
        // read once straight away so the flags are right before any change event arrives
        ReadSwitches();
        foreach (var key in Switches)
        {
            // every detail key uses the same handler, because ReadSwitches recomputes all the
            // flags at once rather than just the one that changed
            _config.Watch("20 Bug Fixes", key, ReadSwitches);
        }
        // the master switches are watched as well, since every flag depends on one of them
        _config.Watch("00 Overtime", "Bug Fixes", ReadSwitches);
        _config.Watch("00 Overtime", "Performance Fixes", ReadSwitches);

        // the guest hook is made only if the channel module is live at this moment; if it is not,
        // no join catch-up happens for this whole Apply
        var channel = Overtime.Net.ChannelModule.Live;
        if (channel != null)
        {
            channel.GuestGreeted += Joins.OnGuestReady;
        }
        else
        {
            Log.Verbose("no channel, so nothing will be caught up when somebody joins mid shift");
        }

        var late = Overtime.Features.LateJoin.LateJoinModule.Live;
        if (late != null)
        {
            late.PlayerLeft += Joins.OnPlayerLeft;
        }

        // both are started whatever the switches say
        Watchdog.Start();
        Missions.Start();

        // set last, so a patch that fires while Apply is still running sees null and does nothing
        // with the module
        _live = this;
    }

    protected override void Revert()
    {
        // mirrors Apply with the same sections, keys and handler, so each Unwatch matches the
        // Watch it undoes
        foreach (var key in Switches)
        {
            _config.Unwatch("20 Bug Fixes", key, ReadSwitches);
        }
        _config.Unwatch("00 Overtime", "Bug Fixes", ReadSwitches);
        _config.Unwatch("00 Overtime", "Performance Fixes", ReadSwitches);

        var channel = Overtime.Net.ChannelModule.Live;
        if (channel != null)
        {
            channel.GuestGreeted -= Joins.OnGuestReady;
        }
        var late = Overtime.Features.LateJoin.LateJoinModule.Live;
        if (late != null)
        {
            late.PlayerLeft -= Joins.OnPlayerLeft;
        }

        // clears the shared state so that a later Apply starts from nothing
        Keybinds.Clear();
        Interacts.Clear();
        Restock.Close();
        Stalls.Stop();
        Watchdog.Stop();
        Missions.Stop();
        _live = null;
    }

    private void ReadSwitches()
    {
        // "Performance Fixes" gates the four fixes that save work (keybind cache, countdown rate,
        // counting clamp and splash timing), and "Bug Fixes" gates the rest; for example, with Bug
        // Fixes off and Splash Video on, SplashVideoOn is false
        var bugFixes = _config.GetBool("00 Overtime", "Bug Fixes");
        var performance = _config.GetBool("00 Overtime", "Performance Fixes");
        KeybindCacheOn = performance && Detail("Keybind Lookup Cache");
        CountdownRateOn = performance && Detail("Countdown Text Rate");
        CountingClampOn = performance && Detail("Counting Script Clamp");
        SplashTimingOn = performance && Detail("Splash Timing");
        SplashVideoOn = bugFixes && Detail("Splash Video");
        RunInBackgroundOn = bugFixes && Detail("Run In Background");
        // applied right after its flag is set, so the engine setting follows the config on every
        // reread
        ApplyRunInBackground();
        SavedVolumeOn = bugFixes && Detail("Saved Volume At Start");
        InteractRetryOn = bugFixes && Detail("Interact Retry Queue");
        ShelfReleaseOn = bugFixes && Detail("Shelf Release");
        QuitWatchdogOn = bugFixes && Detail("Quit Watchdog");
        RestockRaceOn = bugFixes && Detail("Restock Race");
        MissingTextOn = bugFixes && Detail("Missing Text Fallback");
        StallWatchOn = bugFixes && Detail("Night Stall Watch");
        ReportCountOn = bugFixes && Detail("Report Player Count");
        PlayerListOnJoinOn = bugFixes && Detail("Player List On Join");
        TutorialGateOn = bugFixes && Detail("Tutorial Gate");
        CarComputerReleaseOn = bugFixes && Detail("Car Computer Release");
        QuestionPauseOn = bugFixes && Detail("Question Pause");
        VideoBackOn = bugFixes && Detail("Video Back Button");
        GuestHostRpcsOn = bugFixes && Detail("Guest Host Rpcs");
        ShotSpeakerGuardOn = bugFixes && Detail("Shot Speaker Guard");
        ReportCloseGuardOn = bugFixes && Detail("Report Close Guard");
        LeavingCustomerGuardOn = bugFixes && Detail("Leaving Customer Guard");
        OtherCustomerExitOn = bugFixes && Detail("Other Customer Exit");
        HostLeftMessageOn = bugFixes && Detail("Host Left Message");
        MicPickerQuietOn = bugFixes && Detail("Mic Picker Quiet");
        SubtitleEndHoldOn = bugFixes && Detail("Subtitle End Hold");
        InteractionInputOn = bugFixes && Detail("Interaction Controls After Talk");
        StuckWatchOn = bugFixes && Detail("Stuck Watch");
        MissionItemsBackOn = bugFixes && Detail("Mission Items Come Back");
        FlashlightPickupGuardOn = bugFixes && Detail("Flashlight Pickup Guard");

        // switching the restock race fix off closes any tracking that is open, so an old state is
        // not picked up when the fix is switched back on
        if (!RestockRaceOn)
        {
            Restock.Close();
        }
    }

    private void ApplyRunInBackground()
    {
        // the flag is always written, so a fix that is off forces runInBackground to false instead
        // of leaving the game's value; the log fires only when the old value differed, e.g. the
        // game had it off and the fix is on
        var gameHad = Application.runInBackground;
        Application.runInBackground = RunInBackgroundOn;
        if (gameHad != RunInBackgroundOn)
        {
            Log.Info($"run in background {(RunInBackgroundOn ? "on" : "off")}, the game had it {(gameHad ? "on" : "off")}");
        }
    }

    /// <summary>
    /// reads one fix's own key in the "20 Bug Fixes" section
    /// </summary>
    private bool Detail(string key) => _config.GetBool("20 Bug Fixes", key);

    /// <summary>
    /// called from SceneReadyPatch after every scene load, whatever the switches say; it clears
    /// per-scene state so that nothing from the last scene carries into the next
    /// </summary>
    private void OnSceneReady()
    {
        Interacts.Clear();
        Restock.Close();
        RatCountdownPatch.Ticker.Reset();
        RoachCountdownPatch.Ticker.Reset();
        CountingScriptPatch.Reset();
        Locks.Forget();
        Missions.Forget();
        VanillaGuards.Reset();
        // stopped before the check below, so the monitor starts again fresh on every load of the
        // Game scene and stays off everywhere else
        Stalls.Stop();

        // only the host runs the stall monitor, and only in the scene named "Game"
        if (GameRefs.IsHost && GameRefs.ActiveSceneName == "Game")
        {
            Stalls.Start();
        }
    }

    /// <summary>
    /// added is how many more items are still to be placed after a customer took from the shelf;
    /// zero means nothing changed and nothing is logged
    /// </summary>
    private static void Restocked(int added)
    {
        if (added > 0)
        {
            _live?.Log.Info($"restock: a customer took from the shelf being stocked, {added} more to place");
        }
    }

    private static string Shown(string result, string id, string key, string table)
    {
        // the key is the fallback label, and the id stands in when the key is null or empty
        var overwritten = MissingText.Resolve(result, string.IsNullOrEmpty(key) ? id : key);
        // checked by reference: getting the very same string back from Resolve means the game's
        // text stood, so nothing is logged
        if (!ReferenceEquals(overwritten, result))
        {
            _live?.Log.Info($"no {table} text for {id} / {key}, showing the key");
        }
        return overwritten;
    }

    private static class Keybind
    {
        /// <summary>
        /// returns true with the cached code when the cache is on and the name has been seen
        /// before; the prefixes negate this, so a hit skips the game's own lookup
        /// </summary>
        public static bool Answer(string keyName, ref UnityEngine.KeyCode result)
        {
            if (!FixesModule.KeybindCacheOn || !Keybinds.TryGet(keyName, out var code))
            {
                return false;
            }
            result = (UnityEngine.KeyCode)code;
            return true;
        }

        public static void Remember(string keyName, UnityEngine.KeyCode result)
        {
            // Harmony still runs the postfix after a prefix has skipped the original, so this
            // check keeps a cached name from being stored again; only the first result for each
            // name is kept
            if (!FixesModule.KeybindCacheOn || Keybinds.TryGet(keyName, out _))
            {
                return;
            }
            Keybinds.Store(keyName, (int)result);
            var log = FixesModule._live?.Log;
            log?.Verbose($"keybind {keyName} cached as {result}, {Keybinds.Count} held");
        }
    }

    #region keybinds

    [HarmonyPatch(typeof(InventoryManager), "ConvertStringToKeyCode")]
    internal static class InventoryKeybindPatch
    {
        /// <summary>
        /// first lookup of "E": the prefix misses and the original runs, then the postfix stores
        /// the result; on later lookups the prefix answers and the original is skipped
        /// </summary>
        private static bool Prefix(string keyName, ref UnityEngine.KeyCode __result) => !Keybind.Answer(keyName, ref __result);
        private static void Postfix(string keyName, UnityEngine.KeyCode __result) => Keybind.Remember(keyName, __result);
    }

    [HarmonyPatch(typeof(PlayerManager), "ConvertStringToKeyCode")]
    internal static class PlayerKeybindPatch
    {
        private static bool Prefix(string keyName, ref UnityEngine.KeyCode __result) => !Keybind.Answer(keyName, ref __result);
        private static void Postfix(string keyName, UnityEngine.KeyCode __result) => Keybind.Remember(keyName, __result);
    }

    #endregion

    #region shelf release

    [HarmonyPatch(typeof(RestockShelf), nameof(RestockShelf.StopInteract))]
    internal static class ShelfReleasePatch
    {
        /// <summary>
        /// runs before the game's StopInteract so that, when ShelfRelease.ShouldClaim agrees, the
        /// shelf names the local player and the game's release code frees that player
        /// </summary>
        private static void Prefix(RestockShelf __instance)
        {
            if (!ShelfReleaseOn || __instance == null)
            {
                return;
            }
            var local = ClientPlayer.Instance?.playerMan;
            if (local == null)
            {
                return;
            }
            var holder = __instance.curPlayerMan;
            // players are matched by their Pointer values; a holder that is null counts as not
            // local
            var localHolds = holder != null && holder.Pointer == local.Pointer;
            if (!ShelfRelease.ShouldClaim(__instance.interacting, localHolds))
            {
                return;
            }
            // the shelf is claimed only when ShouldClaim says so, given whether the shelf is in
            // use and whether the local player already holds it
            __instance.curPlayerMan = local;
            _live?.Log.Info($"let the local player out of a shelf that named {(holder == null ? "nobody" : "another player")}");
        }
    }

    #endregion

    #region restock race

    [HarmonyPatch(typeof(ShelfManager), "InitObjectQueue")]
    internal static class ShelfQueuePatch
    {
        /// <summary>
        /// tracking starts once the game has built the queue of items to place
        /// </summary>
        private static void Postfix(ShelfManager __instance)
        {
            if (RestockRaceOn) Restock.Begin(__instance);
        }
    }

    [HarmonyPatch(typeof(ShelfManager), "CompleteItem")]
    internal static class ShelfPlacePatch
    {
        /// <summary>
        /// observed before CompleteItem places an item, so a take by a customer is counted before
        /// the placement
        /// </summary>
        private static void Prefix(ShelfManager __instance)
        {
            if (RestockRaceOn) Restocked(Restock.ObserveAll(__instance));
        }
    }

    [HarmonyPatch(typeof(ShelfItemManager), "ServerRemoveItem")]
    internal static class ShelfTakePatch
    {
        /// <summary>
        /// observed after a server-side removal and before a reload, so the tracker sees the slot
        /// on both paths that change its contents
        /// </summary>
        private static void Postfix(ShelfItemManager __instance)
        {
            if (RestockRaceOn) Restocked(Restock.ObserveSlot(__instance));
        }
    }

    [HarmonyPatch(typeof(ShelfItemManager), "Rpc_ReloadItems")]
    internal static class ShelfReloadPatch
    {
        private static void Prefix(ShelfItemManager __instance)
        {
            if (RestockRaceOn) Restocked(Restock.ObserveSlot(__instance));
        }
    }

    #endregion

    #region splash timing

    [HarmonyPatch(typeof(SplashScreenScene), "PlayVid")]
    internal static class SplashTimingPatch
    {
        private const string LoadScene = "LoadScene";

        /// <summary>
        /// the game's pending LoadScene invoke is swapped for one at the end of the video; e.g.
        /// with a 6.4 s video the menu loads at 6.5 s
        /// </summary>
        private static void Postfix(SplashScreenScene __instance)
        {
            if (!SplashTimingOn || __instance == null || __instance.vp == null)
            {
                return;
            }
            var length = (float)__instance.vp.length;
            // a length of zero or less means the clip length is not known, so the game's own
            // timing is kept
            if (length <= 0f)
            {
                return;
            }
            // cancelled first so that only one LoadScene call is ever queued
            __instance.CancelInvoke(LoadScene);
            __instance.Invoke(LoadScene, length + 0.1f);
            _live?.Log.Verbose($"splash: menu load moved to the end of the video, {length:0.0} s");
        }
    }

    #endregion

    #region splash video

    [HarmonyPatch(typeof(SplashScreenScene), "Start")]
    internal static class SplashVideoPatch
    {
        /// <summary>
        /// high priority makes this run before the other Start prefix, SavedVolumePatch, which has
        /// the default priority
        /// </summary>
        [HarmonyPriority(Priority.High)]
        private static void Prefix(SplashScreenScene __instance)
        {
            if (!SplashVideoOn || __instance == null)
            {
                return;
            }
            // any exception is caught so the game's own Start still runs, with only this fix
            // standing down
            try
            {
                SplashVideo.OnSplashStart(__instance);
            }
            catch (System.Exception e)
            {
                _live?.Log.Warning($"splash: the video fix stood down for this launch: {e.Message}");
            }
        }
    }

    [HarmonyPatch(typeof(SplashScreenScene), "OnPrepared")]
    internal static class SplashPreparedOncePatch
    {
        /// <summary>
        /// the game's OnPrepared runs when the fix is off, or when TakePrepared returns true;
        /// otherwise it is skipped
        /// </summary>
        private static bool Prefix() => !SplashVideoOn || SplashVideo.TakePrepared();
    }

    [HarmonyPatch(typeof(SplashScreenScene), "Start")]
    internal static class SavedVolumePatch
    {
        private static void Prefix(SplashScreenScene __instance)
        {
            if (!SavedVolumeOn || __instance == null)
            {
                return;
            }
            StartVolume.OnSplash(__instance.vp);
        }
    }

    #endregion

    #region countdown text rate

    [HarmonyPatch(typeof(RatCountdown), nameof(RatCountdown.FixedUpdate))]
    internal static class RatCountdownPatch
    {
        internal static readonly CountdownTicker Ticker = new();

        /// <summary>
        /// the game's FixedUpdate runs when the fix is off or the label is null; otherwise this
        /// prefix replaces it
        /// </summary>
        private static bool Prefix(RatCountdown __instance)
        {
            if (!CountdownRateOn || !FixesModule.Countdown.Draw(Ticker, __instance.timeRemaining, __instance.secondsRemaining))
            {
                return true;
            }
            // counts down by the frame time while any time is left; e.g. at 0.01 with a step of
            // 0.02 the value becomes -0.01, and the fail branch runs on the next tick
            if (__instance.secondsRemaining >= 0f)
            {
                __instance.secondsRemaining -= Time.deltaTime;
                return false;
            }
            // an object that is already inactive has failed before, so the failure is not raised a
            // second time
            if (!__instance.gameObject.activeSelf)
            {
                return false;
            }
            __instance.gotObjective = true;
            FixesModule.Countdown.Fail();
            __instance.gameObject.SetActive(false);
            return false;
        }
    }

    [HarmonyPatch(typeof(RoachCountdown), nameof(RoachCountdown.FixedUpdate))]
    internal static class RoachCountdownPatch
    {
        /// <summary>
        /// each countdown type has its own ticker, and OnSceneReady resets it
        /// </summary>
        internal static readonly CountdownTicker Ticker = new();

        private static bool Prefix(RoachCountdown __instance)
        {
            if (!CountdownRateOn || !FixesModule.Countdown.Draw(Ticker, __instance.timeRemaining, __instance.secondsRemaining))
            {
                return true;
            }
            if (__instance.secondsRemaining >= 0f)
            {
                __instance.secondsRemaining -= Time.deltaTime;
                return false;
            }
            if (!__instance.gameObject.activeSelf)
            {
                return false;
            }
            __instance.gotObjective = true;
            FixesModule.Countdown.Fail();
            __instance.gameObject.SetActive(false);
            return false;
        }
    }

    /// <summary>
    /// the label font fetched once per language and the seconds text redrawn once a second instead
    /// of every frame
    /// </summary>
    private static class Countdown
    {
        private const string ObjectiveFailedKey = "OBJECTIVE FAILED";
        private const string FailColour = "red";

        /// <summary>
        /// returns false only when there is no label, which hands the frame back to the game's own
        /// method
        /// </summary>
        public static bool Draw(CountdownTicker ticker, TMPro.TextMeshProUGUI? label, float secondsRemaining)
        {
            if (label == null)
            {
                return false;
            }
            var language = SaveManager.CurrentLanguageInt;
            // the font is assigned only when the ticker says one is owed for this language, and
            // only when the language index lies inside languageFonts
            if (ticker.FontIsOwed(language))
            {
                var access = JSONAccess.Instance;
                var fonts = access == null ? null : access.languageFonts;
                if (fonts != null && language >= 0 && language < fonts.Length)
                {
                    label.font = fonts[language];
                }
            }
            // the text is written only when the ticker produces a new string; TextWrites equal to
            // 1 marks the first write, which is the one logged
            if (ticker.TryAdvance(secondsRemaining, out var text))
            {
                label.text = text;
                if (ticker.TextWrites == 1)
                {
                    _live?.Log.Info($"countdown {label.name} started, label written once a second from here");
                }
            }
            return true;
        }

        /// <summary>
        /// both countdowns raise the same alert key and colour when they run out
        /// </summary>
        public static void Fail()
        {
            var status = StoreManager.Instance;
            if (status != null)
            {
                status.SetAlert(ObjectiveFailedKey, FailColour);
            }
        }
    }

    #endregion

    #region counting ceiling

    [HarmonyPatch(typeof(CountingScript), nameof(CountingScript.Update))]
    internal static class CountingScriptPatch
    {
        private static bool _stopped;

        /// <summary>
        /// once num has reached its ceiling, the game's Update is skipped on every frame; _stopped
        /// only limits the log line to once per scene
        /// </summary>
        private static bool Prefix(CountingScript __instance)
        {
            if (!CountingClampOn || !CountingClamp.IsFinished(__instance.num))
            {
                return true;
            }
            if (!_stopped)
            {
                _stopped = true;
                _live?.Log.Info("counter reached its ceiling, stopped redrawing it");
            }
            return false;
        }

        internal static void Reset() => _stopped = false;
    }

    #endregion

    #region interaction retries

    [HarmonyPatch(typeof(Vent), "Rpc_Interact")]
    internal static class VentInteractPatch
    {
        /// <summary>
        /// the bool from Allow decides whether the game's RPC runs; false skips the RPC
        /// </summary>
        private static bool Prefix(Vent __instance, Fusion.PlayerRef player) => Interacts.Allow(InteractKind.Vent, __instance, player);
    }

    [HarmonyPatch(typeof(Trash), "Rpc_Interact")]
    internal static class TrashInteractPatch
    {
        private static bool Prefix(Trash __instance, Fusion.PlayerRef player) => Interacts.Allow(InteractKind.Trash, __instance, player);
    }

    [HarmonyPatch(typeof(IDCard), "Rpc_Interact")]
    internal static class IdCardInteractPatch
    {
        private static bool Prefix(IDCard __instance, Fusion.PlayerRef player) => Interacts.Allow(InteractKind.IdCard, __instance, player);
    }

    [HarmonyPatch(typeof(GunCase), "Rpc_Interact")]
    internal static class GunCaseInteractPatch
    {
        /// <summary>
        /// the parameter is named playerRef because Harmony matches injected arguments by name, and
        /// this must match the name the game's method uses
        /// </summary>
        private static bool Prefix(GunCase __instance, Fusion.PlayerRef playerRef) => Interacts.Allow(InteractKind.GunCase, __instance, playerRef);
    }

    #endregion

    #region missing text fallback

    [HarmonyPatch]
    internal static class DialogueTextPatch
    {
        /// <summary>
        /// the overload is chosen by its exact parameter list, (string, string, bool, out string),
        /// rather than by name alone
        /// </summary>
        private static MethodBase TargetMethod() => AccessTools.Method(typeof(SpeakingManager), nameof(SpeakingManager.GetDialogueText), [typeof(string), typeof(string), typeof(bool), typeof(string).MakeByRefType()]);
        private static void Postfix(string id, string key, ref string __result)
        {
            if (MissingTextOn) __result = Shown(__result, id, key, "dialogue");
        }
    }

    [HarmonyPatch(typeof(JSONAccess), nameof(JSONAccess.GetMiscText))]
    internal static class MiscTextPatch
    {
        private static void Postfix(string id, string key, ref string __result)
        {
            if (MissingTextOn) __result = Shown(__result, id, key, "misc");
        }
    }

    #endregion

    #region scene ready

    [HarmonyPatch(typeof(FusionNetworkManager), "OnSceneLoadDone")]
    internal static class SceneReadyPatch
    {
        /// <summary>
        /// this is the only path into OnSceneReady, and it does nothing while the module is off
        /// </summary>
        private static void Postfix() => _live?.OnSceneReady();
    }

    #endregion

    #region player count on the report

    [HarmonyPatch(typeof(EndOfDayReport), nameof(EndOfDayReport.CheckWhosCompletedDay))]
    internal static class ReportCountPatch
    {
        private static void Prefix(EndOfDayReport __instance)
        {
            if (ReportCountOn)
            {
                Report.BeforeCheck(__instance);
            }
        }
    }

    #endregion

    #region opening scanner

    [HarmonyPatch(typeof(CarComputer), "Interact")]
    internal static class ScannerOpenedPatch
    {
        /// <summary>
        /// called with no flag check here
        /// </summary>
        private static void Postfix(CarComputer __instance, PlayerManager playerMan)
            => Locks.OnScannerOpened(__instance, playerMan);
    }

    #endregion

    #region locks released when downed

    [HarmonyPatch(typeof(PlayerManager), "Rpc_Downed")]
    internal static class DownedPatch
    {
        private static void Postfix(PlayerManager __instance) => Locks.OnDowned(__instance);
    }

    [HarmonyPatch(typeof(DialogueInteractable), nameof(DialogueInteractable.ExitDialogue))]
    internal static class DialogueExitPatch
    {
        internal sealed class Exit
        {
            public bool HoldQueued;
            public ExitShield.Held? Held;
        }

        /// <summary>
        /// the prefix records the hold and shield state before ExitDialogue changes it, and Harmony
        /// hands this same __state to the postfix of the same call
        /// </summary>
        private static void Prefix(DialogueInteractable __instance, out Exit __state)
            => __state = new Exit { HoldQueued = Locks.HoldQueued(__instance), Held = ExitShield.Before(__instance) };

        /// <summary>
        /// the order matters: the lock hold is worked out first, ExitShield then uses the new hold,
        /// and the controls are restored last so they see the final state
        /// </summary>
        private static void Postfix(DialogueInteractable __instance, Exit __state)
        {
            var newHold = Locks.OnDialogueExit(__instance, __state.HoldQueued);
            ExitShield.After(__state.Held, newHold);
            InteractionInputRestore.AfterExit();
        }
    }

    [HarmonyPatch(typeof(SpeakingManager), nameof(SpeakingManager.AutoClickNext))]
    internal static class AutoAdvancePatch
    {
        /// <summary>
        /// the game's auto-advance is skipped whenever Locks says the current line has to be held
        /// past its end
        /// </summary>
        private static bool Prefix(SpeakingManager __instance) => !Locks.HoldThroughLineEnd(__instance);
    }

    #endregion
}
