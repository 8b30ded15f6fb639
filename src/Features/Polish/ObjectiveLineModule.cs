using System;
using System.Collections.Generic;
using System.Diagnostics;
using HarmonyLib;
using Overtime.Core;
using Overtime.Features.StoreLife;
using Overtime.Features.Waiting;
using Overtime.Logic;
using UnityEngine;

namespace Overtime.Features.Polish;

/// <summary>
///     Lets optional content put a sentence in the one objective line the player already
///     watches, rather than sending him somewhere else to read it.
///     The game's own order is remembered so it can come back when the sentence comes down.
/// </summary>
internal sealed class ObjectiveLineModule : ModuleBase
{
    /// <summary>
    /// Compared against the remembered game key to spot the board order that is already finished.
    /// </summary>
    private const string ReadTheBoardKey = "Read Note on Notice Board";
    private static ObjectiveLineModule _live;
    private readonly Action _tick;
    /// <summary>
    /// Holds every message already logged, so each is logged only once for as long as the module
    /// lives.
    /// </summary>
    private readonly HashSet<string> _told = new(StringComparer.Ordinal);
    private readonly ObjectiveLine _line = new();
    private bool _writing;
    private string _gameId;
    private string _gameKey;
    private string _gameText;

    public ObjectiveLineModule() : base("ObjectiveLine")
    {
        _tick = Tick;
    }

    protected override IEnumerable<Type> PatchTypes => new[]
    {
        typeof(NewObjectivePatch),
        typeof(SceneReadyPatch)
    };

    protected override void Apply()
    {
        _live = this;
        OvertimeDriver.AddSlow(_tick);
    }

    protected override void Revert()
    {
        OvertimeDriver.RemoveSlow(_tick);
        _live = null;
    }

    internal static bool Said(string id)
    {
        // With the feature off every id counts as said.
        return _live is null || _live._line.Said(id);
    }

    internal static bool Offer(LineNotice notice)
    {
        // With the feature off nothing can be offered.
        return _live is not null && _live._line.Offer(notice, Now);
    }

    /// <summary>
    ///     Puts a notice onto the line by writing it through the game. The line it overwrote
    ///     is remembered so it comes back when the thing that borrowed it is finished.
    ///     With this feature off the objective is simply set.
    /// </summary>
    internal static void Claim(string noticeId, string id, string key, double maxSeconds)
    {
        StoreManager store = StoreManager.Instance;
        if (store == null)
            return;
        ObjectiveLineModule live = _live;
        if (live is null)
        {
            store.NewObjective(id, key);
            return;
        }

        // The view is taken before writing, so it records what the notice covers, not the notice
        // itself.
        LineView behind = live.View(store);
        live.Write(store, id, key);
        // The text is read back after the game has written it, so the notice holds exactly what is
        // on screen.
        string text = store.objectiveText == null ? null : store.objectiveText.text;
        live._line.Claimed(new LineNotice(noticeId, LineSource.SetPiece, text), behind, Now, maxSeconds);
    }

    /// <summary>
    ///     Hands a notice back. The game order behind it is put back unless it is already
    ///     complete; otherwise the line simply comes down.
    /// </summary>
    internal static void Release(string noticeId)
    {
        ObjectiveLineModule live = _live;
        StoreManager store = StoreManager.Instance;
        if (live is not null && store != null)
            live.Do(store, live._line.Release(noticeId, live.View(store)));
    }

    /// <summary>
    ///     Called when the night is about to end, so the sentence goes with it.
    /// </summary>
    internal static void EndOfNight()
    {
        ObjectiveLineModule live = _live;
        StoreManager store = StoreManager.Instance;
        if (live is not null && store != null)
            live.Do(store, live._line.EndOfNight(live.View(store)));
    }

    /// <summary>
    ///     There is no place that ends the night short, so the line is told before it happens.
    /// </summary>
    internal static void DoorWarning()
    {
        _live?._line.DoorWarning(Now);
    }

    /// <summary>
    /// Seconds from a monotonic clock, unaffected by time scale or pause.
    /// </summary>
    private static double Now =>
        Stopwatch.GetTimestamp() / (double)Stopwatch.Frequency;

    private void Tick()
    {
        StoreManager store = StoreManager.Instance;
        if (store == null)
            return;
        Do(store, _line.Tick(View(store), Now));
    }

