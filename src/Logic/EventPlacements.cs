namespace Overtime.Logic;

using System;
using System.Collections.Generic;

/// <summary>
/// The EVENT tokens placed into one night's list, each with the atlas slot it plays. Every insert
/// moves the tokens placed after it along, so the placements keep pointing at their own tokens;
/// their ordinals among the night's EVENT tokens are read once the list is final. Only a slot
/// that has an event marker of its own (see <see cref="EventMarkers"/>) can be placed.
/// </summary>
public sealed class EventPlacements
{
    private readonly List<(int Index, int Slot)> _placed = new();

    /// <summary>How many tokens were placed.</summary>
    public int Count => _placed.Count;

    /// <summary>
    /// An EVENT at <paramref name="index"/>, which must be after the first token and no later than
    /// the END DAY token. The index, or -1 when it is outside that or the slot has no marker.
    /// </summary>
    public int InsertAt(IList<string> tokens, int index, int atlasSlot)
    {
        if (tokens == null || !HasMarker(atlasSlot)) return -1;
        int endDay = IndexOf(tokens, EventTokens.EndDay);
        if (endDay < 0 || index < 1 || index > endDay) return -1;
        tokens.Insert(index, EventTokens.Event);
        Record(index, atlasSlot);
        return index;
    }

    /// <summary>
    /// An EVENT placed the way a reprise is (<see cref="EventTokens.PlaceReprise"/>): at a place
    /// in the night, early meaning its first third, no sooner than <paramref name="earliest"/>.
    /// The index, or -1 when there is no room or the slot has no marker.
    /// </summary>
    public int InsertLike(IList<string> tokens, bool early, double place, int earliest, int atlasSlot)
    {
        if (tokens == null || !HasMarker(atlasSlot)) return -1;
        int at = EventTokens.PlaceReprise(tokens, early, place, earliest);
        if (at >= 0) Record(at, atlasSlot);
        return at;
    }

    /// <summary>Each placed token's ordinal among the EVENT tokens, mapped to the slot it plays.</summary>
    public IReadOnlyDictionary<int, int> Ordinals(IReadOnlyList<string> tokens)
    {
        Dictionary<int, int> ordinals = new();
        foreach ((int index, int slot) in _placed)
        {
            int ordinal = EventTokens.OrdinalAt(tokens, index);
            if (ordinal > 0) ordinals[ordinal] = slot;
        }
        return ordinals;
    }

    /// <summary>The ordinal of the placement made <paramref name="placement"/>th (from 0); 0 for none.</summary>
    public int OrdinalOf(IReadOnlyList<string> tokens, int placement)
    {
        if (placement < 0 || placement >= _placed.Count) return 0;
        return EventTokens.OrdinalAt(tokens, _placed[placement].Index);
    }

    private void Record(int index, int atlasSlot)
    {
        // A token inserted at or before an earlier placement pushes it one along.
        for (int i = 0; i < _placed.Count; i++)
        {
            if (_placed[i].Index >= index) _placed[i] = (_placed[i].Index + 1, _placed[i].Slot);
        }
        _placed.Add((index, atlasSlot));
    }

    private static bool HasMarker(int atlasSlot) =>
        atlasSlot >= 0 && EventMarkers.FirstFreeId + atlasSlot <= EventMarkers.MaxEventValue;

    private static int IndexOf(IList<string> tokens, string token)
    {
        for (int i = 0; i < tokens.Count; i++)
        {
            if (string.Equals(tokens[i], token, StringComparison.Ordinal)) return i;
        }
        return -1;
    }
}
