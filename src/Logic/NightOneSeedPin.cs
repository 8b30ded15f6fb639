namespace Overtime.Logic;

using System;
using System.Collections.Generic;

/// <summary>
/// An empty night keeps the seed it opened with.
///
/// The value a slot's night picks is held per slot: in memory, and in the store when one is given,
/// so a later instance of the same night picks the same value. While a value is pinned, Read hands
/// it out in place of the save's seed.
/// </summary>
public sealed class NightOneSeedPin
{
    private readonly INightOneSeedStore _store;
    private readonly Dictionary<int, int> _held = new();
    private int _pinned = -1;

    public NightOneSeedPin(INightOneSeedStore store = null)
    {
        _store = store;
    }

    /// <summary>True while the most recently loaded night may keep its seed.</summary>
    public bool IsPinned => _pinned >= 0;

    /// <summary>
    /// Fix the value a night picks, and say what it is. The slot's first night rolls the value; a
    /// later night of the same slot takes the held value unchanged and does not roll. Roll only runs
    /// when neither memory nor the store has a value for the slot; a rolled value is written to the
    /// store.
    /// </summary>
    public int Pin(int slot, Func<int> roll)
    {
        // Memory is checked before the store, so a slot read once never goes back to the store
        // until Drop forgets it.
        if (!_held.TryGetValue(slot, out int value))
        {
            if (_store == null || !_store.TryRead(slot, out value))
            {
                // With no roll given the value is zero, and that zero is stored like any rolled
                // value.
                value = roll == null ? 0 : roll();
                _store?.Write(slot, value);
            }

            _held[slot] = value;
        }

        // A pinned value below zero would leave IsPinned false, so Read would still hand out the
        // save's seed.
        _pinned = value;
        return value;
    }

    /// <summary>What to send the game in place of the real seed.</summary>
    public int Read(int saveSeed)
    {
        // The save's seed passes through untouched whenever nothing is pinned, including after
        // Release.
        return IsPinned ? _pinned : saveSeed;
    }

    /// <summary>Stops handing out the pinned value, so the real seed is read again.</summary>
    public void Release()
    {
        // Only the pin is cleared; the slot's held value stays, so a later Pin of the same slot
        // returns it without rolling.
        _pinned = -1;
    }

    /// <summary>
    /// The night played: its held value is forgotten, in memory and in the store.
    /// </summary>
    public void Drop(int slot)
    {
        _held.Remove(slot);
        // Both copies go, so the next Pin for this slot rolls afresh.
        _store?.Delete(slot);
    }

    /// <summary>The value a slot's night holds, without rolling it.</summary>
    public bool TryPeek(int slot, out int seed)
    {
        if (_held.TryGetValue(slot, out seed))
        {
            return true;
        }

        // A peek never writes the store's value into memory, so Holds stays false after a peek
        // that found it in the store.
        return _store != null && _store.TryRead(slot, out seed);
    }

    /// <summary>True when a value for the slot is held in memory.</summary>
    public bool Holds(int slot)
    {
        return _held.ContainsKey(slot);
    }
}
