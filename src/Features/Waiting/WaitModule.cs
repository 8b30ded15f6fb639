using System;
using System.Collections.Generic;
using Fusion;
using HarmonyLib;
using HLG.Patching.Unity;
using Overtime.Config;
using Overtime.Core;
using Overtime.Features.Polish;
using Overtime.Net;
using Overtime.Logic;

namespace Overtime.Features.Waiting
{
    /// <summary>
    /// What the game holds for everybody: the bus, the report, the note, the ID
    /// checks, the generator and the lobby. Each of those can stand until every
    /// player has come to it.
    ///
    /// On the host this looks at each place once a second, counts down once the
    /// first player is through, and when the time is up moves the rest on. Guests
    /// only show the host's count and tell the host that they are still there.
    /// </summary>
    /// <remarks>
    /// Reset on SessionClosed.
    /// </remarks>
    internal sealed class WaitModule : ModuleBase
    {
        /// <remarks>
        /// How often the places are looked at, in unscaled seconds.
        /// </remarks>
        private const float SecondsBetweenLooks = 1f;

        /// <remarks>
        /// Something new has to repeat it occasionally: a guest who joins in the
        /// middle of a count gets nothing from a send that happened once.
        /// </remarks>
        private const float NoticeRepeatSeconds = 5f;

        /// <remarks>
        /// So the host knows who is still there, without every touch of a key
        /// turning into a message.
        /// </remarks>
        private const float StillHereRepeatSeconds = 15f;

        /// <summary>The running module. Null between sessions.</summary>
        private static WaitModule _live;

        private readonly OvertimeConfig _config;
        private readonly ChannelModule _channel;
        private readonly Action _tick;
        private readonly AwayTracker _away;
        private readonly WaitLabel _label;

        /// <summary>When the next look is due, unscaled time.</summary>
        private float _nextLook;

        /// <summary>When the last notice went out, host side.</summary>
        private float _nextNotice;

        /// <summary>Which gate the last notice named, host side. Null for "none".</summary>
        private WaitGateId _sentGate = WaitGateId.None;

        /// <summary>What the host last named, guest side.</summary>
        private WaitGateId _heardGate = WaitGateId.None;

        /// <summary>What is on screen right now. Both sides.</summary>
        private WaitGateId _presented = WaitGateId.None;

        /// <summary>When what the host named stops counting, guest side, unscaled time.</summary>
        private float _heardEndsAt;

        /// <summary>The one place after another that is probed each second, host side.</summary>
        private readonly List<WaitProbe> _probes = new List<WaitProbe>();

        /// <summary>One countdown per place: the waits run at once over different things, so one timer is not enough.</summary>
        private readonly Dictionary<WaitGateId, WaitCountdown> _countdowns
            = new Dictionary<WaitGateId, WaitCountdown>();

        /// <remarks>Reused every look, so it does not allocate.</remarks>
        private readonly List<WaitSeat> _seats = new List<WaitSeat>();

        /// <summary>What each place was asking about, so the line can say what it is still waiting for.</summary>
        private readonly Dictionary<WaitGateId, string> _subjects
            = new Dictionary<WaitGateId, string>();

        /// <summary>When this machine last read a key or the stick. Unscaled time.</summary>
        private float _localInputAt = float.MinValue;

        /// <summary>When we last sent "still here".</summary>
        private float _stillHereSentAt = float.MinValue;

        /// <summary>How many IDs this machine has worn today, sent only when that changes.</summary>
        private int _idTicksSent = -1;

        /// <summary>How many IDs each player has worn today, host side. Read on receipt, not on the second.</summary>
        private readonly Dictionary<int, int> _idTicks = new Dictionary<int, int>();

        public WaitModule(OvertimeConfig config, ChannelModule channel) : base("Waiting")
        {
            _config = config;
            _channel = channel;
            _tick = Tick;
            _away = new AwayTracker(Log);
            _label = new WaitLabel(Log);

            // Their order is the order of priority on screen: the first place that is counting is
            // the one shown.
            _probes.Add(new BusProbe());
            _probes.Add(new ReportProbe());
            _probes.Add(new PaperProbe());
            _probes.Add(new IdCheckProbe(_idTicks));
            _probes.Add(new GeneratorProbe());
            _probes.Add(new LobbyProbe());
            foreach (var probe in _probes)
                _countdowns[probe.Gate] = new WaitCountdown(WaitGates.KindOf(probe.Gate), false);
        }

        /// <summary>What is being drawn right now, or null.</summary>
        public string Showing => _label.Shown;

