using System.Collections;
using BepInEx.Unity.IL2CPP.Utils.Collections;
using Fusion;
using HarmonyLib;
using Overtime.Config;
using Overtime.Core;
using Overtime.Logic;
using Overtime.Net;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace Overtime.Features.Tutorials;

// Skips the game's teaching sequences when they would teach nobody: the ID check and clean up
// list at the start of night 1, the police car tutorial, and the cutscene at the start of a shift.
//
// The decision is TutorialSkip's, made from each player's tutorial history. Only the host acts,
// so every machine reports what it has seen (WireMessageId.TutorialHistory), and a player the
// host has not heard from, or one on another version, is treated as not having seen it.
[HarmonyPatch]
internal sealed class TutorialModule : ModuleBase
{
    private static TutorialModule? _live;

    private const float PatienceSeconds = 8f;   // how long to wait for the guests' histories
    private const float SettleSeconds = 1f;     // after the last guest, before finishing the check
    private const float PollSeconds = 0.25f;

    private readonly OvertimeConfig _config;
    private readonly ChannelModule _channel;
    private readonly LobbyChoiceRow _row;

    // Host side: what each player says they have seen. Cleared when the session closes;
    // `_heardThisScene` holds who has reported since the active scene last changed.
    private readonly Dictionary<int, TutorialHistory> _histories = new();
    private readonly HashSet<int> _heardThisScene = new();
    private readonly HashSet<int> _greeted = new();

    // The scene handles already acted on, so each moment runs once per scene.
    private int _nightOneScene = -1;
    private int _carScene = -1;
    private int _scene = -1;

    public TutorialModule(OvertimeConfig config, ChannelModule channel) : base("Tutorials")
    {
        _config = config;
        _channel = channel;
        _row = new LobbyChoiceRow(config, "Skip Tutorials", "70 Polish", "Skip Tutorials",
            TutorialSkip.Choices, TutorialSkip.LobbyLabels);
    }

    protected override IEnumerable<Type> PatchTypes => new[]
    {
        typeof(NightSetUpPatch), typeof(CarArrivedPatch), typeof(LobbyScreenPatch), typeof(ShiftStartPatch),
    };

    // The solo choice when playing alone, the lobby's Skip Tutorials row otherwise.
    private TutorialSkipMode Mode
    {
        get
        {
            var entry = SoloChoices.SkipTutorials(GameRefs.IsSolo);
            return TutorialSkip.ParseMode(_config.GetChoice(entry.Section, entry.Key));
        }
    }

    protected override void Apply()
    {
        _channel.Handle(WireMessageId.TutorialHistory, OnHistory);
        _channel.HostGreeted += SendHistory;
        _channel.GuestGreeted += OnGuestGreeted;
        _channel.SessionClosed += OnSessionClosed;
        _config.Watch("70 Polish", "Skip Tutorials", OnModeChanged);
        _config.Watch("70 Polish", "Solo Skip Tutorials", OnModeChanged);
        _live = this;
    }

    protected override void Revert()
    {
        _channel.Forget(WireMessageId.TutorialHistory);
        _channel.HostGreeted -= SendHistory;
        _channel.GuestGreeted -= OnGuestGreeted;
        _channel.SessionClosed -= OnSessionClosed;
        _config.Unwatch("70 Polish", "Skip Tutorials", OnModeChanged);
        _config.Unwatch("70 Polish", "Solo Skip Tutorials", OnModeChanged);
        _live = null;
    }

    private void OnModeChanged()
    {
        _row.Refresh();
        Log.Info("Skip Tutorials is " + TutorialSkip.ChoiceFor(Mode) + " from the next tutorial that starts");
    }

    private void OnSessionClosed()
    {
        _histories.Clear();
        _heardThisScene.Clear();
        _greeted.Clear();
        // Forgets the scene handles too, so the next session acts again even if it gets the same
        // handle.
        _nightOneScene = _carScene = _scene = -1;
    }

    // Tells the host what this machine has seen, when there is a host to tell.
    private void SendHistory()
    {
        var local = LocalHistory.Read();
        if (_channel.SendToServer(WireMessageId.TutorialHistory, local.Encode()))
        {
            Log.Verbose("told the host this machine has been as far as night " + local.FurthestStoryNight);
        }
    }

    private void OnGuestGreeted(PlayerRef player) => _greeted.Add(player.PlayerId);

