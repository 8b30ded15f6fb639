using System;
using System.Collections.Generic;
using HarmonyLib;
using Overtime.Config;
using Overtime.Core;
using Overtime.Logic;

namespace Overtime.Features.Content
{
    /// <summary>
    /// Makes the game's review rolls reach every row the pack added, past the ranges
    /// the game's own rolls stop at.
    /// </summary>
    /// <remarks>
    /// The draws happen in <c>ReviewsManager.CreateReview</c> and
    /// <c>ReviewsManager.Rpc_SpawnReview</c>; a prefix replaces the drawn index when
    /// the pack adds rows to that range.
    /// </remarks>
    internal sealed class ReviewRangeModule : ModuleBase
    {
        private static ReviewRangeModule _live;

        private readonly OvertimeConfig _config;
        private readonly DrawableRows _rows;
        private readonly PackGate _pack;

        public ReviewRangeModule(OvertimeConfig config, DrawableRows rows)
            : base("Reviews")
        {
            _config = config;
            _rows = rows;
            // Checks every peer, so the host does not draw rows a joiner does not have.
            _pack = new PackGate(Log, "Misc Text").OnEveryMachine();
        }

        public override bool Enabled =>
            _config.GetBool("00 Overtime", "New Content")
            && _config.GetBool("60 Content", "Extra Reviews");

        protected override IEnumerable<Type> PatchTypes => new[]
        {
            typeof(ReviewIndexPatch),
            typeof(ReviewerNamePatch),
        };

        /// <summary>
        /// Starts moving the rolls and logs the ranges as they stand.
        /// </summary>
        protected override void Apply()
        {
            _live = this;
            Log.Verbose("review rolls before the content merge: perfect " + _rows.Perfect + ", each tier "
                + _rows.Tier + ", names " + _rows.ReviewerName);
        }

        /// <summary>Stops the rolls moving.</summary>
        protected override void Revert()
        {
            _live = null;
        }

        /// <summary>
        /// The review row to draw instead, or -1 when the game's own range should
        /// stand.
        /// </summary>
        private int RerollReviewIndex(bool perfectReview)
        {
            RollRange target = perfectReview ? _rows.Perfect : _rows.Tier;
            RollRange vanilla = perfectReview ? ReviewRanges.VanillaPerfect : ReviewRanges.VanillaTier;

            // Nothing added in this draw's range means there is nothing to move to,
            // so the game's own range is left exactly as the game makes it.
            if (target.Last <= vanilla.Last || !_pack.Open)
            {
                return -1;
            }

            // Random.Range with ints excludes the upper bound, hence UpperExclusive; a result of 0
            // is not applied by the prefix.
            return UnityEngine.Random.Range(target.First, target.UpperExclusive);
        }

        /// <summary>The name a review is spoken in, or -1 to leave it.</summary>
        private int RerollReviewerName()
        {
            RollRange target = _rows.ReviewerName;

            // Nothing added past the game's own range, so it stands exactly as the
            // game makes it.
            if (target.Last <= ReviewRanges.VanillaReviewerName.Last || !_pack.Open)
            {
                return -1;
            }

            return UnityEngine.Random.Range(target.First, target.UpperExclusive);
        }

        /// <summary>
        /// Replaces the review index the game is about to use with a row from the
        /// widened range.
        /// </summary>
        [HarmonyPatch(typeof(ReviewsManager), nameof(ReviewsManager.CreateReview))]
        internal static class ReviewIndexPatch
        {
            /// <summary>
            /// First priority, so the named-review prefix later can still override this rerolled
            /// index.
            /// </summary>
            [HarmonyPriority(Priority.First)]
            private static void Prefix(ref int reviewIndex, bool perfectReview)
            {
                int row = _live?.RerollReviewIndex(perfectReview) ?? -1;
                if (row > 0)
                {
                    reviewIndex = row;
                }
            }
        }

        /// <summary>
        /// Replaces the reviewer name index, only where the call is not an RPC being
        /// invoked.
        /// </summary>
        [HarmonyPatch(typeof(ReviewsManager), nameof(ReviewsManager.Rpc_SpawnReview))]
        internal static class ReviewerNamePatch
        {
            private static void Prefix(ReviewsManager __instance, ref int reviewerNameIndex)
            {
                // While the RPC is being invoked the name index arrives from the sender and is
                // left as sent, so every machine shows the same name.
                if (__instance == null || __instance.InvokeRpc)
                {
                    return;
                }

                int row = _live?.RerollReviewerName() ?? -1;
                if (row > 0)
                {
                    reviewerNameIndex = row;
                }
            }
        }
    }
}
