/*
 * Defines hints tied to game moments, each with a first night and an optional game flag. Due picks
 * the hint for a moment, given a caller test for which save flags are already set. FlagFor builds
 * the flag name that marks a hint as shown. The two small predicates compare values taken before
 * and after an event.
 */
using System.Collections.Generic;

namespace Overtime.Logic {
    public sealed class CutHint {
        public CutHint(string key, HintMoment moment, int fromNight, bool shipped, string gameFlag = null) {
            Key = key;
            Moment = moment;
            FromNight = fromNight;
            Shipped = shipped;
            GameFlag = gameFlag;
        }

        public string Key { get; }

        public HintMoment Moment { get; }

        // First night the hint can be shown.
        public int FromNight { get; }

        public bool Shipped { get; }

        // Overrides the mod's own hint save flag when set.
        public string GameFlag { get; }

        public override string ToString() { return Key; }
    }

    public static class CutHints {
        public const string FlagInfix = "OvertimeHint.";

        public const int AfterTutorial = 2;

        // The hint due for the moment tonight, or null.
        public static CutHint Due(HintMoment moment, int night, int saveSlot, System.Func<string, bool> shown) {
            foreach (CutHint hint in All) {
                if (hint.Moment != moment) continue;
                // A null shown treats every flag as unset.
                if (shown != null && shown(FlagFor(hint, saveSlot))) continue;
                // Only the first unshown hint for the moment counts: if it is not yet due, null
                // comes back without trying later ones. For IdScanned on night 5, ComparePhotoHint
                // is returned while unshown; once its flag is set, ReturningCustomersHint, due
                // from night 4, is returned.
                return night < hint.FromNight ? null : hint;
            }

            return null;
        }

        // Per save slot, so one hint shows once per save file.
        public static string FlagFor(CutHint hint, int saveSlot) {
            if (hint == null) throw new System.ArgumentNullException("hint");

            // ?? binds more loosely than +, so a set GameFlag is returned as is, without the slot.
            // Otherwise slot 2 and key ComparePhotoHint give "2OvertimeHint.ComparePhotoHint".
            return hint.GameFlag ?? saveSlot + FlagInfix + hint.Key;
        }

        public static bool RepeatLowReviewBranchRan(float rating, int firstReviewFlagBefore) {
            // True only for a rating below 0.5 when the earlier flag value was exactly 1.
            return rating < 0.5f && firstReviewFlagBefore == 1;
        }

        public static bool StockPenaltyRose(float before, float after) {
            // Strictly greater, so an unchanged value gives false.
            return after > before;
        }

        public static readonly IReadOnlyList<CutHint> All = new CutHint[] {
            new CutHint("The Entity is irritated and will now SEARCH VENTS", HintMoment.EntityAnnoyed, 0, true),

            new CutHint("Use this to buy cola at the VENDING MACHINE.", HintMoment.TokenPickedUp, 0, true, "TokenHint"),

            new CutHint("Low Review Score 2", HintMoment.LowReviewRepeated, 0, true),

            new CutHint("EmotiScopeRentedHint", HintMoment.EmotiScopePickedUp, 0, false),
            new CutHint("ComparePhotoHint", HintMoment.IdScanned, 2, false),
            new CutHint("ReturningCustomersHint", HintMoment.IdScanned, 4, false),
            new CutHint("LookAtThemHint", HintMoment.IdScanned, 6, false),
            new CutHint("NotACopHint", HintMoment.IdScanned, 7, false),
            new CutHint("SearchRelativesHint", HintMoment.RecordOpened, 3, false),
            new CutHint("AgeFromBirthHint", HintMoment.RecordOpened, 5, false),
            new CutHint("RegistrationExpiryHint", HintMoment.RecordOpened, 6, false),
            new CutHint("TrashLowersRatingHint", HintMoment.TrashAppeared, 2, false),
            new CutHint("EmptyShelvesReviewHint", HintMoment.StockPenaltyRose, 2, false),
        };
    }
}