    // Whether the history channel is being carried at all: somebody greeted or reported, or the
    // channel's probe passed.
    private bool ChannelCarried => _greeted.Count > 0 || _histories.Count > 0 || _channel.Probe == ProbeResult.Passed;

    // How far the host has heard from one connected player.
    private PeerReach ReachOf(int playerId) =>
        _channel.MismatchedPeers.Contains(playerId) ? PeerReach.OtherVersion
            : _greeted.Contains(playerId) || _histories.ContainsKey(playerId) ? PeerReach.Greeted
            : PeerReach.NeverHeard;

    private void OnHistory(int senderPlayerId, byte[] payload)
    {
        if (!GameRefs.IsHost)
        {
            return;
        }

        if (!TutorialHistory.TryDecode(payload, out var history))
        {
            Log.Warning("dropped a malformed tutorial history from player " + senderPlayerId);
            return;
        }

        // Noted before the sender is recorded, so a scene change clears the earlier reporters
        // rather than this one.
        NoteScene();
        _histories[senderPlayerId] = history;
        _heardThisScene.Add(senderPlayerId);
        Log.Verbose("player " + senderPlayerId + " has been as far as night " + history.FurthestStoryNight
            + (history.EndlessUnlocked ? ", endless unlocked" : "")
            + (history.CheckedId && history.CheckedComputer ? ", has done an ID check" : ""));
    }

    private void NoteScene()
    {
        var scene = SceneManager.GetActiveScene().handle;
        if (scene != _scene)
        {
            _scene = scene;
            _heardThisScene.Clear();
        }
    }

    // Everybody connected right now, as the decision sees them, local included (their own
    // history, which nobody has to send).
    private List<PlayerTutorialRecord> Records(NetworkRunner runner)
    {
        var records = new List<PlayerTutorialRecord>();
        var local = runner.LocalPlayer;
        foreach (var player in GameRefs.ActivePlayers(runner))
        {
            if (!HostGate.IsRealPlayer(player))
            {
                continue;
            }

            // The local player's history is read from this machine; a guest who never reported
            // gets a null history.
            records.Add(player == local
                ? new PlayerTutorialRecord(player.PlayerId, LocalHistory.Read(), PeerReach.Local)
                : new PlayerTutorialRecord(player.PlayerId,
                    _histories.TryGetValue(player.PlayerId, out var history) ? history : null, ReachOf(player.PlayerId)));
        }
        return records;
    }

    private TutorialSkipVerdict Decide(TutorialKind kind, CurrentDayManager day, NetworkRunner runner) =>
        TutorialSkip.Decide(Mode, kind, day.curDay, day.endlessMode, Records(runner), ChannelCarried);

    // One line per decision: routine while skipping is off, a warning otherwise.
    private void Verdict(string what, TutorialSkipVerdict verdict)
    {
        var mode = Mode;
        var line = TutorialSkip.Line(mode, what, verdict);
        if (mode == TutorialSkipMode.Off)
        {
            Log.Verbose(line);
        }
        else
        {
            Log.Warning(line);
        }
    }

    // ----- The night 1 ID check and clean up list ---------------------------------------------

    // SetUpDay is where the night 1 tutorial starts. The check is finished later, once the guests
    // have had time to report their histories.
    private void OnNightSetUp(CurrentDayManager day)
    {
        // _waitingOnNetworkSpawn is excluded because SetUpDay runs while it is set and again
        // after; only the later call is acted on.
        if (day == null || !GameRefs.IsHost || day._waitingOnNetworkSpawn
            || !TutorialSkip.RunsOn(TutorialKind.NightOne, day.curDay, day.endlessMode))
        {
            return;
        }

        var scene = day.gameObject.scene.handle;
        // SetUpDay can run more than once in one scene, and the wait must start only once.
        if (scene == _nightOneScene)
        {
            return;
        }

        _nightOneScene = scene;
        // Marks the scene now, so reports left over from the last scene do not count as guests
        // having spoken here.
        NoteScene();
        day.StartCoroutine(NightOneWhenEveryoneIsIn(day).WrapToIl2Cpp());
    }

