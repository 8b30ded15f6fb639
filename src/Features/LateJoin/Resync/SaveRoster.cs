/*
 * Ensures that every active player in the session has a row in the save's per-player tables.
 * EnsureEveryoneIsInTheRoster reads each player's id from their tracked player object and appends
 * the ids that SaveManager's playerIds lacks. It then resizes the five per-player table lists to
 * the new roster length through PlayerIdRoster.Reshape and returns how many ids were appended.
 */
using System.Collections.Generic;
using Overtime.Core;
using Overtime.Logic;

namespace Overtime.Features.LateJoin.Resync;

internal sealed class SaveRoster
{
    private readonly ModuleLog _log;

    public SaveRoster(ModuleLog log) => _log = log;

    public int EnsureEveryoneIsInTheRoster(Fusion.NetworkRunner runner)
    {
        SaveManager save = SaveManager.Instance;
        if (runner == null || save == null || save.playerIds == null)
        {
            return 0;
        }

        int appended = 0;
        foreach (Fusion.PlayerRef player in GameRefs.ActivePlayers(runner))
        {
            string playerId = PlayerIdOf(runner, player);
            // Players without an id are skipped, and an id already present is never added twice,
            // so a second call with the same players appends nothing.
            if (string.IsNullOrWhiteSpace(playerId) || Contains(save.playerIds, playerId))
            {
                continue;
            }

            save.playerIds.Add(playerId);
            appended++;
            _log.Info("player " + player.PlayerId + " was not in the save roster, so their row was added");
        }

        // Tables are resized only when the roster grew; when nothing was appended they are left as
        // they are.
        if (appended == 0)
        {
            return 0;
        }

        // For example, one new player joining a roster of two makes expected 3, and each table is
        // then brought to the counts Reshape gives against that.
        int expected = save.playerIds.Count;
        Reshape(save.inventoryIds, expected);
        Reshape(save.inventoryAmounts, expected);
        Reshape(save.itemStorages, expected);
        Reshape(save.itemStorages2, expected);
        Reshape(save.trashAmounts, expected);
        return appended;
    }

    internal static string PlayerIdOf(Fusion.NetworkRunner runner, Fusion.PlayerRef player)
    {
        Fusion.NetworkObject tracked = runner.GetPlayerObject(player);
        if (tracked == null)
        {
            return null;
        }

        var owner = tracked.GetComponent<ClientPlayer>();
        // The ClientPlayer's inventory manager is used when there is one. Otherwise an
        // InventoryManager on the tracked object is used, and null comes back if neither exists.
        InventoryManager inventory = owner == null ? tracked.GetComponent<InventoryManager>() : owner.inventoryMan;
        return inventory == null ? null : inventory.playerId;
    }

    private static bool Contains(Il2CppSystem.Collections.Generic.List<string> roster, string playerId)
    {
        for (int i = 0; i < roster.Count; i++)
        {
            if (roster[i] == playerId)
            {
                return true;
            }
        }

        return false;
    }

    private static void Reshape(Il2CppSystem.Collections.Generic.List<Il2CppSystem.Collections.Generic.List<int>> rows, int expectedOuterCount)
    {
        if (rows == null)
        {
            return;
        }

        RosterReshape reshape = PlayerIdRoster.Reshape(rows.Count, expectedOuterCount);
        // Rows come off the end and new empty rows go on the end, so earlier rows keep their
        // index.
        for (int i = 0; i < reshape.RowsToDrop; i++)
        {
            rows.RemoveAt(rows.Count - 1);
        }

        for (int i = 0; i < reshape.RowsToAdd; i++)
        {
            rows.Add(new Il2CppSystem.Collections.Generic.List<int>());
        }
    }
}
