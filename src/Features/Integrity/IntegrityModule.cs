using System;
using System.Collections.Generic;
using Fusion;
using HarmonyLib;
using Overtime.Config;
using Overtime.Core;
using Overtime.Logic;
using UnityEngine;

namespace Overtime.Features.Integrity;

/// <summary>
/// Decides on the host whether a guest's RPC is allowed to run.
///
/// Cheat menu calls, the day's own handshake and purchases are each handed to the
/// guard, together with whether the object they were sent on belongs to the host.
/// A rejected call is stopped before it runs; a purchase whose price the guard
/// corrects goes on with the cheapest price the host's map knows.
/// </summary>
internal sealed class IntegrityModule : ModuleBase
{
    /// <summary>
    /// Set by Apply and cleared by Revert, so the static Harmony prefixes can tell whether the
    /// module is live; while it is null every call is let through.
    /// </summary>
    private static IntegrityModule? _live;

    private readonly OvertimeConfig _config;
    /// <summary>
    /// Counts calls across the whole session, so it is reset on Revert and whenever the network
    /// session shuts down.
    /// </summary>
    private readonly RpcGuard _guard = new();

    public IntegrityModule(OvertimeConfig config) : base("Integrity") => _config = config;

    /// <summary>
    /// Each entry here is a patch class nested below; one that is left out of this list is never
    /// applied.
    /// </summary>
    protected override IEnumerable<Type> PatchTypes => new[]
    {
        typeof(CheatMoneyPatch), typeof(CheatSpeedPatch), typeof(CheatNextDayPatch),
        typeof(CheatCertainDayPatch), typeof(CheatSpawnCowPatch), typeof(CheatSpawnCustomerPatch),
        typeof(CheatStartHuntPatch), typeof(CheatMonsterQueuePatch), typeof(LoadLatestSavePatch),
        typeof(CompleteDayPatch), typeof(LoadEndScenePatch), typeof(StartFinalSequencePatch),
        typeof(AnotherPlayerCompletedPatch), typeof(SetValuesForClientsPatch), typeof(PurchasePatch),
        typeof(SetReadyPatch), typeof(SetPlayerNamePatch), typeof(SessionEndPatch),
    };

    private bool ValidationOn => _config.GetBool("21 Network Integrity", "Validate Rpc Senders");
    private bool CheatsBlocked => _config.GetBool("21 Network Integrity", "Block Cheat Menu Rpcs");
    private bool RateLimitOn => _config.GetBool("21 Network Integrity", "Rate Limit Resync Requests");
    private bool LogRejections => _config.GetBool("21 Network Integrity", "Log Rejected Rpcs");

    protected override void Apply() => _live = this;

    protected override void Revert()
    {
        _guard.Reset();
        _live = null;
    }

    /// <summary>
    /// True when the call may run. A rejected call is stopped, and a corrected one
    /// has its claimed price replaced before it runs.
    /// </summary>
    ///
    /// <remarks>
    /// Only the host judges anything. Cheat menu calls are judged only while they
    /// are set to be blocked, and only purchases have host prices to be held to.
    /// </remarks>
    private static bool Judge(string type, string method, NetworkBehaviour? behaviour, ref float claimedPrice)
    {
        IntegrityModule? module = _live;
        // InvokeRpc false means the call is the local run rather than the send, so only the send
        // is judged.
        if (module == null || behaviour == null || !behaviour.InvokeRpc) return true;
        if (!module.ValidationOn) return true;

        NetworkRunner? runner = behaviour.Runner;
        // Guests and offline play let everything through: only the machine acting as server
        // judges.
        if (runner == null || !runner.IsServer) return true;

        // Cheat menu calls pass untouched while blocking is off, but every other call is still
        // judged.
        if (string.Equals(type, nameof(CheatsMenu), StringComparison.Ordinal) && !module.CheatsBlocked) return true;

        // The type name decides later whether host prices are looked up, so it must match nameof
        // of the patched class.
        RpcCall call = new(type, method, judged: true, OwnedByHost(behaviour, runner), claimedPrice);
        IReadOnlyList<float>? prices = HostPrices(type);
        // Unscaled time, so changing the game speed cannot stretch or shrink the rate limit
        // windows.
        RpcDecision decision = module._guard.Judge(call, prices, Time.unscaledTimeAsDouble);

        switch (decision.Verdict)
        {
            case RpcVerdict.Reject:
            {
                // A rate limit that the host has switched off is no limit at all.
                if (decision.Caller == RpcCaller.RateLimited && !module.RateLimitOn) return true;

                module.Report(method, decision.Why);
                // Clearing InvokeRpc together with returning false keeps the RPC from being sent
                // as well as from running.
                behaviour.InvokeRpc = false;
                return false;
            }

            case RpcVerdict.Correct:
            {
                // The claimed price is swapped for the cheapest one the host knows.
                float corrected = Cheapest(prices);
                module.Report(method, decision.Why + " (" + claimedPrice + " became " + corrected + ")");
                // Writes through the ref into Harmony's cost argument, so the original method runs
                // with the corrected price.
                claimedPrice = corrected;
                return true;
            }

            default:
                return true;
        }
    }

