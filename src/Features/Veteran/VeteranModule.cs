using System;
using System.Collections.Generic;
using System.Globalization;
using HarmonyLib;
using Overtime.Config;
using Overtime.Core;
using Overtime.Features.Content;
using Overtime.Features.Content.Customers;
using Overtime.Features.Night;
using Overtime.Features.Story;
using Overtime.Logic;
using UnityEngine;

namespace Overtime.Features.Veteran
{
    /// <summary>
    /// Static bridges between the customer takeover and the live <see cref="VeteranModule"/>.
    /// </summary>
    internal static class VeteranCustomers
    {
        /// <summary>
        /// Swaps the night's planned customer into the first slot of the chosen list, unless that
        /// person is already among the chosen customers.
        /// </summary>
        public static IReadOnlyList<CustomerSpec> Substitute(CurrentDayManager day, IReadOnlyList<CustomerSpec> chosen)
        {
            VeteranModule module = VeteranModule.Live;
            // An empty list has no slot 0 to overwrite, so it is handed back unchanged.
            if (module == null || chosen == null || chosen.Count == 0) return chosen;

            CustomerSpec planned = module.CustomerFor(day);
            if (planned == null) return chosen;

            // If the planned person is already coming, no swap happens, so the same person never
            // appears twice in one night.
            foreach (CustomerSpec taken in chosen)
            {
                if (taken != null && string.Equals(taken.Person, planned.Person, System.StringComparison.Ordinal))
                {
                    return chosen;
                }
            }

            // The caller's list is copied rather than changed in place; slot 0 is overwritten, so
            // the customer that was there is dropped for the night.
            List<CustomerSpec> swapped = new List<CustomerSpec>(chosen);
            swapped[0] = planned;
            return swapped;
        }

        /// <summary>
        /// Flags the browsing behaviour as a doppelganger when the dialogue id is a copy riding a human.
        /// </summary>
        public static void MarkTheCopy(StoreBrowseBehaviour browse, string dialogueId)
        {
            if (browse != null && !browse.isDoppelganger && VeteranRoster.IsCopyRidingAHuman(dialogueId))
            {
                browse.isDoppelganger = true;
            }
        }

        /// <summary>
        /// Tells the live module that a customer actually went in.
        /// </summary>
        public static void WentIn(string dialogueId)
        {
            VeteranModule.Live?.CustomerWentIn(dialogueId);
        }
    }

    /// <summary>
    /// The feature's shell - the master switch, the inputs, the ledger and the patches.
    /// </summary>
    internal sealed class VeteranModule : ModuleBase
    {
        /// <summary>
        /// The live instance, for the static bridge in <see cref="VeteranCustomers"/> and the patches.
        /// </summary>
        private static VeteranModule _live;
        internal static VeteranModule Live => _live;

        private readonly OvertimeConfig _config;
        private readonly PackGate _pack;
        private readonly NpcCatalogue _bodies = new NpcCatalogue();

        /// <summary>
        /// Nights already logged, keyed by their seed, so each is told once.
        /// </summary>
        private readonly HashSet<string> _toldNights = new HashSet<string>(StringComparer.Ordinal);
        private readonly HashSet<string> _loggedProblems = new HashSet<string>(StringComparer.Ordinal);

        private VeteranLedger _ledger;
        private bool _ledgerKept;         // whether the loaded history is kept in the save
        private int _ledgerSlot = -1;

        private VeteranChoice _tonight = Nothing;   // the night's resolved answer; Quiet when there is none
        private int _plannedNight = -1;   // which night _tonight was prepared for, so a re-enter does not re-plan
        private bool _firedTonight;       // the moment actually happened, once only

        public VeteranModule(OvertimeConfig config) : base("Veteran")
        {
            _config = config;
            _pack = new PackGate(Log, "Dialogue", "Misc Text");
        }

        public override bool Enabled => _config.GetBool("00 Overtime", "New Content");
        protected override IEnumerable<Type> PatchTypes => new[]
        {
            typeof(NightBuiltPatch), typeof(ReviewDrawnPatch), typeof(DayCompletePatch), typeof(SceneReadyPatch),
        };

        protected override void Apply()
        {
            _config.Watch("00 Overtime", "Veteran Moments", OnRarityChanged);
            _live = this;
            Log.Info("Veteran Moments is " + VeteranRarities.ChoiceFor(Rarity) + ", "
                + VeteranRoster.All.Count + " moments in the list, none before night " + 3);
        }

