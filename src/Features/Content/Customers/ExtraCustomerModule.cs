/*
 * Puts the pack's customers into a night and keeps every machine agreeing on who they are. When a
 * host's day is set up, PlanTheNight filters the pack's speakers, runs several substitution
 * engines and inserts the survivors into the game's occurrence and NPC lists, keeping a map from
 * NPC index to the planned speaker. When that slot spawns, the ActuallySpawnNPC prefix arms the
 * module, the SpawnItem postfix catches the spawned object, and the postfix writes the new
 * identity onto its speaker and broadcasts it. Other machines take these stamps through a ledger,
 * which holds a stamp until its object exists and tries it again whenever a speaker starts. After
 * the night the host records who came in and, around the game's tally and save, takes the lent
 * bodies back off the save's met list. The static _live instance lets the patches and other
 * engines reach the module, and each of them returns a default while it is null.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Fusion;
using HarmonyLib;
using Overtime.Config;
using Overtime.Core;
using Overtime.Features.Endgame;
using Overtime.Features.Consequences;
using Overtime.Features.Night;
using Overtime.Features.Story;
using Overtime.Features.Veteran;
using Overtime.Logic;
using Overtime.Net;
using UnityEngine;

namespace Overtime.Features.Content.Customers
{
    /// <summary>Adds the pack's customers to a night. The host picks who comes in when the day is
    /// built, lends them the bodies of shipped customers, writes their identity onto the speaker
    /// that spawns, and tells every player over the wire. The save remembers who has been met, and
    /// a face this save already met as somebody else stays out.</summary>
    internal sealed partial class ExtraCustomerModule : ModuleBase
    {
        /// <summary>
        /// The single running module, set at the end of Apply and cleared in Revert; the static
        /// patches and static queries reach all state through it.
        /// </summary>
        private static ExtraCustomerModule? _live;

        private readonly OvertimeConfig _config;
        private readonly PackGate _pack;
        /// <summary>
        /// The game's customer bodies by dialogue id, rebuilt from the day's customer generator
        /// before each plan and each single insertion.
        /// </summary>
        private readonly NpcCatalogue _catalogue = new();
        /// <summary>
        /// Holds identities received over the wire; NewNight is called on it at every fresh plan,
        /// scene load and revert.
        /// </summary>
        private readonly CustomerStampLedger _ledger = new(16);
        /// <summary>
        /// The stamps this machine laid as host tonight, in spawn order; read when recording the
        /// night and when a player joins.
        /// </summary>
        private readonly List<CustomerStamp> _tonight = new();
        /// <summary>
        /// Network object id to the donor dialogue id the speaker's body came from, filled when the
        /// host stamps a spawn.
        /// </summary>
        private readonly Dictionary<uint, string> _bodies = new();
        /// <summary>
        /// Npc ids of the game bodies lent to pack customers tonight; these come back off the
        /// save's met list after the tally.
        /// </summary>
        private readonly List<string> _lentBodies = new();
        /// <summary>
        /// Warning texts already logged, compared exactly, so LogOnce writes each distinct message
        /// once per module lifetime.
        /// </summary>
        private readonly HashSet<string> _loggedProblems = new(StringComparer.Ordinal);
        private ChannelModule? _channel;
        /// <summary>
        /// NPC index in tonight's list to the pack customer planned for it; always replaced as a
        /// whole rather than edited in place.
        /// </summary>
        private IReadOnlyDictionary<int, CustomerSpec> _slots = new Dictionary<int, CustomerSpec>();
        /// <summary>
        /// Owners whose bodies appear on the save's met list, cached for the frame number in
        /// _ownersMetFrame.
        /// </summary>
        private readonly HashSet<string> _ownersMet = new(StringComparer.Ordinal);
        private int _ownersMetFrame = -1;
        /// <summary>
        /// Set by each fresh plan and cleared by StampTheTurned, so turned customers are stamped
        /// once per list.
        /// </summary>
        private bool _turnedPending;
        /// <summary>
        /// NPC index armed for the spawn in progress, or -1 when the spawn is not a planned pack
        /// customer.
        /// </summary>
        private int _armedSlot = -1;
        /// <summary>
        /// How many queue places the current plan added; RemoveOrphanTokens takes that many off
        /// when the same night gets a fresh list.
        /// </summary>
        private int _plannedTokens;
        private int _plannedDay = -1;
        /// <summary>
        /// Native pointer of the NPC list the plan was made on; a different pointer on the same day
        /// means the night was set up again.
        /// </summary>
        private IntPtr _plannedList = IntPtr.Zero;
        /// <summary>
        /// The first network object spawned while a slot was armed; StampTheSpawn consumes it.
        /// </summary>
        private NetworkObject? _justSpawned;
        /// <summary>
        /// Cached met history, valid while slot, story flag and save seed match _metSlot, _metKept
        /// and the history's own seed.
        /// </summary>
        private MetCustomers? _met;
        private SaveRoster? _roster;
        /// <summary>
        /// The key the cached cast was drawn for: story seed and slot, or "endless".
        /// </summary>
        private string? _rosterKey;
        private int _metSlot = -1;
        /// <summary>
        /// True when the cached history belongs to a story save and may be written to PlayerPrefs.
        /// </summary>
        private bool _metKept;
        /// <summary>
        /// Length of the save's met list before the tally, or -1 when there is nothing to take
        /// back.
        /// </summary>
        private int _metListBefore = -1;

        public ExtraCustomerModule(OvertimeConfig config) : base("Customers")
        {
            _config = config;
            // The gate is built with the needs the candidate list declares; its Open flag is
            // checked before any planning, stamping or insertion.
            _pack = new PackGate(Log, CustomerCandidates.Needs).OnEveryMachine();
        }

        /// <summary>
        /// Both the global new-content switch and the customer switch must be on.
        /// </summary>
        public override bool Enabled => _config.GetBool("00 Overtime", "New Content")
                                        && _config.GetBool("60 Content", "Extra Customers");

        protected override IEnumerable<Type> PatchTypes => new[]
        {
            typeof(NightBuiltPatch), typeof(CustomerDuePatch), typeof(ItemSpawnedPatch),
            typeof(SpeakerStartedPatch), typeof(ReportRowPatch), typeof(SceneReadyPatch),
            typeof(DayCompletePatch), typeof(NightTalliedPatch), typeof(SavingPatch),
            typeof(GameDrawPatch),
        };

        /// <summary>
        /// The channel module must already be live, otherwise the module refuses to apply. _live is
        /// set last, so no patch reaches a module whose handlers are not yet hooked up.
        /// </summary>
        protected override void Apply()
        {
            ChannelModule? channel = ChannelModule.Live;
            if (channel is null) throw new InvalidOperationException("the channel is not loaded");
            _channel = channel;
            channel.Handle(WireMessageId.CustomerIdentity, OnCustomerIdentity);
            channel.GuestGreeted += OnGuestGreeted;
            _live = this;
        }

        /// <summary>
        /// Drops all of the night's state. The history and cast caches stay, since they are keyed
        /// and reloaded on demand anyway.
        /// </summary>
        protected override void Revert()
        {
            if (_channel is not null) _channel.GuestGreeted -= OnGuestGreeted;
            _ledger.NewNight();
            _tonight.Clear();
            _bodies.Clear();
            _lentBodies.Clear();
            _slots = new Dictionary<int, CustomerSpec>();
            _armedSlot = -1;
            _justSpawned = null;
            _metListBefore = -1;
            _live = null;
        }

        // The night's plan, made when the host's day is built: which of the pack's speakers come
        // in tonight, and on which of the game's bodies.
        private void PlanTheNight(CurrentDayManager day)
        {
            // Planning is the host's alone, and only before the first customer of the day has been
            // dealt (npcIndex 0) and while no network spawn is pending.
            if (day == null || !GameRefs.IsHost || day._waitingOnNetworkSpawn || day.npcIndex != 0) return;
            // The same day with the same list object means the plan is already in place, so a
            // repeated SetUpDay does not insert customers twice.
            if (day.curDay == _plannedDay && day.todaysNpcs != null)
            {
                if (day.todaysNpcs.Pointer == _plannedList) return;
                // The night was set up again with a fresh list, so the places the last plan
                // took in the queue come off first.
                int gave = CustomerScheduler.RemoveOrphanTokens(
                    new OccurrenceView(day.listOfOccurrences), _plannedTokens);
                Log.Info($"night {day.curDay} was set up again with a fresh customer list, so " +
                         $"{gave} of the last plan's places in the queue came off before " +
                         "planning again");
            }
            // Everything from the last plan is cleared before the new one is made, so an early
            // return below leaves an empty night. _plannedDay and _plannedList are still set, so a
            // repeated call on this list returns at the pointer check.
            _slots = new Dictionary<int, CustomerSpec>();
            _tonight.Clear();
            _bodies.Clear();
            _lentBodies.Clear();
            _ledger.NewNight();
            _turnedPending = true; // a brand-new list: tell each creature who it is now
            _plannedDay = day.curDay;
            _plannedList = day.todaysNpcs?.Pointer ?? IntPtr.Zero;
            _plannedTokens = 0;
            NightPlan? plan = NightPlanModule.PlanFor(day);
            // A night plan for this very night sets the count outright; otherwise the lower of the
            // config value and the curve wins, e.g. config 3 and curve 2 gives 2.
            int configured = _config.GetInt("60 Content", "Extra Customers Per Night");
            int wanted = plan != null && plan.Night == day.curDay
                ? plan.ExtraCustomers
                : Math.Min(configured, NightCurve.ExtraCustomers(day.curDay));
            Il2CppSystem.Collections.Generic.List<string>? list = day.listOfOccurrences;
            Il2CppSystem.Collections.Generic.List<Npc>? npcs = day.todaysNpcs;
            // Zero or fewer wanted, or a missing list, ends planning with no customers and no
            // queue changes.
            if (wanted <= 0 || list == null || npcs == null) return;

            // The body pool reads the game's prefabs; a pool that cannot be read is not a
            // reason to touch the save.
            _catalogue.Build(day.customerGenManager);
            _catalogue.AddStoryBodies(day);
            Log.Verbose($"customer pools hold {_catalogue.EverydayCount} bodies, " +
                        $"{_catalogue.Count - _catalogue.EverydayCount} more among the story " +
                        $"assets: {_catalogue.Ids()}");
            // With no readable body nobody can be lent, so the night stays as the game built it.
            if (_catalogue.Count == 0)
            {
                LogOnce("no shipped customer prefab could be read, so nobody new comes in tonight");
                return;
            }

            // Empty whenever the pack gate is closed, which stops planning at the count check
            // below.
            IReadOnlyList<CustomerSpec> candidates = Candidates();
            // Dialogue ids of every speaker already listed tonight, the day object included when
            // it is queued.
            HashSet<string> tonight = SpeakerIds(day);
            MetCustomers history = History();
            IReadOnlyList<CustomerSpec> otherWrites = SpeakerRoster.Written();
            // People, not dialogue ids, met before this night; several dialogue ids can share one
            // person.
            HashSet<string> peopleMet = PeopleMet(history, day.curDay);
            // A face already coming in as itself tonight, or one this save met as somebody
            // else, is not lent out.
            List<CustomerSpec> unclaimed = new(candidates.Count);
            foreach (CustomerSpec spec in candidates)
            {
                if (BodyClaims.FaceTonight(spec, tonight))
                    Log.Verbose($"{spec} sits tonight out, that face is already coming in as itself");
                else if (!BodyClaims.Free(spec, peopleMet.Contains, OwnerMet, otherWrites))
                    Log.Verbose($"{spec} stays out, this save already met that face as somebody else");
                else
                    unclaimed.Add(spec);
            }
            candidates = unclaimed;
            if (candidates.Count == 0) return;
            // Keeps only this save's cast; the met-before check is handed to the filter.
            IReadOnlyList<CustomerSpec> fresh = Roster().Filter(candidates,
                id => MetBefore(history, id, day.curDay));
            if (fresh.Count < candidates.Count)
                Log.Verbose($"{candidates.Count - fresh.Count} of tonight's possible people are not in this save's cast");
            candidates = fresh;
            // A story arc follows its order: nobody comes in out of turn.
            candidates = ArcGate.Open(candidates, day.curDay, day.endlessMode,
                id => Happened(history, id, day.curDay));

            // A story arc's next meeting is held for its own night, and the arcs pin who
            // must come in tonight.
            candidates = candidates.Where(spec => !StoryArcsModule.Holds(spec.DialogueId, day.curDay))
                .ToList();
            // Arc pins are taken from the face-checked list, before the cast filter, the arc order
            // and the hold above remove anyone, so a pinned arc person survives those steps.
            IReadOnlyList<CustomerSpec> arc = StoryArcsModule.PinnedTonight(unclaimed, day.curDay);
            if (candidates.Count == 0 && arc.Count == 0) return;
            // Arc pins come first, then the people ArcGate itself pins from what is left.
            List<CustomerSpec> pinned = arc.Concat(ArcGate.Pinned(candidates, day.curDay)).ToList();
            // A copy of the queue as the game built it; the scheduler plans against this copy
            // while the live list is changed only in Apply.
            IReadOnlyList<string> occurrences = Snapshot(list);
            // One draw feeds the choice and the set-piece order, so a story night seeded from the
            // save and night repeats the same picks.
            Func<int, int> draw = Draw(day.curDay);
            IReadOnlyList<CustomerSpec> chosen = ArcGate.WithPinned(
                Choose(day.curDay, history, candidates, wanted, plan, draw), pinned, wanted);
            chosen = VeteranCustomers.Substitute(day, chosen);
            // The story's own people go after, so the veteran engine cannot leave a pinned
            // arc person outside the night.
            chosen = ArcGate.WithPinned(chosen, pinned, wanted);
            HashSet<string> tonightPeople = PeopleOn(npcs);
            // The consequence and endgame engines may swap people in; a body they want must exist
            // in the catalogue and must not already be listed tonight.
            chosen = ConsequenceCustomers.Substitute(
                day,
                chosen,
                pinned,
                body => _catalogue.Donor(body) != null && !tonight.Contains(body),
                tonight.Contains,
                tonightPeople.Contains,
                KnownFace);
            chosen = EndgameCustomers.Substitute(
                day,
                chosen,
                pinned,
                body => _catalogue.Donor(body) != null && !tonight.Contains(body),
                tonight.Contains,
                tonightPeople.Contains,
                KnownFace);
            // When the night plan's set piece names a net of people, they are merged in here;
            // otherwise the list passes through as a copy.
            chosen = SetPieceNet(
                day,
                plan,
                chosen,
                pinned,
                wanted,
                tonight);
            // The last filter runs after every substitution, so swapped-in people meet the same
            // id-table and face checks as the first picks.
            chosen = OneFaceEach(chosen.Where(IdTableCheck.Fits), tonight, peopleMet, otherWrites);

            // Insertions may start no earlier than the occurrence after the current one and never
            // at the first entry.
            IReadOnlyList<CustomerInsertion> plans = CustomerScheduler.Plan(
                occurrences,
                chosen,
                Earliest(day),
                SetPieceBeats.Ordered(chosen, plan, draw));
            if (plans.Count == 0) return;
            // The only step that changes the game's lists; each planned speaker gets its donor's
            // Npc inserted and the returned map says which index each one landed on.
            _slots = CustomerScheduler.Apply(
                new GameList<string>(list),
                new GameList<Npc>(npcs),
                plans,
                spec => _catalogue.Donor(spec.DonorDialogueId));
            // The token count equals the slots placed, so a re-setup of this night can remove
            // exactly that many queue places.
            _plannedTokens = _slots.Count;
            // Builds an index:dialogueId line of the whole list for the log, with "?" where a slot
            // has no speaker.
            List<string> taken = new();
            for (int s = 0; s < npcs.Count; s++)
            {
                DialogueInteractable? d = NpcCatalogue.Speaker(npcs[s]?.prefab);
                taken.Add($"{s}:{(d == null ? "?" : d.dialogueId)}");
            }
            Log.Verbose($"tonight's list after planning: {string.Join(" ", taken)}" +
                        $" | occurrences: {string.Join(" ", occurrences)}");
            // Every donor actually lent is noted, so the tally's record of those bodies can be
            // undone later.
            foreach (CustomerSpec lent in _slots.Values)
            {
                Npc? donor = _catalogue.Donor(lent.DonorDialogueId);
                if (donor != null) _lentBodies.Add(donor.id);
            }
            Log.Info($"night {day.curDay} carries {_slots.Count} of the pack's people: {Names()}");
        }

        /// <summary>Whether a customer can be stamped tonight: the module is live and the pack
        /// is open.</summary>
        internal static bool CanStampTonight => _live != null && _live._pack.Open;

        /// <summary>
        /// Customers of the game's own list that StoryVarietyModule assigns a generated identity
        /// become slots of their own, with their own body as donor, so StampTheSpawn's body check
        /// passes for them.
        /// </summary>
        private void StampTheTurned(CurrentDayManager day)
        {
            if (!_turnedPending || day == null || day.todaysNpcs == null) return;
            _turnedPending = false;
            Il2CppSystem.Collections.Generic.List<Npc> npcs = day.todaysNpcs;
            int stamped = 0;
            // Built on a copy so _slots is replaced in one step, and only when the pack gate
            // allows it.
            Dictionary<int, CustomerSpec> picks = new();
            foreach (KeyValuePair<int, CustomerSpec> pick in _slots)
                picks[pick.Key] = pick.Value;
            for (int index = 0; index < npcs.Count; index++)
            {
                Npc body = npcs[index];
                string? stamp = StoryVarietyModule.StampFor(body);
                // Bodies with no stamp and slots the pack already took are left alone.
                if (stamp == null || _slots.ContainsKey(index)) continue;
                DialogueInteractable? speaker = NpcCatalogue.Speaker(body.prefab);
                string? databaseName = speaker?.pathfindScript?.idDatabaseName;
                // The stamp must read as a generated cast entry naming this very body's speaker,
                // and the body needs a database name to carry over.
                if (speaker == null
                    || string.IsNullOrEmpty(databaseName)
                    || !GeneratedCast.TryRead(stamp, out string dialogueId, out _) ||
                    !string.Equals(dialogueId, speaker.dialogueId, StringComparison.Ordinal))
                    continue;
                // The gate is checked once, at the first eligible body; when it is closed the
                // method leaves _slots untouched.
                if (stamped == 0 && !_pack.Open) return;
                if (!IdTableCheck.Fits(stamp, -1)) continue;
                // The generated stamp becomes the dialogue id, the body's own id the donor, with
                // -1 passed in the third position.
                picks[index] = new CustomerSpec(stamp, dialogueId, -1, databaseName);
                stamped++;
            }
            _slots = picks;
            if (stamped > 0) Log.Info($"night {day.curDay} has {stamped} of its own customers coming in as the other kind");
        }

        /// <summary>
        /// Picks up to wanted people from the candidates. With FavourMet and not AllFromMet, half
        /// rounded up come from the met-first list, e.g. wanted 3 gives (3 + 1) / 2 = 2. The rest
        /// come from everyone not yet chosen by person, through the set-piece picker and the
        /// history's draw; the result then goes through EnsureNewFaces with the plan's minimum, or
        /// 0 without a plan.
        /// </summary>
        private static IReadOnlyList<CustomerSpec> Choose(
            int night,
            MetCustomers history,
            IReadOnlyList<CustomerSpec> candidates,
            int wanted,
            NightPlan? plan,
            Func<int, int> draw)
        {
            List<CustomerSpec> chosen = new();

            if (plan is { FavourMet: true })
            {
                IReadOnlyList<CustomerSpec> met = CustomerPicks.MetFirst(
                    candidates,
                    person => PersonMetBefore(history, person, night));
                // With AllFromMet, asked set-piece people come first, capped at wanted, then a
                // draw fills the remainder from the met-first list minus those people.
                if (plan.AllFromMet)
                {
                    // Every new customer comes from the met-first list: the ones the set piece
                    // asks for, then a draw from the rest.
                    chosen.AddRange(SetPieceHooks.Asked(met, night).Take(wanted));
                    chosen.AddRange(CustomerScheduler.Choose(
                        WithoutPeople(met, chosen),
                        wanted - chosen.Count,
                        draw));
                }
                else
                {
                    // Half of tonight's customers come from the met-first list.
                    chosen.AddRange(CustomerScheduler.Choose(met, (wanted + 1) / 2, draw));
                }
            }
            // Skipped when the met-first branch already filled the night.
            if (chosen.Count < wanted)
            {
                // No person counts twice, including people chosen before this line.
                HashSet<string> have = new(StringComparer.Ordinal);
                foreach (CustomerSpec spec in chosen) have.Add(spec.Person);
                List<CustomerSpec> beyond = new();
                foreach (CustomerSpec spec in candidates)
                    if (!have.Contains(spec.Person)) beyond.Add(spec);
                chosen.AddRange(SetPieceCustomers.Pick(
                    beyond,
                    wanted - chosen.Count,
                    plan,
                    (list, count) => history.Choose(night, list, count, CustomerRoster.HaroldBrant, draw)));
            }
            // Runs even with no plan; the minimum is then 0.
            return CustomerPicks.EnsureNewFaces(
                chosen,
                candidates,
                plan?.MinNewFaces ?? 0,
                draw);
        }

        /// <summary>
        /// Removes by person, not by dialogue id, so a second speaker for an already-taken person
        /// drops out too; null specs are dropped as well.
        /// </summary>
        private static IReadOnlyList<CustomerSpec> WithoutPeople(
            IReadOnlyList<CustomerSpec> candidates,
            IReadOnlyList<CustomerSpec> taken)
        {
            HashSet<string> people = new(StringComparer.Ordinal);
            foreach (CustomerSpec spec in taken) people.Add(spec.Person);
            return candidates.Where(spec => spec != null && !people.Contains(spec.Person)).ToList();
        }

        /// <summary>
        /// Resolves the set piece's net names to speakers, silently dropping names that do not
        /// resolve, and merges them with the chosen list under the plan's copy cap.
        /// </summary>
        private List<CustomerSpec> SetPieceNet(
            CurrentDayManager day,
            NightPlan? plan,
            IReadOnlyList<CustomerSpec> chosen,
            IReadOnlyList<CustomerSpec> pinned,
            int wanted,
            ICollection<string> tonight)
        {
            IReadOnlyList<string>? net = plan?.SetPiece?.NetPeople;
            if (net == null || net.Count == 0) return chosen.ToList();
            List<CustomerSpec> netPeople = net.Select(SetPieceContent.FindSpeaker)
                .Where(spec => spec != null).ToList()!;
            // The first predicate is true for pinned, veteran and consequence speakers; the second
            // says whether a body is lendable tonight.
            IReadOnlyList<CustomerSpec> result = SetPieceCustomers.WithNet(
                chosen,
                netPeople,
                wanted,
                plan!.CopyCap,
                spec => pinned.Contains(spec) || VeteranRoster.FindSpeaker(spec.DialogueId) != null
                    || ConsequenceContent.FindSpeaker(spec.DialogueId) != null,
                body => _catalogue.Donor(body) != null && !tonight.Contains(body));
            // Logs only the people in the result who are set-piece speakers, i.e. who actually
            // entered from the net.
            List<string> entered = result
                .Where(spec => SetPieceContent.FindSpeaker(spec.DialogueId) != null)
                .Select(spec => spec.Person)
                .ToList();
            Log.Info($"night {day.curDay}: the task force is in tonight, " +
                     (entered.Count == 0 ? "nobody could come" : string.Join(", ", entered)));
            return result.ToList();
        }

        /// <summary>Whether the person was already met before the night. A phone customer's
        /// fact is the store's own per-save flag.</summary>
        private static bool Happened(MetCustomers history, string id, int night)
        {
            // A phone customer's flag holds the night they were met, 0 for never; it counts only
            // when earlier than this night, e.g. flag 4 is true on night 5 but false on night 4.
            if (PhoneScripts.Find(id) != null)
            {
                int flag = PlayerPrefs.GetInt(PhoneScripts.FlagKey(SaveManager.CurrentSaveSlot, id), 0);
                return flag > 0 && flag < night;
            }
            return MetBefore(history, id, night);
        }

        /// <summary>Whether this customer was met before the night, for the engines outside
        /// Customers. A phone customer's fact needs no live module.</summary>
        internal static bool HappenedBefore(string id, int night)
        {
            // The phone path never reads the history, so no live module is needed for it.
            if (PhoneScripts.Find(id) != null) return Happened(null!, id, night);
            ExtraCustomerModule? module = _live;
            // Without a live module a non-phone customer reads as never met.
            return module is { } && Happened(module.History(), id, night);
        }

        /// <summary>Whether this save has met the customer at all.</summary>
        internal static bool MetInThisSave(string dialogueId) =>
            HappenedBefore(dialogueId, int.MaxValue);

        /// <summary>Whether the save's met history alone says this customer has come in.</summary>
        private static bool MetBefore(MetCustomers history, string dialogueId, int night)
            => history.MetBefore(dialogueId, night);

        /// <summary>
        /// True when any id met before the night belongs to this person, so a person met under one
        /// dialogue id counts for all of theirs.
        /// </summary>
        private static bool PersonMetBefore(MetCustomers history, string person, int night)
        {
            foreach (string id in history.MetBeforeNight(night))
            {
                if (string.Equals(CustomerRoster.Find(id)?.Person, person, StringComparison.Ordinal)) return true;
            }
            return false;
        }

        /// <summary>The pack customer planned for a slot tonight, or null.</summary>
        internal static CustomerSpec? SlotSpec(int slot) =>
            _live != null && _live._slots.TryGetValue(slot, out CustomerSpec? spec) ? spec : null;

        /// <summary>The body a stamped speaker was lent, as this machine knows it. Hosts know
        /// every stamp they laid; a joining machine knows the ones the host broadcast.</summary>
        internal static string? StampedBody(uint objectId) =>
            _live != null && _live._bodies.TryGetValue(objectId, out string? donor) ? donor : null;

        /// <summary>How many of the pack's people this save met before the night.</summary>
        internal static int PeopleMetBefore(int night)
        {
            ExtraCustomerModule? module = _live;
            if (module == null) return 0;
            MetCustomers history = module.History();
            HashSet<string> people = new(StringComparer.Ordinal);
            foreach (string id in history.MetBeforeNight(night))
                people.Add(CustomerRoster.Find(id)?.Person ?? id);
            return people.Count;
        }

        /// <summary>The save's cast. A story save keeps the cast drawn from its seed; an
        /// endless save draws one when it is first asked.</summary>
        private SaveRoster Roster()
        {
            // Story saves key the cast on seed and slot, e.g. "12345/2", so a new seed or another
            // slot draws a new cast; every endless save shares the key "endless".
            SaveManager? save = SaveManager.Instance;
            bool story = save != null && IsStory;
            string key = story
                ? $"{StoryVarietyModule.SaveSeed(save!).ToString(CultureInfo.InvariantCulture)}/{SaveManager.CurrentSaveSlot}"
                : "endless";
            if (_roster == null || _rosterKey != key)
            {
                // Story casts come from a named stream of the save seed, so the same save always
                // gets the same cast; endless casts use a fresh Unity random seed each time the
                // key changes.
                ulong seed = story
                    ? StorySeed.Stream(StorySeed.For(StoryVarietyModule.SaveSeed(save!),
                        SaveManager.CurrentSaveSlot, 0), "cast")
                    : (uint)UnityEngine.Random.Range(int.MinValue, int.MaxValue);
                _roster = SaveRoster.For(seed, CustomerRoster.All, CustomerArcs.All);
                _rosterKey = key;
                Log.Info($"this save's cast is {_roster.People.Count} of the pack's people");
            }
            return _roster;
        }

        private IReadOnlyList<CustomerSpec> Candidates()
        {
            // A closed pack yields no candidates, which ends planning early.
            if (!_pack.Open) return Array.Empty<CustomerSpec>();
            // unhealthy reports how many speakers were left out for having no body in this build.
            List<CustomerSpec> candidates = CustomerCandidates.From(
                CustomerRoster.All,
                _config.GetBool("60 Content", "Harold Brant 55 56"),
                _config.GetBool("60 Content", "Reserved Eod Ids"),
                donor => _catalogue.Donor(donor) != null,
                ContentHealth.Current,
                out int unhealthy);
            if (unhealthy > 0)
                LogOnce($"{unhealthy} of the pack's speakers have no body in this build's " +
                        "customer pool, so they stay out of the queue");
            return candidates;
        }

        /// <summary>
        /// Game modes below 1 are treated as story throughout the module.
        /// </summary>
        private static bool IsStory => SaveManager.GetGameMode(SaveManager.CurrentSaveSlot) < 1;

        /// <summary>
        /// One PlayerPrefs key per save slot, e.g. slot 2 reads "2OvertimePackCustomersMet".
        /// </summary>
        private static string HistoryKey(int slot) =>
            $"{slot.ToString(CultureInfo.InvariantCulture)}OvertimePackCustomersMet";

        /// <summary>The night's draw: seeded from the save in a story, from the endless night's
        /// seed where there is one, otherwise Unity's random.</summary>
        private static Func<int, int> Draw(int night)
        {
            // Story nights seed from save, slot and night; an endless night with a pinned seed
            // uses that; all else falls back to Unity's random in 0 to total - 1.
            SaveManager? save = SaveManager.Instance;
            if (save != null && IsStory)
                return new SeededRandom(StorySeed.Stream(StorySeed.For(StoryVarietyModule.SaveSeed(save),
                    SaveManager.CurrentSaveSlot, night), "customers")).AsDraw();
            if (EndgameModule.EndlessNightSeed(night) is ulong pinned)
                return new SeededRandom(StorySeed.Stream(pinned, "customers")).AsDraw();
            return total => UnityEngine.Random.Range(0, total);
        }

        /// <summary>
        /// Reloads from PlayerPrefs only when the slot, story flag or seed differ from the cached
        /// history; otherwise the same object is returned, so records made in memory are seen at
        /// once.
        /// </summary>
        private MetCustomers History()
        {
            SaveManager? save = SaveManager.Instance;
            int slot = SaveManager.CurrentSaveSlot;
            bool story = save != null && IsStory;
            int seed = story ? StoryVarietyModule.SaveSeed(save!) : 0;
            if (_met == null || _metSlot != slot || _metKept != story || _met.SaveSeed != seed)
            {
                // A story save decodes its stored string, with an empty string when none was
                // stored.
                _met = story
                    ? MetCustomers.Decode(PlayerPrefs.GetString(HistoryKey(slot), string.Empty), seed)
                    : MetCustomers.Empty(0); // an endless save keeps no history at all
                _metSlot = slot;
                _metKept = story;
            }
            return _met;
        }

        /// <summary>The night is over: the host records who came in. Generated and shipped
        /// copies record nothing.</summary>
        private void RecordTheNight()
        {
            // Only the host records, only after a plan was made, and only when at least one stamp
            // was laid.
            if (!GameRefs.IsHost || _plannedDay < 0 || _tonight.Count == 0) return;
            MetCustomers history = History();
            List<string> met = new();
            foreach (CustomerStamp stamp in _tonight)
            {
                // Generated copies and shipped copies are not people of the cast, so they never
                // enter the history.
                if (!GeneratedCast.IsCopy(stamp.DialogueId) && !ConsequenceContent.IsShippedCopy(stamp.DialogueId))
                    met.Add(stamp.DialogueId);
            }
            // The record goes into the cached history in memory even for an endless save; only
            // story saves persist it.
            history.Record(_plannedDay, met);
            // An endless save keeps no history at all.
            if (_metKept)
            {
                // Saved at once, so a crash before the game's own save keeps the night's record.
                PlayerPrefs.SetString(HistoryKey(_metSlot), history.Encode());
                PlayerPrefs.Save();
            }
            Log.Verbose($"night {_plannedDay} met {string.Join(", ", met)}");
        }

        /// <summary>Notes how long the met list was before the game's tally adds the night, so
        /// the lent bodies it records can be taken back off afterwards.</summary>
        private void BeforeTally()
        {
            // -1 here makes ReturnTheBodies do nothing, which is the case off the host and on
            // nights with no lent body.
            SaveManager? save = SaveManager.Instance;
            _metListBefore = GameRefs.IsHost && _lentBodies.Count > 0
                             && save != null && save.spawnedBefore != null
                ? save.spawnedBefore.Count
                : -1;
        }

        /// <summary>
        /// Undoes what the game's tally wrote about lent bodies. The marker is cleared before any
        /// work, so the later call from the save prefix finds nothing left to do unless a fresh
        /// tally set it again.
        /// </summary>
        private void ReturnTheBodies()
        {
            if (_metListBefore < 0) return;
            int before = _metListBefore;
            _metListBefore = -1;
            Il2CppSystem.Collections.Generic.List<string>? met =
                SaveManager.Instance == null ? null : SaveManager.Instance.spawnedBefore;
            if (met == null) return;
            // The lent bodies the tally recorded come off the met list.
            List<string> kept = new(met.Count);
            // A plain copy is handed to BorrowedBodies, which gets the old length and the lent ids
            // and returns the indices to remove.
            for (int index = 0; index < met.Count; index++) kept.Add(met[index]);
            IReadOnlyList<int> strays = BorrowedBodies.Strays(kept, before, _lentBodies);
            foreach (int index in strays) met.RemoveAt(index);
            if (strays.Count > 0)
                Log.Verbose($"night {_plannedDay} lent {strays.Count} bodies, left off the met " +
                            $"list: {string.Join(", ", _lentBodies)}");
            // A face somebody else wore tonight is put on the met list, so the game does not
            // draw it later.
            IReadOnlyList<string> keptOut = BodyClaims.KeepOut(_slots.Values);
            List<string> added = new();
            foreach (KeyValuePair<string, Npc> entry in _catalogue.Entries)
            {
                Npc? donor = entry.Value;
                if (donor == null || string.IsNullOrEmpty(donor.id)) continue;
                if (!keptOut.Contains(BodyOwners.Of(entry.Key)) || met.Contains(donor.id)) continue;
                met.Add(donor.id);
                added.Add(donor.id);
            }
            if (added.Count > 0)
                Log.Info($"night {_plannedDay}: {string.Join(", ", keptOut)} stay out of this save, " +
                         $"somebody else wore the face ({string.Join(", ", added)})");
        }

        /// <summary>Whether the save's met list holds a body owned by this owner; read once a
        /// frame.</summary>
        private bool OwnerMet(string? owner)
        {
            // A body with no known owner is never counted as met.
            if (owner == null) return false;
            if (_ownersMetFrame != Time.frameCount)
            {
                _ownersMetFrame = Time.frameCount;
                _ownersMet.Clear();
                Il2CppSystem.Collections.Generic.List<string>? met =
                    SaveManager.Instance == null ? null : SaveManager.Instance.spawnedBefore;
                HashSet<string> ids = new(StringComparer.Ordinal);
                for (int i = 0; i < (met != null ? met.Count : 0); i++) ids.Add(met![i]);
                foreach (KeyValuePair<string, Npc> entry in _catalogue.Entries)
                {
                    string? metOwner = ids.Count > 0 && entry.Value != null && ids.Contains(entry.Value.id)
                        ? BodyOwners.Of(entry.Key)
                        : null;
                    if (metOwner != null) _ownersMet.Add(metOwner);
                }
            }
            return _ownersMet.Contains(owner);
        }

        /// <summary>
        /// Looks ids up in SpeakerRoster; ids it does not know are skipped.
        /// </summary>
        private static HashSet<string> PeopleMet(MetCustomers history, int night)
        {
            HashSet<string> people = new(StringComparer.Ordinal);
            foreach (string id in history.MetBeforeNight(night))
            {
                CustomerSpec? spec = SpeakerRoster.Find(id);
                if (spec != null) people.Add(spec.Person);
            }
            return people;
        }

        /// <summary>One customer per body owner, and none whose face is already coming in
        /// tonight or was met as somebody else.</summary>
        private List<CustomerSpec> OneFaceEach(
            IEnumerable<CustomerSpec> chosen,
            HashSet<string> tonight,
            HashSet<string> peopleMet,
            IReadOnlyList<CustomerSpec> written)
        {
            List<CustomerSpec> result = new();
            HashSet<string> owners = new(StringComparer.Ordinal);
            foreach (CustomerSpec spec in chosen)
            {
                string owner = BodyOwners.Of(spec.DonorDialogueId) ?? spec.DonorDialogueId;
                if (BodyClaims.FaceTonight(spec, tonight)
                    || !BodyClaims.Free(spec, peopleMet.Contains, OwnerMet, written)
                    || !owners.Add(owner))
                    Log.Verbose($"{spec} comes out of tonight, the face is somebody else's");
                else
                    result.Add(spec);
            }
            return result;
        }

        /// <summary>
        /// True when the body's donor Npc id is on the save's met list; false when either is
        /// missing.
        /// </summary>
        private bool KnownFace(string body)
        {
            Npc? donor = _catalogue.Donor(body);
            Il2CppSystem.Collections.Generic.List<string>? met =
                SaveManager.Instance == null ? null : SaveManager.Instance.spawnedBefore;
            if (donor == null || met == null) return false;
            for (int i = 0; i < met.Count; i++)
                if (string.Equals(met[i], donor.id, StringComparison.Ordinal)) return true;
            return false;
        }

        /// <summary>
        /// The first place a new customer can go, e.g. curOccurrence 3 gives 4 and curOccurrence -1
        /// gives 1.
        /// </summary>
        private static int Earliest(CurrentDayManager day) => Math.Max(day.curOccurrence + 1, 1);

        /// <summary>
        /// Database names of tonight's listed customers; bodies without a speaker or name are
        /// skipped.
        /// </summary>
        private static HashSet<string> PeopleOn(Il2CppSystem.Collections.Generic.List<Npc> npcs)
        {
            HashSet<string> people = new(StringComparer.Ordinal);
            for (int i = 0; i < npcs.Count; i++)
            {
                DialogueInteractable? speaker = NpcCatalogue.Speaker(npcs[i]?.prefab);
                StoreBrowseBehaviour? browse = speaker == null ? null : speaker.pathfindScript;
                string? name = browse == null ? null : browse.idDatabaseName;
                if (!string.IsNullOrEmpty(name)) people.Add(name);
            }
            return people;
        }

        /// <summary>Puts a customer in as the next one tonight; the slot, or -1 when nobody
        /// comes in.</summary>
        internal static int AddNext(CurrentDayManager day, CustomerSpec spec)
        {
            ExtraCustomerModule? module = _live;
            return module != null ? module.InsertNext(day, spec) : -1;
        }

        /// <summary>
        /// Puts a customer in as the very next one: at the current occurrence in the queue and at
        /// the current NPC index. npcIndex may equal the list length, which appends.
        /// </summary>
        private int InsertNext(CurrentDayManager day, CustomerSpec spec)
        {
            if (day == null || spec == null || !GameRefs.IsHost || !_pack.Open || !IdTableCheck.Fits(spec))
                return -1;
            Il2CppSystem.Collections.Generic.List<string>? list = day.listOfOccurrences;
            Il2CppSystem.Collections.Generic.List<Npc>? npcs = day.todaysNpcs;
            int occurrence = day.curOccurrence;
            int slot = day.npcIndex;
            // The same face checks as planning apply, plus the current occurrence must lie inside
            // the queue.
            if (list == null || npcs == null || occurrence < 0 || occurrence >= list.Count
                || slot < 0 || slot > npcs.Count || BodyClaims.FaceTonight(spec, SpeakerIds(day)))
                return -1;
            // The catalogue is rebuilt because the insertion can come long after planning.
            _catalogue.Build(day.customerGenManager);
            _catalogue.AddStoryBodies(day);
            Npc? donor = _catalogue.Donor(spec.DonorDialogueId);
            if (donor == null)
            {
                LogOnce($"{spec} has no body in this build, so nobody comes in");
                return -1;
            }
            if (!BodyClaims.Free(spec, PeopleMet(History(), day.curDay).Contains, OwnerMet, SpeakerRoster.Written()))
            {
                Log.Verbose($"{spec} stays out, this save already met that face as somebody else");
                return -1;
            }
            // The occurrence token and the body go in at matching positions so the next customer
            // dealt is this one.
            list.Insert(occurrence, "NPC");
            npcs.Insert(slot, donor);
            Dictionary<int, CustomerSpec> shifted = new();
            // Planned slots at or past the insertion point move up by one, e.g. slots 2 and 4 with
            // an insertion at 3 become 2, 3 (new) and 5.
            foreach (KeyValuePair<int, CustomerSpec> pick in _slots)
                shifted[pick.Key >= slot ? pick.Key + 1 : pick.Key] = pick.Value;
            shifted[slot] = spec;
            _slots = shifted;
            // Counted as a plan token, so a re-setup of this night removes it with the rest.
            _plannedTokens++;
            _lentBodies.Add(donor.id);
            Log.Info($"night {day.curDay}: {spec} comes next, in slot {slot}, and was never on tonight's list");
            return slot;
        }

        /// <summary>Whether somebody else already wore this owner's face in this save.</summary>
        internal static bool FaceWornByAnother(string owner, int night)
        {
            ExtraCustomerModule? module = _live;
            return module != null && BodyClaims.WornByAnother(
                owner, PeopleMet(module.History(), night).Contains, SpeakerRoster.Written());
        }

        /// <summary>The game drew its own night: a drawn customer whose face somebody else wore
        /// in this save is replaced from the same pool where one can come instead.</summary>
        private void AfterGameDraw(EndlessGenerationManager generator, Il2CppSystem.Collections.Generic.List<Npc>? drawn)
        {
            SaveManager? save = SaveManager.Instance;
            CurrentDayManager? day = CurrentDayManager.Instance;
            if (!GameRefs.IsHost || generator == null || drawn == null || save == null || day == null
                || drawn.Count == 0) return;
            int night = save.curDay;
            HashSet<string> peopleMet = PeopleMet(History(), night);
            IReadOnlyList<CustomerSpec> written = SpeakerRoster.Written();
            Dictionary<string, bool> keptOut = new(StringComparer.Ordinal);
            // Caches the answer per owner, since the draw and the replacement both ask about the
            // same owners.
            bool WornByAnother(string owner)
            {
                if (!keptOut.TryGetValue(owner, out bool kept))
                {
                    kept = BodyClaims.WornByAnother(owner, peopleMet.Contains, written);
                    keptOut[owner] = kept;
                }
                return kept;
            }
            List<DrawnNpc> draw = new(drawn.Count);
            for (int i = 0; i < drawn.Count; i++) draw.Add(Drawn(drawn[i])!);
            if (!draw.Exists(n => n?.Owner != null && n.OnlyDay < 0 && WornByAnother(n.Owner))) return;
            // The endless pool is used for an endless day or any save mode that is not story.
            bool endless = day.endlessMode || !(SaveManager.GetGameMode(SaveManager.CurrentSaveSlot) < 1);
            Il2CppInterop.Runtime.InteropTypes.Arrays.Il2CppReferenceArray<Npc>? pool = endless
                ? generator.endlessGenSpawningNpcs
                : generator.allRandomSpawningNpcs;
            List<DrawnNpc> pooled = new();
            Dictionary<string, Npc> byId = new(StringComparer.Ordinal);
            // Only the first Npc per id is kept as a replacement source; entries without an id are
            // skipped.
            for (int p = 0; pool != null && p < pool.Length; p++)
            {
                Npc npc = pool[p];
                DrawnNpc? entry = Drawn(npc);
                if (entry != null && byId.TryAdd(entry.Id, npc)) pooled.Add(entry);
            }
            HashSet<string> met = Strings(save.spawnedBefore);
            // In endless mode the killed list is treated as empty.
            HashSet<string> killed = endless ? new(StringComparer.Ordinal) : Strings(save.npcsKilled);
            // Replace gets the whole draw, the pool, the night's met and killed sets and Unity's
            // random for a bound.
            foreach ((int index, DrawnNpc? replacement) in KeptOutDraw.Replace(
                         draw, pooled, night, met, killed, WornByAnother,
                         bound => UnityEngine.Random.Range(0, bound)))
            {
                if (replacement == null)
                {
                    Log.Info($"night {night}: the game drew {draw[index].Owner} ({draw[index].Id}), whose face " +
                             "somebody else wore in this save, and nobody else could come instead");
                }
                else
                {
                    Log.Info($"night {night}: the game drew {draw[index].Owner} ({draw[index].Id}), whose face " +
                             $"somebody else wore in this save, so {replacement.Id} comes instead");
                    // A replacement is written back into the game's own result list as the pool's
                    // Npc with that id.
                    drawn[index] = byId[replacement.Id];
                }
            }
        }

        /// <summary>
        /// Copies the spawn rules of a game Npc for the replacement logic; null for a missing Npc
        /// or id, and Owner is null when the body has no speaker.
        /// </summary>
        private static DrawnNpc? Drawn(Npc? npc)
        {
            if (npc == null || string.IsNullOrEmpty(npc.id)) return null;
            DialogueInteractable? speaker = NpcCatalogue.Speaker(npc.prefab);
            return new DrawnNpc
            {
                Id = npc.id,
                Owner = speaker == null ? null : BodyOwners.Of(speaker.dialogueId),
                Copy = npc.isDoppelganger,
                After = npc.onlySpawnAfterThisDay,
                Before = npc.onlySpawnBeforeThisDay,
                OnlyDay = npc.alwaysOnlySpawnOnThisDay,
                MustBeAlive = npc.mustBeAliveToSpawn == null ? Array.Empty<string>() : npc.mustBeAliveToSpawn.ToArray(),
                MustHaveMet = npc.mustHaveSpawnedBefore == null ? Array.Empty<string>() : npc.mustHaveSpawnedBefore.ToArray(),
            };
        }

        /// <summary>
        /// A null list gives an empty set.
        /// </summary>
        private static HashSet<string> Strings(Il2CppSystem.Collections.Generic.List<string>? list)
        {
            HashSet<string> set = new(StringComparer.Ordinal);
            for (int i = 0; list != null && i < list.Count; i++) set.Add(list[i]);
            return set;
        }

        /// <summary>Who is coming tonight, speaker by speaker: the day object's speaker when the
        /// list holds one, and the speaker of every listed customer.</summary>
        private static HashSet<string> SpeakerIds(CurrentDayManager day)
        {
            HashSet<string> set = new(StringComparer.Ordinal);
            Il2CppSystem.Collections.Generic.List<Npc>? npcs = day.todaysNpcs;
            Il2CppSystem.Collections.Generic.List<string>? list = day.listOfOccurrences;
            DialogueInteractable? dayObj = list != null && list.Contains("DAY OBJ NPC")
                ? NpcCatalogue.Speaker(day.todaysDayObjNpc) : null;
            if (dayObj != null && !string.IsNullOrEmpty(dayObj.dialogueId)) set.Add(dayObj.dialogueId);
            for (int spawn = 0; npcs != null && spawn < npcs.Count; spawn++)
            {
                DialogueInteractable? speaker = NpcCatalogue.Speaker(npcs[spawn]?.prefab);
                string? daily = speaker == null ? null : speaker.dialogueId;
                if (!string.IsNullOrEmpty(daily)) set.Add(daily);
            }
            return set;
        }

        /// <summary>
        /// Copies the game list so later inserts into it do not change what the scheduler plans
        /// against.
        /// </summary>
        private static IReadOnlyList<string> Snapshot(Il2CppSystem.Collections.Generic.List<string> occurrences)
        {
            List<string> copy = new(occurrences.Count);
            for (int i = 0; i < occurrences.Count; i++)
                copy.Add(occurrences[i]);
            return copy;
        }

        /// <summary>
        /// Sorted so the log line does not depend on dictionary order.
        /// </summary>
        private string Names()
        {
            List<string> names = new();
            foreach (KeyValuePair<int, CustomerSpec> slot in _slots)
                names.Add($"{slot.Value.Person} ({slot.Value.DialogueId})");
            names.Sort(StringComparer.Ordinal);
            return string.Join(", ", names);
        }

        /// <summary>
        /// Prefix of the game's spawn: always clears the last arming, then arms only on the host
        /// and only when the NPC index about to spawn is a planned slot.
        /// </summary>
        private void ArmForSpawn(CurrentDayManager day)
        {
            _armedSlot = -1;
            _justSpawned = null;
            if (day != null && GameRefs.IsHost && _slots.ContainsKey(day.npcIndex))
                _armedSlot = day.npcIndex;
        }

        /// <summary>
        /// Only the first object spawned while armed is kept; later item spawns inside the same
        /// call are ignored.
        /// </summary>
        private void CatchTheSpawn(NetworkObject? spawned)
        {
            if (_armedSlot >= 0 && _justSpawned == null) _justSpawned = spawned;
        }

        /// <summary>
        /// Postfix of the game's spawn. The arming is consumed first, so each planned slot is
        /// stamped at most once per spawn call and a failure cannot leak into the next one.
        /// </summary>
        private void StampTheSpawn()
        {
            int slot = _armedSlot;
            NetworkObject? spawned = _justSpawned;
            _armedSlot = -1;
            _justSpawned = null;
            if (slot < 0 || spawned == null || !_slots.TryGetValue(slot, out CustomerSpec? spec))
                return;
            DialogueInteractable? speaker = NpcCatalogue.Speaker(spawned.gameObject);
            if (speaker == null)
            {
                LogOnce($"customer {slot} spawned with nothing to speak through, so {spec} was left out");
                return;
            }
            // Compares the spawned speaker with the planned donor; a mismatch logs every speaker
            // the prefab carries and leaves the body untouched.
            if (!string.Equals(speaker.dialogueId, spec.DonorDialogueId, StringComparison.Ordinal))
            {
                // The game dealt a different body at this slot: the customer is left out
                // rather than written onto it.
                List<string> bodies = new();
                foreach (DialogueInteractable held in spawned.gameObject
                             .GetComponentsInChildren<DialogueInteractable>(true))
                    // Every speaker component the prefab carries, active or not.
                    bodies.Add(
                        $"{(held.gameObject.activeInHierarchy ? "" : "inactive ")}{held.dialogueId}");
                LogOnce($"customer {slot} is not the body {spec} was planned for, so it was left " +
                        $"alone: it speaks as {speaker.dialogueId} ({string.Join(", ", bodies)}, " +
                        $"prefab {spawned.gameObject.name})");
                return;
            }
            if (!IdTableCheck.Fits(spec)) return;
            Diagnostics.Doing($"customer stamp {spec.DialogueId} on body {spec.DonorDialogueId}");
            Write(speaker, spec.DialogueId, spec.DatabaseName);
            CustomerSpec applied = spec;
            // The stamp carries the raw network id, so other machines can find the same object.
            CustomerStamp stamp = new(spawned.Id.Raw, slot, applied.DialogueId, applied.DatabaseName);
            _tonight.Add(stamp);
            // Remembered by object id so StampedBody can later tell which body the speaker wears.
            _bodies[stamp.ObjectId] = applied.DonorDialogueId;
            _channel!.Broadcast(WireMessageId.CustomerIdentity, stamp.Encode());
            // The engines hear of the customer only after the stamp has been written and
            // broadcast.
            VeteranCustomers.WentIn(spec.DialogueId);
            ConsequenceCustomers.WentIn(spec);
            StoryArcsModule.WentIn(spec);
            EndgameCustomers.WentIn(spec);
            // The night plan hears who came in; generated copies stay out of it.
            if (!GeneratedCast.IsCopy(spec.DialogueId))
                NightPlanModule.Note(spec.Person + " came in");
            Log.Verbose($"stamped {stamp} on body {spec.DonorDialogueId}, " +
                        $"copy {speaker.pathfindScript != null && speaker.pathfindScript.isDoppelganger}");
        }

        /// <summary>
        /// Used both by the host when stamping and by other machines when taking a stamp. The
        /// doppelganger flag and killed id are derived from the new dialogue id, so they follow the
        /// identity rather than the body.
        /// </summary>
        private static void Write(DialogueInteractable speaker, string dialogueId, string? databaseName)
        {
            speaker.dialogueId = dialogueId;
            StoreBrowseBehaviour? browse = speaker.pathfindScript;
            if (browse != null)
            {
                browse.idDatabaseName = databaseName;
                browse.isDoppelganger = StampedIdentity.IsCopy(dialogueId);
                browse.killedIDString = StampedIdentity.KilledId(dialogueId, databaseName);
            }
        }

        /// <summary>A player who joins is told who tonight's customers are, unless they carry
        /// another pack.</summary>
        private void OnGuestGreeted(PlayerRef player)
        {
            if (_tonight.Count == 0 || !GameRefs.IsHost) return;
            if (_channel!.ContentMismatchedPeers.Contains(player.PlayerId))
            {
                Log.Info($"player {player.PlayerId} carries another pack, so the " +
                         $"{_tonight.Count} customers already on the floor keep their own " +
                         "faces' lines for them");
                return;
            }
            foreach (CustomerStamp stamp in _tonight)
                _channel.SendToPlayer(player, WireMessageId.CustomerIdentity, stamp.Encode());
            Log.Info($"told player {player.PlayerId} who the {_tonight.Count} new customers are");
        }

        /// <summary>
        /// A new scene starts with no night state; planned day and list stay, so a scene load alone
        /// does not trigger a re-plan on an already planned list.
        /// </summary>
        private void OnSceneReady()
        {
            IdTableCheck.SelfCheck();
            _ledger.NewNight();
            _tonight.Clear();
            _bodies.Clear();
            _lentBodies.Clear();
            _slots = new Dictionary<int, CustomerSpec>();
            _armedSlot = -1;
            _justSpawned = null;
            _metListBefore = -1;
        }

        // ---- identities on the wire --------------------------------------------------------

        private void OnCustomerIdentity(int senderPlayerId, byte[] payload)
        {
            if (!CustomerStamp.TryDecode(payload, out CustomerStamp stamp))
            {
                Log.Warning("dropped a customer identity that did not decode");
                return;
            }
            switch (_ledger.Accept(stamp, TryWrite))
            {
                case StampOutcome.Applied: Log.Verbose($"took the host's {stamp}"); break;
                case StampOutcome.Deferred: Log.Verbose($"holding {stamp} until that customer arrives"); break;
            }
        }

        /// <summary>Writes one stamp; false while the named customer has not spawned here.</summary>
        private bool TryWrite(CustomerStamp stamp)
        {
            NetworkRunner? runner = GameRefs.Runner;
            if (runner == null) return false;
            if (!runner.TryFindObject(new NetworkId { Raw = stamp.ObjectId }, out NetworkObject? body) || body == null)
                return false;
            DialogueInteractable? speaker = NpcCatalogue.Speaker(body.gameObject);
            if (speaker == null)
            {
                LogOnce($"the object named by {stamp} has nothing to speak through");
                return true;
            }
            if (!GameText.HasDialogue(stamp.DialogueId))
            {
                // The host may run a newer pack than this machine; without the speaker's
                // texts the body keeps the lines of whoever it was listed on.
                LogOnce($"the host named speaker {stamp.DialogueId}, which this " +
                        "machine's dialogue does not have, so that customer keeps the lines " +
                        "of the body they came in");
                return true;
            }
            CustomerSpec? expected = SpeakerRoster.Find(stamp.DialogueId);
            // A speaker the roster knows is checked as a whole spec; an unknown one is checked by
            // its id with -1.
            if (expected == null
                ? !IdTableCheck.Fits(stamp.DialogueId, -1)
                : !IdTableCheck.Fits(expected))
                return true;
            Write(speaker, stamp.DialogueId, stamp.DatabaseName);
            return true;
        }

        /// <summary>Stamps held for a customer that had not spawned yet are tried again
        /// whenever a speaker starts.</summary>
        private void RetryHeldStamps()
        {
            if (_ledger.PendingCount > 0) _ledger.Drain(TryWrite);
        }

        /// <summary>
        /// Messages that include a slot or a name count as different texts, so each distinct value
        /// logs once.
        /// </summary>
        private void LogOnce(string message)
        {
            if (!_loggedProblems.Add(message)) return;
            Log.Warning(message);
        }

        // ---- list adapters -----------------------------------------------------------------

        private sealed class GameList<T> : IInsertionTarget<T>
        {
            private readonly Il2CppSystem.Collections.Generic.List<T> _list;
            public GameList(Il2CppSystem.Collections.Generic.List<T> list) => _list = list;
            public int Count => _list.Count;
            public void Insert(int index, T item) => _list.Insert(index, item);
        }

        /// <summary>
        /// Lets RemoveOrphanTokens work on the game's queue. A null list reads as empty for Count,
        /// CopyTo and enumeration; the other members need a list.
        /// </summary>
        private sealed class OccurrenceView : IList<string>
        {
            private readonly Il2CppSystem.Collections.Generic.List<string>? _list;
            public OccurrenceView(Il2CppSystem.Collections.Generic.List<string>? list) => _list = list;
            public int Count => _list?.Count ?? 0;
            public bool IsReadOnly => false;
            public string this[int index] { get => _list![index]; set => _list![index] = value; }
            public void RemoveAt(int index) => _list!.RemoveAt(index);
            public void Insert(int index, string item) => _list!.Insert(index, item);
            public void Add(string item) => _list!.Add(item);
            public void Clear() => _list!.Clear();
            public bool Contains(string item) => _list!.Contains(item);
            public int IndexOf(string item) => _list!.IndexOf(item);
            public bool Remove(string item) => _list!.Remove(item);
            public void CopyTo(string[] array, int arrayIndex)
            {
                for (int i = 0; i < Count; i++) array[arrayIndex + i] = _list![i];
            }
            public IEnumerator<string> GetEnumerator()
            {
                for (int i = 0; i < Count; i++) yield return _list![i];
            }
            System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();
        }

        // ---- patches -----------------------------------------------------------------------

        [HarmonyPatch(typeof(FusionNetworkManager), nameof(FusionNetworkManager.OnSceneLoadDone))]
        internal static class SceneReadyPatch
        {
            /// <summary>
            /// Every scene load clears the night's state on this machine.
            /// </summary>
            private static void Postfix() => _live?.OnSceneReady();
        }

        [HarmonyPatch(typeof(StoreManager), nameof(StoreManager.CompleteDay))]
        internal static class DayCompletePatch
        {
            // The record is the host's; RecordTheNight returns on every other peer.
            private static void Postfix() => _live?.RecordTheNight();
        }

        [HarmonyPatch(typeof(StoreManager), nameof(StoreManager.CheckWhosCompletedDay))]
        internal static class NightTalliedPatch
        {
            /// <summary>
            /// The prefix notes the met list's length, the postfix takes the lent bodies back off
            /// and adds faces that were kept out.
            /// </summary>
            private static void Prefix() => _live?.BeforeTally();

            private static void Postfix() => _live?.ReturnTheBodies();
        }

        /// <summary>The lent bodies come off the met list before the save is written, too.</summary>
        [HarmonyPatch(typeof(SaveManager), nameof(SaveManager.Save))]
        internal static class SavingPatch
        {
            /// <summary>
            /// Does nothing unless a tally marker is still set, e.g. when the game saves between
            /// the tally's prefix and postfix.
            /// </summary>
            private static void Prefix() => _live?.ReturnTheBodies();
        }

        [HarmonyPatch(typeof(CurrentDayManager), "SetUpDay")]
        internal static class NightBuiltPatch
        {
            /// <summary>
            /// Planning comes first, so StampTheTurned sees the pack's slots and leaves them alone.
            /// </summary>
            private static void Postfix(CurrentDayManager __instance)
            {
                _live?.PlanTheNight(__instance);
                _live?.StampTheTurned(__instance);
            }
        }

        [HarmonyPatch(typeof(CurrentDayManager), "ActuallySpawnNPC")]
        internal static class CustomerDuePatch
        {
            /// <summary>
            /// The prefix arms the slot about to spawn; the postfix stamps whatever SpawnItem
            /// caught meanwhile.
            /// </summary>
            private static void Prefix(CurrentDayManager __instance) => _live?.ArmForSpawn(__instance);

            private static void Postfix() => _live?.StampTheSpawn();
        }

        [HarmonyPatch(typeof(FusionNetworkManager), "SpawnItem")]
        internal static class ItemSpawnedPatch
        {
            /// <summary>
            /// Only spawns made while a slot is armed are passed on.
            /// </summary>
            private static void Postfix(NetworkObject __result)
            {
                if (_live != null && _live._armedSlot >= 0) _live.CatchTheSpawn(__result);
            }
        }

        [HarmonyPatch(typeof(DialogueInteractable), "Start")]
        internal static class SpeakerStartedPatch
        {
            /// <summary>
            /// Every speaker start gives held stamps another try.
            /// </summary>
            private static void Prefix() => _live?.RetryHeldStamps();
        }

        [HarmonyPatch(typeof(EndOfDayReport), "Rpc_ShowNextCharacter")]
        internal static class ReportRowPatch
        {
            /// <summary>
            /// Every report row passes through the module before the game shows it.
            /// </summary>
            private static void Prefix(EndOfDayReport __instance, int id) => _live?.MakeRoomForTheRow(__instance, id);
        }

        [HarmonyPatch(typeof(EndlessGenerationManager), "GenerateNight")]
        internal static class GameDrawPatch
        {
            /// <summary>
            /// High priority places this postfix ahead of lower-priority postfixes on the same
            /// method, so they see the list with replacements already made.
            /// </summary>
            [HarmonyPriority(Priority.High)]
            private static void Postfix(EndlessGenerationManager __instance,
                Il2CppSystem.Collections.Generic.List<Npc> __result) =>
                _live?.AfterGameDraw(__instance, __result);
        }
    }
}
