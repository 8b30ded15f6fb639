using System.Collections.Generic;
using Fusion;
using HarmonyLib;
using Il2CppInterop.Runtime.InteropTypes;
using Overtime.Core;
using Overtime.Logic;
using TMPro;
using UnityEngine;
using Object = UnityEngine.Object;
using UnityEngine.SceneManagement;

namespace Overtime.Features.Waiting;

/// <summary>Waiting on the bus: the store counts each player's completion, and the day goes on once everybody is done.</summary>
internal sealed partial class BusProbe : WaitProbe
{
    public BusProbe()
        : base(WaitGateId.Bus) { }

    /// <summary>Records that a player has boarded.</summary>
    /// <param name="playerId">The boarding player's number.</param>
    public static void Board(int playerId)
    {
        // Runs before the add, so the boarding lands in the set this call prepares.
        Tonight(StoreManager.Instance);
        Boarded.Add(playerId);
    }

    /// <summary>Forgets every boarding recorded so far.</summary>
    public static void TakeBack()
    {
        // Only the static boarding set is cleared; each probe's own credited players stay until
        // its Reset.
        Boarded.Clear();
    }

    public override bool ReadSeats(List<WaitSeat> seats, AwayTracker away)
    {
        StoreManager store = StoreManager.Instance;
        // There is nothing to attribute until at least one completion is counted, and nothing
        // outside the game scene.
        if (!InGameScene || GameRefs.IsLive(store) is false || store.amountOfCompletions <= 0)
        {
            return false;
        }

        // Once the store reports everyone done, the gate is over, whatever the counts say.
        if (store.everyoneCompleted)
        {
            return false;
        }

        // Runs before the boarded set is read, so the read sees the set as Tonight leaves it.
        Tonight(store);

        ActiveIds(_ids);

        // Boarded players are known to be done, and so are downed and dead ones. Recomputed every read.
        _known.Clear();
        _known.UnionWith(Boarded);
        Il2CppSystem.Collections.Generic.List<PlayerManager> managers = store.playerMans;
        for (int i = 0; managers is not null && i < managers.Count; i++)
        {
            PlayerManager manager = managers[i];
            if (GameRefs.IsLive(manager) && (manager.downed || manager.dead))
            {
                _known.Add(IdOf(manager));
            }
        }

        // The store gives only a count, so FromCount decides which players it covers, using who is
        // known to be done and who the host already pushed.
        seats.AddRange(WaitAttribution.FromCount(_ids, _known, _credited, store.amountOfCompletions, away.IsAway));
        return true;
    }

    public override string Push(IReadOnlyList<int> players)
    {
        StoreManager store = StoreManager.Instance;
        // The loop indexes players up to owed, so PushesOwed must never return more than
        // players.Count.
        int owed = WaitAttribution.PushesOwed(players.Count, _ids.Count, store.amountOfCompletions);

        for (int i = 0; i < owed; i++)
        {
            // Credited before the RPC, so the next read counts that completion as this player's
            // and does not hand it to someone else.
            _credited.Add(players[i]);
            store.Rpc_CMD_AnotherPlayerCompleted();
        }

        // Singular for one, as in "1 boarding" against "2 boardings".
        return owed + " boarding" + (owed == 1 ? string.Empty : "s") + " through Rpc_CMD_AnotherPlayerCompleted";
    }

    public override TMP_Text Anchor()
    {
        return StoreObjectiveText();
    }

    public override bool OnMe()
    {
        StoreManager store = StoreManager.Instance;
        PlayerManager local = Local();

        // A downed or dead local player is not the one holding things up.
        return GameRefs.IsLive(store) && !store.alreadyCompleted && (GameRefs.IsLive(local) is false || !local.downed && !local.dead);
    }

    public override void Reset()
    {
        // Boarded is static and stays; only this probe's pushes are forgotten.
        _credited.Clear();
    }

    private static nint _boardedOn;

    /// <summary>Who has stepped onto the bus this evening.</summary>
    private static readonly HashSet<int> Boarded = new();

    private readonly HashSet<int> _credited = new();
    private readonly HashSet<int> _known = new();
    private readonly List<int> _ids = new();
}

