namespace Overtime.Logic;

/// <summary>
/// The guard's answer for one call: the rule the call falls under, what to do with it, and why,
/// worded to follow "a guest could ".
/// </summary>
public sealed class RpcDecision
{
    public RpcDecision(RpcCaller caller, RpcVerdict verdict, string why)
    {
        Caller = caller;
        Verdict = verdict;
        Why = why ?? string.Empty;
    }

    public RpcCaller Caller { get; }

    public RpcVerdict Verdict { get; }

    /// <summary>Empty for a call that is allowed.</summary>
    public string Why { get; }
}