    private static bool Judge(string type, string method, NetworkBehaviour? behaviour)
    {
        // Calls with no price pass zero, which the guard has no host prices to hold it to.
        float unclaimed = 0f;
        return Judge(type, method, behaviour, ref unclaimed);
    }

    /// <summary>Was this behaviour's input authority held by the host themselves.</summary>
    private static bool OwnedByHost(NetworkBehaviour behaviour, NetworkRunner runner)
    {
        NetworkObject? obj = behaviour.Object;
        // A behaviour with no network object counts as not the host's.
        return obj != null && obj.InputAuthority == runner.LocalPlayer;
    }

    /// <summary>
    /// The cost of every purchase node in the scene, or null for calls that have
    /// no cost to be wrong about.
    /// </summary>
    private static IReadOnlyList<float>? HostPrices(string type)
    {
        // Only purchases are checked against host prices; the scene search runs on every purchase
        // call, not only ones that end up corrected.
        if (!string.Equals(type, nameof(PurchaseManager), StringComparison.Ordinal)) return null;

        Il2CppInterop.Runtime.InteropTypes.Arrays.Il2CppArrayBase<PurchaseNode>? nodes =
            UnityEngine.Object.FindObjectsByType<PurchaseNode>(FindObjectsSortMode.None);
        // No purchase nodes in the scene gives null, the same as a call with no cost.
        if (nodes == null || nodes.Length == 0) return null;

        List<float> costs = new(nodes.Length);
        foreach (PurchaseNode node in nodes)
            if (node != null) costs.Add(node.cost);
        return costs;
    }

    private static float Cheapest(IReadOnlyList<float>? prices)
    {
        // Zero when the host knows no prices.
        if (prices == null || prices.Count == 0) return 0f;
        float best = prices[0];
        foreach (float price in prices) if (price < best) best = price;
        return best;
    }

    /// <remarks>
    /// Throttled by the guard, so one method turned away again and again does not
    /// flood the log.
    /// </remarks>
    private void Report(string method, string why)
    {
        if (!LogRejections) return;
        // Zero is the key shared by every rejection report, so the throttle works per method.
        if (_guard.ShouldLog(0, method))
            Log.Info("turned away " + method + ": a guest could " + why + ". Turn Validate Rpc Senders off if that was you and you meant it.");
    }

    /// <remarks>
    /// What the guard has counted belongs to one session, so it resets between sessions.
    /// </remarks>
    private void OnSessionEnded() => _guard.Reset();

    [HarmonyPatch(typeof(FusionNetworkManager), nameof(FusionNetworkManager.OnShutdown))]
    internal static class SessionEndPatch
    {
        /// <summary>
        /// Runs on guests as well as the host, so any session ending clears the counts.
        /// </summary>
        private static void Postfix() => _live?.OnSessionEnded();
    }

    // ---- the cheat menu -------------------------------------------------------
    //
    // Each returns false when the call is not allowed to run, and setting InvokeRpc
    // to false alongside that is what keeps the RPC from being sent at all.

    [HarmonyPatch(typeof(CheatsMenu), "Rpc_CMD_ChangeMoney")]
    internal static class CheatMoneyPatch
    {
        private static bool Prefix(CheatsMenu __instance) => Judge(nameof(CheatsMenu), "Rpc_CMD_ChangeMoney", __instance);
    }

    [HarmonyPatch(typeof(CheatsMenu), "Rpc_CMD_ChangeSpeed")]
    internal static class CheatSpeedPatch
    {
        private static bool Prefix(CheatsMenu __instance) => Judge(nameof(CheatsMenu), "Rpc_CMD_ChangeSpeed", __instance);
    }

    [HarmonyPatch(typeof(CheatsMenu), "Rpc_CMD_SkipToNextDay")]
    internal static class CheatNextDayPatch
    {
        private static bool Prefix(CheatsMenu __instance) => Judge(nameof(CheatsMenu), "Rpc_CMD_SkipToNextDay", __instance);
    }

    [HarmonyPatch(typeof(CheatsMenu), "Rpc_CMD_SkipToCertainDay")]
    internal static class CheatCertainDayPatch
    {
        private static bool Prefix(CheatsMenu __instance) => Judge(nameof(CheatsMenu), "Rpc_CMD_SkipToCertainDay", __instance);
    }

