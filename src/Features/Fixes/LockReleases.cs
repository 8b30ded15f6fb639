using Overtime.Core;
using Overtime.Features.LateJoin;
using Overtime.Logic;
using UnityEngine;

namespace Overtime.Features.Fixes;

internal sealed class LockReleases
{
    /// <summary>
    /// The scanner the local player last opened. It is cleared by Forget and by the downed release.
    /// </summary>
    private CarComputer? _scanner;

    // The scanner holds for as long as it reads someone. Nothing else tells the game to let
    // go, so a player who went down kept it.
    public void OnScannerOpened(CarComputer? scanner, PlayerManager? playerMan)
    {
        // Only the local player's own scanner is tracked. The release runs on that client only.
        if (scanner == null || !IsLocal(playerMan))
        {
            return;
        }
        _scanner = scanner;
    }

    /// True while the scanner is up and the release for it has not run.
    public bool ScannerUp => _scanner != null && _scanner.interacting;

    public void Forget() => _scanner = null;

    public void OnDowned(PlayerManager? playerMan)
    {
        if (!FixesModule.CarComputerReleaseOn || !IsLocal(playerMan))
        {
            return;
        }

        CarComputer? scanner = _scanner;
        if (scanner == null || !scanner.interacting)
        {
            return;
        }

        // Cleared first, so the release runs only once.
        _scanner = null;
        scanner.StopInteract();
        _log.Info("went down at the licence plate scanner, so the game's own release was run for it too");
    }

    private readonly ModuleLog _log = Log.For("Fixes");
    private const string ClickNext = "ClickNext";
    private const string CantPause = "CantPause";
    private const string TurnPauseBackOn = "TurnPauseBackOn";
    private const float PauseDelaySeconds = 0.1f;

    // The game queues CantPause when the questions open. True while that is still queued,
    // so leaving the questions in that moment can be handled.
    public bool HoldQueued(DialogueInteractable dialogue)
    {
        // Checked before the dialogue exits; the result is passed to OnDialogueExit as holdQueued.
        return FixesModule.QuestionPauseOn
            && dialogue != null
            && dialogue.IsInvoking(CantPause);
    }

    /// <summary>
    /// Returns true only when TurnPauseBackOn was queued.
    /// </summary>
    public bool OnDialogueExit(DialogueInteractable dialogue, bool holdQueued)
    {
        if (!holdQueued || dialogue == null)
        {
            return false;
        }

        // The queued CantPause no longer has a dialogue to pause. Left to fire, it would
        // turn pause off with nothing left to give it back.
        dialogue.CancelInvoke(CantPause);

        ClientPlayer? clientPlayer = ClientPlayer.Instance;
        PlayerManager? local = clientPlayer == null ? null : clientPlayer.playerMan;
        if (local == null)
        {
            return false;
        }

        LateJoinModule? late = LateJoinModule.Live;
        bool inCutscene = late != null && late.InCutscene;
        // Pause is only given back when that is right for the player's current state. Dead,
        // downed, paused or in a cutscene may block it.
        if (!QuestionPauseRelease.ShouldRelease(
            holdQueued, local.canPause, local.paused, local.dead, local.downed, inCutscene))
        {
            _log.Verbose("left the questions while they were still fading in, the stale hold was dropped and pause left as it was");
            return false;
        }

        // Delayed by 0.1 s so it runs after the exit itself has finished.
        local.Invoke(TurnPauseBackOn, PauseDelaySeconds);
        _log.Info("left the questions while they were still fading in, dropped the stale hold and turned pause back on");
        return true;
    }

    // When a line ends while the local player is in one of the holds AutoAdvanceHold checks,
    // the pending dialogue is cancelled and ClickNext is run again a moment later, so the
    // player is left in what they were doing.
    public bool HoldThroughLineEnd(SpeakingManager speaking)
    {
        if (!FixesModule.SubtitleEndHoldOn || speaking == null)
        {
            return false;
        }

        ClientPlayer? clientPlayer = ClientPlayer.Instance;
        PlayerManager? local = clientPlayer == null ? null : clientPlayer.playerMan;
        if (local == null)
        {
            return false;
        }

        if (!AutoAdvanceHold.StepIn(
            local.dontAllowLockCursor,
            local.lookingAtShelf,
            local.lookingAtComputer,
            local.paused,
            local.customizablesMenuOpen,
            local.placingPoster))
        {
            return false;
        }

        // Cancelling keeps the end of the line from moving the player on. ClickNext queued 0.1 s
        // later carries the dialogue on afterwards.
        speaking.CancelAllDialogue();
        speaking.Invoke(ClickNext, PauseDelaySeconds);
        _log.Verbose($"a line ended while the local player was {Holding(local)}, so they were left in it");
        return true;
    }

    private static string Holding(PlayerManager local)
    {
        if (local.dontAllowLockCursor)
        {
            return "holding an ID card";
        }
        // This text is for logging only. Any hold other than the ID card or customise menu is
        // reported as a poster.
        return local.customizablesMenuOpen ? "in the customise menu" : "placing a poster";
    }

    private static bool IsLocal(PlayerManager? playerMan)
    {
        ClientPlayer? clientPlayer = ClientPlayer.Instance;
        PlayerManager? local = clientPlayer == null ? null : clientPlayer.playerMan;
        // Compared by native pointer, since two interop wrappers can stand for the same object.
        return playerMan != null && local != null
            && playerMan.Pointer == local.Pointer;
    }
}