/// <summary>Waiting on the end-of-day report: every player has to move on before the next shift starts.</summary>
internal sealed class ReportProbe : WaitProbe
{
    public ReportProbe()
        : base(WaitGateId.Report) { }

    public override bool ReadSeats(List<WaitSeat> seats, AwayTracker away)
    {
        EndOfDayReport report = EndOfDayReport.Instance;
        if (GameRefs.IsLive(report) is false || report.amountOfCompletions <= 0)
        {
            return false;
        }

        // Every counted player is done, so there is nothing left to wait on.
        if (report.amountOfCompletions >= report.playerCount)
        {
            return false;
        }

        ActiveIds(_ids);
        // The report may count more players than are listed. Each missing one gets a negative id,
        // for example 2 listed and a count of 4 give -1002 and -1003, which never clash with real
        // player numbers.
        for (int index = _ids.Count; index < report.playerCount; index++)
        {
            _ids.Add(UnlistedBase - index);
        }

        _known.Clear();

        // Only the local player's own completion is known for sure.
        if (report.alreadyCompleted)
        {
            _known.Add(GameRefs.LocalPlayerId);
        }

        seats.AddRange(WaitAttribution.FromCount(_ids, _known, _credited, report.amountOfCompletions, away.IsAway));
        return true;
    }

    public override string Push(IReadOnlyList<int> players)
    {
        EndOfDayReport report = EndOfDayReport.Instance;
        // Bounded by the report's own player count rather than the listed ids, so unlisted players
        // can be pushed too.
        int owed = WaitAttribution.PushesOwed(players.Count, report.playerCount, report.amountOfCompletions);

        for (int i = 0; i < owed; i++)
        {
            _credited.Add(players[i]);
            report.Rpc_CMD_AnotherPlayerCompleted();
        }

        return owed + " press" + (owed == 1 ? string.Empty : "es") + " of next shift through Rpc_CMD_AnotherPlayerCompleted";
    }

    public override TMP_Text Anchor()
    {
        EndOfDayReport report = EndOfDayReport.Instance;
        return report == null ? null : report.amountToLookAtText;
    }

    public override bool OnMe()
    {
        EndOfDayReport report = EndOfDayReport.Instance;
        return GameRefs.IsLive(report) && report.alreadyCompleted is false;
    }

    public override void Reset()
    {
        _credited.Clear();
    }

    /// <summary>The base of made-up ids for players the report counts but no longer lists.</summary>
    private const int UnlistedBase = -1000;

    private readonly HashSet<int> _credited = new();
    private readonly HashSet<int> _known = new();
    private readonly List<int> _ids = new();
}

/// <summary>Waiting on a note that must be read by everyone: each player reading it lets them go on.</summary>
internal sealed class PaperProbe : WaitProbe
{
    public PaperProbe()
        : base(WaitGateId.Paper)
    {
    }

    /// <summary>Records a note that was just read.</summary>
    /// <param name="card">The note that was read.</param>
    public static void Read(IDCard card)
    {
        Scene();
        Watch.Read(card);
    }

    /// <inheritdoc/>
    public override string Subject
    {
        get
        {
            IDCard card = _current;
            if (card == null)
            {
                return null;
            }

            Transform root = card.transform.root;
            return "the note " + ReadEveryone.NoteName(card.name, root == null ? null : root.name);
        }
    }

    public override bool ReadSeats(List<WaitSeat> seats, AwayTracker away)
    {
        IDCard card = OpenCard();
        if (card == null)
        {
            return false;
        }

        NetworkArray<PlayerRef> hits = card.AmountOfHits;
        ActiveIds(_ids);
        // Rebuilt before the loop, which reads it.
        CantRead();

        // A player who cannot read the note counts as away. Recomputed every read.
        foreach (int id in _ids)
        {
            // Done means the player is already in the note's hits.
            seats.Add(new WaitSeat(id, Holds(hits, id), away.IsAway(id) || _cantRead.Contains(id)));
        }

        return true;
    }

