// Stand-in for the game's own classes (Assembly-CSharp): the networking and platform (lobby) managers,
// with only the members the plugin uses. Singletons are set by their constructor.
using Fusion;
using Steamworks;
using UnityEngine;
using G = Il2CppSystem.Collections.Generic;

public class FusionNetworkManager : MonoBehaviour, INetworkRunnerCallbacks
{
    public static FusionNetworkManager Instance;
    public FusionNetworkManager() => Instance = this;

    public NetworkRunner _runner;
    public G.Dictionary<PlayerRef, NetworkObject> _spawnedPlayers = new();
    public GameObject playerPrefab;

    public bool IsSoloMode() => GetPlayerConnectedCount(default) <= 1;
    public int GetPlayerConnectedCount(PlayerRef ignored)
    {
        int count = 0;
        if (_runner != null) foreach (PlayerRef player in _runner.ActivePlayers) if (player != ignored || ignored == default) count++;
        return count;
    }
    public void OnPlayerJoined(NetworkRunner runner, PlayerRef player) { }
    public void OnPlayerLeft(NetworkRunner runner, PlayerRef player) => _spawnedPlayers.Remove(player);
    public void OnSceneLoadDone(NetworkRunner runner) { }
    public void OnShutdown(NetworkRunner runner, ShutdownReason shutdownReason) { }
    public void OnReliableDataReceived(NetworkRunner runner, PlayerRef player, ReliableKey key, Il2CppSystem.ArraySegment<byte> data) { }
    public NetworkObject SpawnItem(NetworkObject prefab, Vector3 position, Quaternion rotation, PlayerRef? inputAuthority)
    {
        if (prefab == null) return null;
        GameObject made = UnityEngine.Object.Instantiate(prefab.gameObject, position, rotation);
        return made == null ? null : made.GetComponent<NetworkObject>();
    }
    public void DestroyItem(GameObject item) { if (item != null) UnityEngine.Object.Destroy(item); }
    public void SpawnPlayerInGameScene(NetworkRunner runner, PlayerRef player, int index)
    {
        GameObject body = playerPrefab != null ? UnityEngine.Object.Instantiate(playerPrefab) : new GameObject("Player " + index);
        NetworkObject net = body.GetComponent<NetworkObject>() ?? body.AddComponent<NetworkObject>();
        _spawnedPlayers[player] = net;
    }
}

public enum NetworkErrors { None, FailedToJoin, Disconnected }

public class PlatformManager : MonoBehaviour
{
    public static PlatformManager Instance;
    public static int s_MAXPLAYERS = 4;
    public PlatformManager() => Instance = this;
}

public class PlatformManager_Steam : PlatformManager
{
    public CSteamID _currentLobby;
    public string lastSteamError;

    // Steam's callbacks reach the handlers below; the game runs them each frame.
    public void Awake()
    {
        Callback<LobbyCreated_t>.Create(OnLobbyCreated);
        Callback<LobbyDataUpdate_t>.Create(OnLobbyDataUpdated);
        Callback<GameLobbyJoinRequested_t>.Create(OnGameLobbyJoinRequested);
    }
    public void Update() => SteamAPI.RunCallbacks();
    // Hosting reads the pending lobby settings as the player cap and asks Steam for a lobby of that size.
    public void HostLobby()
    {
        s_MAXPLAYERS = PendingLobbySettings.maxPlayers;
        SteamMatchmaking.CreateLobby(ELobbyType.k_ELobbyTypeFriendsOnly, s_MAXPLAYERS);
    }
    public void OnLobbyCreated(LobbyCreated_t callback) => _currentLobby = new CSteamID(callback.m_ulSteamIDLobby);
    public void OnLobbyEntered() { }
    // A lobby full on the count Steam last sent is turned down (joining one with room is not stood in for).
    public void OnGameLobbyJoinRequested(GameLobbyJoinRequested_t callback)
    {
        CSteamID lobby = callback.m_steamIDLobby;
        if (SteamMatchmaking.GetNumLobbyMembers(lobby) >= SteamMatchmaking.GetLobbyMemberLimit(lobby)) SteamError("The lobby is full.");
    }
    public void OnLobbyDataUpdated(LobbyDataUpdate_t callback) { }
    public void UpdateLobbyPlayerCountData() { }
    public void ChangeFromLobbyToGame() { }
    public void HandleEndSessionReturn(NetworkErrors errorType) { }
    public void SteamError(string text) => lastSteamError = text;
}
