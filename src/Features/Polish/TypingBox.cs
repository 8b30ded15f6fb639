/*
 * Holds one shared typing prompt at a time. TryOpen asks TypingBoxRules whether the player's
 * current hold allows it, records that hold and its action map, switches to the dialogue map and
 * registers Tick with OvertimeDriver. Each tick reads the characters typed that frame into the
 * buffer and redraws the store's hint text. The box closes when the player is taken by something
 * else, after 20 seconds without a key, on Escape, or on Enter, which hands the text to the submit
 * callback. Finish unregisters the tick, clears the hint, and puts the recorded map back when
 * TypingBoxRules.MapToRestore allows it.
 */
using System.Text;
using HarmonyLib;
using Overtime.Core;
using Overtime.Logic;
using TMPro;
using UnityEngine;
using UnityEngine.InputSystem;
using Object = UnityEngine.Object;

namespace Overtime.Features.Polish;

/// <summary>
/// A typing prompt drawn in the store's hint text.
///
/// Opening it moves the local player onto the dialogue action map, so the
/// keys typed do not move the player. Closing it puts back the map it found,
/// unless something else has taken the player since.
/// </summary>
internal sealed class TypingBox
{
    public static TypingBox Shared { get; } = new();

    private const float IdleTimeoutSeconds = 20f;

    private readonly ModuleLog _log = Core.Log.For("TypingBox");
    private readonly StringBuilder _typed = new();
    /// <summary>
    /// Built once in the constructor, so the same delegate is handed to OvertimeDriver.Add and
    /// OvertimeDriver.Remove.
    /// </summary>
    private readonly System.Action _tick;

    private TypingBox()
    {
        _tick = Tick;
    }

    public bool IsOpen => _open;
    public BoxKind Kind => _kind;

    /// <summary>The frame the box last closed, so a key that closed it is not read a second time.</summary>
    public int ClosedFrame { get; private set; } = -1;

    private BoxKind _kind;
    private string? _prompt;
    private System.Action<string>? _submit;
    private PlayerHold _atOpen;
    private string? _recordedMap;
    /// <summary>
    /// Unscaled time, so the idle timeout still runs while the game's time scale is changed or
    /// paused.
    /// </summary>
    private float _lastKeypress;
    private int _openedFrame;
    private bool _open;

    public OpenVerdict TryOpen(BoxKind kind, string prompt, System.Action<string> submit)
    {
        // A second caller is turned away while a box is open, and the first box keeps its own
        // prompt and callback.
        if (_open)
            return OpenVerdict.Busy;

        var local = LocalPlayer();
        var hold = ReadHold(local);
        var verdict = TypingBoxRules.CanOpen(kind, hold);

        if (verdict != OpenVerdict.Open)
        {
            _log.Verbose($"{kind} box not opened: {verdict}");
            return verdict;
        }

        _kind = kind;
        _prompt = prompt;
        _submit = submit;
        // This snapshot is the baseline that Tick and Finish compare against, so it is recorded
        // before the map is switched.
        _atOpen = hold;
        _recordedMap = hold.ActionMap;
        _typed.Clear();
        _lastKeypress = Time.unscaledTime;
        _openedFrame = Time.frameCount;
        _open = true;

        // With no local player or no PlayerInput the box still opens, but keys are not kept from
        // moving the player.
        local?.playerInput?.SwitchCurrentActionMap(InputConstants.k_DialogueActionMap);

        OvertimeDriver.Add(_tick);
        Draw();

        _log.Verbose($"{kind} box opened over map {_recordedMap ?? "none"}");
        return OpenVerdict.Open;
    }

    public void Close(string why, bool commandTookOver = false) => Finish(why, commandTookOver);

    private void Tick()
    {
        if (!_open)
            return;

        // The opening press is consumed here, so the open key never
        // completes its own prompt.
        if (Time.frameCount == _openedFrame)
            return;

        if (TypingBoxRules.InteractionStarted(_atOpen, ReadHold(LocalPlayer())))
        {
            Finish("something took hold of the player");
            return;
        }

        if (Time.unscaledTime - _lastKeypress > IdleTimeoutSeconds)
        {
            Finish("a long silence");
            return;
        }

        if (Input.GetKeyDown(KeyCode.Escape))
        {
            Finish("cancelled");
            return;
        }

        // Several characters can arrive in one frame and are handled in order; anything after an
        // Enter in the same string is dropped.
        var typed = Input.inputString;
        for (var i = 0; i < typed.Length; i++)
        {
            var c = typed[i];
            _lastKeypress = Time.unscaledTime;

            if (c == '\b')
            {
                // Backspace on an empty buffer does nothing.
                if (_typed.Length > 0)
                    _typed.Length--;
            }
            else if (c is '\n' or '\r')
            {
                // Taken before Finish, which clears the buffer and the callback; the callback runs
                // after the box has closed, so it may open a new one.
                var text = _typed.ToString();
                var submit = _submit;
                Finish("sent");
                submit?.Invoke(text);
                return;
            }
            else if (_typed.Length < 120)
            {
                // Past 120 characters, keys are dropped but still count as activity for the idle
                // timeout.
                _typed.Append(c);
            }
        }

        Draw();
    }

    private void Draw()
    {
        var head = StoreManager.Instance;
        if (head != null && head.hintText != null)
            head.hintText.text = _prompt + _typed;
    }

    private void Finish(string why, bool commandTookOver = false)
    {
        if (!_open)
            return;

        _open = false;
        // Callers compare this with Time.frameCount to skip the key that closed the box.
        ClosedFrame = Time.frameCount;
        _typed.Clear();
        _submit = null;
        OvertimeDriver.Remove(_tick);

        var head = StoreManager.Instance;
        if (head != null && head.hintText != null)
            head.hintText.text = string.Empty;

        var local = LocalPlayer();
        var hold = ReadHold(local);

        // Only when the map is still the one the box put there.
        var back = TypingBoxRules.MapToRestore(_atOpen, hold, _recordedMap, commandTookOver);

        if (back != null)
            local?.playerInput?.SwitchCurrentActionMap(back);

        _log.Verbose($"{_kind} box closed ({why}), " +
                     (back != null ? $"map back to {back}" : $"map left as {hold.ActionMap ?? "none"}"));
    }

    internal static PlayerHold ReadHold(PlayerManager? local)
    {
        var inGame = GameRefs.ActiveSceneName == "Game";

        // Without a local player only InGame can be true, and the map is null.
        if (local == null)
            return new PlayerHold(inGame, false, false, false, false, false,
                false, false, false, false, false, false, null);

        var live = GameRefs.IsLive(local);
        var fps = local.fpsScript;
        var speak = SpeakingManager.Instance;
        var input = local.playerInput;

        // Downed counts only while the player is live.
        return new PlayerHold(
            InGame: inGame,
            Live: live,
            Paused: local.paused,
            Dead: local.dead,
            Downed: live && local.downed,
            LookingAtShelf: local.lookingAtShelf,
            LookingAtComputer: local.lookingAtComputer,
            CameraLocked: fps != null && (fps.lockMove || fps.lockCam),
            CustomizeOpen: local.customizablesMenuOpen,
            PlacingPoster: local.placingPoster,
            Stuck: local.stuck,
            VoiceOpen: speak != null && speak.inChat,
            ActionMap: input == null ? null : input.currentActionMap?.name);
    }

    private static PlayerManager? LocalPlayer()
    {
        var client = ClientPlayer.Instance;
        // Unity's overloaded == also treats a destroyed instance as null here.
        return client == null ? null : client.playerMan;
    }
}