        protected override void Revert()
        {
            _config.Unwatch("00 Overtime", "Veteran Moments", OnRarityChanged);
            // Clearing the plan before dropping _live means a later re-apply starts with no stale
            // plan.
            Forget();
            _live = null;
        }

        private VeteranRarity Rarity =>
            VeteranHost.Effective(VeteranRarities.Parse(_config.GetChoice("00 Overtime", "Veteran Moments")),
                SteamStory.HostFinishedStory());

        private VeteranSwitches Switches => new VeteranSwitches(
            Switch("Return Visits") && CanSendSomebody && ReportRowsAreIn,
            Switch("Copies Of The Uncopied"),
            Switch("Second Tells") && CanSendSomebody && ReportRowsAreIn,
            Switch("Family Of The Dead") && CanSendSomebody && ReportRowsAreIn,
            Switch("Karen Whitfield Returns") && CanSendSomebody,
            Switch("Review Echoes") && _config.GetBool("60 Content", "Extra Reviews"));

        private bool Switch(string key) => _config.GetBool("47 Veteran Moments", key);

        /// <summary>
        /// Sending somebody to the door needs Extra Customers.
        /// </summary>
        private bool CanSendSomebody => _config.GetBool("60 Content", "Extra Customers");

        /// <summary>
        /// Some moments need the Extra EOD Lines rows.
        /// </summary>
        private bool ReportRowsAreIn => _config.GetBool("60 Content", "Extra EOD Lines");

        private void OnRarityChanged()
        {
            // Not re-planned: tonight has been resolved already.
            Log.Info("Veteran Moments is " + VeteranRarities.ChoiceFor(Rarity) + " from the next night that is set up");
        }

        /// <summary>
        /// Decides tonight and logs what was decided.
        /// </summary>
        internal VeteranChoice PlanTheNight(CurrentDayManager day)
        {
            if (day == null || !GameRefs.IsHost) return Nothing;

            // one resolution per night, because SetUpDay runs again on a re-enter
            if (day.curDay == _plannedNight) return _tonight;

            // A closed pack still claims the night, so later calls for the same night return Quiet
            // at once instead of retrying each time.
            if (!_pack.Open)
            {
                _plannedNight = day.curDay;
                _firedTonight = false;
                _tonight = Nothing;
                return _tonight;
            }

            SaveManager save = SaveManager.Instance;
            // No plan is cached here, so a later call on the same night tries again once the save
            // exists.
            if (save == null) return Nothing;

            int slot = SaveManager.CurrentSaveSlot;
            // Game modes below 1 count as a story run; only those load and persist the ledger.
            bool story = SaveManager.GetGameMode(slot) < 1;
            VeteranLedger history = History(slot, StoryVarietyModule.SaveSeed(save), story);

            _bodies.Build(day.customerGenManager);

            // The seed mixes the save seed, the slot and the night, so the same save replays the
            // same pick for a given night.
            VeteranNight night = new VeteranNight(
                day.curDay, story, day.endlessMode, Rarity, StorySeed.For(StoryVarietyModule.SaveSeed(save), slot, day.curDay), history.Count, history.LastNight);
            ISet<string> spent = history.SpentIds();

            List<VeteranMoment> eligible = VeteranGates.Eligible(VeteranRoster.All, day.curDay, Switches, spent,
                moment => ReadyInTheWorld(moment, save));

            // These three are set together only after the choice is made, so an early return above
            // never leaves _plannedNight pointing at a half-built plan.
            _plannedNight = day.curDay;
            _firedTonight = false;
            _tonight = VeteranPlan.Choose(night, eligible);
            Tell(night, eligible.Count, _tonight);
            return _tonight;
        }

        private static VeteranChoice Nothing => new VeteranChoice(VeteranOutcome.Quiet, null);

        /// <summary>
        /// A moment must find somebody to be, and its met, alive and killed conditions must hold in
        /// this save. A missing body is logged once.
        /// </summary>
        private bool ReadyInTheWorld(VeteranMoment moment, SaveManager save)
        {
            // A speaker needs a donor body from this build's customer pools; without one the
            // moment cannot be staged, so it is left out rather than failing later.
            if (moment.Speaker != null && _bodies.Donor(moment.Speaker.DonorDialogueId) == null)
            {
                LogOnce(moment.Id + " has no body in this build's customer pools, so it stays out");
                return false;
            }

            // Custom records keep their own met history.
            if (moment.MetSpeaker != null && !HasBeenIn(save, moment.MetSpeaker)) return false;
            if (moment.AliveName != null && Killed(save, moment.AliveName)) return false;
            if (moment.KilledName != null && !Killed(save, moment.KilledName)) return false;

            return true;
        }

