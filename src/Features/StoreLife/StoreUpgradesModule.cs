using System;
using System.Collections.Generic;
using System.Globalization;
using HarmonyLib;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using Overtime.Core;
using Overtime.Features.Content;
using Overtime.Logic;
using TMPro;
using UnityEngine;

/// <summary>
/// Shop upgrades with a job: every piece of decor in the store, read off the
/// scene, plus the ceiling fans. What they earn: a softer hygiene penalty,
/// more patience for waiting customers, a review row that notices the store,
/// an extra line in the shop's description, and now and then one star more.
/// </summary>
namespace Overtime.Features.StoreLife
{
    /// <summary>
    /// The store life's allowances, read once. Off while Upgrades Do More is
    /// off: the placements are still the game's, and nothing of them acts.
    /// </summary>
    internal sealed class StoreUpgradesModule : ModuleBase
    {
        private static StoreUpgradesModule _live;
        private readonly Overtime.Config.OvertimeConfig _config;

        /// <summary>
        /// The real hygiene penalty, kept while the softened one sits in the field for the length
        /// of one review UI update.
        /// </summary>
        private float _heldPenalty;
        private bool _holding;
        /// <summary>
        /// What was written in place of the real penalty; if the field no longer holds it, the game
        /// has set a new value since and it is left alone.
        /// </summary>
        private float _writtenPenalty;
        /// <summary>
        /// Counts the host's reviews since the last scene load; it feeds the seed, so each review
        /// in a night draws its own stream.
        /// </summary>
        private int _reviewsTonight;

        private readonly HashSet<DecorKind> _present = new HashSet<DecorKind>();
        /// <summary>
        /// The last perfect-review rows that mentioned the store, at most six, oldest first, so the
        /// same mention is not picked again too soon.
        /// </summary>
        private readonly List<int> _recentMentions = new List<int>();
        /// <summary>
        /// Starts dirty so the first read counts the scene; decor placed, decor removed and scene
        /// loads set it again.
        /// </summary>
        private bool _dirty = true;
        private UpgradeEffects _effects = UpgradeEffects.None;

        public StoreUpgradesModule(Overtime.Config.OvertimeConfig config) : base("StoreUpgrades")
        {
            _config = config;
        }

        protected override IEnumerable<Type> PatchTypes
        {
            get
            {
                yield return typeof(PlacedPatch);
                yield return typeof(RemovedPatch);
                yield return typeof(SceneReadyPatch);
                yield return typeof(HygieneBarPatch);
                yield return typeof(PatiencePatch);
                yield return typeof(ReviewRowPatch);
                yield return typeof(ShopLinePatch);
            }
        }

        private bool On => _config.GetBool("00 Overtime", "New Content")
            && _config.GetBool("48 Store Life", "Upgrades Do More");

        protected override void Apply()
        {
            _live = this;
            Log.Info("Upgrades Do More is " + (On ? "on" : "off") + ", "
                + StoreLifeUpgrades.ShopItems.Count.ToString() + " shop items with a second job");
        }

        protected override void Revert()
        {
            _live = null;
            _present.Clear();
            _dirty = true;
        }

        /// <summary>What the store has earned so far this night; none while the module is off.</summary>
        internal static UpgradeEffects Effects => _live == null ? UpgradeEffects.None : _live.Current();

        /// <summary>Which of the upgrades are out there, for the writers that read the store.</summary>
        internal static IReadOnlyCollection<DecorKind> Present
        {
            get
            {
                StoreUpgradesModule module = _live;
                if (module == null)
                {
                    return Array.Empty<DecorKind>();
                }
                // Called for its side effect: it recounts the store when dirty, so the set
                // returned is current.
                module.Current();
                return module._present;
            }
        }

        private UpgradeEffects Current()
        {
            // While off, the cached effects and the present set are left untouched, and reads see
            // no effects.
            if (!On)
            {
                return UpgradeEffects.None;
            }
            if (_dirty)
            {
                Count();
            }
            return _effects;
        }

        private void Count()
        {
            // Cleared before the count, so a failure partway still leaves the next read to this
            // pass's result instead of looping.
            _dirty = false;
            _present.Clear();
            Il2CppArrayBase<DecorObject> all = UnityEngine.Object.FindObjectsOfType<DecorObject>();
            if (all != null)
            {
                foreach (DecorObject decor in all)
                {
                    if (decor == null)
                    {
                        continue;
                    }
                    DecorKind kind = StoreLifeUpgrades.KindOf(decor.gameObject.name);
                    if (kind == DecorKind.None)
                    {
                        // A decor whose own object name is not known may sit under a parent whose
                        // root name is, so the root is tried second.
                        kind = StoreLifeUpgrades.KindOf(decor.transform.root.name);
                    }
                    if (kind != DecorKind.None)
                    {
                        _present.Add(kind);
                    }
                }
            }

            SaveManager save = SaveManager.Instance;
            GameObject fans = save == null ? null : save.ceilingFans;
            // The fans are a single object on the save rather than decor; they count only while
            // active in the hierarchy.
            if (fans != null && fans.activeInHierarchy)
            {
                _present.Add(DecorKind.CeilingFans);
            }

            UpgradeEffects before = _effects;
            _effects = StoreLifeUpgrades.EffectsOf(_present);
            // Logged only on a change, so repeated recounts of the same store stay quiet.
            if (!before.Equals(_effects))
            {
                Log.Verbose("the store has "
                    + (_present.Count == 0 ? "nothing in it" : string.Join(", ", _present))
                    + ": " + _effects.ToString());
            }
        }

