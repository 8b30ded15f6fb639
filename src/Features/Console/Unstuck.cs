using Il2CppInterop.Runtime;
using Overtime.Core;
using Overtime.Features.Polish;
using Overtime.Logic;
using UnityEngine;
using Inside = Overtime.Core.Inside;

using Object = UnityEngine.Object;


namespace Overtime.Features.Console;

/// <summary>
/// Gives back the player's camera and movement without touching the run: no money, stock,
/// contract, scare, or simulation state is changed. Two ways in: the slash command, and an
/// optional key. Running it again within ten seconds, or asking for the move, puts the player
/// on the nearest store floor, but never while they are dead or downed or a hunt is running.
/// </summary>
internal sealed class Unstuck
{
    private const string TurnPauseBackOn = "TurnPauseBackOn";
    private const string TurnOffInChat = "TurnOffInChat";
    private readonly ModuleLog _log;

    // What happened last, and when, so the second run of it means something rather than
    // being a third copy of the first.
    private readonly UnstuckEscalation _escalation = new();

    public Unstuck(ModuleLog log) => _log = log;

    /// <summary>
    /// Frees the player's own controls and says what it did in words the reply can carry.
    /// </summary>
    public string Run(bool moveAsked, string source)
    {
        var client = ClientPlayer.Instance;
        var local = client != null ? client.playerMan : null;
        var known = GameRefs.IsLive(local);

        var dead = local != null && local.dead;
        // Downed is only read from a live player, while dead is read from any non-null one.
        var downed = known && local!.downed;
        var resetsBody = local != null && UnstuckPlan.ResetsBody(dead, downed);

        // The command box is closed first, so the keys go back to the body.
        if (TypingBox.Shared.IsOpen) TypingBox.Shared.Close("unstuck", resetsBody);

        if (local == null)
        {
            _log.Info("unstuck from " + source + ": there is no local player here");
            return "there is no player to free here";
        }

        var released = new List<string>();
        // Passing false lets Run also clear the web and the pause menu.
        var freed = Release(client!, local, resetsBody, released, false);

        var what = released.Count == 0
            ? freed ? "put your camera and movement back" : "nothing was holding you"
            : "let go of " + string.Join(", ", released);

        _log.Info("unstuck from " + source + ": " + what
                  + (dead ? ", dead" : "") + (downed ? ", downed" : ""));

        // The move needs a second run within the escalation window, or an explicit ask; a run that
        // freed nothing earns a hint instead.
        if (!_escalation.ShouldMove(Time.unscaledTimeAsDouble, released.Count > 0 || freed, moveAsked))
            return what + (released.Count == 0 && !freed && !moveAsked
                ? ". Run it again within " + UnstuckEscalation.WindowSeconds + " seconds to be put on the nearest store floor"
                : "");

        return what + ". " + Move(local, dead, downed);
    }

    /// <summary>
    /// Lets go of whatever holds a live, standing player and resets their body, leaving the web
    /// and the pause menu alone.
    /// </summary>
    public string Free(string source)
    {
        var client = ClientPlayer.Instance;
        var local = client != null ? client.playerMan : null;
        // Free never runs on a dead or downed player, so it always resets the body.
        if (!GameRefs.IsLive(local) || local!.dead || local.downed) return "nothing to free";

        var released = new List<string>();
        var freed = Release(client!, local, true, released, true);

        var what = released.Count == 0
            ? freed ? "put the camera and movement back" : "found nothing left to let go of"
            : "let go of " + string.Join(", ", released);

        _log.Info("unstuck from " + source + ": " + what);
        return what;
    }

