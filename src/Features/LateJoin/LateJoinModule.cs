using System;
using System.Collections.Generic;
using Fusion;
using HarmonyLib;
using Overtime.Config;
using Overtime.Core;
using Overtime.Logic;
using Steamworks;
using UnityEngine;

namespace Overtime.Features.LateJoin;

/// <summary>
/// Replaces the join handler's closed door with a decision the host can be
/// asked about, plans every lobby write through a state machine, and ends
/// spectating when a hunt ends.
/// </summary>
internal sealed class LateJoinModule : ModuleBase
{
    // The recap screen shown at the end of a day.
    private const string EndOfDayReportSceneName = "EODReport";
    /// <summary>
    /// Set in Apply and cleared in Revert; every patch checks it for null, so a patch that fires
    /// while the module is reverted does nothing and the join prefix lets the stock handler run.
    /// </summary>
    private static LateJoinModule _live;

    private readonly OvertimeConfig _config;
    private readonly LobbyKeyStateMachine _lobby;
    private readonly SpectateDriver _spectators = new();
    private readonly LobbyDoor _door;

    // Keeps a lobby write from starting another one while it is still running.
    private bool _writing;

    public LateJoinModule(OvertimeConfig config) : base("LateJoin")
    {
        _config = config;
        _lobby = new LobbyKeyStateMachine(config.LateJoinMode);
        _door = new LobbyDoor(Log);
    }

    protected override IEnumerable<Type> PatchTypes => new[]
    {
        typeof(ShiftStartPatch),
        typeof(SceneReadyPatch),
        typeof(LobbyDataPatch),
        typeof(JoinPatch),
        typeof(LeavePatch),
        typeof(DayCompletePatch),
        typeof(CutsceneStartPatch),
        typeof(CutsceneEndPatch),
        typeof(HuntEndPatch),
        typeof(JoinerFlowPatch),
        typeof(NightSetUpPatch),
    };

    /// <summary>
    /// The live instance, for the harmony patches, which run as static
    /// methods and have no other way to reach it.
    /// </summary>
    public static LateJoinModule Live => _live;

    /// <summary>
    /// Carries the player id and the decision for every join this module
    /// judged.
    /// </summary>
    public event Action<int, AdmissionDecision> PlayerAdmitted;

    /// <summary>Carries the player id of the leaver.</summary>
    public event Action<int> PlayerLeft;

    /// <summary>
    /// Carries the ids released when the hunt ended. Empty when nobody was
    /// waiting it out.
    /// </summary>
    public event Action<IReadOnlyList<int>> HuntEnded;

    /// <summary>
    /// A new night cleared everyone's watch flags. Carries the ids that were
    /// released by it.
    /// </summary>
    public event Action<IReadOnlyList<int>> NightReset;

    /// <summary>
    /// True from CompleteDay until the next night's state is cleared.
    /// </summary>
    public bool DayCompleteAwaitingReport { get; private set; }

    /// <summary>
    /// True from EnterCutscene until its matching ExitCutscene.
    /// </summary>
    public bool InCutscene { get; private set; }

    /// <summary>
    /// True while this player was let past the door but is waiting out the
    /// hunt rather than taking part in it.
    /// </summary>
    public bool IsWatchingTheHunt(int playerId) => _spectators.IsWatching(playerId);

    protected override void Apply()
    {
        // The module's log level follows the announce flag.
        Log.Floor = _config.GetBool("10 Late Join", "Announce Joins To Host Log")
            ? OvertimeLogLevel.Info
            : OvertimeLogLevel.Verbose;
        // Watchers are registered in Apply and removed in Revert with the same handlers, so
        // repeated apply and revert cycles do not stack callbacks.
        _config.Watch("00 Overtime", "Late Join Mode", OnModeChanged);
        _config.Watch("10 Late Join", "Announce Joins To Host Log", OnAnnounceChanged);
        _live = this;
    }

    protected override void Revert()
    {
        _config.Unwatch("00 Overtime", "Late Join Mode", OnModeChanged);
        _config.Unwatch("10 Late Join", "Announce Joins To Host Log", OnAnnounceChanged);
        // Subscribers are dropped on revert so that a re-applied module starts with no listeners
        // left over from the previous cycle.
        PlayerAdmitted = null;
        PlayerLeft = null;
        HuntEnded = null;
        NightReset = null;
        _live = null;
    }

