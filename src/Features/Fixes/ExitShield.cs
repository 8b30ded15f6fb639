using Overtime.Core;
using Overtime.Logic;
using UnityEngine;
using UnityEngine.InputSystem;

namespace Overtime.Features.Fixes;

/// <summary>
/// Keeps the local player in what they were doing when a customer's conversation
/// that was somebody else's ends.
///
/// <para>
/// Before the exit runs, this records the local player's movement and camera locks,
/// what they were looking at, the cursor, the pending pause and the input map. After
/// it, all of that is put back, so a conversation held on another machine does not
/// take over the local player's controls.
/// </para>
/// </summary>
internal static class ExitShield
{
    private static readonly ModuleLog Log = Core.Log.For("Fixes");

    /// <remarks>
    /// Returns null when there is nothing to shield: the fix is off, the local player
    /// is the one in the conversation, or they were not locked in anything.
    /// </remarks>
    public static Held? Before(DialogueInteractable? dialogue)
    {
        if (!FixesModule.OtherCustomerExitOn || dialogue == null) return null;

        ClientPlayer? client = ClientPlayer.Instance;
        PlayerManager? player = client == null ? null : client.playerMan;
        FPSController? fps = player == null ? null : player.fpsScript;
        if (fps == null) return null;

        DialogueInteractable? current = player!.curNpcScript;
        // Compares native pointers, since two wrappers can stand for the same game object.
        bool localIsSpeaker = current != null && current.Pointer == dialogue.Pointer;

        // Whether the local camera is looking at this dialogue's head.
        Transform? head = dialogue.head;
        Transform? looking = fps.objectToLookAt;
        bool localLookedAtSpeaker = fps.lookAtState && head != null && looking != null
                                    && looking.Pointer == head.Pointer;

        bool isLocalConversation = OtherExitShield.IsLocalConversation(localIsSpeaker, localLookedAtSpeaker);
        // Only customer conversations that are not the local player's, while they were locked in
        // something, are shielded.
        if (!OtherExitShield.ShouldShield(!dialogue.nonCustomerDialogueInteractable,
                isLocalConversation, fps.lockMove || fps.lockCam))
        {
            return null;
        }

        PlayerInput? input = player!.playerInput;
        InputActionMap? map = input == null ? null : input.currentActionMap;

        return new Held
        {
            Player = player,
            LockMove = fps.lockMove,
            LockCam = fps.lockCam,
            LookAtState = fps.lookAtState,
            LookAt = fps.objectToLookAt,
            Cursor = Cursor.lockState,
            CursorVisible = Cursor.visible,
            PauseQueued = player.IsInvoking(TurnPauseBackOn),
            CanPause = player.canPause,
            Map = map == null ? null : map.name,
            Speaker = dialogue.name,
        };
    }

    public static void After(Held? held, bool pauseQueuedByRelease)
    {
        PlayerManager? player = held == null ? null : held.Player;
        FPSController? fps = player == null ? null : player.fpsScript;
        if (fps == null) return;

        // Decides only whether to log; every value is put back either way.
        bool changed = fps.lockMove != held!.LockMove
                       || fps.lockCam != held.LockCam
                       || !Cursor.lockState.Equals(held.Cursor);

        fps.lockMove = held.LockMove;
        fps.lockCam = held.LockCam;
        fps.lookAtState = held.LookAtState;
        fps.objectToLookAt = held.LookAt;

        Cursor.lockState = held.Cursor;
        Cursor.visible = held.CursorVisible;

        // A re-enable the exit queued is cancelled, but one the player had already queued is kept.
        if (OtherExitShield.ShouldCancelPause(held.CanPause, held.PauseQueued,
                player!.IsInvoking(TurnPauseBackOn), pauseQueuedByRelease))
        {
            player.CancelInvoke(TurnPauseBackOn);
        }

        PlayerInput? input = player.playerInput;
        InputActionMap? map = input == null ? null : input.currentActionMap;
        // Switches the map back by name only when it differs, and only if one was recorded.
        if (held.Map != null && input != null && (map == null || map.name != held.Map))
        {
            input.SwitchCurrentActionMap(held.Map);
            changed = true;
        }

        if (changed) Log.Info(held.Speaker + "'s conversation ended somewhere else, the local player was kept in what they were doing");
    }

    /// <summary>The invoke that turns pause control back on.</summary>
    /// <remarks>
    /// One that was already waiting when the sequence began is left alone, so a
    /// local player who started a pause of their own is handed back to it.
    /// </remarks>
    private const string TurnPauseBackOn = "TurnPauseBackOn";

    /// <summary>What the local player was doing when the shield took the sequence.</summary>
    internal sealed class Held
    {
        public PlayerManager? Player;
        public bool LockMove;
        public bool LockCam;
        public bool LookAtState;
        public Transform? LookAt;
        public CursorLockMode Cursor;
        public bool CursorVisible;
        public bool PauseQueued;
        public bool CanPause;
        public string? Map;
        public string? Speaker;
    }
}