        /// <summary>
        /// Whether a count is being shown on this machine, host or guest.
        /// </summary>
        internal static bool CountingDown => _live != null && _live._presented != WaitGateId.None;

        protected override IEnumerable<Type> PatchTypes => new[]
        {
            typeof(InteractPatch),
            typeof(BusResetPatch),
        };

        protected override void Apply()
        {
            _channel.Handle(WireMessageId.WaitNotice, OnNotice);
            _channel.Handle(WireMessageId.StillHere, OnStillHere);
            _channel.Handle(WireMessageId.IdCheckTicks, OnIdCheckTicks);
            _channel.SessionClosed += OnSessionClosed;
            // Runs on the driver's slow tick, but the _nextLook check keeps the real work to once
            // a second.
            OvertimeDriver.AddSlow(_tick);
            // Set last, so the patches see the module only once its handlers are in place.
            _live = this;
        }

        protected override void Revert()
        {
            // Cleared first, so the patches stop marking before anything else is torn down.
            _live = null;
            OvertimeDriver.RemoveSlow(_tick);
            _channel.SessionClosed -= OnSessionClosed;
            _channel.Forget(WireMessageId.WaitNotice);
            _channel.Forget(WireMessageId.StillHere);
            _channel.Forget(WireMessageId.IdCheckTicks);
            _label.Drop();
        }

        private bool SwitchedOn => _config.GetBool("25 Waiting", "Dont Wait Forever");

        private int SecondsFor(WaitKind kind)
        {
            string key;
            switch (kind)
            {
                case WaitKind.Bus: case WaitKind.Report: key = "Bus And Report Seconds"; break;
                case WaitKind.Dialogue: key = "Talk Seconds"; break;
                case WaitKind.Paper: key = "Notes And Signs Seconds"; break;
                default: key = "Everything Else Seconds"; break;
            }
            // The config value is clamped, so a bad setting cannot make a count zero or endless.
            return WaitSeconds.Clamp(_config.GetInt("25 Waiting", key));
        }

        private void Tick()
        {
            float now = UnityEngine.Time.unscaledTime;

            // Local input marks this machine's player as present.
            if (AwayTracker.LocalInput()) _localInputAt = now;

            if (now < _nextLook) return;
            // Scheduled from now, so a long stall does not bring a run of catch-up looks.
            _nextLook = now + SecondsBetweenLooks;

            var runner = GameRefs.Runner;
            if (runner == null || !runner.IsRunning)
            {
                // No session: nothing to show.
                _presented = WaitGateId.None;
                _label.Hide();
                return;
            }

            // The host counts; a guest shows what the host last sent.
            if (runner.IsServer) HostLook(now);
            else GuestLook(now);
        }

        /// <summary>Host: look at every place and count down where someone is through.</summary>
        private void HostLook(float now)
        {
            // Two seconds of slack covers input read between the once-a-second looks.
            if (now - _localInputAt <= 2f)
                _away.Touch(GameRefs.LocalPlayerId, now);
            _away.Sample(now);

            bool switchedOn = SwitchedOn;
            var showing = WaitGateId.None;
            int secondsLeft = 0;

            foreach (var probe in _probes)
            {
                var countdown = _countdowns[probe.Gate];

                // A place that holds nobody, or a switched-off module, ends its count.
                _seats.Clear();
                // Seats are cleared first, since a probe only adds to the list.
                if (!switchedOn || !probe.ReadSeats(_seats, _away))
                {
                    End(probe, countdown);
                    continue;
                }

                // A new subject starts a new count.
                string subject = probe.Subject;
                // Compared with the subject kept from the last look, so a new note or ID starts
                // its count from zero.
                if (countdown.Running
                    && !string.Equals(subject, Subject(probe.Gate), StringComparison.Ordinal))
                    countdown.Reset();
                _subjects[probe.Gate] = subject;

                int seconds = SecondsFor(countdown.Kind);
                bool wasRunning = countdown.Running;
                // The countdown only runs once at least one seat is through; Running tells whether
                // that has happened.
                var verdict = countdown.Observe(now, _seats, seconds, true);
                if (!countdown.Running)
                {
                    End(probe, countdown);
                    continue;
                }
                if (!wasRunning) Log.Info(Called(probe) + ": the first player is done, counting down from "
                    + seconds + " s for " + Players(countdown.Stragglers));
                if (verdict == WaitVerdict.Push)
                {
                    Log.Info(Called(probe) + ": moving " + Players(countdown.ToPush)
                        + " on after " + (now - countdown.StartedAt).ToString("0", System.Globalization.CultureInfo.InvariantCulture)
                        + " s: " + probe.Push(countdown.ToPush));
                    // Logged again on Diagnostics so that each push can be traced.
                    Diagnostics.Doing(Called(probe) + ": moved " + Players(countdown.ToPush) + " on");
                }

                // Only the first counting gate in probe order is shown and sent.
                if (showing == WaitGateId.None)
                {
                    showing = probe.Gate;
                    // Rounded up, so 0.2 s left still shows as 1 and 0 appears only when time is
                    // up.
                    secondsLeft = (int)Math.Ceiling(countdown.Remaining(now, seconds));
                }
            }

            Present(showing, secondsLeft);

            // Sent when the gate changes, and again every few seconds while counting.
            if (showing != _sentGate
                || (showing != WaitGateId.None && now >= _nextNotice))
            {
                _channel.Broadcast(WireMessageId.WaitNotice,
                    new WaitNotice(showing, secondsLeft).Encode());
                _sentGate = showing;
                _nextNotice = now + NoticeRepeatSeconds;
            }
        }

