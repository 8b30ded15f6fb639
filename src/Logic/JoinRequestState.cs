using System.Collections.Generic;

namespace Overtime.Logic;

/// <summary>
/// Whether a join request for a lobby that looks full is held back for a refresh of the lobby
/// data. A lobby whose data was refreshed is judged once on the fresh count and then forgotten
/// by Reset, so the token is never carried to a later request.
/// </summary>
public sealed class JoinRequestState
{
    private readonly HashSet<ulong> _refreshed = new();

    /// <summary>
    /// Proceed while the lobby has room (or has no limit); Refresh the first time it looks full;
    /// RejectFull when it is still full on the refreshed count, which the game then turns down on
    /// its own.
    /// </summary>
    public JoinRequestOutcome Judge(ulong lobby, int members, int limit, out bool refreshed)
    {
        refreshed = _refreshed.Contains(lobby);
        if (limit <= 0 || members < limit) return JoinRequestOutcome.Proceed;
        return refreshed ? JoinRequestOutcome.RejectFull : JoinRequestOutcome.Refresh;
    }

    /// <summary>Steam answered the refresh for this lobby: its count is now the real one.</summary>
    public void Refreshed(ulong lobby) => _refreshed.Add(lobby);

    public void Reset() => _refreshed.Clear();
}
