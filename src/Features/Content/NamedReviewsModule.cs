/*
 * Swaps some perfect reviews for a row about a customer this save has met. The Harmony prefix on
 * CreateReview reaches the instance that Apply sets and Revert clears, and asks RowFor for a row.
 * RowFor picks only for perfect reviews with the pack gate open on every machine and an ordinary
 * index. It marks each picked row as used in player preferences, keyed by save slot.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using Overtime.Config;
using Overtime.Core;
using Overtime.Features.Content.Customers;
using Overtime.Logic;
using UnityEngine;

namespace Overtime.Features.Content
{
    /// <summary>
    /// Some perfect reviews are about a customer this save has had in, instead of
    /// the review the game drew.
    /// </summary>
    /// <remarks>
    /// Perfect reviews only. Each such row is used once per save slot, recorded in
    /// the player preferences.
    /// </remarks>
    internal sealed class NamedReviewsModule : ModuleBase
    {
        /// <summary>
        /// Static so the patch can reach the module; it is null when the module is not applied.
        /// </summary>
        private static NamedReviewsModule _live;

        private readonly OvertimeConfig _config;
        private readonly PackGate _pack;

        public NamedReviewsModule(OvertimeConfig config)
            : base("NamedReviews")
        {
            _config = config;
            _pack = new PackGate(Log, "Misc Text", "Dialogue").OnEveryMachine();
        }

        public override bool Enabled =>
            _config.GetBool("00 Overtime", "New Content")
            && _config.GetBool("60 Content", "Extra Reviews")
            && _config.GetBool("60 Content", "Extra Customers");

        protected override IEnumerable<Type> PatchTypes => new[]
        {
            typeof(NamedReviewPatch),
        };

        protected override void Apply()
        {
            _live = this;
        }

        protected override void Revert()
        {
            _live = null;
        }

        /// <summary>
        /// The row for this review, or -1 for none.
        /// </summary>
        private int RowFor(int reviewIndex, bool perfectReview)
        {
            if (!perfectReview || !_pack.Open
                || !ContentIntegrity.IsOrdinaryReview(true, reviewIndex))
            {
                return -1;
            }

            int slot = SaveManager.CurrentSaveSlot;
            // The flag predicate reads the same per-slot key that is written below, so rows
            // already used in this slot count as taken.
            int row = NamedReviews.Pick(
                ExtraCustomerModule.MetInThisSave,
                flag => PlayerPrefs.GetInt(NamedReviews.FlagKey(slot, flag), 0) == 1,
                UnityEngine.Random.value,
                total => UnityEngine.Random.Range(0, total));
            // Only a row above zero is used and recorded; any other result leaves the game's index
            // as drawn.
            if (row > 0)
            {
                PlayerPrefs.SetInt(NamedReviews.FlagKey(slot, row), 1);
                Log.Info("a review about somebody this save had in: Perfect Review " + row);
            }

            return row;
        }

        [HarmonyPatch(typeof(ReviewsManager), nameof(ReviewsManager.CreateReview))]
        internal static class NamedReviewPatch
        {
            /// <summary>
            /// Low priority runs after First-priority prefixes such as the range reroll, so a named
            /// row replaces whatever index they chose.
            /// </summary>
            [HarmonyPriority(Priority.Low)]
            private static void Prefix(ref int reviewIndex, bool perfectReview)
            {
                int row = _live?.RowFor(reviewIndex, perfectReview) ?? -1;
                if (row > 0)
                {
                    reviewIndex = row;
                }
            }
        }
    }
}