    private void OnModeChanged()
    {
        var mode = _config.LateJoinMode;
        Write(_lobby.OnModeChanged(mode));
        Log.Info($"late join is now {mode}");
    }

    private void OnAnnounceChanged()
    {
        Log.Floor = _config.GetBool("10 Late Join", "Announce Joins To Host Log")
            ? OvertimeLogLevel.Info
            : OvertimeLogLevel.Verbose;
    }

    private void OnShiftStarted()
    {
        // The night state is cleared before the plan is made so that anyone released by the reset
        // is announced before the lobby keys change.
        ClearNightState();
        Write(_lobby.OnShiftStarted(NightForBrowser()));
        Log.Info($"the shift is open to {_lobby.Mode} on night {_lobby.Night}");
    }

    /// <summary>
    /// Every scene load funnels through OnSceneLoadDone. "Game" is the
    /// night, which clears the night state and brings the Night key up to
    /// date; any scene other than the recap ends the lobby session.
    /// </summary>
    private void OnSceneReady()
    {
        var scene = GameRefs.ActiveSceneName;
        if (scene == "Game")
        {
            ClearNightState();
            Write(_lobby.OnNightChanged(NightForBrowser()));
            return;
        }

        // The recap scene sits between a completed day and the next night, so loading it keeps the
        // lobby session alive; every other non-night scene ends it.
        if (scene != EndOfDayReportSceneName)
        {
            _lobby.OnSessionEnded();
        }
    }

    private void ClearNightState()
    {
        DayCompleteAwaitingReport = false;
        InCutscene = false;
        NightReset?.Invoke(_spectators.OnNightReset());
    }

    /// <summary>
    /// The game just wrote the lobby data back out from its own snapshot,
    /// so put ours back.
    /// </summary>
    private void OnLobbyDataRewritten()
    {
        var night = NightForBrowser();
        // A changed night is planned as a night change so the Night key is rewritten with the new
        // number; otherwise only our keys are restored over the game's snapshot.
        Write(night != _lobby.Night
            ? _lobby.OnNightChanged(night)
            : _lobby.OnLobbyDataRewritten());
    }

    /// <summary>
    /// Runs whenever a day is set up. On the host, once the day object has
    /// spawned, it brings the lobby's Night key up to date.
    /// </summary>
    private void OnDaySetUp(CurrentDayManager day)
    {
        // Non-hosts cannot write the lobby, and a day still waiting on its network spawn has no
        // night number that can be relied on yet.
        if (day == null || !GameRefs.IsHost || day._waitingOnNetworkSpawn)
        {
            return;
        }

        var night = NightForBrowser(day.curDay);
        var plan = _lobby.OnNightChanged(night);
        // An empty plan means the state machine found nothing to change, so Write is not called
        // and nothing is logged.
        if (plan.Count == 0)
        {
            // The lobby already names this night.
            return;
        }

        var applied = Write(plan);
        // Zero applied covers every case where nothing reached Steam: no lobby, not the owner, or
        // all ops refused or already current.
        if (applied > 0)
        {
            Log.Info($"lobby Night key set to {night} from SetUpDay");
        }
    }

    private int Write(IReadOnlyList<LobbyOp> ops)
    {
        // A write requested while another is running is dropped, not queued, and reports zero ops
        // applied.
        if (_writing || ops.Count == 0)
        {
            return 0;
        }

        _writing = true;
        // The flag is cleared in finally so a Steam call that throws cannot leave every later
        // write skipped for the rest of the session.
        try
        {
            return _door.Apply(ops);
        }
        finally
        {
            _writing = false;
        }
    }

    /// <summary>
    /// The 'Night' number the browser shows, taken from the saved night.
    /// </summary>
    private int NightForBrowser() => NightForBrowser(GameRefs.SaveNight);

    /// <summary>
    /// With the browser update turned off, the night the lobby already shows
    /// is kept.
    /// </summary>
    private int NightForBrowser(int night)
    {
        if (!_config.GetBool("10 Late Join", "Update Night In Browser"))
        {
            // Returning the lobby's own night makes every night-change plan a no-op, so the
            // browser keeps whatever number it showed when the setting was turned off.
            return _lobby.Night;
        }

        return night;
    }

