/*
 * Decides whether every seated guest is ready for the content pack's people. The first guest
 * holding them back becomes either a log line or a host-facing note. Guests are checked in the
 * order given, and only the first failing guest is reported.
 */
using System;
using System.Collections.Generic;
using System.Globalization;

namespace Overtime.Logic
{
    public sealed class PackHold
    {
        public PackHold(int playerId, PackHoldReason reason)
        {
            PlayerId = playerId;
            Reason = reason;
        }

        public int PlayerId { get; }
        public PackHoldReason Reason { get; }
    }

    public static class PackPeopleGate
    {
        /// <summary>First seated player holding the pack's people back. Null means the people are met.</summary>
        public static PackHold Holding(
            IEnumerable<int> activeGuestIds,
            ISet<int> greeted,
            ISet<int> versionMismatched,
            ISet<int> contentMismatched)
        {
            if (activeGuestIds == null) return null;
            foreach (var id in activeGuestIds)
            {
                // The checks run in this order: version, then pack, then greeting, so a guest
                // failing several checks is reported by the first one. An empty guest list, or
                // every guest passing, gives null; a null greeted set fails every guest.
                if (versionMismatched != null && versionMismatched.Contains(id)) return new PackHold(id, PackHoldReason.OtherVersion);
                if (contentMismatched != null && contentMismatched.Contains(id)) return new PackHold(id, PackHoldReason.OtherPack);
                if (greeted == null || !greeted.Contains(id)) return new PackHold(id, PackHoldReason.NeverSaidHello);
            }
            return null;
        }

        /// <summary>The first seated player on another version or never greeted, or -1.</summary>
        public static int WithoutOvertime(IEnumerable<int> activeGuestIds, ISet<int> greeted, ISet<int> versionMismatched)
        {
            if (activeGuestIds == null) return -1;
            foreach (var id in activeGuestIds)
            {
                // This uses the same order as Holding but skips the content-pack check, so a guest
                // who is only on another pack is not returned.
                if (versionMismatched != null && versionMismatched.Contains(id)) return id;
                if (greeted == null || !greeted.Contains(id)) return id;
            }
            return -1;
        }

        /// <summary>
        /// Gives the longer reason text, naming the player through nameOf, and falls back to the
        /// player id when nameOf is missing or returns a blank name.
        /// </summary>
        public static string WhyHeld(IEnumerable<int> activeGuestIds, ISet<int> greeted, ISet<int> versionMismatched, ISet<int> contentMismatched, Func<int, string> nameOf = null)
        {
            var held = Holding(activeGuestIds, greeted, versionMismatched, contentMismatched);
            if (held == null) return null;

            var who = Named(held, nameOf?.Invoke(held.PlayerId));
            switch (held.Reason)
            {
                case PackHoldReason.OtherVersion: return who + " is on another Overtime version, so the pack's people stay off the list";
                case PackHoldReason.OtherPack: return who + " is not on the same content pack, so the pack's people stay off the list";
                default: return who + " never said hello (no Overtime, or its channel is down), so the pack's people stay off the list";
            }
        }

        /// <summary>
        /// Gives a shorter wording for the same holds; a null hold gives null.
        /// </summary>
        public static string HostNote(PackHold hold, string name)
        {
            if (hold == null) return null;
            var who = Named(hold, name);
            switch (hold.Reason)
            {
                case PackHoldReason.OtherVersion: return who + " is on a different Overtime, so the new customers are staying home tonight.";
                case PackHoldReason.OtherPack: return who + " has a different content pack, so the new customers are staying home tonight.";
                default: return who + " doesn't have Overtime, so the new customers are staying home tonight.";
            }
        }

        private static string Named(PackHold hold, string name)
        {
            // Example: id 7 with a blank name gives "player 7", while a given name is trimmed.
            return string.IsNullOrWhiteSpace(name) ? "player " + hold.PlayerId.ToString(CultureInfo.InvariantCulture) : name.Trim();
        }
    }
}