        private void End(WaitProbe probe, WaitCountdown countdown)
        {
            if (countdown.Running)
                Log.Info((Subject(probe.Gate) ?? Called(probe.Gate)) + ": everybody is through");
            countdown.Reset();
            // The probe's marks are cleared too, so the next count starts fresh.
            probe.Reset();
            _subjects.Remove(probe.Gate);
        }

        /// <summary>Guest: nothing is counted, it is only asked what the host has counted.</summary>
        private void GuestLook(float now)
        {
            // Tell the host this player is still here, only after fresh input and
            // not more often than the repeat allows.
            if (_localInputAt > _stillHereSentAt
                && now - _stillHereSentAt >= StillHereRepeatSeconds)
            {
                _stillHereSentAt = now;
                _channel.SendToServer(WireMessageId.StillHere, Array.Empty<byte>());
            }

            SendIdCheckTicks();

            // Counted down on the guest's own clock from the last notice, so the number moves
            // between notices.
            int secondsLeft = (int)Math.Ceiling(_heardEndsAt - now);
            Present(_heardGate, secondsLeft < 0 ? 0 : secondsLeft);
        }

        /// <summary>
        /// Only when it changes, and only while the ID-check dialogue is running here.
        /// A send that fails is tried again on the next look.
        /// </summary>
        private void SendIdCheckTicks()
        {
            var dialogue = DialogueTutorialManager.Instance;
            if (!GameRefs.IsLive(dialogue) || dialogue.alreadyDone)
            {
                // -1 never matches a real count, so the next dialogue sends its count again.
                _idTicksSent = -1;
                return;
            }
            int ticks = Overtime.Features.Waiting.IdCheckProbe.Ticks(dialogue);
            // Marked as sent only when the send succeeds, so a failed send is tried on the next
            // look.
            if (ticks != _idTicksSent && _channel.SendToServer(
                WireMessageId.IdCheckTicks, new[] { (byte)ticks }))
                _idTicksSent = ticks;
        }

        /// <summary>Host side: how many IDs the sender has worn today.</summary>
        private void OnIdCheckTicks(int senderPlayerId, byte[] payload)
        {
            // Only one byte from 0 to 3 is accepted; anything else is dropped.
            if (!GameRefs.IsHost || payload == null || payload.Length != 1 || payload[0] > 3) return;
            _idTicks[senderPlayerId] = payload[0];
        }

        private void Present(WaitGateId gate, int secondsLeft)
        {
            var probe = gate == WaitGateId.None ? null : Probe(gate);
            // A gate with no probe here is treated as none, so nothing is drawn for a gate this
            // side does not know.
            _presented = probe == null ? WaitGateId.None : gate;
            if (probe == null)
            {
                _label.Hide();
                return;
            }

            string words = WaitWords.Compose(gate, probe.OnMe(), secondsLeft,
                key => GameText.MiscRow("UI Text 3", key));
            _label.Show(probe.Anchor(), words);
        }

        private void OnNotice(int senderPlayerId, byte[] payload)
        {
            // The host counts for itself and never takes a notice.
            if (GameRefs.IsHost) return;    // The host counts for itself.
            if (!WaitNotice.TryDecode(payload, out var notice))
            {
                Log.Warning("dropped a malformed wait notice from the host");
                return;
            }
            _heardGate = notice.Gate;
            // Turned into an end time on this clock, since the two machines' clocks differ.
            _heardEndsAt = UnityEngine.Time.unscaledTime + notice.SecondsLeft;
            // Forces a look on the next tick so the new count shows at once.
            _nextLook = 0f;
        }