        private static ulong NightSeed()
        {
            SaveManager save = SaveManager.Instance;
            // With no save manager the seed is zero, so every draw that night uses the same fixed
            // stream.
            return save == null
                ? 0UL
                : Logic.StorySeed.For(Story.StoryVarietyModule.SaveSeed(save), SaveManager.CurrentSaveSlot, save.curDay);
        }

        /// <summary>
        /// Softens the hygiene penalty while the review UI is updated: the
        /// penalty the store has earned is written for the length of the call
        /// and the real one is put back straight after. A hold left over from
        /// a call that never finished is undone first.
        /// </summary>
        private void BeforeReviewUi(ReviewsManager reviews)
        {
            UpgradeEffects effects = Current();
            if (reviews == null)
            {
                return;
            }
            // A hold still set means the last update never reached its postfix; the real penalty
            // is restored before a new hold is taken.
            if (_holding)
            {
                if (reviews.hygienePenalty == _writtenPenalty)
                {
                    reviews.hygienePenalty = _heldPenalty;
                }
                _holding = false;
            }
            // A mess factor of one or more leaves the penalty as the game set it, so no hold is
            // taken.
            if (effects.Mess >= 1f)
            {
                return;
            }
            _heldPenalty = reviews.hygienePenalty;
            _holding = true;
            _writtenPenalty = StoreLifeUpgrades.Penalty(_heldPenalty, effects);
            reviews.hygienePenalty = _writtenPenalty;
        }

        private void AfterReviewUi(ReviewsManager reviews)
        {
            if (!_holding || reviews == null)
            {
                _holding = false;
                return;
            }
            reviews.hygienePenalty = _heldPenalty;
            _holding = false;
        }

        /// <summary>
        /// The patience handed to a visiting customer. Only the host's copy is
        /// changed; every other device keeps the patience it was handed.
        /// </summary>
        private float Patience(float patience)
        {
            // Patience decided on the host reaches other devices already adjusted, so changing it
            // there as well would apply the effect twice.
            if (!GameRefs.IsHost)
            {
                return patience;
            }
            return StoreLifeUpgrades.PatienceFor(patience, Current());
        }

        /// <summary>
        /// What a sale is worth once the store's upgrades have had their say.
        /// Host only; elsewhere the money stays as it was.
        /// </summary>
        internal static float Sale(string text, float money)
        {
            StoreUpgradesModule module = _live;
            return module != null && GameRefs.IsHost
                ? StoreLifeUpgrades.Sale(text, money, module.Current())
                : money;
        }

        /// <summary>
        /// A review that notices the store: on the host, an ordinary review
        /// may be swapped for a row that mentions what is in the store, or
        /// what it lacks, as long as that row exists in the game's text and
        /// every machine reads the same rows. Returns -1 to leave the review
        /// as it is.
        /// </summary>
        private int ReviewRow(int reviewIndex, bool perfectReview, string reviewLevel)
        {
            if (!On || !GameRefs.IsHost)
            {
                return -1;
            }
            if (!(ContentIntegrity.IsOrdinaryReview(perfectReview, reviewIndex)
                && ReviewRows.EveryMachineReads))
            {
                return -1;
            }

            // The stream is drawn from the night seed and this review's number, so the same save,
            // slot, day and review order pick the same row.
            SeededRandom random = new SeededRandom(StorySeed.Stream(NightSeed(), "store life review " + _reviewsTonight.ToString(CultureInfo.InvariantCulture)));
            _reviewsTonight++;
            // The returned effects are ignored here; the call only brings the present set up to
            // date before it is read.
            Current();

            string field;
            int row;
            if (perfectReview)
            {
                row = StoreLifeUpgrades.PickMention(_present, _recentMentions, random);
                field = "Perfect Review " + row.ToString(CultureInfo.InvariantCulture);
            }
            else
            {
                ReviewsManager reviews = ReviewsManager.Instance;
                string rating = reviews == null ? null : reviews.lowestRating;
                row = StoreLifeUpgrades.PickMissing(rating, _present, random);
                // The field name is built to match the game's own review rows, such as level,
                // rating and then the row number.
                field = reviewLevel + " " + rating + " Review " + row.ToString(CultureInfo.InvariantCulture);
            }
            // A row of zero or less, or one the game's text lacks, leaves the original review in
            // place.
            if (row <= 0 || !GameText.HasMiscRow("Reviews", field))
            {
                return -1;
            }

            // Only perfect reviews are remembered, because only they pick from mentions;
            // missing-item rows follow the rating.
            if (perfectReview)
            {
                _recentMentions.Add(row);
                if (_recentMentions.Count > StoreLifeUpgrades.MentionGap)
                {
                    _recentMentions.RemoveAt(0);
                }
            }
            Log.Verbose("a review that notices the store: " + field);
            return row;
        }

