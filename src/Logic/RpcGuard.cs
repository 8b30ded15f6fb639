using System;
using System.Collections.Generic;

namespace Overtime.Logic;

/// <summary>
/// Judges, on the host, the RPCs a guest sends: who may make each call, how often a resync may be
/// asked for, and whether a purchase claims a price the host's map knows. What it counts belongs
/// to one session, so Reset clears it.
/// </summary>
public sealed class RpcGuard
{
    /// <summary>A resync may be asked for this many times at once, then once per gap.</summary>
    public const int ResyncBurst = 2;

    public const double ResyncGapSeconds = 20d;

    /// <summary>Each method's rejection is written this many times, then every hundredth time.</summary>
    public const int LoggedInFull = 3;

    public const int LogEvery = 100;

    /// <summary>A claimed price this close to one the host knows is that price.</summary>
    private const float PriceSlack = 0.01f;

    private readonly record struct Rule(RpcCaller Caller, string Why);

    /// <summary>Keyed by "Type.Method"; a call not listed is free.</summary>
    private static readonly Dictionary<string, Rule> Rules = new(StringComparer.Ordinal)
    {
        ["CheatsMenu.Rpc_CMD_ChangeMoney"] = new(RpcCaller.HostOnly, "set the money"),
        ["CheatsMenu.Rpc_CMD_ChangeSpeed"] = new(RpcCaller.HostOnly, "change the game speed"),
        ["CheatsMenu.Rpc_CMD_SkipToNextDay"] = new(RpcCaller.HostOnly, "skip to the next night"),
        ["CheatsMenu.Rpc_CMD_SkipToCertainDay"] = new(RpcCaller.HostOnly, "skip to any night"),
        ["CheatsMenu.Rpc_CMD_SpawnCow"] = new(RpcCaller.HostOnly, "spawn the cow"),
        ["CheatsMenu.Rpc_CMD_SpawnCustomer"] = new(RpcCaller.HostOnly, "spawn a customer"),
        ["CheatsMenu.Rpc_CMD_StartHunt"] = new(RpcCaller.HostOnly, "start a hunt"),
        ["CheatsMenu.Rpc_CMD_AddMonsterToSpawnQueue"] = new(RpcCaller.HostOnly, "queue up monsters"),
        ["PlayerManager.Rpc_CMD_LoadLatestSave"] = new(RpcCaller.RateLimited, "make the host resend the whole save over and over"),
        ["PlayerManager.Rpc_CMD_CompleteDay"] = new(RpcCaller.OwnerOnly, "finish the night for somebody else"),
        ["EndOfDayReport.Rpc_CMD_LoadEndScene"] = new(RpcCaller.HostOnly, "end the night for everybody"),
        ["StoreManager.Rpc_CMD_StartFinalSequence"] = new(RpcCaller.HostOnly, "start the final sequence"),
        ["StoreManager.Rpc_CMD_AnotherPlayerCompleted"] = new(RpcCaller.Free, string.Empty),
        ["SaveManager.Rpc_CMD_SetValuesForClients"] = new(RpcCaller.HostOnly, "overwrite everybody's save values"),
        ["PurchaseManager.Rpc_CMD_PurchaseObj"] = new(RpcCaller.PriceFromHost, "buy something at a price of their own"),
        ["PlayerReady.Rpc_CMD_SetReady"] = new(RpcCaller.OwnerOnly, "ready up for somebody else"),
        ["PlayerManager.Rpc_CMD_SetPlayerName"] = new(RpcCaller.OwnerOnly, "rename somebody else"),
    };

    private readonly SendRate _resyncs = new(ResyncGapSeconds, ResyncBurst);
    private readonly Dictionary<string, int> _rateKeys = new(StringComparer.Ordinal);
    private readonly Dictionary<string, int> _logged = new(StringComparer.Ordinal);

    /// <summary>
    /// What to do with one call. <paramref name="hostPrices"/> are the prices the host's map
    /// knows, or null where the call has none to be held to.
    /// </summary>
    public RpcDecision Judge(RpcCall call, IReadOnlyList<float>? hostPrices, double now)
    {
        if (call == null || !call.Judged || !Rules.TryGetValue(call.Type + "." + call.Method, out Rule rule))
            return Allow(RpcCaller.Free);

        // The host's own calls on the host's own objects are the host's business.
        if (call.OwnedByHost)
            return Allow(rule.Caller);

        switch (rule.Caller)
        {
            case RpcCaller.HostOnly:
                return new RpcDecision(rule.Caller, RpcVerdict.Reject, rule.Why);

            case RpcCaller.RateLimited:
                return _resyncs.Allow(RateKey(call), now)
                    ? Allow(rule.Caller)
                    : new RpcDecision(rule.Caller, RpcVerdict.Reject, rule.Why);

            case RpcCaller.PriceFromHost:
                // With no prices known there is nothing to hold the claim to.
                if (hostPrices == null || hostPrices.Count == 0 || Known(call.ClaimedPrice, hostPrices))
                    return Allow(rule.Caller);
                return new RpcDecision(rule.Caller, RpcVerdict.Correct, rule.Why);

            default:
                // OwnerOnly calls reach the host only from the object's own player, which the
                // network already holds them to; a guest's call on a guest's object is theirs.
                return Allow(rule.Caller);
        }
    }

    /// <summary>
    /// Whether a rejection of this method should be written now: the first few in full, then
    /// one in every hundred, so one method turned away again and again does not flood the log.
    /// </summary>
    public bool ShouldLog(int key, string method)
    {
        string id = key.ToString(System.Globalization.CultureInfo.InvariantCulture) + "/" + method;
        _logged.TryGetValue(id, out int count);
        count++;
        _logged[id] = count;
        return count <= LoggedInFull || count % LogEvery == 0;
    }

    /// <summary>Forgets every count: a new session starts clean.</summary>
    public void Reset()
    {
        _resyncs.Clear();
        _rateKeys.Clear();
        _logged.Clear();
    }

    private static RpcDecision Allow(RpcCaller caller) => new(caller, RpcVerdict.Allow, string.Empty);

    private static bool Known(float claimed, IReadOnlyList<float> prices)
    {
        foreach (float price in prices)
            if (Math.Abs(price - claimed) <= PriceSlack) return true;
        return false;
    }

    /// <summary>Each rate-limited method counts in a bucket of its own.</summary>
    private int RateKey(RpcCall call)
    {
        string id = call.Type + "." + call.Method;
        if (!_rateKeys.TryGetValue(id, out int key))
        {
            key = _rateKeys.Count;
            _rateKeys[id] = key;
        }
        return key;
    }
}
