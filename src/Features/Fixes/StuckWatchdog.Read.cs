namespace Overtime.Features.Fixes;

using Overtime.Core;
using Overtime.Features.LateJoin;
using Overtime.Features.Polish;
using Overtime.Logic;
using UnityEngine;
using UnityEngine.InputSystem;

internal sealed partial class StuckWatchdog {
    /// <summary>
    /// One look at the local player and the screens around it. What the game gives no way to read
    /// keeps the sample's default.
    /// </summary>
    private static StuckSample Read(PlayerManager local) {
        if (local == null || !GameRefs.IsLive(local) || GameRefs.ActiveSceneName != "Game") {
            return OutOfStore;
        }

        FPSController fps = local.fpsScript;
        PlayerInput input = local.playerInput;
        InputActionMap map = input == null ? null : input.currentActionMap;
        string mapName = map == null ? null : map.name;
        Camera own = fps == null ? null : fps.playerCamera;
        Camera main = Camera.main;
        Computer till = Computer.Instance;
        SpeakingManager speaking = SpeakingManager.Instance;
        LateJoinModule late = LateJoinModule.Live;
        bool customising = local.customizablesMenuOpen;

        return new StuckSample {
            InStore = true,
            Alive = !local.dead && !local.downed,
            // A web or a poster being placed holds the body on the game's own terms.
            HeldByGame = local.stuck || local.placingPoster,
            Cutscene = late != null && late.InCutscene,
            TypingOpen = TypingBox.Shared.IsOpen,
            Talking = speaking != null && speaking.inChat,
            Paused = local.paused,
            CheatMenu = CheatMenuShowing(),
            LookingAtComputer = local.lookingAtComputer,
            ComputerOpen = till != null && till.interacting,
            LookingAtShelf = local.lookingAtShelf,
            ShelfOpen = AnyShelfOpen(),
            // The game refuses the cursor lock while a card is held; the card itself says whether
            // it is up.
            CardHold = local.dontAllowLockCursor,
            CardOpen = InteractionInputRestore.AnyCardUp(),
            Customising = customising,
            // Nothing tells whether the menu's panel is showing, so an open menu is taken as shown.
            CustomiseShowing = customising,
            ComputerMapWrong = mapName != "Computer",
            Gamepad = input != null && input.currentControlScheme == Gamepad,
            CursorLocked = UnityEngine.Cursor.lockState == CursorLockMode.Locked,
            OtherCameraOn = main != null && (own == null || main.Pointer != own.Pointer),
            PlayerCameraOn = own != null && own.gameObject.activeSelf,
            OnWalkingMap = mapName != Dialogue && mapName != Interrogation,
            InputActive = input != null && input.isActiveAndEnabled && map != null,
            LockMove = fps != null && fps.lockMove,
            LockCam = fps != null && fps.lockCam,
        };
    }
}
