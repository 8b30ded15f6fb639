// Stand-in for Steamworks.NET as the plugin uses it, on one machine: the local user, and lobbies kept in memory
// whose data, type, joinability and member limit can be set and read. Callbacks a Steam call raises are queued
// and handed out by SteamAPI.RunCallbacks to the handlers made with Callback<T>.Create.
namespace Steamworks;

/// <summary>
/// Keeps lobbies in a static dictionary guarded by a lock; each lobby is found through `With`,
/// which yields the type's default for an unknown id. Setters change a lobby only when
/// `SteamUser.GetSteamID()` is its owner. Steam calls put their results on a queue through
/// `SteamAPI.Queue`, and nothing reaches a handler until `RunCallbacks` drains that queue.
/// `RunCallbacks` passes each item to every `Callback&lt;T&gt;` registered for its exact type.
/// </summary>
public struct CSteamID : IEquatable<CSteamID>
{
    public ulong m_SteamID;

    public CSteamID(ulong steamID) => m_SteamID = steamID;

    /// <summary>
    /// Only a zero id counts as invalid in this stub; the Steamworks.NET `IsValid` also checks the
    /// account type and universe, so an id such as 1 passes here but not there.
    /// </summary>
    public bool IsValid() => m_SteamID != 0;
    public bool Equals(CSteamID other) => m_SteamID == other.m_SteamID;
    public override bool Equals(object obj) => obj is CSteamID other && Equals(other);
    public override int GetHashCode() => m_SteamID.GetHashCode();
    public static bool operator ==(CSteamID a, CSteamID b) => a.m_SteamID == b.m_SteamID;
    public static bool operator !=(CSteamID a, CSteamID b) => a.m_SteamID != b.m_SteamID;
    public override string ToString() => m_SteamID.ToString();
}

public enum ELobbyType
{
    k_ELobbyTypePrivate = 0,
    k_ELobbyTypeFriendsOnly = 1,
    k_ELobbyTypePublic = 2,
    k_ELobbyTypeInvisible = 3,
}

public struct LobbyCreated_t
{
    public ulong m_ulSteamIDLobby;
}

public struct GameLobbyJoinRequested_t
{
    public CSteamID m_steamIDLobby;
}

public struct LobbyDataUpdate_t
{
    public ulong m_ulSteamIDLobby;
    public byte m_bSuccess;
}

public static class SteamUser
{
    /// <summary>The signed-in user; a host may set another id.</summary>
    public static CSteamID LocalUser { get; set; } = new(76561190000000001UL);

    public static CSteamID GetSteamID() => LocalUser;
}

public static class SteamUserStats
{
    private static readonly HashSet<string> Unlocked = new();

    /// <summary>Stand-in helper: unlocks an achievement for the local user.</summary>
    public static bool SetAchievement(string pchName)
    {
        lock (Unlocked) Unlocked.Add(pchName);
        return true;
    }

    public static bool GetAchievement(string pchName, out bool pbAchieved)
    {
        lock (Unlocked) pbAchieved = Unlocked.Contains(pchName);
        // Only a null or empty name gives false in this stub; in Steamworks an achievement name
        // the game does not define also gives false.
        return !string.IsNullOrEmpty(pchName);
    }
}

public static class SteamMatchmaking
{
    private sealed class Lobby
    {
        public CSteamID Owner;
        public ELobbyType Type;
        public bool Joinable = true;
        public int MemberLimit;
        public readonly List<CSteamID> Members = new();
        public readonly Dictionary<string, string> Data = new();
    }

    private static readonly Dictionary<CSteamID, Lobby> Lobbies = new();
    private static ulong _lastLobby = 109775240000000000UL;

    /// <summary>Makes a lobby owned by the local user, who is its one member; its id comes as a LobbyCreated_t.</summary>
    public static void CreateLobby(ELobbyType eLobbyType, int cMaxMembers) =>
        SteamAPI.Queue(new LobbyCreated_t { m_ulSteamIDLobby = Make(SteamUser.GetSteamID(), eLobbyType, cMaxMembers).m_SteamID });

    /// <summary>Stand-in helper: a friend's lobby of this size, whose invite the local user takes up (a GameLobbyJoinRequested_t).</summary>
    public static CSteamID FriendInvites(CSteamID steamIDFriend, int cMaxMembers)
    {
        CSteamID id = Make(steamIDFriend, ELobbyType.k_ELobbyTypeFriendsOnly, cMaxMembers);
        SteamAPI.Queue(new GameLobbyJoinRequested_t { m_steamIDLobby = id });
        return id;
    }

    /// <summary>Stand-in helper: another user enters a lobby, or leaves it.</summary>
    public static bool SetLobbyMember(CSteamID steamIDLobby, CSteamID steamIDUser, bool inLobby) =>
        With(steamIDLobby, l => { l.Members.Remove(steamIDUser); if (inLobby) l.Members.Add(steamIDUser); return true; });

