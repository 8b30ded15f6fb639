/*
 * On the host, this replays the night so far to players admitted late, and on guests it applies
 * what arrives. A patch on the game's save fan-out triggers the sends. First, each player still
 * owed a resync gets shift numbers, scene toggles, hunt state and door poses over the channel.
 * Then world text, the checkout at the till and the patience bars are sent again. A player is sent
 * again when the channel greets them, and the owed sets are cleared on leave, night reset and
 * Revert. A half-second slow tick broadcasts door moves, and a prefix on transaction completion
 * runs a reduced version when the customer parts are absent.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using Fusion;
using HarmonyLib;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using Overtime.Config;
using Overtime.Core;
using Overtime.Features.LateJoin;
using Overtime.Features.Polish;
using Overtime.Logic;
using Overtime.Net;
using TMPro;
using UnityEngine;

namespace Overtime.Features.LateJoin.Resync
{
    internal sealed class LateJoinResyncModule : ModuleBase
    {
        private const string DoorsPiece = "the doors";
        private const string CheckReviewScoreHint = "CheckReviewScoreHint";

        /// <summary>
        /// The Harmony patches reach the module through this field. It is set at the end of Apply
        /// and nulled in Revert, so the patches do nothing while the module is off.
        /// </summary>
        private static LateJoinResyncModule? _live;

        private readonly OvertimeConfig _config;
        /// <summary>
        /// Admitted players whose shift, toggle, hunt or door message has not yet gone out. An
        /// entry is removed only after at least one of those sends succeeds, or once the peer is no
        /// longer a real player.
        /// </summary>
        private readonly HashSet<int> _owedResync = new();
        /// <summary>
        /// Admitted players who still need world text, checkout and patience bars resent after the
        /// next save fan-out.
        /// </summary>
        private readonly HashSet<int> _owedWorldText = new();
        /// <summary>
        /// What SendTo delivered to each player. It is kept so the single breadcrumb line from
        /// SendWorldTextAgain can name both halves of the resync.
        /// </summary>
        private readonly Dictionary<int, List<string>> _channelPieces = new();
        /// <summary>
        /// The count returned by WorldTextRelay.SendAgain for each player. SendTo uses it to decide
        /// whether it should write the breadcrumb itself.
        /// </summary>
        private readonly Dictionary<int, Dictionary<WorldTextKind, int>> _worldTextSent = new();
        private SceneToggleRelay? _toggles;
        private DoorPoseRelay? _doors;
        /// <summary>
        /// The exact delegate handed to OvertimeDriver.AddSlow is kept so Revert removes that same
        /// one.
        /// </summary>
        private Action? _doorTick;
        /// <summary>
        /// A Stopwatch timestamp before which DoorTick returns at once.
        /// </summary>
        private long _nextDoorTick;
        private SpectateCamera? _camera;
        private SaveRoster? _roster;
        private WorldTextRelay? _worldText;
        private SpectateViewState? _view;
        private LateJoinModule? _lateJoin;
        private ChannelModule? _channel;
        private bool _warnedAboutTheChannel;
        private bool _saidCheckoutWithoutCustomer;

        public LateJoinResyncModule(OvertimeConfig config) : base("Resync") => _config = config;

        protected override IEnumerable<Type> PatchTypes => new[]
        {
            typeof(SaveFanOutPatch),
            typeof(SceneToggleRelay.SceneTogglePatch),
            typeof(CheckoutWithoutCustomerPatch),
        };

        /// <summary>
        /// LateJoinModule and ChannelModule must already be applied; otherwise this throws before
        /// anything is attached. _live is assigned last, so the patches only ever see a fully built
        /// module.
        /// </summary>
        protected override void Apply()
        {
            _lateJoin = LateJoinModule.Live;
            _channel = ChannelModule.Live;
            if (_lateJoin == null || _channel == null)
                throw new InvalidOperationException("late join or the channel is not loaded");
            _camera = new SpectateCamera(Log);
            _roster = new SaveRoster(Log);
            _worldText = new WorldTextRelay();
            _view = new SpectateViewState();
            _toggles = new SceneToggleRelay(Log);
            var missing = _toggles.Attach();
            if (missing.Count > 0)
                Log.Warning($"this build of the game does not have {string.Join(", ", missing)}, so a late joiner will not see those");
            _channel.Handle(WireMessageId.ShiftState, OnShiftState);
            _channel.Handle(WireMessageId.SceneToggles, OnSceneToggles);
            _channel.Handle(WireMessageId.HuntState, OnHuntState);
            _channel.Handle(WireMessageId.CheckoutInProgress, OnCheckout);
            _channel.Handle(WireMessageId.PatienceBars, OnPatienceBars);
            _channel.Handle(WireMessageId.DoorPoses, OnDoorPoses);
            _channel.GuestGreeted += OnGuestGreeted;
            _lateJoin.PlayerAdmitted += OnPlayerAdmitted;
            _lateJoin.PlayerLeft += OnPlayerLeft;
            _lateJoin.HuntEnded += OnHuntEnded;
            _lateJoin.NightReset += OnNightReset;
            _doors = new DoorPoseRelay(Log);
            _doorTick = DoorTick;
            OvertimeDriver.AddSlow(_doorTick);
            _live = this;
        }

        protected override void Revert()
        {
            if (_lateJoin != null)
            {
                _lateJoin.PlayerAdmitted -= OnPlayerAdmitted;
                _lateJoin.PlayerLeft -= OnPlayerLeft;
                _lateJoin.HuntEnded -= OnHuntEnded;
                _lateJoin.NightReset -= OnNightReset;
            }

            if (_channel != null)
            {
                _channel.GuestGreeted -= OnGuestGreeted;
                _channel.Forget(WireMessageId.DoorPoses);
            }

            if (_doorTick != null)
            {
                OvertimeDriver.RemoveSlow(_doorTick);
                _doorTick = null;
            }

            _doors?.Detach();
            // The spectate camera is ended only when resetting the view reports that spectating
            // was active.
            if (_view != null && _view.Reset() == SpectateTransition.End)
                _camera?.End();
            _toggles?.Detach();
            _owedResync.Clear();
            _owedWorldText.Clear();
            _channelPieces.Clear();
            _worldTextSent.Clear();
            _live = null;
        }

        private void OnPlayerAdmitted(int playerId, AdmissionDecision decision)
        {
            // Players who were refused get nothing. Both plain admits and spectator admits become
            // owed.
            if (decision.Outcome is not (AdmissionOutcome.Admit or AdmissionOutcome.AdmitAsSpectator)) return;
            _owedResync.Add(playerId);
            _owedWorldText.Add(playerId);
        }

        private void OnPlayerLeft(int playerId) => Forget(playerId);

        private void Forget(int playerId)
        {
            _owedResync.Remove(playerId);
            _owedWorldText.Remove(playerId);
            _channelPieces.Remove(playerId);
            _worldTextSent.Remove(playerId);
        }

        private void OnGuestGreeted(PlayerRef player)
        {
            // He only just said hello, so anything we sent then was unread.
            if (_owedResync.Contains(player.PlayerId))
                SendTo(player.PlayerId);
        }

        /// <summary>
        /// The set is copied because SendTo removes entries from it during the loop.
        /// </summary>
        private void OnSaveFannedOut()
        {
            foreach (var playerId in new List<int>(_owedResync))
                SendTo(playerId);

            SendWorldTextAgain();
        }

        // The last thing the host arranged in a late joiner's game had to arrive
        // after the save that opened it, and after the table that day had been
        // set, or it was dealt to nothing. That is the warehouse stock and the
        // letters he was handed before he was admitted.
        private void SendWorldTextAgain()
        {
            var runner = GameRefs.Runner;
            // Only the host sends, only while late join is on, and only when someone is owed.
            if (_owedWorldText.Count == 0 || !HostGate.IsHost(runner) || _config.LateJoinMode == LateJoinMode.Off) return;

            var owed = new List<int>();
            // The set is copied because Forget removes entries. Peers that are gone are forgotten.
            // Peers with no save-roster id yet stay owed for a later fan-out.
            foreach (var playerId in new List<int>(_owedWorldText))
            {
                var player = ChannelModule.Peer(runner, playerId);
                if (!HostGate.IsRealPlayer(player)) Forget(playerId);
                else if (!string.IsNullOrWhiteSpace(SaveRoster.PlayerIdOf(runner, player))) owed.Add(playerId);
            }

            if (owed.Count == 0) return;
            // Owed players are removed before the sends, so a player is not sent the same world
            // text by a later fan-out.
            foreach (var playerId in owed) _owedWorldText.Remove(playerId);

            // World text is resent once for everyone owed, and the same count is recorded for each
            // of them.
            var sent = _worldText!.SendAgain();
            var doors = DoorsOn && _doors != null ? _doors.PlaceAgainThroughTheGame() : 0;
            // For example, doors = 1 gives "1 barricade" and doors = 3 gives "3 barricades". Zero
            // leaves the piece out of the breadcrumb.
            string[]? doorsPiece = doors == 0 ? null : new[] { doors + (doors == 1 ? " barricade" : " barricades") };
            var checkout = ReadCheckout();
            var bars = PatienceBarRelay.Read();
            foreach (var playerId in owed)
            {
                _worldTextSent[playerId] = sent;
                _channelPieces.TryGetValue(playerId, out var channelPieces);
                // The checkout and the bars are appended to the pieces SendTo recorded, but only
                // when their send returned true.
                if (checkout.HasValue && _channel!.SendToPlayer(ChannelModule.Peer(runner, playerId), WireMessageId.CheckoutInProgress, checkout.Value.Encode()))
                    channelPieces = [.. channelPieces ?? [], "the checkout at the till"];
                if (bars.Count > 0 && _channel!.SendToPlayer(ChannelModule.Peer(runner, playerId), WireMessageId.PatienceBars, PatienceBars.Encode(bars)))
                    channelPieces = [.. (channelPieces ?? []), bars.Count + (bars.Count == 1 ? " patience bar" : " patience bars")];
                // Door poses go only to peers the channel has greeted. They are not added when a
                // recorded piece already starts with "the doors", so the breadcrumb does not list
                // them twice.
                var doorsSent = _channel!.SaidHello(playerId) ? SendDoors(ChannelModule.Peer(runner, playerId)) : null;
                if (doorsSent != null && (channelPieces == null || !channelPieces.Exists(piece => piece.StartsWith(DoorsPiece, StringComparison.Ordinal))))
                {
                    channelPieces = [.. channelPieces ?? [], .. doorsSent];
                }
                Log.Warning(ResyncBreadcrumb.Line(playerId, channelPieces, sent, doorsPiece));
                // A peer that has not greeted yet gets the boarded doors pressed through the game
                // instead, and any remark is logged.
                if (!_channel.SaidHello(playerId) && DoorsOn)
                {
                    var remark = _doors!.PressForOne(ChannelModule.Peer(runner, playerId), playerId, _doors.Boarded());
                    if (remark != null) Log.Warning(remark);
                }
            }
        }

        /// <summary>
        /// Each of the four sends counts only if it returned true. If none did, the player stays
        /// owed and a warning is logged once, so a later greeting or fan-out tries again.
        /// </summary>
        private void SendTo(int playerId)
        {
            var runner = GameRefs.Runner;
            if (!HostGate.IsHost(runner) || _config.LateJoinMode == LateJoinMode.Off) return;

            var peer = ChannelModule.Peer(runner, playerId);
            if (!HostGate.IsRealPlayer(peer))
            {
                _owedResync.Remove(playerId);
                return;
            }

            var sent = new List<string>();
            if (SendShiftState(peer)) sent.Add("shift numbers");
            if (SendSceneToggles(peer))
            {
                var toggles = _toggles!.Ledger.Fired.Count;
                sent.Add(toggles + (toggles == 1 ? " scene toggle" : " scene toggles"));
            }
            if (SendHuntState(peer, playerId)) sent.Add("hunt state");
            var doors = SendDoors(peer);
            if (doors != null) sent.AddRange(doors);

            if (sent.Count == 0)
            {
                WarnAboutTheChannelOnce();
                return;
            }

            _owedResync.Remove(playerId);
            _channelPieces[playerId] = sent;
            // The breadcrumb is written here only when world text already went out. Otherwise
            // SendWorldTextAgain writes it later from _channelPieces.
            if (_worldTextSent.TryGetValue(playerId, out var worldText))
                Log.Warning(ResyncBreadcrumb.Line(playerId, sent, worldText, null));
        }

        /// <summary>
        /// Returns null when there is no till, no scan list, or when CheckoutReplay.ShouldSend
        /// refuses. The Il2Cpp scan list is copied into a plain int array, and the customer is
        /// carried as its raw network object id.
        /// </summary>
        private static CheckoutState? ReadCheckout()
        {
            var till = TransactionManager.Instance;
            var npc = till == null ? null : till.curNpcScript;
            var itemsToScan = till == null ? null : till.itemsToScan;
            if (till == null || itemsToScan == null || !CheckoutReplay.ShouldSend(till.transactionInProgress, GameRefs.IsLive(npc), itemsToScan.Count))
                return null;
            var items = new int[itemsToScan.Count];
            for (var i = 0; i < items.Length; i++) items[i] = itemsToScan[i];
            return new CheckoutState(npc!.Object.Id.Raw, npc.idDatabaseName, items, till.amountOfItemsScanned, till.revenue);
        }

        private bool SendShiftState(PlayerRef peer)
        {
            // Each part of the resync has its own switch under the "10 Late Join" config section.
            if (!_config.GetBool("10 Late Join", "Resync Revenue")) return false;
            var state = ShiftStateBridge.Read();
            if (state == null)
            {
                Log.Warning("the store and day managers are not up, so the shift numbers are left to the game");
                return false;
            }
            return _channel!.SendToPlayer(peer, WireMessageId.ShiftState, state.Value.Encode());
        }

        private bool SendSceneToggles(PlayerRef peer)
        {
            if (!_config.GetBool("10 Late Join", "Resync Scene Toggles")) return false;
            return _channel!.SendToPlayer(peer, WireMessageId.SceneToggles, _toggles!.Ledger.Encode());
        }

        /// <summary>
        /// The door relay reads the same "Resync Scene Toggles" key as the toggle ledger.
        /// </summary>
        private bool DoorsOn => _config.GetBool("10 Late Join", "Resync Scene Toggles");

        /// <summary>
        /// Returns null when doors are off, when there are no doors or barricades, or when the send
        /// fails. On success it returns one description for the doors, plus one for the barricades
        /// if there are any.
        /// </summary>
        private List<string>? SendDoors(PlayerRef peer)
        {
            if (!DoorsOn || _doors == null) return null;
            var doors = _doors.Read();
            var barricades = _doors.ReadBarricades();
            if (doors.Count == 0 && barricades.Count == 0) return null;

            if (!_channel!.SendToPlayer(peer, WireMessageId.DoorPoses,
                    DoorPoses.Encode(DoorPoseRelay.Poses(doors), DoorPoseRelay.Poses(barricades))))
                return null;

            var pieces = new List<string> { DoorPoses.Describe(DoorPoseRelay.Named(doors)) };
            if (barricades.Count > 0) pieces.Add(DoorPoses.DescribeBarricades(DoorPoseRelay.Named(barricades)));
            return pieces;
        }

        private void DoorTick()
        {
            var now = Stopwatch.GetTimestamp();
            if (now < _nextDoorTick) return;
            // Stopwatch.Frequency / 2 ticks is half a second. At a frequency of 10,000,000 the
            // next run is 5,000,000 ticks later.
            _nextDoorTick = now + Stopwatch.Frequency / 2;

            // The throttle is advanced before these checks, so a guest or a solo host also waits
            // half a second between checks. A solo host has no guests to broadcast to.
            if (_doors == null || !GameRefs.IsHost || GameRefs.IsSolo || !DoorsOn) return;

            var message = _doors.HostTick();
            if (message == null) return;
            var sent = _channel!.Broadcast(WireMessageId.DoorPoses, message);
            Log.Verbose($"a door or a barricade moved, so where they all stand went to {sent} {(sent == 1 ? "guest" : "guests")}");
        }

        /// <summary>
        /// Only guests apply door poses. Barricades are applied first, and the names of both kinds
        /// of change are gathered into one list.
        /// </summary>
        private void OnDoorPoses(int senderPlayerId, byte[] payload)
        {
            if (GameRefs.IsHost || _doors == null) return;
            if (!DoorPoses.TryDecode(payload, out var doors, out var barricades))
            {
                Log.Warning("dropped a door list that did not decode");
                return;
            }
            var changed = _doors.ApplyBarricades(barricades);
            changed.AddRange(_doors.Apply(doors));
            // Most of this arrives with every tick, so only actual moves are said.
            if (changed.Count > 0) Log.Info($"put {string.Join(", ", changed)}, the way the host has them");
            else Log.Verbose($"all {doors.Count} doors and {barricades.Count} barricades already stood the way the host has them");
        }

        private bool SendHuntState(PlayerRef peer, int playerId)
        {
            if (!_config.GetBool("10 Late Join", "Resync Hunt State")) return false;
            var hunt = GameRefs.Hunt;
            // The presentation carries whether this player is watching the hunt, whether a hunt is
            // running, and its maximum length. The length is 0 when there is no hunt manager.
            var view = new HuntPresentation(
                _lateJoin!.IsWatchingTheHunt(playerId),
                hunt != null && hunt.huntInProgress,
                hunt == null ? 0f : hunt.maxHuntLength);
            return _channel!.SendToPlayer(peer, WireMessageId.HuntState, view.Encode());
        }

        /// <summary>
        /// On the host, every released player who is still a real peer gets a body if they lack
        /// one, then a hunt state with watching false and length 0.
        /// </summary>
        private void OnHuntEnded(IReadOnlyList<int> released)
        {
            var runner = GameRefs.Runner;
            if (!HostGate.IsHost(runner) || released.Count == 0) return;

            var hunt = GameRefs.Hunt;
            var clear = new HuntPresentation(false, hunt != null && hunt.huntInProgress, 0f).Encode();
            foreach (var playerId in released)
            {
                var peer = ChannelModule.Peer(runner, playerId);
                if (!HostGate.IsRealPlayer(peer)) continue;
                GiveThemABody(runner, peer, playerId);
                _channel!.SendToPlayer(peer, WireMessageId.HuntState, clear);
            }
        }

        private void GiveThemABody(NetworkRunner runner, PlayerRef peer, int playerId)
        {
            var manager = FusionNetworkManager.Instance;
            var spawned = manager == null ? null : manager._spawnedPlayers;
            // A peer already in _spawnedPlayers is left alone, so no second body is spawned. The
            // spawn index passed is the current count.
            if (manager == null || spawned == null || spawned.ContainsKey(peer)) return;
            manager.SpawnPlayerInGameScene(runner, peer, spawned.Count);
            Log.Info($"player {playerId} had no body when the hunt ended, so one was spawned");
        }

        /// <summary>
        /// At a new night, the toggle ledger and door relay start over and every owed set and
        /// record is dropped.
        /// </summary>
        private void OnNightReset(IReadOnlyList<int> released)
        {
            _toggles?.NewNight();
            _doors?.NewNight();
            _owedResync.Clear();
            _owedWorldText.Clear();
            _channelPieces.Clear();
            _worldTextSent.Clear();
            if (_view!.Reset() == SpectateTransition.End) _camera!.End();
        }

        private void OnCheckout(int senderPlayerId, byte[] payload)
        {
            // Only guests replay a checkout. The customer is looked up by the raw network id from
            // the payload and may be missing on this machine.
            if (GameRefs.IsHost) return;
            if (!CheckoutState.TryDecode(payload, out var state))
            {
                Log.Warning("dropped a checkout that did not decode");
                return;
            }

            var till = TransactionManager.Instance;
            var runner = GameRefs.Runner;
            StoreBrowseBehaviour? customer = null;
            if (runner != null && runner.TryFindObject(new NetworkId { Raw = state.CustomerObjectId }, out var netObject)
                && netObject != null)
                customer = netObject.GetComponent<StoreBrowseBehaviour>();

            // The till is touched only when Decide returns none of the three listed verdicts. Each
            // of those returns early with its own log line.
            switch (CheckoutReplay.Decide(
                false,
                till != null && till.transactionInProgress && till.curNpcScript != null,
                customer != null,
                TillComplete(till)))
            {
                case CheckoutReplayVerdict.AlreadyThere:
                    Log.Verbose($"the till already had {state.DatabaseName} at it");
                    return;
                case CheckoutReplayVerdict.NoCustomer:
                    Log.Info($"the host is serving {state.DatabaseName}, who is not on this machine yet, so the till stays as the game left it");
                    return;
                case CheckoutReplayVerdict.WouldThrow:
                    Log.Warning("this machine's till is missing a part, so the checkout already running is left to the game");
                    return;
            }

            var items = new Il2CppStructArray<int>(state.Items.Count);
            for (var i = 0; i < state.Items.Count; i++) items[i] = state.Items[i];

            // InvokeRpc is set so Rpc_StartTransaction runs its body on this machine. The finally
            // resets it even if the call throws.
            till!.InvokeRpc = true;
            try
            {
                till.Rpc_StartTransaction(state.DatabaseName, items, customer);
            }
            finally
            {
                till.InvokeRpc = false;
            }

            // Scanned count and revenue are copied after the start call, so the host's values are
            // the ones left on the till. The register text is written only once something has been
            // scanned.
            till.amountOfItemsScanned = state.Scanned;
            till.revenue = state.Revenue;
            if (state.Scanned > 0) till.registerText.text = CheckoutReplay.RegisterText(state.Revenue);
            if (till.registerScript != null && CheckoutReplay.CanComplete(state.Scanned, till.amountOfItemsToScan))
                till.registerScript.canCompleteTransaction = true;

            Log.Info($"caught up on the checkout already running: {state}");
        }

        /// <summary>
        /// True only when the till is live and every listed part is present, along with the
        /// Computer instance and a font for the current language. For example, language index 3
        /// needs at least 4 fonts.
        /// </summary>
        private static bool TillComplete(TransactionManager? till)
        {
            var json = JSONAccess.Instance;
            var fonts = json == null ? null : json.languageFonts;
            return GameRefs.IsLive(till)
                && till!.initialInteractionCollider != null
                && till.notIds != null
                && till.scanBTN != null
                && till.registerText != null
                && till.bell != null && till.bell!.interactSFX != null
                && till.card != null && till.idCard != null && till.cardObj != null && till.cardObj_ != null
                && Computer.Instance != null
                && fonts != null && SaveManager.CurrentLanguageInt < fonts.Length;
        }

        private void OnPatienceBars(int senderPlayerId, byte[] payload)
        {
            // Only guests apply bars. The log reports how many of the received bars were applied.
            if (GameRefs.IsHost) return;
            if (!PatienceBars.TryDecode(payload, out var bars))
            {
                Log.Warning("dropped a patience bar list that did not decode");
                return;
            }
            var caught = PatienceBarRelay.Apply(GameRefs.Runner, bars);
            Log.Info($"caught up on {caught} of {bars.Count} patience bars at the counter");
        }

        private void OnShiftState(int senderPlayerId, byte[] payload)
        {
            if (!ShiftState.TryDecode(payload, out var state))
            {
                Log.Warning("dropped a shift state that did not decode");
                return;
            }
            state.ApplyTo(new ShiftStateWriter(Log));
            Log.Info($"took the host's {state}");
        }

        private void OnSceneToggles(int senderPlayerId, byte[] payload)
        {
            if (!SceneToggleLedger.TryDecode(payload, out var entries))
            {
                Log.Warning("dropped a scene toggle list that did not decode");
                return;
            }
            // Replay returns how many of the received entries it applied, and that number is
            // logged against the total.
            var applied = _toggles!.Replay(entries);
            Log.Info($"caught up on {applied} of {entries.Count} things that already happened tonight");
        }

        private void OnHuntState(int senderPlayerId, byte[] payload)
        {
            if (!HuntPresentation.TryDecode(payload, out var view))
            {
                Log.Warning("dropped a hunt state that did not decode");
                return;
            }
            // The camera begins or ends only when applying the view reports a transition. Other
            // results leave it as it is.
            switch (_view!.Apply(view))
            {
                case SpectateTransition.Begin: _camera!.Begin(); break;
                case SpectateTransition.End: _camera!.End(); break;
            }
        }

        private void WarnAboutTheChannelOnce()
        {
            // The flag lives on this instance, so a new module instance warns again.
            if (_warnedAboutTheChannel) return;
            _warnedAboutTheChannel = true;
            Log.Warning("nothing could be sent to a late joiner, so they keep what the game gave them");
        }

        /// <summary>
        /// Runs the parts of completing a transaction that the code here does without the customer.
        /// It advances the tutorial dialogue if it is active and clears transactionInProgress. It
        /// schedules the review hint after one second and stops the card interaction unless the
        /// player is looking at a shelf.
        /// </summary>
        private void CheckoutWithoutCustomer(TransactionManager till)
        {
            var dialogue = DialogueTutorialManager.Instance;
            if (dialogue != null && dialogue.gameObject.activeInHierarchy)
                dialogue.CompletedTransaction();

            till.transactionInProgress = false;

            var reviews = ReviewsManager.Instance;
            if (reviews != null) reviews.Invoke(CheckReviewScoreHint, 1f);

            var player = ClientPlayer.Instance;
            var playerMan = player == null ? null : player.playerMan;
            if (playerMan != null && !playerMan.lookingAtShelf && till.card != null)
                till.card.StopInteract();

            if (!_saidCheckoutWithoutCustomer)
            {
                _saidCheckoutWithoutCustomer = true;
                Log.Warning("a checkout came in for a customer this machine never saw reach the till, so only the part that does not need them ran (once a session)");
            }
        }

        /// <summary>
        /// On the host, the prefix puts every player in the save roster before the save values go
        /// out. The postfix triggers the resends after they have gone out.
        /// </summary>
        [HarmonyPatch(typeof(SaveManager), nameof(SaveManager.Rpc_SetValuesForClients))]
        internal static class SaveFanOutPatch
        {
            private static void Prefix()
            {
                if (_live == null || !GameRefs.IsHost) return;
                _live._roster!.EnsureEveryoneIsInTheRoster(GameRefs.Runner);
            }

            private static void Postfix()
            {
                if (_live == null || !GameRefs.IsHost) return;
                _live.OnSaveFannedOut();
            }
        }

        [HarmonyPatch(typeof(TransactionManager), nameof(TransactionManager.Rpc_CompleteTransaction))]
        internal static class CheckoutWithoutCustomerPatch
        {
            /// <summary>
            /// Returning true lets the game's method run. Only calls with InvokeRpc set are
            /// considered, and TransactionCompleteGuard decides from state authority and the
            /// presence of the customer, its dialogue and its mouth animation. When it skips,
            /// InvokeRpc is cleared, the reduced completion runs, and false stops the original.
            /// </summary>
            private static bool Prefix(TransactionManager __instance)
            {
                if (_live == null || __instance == null || !__instance.InvokeRpc) return true;

                var netObject = __instance.Object;
                var customer = __instance.curNpcScript;
                var dialogue = customer == null ? null : customer.dialogueInteractable;
                var mouth = dialogue == null ? null : dialogue.mouthAnim;
                if (!TransactionCompleteGuard.ShouldSkip(
                        netObject != null && netObject.HasStateAuthority,
                        customer != null, dialogue != null, mouth != null))
                    return true;

                __instance.InvokeRpc = false;

                _live.CheckoutWithoutCustomer(__instance);
                return false;
            }
        }
    }
}
