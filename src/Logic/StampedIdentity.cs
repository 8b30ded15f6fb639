/*
 * Decides whether a dialogue id is a copy, first from the customer roster and otherwise from the
 * other content sources in turn, and derives the killed id from that.
 */
namespace Overtime.Logic {
    public static class StampedIdentity {
        public static bool IsCopy(string dialogueId) {
            CustomerSpec spec = CustomerRoster.Find(dialogueId);
            // A roster hit is final: other sources are not asked, even when the spec is not a
            // copy.
            if (spec != null) return spec.IsCopy;

            return VeteranRoster.IsCopyRidingAHuman(dialogueId)
                || GeneratedCast.IsCopy(dialogueId)
                || ConsequenceContent.IsShippedCopy(dialogueId)
                || SetPieceContent.IsCopy(dialogueId)
                || DoorContent.IsCopy(dialogueId);
        }

        public static string KilledId(string dialogueId, string databaseName) {
            if (IsCopy(dialogueId)) return string.Empty;

            return databaseName ?? string.Empty;
        }
    }
}