    // Waits until every guest has reported, up to a cap, then a moment more before finishing.
    private IEnumerator NightOneWhenEveryoneIsIn(CurrentDayManager day)
    {
        // Polls at most PatienceSeconds / PollSeconds = 8 / 0.25 = 32 times, and stops early once
        // every connected guest has reported in this scene.
        for (var waited = 0f; waited < PatienceSeconds && !EveryGuestHasSpoken(); waited += PollSeconds)
        {
            yield return new WaitForSeconds(PollSeconds);
        }

        // The settle wait runs even when everybody has already reported, so the check is never
        // finished sooner than one second after SetUpDay.
        yield return new WaitForSeconds(SettleSeconds);

        // The module may have been reverted, the day manager destroyed, or host status lost during
        // the wait, so each is checked again before anything is sent.
        if (_live == this && day != null && GameRefs.IsHost)
        {
            FinishNightOne(day);
        }
    }

    private bool EveryGuestHasSpoken()
    {
        var runner = GameRefs.Runner;
        if (runner == null)
        {
            // With no runner nobody can be counted, so the poll just waits out the full patience.
            return false;
        }

        var local = runner.LocalPlayer;
        foreach (var player in GameRefs.ActivePlayers(runner))
        {
            // The local player never sends a history, and only reports since the active scene last
            // changed count towards this.
            if (HostGate.IsRealPlayer(player) && player != local && !_heardThisScene.Contains(player.PlayerId))
            {
                return false;
            }
        }
        return true;
    }

    private void FinishNightOne(CurrentDayManager day)
    {
        var runner = GameRefs.Runner;
        // Checked again because the night or endless mode may have changed during the wait.
        if (runner == null || !TutorialSkip.RunsOn(TutorialKind.NightOne, day.curDay, day.endlessMode))
        {
            return;
        }

        var verdict = Decide(TutorialKind.NightOne, day, runner);
        Verdict("the night 1 ID check and clean up list", verdict);
        if (!verdict.Skip)
        {
            return;
        }

        FinishIdCheck(verdict.Reason);
        FinishCleanUp(verdict.Reason);
    }

    private void FinishIdCheck(string reason)
    {
        var dialogue = DialogueTutorialManager.Instance;
        if (!GameRefs.IsLive(dialogue))
        {
            Log.Info("night 1: the ID check is not in the scene, nothing to finish");
            return;
        }

        if (dialogue.alreadyDone)
        {
            Log.Verbose("night 1: the ID check was already done");
            return;
        }

        // Three ticks per player, less those already done, and always at least one.
        var players = GameObject.FindGameObjectsWithTag("Player");
        // For example, two tagged players with one objective done owe 2 * 3 - 1 = 5 ticks: scan,
        // occupation, appearance, scan, occupation.
        var owed = (players == null ? 0 : players.Length) * 3 - dialogue.amountOfObjectivesDone;
        if (owed <= 0)
        {
            // A count of zero or less still sends one tick, so a check with no tagged players can
            // still close.
            owed = 1;
        }

        // The ticks follow the order i % 3, so the scan always comes before the two questions.
        for (var i = 0; i < owed; i++)
        {
            switch (i % 3)
            {
                case 0: dialogue.Rpc_CMD_ScannedID(); break;
                case 1: dialogue.Rpc_CMD_QuestionedOccupation(); break;
                default: dialogue.Rpc_CMD_QuestionedAppearance(); break;
            }
        }

        // Read again after the RPCs, because on the host they may already have closed the check.
        if (dialogue.alreadyDone)
        {
            Log.Info("night 1: the ID check is done for everyone, " + owed + " ticks through the game's own RPCs, because " + reason);
        }
        else
        {
            Log.Warning("night 1: sent the ID check " + owed + " ticks and the register is still closed on the host");
        }
    }

    // The clean up list is finished by the game's own StoreManager.Rpc_DestroyTutorialStuff.
    private void FinishCleanUp(string reason)
    {
        var tutorial = TutorialManager.Instance;
        var store = StoreManager.Instance;
        if (!GameRefs.IsLive(tutorial) || !GameRefs.IsLive(store) || tutorial.tutorialObjects == null)
        {
            Log.Info("night 1: the clean up list is not in the scene, nothing to finish");
            return;
        }

        if (tutorial.alreadyDone)
        {
            Log.Verbose("night 1: the clean up list was already done");
            return;
        }

        // A list already underway keeps the game's own path: ending it now would leave its
        // objective text on screen.
        if (tutorial.objectiveIndex > 0 || tutorial.finishedObjectives)
        {
            Log.Info("night 1: the clean up list had already started on the host, so it runs as normal. Ending it now would leave its objective text on screen");
            return;
        }

        store.Rpc_DestroyTutorialStuff();
        Log.Info("night 1: the clean up list is done for everyone and its props are gone, because " + reason);
    }

