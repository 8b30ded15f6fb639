/*
 * Builds each night's manager orders and store changes on the host, sends the result to guests,
 * and shows it in the room. When the night is set up, the plan is drawn from the night seed, the
 * save and a per-slot ledger. Patched game calls (revenue, customers walking out, reviews, the
 * bus, the tally) then move order progress along. Settled orders are queued and paid on the slow
 * tick, which also publishes one snapshot carrying a rising revision. The tick also builds the
 * store changes and offers order lines, each after its own delay from scene load. After a tally
 * that everyone completed, the night's orders and reviews are written to the ledger.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using UnityEngine;
using Fusion;
using HarmonyLib;
using TMPro;
using Overtime.Config;
using Overtime.Core;
using Overtime.Features.Consequences;
using Overtime.Features.Night;
using Overtime.Features.Polish;
using Overtime.Features.Story;
using Overtime.Logic;
using Overtime.Net;

namespace Overtime.Features.StoreLife
{
    // Manager orders and store memory, and the two times the player is shown.
    //
    // Orders turn up before the night and clear themselves while it runs.
    // The manager's offer is why, and the objective line is when.
    //
    // Store memory reads what a save still remembers and puts it in the store: past
    // kills, copies let through, a clean streak, last night's orders, past reviews.
    //
    // The host decides every piece and every result; a guest is shown them. The store
    // changes go in some seconds after "SceneReady", and the orders are said later still.
    internal sealed class StoreLifeModule : ModuleBase
    {
        /// <summary>
        /// Seconds after scene load before any order line is offered. Measured from _sceneReadyAt
        /// in OfferOrders.
        /// </summary>
        const double FirstShowSeconds = 12.0;
        /// <summary>
        /// Seconds after scene load before the store changes start building. Checked in Tick
        /// against _sceneReadyAt.
        /// </summary>
        const double BuildSeconds = 6.0;
        /// <summary>
        /// Tick does its work at most this often. Setting _nextTick to 0 makes the next driver call
        /// run at once.
        /// </summary>
        const double TickSeconds = 0.5;

        /// <summary>
        /// The handle every patch calls through. It is null before Apply and after Revert, so the
        /// patches' ?. calls then do nothing.
        /// </summary>
        static StoreLifeModule _live;

        readonly OvertimeConfig _config;
        readonly ChannelModule _channel;
        readonly StoreDressing _dressing;
        readonly BoardNote _note;
        readonly BoardGlow _glow;
        /// <summary>
        /// Held so Apply and Revert hand the slow driver the same delegate instances.
        /// </summary>
        readonly Action _tick;
        readonly Action _glowTick;

        // Kept by slot and the seed the save identifies itself with, so one slot can
        // never see another slot's nights.
        StoreLifeLedger _ledger;
        /// <summary>
        /// Cache key for _ledger. Ledger() reads again when the slot or the save seed differs from
        /// these.
        /// </summary>
        int _ledgerSlot = -1;
        int _ledgerSeed;

        // The host's plan for the night, and how far along it is. Rebuilt at each
        // 'NightBuilt'.
        DressingPlan _plan;
        /// <summary>
        /// One entry per order tonight. Rebuilt at each plan and grown by RunMoment. Its statuses
        /// are what the snapshot sends.
        /// </summary>
        List<OrderProgress> _progress = new List<OrderProgress>();
        OrderNight _tonight;
        int _noteLine;
        /// <summary>
        /// Set to -1 while there is no plan. Snapshot then returns null and Close returns early.
        /// OnSceneReady sets it back to -1 so the next NightBuilt rebuilds even for the same night.
        /// </summary>
        int _planNight = -1;
        int _planSlot = -1;
        int _planSeed;
        /// <summary>
        /// Bumped on every change to the plan or to progress, and carried in each snapshot sent.
        /// </summary>
        int _revision;
        bool _closed;
        /// <summary>
        /// Progress whose state changed and whose pay waits for Settle. Filled by Signal and Close,
        /// and emptied on the next Tick or at a paying close.
        /// </summary>
        readonly List<OrderProgress> _owedPay = new List<OrderProgress>();
        readonly List<DressingReview> _reviews = new List<DressingReview>();
        /// <summary>
        /// Last copy count read from the store. It is taken when the plan is built, so copies let
        /// through earlier don't count tonight.
        /// </summary>
        int _copiesThroughSeen;
        /// <summary>
        /// Set wherever the state changed. Settle publishes once and clears it, so several changes
        /// within one tick go out as one broadcast.
        /// </summary>
        bool _publishOwed;

        // Taken before the tally is checked, because the check runs again on every
        // hand-in, and 'everyoneCompleted' stops being false the moment the last staff
        // member hands in.
        bool _completedBefore;
        int _completingNight;

        // What the room is showing, and whether the builder still owes its objects.
        StoreLifeState _shown;
        /// <summary>
        /// Set when a shown state needs its store changes built. Tick clears it when the build
        /// begins.
        /// </summary>
        bool _buildOwed;
        /// <summary>
        /// Stopwatch timestamp of the last scene load. Both delays count from it.
        /// </summary>
        long _sceneReadyAt;
        long _nextTick;
        /// <summary>
        /// Set by the bus and cleared on scene load. While set, no order line is offered.
        /// </summary>
        bool _nightOver;

        /// <summary>
        /// Messages already logged through Once, compared ordinally.
        /// </summary>
        readonly HashSet<string> _told = new HashSet<string>(System.StringComparer.Ordinal);

        public StoreLifeModule(OvertimeConfig config, ChannelModule channel) : base("StoreLife")
        {
            _config = config;
            _channel = channel;
            _dressing = new StoreDressing(Log);
            _note = new BoardNote(Log);
            _glow = new BoardGlow(Log);
            _tick = Tick;
            _glowTick = _glow.Tick;
        }

        protected override IEnumerable<Type> PatchTypes => new[]
        {
            typeof(NightBuiltPatch), typeof(SceneReadyPatch),
            typeof(RevenuePatch), typeof(WalkedOutPatch), typeof(ReviewPostedPatch),
            typeof(BusPatch), typeof(FakeBusPatch), typeof(TallyPatch),
            typeof(NoteStartPatch), typeof(PaperStartPatch),
        };

        bool ContentOn => _config.GetBool("00 Overtime", "New Content");
        bool OrdersOn => ContentOn && _config.GetBool("48 Store Life", "Manager Orders");
        bool RemembersOn => ContentOn && _config.GetBool("48 Store Life", "Store Remembers");
        /// <summary>
        /// A game mode below 1 counts as story here. Endless nights are ruled out separately in
        /// NightBuilt.
        /// </summary>
        static bool IsStory => SaveManager.GetGameMode(SaveManager.CurrentSaveSlot) < 1;

        /// <summary>
        /// Only a host with a loaded save and at least one feature on touches the ledger.
        /// ReviewPosted and AfterTally both require this.
        /// </summary>
        bool Keeping => GameRefs.IsHost && SaveManager.Instance != null && (OrdersOn || RemembersOn);

        /// <summary>
        /// Registers the state handler, guest and session events, both slow ticks and the endgame
        /// hooks. Revert removes each of them again.
        /// </summary>
        protected override void Apply()
        {
            _live = this;
            _channel.Handle(WireMessageId.StoreLife, OnState);
            _channel.GuestGreeted += OnGuestGreeted;
            _channel.SessionClosed += OnSessionClosed;
            OvertimeDriver.AddSlow(_tick);
            OvertimeDriver.AddSlow(_glowTick);
            EndgameHooks.StoreLife = OfferMoments;
            EndgameHooks.RunStoreLife = RunMoment;
            Log.Info("Manager Orders is " + (OrdersOn ? "on" : "off")
                + " (" + StoreLifeOrders.All.Count + " kinds, "
                + StoreLifeOrders.All.Sum(r => r.Wordings) + " ways of saying them), "
                + "Store Remembers is " + (RemembersOn ? "on" : "off"));
        }

        /// <summary>
        /// Also drops any built store changes and the board note, so nothing stays in the room
        /// after the module is off.
        /// </summary>
        protected override void Revert()
        {
            _channel.Forget(WireMessageId.StoreLife);
            _channel.GuestGreeted -= OnGuestGreeted;
            _channel.SessionClosed -= OnSessionClosed;
            OvertimeDriver.RemoveSlow(_tick);
            OvertimeDriver.RemoveSlow(_glowTick);
            EndgameHooks.StoreLife = null;
            EndgameHooks.RunStoreLife = null;
            _dressing.Clear();
            _note.Forget();
            _live = null;
        }

        // ---------- the ledger ----------

        StoreLifeLedger Ledger()
        {
            // Returns the cached ledger unless the slot or the save seed changed. A non-null
            // reason from Read is only logged. The result is still cached and returned, so callers
            // check WasCorrupt, and the read is not retried until the slot or the seed changes.
            var save = SaveManager.Instance;
            if (save == null) return null;
            int slot = SaveManager.CurrentSaveSlot;
            int seed = StoryVarietyModule.SaveSeed(save);
            if (_ledger == null || _ledgerSlot != slot || _ledgerSeed != seed)
            {
                string why;
                _ledger = StoreLifeStore.Read(slot, seed, out why);
                _ledgerSlot = slot;
                _ledgerSeed = seed;
                if (why != null) Log.Warning(why + ", so the store forgets this save's past this session");
                else Log.Info("slot " + slot + " (seed " + seed + "): the store remembers " + _ledger.Nights.Count + " nights");
            }
            return _ledger;
        }

        // ---------- the plan ----------

        // Fires after the night is built. Everything in the plan is decided here, from
        // the night seed and the save, and held.
        void NightBuilt(CurrentDayManager day)
        {
            // Only the host plans. Guests get the plan through OnState.
            if (day == null || !GameRefs.IsHost || SaveManager.Instance == null) return;
            int night = day.curDay;
            int slot = SaveManager.CurrentSaveSlot;
            int seed = StoryVarietyModule.SaveSeed(SaveManager.Instance);
            // A repeat call for the same night, slot and seed keeps the held plan, progress and
            // revision untouched.
            if (_planNight == night && _planSlot == slot && _planSeed == seed) return;

            // Without Keeping there is no ledger. Recent then becomes empty and no store changes
            // are planned.
            var ledger = Keeping ? Ledger() : null;
            ulong nightSeed = StorySeed.For(seed, slot, night);
            // Story means a story-mode save on a non-endless night. Endless is its negation.
            bool story = IsStory && !day.endlessMode;

            ReviewsManager reviews = ReviewsManager.Instance;
            PurchaseManager shop = PurchaseManager.Instance;
            // The night's facts the order planner chooses from. Counts come from occurrence names.
            // DecorGap is target decor points minus the current ones, so a target of 40 with 25
            // held gives 15. Recent holds order kinds from up to 4 recent nights in the ledger.
            _tonight = new OrderNight
            {
                Night = night,
                Endless = !story,
                NightSeed = nightSeed,
                PerNight = _config.GetInt("48 Store Life", "Orders Per Night"),
                Customers = Count(day, "NPC", "EVENT NPC", "DAY OBJ NPC"),
                Cars = Count(day, "CAR", "DAY OBJ CAR"),
                Hunt = Count(day, "HUNT") > 0,
                Patience = StoryPatience.GivesBar(night, !story, StoryVarietyModule.LevelTonight,
                    StoryPatience.ParseFromNight(_config.GetChoice("45 Story Variety", "Patience From Night"))),
                ShopOpen = shop != null && shop.activated,
                DecorGap = reviews == null ? 0f : reviews.GetTargDecorPoints() - reviews.decorPoints,
                RatingNow = reviews == null ? 0f : reviews.overallRating,
                Recent = ledger?.RecentOrderKinds(night, 4) ?? System.Array.Empty<OrderKind>(),
            };
            // With orders off, the night still gets an order plan, but an empty one.
            OrderPlan orders = OrdersOn ? StoreLifeOrders.Plan(_tonight)
                : new OrderPlan(night, System.Array.Empty<Order>());

            ConsequenceLedger book = ConsequencesModule.Live?.Book();
            // Store changes need remembering on, a readable and uncorrupted ledger, and either a
            // story night or a consequence book. Any other case yields an empty plan for the
            // night.
            _plan = RemembersOn && (story || book != null) && ledger != null && !ledger.WasCorrupt
                ? StoreLifeDressing.Plan(new DressingNight
                {
                    Night = night,
                    NightSeed = nightSeed,
                    SaveStream = StorySeed.ForSave(seed, slot),
                    MaxPieces = _config.GetInt("48 Store Life", "Store Changes Per Night"),
                    Kills = StoreLifeHistory.Kills(book, night),
                    Copies = StoreLifeHistory.Copies(book, night),
                    CleanStreak = StoreLifeHistory.CleanStreak(book, night),
                    LastOrders = ledger.OrdersOn(night - 1),
                    Reviews = ledger.ReviewsBefore(night),
                    Effects = StoreUpgradesModule.Effects,
                })
                : new DressingPlan(night, System.Array.Empty<DressingPiece>());

            _progress = orders.Orders.Select(o => new OrderProgress(o)).ToList();
            // The quiet board line comes from the save stream and the night. It is 0 when orders
            // are off.
            _noteLine = OrdersOn ? StoreLifeNote.QuietLine(StorySeed.ForSave(seed, slot), night) : 0;
            _planNight = night;
            _planSlot = slot;
            _planSeed = seed;
            // Clearing _closed here reopens the night for signals and the close.
            _revision++;
            _closed = false;
            _copiesThroughSeen = StoreManager.Instance == null ? 0 : StoreManager.Instance.doppelsLetThru;

            Log.Info(orders.Describe() + "; " + _plan.Describe() + " (seed " + seed + ")");
            foreach (var o in orders.Orders) Night.NightPlanModule.Note("the manager wants " + o);
            // Broadcasts to guests at once, and the host also shows its own copy.
            Publish();
        }

        /// <summary>
        /// Counts entries in listOfOccurrences that exactly equal any given name. For
        /// ["NPC","CAR","NPC"] and "NPC" this gives 2. A null list gives 0.
        /// </summary>
        static int Count(CurrentDayManager day, params string[] kinds)
        {
            var names = day.listOfOccurrences;
            int n = 0;
            if (names == null) return 0;
            for (int i = 0; i < names.Count; i++) if (System.Array.IndexOf(kinds, names[i]) >= 0) n++;
            return n;
        }

        // ---------- telling the guests ----------

        void Publish()
        {
            // Snapshot is null before any plan, so nothing is sent then.
            var state = Snapshot();
            if (state == null) return;
            _channel.Broadcast(WireMessageId.StoreLife, state.Encode());
            Show(state, own: true);
        }

        StoreLifeState Snapshot()
        {
            // Copies each progress into an OrderState, so the sent state does not hold the live
            // progress objects.
            if (_planNight < 0) return null;
            return new StoreLifeState(_planNight, _revision,
                _progress.Select(p => new OrderState(p.Order, p.Status, p.Count)).ToList(),
                _plan?.Pieces ?? System.Array.Empty<DressingPiece>(), _noteLine);
        }

        /// <summary>
        /// A guest who joins late gets the current snapshot sent to them alone.
        /// </summary>
        void OnGuestGreeted(PlayerRef player)
        {
            if (!GameRefs.IsHost) return;
            var state = Snapshot();
            if (state != null) _channel.SendToPlayer(player, WireMessageId.StoreLife, state.Encode());
        }

        // The moments this module can offer, per night.
        IReadOnlyList<string> OfferMoments(EndgameAsk ask)
            => StoreLifeMoments.Offered(OrdersOn, RemembersOn);

        // A ran moment. Returns false if there is nothing to have it right now, so the
        // picker deals on to the next offer. Host only: the orders replicate.
        bool RunMoment(string id, EndgameAsk ask)
        {
            // Refuses unless this is the host, the night is still open and planned, and the ask is
            // for the planned night.
            if (!GameRefs.IsHost || ask == null || _closed || _tonight == null || _planNight != ask.Night) return false;
            var orders = _progress.Select(p => p.Order).ToList();

            Order heldBack;
            switch (id)
            {
                // Each of these two moments makes one extra order, or null when none fits.
                case "store rush order": heldBack = StoreLifeMoments.Rush(ask.Seed, _tonight, orders); break;
                case "store inspection": heldBack = StoreLifeMoments.InspectionAtClose(ask.Seed, _tonight, orders); break;
                case "store card":
                    var pieces = _plan?.Pieces ?? System.Array.Empty<DressingPiece>();
                    var card = RemembersOn ? StoreLifeMoments.CardOnTheBoard(ask.Seed, pieces) : null;
                    if (card == null) return false;
                    // The card piece is appended to a new plan for the same night. Pieces already
                    // building are not touched here.
                    _plan = new DressingPlan(_planNight, pieces.Append(card).ToList());
                    Log.Info("night " + _planNight + ": a card turns up on the board, " + card);
                    // A zeroed _nextTick lets the next Tick publish the card without waiting.
                    _revision++; _publishOwed = true; _nextTick = 0;
                    return true;
                default: return false;
            }
            // Declines when orders are off, no order was made, or 4 orders are already held. With
            // 4 held, the picker moves on to the next offer.
            if (!OrdersOn || heldBack == null || _progress.Count >= 4) return false;

            _progress.Add(new OrderProgress(heldBack));
            Log.Info("night " + _planNight + ": the boss calls in " + heldBack);
            _revision++;
            _publishOwed = true;
            _nextTick = 0;
            return true;
        }

        // ---------- the host decides ----------

        void Signal(OrderSignal signal)
        {
            // Every progress whose Observe returns true is queued for pay and marks a publish.
            // _nextTick = 0 brings the next Tick forward.
            if (!GameRefs.IsHost || _closed) return;
            foreach (var progress in _progress)
            {
                if (!progress.Observe(signal)) continue;
                _owedPay.Add(progress);
                _revision++;
                _publishOwed = true;
                _nextTick = 0;
            }
        }

        /// <summary>
        /// Pays the queue first, then publishes once, so guests see statuses that match the money
        /// already paid.
        /// </summary>
        void Settle()
        {
            foreach (var progress in _owedPay) Pay(progress);
            _owedPay.Clear();
            if (_publishOwed)
            {
                _publishOwed = false;
                Publish();
            }
        }

        /// <summary>
        /// OrderPay takes the order, its status, the upgrade bonus, and a flag. The flag is true
        /// when the channel gives no reason for holding pack people, or when there is no live
        /// channel.
        /// </summary>
        void Pay(OrderProgress progress)
        {
            var store = StoreManager.Instance;
            OrderPay pay = OrderPay.For(progress.Order, progress.Status,
                StoreUpgradesModule.Effects.Bonus, ChannelModule.Live?.WhyPackPeopleAreHeld() == null);
            // Status is logged for every queued entry. The money part appears only when pay.Pays
            // holds.
            Log.Info("night " + _planNight + ": " + progress.Order + " is " + progress.Status.ToString().ToLowerInvariant()
                + (pay.Pays ? ", " + pay.Key + " " + pay.Money.ToString("0.00", CultureInfo.InvariantCulture) : ""));
            if (store != null && pay.Pays)
            {
                Diagnostics.Doing("store life pay " + pay.Key);
                store.ChangeRevenue(pay.Key, pay.Money);
            }
        }

        // Called at the tally and when the bus comes, whichever is first.
        void Close(string why, bool payNow)
        {
            // _closed is set before anything else, so whichever of the bus or the tally comes
            // second returns here.
            if (!GameRefs.IsHost || _closed || _planNight < 0) return;
            _closed = true;

            ReviewsManager reviews = ReviewsManager.Instance;
            // With no reviews manager every reading is the default. A missing bar reads as 0.
            var reading = reviews == null ? default(CloseReading) : new CloseReading(
                reviews.stockBar == null ? 0f : reviews.stockBar.value,
                reviews.hygieneBar == null ? 0f : reviews.hygieneBar.value,
                reviews.decorBar == null ? 0f : reviews.decorBar.value,
                reviews.overallRating,
                ShelfFill());

            bool any = false;
            foreach (var progress in _progress) if (progress.Close(reading)) { any = true; _owedPay.Add(progress); }
            // When no order changed at the close, nothing is logged, bumped or published.
            if (!any) return;
            Log.Info("night " + _planNight + " closed at " + why);
            _revision++;
            _publishOwed = true;
            _nextTick = 0;
            // The bus passes false, leaving the closed orders in _owedPay for the next Tick's
            // Settle.
            if (payNow) Settle();
        }

        // How full each stock shelf is right now, in the order the orders count them.
        static IReadOnlyList<float> ShelfFill()
        {
            var shelves = Shelves.Instance == null ? null : Shelves.Instance.restockShelves;
            var groups = StoreLifeOrders.ShelfGroups;
            var fill = new float[groups.Count];
            if (shelves == null) return fill;
            for (int g = 0; g < groups.Count; g++)
            {
                int have = 0, cap = 0;
                foreach (var shelf in shelves)
                {
                    if (shelf == null || !shelf.gameObject.name.Contains(groups[g], System.StringComparison.Ordinal)) continue;
                    have += shelf.productsOnShelf;
                    cap += shelf.maxProductsOnShelf;
                }
                fill[g] = cap <= 0 ? 0f : (float)have / cap;
            }
            return fill;
        }

        // ---------- signals gathered ----------

        void WalkedOut(StoreBrowseBehaviour browse)
        {
            // Only an ordinary customer, not a thief or a copy, counts as giving up. They must be
            // waiting at the counter with patience run out.
            if (!GameRefs.IsHost || browse == null || browse.isThief || browse.isDoppelganger) return;
            if (!browse.waitingAtCounter || !PatienceRule.RanOut(browse.curPatience)) return;
            Signal(OrderSignal.CustomerGaveUp);
        }

        // Copies let through are a number the store keeps, so it is watched.
        void WatchCopies(StoreManager store)
        {
            // Read only while an open no-copy order exists. A rise from 2 to 4 within one tick
            // sends a single signal.
            if (!GameRefs.IsHost || _closed || store == null) return;
            if (!_progress.Any(p => p.Open && p.Order.Kind == OrderKind.NoCopyThrough)) return;
            int n = store.doppelsLetThru;
            if (n > _copiesThroughSeen)
            {
                _copiesThroughSeen = n;
                Signal(OrderSignal.ReceiptPrinted);
            }
        }

        /// <summary>
        /// Maps revenue entries to order signals. Money here is already adjusted by the Sale
        /// prefix. Stocking, serving and fuelling count only with positive money, while a kill
        /// counts at any amount.
        /// </summary>
        void Revenue(string text, float money)
        {
            if (!GameRefs.IsHost || string.IsNullOrEmpty(text)) return;
            switch (text)
            {
                case "Stocked Item":
                    if (money > 0f) Signal(OrderSignal.ItemStocked);
                    break;
                case "Transaction":
                    if (money > 0f) Signal(OrderSignal.CustomerServed);
                    break;
                case "Fuelled Car":
                    if (money > 0f) Signal(OrderSignal.CarFilled);
                    break;
                case "Human Killed":
                    Signal(OrderSignal.RegisterShot);
                    break;
            }
        }

        // Called as the review is posted, with the stars the host put in.
        void ReviewPosted(ReviewsManager reviews, int reviewerNameIndex, int reviewIndex, int stars,
            bool perfectReview, string reviewLevel)
        {
            // At most 12 reviews are held between writes. The key is "Perfect Review 3" for a
            // perfect review with index 3. Otherwise it is the level, the lowest rating, then
            // "Review" and the index.
            if (!Keeping || reviews == null || _reviews.Count >= 12) return;
            string key = perfectReview
                ? "Perfect Review " + reviewIndex.ToString(CultureInfo.InvariantCulture)
                : reviewLevel + " " + reviews.lowestRating + " Review "
                    + reviewIndex.ToString(CultureInfo.InvariantCulture);
            _reviews.Add(new DressingReview(GameRefs.SaveNight, key, stars, reviewerNameIndex));
        }

        // Before the tally is checked: the bars are read for the orders about them, and
        // the money is paid here too.
        void BeforeTally(StoreManager store)
        {
            // True when the store is missing or was already complete, and AfterTally then writes
            // nothing. So a night is written only by the call that turns everyoneCompleted from
            // false to true. The night is captured here and used by AfterTally.
            _completedBefore = store == null || store.everyoneCompleted;
            _completingNight = GameRefs.SaveNight;
            Close("the end of the night", payNow: true);
        }

        // The tally actually agreed: the night is written to the ledger.
        void AfterTally(StoreManager store)
        {
            if (_completedBefore || store == null || !store.everyoneCompleted || !Keeping) return;
            var ledger = Ledger();
            if (ledger == null || ledger.WasCorrupt) return;
            int night = _completingNight;
            var written = new StoreLifeNightRecord();
            // Orders are recorded only when the held plan is for the night being written.
            if (_planNight == night)
                written.Orders.AddRange(_progress.Select(p => new StoreLifeOrderRecord(p.Order.Kind, p.Order.Target, p.Status)));
            // The review's night is written as 0, since the record is committed under the night
            // itself.
            written.Reviews.AddRange(_reviews.Where(r => r.Night == night)
                .Select(r => new DressingReview(0, r.Key, r.Stars, r.Reviewer)));
            ledger.Commit(night, written);
            string why;
            // A failed write leaves the night committed only in the in-memory ledger.
            if (!StoreLifeStore.Write(_ledgerSlot, ledger, out why))
                Log.Warning(why + "; tonight is remembered until the game closes");
            Log.Info("night " + night + " written for the store: "
                + written.Orders.Count(o => o.Status == OrderStatus.Done) + " of " + written.Orders.Count
                + " orders done, " + written.Reviews.Count + " reviews");
            // Every held review is cleared after the write, including any from other nights.
            _reviews.Clear();
        }

        void OnState(int sender, byte[] payload)
        {
            // The host already shows its own state through Publish, so received sends are ignored
            // there. A send that fails to decode is logged once and dropped.
            if (GameRefs.IsHost) return;
            if (!StoreLifeState.TryDecode(payload, out var state))
            {
                Once("a store life send from the host did not read and was dropped");
                return;
            }
            Show(state);
        }

        void Show(StoreLifeState state, bool own = false)
        {
            // Compare decides whether the new state replaces the shown one. Ignore and Nothing
            // leave everything as shown.
            var change = StoreLifeSync.Compare(_shown, state, own);
            if (change == StoreLifeUpdate.Ignore || change == StoreLifeUpdate.Nothing) return;
            var before = _shown;
            _shown = state;
            _note.Show(state);
            if (change == StoreLifeUpdate.Rebuild) _buildOwed = true;
            // Results are announced only for orders that settled between two states of the same
            // night.
            if (before != null && before.Night == state.Night)
                foreach (var settled in StoreLifeSync.Settled(before.Orders, state.Orders)) Result(settled);
            _nextTick = 0;
        }

        void Result(OrderState settled)
        {
            var store = StoreManager.Instance;
            // Releases the order's objective line, then alerts gold for done and red for anything
            // else.
            ObjectiveLineModule.Release(StoreLifeSync.NoticeId(_shown.Night, settled.Order));
            if (store == null) return;
            store.SetAlert(settled.Status == OrderStatus.Done ? "OBJECTIVE COMPLETE" : "OBJECTIVE FAILED",
                settled.Status == OrderStatus.Done ? "gold" : "red");
        }

        // ---------- driving the work in ----------

        void Tick()
        {
            long now = Now();
            // Idle while not yet due, and while nothing is shown and nothing waits to be
            // published.
            if (now < _nextTick || (_shown == null && !_publishOwed)) return;
            _nextTick = now + Ticks(TickSeconds);

            // Only the host fills these, so on a guest this does nothing.
            if (_owedPay.Count > 0 || _publishOwed) Settle();
            if (_shown == null) return;
            var store = StoreManager.Instance;
            if (store == null) return;

            // Building starts once BuildSeconds have passed since scene load and the shown night
            // is the current one.
            if (_buildOwed && Seconds(now - _sceneReadyAt) >= BuildSeconds && NightMatches(_shown.Night))
            {
                _buildOwed = false;
                _dressing.Begin(_shown.Pieces);
            }
            // BuildNext is called once per tick while building. Progress is logged when it returns
            // true.
            if (_dressing.Building && NightMatches(_shown.Night) && _dressing.BuildNext())
            {
                var (done, total) = _dressing.Progress;
                Log.Info("night " + _shown.Night + ": " + done + " of " + total + " store changes up");
            }

            WatchCopies(store);
            OfferOrders(now);
        }

        // The manager's line about an order is the line a guest reads in his own language.
        void OfferOrders(long now)
        {
            // A night that has finished is the close's to resolve, so nothing about it is
            // offered on screen any more.
            if (_nightOver || !NightMatches(_shown.Night) || Seconds(now - _sceneReadyAt) < FirstShowSeconds) return;
            // Nothing is offered before FirstShowSeconds. An order already said is skipped. An
            // order whose text row is missing or not loaded is logged once and left unsaid.
            foreach (int index in StoreLifeSync.ToAnnounce(_shown.Orders))
            {
                var order = _shown.Orders[index].Order;
                string id = StoreLifeSync.NoticeId(_shown.Night, order);
                if (ObjectiveLineModule.Said(id)) continue;
                string text = GameText.HasMiscRow("Objectives", order.TextKey)
                    ? GameText.MiscValue("Objectives", order.TextKey)?.value : null;
                if (string.IsNullOrEmpty(text) || MissingText.IsMissing(text))
                {
                    Once("the order line " + order.TextKey + " is not loaded, so the order is not said");
                    continue;
                }
                ObjectiveLineModule.Offer(new LineNotice(id, LineSource.Order, StoreLifeOrders.Fill(text, order)));
            }
        }

        /// <summary>
        /// Either the live night or the save's night counts as a match.
        /// </summary>
        static bool NightMatches(int night)
            => GameRefs.CurrentNight == night || GameRefs.SaveNight == night;

        // ---------- when the store is rebuilt ----------

        void OnSceneReady()
        {
            // The old scene's objects are gone, so the built changes are forgotten. A build is
            // owed again if a state is shown.
            _dressing.Forget();
            _note.SceneChanged();
            _sceneReadyAt = Now();
            _nightOver = false;
            _buildOwed = _shown != null;
            if (GameRefs.IsHost)
            {
                // A new scene is a new night, whatever the close left owed.
                _reviews.Clear();
                // The host drops per-night work. With _planNight back at -1, the next NightBuilt
                // always plans.
                _owedPay.Clear();
                _publishOwed = false;
                _closed = false;
                _planNight = -1;
            }
        }

        /// <summary>
        /// Clears what is shown, so Tick idles until a new state arrives.
        /// </summary>
        void OnSessionClosed()
        {
            _shown = null;
            _buildOwed = false;
            _dressing.Clear();
            _note.Forget();
        }

        // ---------- close signals ----------

        // Fires when the bus comes at the end of the night.
        void Bus()
        {
            // The real and the fake bus both end the night here. Order lines stop, and the close
            // waits for Tick to pay.
            _nightOver = true;
            ObjectiveLineModule.EndOfNight();
            Close("the bus", payNow: false);
        }

        // ---------- helpers ----------

        void Once(string message)
        {
            // HashSet.Add is false for a repeat, so each distinct message is logged once.
            if (_told.Add(message)) Log.Info(message);
        }

        static long Now() => Stopwatch.GetTimestamp();

        /// <summary>
        /// Converts seconds to Stopwatch ticks. With a Frequency of 10,000,000, 0.5 seconds is
        /// 5,000,000 ticks.
        /// </summary>
        static long Ticks(double seconds) => (long)(seconds * Stopwatch.Frequency);

        static double Seconds(long ticks) => (double)ticks / Stopwatch.Frequency;

        // ---------- patches ----------

        [HarmonyPatch(typeof(CurrentDayManager), nameof(CurrentDayManager.SetUpDay))]
        internal static class NightBuiltPatch
        {
            /// <summary>
            /// Runs after other postfixes, so the plan sees the day as they left it.
            /// </summary>
            [HarmonyPriority(Priority.Last)]
            static void Postfix(CurrentDayManager __instance) => _live?.NightBuilt(__instance);
        }

        [HarmonyPatch(typeof(FusionNetworkManager), nameof(FusionNetworkManager.OnSceneLoadDone))]
        internal static class SceneReadyPatch
        {
            static void Postfix() => _live?.OnSceneReady();
        }

        [HarmonyPatch(typeof(StoreManager), nameof(StoreManager.Rpc_ChangeRevenue))]
        internal static class RevenuePatch
        {
            // The money level is applied here so the book, the net worth, and the tally
            // all agree on one number.
            static void Prefix(string text, ref float money)
            {
                // The money is rewritten before the original runs, and Revenue sees the rewritten
                // value.
                money = StoreUpgradesModule.Sale(text, money);
                _live?.Revenue(text, money);
            }
        }

        [HarmonyPatch(typeof(StoreBrowseBehaviour), nameof(StoreBrowseBehaviour.Rpc_CancelPatience))]
        internal static class WalkedOutPatch
        {
            /// <summary>
            /// Prefix, so the customer's waiting and patience are read before the original runs.
            /// </summary>
            static void Prefix(StoreBrowseBehaviour __instance) => _live?.WalkedOut(__instance);
        }

        [HarmonyPatch(typeof(ReviewsManager), nameof(ReviewsManager.Rpc_SpawnReview))]
        internal static class ReviewPostedPatch
        {
            // Shaped here rather than after the original, so the original works with
            // the shaped number.
            [HarmonyPriority(Priority.Last)]
            static void Prefix(ReviewsManager __instance, int reviewerNameIndex, int reviewIndex,
                ref int stars_, bool perfectReview, string reviewLevel)
            {
                // On a guest the stars are left as they came, and nothing is recorded.
                if (!GameRefs.IsHost) return;
                stars_ = StoreUpgradesModule.Stars(stars_);
                _live?.ReviewPosted(__instance, reviewerNameIndex, reviewIndex, stars_, perfectReview, reviewLevel);
            }
        }

        [HarmonyPatch(typeof(EventManager), nameof(EventManager.Rpc_EODBus))]
        internal static class BusPatch
        {
            static void Prefix() => _live?.Bus();
        }

        [HarmonyPatch(typeof(EventManager), nameof(EventManager.Rpc_EODFakeBus))]
        internal static class FakeBusPatch
        {
            static void Prefix() => _live?.Bus();
        }

        [HarmonyPatch(typeof(StoreManager), nameof(StoreManager.CheckWhosCompletedDay))]
        internal static class TallyPatch
        {
            // Before, because the daily record is cleared once nobody is left to hand in.
            static void Prefix(StoreManager __instance) => _live?.BeforeTally(__instance);

            // After, and only once nobody is left to hand in.
            static void Postfix(StoreManager __instance) => _live?.AfterTally(__instance);
        }

        [HarmonyPatch(typeof(LanguageText), nameof(LanguageText.Start))]
        internal static class NoteStartPatch
        {
            /// <summary>
            /// Low priority lets other postfixes on text start run before the note takes over the
            /// text.
            /// </summary>
            [HarmonyPriority(Priority.Low)]
            static void Postfix(LanguageText __instance) => _live?._note.Started(__instance);
        }

        [HarmonyPatch(typeof(IDCard), nameof(IDCard.Start))]
        internal static class PaperStartPatch
        {
            static void Postfix(IDCard __instance) => _live?._glow.Started(__instance);
        }
    }
}