    private bool Release(ClientPlayer client, PlayerManager local, bool resetsBody,
        List<string> released, bool fromWatch)
    {
        ReleaseShelves(local, released);
        ReleaseComputers(released);
        ReleaseCards(local, released);
        ReleasePosters(local, released);
        ReleaseConversation(local, released);

        if (local.customizablesMenuOpen)
        {
            local.CloseCustomizablesMenu();
            released.Add("customisation menu");
        }

        // The web and the pause menu are only let go of when asked for directly.
        if (!fromWatch && local.stuck)
        {
            local.GetUnstuck();
            released.Add("web");
        }

        if (!fromWatch && local.paused)
        {
            local.Unpause();
            released.Add("pause menu");
        }

        // Without a body reset the camera and movement are left as they are, and the result is
        // false.
        if (!resetsBody) return false;

        var freed = ResetBody(client, local);

        var input = local.playerInput;
        // The InGame map is switched back after the reset so input returns to the body.
        if (input != null) input.SwitchCurrentActionMap("InGame");

        return freed;
    }

    /// <summary>
    /// Lets go of every restock shelf the player is still using.
    /// </summary>
    /// <remarks>
    /// A shelf still playing its cutscene is left to finish it.
    /// </remarks>
    private void ReleaseShelves(PlayerManager local, List<string> released)
    {
        var shelves = Shelves.Instance != null ? Shelves.Instance.restockShelves : null;
        if (shelves == null) return;

        var states = new List<ShelfState>(shelves.Length);
        for (var i = 0; i < shelves.Length; i++)
        {
            var shelf = shelves[i];
            states.Add(shelf == null
                ? new ShelfState(false, false)
                : new ShelfState(shelf.interacting, Is(shelf.curPlayerMan, local)));
        }

        // States keep the shelf array's order, so each returned index points back into the same
        // array.
        foreach (var index in UnstuckPlan.ShelvesToRelease(states, local.lookingAtShelf))
        {
            var shelf = shelves[index];
            if (shelf.finishingCutscene)
            {
                _log.Info("shelf " + shelf.name + " is finishing its cutscene, left to finish");
                continue;
            }
            // The shelf's player is set to the local one first, so the stop ends the local
            // player's use.
            shelf.curPlayerMan = local;
            shelf.StopInteract();
            released.Add("shelf");
        }
    }

    /// <summary>
    /// Lets go of the register and any car computer that reads as interacting.
    /// </summary>
    private static void ReleaseComputers(List<string> released)
    {
        var till = global::Computer.Instance;
        if (till != null && till.Interacting)
        {
            till.LeaveComputerImmediate();
            released.Add("computer");
        }

        var cars = Object.FindObjectsOfType<CarComputer>();
        for (var i = 0; i < cars.Length; i++)
        {
            var car = cars[i];
            if (car != null && car.interacting)
            {
                car.StopInteract();
                released.Add("car computer");
            }
        }
    }

    private static void ReleaseCards(PlayerManager local, List<string> released)
    {
        var cards = Object.FindObjectsOfType<IDCard>();
        for (var i = 0; i < cards.Length; i++)
        {
            if (cards[i] != null && cards[i].interacting && Is(cards[i].curPlayerMan, local))
            {
                // Set before the stop, so the card lets go of the local player rather than whoever
                // it last held.
                cards[i].curPlayerMan = local;
                cards[i].StopInteract();
                released.Add("ID card");
            }
        }
    }

    private static void ReleasePosters(PlayerManager local, List<string> released)
    {
        if (!local.placingPoster) return;

        var models = Object.FindObjectsOfType<CreatingPoster>();
        for (var i = 0; i < models.Length; i++)
        {
            if (models[i] != null && models[i].creatingCurrently && Is(models[i].curPlayerMan, local))
            {
                models[i].curPlayerMan = local;
                models[i].CancelCreating();
                released.Add("poster");
            }
        }
    }

    private static void ReleaseConversation(PlayerManager local, List<string> released)
    {
        var speaking = SpeakingManager.Instance;
        var dialogue = local.curNpcScript;
        if (speaking == null || !speaking.inChat || dialogue == null) return;

        dialogue.ExitDialogue();
        released.Add("conversation");
    }

