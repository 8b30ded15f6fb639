using System;
using System.Collections.Generic;
using HarmonyLib;
using Overtime.Core;
using Overtime.Logic;
using UnityEngine;

namespace Overtime.Features.Fixes;

/// <summary>
/// Drops a detection-time RPC whose index does not fit the player's timeDetected
/// array, rather than letting it throw on every machine.
/// </summary>
internal static class DetectionIndexGuard
{
    private static readonly ModuleLog Log = Core.Log.For("Fixes");
    /// <summary>
    /// Keys are "playerId:index", cleared whenever the night changes.
    /// </summary>
    private static readonly HashSet<string> SaidTonight = new();
    /// <summary>
    /// -1 so the first report always starts a new night.
    /// </summary>
    private static int _night = -1;

    [HarmonyPatch(typeof(PlayerManager), nameof(PlayerManager.Rpc_CMD_ChangeTimeDetected))]
    internal static class SendPatch
    {
        /// <summary>
        /// Guards both the sending and the receiving RPC, so a bad index is dropped wherever it
        /// shows up.
        /// </summary>
        private static bool Prefix(PlayerManager __instance, int index)
            => Allow(__instance, index, nameof(PlayerManager.Rpc_CMD_ChangeTimeDetected));
    }

    [HarmonyPatch(typeof(PlayerManager), nameof(PlayerManager.Rpc_ChangeTimeDetected))]
    internal static class ReceivePatch
    {
        private static bool Prefix(PlayerManager __instance, int index)
            => Allow(__instance, index, nameof(PlayerManager.Rpc_ChangeTimeDetected));
    }

    /// <summary>
    /// True when the call should run, false when it should be eaten here and now.
    /// </summary>
    private static bool Allow(PlayerManager player, int index, string rpc)
    {
        // Nothing to index into on a machine where it is null, so the call is left to do
        // whatever it always did there.
        if (player == null) return true;

        // A null array gives a null length, and DetectionIndex.ShouldDrop decides what that means.
        int? length = player.timeDetected == null ? null : player.timeDetected.Length;
        if (!DetectionIndex.ShouldDrop(index, length)) return true;

        Report(player, index, length, rpc);

        // Keeps a dropped call from being sent on.
        if (player.InvokeRpc) player.InvokeRpc = false;
        return false;
    }

    /// <remarks>
    /// Once per player and index per night, so the same complaint is not repeated.
    /// </remarks>
    private static void Report(PlayerManager player, int index, int? length, string rpc)
    {
        int night = GameRefs.CurrentNight;
        if (night != _night) { _night = night; SaidTonight.Clear(); }

        int playerId = GameRefs.IsLive(player)
            ? player.Object.InputAuthority.PlayerId
            : -1;
        if (!SaidTonight.Add(playerId + ":" + index))
        {
            return;
        }

        Il2CppSystem.Collections.Generic.List<GameObject>? list = player.enemiesList;
        string enemy = "an enemy that is not on their list";
        // Looks up the enemy name only when the index is inside the enemy list, which can be
        // longer than timeDetected.
        if (list != null && index >= 0 && index < list.Count)
        {
            GameObject? slot = list[index];
            enemy = slot == null ? "a destroyed enemy" : slot.name;
        }

        Log.Warning(rpc + " for player " + playerId + " (" + (Gamertags.Of(playerId) ?? "no name yet")
            + ") carried index " + index + ", " + enemy
            + "; their enemy list has " + (list == null ? 0 : list.Count)
            + " and timeDetected has " + (length?.ToString() ?? "no array")
            + ", so it was dropped instead of throwing on every machine");
    }
}
