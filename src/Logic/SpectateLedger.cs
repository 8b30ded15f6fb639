namespace Overtime.Logic;

using System.Collections.Generic;

/// <summary>
/// Who has been held back to watch, and what for.
///
/// Order is kept, so the spirit that has been watching longest comes first.
/// </summary>
public sealed class SpectateLedger
{
    private readonly List<int> _order = new List<int>();
    private readonly Dictionary<int, string> _reasons = new Dictionary<int, string>();

    /// <summary>The player IDs, in the order they were held back.</summary>
    public IReadOnlyList<int> Waiting => _order;

    /// <summary>
    /// Hold a player back to watch, whatever they are blocked from.
    /// Marking twice changes nothing and keeps the reason it first had.
    /// </summary>
    public void MarkWaitingForHuntEnd(int playerId, string reason)
    {
        // The reason dictionary is the membership test; the order list never gets a duplicate
        // because of this early return.
        if (_reasons.ContainsKey(playerId))
            return;
        _order.Add(playerId);
        _reasons[playerId] = reason;
    }

    /// <summary>Whether this player is waiting for the hunt to end.</summary>
    public bool IsWaiting(int playerId) => _reasons.ContainsKey(playerId);

    /// <summary>
    /// Why this player is watching instead, if they are.
    /// </summary>
    public string ReasonFor(int playerId) => _reasons.TryGetValue(playerId, out string reason) ? reason : null;

    /// <summary>
    /// Release everyone who was waiting. Returns them in the order they were held.
    /// </summary>
    public IReadOnlyList<int> ReleaseAll()
    {
        // A copy is returned before clearing, so the caller keeps the released IDs after the
        // ledger is emptied.
        List<int> released = new List<int>(_order);
        _order.Clear();
        _reasons.Clear();
        return released;
    }

    /// <summary>Forget a player who left, so they are not released onto nothing later.</summary>
    public bool Forget(int playerId)
    {
        // Both collections are kept in step; the result says whether the player was waiting at
        // all.
        _order.Remove(playerId);
        return _reasons.Remove(playerId);
    }
}