    public override string Push(IReadOnlyList<int> players)
    {
        IDCard card = OpenCard();
        if (card == null)
        {
            return "nothing, the note had already gone";
        }

        NetworkArray<PlayerRef> hits = card.AmountOfHits;
        int added = 0;
        foreach (int playerId in players)
        {
            PlayerRef player = RefFor(playerId);
            // A player with no ref, or one already in the hits, takes no slot and is not counted.
            if (player == PlayerRef.None || Holds(hits, playerId) is true)
            {
                continue;
            }

            // The first empty slot is taken. When every slot is full the player is skipped and
            // added does not grow.
            for (int slot = 0; slot < hits.Length; slot++)
            {
                if (hits.Get(slot) == PlayerRef.None)
                {
                    hits.Set(slot, player);
                    added += 1;
                    break;
                }
            }
        }

        return added + " read" + (added == 1 ? string.Empty : "s") + " into AmountOfHits";
    }

    public override TMP_Text Anchor()
    {
        return StoreObjectiveText();
    }

    public override bool OnMe()
    {
        IDCard card = OpenCard();
        // Only a guest rescans, at most once every GuestLookSeconds, and only while no open note
        // is found.
        if (card == null && GameRefs.IsHost is false && InGameScene && Time.unscaledTime >= _nextGuestLook)
        {
            // A guest looks through the scene for the note now and then.
            _nextGuestLook = Time.unscaledTime + GuestLookSeconds;
            Watch.Seen(InScene());
            card = OpenCard();
        }

        // No open note means nothing is on the local player.
        return card != null && Holds(card.AmountOfHits, GameRefs.LocalPlayerId) is false;
    }

    public override void Reset()
    {
        _current = null;
    }

    /// <summary>The note this scene is on: the current one if still open, else the first open one the watch knows.</summary>
    private IDCard OpenCard()
    {
        CurrentDayManager day = CurrentDayManager.Instance;
        // There is no note past the first occurrence of the day, and the cached note is dropped
        // with it.
        if (InGameScene is false || (day != null && day.curOccurrence > 1))
        {
            _current = null;
            return null;
        }

        Scene();

        // A note still open is kept, so the gate stays on the same note while it lasts.
        if (Open(_current))
        {
            return _current;
        }

        _current = null;
        // Walks backwards because Forget removes entries from Known as it goes.
        for (int position = Watch.Known.Count - 1; position >= 0; position--)
        {
            IDCard known = Watch.Known[position];
            if (known == null || known.WasCollected)
            {
                Watch.Forget(known);
            }
        }

        // The first open note in the watch's order becomes the current one.
        foreach (IDCard candidate in Watch.Known)
        {
            if (Open(candidate))
            {
                _current = candidate;
                break;
            }
        }

        return _current;
    }

    private static bool Open(IDCard card)
    {
        // A note is open only while it is live, active in the hierarchy, not completed, and
        // someone has already read it.
        return card != null && card.WasCollected is false && GameRefs.IsLive(card) && card.gameObject.activeInHierarchy && card._hasCompleted is false && card.HitCount() > 0;
    }

    /// <summary>Hands the watch the scene's notes whenever the active scene changes.</summary>
    private static void Scene()
    {
        int handle = SceneManager.GetActiveScene().handle;
        // The first call always loads, since _watchScene starts at -1 and no scene has that
        // handle.
        if (handle == _watchScene)
        {
            return;
        }

        _watchScene = handle;
        Watch.NewScene(InScene());
    }

    /// <summary>Every note in the open scene that all players must look at.</summary>
    private static List<IDCard> InScene()
    {
        List<IDCard> cards = new();
        // The true argument includes inactive objects, so notes not yet shown are found too.
        foreach (IDCard card in Object.FindObjectsOfType<IDCard>(true))
        {
            if (card != null && card.RequiresAllPlayersLookAt)
            {
                cards.Add(card);
            }
        }

        return cards;
    }

    /// <summary>Rebuilds the players who cannot read this moment: downed or dead.</summary>
    private void CantRead()
    {
        _cantRead.Clear();
        StoreManager store = StoreManager.Instance;
        Il2CppSystem.Collections.Generic.List<PlayerManager> managers = store == null ? null : store.playerMans;
        for (int index = 0; managers is not null && index < managers.Count; index++)
        {
            PlayerManager manager = managers[index];
            if (GameRefs.IsLive(manager) && (manager.downed || manager.dead))
            {
                _cantRead.Add(IdOf(manager));
            }
        }
    }

