using System;
using System.Collections.Generic;

namespace Overtime.Logic;

/// <summary>
/// The countdown at one gate. Idle until the first player is done; then counting; once the time
/// is up, Push for everybody still not done. Somebody away is not waited on: once everybody here
/// is done, the away ones are pushed at once. The moment everybody is done it goes back to idle.
/// A push that did not take is tried again after a short wait, not every look.
/// </summary>
public sealed class WaitCountdown
{
    /// <summary>Seconds before the same stragglers are pushed again.</summary>
    public const float RepushSeconds = 5f;

    private readonly bool _solo;
    private readonly List<int> _stragglers = new();
    private readonly List<int> _toPush = new();
    private float _pushedAt = float.NegativeInfinity;

    /// <param name="kind">What kind of wait this gate is.</param>
    /// <param name="solo">A solo shift never counts down.</param>
    public WaitCountdown(WaitKind kind, bool solo)
    {
        Kind = kind;
        _solo = solo;
    }

    public WaitKind Kind { get; }

    /// <summary>True once the first player is done, until Reset or everybody is through.</summary>
    public bool Running { get; private set; }

    /// <summary>When the count started, on the clock Observe is given.</summary>
    public float StartedAt { get; private set; }

    /// <summary>Players here who are not done yet.</summary>
    public IReadOnlyList<int> Stragglers => _stragglers;

    /// <summary>Who to move on, when the last verdict was Push.</summary>
    public IReadOnlyList<int> ToPush => _toPush;

    /// <summary>
    /// One look at the gate. <paramref name="mayPush"/> false keeps counting at zero without
    /// pushing anybody.
    /// </summary>
    public WaitVerdict Observe(float now, List<WaitSeat> seats, int seconds, bool mayPush)
    {
        _stragglers.Clear();
        _toPush.Clear();
        if (_solo || seats == null || seats.Count < 2)
        {
            Reset();
            return WaitVerdict.Idle;
        }

        bool anyDone = false;
        var notDone = new List<int>();
        foreach (WaitSeat seat in seats)
        {
            if (seat.Done) anyDone = true;
            else
            {
                notDone.Add(seat.PlayerId);
                if (!seat.Away) _stragglers.Add(seat.PlayerId);
            }
        }

        // Nobody through yet, or everybody through: nothing to count.
        if (!anyDone || notDone.Count == 0)
        {
            Reset();
            return WaitVerdict.Idle;
        }

        if (!Running)
        {
            Running = true;
            StartedAt = now;
        }

        bool timeUp = now - StartedAt >= seconds;
        bool onlyAwayLeft = _stragglers.Count == 0;
        if (!mayPush || !(timeUp || onlyAwayLeft) || now - _pushedAt < RepushSeconds) return WaitVerdict.Counting;

        _toPush.AddRange(notDone);
        _pushedAt = now;
        return WaitVerdict.Push;
    }

    /// <summary>Seconds left on the count; the whole count while idle, never below zero.</summary>
    public float Remaining(float now, int seconds) =>
        Running ? Math.Max(0f, seconds - (now - StartedAt)) : Math.Max(0, seconds);

    public void Reset()
    {
        Running = false;
        StartedAt = 0f;
        _pushedAt = float.NegativeInfinity;
        _stragglers.Clear();
        _toPush.Clear();
    }
}