        private void OnStillHere(int senderPlayerId, byte[] payload)
        {
            if (GameRefs.IsHost) _away.Touch(senderPlayerId, UnityEngine.Time.unscaledTime);
        }

        private void OnSessionClosed()
        {
            _heardGate = WaitGateId.None;
            _sentGate = WaitGateId.None;
            _idTicks.Clear();
            _idTicksSent = -1;
            _presented = WaitGateId.None;
            _away.Reset();
            _label.Hide();
            foreach (var probe in _probes)
            {
                _countdowns[probe.Gate].Reset();
                probe.Reset();
            }
            _subjects.Clear();
        }

        private string Subject(WaitGateId gate) => _subjects.TryGetValue(gate, out var subject) ? subject : null;

        /// <remarks>Used for logging the count itself.</remarks>
        private static string Called(WaitProbe probe) => probe.Subject ?? Called(probe.Gate);

        private WaitProbe Probe(WaitGateId gate)
        {
            foreach (var probe in _probes) if (probe.Gate == gate) return probe;
            return null;
        }

        private static string Called(WaitGateId gate)
        {
            switch (gate)
            {
                case WaitGateId.Bus: return "the bus";
                case WaitGateId.Report: return "the report";
                case WaitGateId.Paper: return "the note";
                case WaitGateId.IdCheck: return "the ID check";
                case WaitGateId.Generator: return "the generator";
                case WaitGateId.Lobby: return "the lobby";
                default: return "nothing";
            }
        }

        private static string Players(IReadOnlyList<int> ids)
            => ids.Count == 0 ? "nobody" : "player" + (ids.Count == 1 ? " " : "s ") + string.Join(", ", ids);

        /// <remarks>
        /// What is being waited on can only be measured as something happens, so these
        /// do no more than mark what has happened, on the host only, and the next
        /// look reads the marks.
        /// </remarks>
        [HarmonyPatch(typeof(Interactable), nameof(Interactable.Rpc_CMD_Interact))]
        internal static class InteractPatch
        {
            private static void Postfix(Interactable __instance, PlayerRef player)
            {
                // Only the host marks anything, and only while the module is running.
                if (_live == null || __instance == null || !GameRefs.IsHost) return;

                // A paper everybody has to look at: mark it as read.
                if (__instance.RequiresAllPlayersLookAt)
                {
                    // Only an IDCard is marked as read here; other look-at-all items return
                    // without a mark.
                    var card = __instance.TryCast<IDCard>();
                    if (card != null)
                    {
                        PaperProbe.Read(card);
                        _live.Log.Verbose("player " + player.PlayerId + " read " + card.name);
                    }
                    return;
                }

                int scene = UnityEngine.SceneManagement.SceneManager.GetActiveScene().handle;
                // The cache is cleared when the scene changes, since the pointers from the old
                // scene no longer hold.
                if (scene != _doorsScene) { Doors.Clear(); _doorsScene = scene; }
                // Whether a door ends the day is looked up once and then cached by pointer.
                if (!Doors.TryGetValue(__instance.Pointer, out bool closesTheDay))
                {
                    // Either wiring can close the day.
                    closesTheDay = CallsCompleteDay(__instance.interactEvent)
                                || CallsCompleteDay(__instance.localOnlyInteractEvent);
                    Doors[__instance.Pointer] = closesTheDay;
                }
                if (closesTheDay)
                {
                    BusProbe.Board(player.PlayerId);
                    _live.Log.Verbose("player " + player.PlayerId + " got on the bus");
                }
            }

            /// <summary>True when the interaction is wired to StoreManager.CompleteDay.</summary>
            private static bool CallsCompleteDay(UnityEngine.Events.UnityEventBase wiring)
            {
                if (wiring == null) return false;
                for (int i = 0; i < wiring.GetPersistentEventCount(); i++)
                {
                    if (wiring.GetPersistentMethodName(i) != "CompleteDay") continue;
                    // The method name alone is not enough; the target must also be the
                    // StoreManager.
                    if (wiring.GetPersistentTarget(i)?.TryCast<StoreManager>() != null) return true;
                }
                return false;
            }

            private static readonly Dictionary<nint, bool> Doors = new Dictionary<nint, bool>();
            private static int _doorsScene = -1;
        }

        [HarmonyPatch(typeof(StoreManager), nameof(StoreManager.RPC_ResetCompletedDay))]
        internal static class BusResetPatch
        {
            /// <summary>
            /// When the day's completion is reset, those who boarded come off the bus.
            /// </summary>
            private static void Postfix() => BusProbe.TakeBack();
        }
    }
}