    [HarmonyPatch(typeof(CheatsMenu), "Rpc_CMD_SpawnCow")]
    internal static class CheatSpawnCowPatch
    {
        private static bool Prefix(CheatsMenu __instance) => Judge(nameof(CheatsMenu), "Rpc_CMD_SpawnCow", __instance);
    }

    [HarmonyPatch(typeof(CheatsMenu), "Rpc_CMD_SpawnCustomer")]
    internal static class CheatSpawnCustomerPatch
    {
        private static bool Prefix(CheatsMenu __instance) => Judge(nameof(CheatsMenu), "Rpc_CMD_SpawnCustomer", __instance);
    }

    [HarmonyPatch(typeof(CheatsMenu), "Rpc_CMD_StartHunt")]
    internal static class CheatStartHuntPatch
    {
        private static bool Prefix(CheatsMenu __instance) => Judge(nameof(CheatsMenu), "Rpc_CMD_StartHunt", __instance);
    }

    [HarmonyPatch(typeof(CheatsMenu), "Rpc_CMD_AddMonsterToSpawnQueue")]
    internal static class CheatMonsterQueuePatch
    {
        private static bool Prefix(CheatsMenu __instance) => Judge(nameof(CheatsMenu), "Rpc_CMD_AddMonsterToSpawnQueue", __instance);
    }

    // ---- the day's own handshake ----------------------------------------------

    [HarmonyPatch(typeof(PlayerManager), "Rpc_CMD_LoadLatestSave")]
    internal static class LoadLatestSavePatch
    {
        private static bool Prefix(PlayerManager __instance) => Judge(nameof(PlayerManager), "Rpc_CMD_LoadLatestSave", __instance);
    }

    [HarmonyPatch(typeof(PlayerManager), "Rpc_CMD_CompleteDay")]
    internal static class CompleteDayPatch
    {
        private static bool Prefix(PlayerManager __instance) => Judge(nameof(PlayerManager), "Rpc_CMD_CompleteDay", __instance);
    }

    [HarmonyPatch(typeof(EndOfDayReport), "Rpc_CMD_LoadEndScene")]
    internal static class LoadEndScenePatch
    {
        private static bool Prefix(EndOfDayReport __instance) => Judge(nameof(EndOfDayReport), "Rpc_CMD_LoadEndScene", __instance);
    }

    [HarmonyPatch(typeof(StoreManager), "Rpc_CMD_StartFinalSequence")]
    internal static class StartFinalSequencePatch
    {
        private static bool Prefix(StoreManager __instance) => Judge(nameof(StoreManager), "Rpc_CMD_StartFinalSequence", __instance);
    }

    [HarmonyPatch(typeof(StoreManager), "Rpc_CMD_AnotherPlayerCompleted")]
    internal static class AnotherPlayerCompletedPatch
    {
        private static bool Prefix(StoreManager __instance) => Judge(nameof(StoreManager), "Rpc_CMD_AnotherPlayerCompleted", __instance);
    }

    [HarmonyPatch(typeof(SaveManager), "Rpc_CMD_SetValuesForClients")]
    internal static class SetValuesForClientsPatch
    {
        private static bool Prefix(SaveManager __instance) => Judge(nameof(SaveManager), "Rpc_CMD_SetValuesForClients", __instance);
    }

    /// <remarks>
    /// The one call here that carries a price, so it is the one the guard may
    /// correct rather than only accept or reject.
    /// </remarks>
    [HarmonyPatch(typeof(PurchaseManager), nameof(PurchaseManager.Rpc_CMD_PurchaseObj))]
    internal static class PurchasePatch
    {
        /// <summary>
        /// The parameter name cost must match the patched method's argument for Harmony to bind the
        /// ref.
        /// </summary>
        private static bool Prefix(PurchaseManager __instance, ref float cost) =>
            Judge(nameof(PurchaseManager), nameof(PurchaseManager.Rpc_CMD_PurchaseObj), __instance, ref cost);
    }

    [HarmonyPatch(typeof(PlayerReady), "Rpc_CMD_SetReady")]
    internal static class SetReadyPatch
    {
        private static bool Prefix(PlayerReady __instance) => Judge(nameof(PlayerReady), "Rpc_CMD_SetReady", __instance);
    }

    [HarmonyPatch(typeof(PlayerManager), "Rpc_CMD_SetPlayerName")]
    internal static class SetPlayerNamePatch
    {
        private static bool Prefix(PlayerManager __instance) => Judge(nameof(PlayerManager), "Rpc_CMD_SetPlayerName", __instance);
    }
}
