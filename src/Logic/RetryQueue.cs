namespace Overtime.Logic;

using System;
using System.Collections.Generic;

/// <summary>
/// Items waiting for something to become true, each for a limited time. The oldest item makes way
/// when the queue is full, and an item older than the lifetime is dropped the next time the queue
/// is read.
/// </summary>
public sealed class RetryQueue<T>
{
    private readonly double _lifetimeSeconds;
    private readonly int _capacity;
    private readonly List<(T Item, double Since)> _items = new();

    public RetryQueue(double lifetimeSeconds, int capacity)
    {
        _lifetimeSeconds = lifetimeSeconds;
        // At least one place, so an enqueue is never refused outright.
        _capacity = Math.Max(1, capacity);
    }

    public int Count => _items.Count;

    /// <summary>Adds an item; when the queue is full the oldest one is dropped to make room.</summary>
    public void Enqueue(T item, double now)
    {
        while (_items.Count >= _capacity)
        {
            _items.RemoveAt(0);
        }
        _items.Add((item, now));
    }

    /// <summary>
    /// Drops every item that has waited longer than the lifetime, then takes out and returns, in
    /// the order they came, the items <paramref name="ready"/> says can go now. The rest stay.
    /// </summary>
    public IEnumerable<T> TakeReady(Func<T, bool> ready, double now)
    {
        List<T> taken = new();
        // A list is returned rather than a lazy sequence, so the caller may enqueue while it walks
        // what was taken.
        for (int i = 0; i < _items.Count;)
        {
            (T item, double since) = _items[i];
            if (now - since > _lifetimeSeconds)
            {
                _items.RemoveAt(i);
                continue;
            }
            if (ready != null && ready(item))
            {
                _items.RemoveAt(i);
                taken.Add(item);
                continue;
            }
            i++;
        }
        return taken;
    }

    public void Clear() => _items.Clear();
}