    private bool ResetBody(ClientPlayer client, PlayerManager local)
    {
        var stuck = new List<string>();

        if (local.lookingAtShelf)
        {
            local.lookingAtShelf = false;
            local.HideShelfPrompts();
            stuck.Add("shelf view");
        }

        if (local.lookingAtComputer)
        {
            local.lookingAtComputer = false;
            stuck.Add("computer view");
        }

        // Cleared before MayLockCursor reads it below, so a leftover block cannot keep the cursor
        // free.
        local.dontAllowLockCursor = false;

        var fps = local.fpsScript;
        if (fps != null)
        {
            if (fps.lockMove || fps.lockCam) stuck.Add("movement lock");
            fps.lockMove = false;
            fps.lockCam = false;

            var camera = fps.playerCamera != null ? fps.playerCamera.gameObject : null;
            if (camera != null && !camera.activeSelf)
            {
                // The camera that is active now is turned off before the player's own is turned
                // back on.
                var active = CameraManager.Instance;
                if (active != null) active.DisableActiveCamera();
                camera.SetActive(true);
                stuck.Add("camera");
            }
        }

        var interact = local.interactMan;
        if (interact != null)
        {
            interact.checkForInteractables = true;
            interact.enabled = true;
        }

        if (client.inventoryMan != null) client.inventoryMan.UnpauseUseItem();
        // Both are invoked by method name after 0.1 seconds; renaming these members in the game
        // breaks the call without an error here.
        local.Invoke(TurnPauseBackOn, 0.1f);
        if (SpeakingManager.Instance != null) SpeakingManager.Instance.Invoke(TurnOffInChat, 0.1f);

        if (fps != null && UnstuckPlan.MayLockCursor(
                local.dontAllowLockCursor, local.lookingAtShelf, local.lookingAtComputer, local.paused))
            fps.LockCursor();

        // Only what was found still set is logged.
        if (stuck.Count > 0)
            _log.Info("still set after the stops: " + string.Join(", ", stuck));

        // True only when a view, lock or camera was found still set.
        return stuck.Count > 0;
    }

    /// <summary>
    /// Teleports the player to the nearest store floor point, unless something rules it out.
    /// </summary>
    private string Move(PlayerManager local, bool dead, bool downed)
    {
        // The store's travel points and the spot behind the checkout are the floor a player
        // can be put on.
        var targets = new List<Transform>();
        var travel = StoreTravelPoints.Instance;
        if (travel != null)
        {
            if (travel.targPoints != null)
            {
                foreach (var point in travel.targPoints)
                {
                    if (point != null) targets.Add(point);
                }
            }

            if (travel.behindCheckoutPoint != null) targets.Add(travel.behindCheckoutPoint);
        }

        var hunt = GameRefs.Hunt;
        var teleport = local.tpPlayer;

        // The move is judged only in the scene named Game, with a live, standing player, no hunt
        // running, and at least one floor point and a teleporter.
        var verdict = UnstuckPlan.CheckMove(
            GameRefs.ActiveSceneName == "Game", dead, downed,
            hunt != null && hunt.huntInProgress,
            targets.Count > 0 && teleport != null);
        if (verdict != MoveVerdict.Move)
        {
            _log.Info("unstuck move refused: " + verdict);
            return verdict == MoveVerdict.HuntRunning ? "Not moving you during a hunt"
                : verdict == MoveVerdict.NotAlive ? "Not moving you while you are down"
                : verdict == MoveVerdict.NotInStore ? "There is no store floor here to put you on"
                : "There is no store floor to put you on";
        }

        var here = local.transform.position;
        var points = new List<Point3>(targets.Count);
        foreach (var point in targets)
        {
            var at = point.position;
            points.Add(new Point3(at.x, at.y, at.z));
        }

        // Nearest returns an index into points, which were built in the same order as targets.
        var nearest = targets[UnstuckPlan.Nearest(points, new Point3(here.x, here.y, here.z))];
        Core.Diagnostics.Doing("unstuck teleport to " + nearest.name);
        teleport!.RequestTeleport(nearest.position, local.transform.rotation);
        _log.Info("unstuck moved the player from " + here + " to " + nearest.name
                  + " at " + nearest.position);
        return "Moved you to the nearest store floor";
    }

    private static bool Is(PlayerManager a, PlayerManager b)
        => a != null && b != null && a.Pointer == b.Pointer;
}