        private bool HasBeenIn(SaveManager save, string dialogueId)
        {
            // Records from CustomerRoster are checked through ExtraCustomerModule, because the
            // save's spawnedBefore list does not include them.
            if (CustomerRoster.Find(dialogueId) != null)
            {
                return Features.Content.Customers.ExtraCustomerModule.MetInThisSave(dialogueId);
            }

            // spawnedBefore holds donor ids, not dialogue ids.
            Npc donor = _bodies.Donor(dialogueId);
            Il2CppSystem.Collections.Generic.List<string> spawned = save.spawnedBefore;
            if (donor == null || spawned == null) return false;

            // A linear scan with ordinal equality; an empty or null list means never met.
            for (int i = 0; i < spawned.Count; i++)
            {
                if (string.Equals(spawned[i], donor.id, StringComparison.Ordinal)) return true;
            }

            return false;
        }

        /// <summary>
        /// Plain string equality on the save's own list.
        /// </summary>
        private static bool Killed(SaveManager save, string person)
        {
            Il2CppSystem.Collections.Generic.List<string> list = save.npcsKilled;
            if (list == null) return false;
            for (int i = 0; i < list.Count; i++)
            {
                if (string.Equals(list[i], person, StringComparison.Ordinal)) return true;
            }
            return false;
        }

        /// <summary>
        /// The substituted customer for this night, or null when nothing is swapped.
        /// </summary>
        internal CustomerSpec CustomerFor(CurrentDayManager day)
        {
            VeteranChoice choice = PlanTheNight(day);
            // Only a Chosen outcome yields a speaker; a review echo or any other outcome swaps
            // nobody in.
            return choice.Outcome == VeteranOutcome.Chosen ? choice.Moment?.Speaker : null;
        }

        /// <summary>
        /// Marks the night as fired once the planned customer has actually gone in.
        /// </summary>
        internal void CustomerWentIn(string dialogueId)
        {
            // Only the planned speaker's dialogue id counts; any other customer going in leaves
            // the night unfired.
            if (_tonight.Outcome != VeteranOutcome.Chosen || _tonight.Moment.Speaker == null
                || !string.Equals(_tonight.Moment.Speaker.DialogueId, dialogueId, StringComparison.Ordinal))
            {
                return;
            }

            // The flag makes logging and the night-plan note happen once, even if the customer
            // goes in again or a review also fires.
            if (!_firedTonight)
            {
                _firedTonight = true;
                Log.Info("night " + _plannedNight + ": " + _tonight.Moment.Id);
                NightPlanModule.Note("a veteran moment (" + _tonight.Moment.Id + ")");
            }
        }

        private int ReviewRowFor(int reviewIndex, bool perfectReview)
        {
            // Only perfect, ordinary reviews are replaced, and only when every machine can read
            // the extra rows, so players never see different reviews.
            if (!perfectReview || !ContentIntegrity.IsOrdinaryReview(true, reviewIndex) || !ReviewRows.EveryMachineReads) return -1;
            if (_tonight.Outcome != VeteranOutcome.Chosen || _tonight.Moment.Kind != VeteranKind.ReviewEcho) return -1;

            GameObject picture = Prop(CurrentDayManager.Instance, _tonight.Moment.PropField);
            // The echo needs its prop active in the scene; if it is hidden, the ordinary review
            // stands and the night does not count as fired.
            if (picture == null || !picture.activeSelf) return -1;

            if (!_firedTonight)
            {
                _firedTonight = true;
                Log.Info("night " + _plannedNight + ": " + _tonight.Moment.Id);
                NightPlanModule.Note("a veteran moment (" + _tonight.Moment.Id + ")");
            }
            return _tonight.Moment.ReviewRow;
        }

        private static GameObject Prop(CurrentDayManager day, string field)
        {
            if (day == null) return null;
            switch (field)
            {
                case "ambulance": return day.ambulance;
                case "creepyPainting": return day.creepyPainting;
                default: return null;
            }
        }

        // ----- the ledger --------------------------------------------------

        private static string LedgerKey(int slot) =>
            slot.ToString(CultureInfo.InvariantCulture) + "OvertimeVeteranMoments";

