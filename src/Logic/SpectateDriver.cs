namespace Overtime.Logic;

using System;
using System.Collections.Generic;

/// <summary>
/// Walks a spirit from being shut out, to watching, and back in.
///
/// Pure; it only decides, and the caller acts.
/// </summary>
public sealed class SpectateDriver
{
    private readonly SpectateLedger _ledger;

    public SpectateDriver() : this(new SpectateLedger())
    {
    }

    public SpectateDriver(SpectateLedger ledger)
    {
        // The ledger may be shared, so a null one is refused here rather than failing on first
        // use.
        _ledger = ledger ?? throw new ArgumentNullException(nameof(ledger));
    }

    /// <summary>Who is being held back tonight, in the order they were held.</summary>
    public IReadOnlyList<int> Watching => _ledger.Waiting;

    /// <summary>Whether this player is waiting for the hunt to end.</summary>
    public bool IsWatching(int playerId) => _ledger.IsWaiting(playerId);

    /// <summary>Why this player is watching, if they are.</summary>
    public string ReasonFor(int playerId) => _ledger.ReasonFor(playerId);

    /// <summary>
    /// A player admitted as a spectator is held back to watch until the hunt ends.
    /// The camera is deliberately not moved here.
    /// </summary>
    public SpectateCommand OnAdmitted(int playerId, AdmissionOutcome outcome, AdmissionReason reason)
    {
        // Only a spectator admission holds a player back, and a second admission for someone
        // already waiting neither restarts nor re-reasons their watch.
        if (outcome != AdmissionOutcome.AdmitAsSpectator || _ledger.IsWaiting(playerId))
            return SpectateCommand.None;
        // The reason is stored as the enum's name, so ReasonFor returns text such as the member
        // name, not the enum value.
        _ledger.MarkWaitingForHuntEnd(playerId, reason.ToString());
        return SpectateCommand.StartWatching;
    }

    /// <summary>
    /// The hunt having ended is what ends the watching.
    /// </summary>
    public IReadOnlyList<int> OnHuntEnded()
    {
        // Everyone is released at once and the ledger empties, so a later hunt starts with nobody
        // waiting.
        return _ledger.ReleaseAll();
    }

    /// <summary>Forget a player who left, so their spectating is not released at someone else.</summary>
    public bool OnPlayerLeft(int playerId) => _ledger.Forget(playerId);

    /// <summary>A new night. Nothing waiting carries over.</summary>
    public IReadOnlyList<int> OnNightReset() => _ledger.ReleaseAll();
}
