namespace Overtime.Logic;

/// <summary>
/// One RPC as the host's guard sees it: the patched class and method, whether it is one the guard
/// judges at all, whether the object it was sent on is the host's own, and the price it claims
/// (zero for calls that carry none).
/// </summary>
public sealed class RpcCall
{
    public RpcCall(string type, string method, bool judged, bool ownedByHost, float claimedPrice)
    {
        Type = type ?? string.Empty;
        Method = method ?? string.Empty;
        Judged = judged;
        OwnedByHost = ownedByHost;
        ClaimedPrice = claimedPrice;
    }

    /// <summary>The patched class, as nameof gives it.</summary>
    public string Type { get; }

    public string Method { get; }

    /// <summary>False for a call the guard lets through without looking.</summary>
    public bool Judged { get; }

    /// <summary>The object's input authority is the host: the host is making the call itself.</summary>
    public bool OwnedByHost { get; }

    public float ClaimedPrice { get; }
}
