/*
 * Tracks per-object stamps for one night. Accept tries to apply a stamp at once through the
 * caller's delegate and parks it in a bounded pending list when that fails; Drain later retries
 * what is parked. Applied object ids are remembered so later stamps for them are skipped, and
 * NewNight clears all of this state.
 */
using System;
using System.Collections.Generic;

namespace Overtime.Logic {
    public sealed class CustomerStampLedger {
        public const int DefaultCapacity = 16;

        private readonly int _capacity;
        private readonly List<CustomerStamp> _pending = new List<CustomerStamp>();
        private readonly HashSet<uint> _applied = new HashSet<uint>();

        public CustomerStampLedger(int capacity = DefaultCapacity) {
            // A capacity below 1 becomes 1, so a stamp is never dropped at the moment it is
            // parked.
            _capacity = capacity < 1 ? 1 : capacity;
        }

        public int PendingCount { get { return _pending.Count; } }
        public int AppliedCount { get { return _applied.Count; } }
        public int DroppedCount { get; private set; }

        public StampOutcome Accept(CustomerStamp stamp, Func<CustomerStamp, bool> apply) {
            if (apply == null) throw new ArgumentNullException("apply");

            if (_applied.Contains(stamp.ObjectId)) return StampOutcome.AlreadyApplied;

            if (apply(stamp)) {
                _applied.Add(stamp.ObjectId);
                Forget(stamp.ObjectId);
                return StampOutcome.Applied;
            }

            // Re-park the object's newest stamp rather than keeping the old one.
            Forget(stamp.ObjectId);

            // When the list is full, the oldest entry is evicted and counted. With capacity 2 and
            // pending [A, B], deferring C leaves [B, C] and DroppedCount 1.
            if (_pending.Count >= _capacity) {
                _pending.RemoveAt(0);
                DroppedCount++;
            }

            _pending.Add(stamp);
            return StampOutcome.Deferred;
        }

        public int Drain(Func<CustomerStamp, bool> apply) {
            if (apply == null) throw new ArgumentNullException("apply");

            int applied = 0;
            // Walks back to front so RemoveAt never shifts an entry not yet visited; stamps whose
            // apply fails stay parked.
            for (int index = _pending.Count - 1; index >= 0; index--) {
                CustomerStamp stamp = _pending[index];

                if (_applied.Contains(stamp.ObjectId)) { _pending.RemoveAt(index); continue; }

                if (apply(stamp)) {
                    _applied.Add(stamp.ObjectId);
                    _pending.RemoveAt(index);
                    applied++;
                }
            }

            return applied;
        }

        public void NewNight() {
            _pending.Clear();
            _applied.Clear();
            DroppedCount = 0;
        }

        private void Forget(uint objectId) {
            for (int index = _pending.Count - 1; index >= 0; index--) {
                if (_pending[index].ObjectId == objectId) _pending.RemoveAt(index);
            }
        }
    }
}