    /// <summary>
    /// Returning false vetoes the admission, and Harmony skips the stock
    /// handler. Only the host judges real players; everything else passes.
    /// </summary>
    private bool OnPlayerJoined(NetworkRunner runner, PlayerRef player)
    {
        if (_config.LateJoinMode == LateJoinMode.Off)
        {
            return true;
        }

        if (!HostGate.IsHost(runner) || !HostGate.IsRealPlayer(player))
        {
            return true;
        }

        var snapshot = Snapshot(runner);
        var settings = AdmissionSettingsFromConfig();
        var decision = AdmissionPolicy.Decide(snapshot, settings);
        // The spectate driver records every judged join, refusals included, so it can report
        // whether this join started a watch.
        var watch = _spectators.OnAdmitted(player.PlayerId, decision.Outcome, decision.Reason);
        PlayerAdmitted?.Invoke(player.PlayerId, decision);

        switch (decision.Outcome)
        {
            case AdmissionOutcome.Vanilla:
                return true;

            case AdmissionOutcome.Admit:
                Log.Info($"player {player.PlayerId} admitted into night {GameRefs.CurrentNight}, the game resyncs them itself");
                return true;

            case AdmissionOutcome.AdmitAsSpectator:
                // The log fires only when a watch actually begins; a spectator admission that
                // starts no watch passes in silence.
                if (watch == SpectateCommand.StartWatching)
                {
                    Log.Info($"player {player.PlayerId} admitted mid hunt and marked to watch until it ends");
                }
                return true;

            default:
                Log.Info($"player {player.PlayerId} turned away: {decision.Reason} ({decision.Error})");
                // The player is disconnected here and false is returned so the stock join handler
                // never runs for a refused player.
                runner.Disconnect(player, null);
                return false;
        }
    }

    private SessionSnapshot Snapshot(NetworkRunner runner)
    {
        var hunt = GameRefs.Hunt;
        var fusionCount = CountPlayers(runner);
        var lobbyMembers = LobbyMembers();
        // For example, if Fusion counts 4 and the lobby holds 3, the count used is whatever
        // CountAfterJoin returns, and any mismatch with Fusion's 4 is logged below.
        var count = AdmissionPolicy.CountAfterJoin(fusionCount, lobbyMembers);

        // A disagreement means somebody dropped out without Fusion hearing
        // of it, so the lobby's count is used.
        if (count != fusionCount)
        {
            Log.Info($"Fusion counts {fusionCount} players and the Steam lobby has {lobbyMembers}, so somebody dropped out and is still on Fusion's books; going by the lobby");
        }

        return new SessionSnapshot(
            GameRefs.ActiveSceneName,
            count,
            PlatformManager.s_MAXPLAYERS,
            DayCompleteAwaitingReport,
            InCutscene,
            hunt != null && hunt.huntInProgress);
    }

    private AdmissionSettings AdmissionSettingsFromConfig()
    {
        return new AdmissionSettings(
            _config.LateJoinMode,
            _config.GetBool("10 Late Join", "Allow Mid Hunt"),
            _config.GetBool("10 Late Join", "Allow During Cutscene"),
            _config.GetBool("10 Late Join", "Allow After Day Complete"));
    }

    /// <summary>
    /// The player count of the runner's session, or zero without a valid
    /// session.
    /// </summary>
    private static int CountPlayers(NetworkRunner runner)
    {
        var info = runner.SessionInfo;
        if (info == null || !info.IsValid)
        {
            return 0;
        }

        return info.PlayerCount;
    }

    /// <summary>
    /// The Steam lobby's member count. Zero with no Steam platform manager
    /// or with no lobby at all, so the snapshot's own count stands.
    /// </summary>
    private static int LobbyMembers()
    {
        var steam = GameRefs.Steam;
        if (steam == null)
        {
            return 0;
        }

        var lobby = steam._currentLobby;
        if (!lobby.IsValid())
        {
            return 0;
        }

        return SteamMatchmaking.GetNumLobbyMembers(lobby);
    }

