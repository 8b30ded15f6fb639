/*
 * Adds a copy verdict to the store computer's record card when the "Show Who Is A Copy" setting is
 * on, through four Harmony postfixes that reach the single live instance kept in a static field.
 * On the host, Show finds the customer behind the open record, works out the verdict with Work and
 * CopyReveal, logs it once per network object and draws it. On a client, Show draws an answer
 * already cached, or else sends a RevealAsk over ChannelModule; OnAsk answers it on the host and
 * OnAnswer caches the reply and draws it if that record is still open. Cloned rows are only fitted
 * once the description list is active, and they are removed if they won't fit or the setting turns
 * off. Scene load clears the per-night caches.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Fusion;
using HarmonyLib;
using Overtime.Config;
using Overtime.Core;
using Overtime.Features.Story;
using Overtime.Logic;
using Overtime.Net;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace Overtime.Features.Content.Customers
{
    // Adds lines to the store computer's record window saying whether the customer on the record
    // is a copy, and why. The host works the answer out itself; a client asks the host over a
    // ChannelModule message and draws the answer it gets back. Off, the game's record stands.
    internal sealed class CopyRevealModule : ModuleBase
    {
        /// <summary>
        /// Cap used by Fits: a grown row may reach at most this multiple of its band's own height,
        /// so a 40-unit band can grow to 120 before the lines are given up.
        /// </summary>
        const float TallestRow = 3f;

        /// <summary>
        /// Name given to every cloned row's GameObject.
        /// </summary>
        const string RowName = "Overtime Truth";

        /// <summary>
        /// The instance the static postfixes reach. It is set by Apply and nulled by Revert, so the
        /// patches do nothing while the module is reverted.
        /// </summary>
        static CopyRevealModule _live;

        readonly OvertimeConfig _config;
        /// <summary>
        /// One delegate instance, kept so that Watch and Unwatch are both given the same object.
        /// </summary>
        readonly Action _switched;

        ChannelModule _channel;
        bool _on;

        // Drawn rows wait to be fitted until the description listing is active.
        bool _unsettled;

        /// <summary>
        /// Per-sender limit on client asks, consulted in OnAsk and cleared with the other per-night
        /// state in Forget.
        /// </summary>
        readonly RevealAskGate _gate = new RevealAskGate();
        /// <summary>
        /// Client-side cache of host answers keyed by Key(objectId, record), so a record reopened
        /// later is drawn without asking again.
        /// </summary>
        readonly Dictionary<string, Reveal> _answers = new Dictionary<string, Reveal>(StringComparer.Ordinal);
        /// <summary>
        /// Network object ids whose verdict has already been logged. Started, Show, OnAsk and
        /// OnAnswer all share it, so the first path to reach a customer writes the only line.
        /// </summary>
        readonly HashSet<uint> _logged = new HashSet<uint>();
        /// <summary>
        /// Keys this client has asked about. It stops repeat asks for the same record and lets
        /// OnAnswer drop replies nobody here asked for.
        /// </summary>
        readonly HashSet<string> _asked = new HashSet<string>(StringComparer.Ordinal);
        /// <summary>
        /// Warning texts already printed. Unlike the other sets, Forget never clears this one.
        /// </summary>
        readonly HashSet<string> _warned = new HashSet<string>(StringComparer.Ordinal);
        /// <summary>
        /// Rows cloned into the current card, so they can be destroyed or fitted together.
        /// </summary>
        readonly List<GameObject> _rows = new List<GameObject>();

        public CopyRevealModule(OvertimeConfig config) : base("Reveal")
        {
            _config = config;
            _switched = Switched;
        }

        /// <summary>
        /// The nested postfix classes below, which feed game events into this module.
        /// </summary>
        protected override IEnumerable<Type> PatchTypes => new[]
        {
            typeof(RecordDrawnPatch),
            typeof(RecordShownPatch),
            typeof(CustomerStartedPatch),
            typeof(SceneReadyPatch)
        };

        protected override void Apply()
        {
            // ChannelModule.Live can be null; every use of _channel is null-checked. Without a
            // channel a client never asks, so Show draws nothing there.
            _channel = ChannelModule.Live;
            _channel?.Handle(WireMessageId.RevealAsk, OnAsk);
            _channel?.Handle(WireMessageId.Reveal, OnAnswer);
            _config.Watch("90 Advanced", "Show Who Is A Copy", _switched);
            _on = ReadSwitch();
            // _live is assigned last, so the postfixes only reach this instance once the handlers
            // and the switch state are in place.
            _live = this;
            if (_on)
            {
                Log.Info("Show Who Is A Copy is on: records on the store computer say who is a copy");
            }
        }

        protected override void Revert()
        {
            // Undoes Apply: message handlers, then the setting watch, then the drawn rows, then
            // the caches, then the static hook.
            _channel?.Forget(WireMessageId.RevealAsk);
            _channel?.Forget(WireMessageId.Reveal);
            _config.Unwatch("90 Advanced", "Show Who Is A Copy", _switched);
            // RemoveRows destroys the row objects before Forget empties the list. Forget on its
            // own clears _rows without destroying anything.
            RemoveRows();
            Forget();
            _live = null;
        }

        bool ReadSwitch()
            => _config.GetBool("90 Advanced", "Show Who Is A Copy");

        void Switched()
        {
            bool now = ReadSwitch();
            // A watch callback with an unchanged value needs no work.
            if (now == _on) return;
            _on = now;
            Log.Info("Show Who Is A Copy is " + (now ? "on" : "off"));
            if (!now)
            {
                RemoveRows();
                return;
            }
            // Switched on with a record already open: draw the rows beside it now rather than
            // waiting for the next draw.
            Computer computer = Computer.Instance;
            if (computer != null && computer.personWindow != null && computer.personWindow.activeInHierarchy)
            {
                Show(computer);
            }
        }

        // The game built a record card: drop the rows of the previous one and draw new ones.
        void Drawn(Computer computer)
        {
            // Rows are dropped even when the switch is off or no customer is found, so a new card
            // never keeps the previous customer's lines.
            if (_rows.Count > 0) RemoveRows();
            if (_on && computer != null) Show(computer);
        }

        void Show(Computer computer)
        {
            // An empty record name makes CustomerFor return null, and then nothing is drawn.
            string record = computer.curDBName;
            StoreBrowseBehaviour speaker = CustomerFor(computer, record);
            if (speaker == null || !GameRefs.IsLive(speaker)) return;
            // The network object's raw id identifies the customer for logging, caching and asking.
            uint id = speaker.Object.Id.Raw;

            // The host needs no network round trip: it works out, logs and draws the verdict at
            // once.
            if (GameRefs.IsHost)
            {
                Reveal reveal = Work(speaker, id, out RevealFacts facts);
                Note(id, facts, reveal);
                Draw(computer, reveal);
                return;
            }

            // A client draws an answer already received for this object and record.
            if (_answers.TryGetValue(Key(id, record), out Reveal known))
            {
                Draw(computer, known);
                return;
            }
            string key = Key(id, record);
            // _asked.Add only succeeds for the first ask of a key, so reopening the record while
            // the reply is pending sends nothing. If the send fails, the key is taken back so a
            // later draw can retry, and the warning prints only once.
            if (_channel != null && _asked.Add(key) && !_channel.SendToServer(WireMessageId.RevealAsk,
                    new RevealAsk(id, record).Encode()))
            {
                _asked.Remove(key);
                Say("the host could not be asked who " + record + " is, so the record is drawn as the game has it");
            }
        }

        // Whose desk this is: the speaker handing the record over at the counter, or the
        // record's NPC found among the scene's speakers.
        static StoreBrowseBehaviour CustomerFor(Computer computer, string record)
        {
            if (string.IsNullOrEmpty(record)) return null;
            // At the counter, the speaker in the current dialogue is preferred when its record
            // name matches. Otherwise the first speaker in the scene with a dialogue interactable
            // and an ordinally equal idDatabaseName is taken.
            if (computer.npcAtCounter)
            {
                StoreBrowseBehaviour handing = computer.dialogueScript == null
                    ? null : computer.dialogueScript.pathfindScript;
                if (handing != null && Hands(handing, record)) return handing;
            }
            foreach (StoreBrowseBehaviour browse in UnityEngine.Object.FindObjectsOfType<StoreBrowseBehaviour>())
            {
                if (browse == null || browse.dialogueInteractable == null) continue;
                if (Hands(browse, record)) return browse;
            }
            return null;
        }

        static bool Hands(StoreBrowseBehaviour browse, string record)
            => string.Equals(browse.idDatabaseName, record, StringComparison.Ordinal);

        // What this customer's file says: the body Extra Customers stamped wins over the
        // speaker's own dialogue row.
        static Reveal Work(StoreBrowseBehaviour browse, uint objectId, out RevealFacts facts)
        {
            DialogueInteractable interactable = browse.dialogueInteractable;
            string row = interactable == null ? null : interactable.dialogueId;
            // When a stamped body exists it becomes Body in place of the dialogue row, and
            // TurnedTonight stays false without asking StoryVarietyModule.
            string stamped = ExtraCustomerModule.StampedBody(objectId);
            facts = new RevealFacts
            {
                DialogueId = row,
                Body = stamped ?? row,
                Record = browse.idDatabaseName,
                FlaggedCopy = browse.isDoppelganger,
                Stamped = stamped != null,
                TurnedTonight = stamped == null && StoryVarietyModule.TurnedTonight(row),
                ReportRow = row == null ? null : GameText.MiscRow("EOD Report Descs", row)
            };
            // Tell and ShownName are only filled for a flagged copy with a dialogue row; otherwise
            // they keep their defaults for CopyReveal.For. interactable is non-null here because
            // row was read from it.
            if (facts.FlaggedCopy && row != null)
            {
                // What this copy said, about whose identity: the best tell its dialogue yields.
                // Only a copy the player could question from the computer says its tell.
                ContentEntry body = GameText.Copy("DIALOGUE", row);
                // The last argument is true only when the interactable may be questioned from the
                // computer; ID_DB entries are looked up by name.
                List<TellSpot> spots = TellReach.Tells(body, facts.Record,
                    name => GameText.Copy("ID_DB", name), !interactable.cantQuestionFromComputer);
                facts.Tell = TellReach.Words(TellReach.Best(spots));
                // A player-given name wins; otherwise the dialogue entry's Name field is used, and
                // it may still be null.
                facts.ShownName = !string.IsNullOrEmpty(interactable.playerName)
                    ? interactable.playerName : body?.Find("Name")?.Value;
            }
            return CopyReveal.For(facts);
        }

        // One log line per customer, so the host's log answers "what does this night's side record say".
        void Note(uint objectId, RevealFacts facts, Reveal reveal)
        {
            // The first call for an object id logs; later calls for that id, from any path, stay
            // silent.
            if (_logged.Add(objectId))
            {
                Log.Info(CopyReveal.LogLine(GameRefs.CurrentNight, CopyReveal.Who(facts), facts.DialogueId,
                    facts.Body, reveal));
            }
        }

        void Draw(Computer computer, Reveal reveal)
        {
            // Earlier rows are cleared first, so a redraw, for example OnAnswer after a cached
            // draw, never stacks lines.
            RemoveRows();
            GameObject template = computer.descButton;
            Transform list = computer.descScrollRect;
            if (template == null || list == null)
            {
                Say("the record window has no description row to copy, so the record is drawn as the game has it");
                return;
            }
            // The date-of-birth text's font is reused so the rows match the card; a null font
            // keeps the template's own.
            TMP_FontAsset font = computer.dobText == null ? null : computer.dobText.font;
            // The head row is always made; the reason row only when ReasonLine is non-null. If
            // either clone fails, both are removed and the card stays as the game drew it.
            GameObject head = Row(template, list, font, CopyReveal.HeadLine(reveal));
            string reason = CopyReveal.ReasonLine(reveal);
            if (head == null)
            {
                RemoveRows();
                Say("a description row could not be cloned, so the record is drawn as the game has it");
            }
            else if (reason != null && Row(template, list, font, reason) == null)
            {
                RemoveRows();
                Say("a description row could not be cloned, so the record is drawn as the game has it");
            }
            else
            {
                // Fitting needs real layout sizes, which an inactive list lacks. If the list is
                // hidden now, RecordShownPatch settles the rows when Rpc_ClickResult runs.
                _unsettled = true;
                if (list.gameObject.activeInHierarchy) Settle(computer);
            }
        }

        // The listing is active and rows have been made: fit them, or take them away and leave
        // the card as the game built it.
        void Settle(Computer computer)
        {
            if (!_unsettled || _rows.Count == 0 || computer == null || computer.descScrollRect == null
                || !computer.descScrollRect.gameObject.activeInHierarchy) return;
            // Cleared before fitting, so each draw is fitted at most once.
            _unsettled = false;
            if (!Fits(computer.descScrollRect))
            {
                RemoveRows();
                Say("the extra lines did not fit the record window, so the record is drawn as the game has it");
            }
        }

        // A row is a clone of the listing's item prefab with its buttons and language texts
        // switched off, its text wrapping and shrinking to fit.
        GameObject Row(GameObject template, Transform parent, TMP_FontAsset font, string line)
        {
            // Instantiating with worldPositionStays false keeps the template's local layout under
            // the list.
            GameObject row = UnityEngine.Object.Instantiate(template, parent, false);
            if (row == null) return null;
            row.name = RowName;
            // The row is tracked before the checks below, so a clone that fails the text check is
            // still destroyed by the RemoveRows call in Draw.
            _rows.Add(row);
            Button[] buttons = row.GetComponentsInChildren<Button>(true);
            // Disabled buttons leave the cloned row inert to clicks.
            foreach (Button button in buttons) button.enabled = false;
            foreach (LanguageText language in row.GetComponentsInChildren<LanguageText>(true))
            {
                language.enabled = false;
                language.fontOnly = true;
            }
            SearchResultButton bearer = row.GetComponent<SearchResultButton>();
            // The SearchResultButton's nameText is preferred; otherwise the first TextMeshPro text
            // is used, searching inactive children too.
            TextMeshProUGUI text = bearer != null && bearer.nameText != null
                ? bearer.nameText
                : row.GetComponentInChildren<TextMeshProUGUI>(true);
            if (text == null) return null;
            if (bearer != null)
            {
                bearer.enabled = false;
                // The status text is blanked so the clone shows only the line, unless it is the
                // same object as the name text.
                if (bearer.statusText != null && bearer.statusText != text) bearer.statusText.text = string.Empty;
            }
            if (font != null) text.font = font;
            text.text = line;
            text.textWrappingMode = TextWrappingModes.Normal;
            // Only a template that isn't already auto-sizing is changed: its current size becomes
            // the maximum and 60% of it the minimum, so a size of 20 can shrink to 12.
            if (!text.enableAutoSizing)
            {
                text.fontSizeMax = text.fontSize;
                text.fontSizeMin = text.fontSize * 0.6f;
                text.enableAutoSizing = true;
            }
            row.SetActive(true);
            return row;
        }

        // Rows whose text needs more height grow by the difference, pinned through a layout
        // element, each capped at three times its own height. False when not everything fits.
        bool Fits(Transform parent)
        {
            RectTransform viewport = parent.GetComponent<RectTransform>();
            // Rebuilt first so the rects reflect the newly added rows before they are measured.
            if (viewport != null) LayoutRebuilder.ForceRebuildLayoutImmediate(viewport);
            foreach (GameObject body in _rows)
            {
                RectTransform band = body.GetComponent<RectTransform>();
                SearchResultButton bearer = body.GetComponent<SearchResultButton>();
                TextMeshProUGUI text = bearer != null && bearer.nameText != null
                    ? bearer.nameText
                    : body.GetComponentInChildren<TextMeshProUGUI>(true);
                if (band == null || text == null) return false;
                float wrap = text.rectTransform.rect.width;
                float bandHeight = band.rect.height;
                float rowHeight = text.rectTransform.rect.height;
                // Sizes under one unit mean the layout isn't real yet, and this counts as not
                // fitting.
                if (wrap < 1f || bandHeight < 1f || rowHeight < 1f) return false;
                text.ForceMeshUpdate(false, false);
                // Preferred height at the text's current width, with height unconstrained.
                float preferred = text.GetPreferredValues(text.text, wrap, 0f).y;
                // A half-unit tolerance keeps rounding from growing rows that already fit.
                if (preferred <= rowHeight + 0.5f) continue;
                // Example: band 40, text rect 30 and preferred 55 give grown = 40 + 25 = 65, which
                // is within 120, so the row is pinned at 65. A preferred height of 120 gives 130,
                // which is over the cap, so the method returns false and Settle removes every row.
                float grown = bandHeight + (preferred - rowHeight);
                if (grown > bandHeight * TallestRow) return false;
                LayoutElement pin = body.GetComponent<LayoutElement>();
                if (pin == null) pin = body.AddComponent<LayoutElement>();
                // Setting min and preferred height on a LayoutElement makes the parent layout
                // group keep the new height; sizeDelta applies it before the next layout pass.
                pin.minHeight = grown;
                pin.preferredHeight = grown;
                band.sizeDelta = new Vector2(band.sizeDelta.x, grown);
            }
            // A second rebuild lays out the list at the grown heights.
            if (viewport != null) LayoutRebuilder.ForceRebuildLayoutImmediate(viewport);
            return true;
        }

        void RemoveRows()
        {
            _unsettled = false;
            foreach (GameObject row in _rows)
            {
                // Unity's null check skips rows already destroyed elsewhere, such as with their
                // scene.
                if (row != null) UnityEngine.Object.Destroy(row);
            }
            _rows.Clear();
        }

        // A client asked the host about one record tonight.
        void OnAsk(int sender, byte[] payload)
        {
            NetworkRunner runner = GameRefs.Runner;
            // Only the host answers, and never the host's own player id.
            if (!GameRefs.IsHost || runner == null || sender == GameRefs.LocalPlayerId) return;
            // Mismatched peers and undecodable payloads are dropped with no reply.
            if (_channel == null || _channel.MismatchedPeers.Contains(sender)
                || !RevealAsk.TryDecode(payload, out RevealAsk ask)) return;
            // A rate-limited sender gets no reply. The warning text names the sender, so it prints
            // once per sender.
            if (!_gate.Allow(sender, Time.realtimeSinceStartup))
            {
                Say("player " + sender + " asked who is a copy too often, so the asks are being ignored for a few seconds");
                return;
            }
            PlayerRef player = ChannelModule.Peer(runner, sender);
            // Sender ids that map to no real player are ignored.
            if (!player.IsRealPlayer) return;

            // The HostOff reply lets the client clear its ask and stop waiting.
            if (!_on)
            {
                _channel.SendToPlayer(player, WireMessageId.Reveal,
                    new RevealAnswer(ask.ObjectId, ask.Record, RevealStatus.HostOff, null).Encode());
                Log.Verbose("player " + sender + " asked who " + ask.Record
                    + " is; Show Who Is A Copy is off here, so they were told no");
                return;
            }
            // The customer is looked up by the asked network object and must still carry the asked
            // record name.
            StoreBrowseBehaviour speaker = CustomerOn(runner, ask.ObjectId);
            if (speaker == null || !Hands(speaker, ask.Record))
            {
                // Gone out since the ask: the asker keeps the game's words and may ask again.
                _channel.SendToPlayer(player, WireMessageId.Reveal,
                    new RevealAnswer(ask.ObjectId, ask.Record, RevealStatus.NotTonight, null).Encode());
                return;
            }
            // This is the same Work and Note path as the host's own Show, so the host's log and
            // the client's card carry one verdict.
            Reveal reveal = Work(speaker, ask.ObjectId, out RevealFacts facts);
            Note(ask.ObjectId, facts, reveal);
            _channel.SendToPlayer(player, WireMessageId.Reveal,
                new RevealAnswer(ask.ObjectId, ask.Record, RevealStatus.Answered, reveal).Encode());
            Log.Verbose("told player " + sender + " who " + ask.Record + " is");
        }

        static StoreBrowseBehaviour CustomerOn(NetworkRunner runner, uint objectId)
        {
            NetworkId id = new NetworkId { Raw = objectId };
            if (!runner.TryFindObject(id, out NetworkObject netObject) || netObject == null) return null;
            // The speaker is found through NpcCatalogue, and its pathfindScript is the customer.
            DialogueInteractable speaker = NpcCatalogue.Speaker(netObject.gameObject);
            return speaker == null ? null : speaker.pathfindScript;
        }

        // The host answered a question: the row goes on, if this card is still the record the
        // answer is about.
        void OnAnswer(int sender, byte[] payload)
        {
            // Hosts compute their own verdicts and ignore answers.
            if (GameRefs.IsHost || !RevealAnswer.TryDecode(payload, out RevealAnswer answer)) return;
            string key = Key(answer.ObjectId, answer.Record);
            if (!_asked.Contains(key)) return;    // nobody here asked about this record tonight
            switch (answer.Status)
            {
                case RevealStatus.NotTonight:
                    // Gone out since the asking computer read the record: the ask stays standing
                    // and no answer is kept.
                    return;
                case RevealStatus.HostOff:
                    // The key is removed so that a later draw may ask again.
                    _asked.Remove(key);
                    Say("the host has Show Who Is A Copy off, so records here are drawn as the game has them");
                    return;
            }
            // Any other status is treated as answered: the reply is cached, so later Show calls
            // draw it directly.
            _answers[key] = answer.Reveal;
            if (_logged.Add(answer.ObjectId))
            {
                // The client's log line uses the record name as the subject and "from the host" in
                // place of a dialogue id.
                Log.Info(CopyReveal.LogLine(GameRefs.CurrentNight, answer.Record, "from the host", null, answer.Reveal));
            }
            Computer computer = Computer.Instance;
            // The reply is drawn only while the switch is on, the window is open and the card
            // still shows the same record; otherwise it waits in the cache.
            if (_on && computer != null && computer.personWindow != null && computer.personWindow.activeInHierarchy
                && string.Equals(computer.curDBName, answer.Record, StringComparison.Ordinal))
            {
                Draw(computer, answer.Reveal);
            }
        }

        // A customer begins her day: worked out and logged now, whether or not her record is
        // ever handed over.
        void Started(DialogueInteractable speaker)
        {
            // Host only, and non-customer interactables are skipped. Logging at Start covers
            // customers whose record is never opened.
            if (!_on || !GameRefs.IsHost || speaker == null || speaker.nonCustomerDialogueInteractable) return;
            StoreBrowseBehaviour browse = speaker.pathfindScript;
            if (browse == null || !GameRefs.IsLive(browse)) return;
            uint id = browse.Object.Id.Raw;
            if (!_logged.Contains(id))
            {
                Reveal reveal = Work(browse, id, out RevealFacts facts);
                Note(id, facts, reveal);
            }
        }

        void Forget()
        {
            // Per-night state only. Row objects are not destroyed here; Revert calls RemoveRows
            // for that.
            _answers.Clear();
            _asked.Clear();
            _logged.Clear();
            _gate.Clear();
            _rows.Clear();
            _unsettled = false;
        }

        // The pair that identifies a record tonight across both machines.
        static string Key(uint objectId, string record)
            => objectId.ToString(CultureInfo.InvariantCulture) + "/" + record;

        void Say(string message)
        {
            // Deduplication is by exact text, so messages that include a record name or a sender
            // print once per distinct value.
            if (_warned.Add(message)) Log.Warning(message);
        }

        /// <summary>
        /// Runs after SetIDValues fills a record card.
        /// </summary>
        [HarmonyPatch(typeof(Computer), "SetIDValues")]
        internal static class RecordDrawnPatch
        {
            static void Postfix(Computer __instance) => _live?.Drawn(__instance);
        }

        /// <summary>
        /// Runs after Rpc_ClickResult; rows drawn while the list was hidden are fitted here.
        /// </summary>
        [HarmonyPatch(typeof(Computer), "Rpc_ClickResult")]
        internal static class RecordShownPatch
        {
            static void Postfix(Computer __instance)
            {
                if (_live == null || !_live._unsettled) return;
                _live.Settle(__instance);
            }
        }

        /// <summary>
        /// Runs after each DialogueInteractable starts.
        /// </summary>
        [HarmonyPatch(typeof(DialogueInteractable), "Start")]
        internal static class CustomerStartedPatch
        {
            static void Postfix(DialogueInteractable __instance)
            {
                if (_live != null && _live._on) _live.Started(__instance);
            }
        }

        /// <summary>
        /// Runs after a scene load finishes, clearing answers, asks, log marks and rate limits for
        /// the new night.
        /// </summary>
        [HarmonyPatch(typeof(FusionNetworkManager), "OnSceneLoadDone")]
        internal static class SceneReadyPatch
        {
            static void Postfix() => _live?.Forget();
        }
    }
}