    /// <summary>Whether a player is among the note's hits.</summary>
    private static bool Holds(NetworkArray<PlayerRef> hits, int playerId)
    {
        for (int slot = 0; slot < hits.Length; slot++)
        {
            PlayerRef player = hits.Get(slot);
            // Empty slots are skipped so PlayerRef.None never matches an id.
            if (player != PlayerRef.None && player.PlayerId == playerId)
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>How long a guest waits between looks through the scene.</summary>
    private const float GuestLookSeconds = 5f;

    private float _nextGuestLook;
    private IDCard _current;
    private readonly List<int> _ids = new();
    private readonly HashSet<int> _cantRead = new();

    private static readonly PaperWatch<IDCard> Watch = new(new SameObject<IDCard>());

    /// <summary>The scene the watch is holding, by handle, to spot a load.</summary>
    private static int _watchScene = -1;
}

/// <summary>Compares IL2CPP wrappers by the native object they point at.</summary>
internal sealed class SameObject<T> : IEqualityComparer<T>
    where T : Il2CppObjectBase
{
    public bool Equals(T x, T y)
    {
        // Two wrappers of one native object are equal, and the hash uses the same pointer so
        // dictionaries and sets agree.
        return x is null ? y is null : y is not null && x.Pointer == y.Pointer;
    }

    public int GetHashCode(T obj)
    {
        return obj is null ? 0 : obj.Pointer.GetHashCode();
    }
}

/// <summary>Waiting on the ID check: each player scans an ID and asks two questions, and each of those counts.</summary>
internal sealed class IdCheckProbe : WaitProbe
{
    /// <param name="reported">Each player's reported count of ID check ticks, or null when there is none.</param>
    public IdCheckProbe(Dictionary<int, int> reported)
        : base(WaitGateId.IdCheck)
    {
        _reported = reported;
    }

    /// <summary>The ID check ticks a player has done, 0 to 3.</summary>
    /// <param name="tutorial">The round being counted.</param>
    public static int Ticks(DialogueTutorialManager tutorial)
    {
        // One each for the scan and the two questions, so the result is always 0 to 3.
        return (tutorial.scannedID_ ? 1 : 0) + (tutorial.questionedOccupation_ ? 1 : 0) + (tutorial.questionedAppearance_ ? 1 : 0);
    }

    public override bool ReadSeats(List<WaitSeat> seats, AwayTracker away)
    {
        DialogueTutorialManager tutorial = DialogueTutorialManager.Instance;
        if (InGameScene is false || GameRefs.IsLive(tutorial) is false || tutorial.alreadyDone)
        {
            return false;
        }

        if (tutorial.amountOfObjectivesDone <= 0)
        {
            return false;
        }

        Il2CppInterop.Runtime.InteropTypes.Arrays.Il2CppReferenceArray<GameObject> tagged = GameObject.FindGameObjectsWithTag("Player");
        _tagged = tagged is null ? 0 : tagged.Length;
        // Every tagged player owes three ticks, for example 4 tagged players need 12. Once that
        // many are done there is nothing to wait on.
        if (tutorial.amountOfObjectivesDone >= _tagged * TicksPerPlayer)
        {
            return false;
        }

        ActiveIds(_ids);

        // The local count is read directly; every other player's comes from what they reported.
        _ticks.Clear();
        // The local count is set first, so a reported value for the local id, if there is one,
        // replaces it.
        _ticks[GameRefs.LocalPlayerId] = Ticks(tutorial);
        foreach (int id in _ids)
        {
            if (_reported is not null && _reported.TryGetValue(id, out int reported))
            {
                _ticks[id] = reported;
            }
        }

        seats.AddRange(IdCheckTally.Seats(_ids, _ticks, tutorial.amountOfObjectivesDone, _credited, away.IsAway));
        return true;
    }

    public override string Push(IReadOnlyList<int> players)
    {
        DialogueTutorialManager tutorial = DialogueTutorialManager.Instance;
        // Uses the tagged count from the last read, so Push relies on ReadSeats having run first.
        int owed = _tagged * TicksPerPlayer - tutorial.amountOfObjectivesDone;
        int ticks = 0;

        for (int player = 0; player < players.Count && ticks < owed; player++)
        {
            _credited.Add(players[player]);

            // Ticks go scan, occupation, appearance, up to three per player, and stop at owed. For
            // example, owed 5 over two players gives the first all three and the second the scan
            // and the occupation question.
            for (int tick = 0; tick < TicksPerPlayer && ticks < owed; tick++, ticks++)
            {
                switch (tick)
                {
                    case 0:
                        tutorial.Rpc_CMD_ScannedID();
                        break;
                    case 1:
                        tutorial.Rpc_CMD_QuestionedOccupation();
                        break;
                    default:
                        tutorial.Rpc_CMD_QuestionedAppearance();
                        break;
                }
            }
        }

        return ticks + " of the ID check's ticks through its own RPCs";
    }

    public override TMP_Text Anchor()
    {
        DialogueTutorialManager tutorial = DialogueTutorialManager.Instance;
        return tutorial == null ? null : tutorial.amountCompleted;
    }

    public override bool OnMe()
    {
        DialogueTutorialManager tutorial = DialogueTutorialManager.Instance;

        // The local player still owes a scan or a question.
        return GameRefs.IsLive(tutorial) && tutorial.alreadyDone is false && (tutorial.scannedID_ is false || tutorial.questionedOccupation_ is false || tutorial.questionedAppearance_ is false);
    }

    public override void Reset()
    {
        _credited.Clear();
    }

    /// <summary>The ticks each player owes the ID check.</summary>
    private const int TicksPerPlayer = 3;

    private readonly Dictionary<int, int> _reported;
    private int _tagged;
    private readonly HashSet<int> _credited = new();
    private readonly Dictionary<int, int> _ticks = new();
    private readonly List<int> _ids = new();
}

/// <summary>Waiting on the fuse: someone at the breaker lets them go on, whoever else is there.</summary>
internal sealed class GeneratorProbe : WaitProbe
{
    public GeneratorProbe()
        : base(WaitGateId.Generator) { }

    /// <summary>How close to the breaker counts as being at it.</summary>
    private const float Reach = 7f;

    /// <summary>The switches in the active scene, cached per scene.</summary>
    private readonly List<GeneratorSwitch> _switches = new();

    /// <summary>Each standing player's manager from the last read, for Push.</summary>
    private readonly Dictionary<int, PlayerManager> _players = new();

    /// <summary>The scene the cached breakers belong to.</summary>
    private int _cachedScene = -1;

    public override bool ReadSeats(List<WaitSeat> seats, AwayTracker away)
    {
        // Without a dark switch there is no gate.
        GeneratorSwitch sw = DarkSwitch();
        StoreManager store = StoreManager.Instance;
        if (sw == null || store == null || store.playerMans is null)
        {
            return false;
        }

        _players.Clear();
        Vector3 at = sw.transform.position;

        // Recomputed every read: someone can walk away.
        for (int index = 0; index < store.playerMans.Count; index++)
        {
            PlayerManager manager = store.playerMans[index];
            // Downed and dead players get no seat, so they are never waited on.
            if (GameRefs.IsLive(manager) is false || manager.dead || manager.downed)
            {
                continue;
            }

            int id = IdOf(manager);
            _players[id] = manager;
            // A player counts as done when standing within Reach of the switch.
            seats.Add(new WaitSeat(id, Near(manager, at), away.IsAway(id)));
        }

        return true;
    }

    public override string Push(IReadOnlyList<int> players)
    {
        GeneratorSwitch sw = DarkSwitch();
        if (sw == null)
        {
            return "nothing, the lights were already back";
        }

        Vector3 at = sw.transform.position;

        // The switch is pulled once, for the first player found at it.
        foreach (KeyValuePair<int, PlayerManager> owed in _players)
        {
            if (GameRefs.IsLive(owed.Value) && Near(owed.Value, at))
            {
                // Sent with the player's input authority, so the pull is that player's own.
                sw.Rpc_CMD_Interact(owed.Value.Object.InputAuthority);
                return "the switch pulled for player " + owed.Key + ", who was at it";
            }
        }

        return "nothing, nobody was at the switch";
    }

    public override TMP_Text Anchor()
    {
        return StoreObjectiveText();
    }

    public override bool OnMe()
    {
        GeneratorSwitch sw = DarkSwitch();
        PlayerManager local = Local();

        // Only a standing local player away from the switch holds things up.
        return sw != null && GameRefs.IsLive(local) && local.dead is false && local.downed is false && Near(local, sw.transform.position) is false;
    }

    /// <summary>The switch that is waiting to be thrown, if any.</summary>
    private GeneratorSwitch DarkSwitch()
    {
        if (InGameScene is false)
        {
            return null;
        }

        int scene = SceneManager.GetActiveScene().handle;
        // The switch list is rebuilt only when the scene handle changes, and it starts at -1, so
        // the first call always fills it.
        if (scene != _cachedScene)
        {
            _cachedScene = scene;
            _switches.Clear();
            foreach (GeneratorSwitch sw in Object.FindObjectsOfType<GeneratorSwitch>(true))
            {
                if (sw != null)
                {
                    _switches.Add(sw);
                }
            }
        }

        foreach (GeneratorSwitch sw in _switches)
        {
            // A switch waits to be thrown only while its power is off and it is interactable and
            // active.
            if (GameRefs.IsLive(sw) && sw.powerOff && sw.interactable && sw.gameObject.activeInHierarchy)
            {
                return sw;
            }
        }

        return null;
    }

    private static bool Near(PlayerManager player, Vector3 at)
    {
        return Vector3.Distance(player.transform.position, at) <= Reach;
    }
}

/// <summary>Waiting in the lobby: readiness is the game's, so the gate is the same press the player would make.</summary>
internal sealed class LobbyProbe : WaitProbe
{
    public LobbyProbe()
        : base(WaitGateId.Lobby) { }

    public override bool ReadSeats(List<WaitSeat> seats, AwayTracker away)
    {
        LobbyUIManager lobby = LobbyUIManager.Instance;
        Il2CppSystem.Collections.Generic.List<PlayerLobbyHandler> handlers = lobby == null ? null : lobby.playerLobbyHandlers;
        if (handlers is null)
        {
            return false;
        }

        for (int index = 0; index < handlers.Count; index++)
        {
            PlayerLobbyHandler handler = handlers[index];

            // An empty slot has no player.
            if (GameRefs.IsLive(handler) is false || handler._CurrentPlayer == PlayerRef.None)
            {
                continue;
            }

            int id = handler._CurrentPlayer.PlayerId;
            seats.Add(new WaitSeat(id, handler._IsReady, away.IsAway(id)));
        }

        // An empty lobby is not a gate.
        return seats.Count > 0;
    }

    public override string Push(IReadOnlyList<int> players)
    {
        Il2CppSystem.Collections.Generic.List<PlayerLobbyHandler> handlers = LobbyUIManager.Instance.playerLobbyHandlers;
        int sent = 0;

        for (int index = 0; index < handlers.Count; index++)
        {
            PlayerLobbyHandler handler = handlers[index];
            // Ready players are skipped because Rpc_ToggleReady toggles, and sending it to them
            // would unready them.
            if (GameRefs.IsLive(handler) is false || handler._IsReady)
            {
                continue;
            }

            // The right player's own button.
            if (Contains(players, handler._CurrentPlayer.PlayerId))
            {
                handler.Rpc_ToggleReady();
                sent += 1;
            }
        }

        return sent + " readied through Rpc_ToggleReady";
    }

    public override TMP_Text Anchor()
    {
        LobbyUIManager lobby = LobbyUIManager.Instance;
        return lobby == null ? null : lobby.lobbyTitleText;
    }

    public override bool OnMe()
    {
        LobbyUIManager lobby = LobbyUIManager.Instance;
        Il2CppSystem.Collections.Generic.List<PlayerLobbyHandler> handlers = lobby == null ? null : lobby.playerLobbyHandlers;
        for (int index = 0; handlers is not null && index < handlers.Count; index++)
        {
            PlayerLobbyHandler handler = handlers[index];
            if (GameRefs.IsLive(handler) && handler._CurrentPlayer.PlayerId == GameRefs.LocalPlayerId)
            {
                // The local player's slot decides, and no slot means not waiting on them.
                return !handler._IsReady;
            }
        }

        return false;
    }

    private static bool Contains(IReadOnlyList<int> players, int id)
    {
        for (int index = 0; index < players.Count; index++)
        {
            if (players[index] == id)
            {
                return true;
            }
        }

        return false;
    }
}
