using System;
using System.Collections.Generic;
using Fusion;
using HLG.Patching.Unity;
using Overtime.Core;
using Overtime.Features.LateJoin;
using Overtime.Logic;
using UnityEngine;
using UnityEngine.InputSystem;

namespace Overtime.Features.Waiting
{
    /// <summary>
    /// Who on the list has walked off. A player who goes three minutes with no
    /// movement and no mouse, stick, or button stops counting for the waits until
    /// they play again. Movement is read on the host from each player's networked
    /// position and view. Input is local: it can only say that this machine's player
    /// is back, which a guest passes on to the host as a "still here".
    /// </summary>
    internal sealed class AwayTracker
    {
        /// <summary>
        /// Three minutes, handed to the watch in seconds: 3 * 60 = 180.
        /// </summary>
        private const double AwayMinutes = 3;

        private readonly ModuleLog _log;
        private readonly AwayWatch _watch = new AwayWatch(AwayMinutes * 60);
        /// <summary>
        /// Ids seen on this pass, rebuilt every sample.
        /// </summary>
        private readonly HashSet<int> _seen = new HashSet<int>();
        private readonly List<int> _gone = new List<int>();
        /// <summary>
        /// Every id that has ever been sampled, so one who leaves can be forgotten later.
        /// </summary>
        private readonly HashSet<int> _known = new HashSet<int>();

        public AwayTracker(ModuleLog log) { _log = log; }

        public bool IsAway(int playerId) => _watch.IsAway(playerId);

        public void Touch(int playerId, double now)
        {
            if (_watch.Touch(playerId, now)) _log.Info("player " + playerId + " is back");
        }

        /// <summary>Read every player's movement. Host only: guests are sampled over the network.</summary>
        public void Sample(double now)
        {
            var players = StoreManager.Instance != null ? StoreManager.Instance.playerMans : null;
            // Outside the game scene nobody is sampled and nobody is forgotten.
            if (players == null || GameRefs.ActiveSceneName != "Game") return;

            var day = CurrentDayManager.Instance;
            var cutscene = LateJoinModule.Live;
            // False before the day is set up or during a cutscene, when standing still says
            // nothing about being away.
            bool normal = day != null && day.alreadySetUpDay && (cutscene == null || !cutscene.InCutscene);

            _seen.Clear();
            for (int i = 0; i < players.Count; i++)
            {
                var player = players[i];
                var fps = player == null ? null : player.fpsScript;
                // A player without a live body is left out of this pass, but is only forgotten
                // once they are also gone from the room.
                if (!GameRefs.IsLive(player) || !GameRefs.IsLive(fps)) continue;
                // Keyed by the input authority's player id, the same id that "still here" and the
                // wait seats use.
                int id = player.Object.InputAuthority.PlayerId;
                _seen.Add(id);
                _known.Add(id);

                var position = fps.NetPosition;
                var angles = fps.NetRotation.eulerAngles;
                // True only when the player changes between away and back, so each change is
                // logged once.
                if (_watch.Sample(id, now, normal, position.x, position.y, position.z, angles.y, angles.x))
                {
                    _log.Info(_watch.IsAway(id)
                        ? "player " + id + " has not moved for " + AwayMinutes
                            + " minutes, so the waits stop waiting for them"
                        : "player " + id + " is back");
                }
            }

            // Built apart from the loop so that _known is not changed while it is being walked.
            _gone.Clear();
            foreach (int id in _known)
                if (!_seen.Contains(id) && !InRoom(id)) _gone.Add(id);
            foreach (int id in _gone) { _known.Remove(id); _watch.Forget(id); }
        }

        /// <summary>
        /// _seen and _gone are rebuilt on every sample, so they do not need clearing here.
        /// </summary>
        public void Reset() { _watch.Reset(); _known.Clear(); }

        /// <summary>True while a key, the mouse, or the gamepad is being used here.</summary>
        public static bool LocalInput()
        {
            var mouse = UnityEngine.InputSystem.Mouse.current;
            var pad = Gamepad.current;
            float looked = mouse == null ? 0f : mouse.delta.ReadValue().sqrMagnitude;
            if (pad == null)
            {
                // With no gamepad only keys and mouse movement count.
                return AwayInput.Touched(Input.anyKey, looked, 0f, 0f, 0f, false);
            }
            bool pressed = pad.buttonSouth.isPressed || pad.buttonNorth.isPressed
                || pad.buttonEast.isPressed || pad.buttonWest.isPressed
                || pad.leftShoulder.isPressed || pad.rightShoulder.isPressed
                || pad.startButton.isPressed || pad.selectButton.isPressed
                || pad.leftStickButton.isPressed || pad.rightStickButton.isPressed
                || pad.dpad.ReadValue().sqrMagnitude > 0f;
            return AwayInput.Touched(
                Input.anyKey, looked,
                pad.leftStick.ReadValue().magnitude, pad.rightStick.ReadValue().magnitude,
                Mathf.Max(pad.leftTrigger.ReadValue(), pad.rightTrigger.ReadValue()),
                pressed);
        }

        /// <summary>
        /// Walks the runner's active players, so it costs one pass over the room for each id being
        /// checked.
        /// </summary>
        private static bool InRoom(int playerId)
        {
            foreach (var player in GameRefs.ActivePlayers(GameRefs.Runner))
                if (player.PlayerId == playerId) return true;
            return false;
        }
    }
}
