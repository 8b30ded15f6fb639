using System.Collections.Generic;

namespace Overtime.Logic;

/// <summary>
/// How often one player may send, on the machine that accepts the sends.
/// </summary>
/// <remarks>
/// <para>
/// This is the one thing a modified client can still do that the Steam lobby is apparatus it does not run for, because none of it reaches anybody
/// else's screen and because the game addressed every one of these sends to one player. What is left is a client that sends as fast as its machine
/// will let go, and the things that hang off a send that carries none at all, which are a line of chat and any object in the world.
/// </para>
/// <para>
/// That has to be stopped where the send is accepted rather than where it is loud, because loud is nearly the worst of it: the panel that showed a
/// crew member's shouting is hidden by default, a cost paid once per save, so an unlimited stream of nothing would silently overwrite it for
/// everybody else at the keys used to show it. A player is granted a small burst and then the cost of each send, which is invisible to anybody
/// doing things at the rate people do and fatal to the rest.
/// </para>
/// <para>
/// A player this station has answered for is answered for by the host alone, and a line is never granted to anybody: a crew member writing a line
/// for every player is the same finding as one writing it for themselves, and asking the machine that wrote it how often is not a place an
/// accusation starts from.
/// </para>
/// </remarks>
public sealed class SendRate
{
    private readonly double _minimumGapSeconds;

    private readonly int _burst;

    private readonly Dictionary<int, Bucket> _buckets = new();

    public SendRate(double minimumGapSeconds, int burst)
    {
        // Gap floored at one millisecond so the refill division never divides by zero.
        _minimumGapSeconds = System.Math.Max(0.001, minimumGapSeconds);
        // At least one token, so a first send is always allowed.
        _burst = System.Math.Max(1, burst);
    }

    /// <summary>
    /// Spends a token for <paramref name="playerId"/>, or says there are none.
    /// </summary>
    public bool Allow(int playerId, double nowSeconds)
    {
        if (!_buckets.TryGetValue(playerId, out var bucket))
        {
            // A new player starts with a full burst.
            bucket = new Bucket { Tokens = _burst, LastSeen = nowSeconds };
            _buckets[playerId] = bucket;
        }

        // Refill is elapsed time over the gap, capped at the burst; with gap 2 and 3 seconds idle,
        // 1.5 tokens return. A clock that runs backwards drains tokens.
        bucket.Tokens = System.Math.Min(_burst, bucket.Tokens + (nowSeconds - bucket.LastSeen) / _minimumGapSeconds);
        bucket.LastSeen = nowSeconds;

        // A refused send spends nothing but still moves LastSeen, so the fractional refill keeps
        // accruing.
        if (bucket.Tokens < 1.0)
        {
            return false;
        }

        bucket.Tokens -= 1.0;
        return true;
    }

    /// <summary>
    /// Forgetting a player resets them to a full burst next time they send.
    /// </summary>
    public void Forget(int playerId)
    {
        _buckets.Remove(playerId);
    }

    public void Clear()
    {
        _buckets.Clear();
    }

    private sealed class Bucket
    {
        public double Tokens;

        public double LastSeen;
    }
}