    private void OnPlayerLeft(PlayerRef player)
    {
        _spectators.OnPlayerLeft(player.PlayerId);
        PlayerLeft?.Invoke(player.PlayerId);
    }

    // Logs the lobby keys a joiner sees on entering a lobby.
    private void ReportLobbyEntered()
    {
        Log.Verbose("entered a lobby with GameStarted=" + _door.Read("GameStarted")
            + " OvertimeStarted=" + _door.Read("OvertimeStarted")
            + " Night=" + _door.Read("Night"));
    }

    private void OnHuntEnded()
    {
        var released = _spectators.OnHuntEnded();
        HuntEnded?.Invoke(released);
        if (released.Count == 0)
        {
            return;
        }

        // An empty release was already reported through HuntEnded, so only a non-empty release
        // gets logged.
        Log.Info($"the hunt ended, releasing {released.Count} waiting: {string.Join(", ", released)}");
    }

    [HarmonyPatch(typeof(PlatformManager_Steam), nameof(PlatformManager_Steam.ChangeFromLobbyToGame))]
    internal static class ShiftStartPatch
    {
        private static void Postfix()
        {
            _live?.OnShiftStarted();
        }
    }

    [HarmonyPatch(typeof(FusionNetworkManager), nameof(FusionNetworkManager.OnSceneLoadDone))]
    internal static class SceneReadyPatch
    {
        private static void Postfix()
        {
            _live?.OnSceneReady();
        }
    }

    [HarmonyPatch(typeof(PlatformManager_Steam), nameof(PlatformManager_Steam.UpdateLobbyPlayerCountData))]
    internal static class LobbyDataPatch
    {
        private static void Postfix()
        {
            _live?.OnLobbyDataRewritten();
        }
    }

    [HarmonyPatch(typeof(FusionNetworkManager), nameof(FusionNetworkManager.OnPlayerJoined))]
    internal static class JoinPatch
    {
        private static bool Prefix(NetworkRunner runner, PlayerRef player)
        {
            // With no live module the prefix returns true, so the game's own join handling runs
            // unchanged.
            return _live == null || _live.OnPlayerJoined(runner, player);
        }
    }

    [HarmonyPatch(typeof(FusionNetworkManager), nameof(FusionNetworkManager.OnPlayerLeft))]
    internal static class LeavePatch
    {
        private static void Postfix(PlayerRef player)
        {
            _live?.OnPlayerLeft(player);
        }
    }

    [HarmonyPatch(typeof(StoreManager), nameof(StoreManager.CompleteDay))]
    internal static class DayCompletePatch
    {
        private static void Postfix()
        {
            if (_live != null)
            {
                // The flag stays set through the recap scene and is cleared only when the next
                // night scene or shift start clears night state.
                _live.DayCompleteAwaitingReport = true;
            }
        }
    }

    [HarmonyPatch(typeof(StoreManager), nameof(StoreManager.EnterCutscene))]
    internal static class CutsceneStartPatch
    {
        private static void Postfix()
        {
            if (_live != null)
            {
                _live.InCutscene = true;
            }
        }
    }

    [HarmonyPatch(typeof(StoreManager), nameof(StoreManager.ExitCutscene))]
    internal static class CutsceneEndPatch
    {
        private static void Postfix()
        {
            if (_live != null)
            {
                _live.InCutscene = false;
            }
        }
    }

    [HarmonyPatch(typeof(StoreManager), nameof(StoreManager.EndHunt))]
    internal static class HuntEndPatch
    {
        private static void Postfix()
        {
            _live?.OnHuntEnded();
        }
    }

    [HarmonyPatch(typeof(CurrentDayManager), nameof(CurrentDayManager.SetUpDay))]
    internal static class NightSetUpPatch
    {
        private static void Postfix(CurrentDayManager __instance)
        {
            _live?.OnDaySetUp(__instance);
        }
    }

    [HarmonyPatch(typeof(PlatformManager_Steam), nameof(PlatformManager_Steam.OnLobbyEntered))]
    internal static class JoinerFlowPatch
    {
        private static void Postfix()
        {
            _live?.ReportLobbyEntered();
        }
    }
}