    private LineView View(StoreManager store)
    {
        GameObject canvas = store.objectiveCanvas;
        TMPro.TextMeshProUGUI order = store.objectiveText;
        // Without a canvas or text the line reads as hidden and blocked, so nothing is shown into
        // it.
        if (canvas == null || order == null)
            return new LineView(false, null, false, true);
        bool shown = canvas.activeSelf;
        string text = shown ? order.text : null;
        // Text counts as the game's only when it matches what the game last wrote, character for
        // character.
        bool gameText = shown && _gameText is not null &&
                        string.Equals(text, _gameText, StringComparison.Ordinal);
        return new LineView(shown, text, gameText, Blocked(store));
    }

    private static bool Blocked(StoreManager store)
    {
        HuntManager hunt = GameRefs.Hunt;
        ClientPlayer player = ClientPlayer.Instance;
        PlayerManager pm = player == null ? null : player.playerMan;
        // Any of these hazards, the hunt, the final sequence, pause, the computer or the wait
        // countdown keeps a notice off the line.
        return (store.hazardLights != null && store.hazardLights.activeSelf) ||
               store.inHunt ||
               (hunt != null && hunt.huntInProgress) ||
               (store.finalSequence != null && store.finalSequence.activeSelf) ||
               (pm != null && (pm.paused || pm.lookingAtComputer)) ||
               WaitModule.CountingDown;
    }

    private void Do(StoreManager store, LineAction action)
    {
        if (action.Warning is not null)
            Log.Warning(action.Warning);
        switch (action.Step)
        {
            case LineStep.Show:
                Show(store, action.Notice);
                break;
            // A restore is skipped when no game order was recorded or the board is already read,
            // and falls through to finishing the objective.
            case LineStep.TakeDown when action.Restore && _gameId is not null && !ReadAlready():
                store.NewObjective(_gameId, _gameKey);
                break;
            case LineStep.TakeDown:
                store.FinishObjective();
                break;
        }
    }

    /// <summary>
    ///     Once every note on the board has been read, the order that sends the player there
    ///     is already complete. Putting that back would be wrong, so it is taken down instead.
    /// </summary>
    private bool ReadAlready()
    {
        return string.Equals(_gameKey, ReadTheBoardKey, StringComparison.Ordinal) &&
               BoardGlow.AllReadHere;
    }

    private void Show(StoreManager store, LineNotice notice)
    {
        JSONAccess.ValueEntry entry = GameText.MiscValue("Objectives", "StoreLife Order");
        if (entry is null)
        {
            Once("StoreLife Order is not loaded, so " + notice.Id + " is not shown");
            return;
        }

        // The notice text is written into the game's text entry, so the game's own lookup renders
        // it.
        entry.value = notice.Text;
        Write(store, "Objectives", "StoreLife Order");
    }

    /// <summary>
    ///     Writes the order through the game so what comes back from it is what is on the
    ///     screen, while leaving the record of what the game itself asked for alone.
    /// </summary>
    private void Write(StoreManager store, string id, string key)
    {
        // The flag stops the postfix recording this write as the game's own order; finally clears
        // it even if the game throws.
        _writing = true;
        try
        {
            store.NewObjective(id, key);
        }
        finally
        {
            _writing = false;
        }
    }

    private void GameObjective(StoreManager store, string id, string key)
    {
        // Writes made by this module are not recorded as the game's order.
        if (_writing)
            return;
        _gameId = id;
        _gameKey = key;
        _gameText = store == null || store.objectiveText == null ? null : store.objectiveText.text;
    }

    private void OnSceneReady()
    {
        // Only the notice state is reset; the last game order recorded stays.
        _line.Reset();
    }

    private void Once(string message)
    {
        if (_told.Add(message))
            Log.Info(message);
    }

    /// <summary>
    ///     Records what the game itself asks for, so closing a note out can put the game's
    ///     own order back rather than leaving the line blank.
    /// </summary>
    [HarmonyPatch(typeof(StoreManager), nameof(StoreManager.NewObjective))]
    internal static class NewObjectivePatch
    {
        private static void Postfix(StoreManager __instance, string id, string key)
        {
            _live?.GameObjective(__instance, id, key);
        }
    }

    /// <summary>
    ///     Nothing from one level may stay pinned up over another level.
    /// </summary>
    [HarmonyPatch(typeof(FusionNetworkManager), nameof(FusionNetworkManager.OnSceneLoadDone))]
    internal static class SceneReadyPatch
    {
        private static void Postfix()
        {
            _live?.OnSceneReady();
        }
    }
}