        /// <summary>
        /// Now and then one star more, when the store's upgrades make the
        /// customer kinder. Host only, and idle while Upgrades Do More is off.
        /// </summary>
        internal static int Stars(int stars)
        {
            StoreUpgradesModule module = _live;
            if (module == null || !module.On || !GameRefs.IsHost)
            {
                return stars;
            }
            // Uses the review count without advancing it, so the star draw pairs with the review
            // drawn under the same count.
            SeededRandom random = new SeededRandom(StorySeed.Stream(NightSeed(), "store life stars " + module._reviewsTonight.ToString(CultureInfo.InvariantCulture)));
            // The draw is a number from 0 to 999 that the upgrades' kindness is tested against.
            return StoreLifeUpgrades.Kinder(stars, random.Next(1000), module.Current())
                ? stars + 1
                : stars;
        }

        /// <summary>
        /// What a shop item that can act tells about itself: the same
        /// description the item always had, and one more line for the job,
        /// when the game's text holds one.
        /// </summary>
        private void ShopLine(PurchaseManager shop, string item)
        {
            TextMeshProUGUI text = shop == null ? null : shop.infoText;
            JSONAccess json = JSONAccess.Instance;
            if (!On || text == null || json == null || string.IsNullOrEmpty(item))
            {
                return;
            }
            string key = StoreLifeUpgrades.ExtraKey(item);
            if (!GameText.HasMiscRow("Shop Info", key))
            {
                return;
            }
            // Appended after the game has written its own description, so the original text stays
            // and one line is added.
            text.text = StoreLifeUpgrades.WithExtra(text.text, json.GetMiscText("Shop Info", key));
        }

        /// <summary>
        /// The review UI being updated: the hygiene penalty is softened for
        /// the length of the update and restored afterwards.
        /// </summary>
        [HarmonyPatch(typeof(ReviewsManager), "UpdateReviewUI")]
        internal static class HygieneBarPatch
        {
            private static void Prefix(ReviewsManager __instance)
            {
                _live?.BeforeReviewUi(__instance);
            }

            private static void Postfix(ReviewsManager __instance)
            {
                _live?.AfterReviewUi(__instance);
            }
        }

        /// <summary>Placed decor is counted again at the next read.</summary>
        [HarmonyPatch(typeof(DecorObject), "IncreaseParticles")]
        internal static class PlacedPatch
        {
            private static void Postfix()
            {
                if (_live != null)
                {
                    _live._dirty = true;
                }
            }
        }

        /// <summary>A removed piece of decor is counted again at the next read.</summary>
        [HarmonyPatch(typeof(DecorObject), "DecreaseParticles")]
        internal static class RemovedPatch
        {
            private static void Postfix()
            {
                if (_live != null)
                {
                    _live._dirty = true;
                }
            }
        }

        /// <summary>
        /// Scene loaded: the store is counted again at the next read and the
        /// night's review count starts over.
        /// </summary>
        [HarmonyPatch(typeof(FusionNetworkManager), "OnSceneLoadDone")]
        internal static class SceneReadyPatch
        {
            private static void Postfix()
            {
                if (_live != null)
                {
                    _live._dirty = true;
                    _live._reviewsTonight = 0;
                }
            }
        }

        /// <summary>
        /// A review being created, on the host: its row may be swapped for one
        /// that notices the store.
        /// </summary>
        [HarmonyPatch(typeof(ReviewsManager), "CreateReview")]
        internal static class ReviewRowPatch
        {
            /// <summary>
            /// Runs last so this swap sees the index any earlier prefix has already chosen.
            /// </summary>
            [HarmonyPriority(Priority.Last)]
            private static void Prefix(ref int reviewIndex, bool perfectReview, string reviewLevel)
            {
                int row = _live != null
                    ? _live.ReviewRow(reviewIndex, perfectReview, reviewLevel)
                    : -1;
                // Only a positive row replaces the index; -1 leaves the game's choice.
                if (row > 0)
                {
                    reviewIndex = row;
                }
            }
        }

        /// <summary>The purchase window's description of the selected shop item.</summary>
        [HarmonyPatch(typeof(PurchaseManager), "HoverInfo")]
        internal static class ShopLinePatch
        {
            private static void Postfix(PurchaseManager __instance, string item)
            {
                _live?.ShopLine(__instance, item);
            }
        }

        /// <summary>
        /// A customer's patience being started: adjusted on the call itself,
        /// not while the RPC is being invoked.
        /// </summary>
        [HarmonyPatch(typeof(StoreBrowseBehaviour), "Rpc_StartPatience")]
        internal static class PatiencePatch
        {
            [HarmonyPriority(Priority.Low)]
            private static void Prefix(StoreBrowseBehaviour __instance, ref float patience)
            {
                // The prefix also runs when Fusion invokes the RPC on receipt; skipping that pass
                // keeps patience adjusted once, on the call.
                if (_live != null && __instance != null && !__instance.InvokeRpc)
                {
                    patience = _live.Patience(patience);
                }
            }
        }
    }
}