    public static string GetLobbyData(CSteamID steamIDLobby, string pchKey) =>
        With(steamIDLobby, l => l.Data.TryGetValue(pchKey ?? "", out string value) ? value : "") ?? "";

    public static bool SetLobbyData(CSteamID steamIDLobby, string pchKey, string pchValue) =>
        !string.IsNullOrEmpty(pchKey) && With(steamIDLobby, l => OwnerSets(l, () => l.Data[pchKey] = pchValue ?? ""));

    public static CSteamID GetLobbyOwner(CSteamID steamIDLobby) => With(steamIDLobby, l => l.Owner);
    public static int GetNumLobbyMembers(CSteamID steamIDLobby) => With(steamIDLobby, l => l.Members.Count);
    public static int GetLobbyMemberLimit(CSteamID steamIDLobby) => With(steamIDLobby, l => l.MemberLimit);

    public static bool SetLobbyMemberLimit(CSteamID steamIDLobby, int cMaxMembers) =>
        cMaxMembers > 0 && With(steamIDLobby, l => OwnerSets(l, () => l.MemberLimit = cMaxMembers));

    public static bool SetLobbyType(CSteamID steamIDLobby, ELobbyType eLobbyType) =>
        Enum.IsDefined(eLobbyType) && With(steamIDLobby, l => OwnerSets(l, () => l.Type = eLobbyType));

    public static bool SetLobbyJoinable(CSteamID steamIDLobby, bool bLobbyJoinable) =>
        With(steamIDLobby, l => OwnerSets(l, () => l.Joinable = bLobbyJoinable));

    /// <summary>Asks for a lobby's data afresh; the answer comes as a LobbyDataUpdate_t on the next RunCallbacks.</summary>
    public static bool RequestLobbyData(CSteamID steamIDLobby)
    {
        if (!steamIDLobby.IsValid()) return false;
        bool known;
        lock (Lobbies) known = Lobbies.ContainsKey(steamIDLobby);
        SteamAPI.Queue(new LobbyDataUpdate_t
        {
            m_ulSteamIDLobby = steamIDLobby.m_SteamID,
            m_bSuccess = known ? (byte)1 : (byte)0,
        });
        return true;
    }

    private static CSteamID Make(CSteamID owner, ELobbyType type, int cMaxMembers)
    {
        lock (Lobbies)
        {
            var id = new CSteamID(++_lastLobby);
            var lobby = new Lobby { Owner = owner, Type = type, MemberLimit = cMaxMembers };
            lobby.Members.Add(owner);
            Lobbies[id] = lobby;
            return id;
        }
    }

    private static bool OwnerSets(Lobby lobby, Action set)
    {
        if (lobby.Owner != SteamUser.GetSteamID()) return false;
        set();
        return true;
    }

    private static T With<T>(CSteamID steamIDLobby, Func<Lobby, T> read)
    {
        lock (Lobbies) return Lobbies.TryGetValue(steamIDLobby, out Lobby lobby) ? read(lobby) : default;
    }
}

public static class SteamAPI
{
    private static readonly Queue<object> Pending = new();

    internal static void Queue(object callback)
    {
        lock (Pending) Pending.Enqueue(callback);
    }

    /// <summary>Hands every queued callback to the handlers registered for its type.</summary>
    public static void RunCallbacks()
    {
        while (true)
        {
            object next;
            lock (Pending)
            {
                if (Pending.Count == 0) return;
                next = Pending.Dequeue();
            }
            CallbackRegistry.Dispatch(next);
        }
    }
}

internal static class CallbackRegistry
{
    private static readonly List<(Type Type, Action<object> Handler)> Handlers = new();

    public static void Add(Type type, Action<object> handler)
    {
        lock (Handlers) Handlers.Add((type, handler));
    }

    public static void Remove(Action<object> handler)
    {
        lock (Handlers) Handlers.RemoveAll(h => h.Handler == handler);
    }

    public static void Dispatch(object callback)
    {
        List<Action<object>> matching;
        lock (Handlers) matching = Handlers.Where(h => h.Type == callback.GetType()).Select(h => h.Handler).ToList();
        foreach (Action<object> handler in matching) handler(callback);
    }
}

public sealed class Callback<T> where T : struct
{
    public delegate void DispatchDelegate(T param);

    private readonly Action<object> _handler;

    private Callback(DispatchDelegate func)
    {
        _handler = o => func((T)o);
        CallbackRegistry.Add(typeof(T), _handler);
    }

    public static Callback<T> Create(DispatchDelegate func) => new(func);

    public void Unregister() => CallbackRegistry.Remove(_handler);
}
