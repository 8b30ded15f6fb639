/*
 * Spent event ids are held in a per-instance in-memory set behind IEventLedger, so a new ledger
 * starts with nothing spent.
 */
using System;
using System.Collections.Generic;

namespace Overtime.Logic
{
    /// <summary>
    /// An event ledger kept only in memory.
    /// </summary>
    public sealed class TransientEventLedger : IEventLedger
    {
        private readonly HashSet<string> _spent = new HashSet<string>(StringComparer.Ordinal);

        public bool IsSpent(string eventId)
        {
            return _spent.Contains(eventId);
        }

        public void MarkSpent(string eventId)
        {
            // Marking an id already spent again changes nothing.
            _spent.Add(eventId);
        }
    }
}
