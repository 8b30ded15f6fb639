/*
 * Lets a dead or downed local player cycle through other players' spectating cameras. A slow tick,
 * registered in Apply and removed in Revert, reads the game's next and previous input actions and
 * turns each fresh press into a step of +1 or -1. Step builds the list of living players, asks
 * SpectateOrder for the index after the one being watched, and Watch switches to that player's
 * camera. The static instance is set only while the module is applied.
 */
using System.Collections.Generic;
using HarmonyLib;
using Overtime.Config;
using Overtime.Core;
using Overtime.Logic;
using UnityEngine.InputSystem;
using UnityEngine.SceneManagement;

namespace Overtime.Features.Polish
{
    // Spectate: a dead or downed player steps through the cameras of the
    // living with the game's next and previous actions.

    internal sealed partial class SpectateModule : ModuleBase
    {
        private readonly OvertimeConfig _config;
        private readonly System.Action  _tick;

        private readonly KeyEdge _nextEdge     = new KeyEdge();
        private readonly KeyEdge _previousEdge = new KeyEdge();
        /// <summary>
        /// Index into the players list of the camera last switched to. It stays -1 until the first
        /// successful Watch.
        /// </summary>
        private int              _watching     = -1;

        public SpectateModule(OvertimeConfig config) : base("Spectate")
        {
            _config = config;
            _tick   = Tick;
        }

        public override bool Enabled => _config.GetBool("70 Polish", "Spectate Cycling");

        protected override IEnumerable<System.Type> PatchTypes
            => new[] { typeof(SpectatePatch) };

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

        private static PlayerManager LocalPlayer()
        {
            var player = ClientPlayer.Instance;
            return player == null ? null : player.playerMan;
        }

        private static bool Spectating(PlayerManager local)
            => GameRefs.IsLive(local) && (local.dead || local.downed);

        // Read by the Harmony patch.
        private static SpectateModule _live;

        private void Watch(int index, List<PlayerManager> players)
        {
            // An out-of-range index or a missing camera leaves _watching unchanged, so the next
            // step starts from the last good choice.
            if (index < 0 || index >= players.Count) return;

            var player = players[index];
            var camera = player == null ? null : player.spectatingCamera;
            if (camera == null) return;

            camera.SetActive(true);
            CameraManager.Instance?.SetActiveCamera(camera);
            _watching = index;

            // The log is 1-based: index 0 of three players logs "player 1 of 3".
            Log.Info($"watching player {index + 1} of {players.Count}");
        }

        private void Step(int direction)
        {
            var local = LocalPlayer();
            if (!Spectating(local)) return;

            var indexes = Living(local, out var players);
            // With nobody alive to watch, the current view is left as it is.
            if (indexes.Count == 0) return;

            Watch(SpectateOrder.Next(indexes, _watching, direction), players);
        }

        private void Tick()
        {
            var local = LocalPlayer();
            var input = Spectating(local) && !local.paused ? local.playerInput : null;

            // Both edges are suppressed while not spectating or while paused, so a button still
            // held on return is not read as a new press.
            if (input == null || input.actions == null)
            {
                _nextEdge.Suppress();
                _previousEdge.Suppress();
                return;
            }

            // Edge-triggered against the raw held state.
            bool next     = _nextEdge.WentDown(Held(input, InputConstants.k_NextActionID));
            bool previous = _previousEdge.WentDown(Held(input, InputConstants.k_PreviousActionID));

            // Both edges are read every tick. If next and previous go down together, next wins.
            if (next)      Step(1);
            else if (previous) Step(-1);
        }

        private static bool Held(PlayerInput input, string actionId)
        {
            // A missing action reads as not held instead of throwing.
            var action = input.actions.FindAction(actionId, throwIfNotFound: false);
            return action != null && action.IsPressed();
        }

    }
}