        /// <summary>
        /// The ledger kept in the save for a run that counts, cached per slot, story flag and seed;
        /// a fresh empty one for a run that does not.
        /// </summary>
        private VeteranLedger History(int slot, int saveSeed, bool story)
        {
            // The cache is reused only when the slot, the story flag and the seed all match; for
            // non-story runs the seed is stored as 0, so comparing against 0 keeps it cached.
            if (_ledger != null && _ledgerSlot == slot && _ledgerKept == story
                && _ledger.SaveSeed == (story ? saveSeed : 0))
            {
                return _ledger;
            }
            // Non-story runs get a fresh in-memory ledger that is never written, so their moments
            // can repeat across runs.
            _ledger = story
                ? VeteranLedger.Decode(PlayerPrefs.GetString(LedgerKey(slot), string.Empty), saveSeed)
                : VeteranLedger.Empty(0);
            _ledgerSlot = slot;
            _ledgerKept = story;
            return _ledger;
        }

        /// <summary>
        /// Records the night, host only, when a moment actually fired.
        /// </summary>
        private void RecordTheNight()
        {
            // Only a fired, chosen moment on the host is recorded; a planned moment that never
            // happened stays available for another night.
            if (!_firedTonight || !GameRefs.IsHost || _tonight.Outcome != VeteranOutcome.Chosen || _ledger == null) return;

            _ledger.Record(_plannedNight, _tonight.Moment.Id);
            if (_ledgerKept)
            {
                // Persisting straight after recording means a crash after the day ends does not
                // lose the entry.
                PlayerPrefs.SetString(LedgerKey(_ledgerSlot), _ledger.Encode());
                PlayerPrefs.Save();
            }
            Log.Verbose("night " + _plannedNight + " is down as having had " + _tonight.Moment.Id);
        }

        private void Forget()
        {
            _plannedNight = -1;
            _tonight = Nothing;
            _firedTonight = false;
        }

        /// <summary>
        /// One line per planned night.
        /// </summary>
        private void Tell(VeteranNight night, int eligible, VeteranChoice choice)
        {
            // Disabled and endless nights log nothing, which keeps the log to nights where a
            // moment could have happened.
            if (choice.Outcome == VeteranOutcome.Disabled || choice.Outcome == VeteranOutcome.Endless) return;

            // Keyed by the hex seed, so re-entering the same night does not log a second line.
            if (!_toldNights.Add(night.Seed.ToString("x16", CultureInfo.InvariantCulture))) return;

            string head = "night " + night.Night + " (seed " + night.Seed.ToString("x16", CultureInfo.InvariantCulture)
                + ", " + VeteranRarities.ChoiceFor(night.Rarity) + ", " + eligible + " possible): ";
            if (choice.Outcome == VeteranOutcome.Chosen)
            {
                Log.Info(head + choice.Moment.Id);
            }
            else
            {
                Log.Verbose(head + choice.Outcome);
            }
        }

        private void LogOnce(string message)
        {
            if (_loggedProblems.Add(message)) Log.Warning(message);
        }

        // ----- patches -----------------------------------------------------

        /// <summary>
        /// Plans the night once the day is set up.
        /// </summary>
        [HarmonyPatch(typeof(CurrentDayManager), nameof(CurrentDayManager.SetUpDay))]
        internal static class NightBuiltPatch
        {
            private static void Postfix(CurrentDayManager __instance) =>
                VeteranModule._live?.PlanTheNight(__instance);
        }

        [HarmonyPatch(typeof(ReviewsManager), nameof(ReviewsManager.CreateReview))]
        internal static class ReviewDrawnPatch
        {
            /// <summary>
            /// The priority places this prefix among other CreateReview prefixes, which matters if
            /// another patch also rewrites reviewIndex.
            /// </summary>
            [HarmonyPriority(40)]
            private static void Prefix(ref int reviewIndex, bool perfectReview)
            {
                int row = VeteranModule._live?.ReviewRowFor(reviewIndex, perfectReview) ?? -1;
                // Only a positive row replaces the index; -1 from an absent module or an unmet
                // condition leaves the game's own review untouched, and a row of 0 is also never
                // swapped in.
                if (row > 0) reviewIndex = row;
            }
        }

        [HarmonyPatch(typeof(StoreManager), nameof(StoreManager.CompleteDay))]
        internal static class DayCompletePatch
        {
            private static void Postfix() => VeteranModule._live?.RecordTheNight();
        }

        [HarmonyPatch(typeof(FusionNetworkManager), nameof(FusionNetworkManager.OnSceneLoadDone))]
        internal static class SceneReadyPatch
        {
            /// <summary>
            /// A fresh scene clears tonight's plan, so the next SetUpDay plans again even if the
            /// night number is the same; the cached ledger is kept.
            /// </summary>
            private static void Postfix() => VeteranModule._live?.Forget();
        }
    }
}