    // ----- The police car ----------------------------------------------------------------------

    // Decided once per scene, on the host, when a car starts and its tutorial is not complete.
    private void OnCarStarted()
    {
        if (!GameRefs.IsHost)
        {
            return;
        }

        var tutorial = CarTutorialManager.Instance;
        var day = CurrentDayManager.Instance;
        var runner = GameRefs.Runner;
        if (!GameRefs.IsLive(tutorial) || tutorial.tutorialComplete || day == null || runner == null)
        {
            return;
        }

        var scene = tutorial.gameObject.scene.handle;
        // Every Car.Start calls this, so a scene with several cars would otherwise decide more
        // than once.
        if (scene == _carScene)
        {
            return;
        }

        _carScene = scene;
        var verdict = Decide(TutorialKind.Car, day, runner);
        var what = day.endlessMode ? "endless night " + day.curDay : "night " + day.curDay;
        Verdict("the " + what + " car tutorial", verdict);
        if (!verdict.Skip)
        {
            return;
        }

        // Each step the tutorial still lacks, through the game's own RPCs.
        if (!tutorial.askedToHelp_)
        {
            tutorial.Rpc_CMD_AskToHelp();
        }

        if (!tutorial.searchedCarWithFlashlight_)
        {
            tutorial.Rpc_CMD_SearchedCarWithFlashlight();
        }

        if (!tutorial.searchedLicensePlate_)
        {
            tutorial.Rpc_CMD_SearchLicensePlate();
        }

        // The RPCs may not close the tutorial at once, which is why the log says it is waiting on
        // the game.
        Log.Info(what + ": the car tutorial is done for everyone" + (tutorial.tutorialComplete ? "" : ", waiting on the game to close it") + ", because " + verdict.Reason);
    }

    // ----- The shift's opening cutscene ---------------------------------------------------------

    // After the play button: when the cutscene is skipped, the wait before the game starts is
    // cut short and the fade is brought forward.
    private void OnShiftStarting(LobbyUIManager lobby)
    {
        if (lobby == null)
        {
            return;
        }

        var runner = GameRefs.Runner;
        // With no runner this machine counts as the host.
        var isHost = runner == null || runner.IsServer;

        var guests = new List<PlayerTutorialRecord>();
        if (runner != null)
        {
            foreach (var record in Records(runner))
            {
                if (record.Reach != PeerReach.Local)
                {
                    guests.Add(record);
                }
            }
        }

        var verdict = IntroSkip.Decide(Mode, isHost, LocalHistory.Read(), guests);
        Verdict("the shift start cutscene", verdict);
        // Only shortens the wait: a _moveToGame already at 1.5 or less is left as it is.
        if (!verdict.Skip || lobby._moveToGame <= 1.5f)
        {
            return;
        }

        lobby._moveToGame = 1.5f;
        // Cancelled first so the fade scheduled earlier does not also run, and the fade happens
        // only once, after 0.3 seconds.
        lobby.CancelInvoke(nameof(LobbyUIManager.FadeOut));
        lobby.Invoke(nameof(LobbyUIManager.FadeOut), 0.3f);
    }

    // ----- Patches ------------------------------------------------------------------------------

    [HarmonyPatch(typeof(CurrentDayManager), nameof(CurrentDayManager.SetUpDay))]
    internal static class NightSetUpPatch
    {
        private static void Postfix(CurrentDayManager __instance) => _live?.OnNightSetUp(__instance);
    }

    [HarmonyPatch(typeof(Car), nameof(Car.Start))]
    internal static class CarArrivedPatch
    {
        private static void Postfix() => _live?.OnCarStarted();
    }

    [HarmonyPatch(typeof(LobbyUIManager), nameof(LobbyUIManager.OnPlayButtonClicked))]
    internal static class ShiftStartPatch
    {
        private static void Postfix(LobbyUIManager __instance) => _live?.OnShiftStarting(__instance);
    }

    [HarmonyPatch(typeof(CreateLobbySettings), nameof(CreateLobbySettings.OnEnable))]
    internal static class LobbyScreenPatch
    {
        private static void Postfix(CreateLobbySettings __instance) => _live?._row.Show(__instance);
    }
}
