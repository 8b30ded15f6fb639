using System;
using System.Globalization;
using Overtime.Core;
using Overtime.Logic;
using HarmonyLib;
using UnityEngine;

namespace Overtime.Features.Fixes;

/// <summary>
/// Fills the spawn queue for an endless or chaos night's hunt from the night's point
/// budget, and empties it again once the hunt has spawned.
/// </summary>
[HarmonyPatch(typeof(HuntManager), nameof(HuntManager.SpawnEnemies))]
internal static class EndlessHuntSpend
{
    private static readonly ModuleLog Log = Core.Log.For("Fixes");

    /// <remarks>
    /// Whether this hunt's prefix queued anything, so the postfix knows to clear the
    /// queue. Reset at the start of every hunt.
    /// </remarks>
    private static bool _queued;

    /// <summary>
    /// A low priority, so this prefix runs after any prefix of higher priority on SpawnEnemies.
    /// </summary>
    [HarmonyPriority(200)]
    private static void Prefix(HuntManager __instance)
    {
        // Cleared first, so a hunt that returns early never lets the postfix clear a queue it did
        // not fill.
        _queued = false;
        if (__instance == null || !GameRefs.IsHost) return;

        CurrentDayManager? day = CurrentDayManager.Instance;
        StoreManager? store = StoreManager.Instance;
        SaveManager? save = SaveManager.Instance;
        var queue = store == null ? null : store.forceSpawnQueue;
        // A queue that already has entries is left to whoever filled it, and normal mode (below 1)
        // is not touched.
        if (day == null || save == null || queue == null || queue.Count > 0
            || store!.playerMans == null
            || SaveManager.GetGameMode(SaveManager.CurrentSaveSlot) < 1
            // The story's own hunt must not be touched.
            || save.huntsDone == 1)
        {
            return;
        }

        // Fewer than two players uses the singleplayer point table.
        var table = store.playerMans.Count < 2
            ? __instance.monsterSingleplayerDifficultyPoints
            : __instance.monsterDifficultyPoints;
        if (table == null || table.Length == 0)
        {
            return;
        }

        // Copied out so the spend works on a plain array.
        int[] config = new int[table.Length];
        for (int i = 0; i < config.Length; ++i)
        {
            config[i] = table[i];
        }

        // The night's budget in points, from the day and how many have been let through.
        int points = ChaosState.On
            ? ChaosDial.HuntBudget(day.curDay, store.doppelsLetThru)
            : EndlessHunt.Budget(day.curDay, store.doppelsLetThru);

        System.Collections.Generic.List<int> queued = EndlessHunt.Spend(
            points, config,
            bound => UnityEngine.Random.Range(0, bound));
        if (queued.Count == 0)
        {
            return;
        }

        foreach (int type in queued)
        {
            queue.Add(type);
        }
        _queued = true;

        Log.Info((ChaosState.On ? "chaos" : "endless") + " night " + day.curDay.ToString(CultureInfo.InvariantCulture)
            + ", " + store.doppelsLetThru.ToString(CultureInfo.InvariantCulture)
            + " let through: " + points.ToString(CultureInfo.InvariantCulture) + " points, "
            + HuntMix.Describe(queued));
    }

    /// <remarks>
    /// Empties the queue once the hunt has spawned from it.
    /// </remarks>
    private static void Postfix()
    {
        if (_queued)
        {
            // Only clears a queue this hunt's prefix filled, so queues from elsewhere are kept.
            StoreManager.Instance?.forceSpawnQueue?.Clear();
            _queued = false;
        }
    }
}
