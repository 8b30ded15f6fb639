/*
 * After a conversation closes, puts the local player's computer or ID card controls back when the
 * game has left a different action map active. InteractionInput decides which view is held and
 * which map to restore, working from the screen state, the current map, the pause state and the
 * chat state.
 */
using Overtime.Core;
using Overtime.Logic;
using UnityEngine;
using UnityEngine.InputSystem;

namespace Overtime.Features.Fixes;

internal static class InteractionInputRestore
{
    public static void AfterExit()
    {
        if (!FixesModule.InteractionInputOn)
        {
            return;
        }

        var client = ClientPlayer.Instance;
        var local = client == null ? null : client.playerMan;
        var playerInput = local == null ? null : local.playerInput;
        if (playerInput == null)
        {
            return;
        }

        // a card counts only when cursor lock is disallowed, and that check comes first, so the
        // scene-wide IDCard search is skipped when it is false
        var held = InteractionInput.Held(local!.lookingAtComputer, Computer.Instance != null && Computer.Instance.interacting, HoldingCard(local));
        var current = playerInput.currentActionMap;
        var map = InteractionInput.MapToRestore(held, current?.name, local.paused, SpeakingManager.Instance != null && SpeakingManager.Instance.inChat);
        // a null map means there is nothing to put back
        if (map == null)
        {
            return;
        }

        playerInput.SwitchCurrentActionMap(map);
        Log.Info($"a conversation ended with the local player still in the {(held == HeldView.Computer ? "computer" : "ID card")}, so its own controls were put back ({map}, the game had left {current?.name ?? "none"})");
    }

    internal static bool HoldingCard(PlayerManager local)
        => local.dontAllowLockCursor && AnyCardUp();

    internal static bool AnyCardUp()
    {
        // searches every IDCard object in the scene and stops at the first one being interacted
        // with
        foreach (var card in UnityEngine.Object.FindObjectsOfType<IDCard>())
        {
            if (card != null && card.interacting)
            {
                return true;
            }
        }
        return false;
    }

    private static readonly ModuleLog Log = Overtime.Core.Log.For("Fixes");
}
