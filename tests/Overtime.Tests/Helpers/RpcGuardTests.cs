/*
 * Tests RpcGuard, which judges an incoming remote call by its type and method name. Some calls are
 * allowed only from the host, purchases are checked against the host's prices, some calls must
 * come from their owner, and unlisted calls pass. The guard keeps state for rate-limiting resync
 * calls, which Reset clears, and for throttling its log.
 */
using Overtime.Logic;
using Xunit;

namespace Overtime.Tests.Helpers;

public class RpcGuardTests
{
    /// <summary>
    /// The host's price list. A price of 0.5 is not on it and gets corrected, while 12.5 is on it
    /// and passes.
    /// </summary>
    private static readonly float[] Prices = { 5f, 12.5f };

    [Theory]
    [InlineData("CheatsMenu", "Rpc_CMD_ChangeMoney", false, 0f, RpcVerdict.Reject, RpcCaller.HostOnly)]
    [InlineData("CheatsMenu", "Rpc_CMD_ChangeMoney", true, 0f, RpcVerdict.Allow, RpcCaller.HostOnly)]
    [InlineData("PurchaseManager", "Rpc_CMD_PurchaseObj", false, 0.5f, RpcVerdict.Correct, RpcCaller.PriceFromHost)]
    [InlineData("PurchaseManager", "Rpc_CMD_PurchaseObj", false, 12.5f, RpcVerdict.Allow, RpcCaller.PriceFromHost)]
    [InlineData("PlayerReady", "Rpc_CMD_SetReady", false, 0f, RpcVerdict.Allow, RpcCaller.OwnerOnly)]
    [InlineData("Somebody", "Rpc_Anything", false, 0f, RpcVerdict.Allow, RpcCaller.Free)]
    public void Judge_gives_each_call_its_rule(string type, string method, bool host, float price, RpcVerdict verdict, RpcCaller caller)
    {
        // The last assert requires every non-Allow verdict to carry a reason and every Allow to
        // carry none.
        var decision = new RpcGuard().Judge(new RpcCall(type, method, true, host, price), Prices, 0);
        Assert.Equal(verdict, decision.Verdict);
        Assert.Equal(caller, decision.Caller);
        Assert.Equal(verdict == RpcVerdict.Allow, decision.Why.Length == 0);
    }

    [Fact]
    public void A_purchase_with_no_host_prices_or_an_unjudged_call_passes()
    {
        var guard = new RpcGuard();
        // Without a price list, a purchase at 0.1 passes. A CheatsMenu StartHunt from a non-host
        // is also allowed.
        Assert.Equal(RpcVerdict.Allow, guard.Judge(new RpcCall("PurchaseManager", "Rpc_CMD_PurchaseObj", true, false, 0.1f), null, 0).Verdict);
        Assert.Equal(RpcVerdict.Allow, guard.Judge(new RpcCall("CheatsMenu", "Rpc_CMD_StartHunt", false, false, 0f), null, 0).Verdict);
    }

    [Fact]
    public void Resyncs_are_limited_until_the_gap_passes_or_the_session_resets()
    {
        var guard = new RpcGuard();
        var call = new RpcCall("PlayerManager", "Rpc_CMD_LoadLatestSave", true, false, 0f);
        // Resyncs at 0 and 1 pass, the third at 2 is rate-limited, and one at 2 plus
        // ResyncGapSeconds passes again.
        Assert.Equal(RpcVerdict.Allow, guard.Judge(call, null, 0).Verdict);
        Assert.Equal(RpcVerdict.Allow, guard.Judge(call, null, 1).Verdict);
        var third = guard.Judge(call, null, 2);
        Assert.Equal(RpcVerdict.Reject, third.Verdict);
        Assert.Equal(RpcCaller.RateLimited, third.Caller);
        Assert.Equal(RpcVerdict.Allow, guard.Judge(call, null, 2 + RpcGuard.ResyncGapSeconds).Verdict);

        guard.Judge(call, null, 30);
        // After a resync at 30, Reset lets another one through at that same time.
        guard.Reset();
        Assert.Equal(RpcVerdict.Allow, guard.Judge(call, null, 30).Verdict);
    }

    [Fact]
    public void ShouldLog_throttles_per_method()
    {
        var guard = new RpcGuard();
        // Of 200 calls for one method, LoggedInFull plus two log. A different method name has its
        // own count.
        var logged = Enumerable.Range(1, 200).Where(_ => guard.ShouldLog(0, "m")).Count();
        Assert.Equal(RpcGuard.LoggedInFull + 2, logged);
        Assert.True(guard.ShouldLog(0, "other"));
    }
}
