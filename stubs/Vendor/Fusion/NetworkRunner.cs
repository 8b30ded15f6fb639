// Stand-in for Photon Fusion's NetworkRunner on a single machine: a runner started as host, whose local player
// (player 1) is the server, or as a client of such a runner, on a seat the host adds. Other players are seats a host
// adds; nothing goes over a wire. The callbacks hear the scene loaded on the runner's first Update. Reliable data sent
// to the local player, to the server, or by a host to a client's seat reaches the receiving runner's callbacks on its
// next Update; data for any other seat is only announced through ReliableDataSent, as RPC messages are through
// RpcSent. The two native send methods are registered so the plugin can call them through
// IL2CPP.il2cpp_runtime_invoke, with the IL2CPP argument layout: a value-type argument by address, a reference-type
// argument as the object's pointer.
using Il2CppInterop.Runtime;
using Il2CppInterop.Runtime.InteropTypes;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using UnityEngine;

namespace Fusion;

public class NetworkRunner : MonoBehaviour
{
    // Named as Il2CppInterop names the method-info fields of SendReliableDataToPlayer/ToServer.
    private static readonly IntPtr NativeMethodInfoPtr_SendReliableDataToPlayer_Public_Void_PlayerRef_ReliableKey_Il2CppStructArray_1_Byte_0;
    private static readonly IntPtr NativeMethodInfoPtr_SendReliableDataToServer_Public_Void_ReliableKey_Il2CppStructArray_1_Byte_0;

    private static readonly List<NetworkRunner> Running = new();

    private readonly List<INetworkRunnerCallbacks> _callbacks = new();
    private readonly List<PlayerRef> _players = new();
    private readonly Dictionary<PlayerRef, NetworkObject> _playerObjects = new();
    private readonly Queue<(PlayerRef Sender, ReliableKey Key, byte[] Data)> _inbox = new();
    private NetworkRunner _host;
    private bool _sceneLoading;

    static unsafe NetworkRunner()
    {
        NativeMethodInfoPtr_SendReliableDataToPlayer_Public_Void_PlayerRef_ReliableKey_Il2CppStructArray_1_Byte_0 =
            IL2CPP.RegisterNativeMethod((obj, args) =>
            {
                RunnerAt(obj).SendReliableDataToPlayer(*(PlayerRef*)args[0], *(ReliableKey*)args[1], ArrayAt((IntPtr)args[2]));
                return IntPtr.Zero;
            });
        NativeMethodInfoPtr_SendReliableDataToServer_Public_Void_ReliableKey_Il2CppStructArray_1_Byte_0 =
            IL2CPP.RegisterNativeMethod((obj, args) =>
            {
                RunnerAt(obj).SendReliableDataToServer(*(ReliableKey*)args[0], ArrayAt((IntPtr)args[1]));
                return IntPtr.Zero;
            });
    }

    /// <summary>The running runner (the last started), which the networked objects belong to.</summary>
    public static NetworkRunner Default
    {
        get { lock (Running) return Running.LastOrDefault(r => r != null); }
    }

    public bool IsRunning { get; private set; }
    public bool IsShutdown { get; private set; }
    public bool IsServer { get; private set; }
    public PlayerRef LocalPlayer { get; private set; }
    public NetworkProjectConfig Config => NetworkProjectConfig.Global;
    public SessionInfo SessionInfo => new(this);
    public int PlayerCount => _players.Count;

    /// <summary>The players in the session, the local one first; walked through an Il2Cpp-style enumerator.</summary>
    public Il2CppSystem.Collections.Generic.List<PlayerRef> ActivePlayers => new(_players);

    /// <summary>Raised for every reliable send: target, key, bytes.</summary>
    public event Action<PlayerRef, ReliableKey, byte[]> ReliableDataSent;

    /// <summary>Stand-in for StartGame in host mode: the local player is player 1 and the server.</summary>
    public void StartAsHost()
    {
        if (IsRunning) return;
        Begin(true, PlayerRef.FromEncoded(1));
    }

    /// <summary>Stand-in for StartGame in client mode: the local player is the seat the host's runner adds.</summary>
    public void StartAsClient(NetworkRunner host)
    {
        if (IsRunning) return;
        _host = host;
        Begin(false, host.AddPlayer());
        foreach (PlayerRef player in host._players) if (player != LocalPlayer) Join(player);
    }

    private void Begin(bool server, PlayerRef local)
    {
        IsRunning = true;
        IsShutdown = false;
        IsServer = server;
        LocalPlayer = local;
        _sceneLoading = true;
        lock (Running) Running.Add(this);
        Join(LocalPlayer);
    }

    /// <summary>Seats another player (as a guest joining would), raising OnPlayerJoined; host-side stand-in helper.</summary>
    public PlayerRef AddPlayer()
    {
        int next = _players.Count == 0 ? 1 : _players.Max(p => p.PlayerId) + 1;
        PlayerRef player = PlayerRef.FromEncoded(next);
        Join(player);
        return player;
    }

    public void Shutdown(bool destroyGameObject = true, ShutdownReason shutdownReason = ShutdownReason.Ok)
    {
        if (!IsRunning) return;
        IsRunning = false;
        IsShutdown = true;
        lock (Running) Running.Remove(this);
        foreach (INetworkRunnerCallbacks callback in _callbacks.ToList()) callback.OnShutdown(this, shutdownReason);
        _players.Clear();
        _playerObjects.Clear();
        _inbox.Clear();
        // The host sees a client that shuts down leave.
        _host?.Disconnect(LocalPlayer);
        _host = null;
        if (destroyGameObject) Destroy(gameObject);
    }

    public void AddCallbacks(Il2CppReferenceArray<INetworkRunnerCallbacks> callbacks)
    {
        foreach (INetworkRunnerCallbacks callback in callbacks)
            if (callback != null && !_callbacks.Contains(callback)) _callbacks.Add(callback);
    }

    public void RemoveCallbacks(Il2CppReferenceArray<INetworkRunnerCallbacks> callbacks)
    {
        foreach (INetworkRunnerCallbacks callback in callbacks) _callbacks.Remove(callback);
    }

    /// <summary>The host drops a guest from the session; the local player cannot be disconnected.</summary>
    public void Disconnect(PlayerRef player, Il2CppStructArray<byte> token = null)
    {
        if (!IsServer || player == LocalPlayer || !_players.Remove(player)) return;
        _playerObjects.Remove(player);
        foreach (INetworkRunnerCallbacks callback in _callbacks.ToList()) callback.OnPlayerLeft(this, player);
    }

    public NetworkObject GetPlayerObject(PlayerRef player) =>
        _playerObjects.TryGetValue(player, out NetworkObject found) && found != null ? found : null;

    public void SetPlayerObject(PlayerRef player, NetworkObject networkObject)
    {
        if (networkObject == null) _playerObjects.Remove(player);
        else _playerObjects[player] = networkObject;
    }

    public bool TryFindObject(NetworkId objectId, out NetworkObject networkObject)
    {
        networkObject = NetworkObject.Find(objectId.Raw);
        if (networkObject != null && networkObject.Runner != this) networkObject = null;
        return networkObject != null;
    }

    /// <summary>Raised for every RPC message sent, with its target (None: everyone the RPC names).</summary>
    public event Action<SimulationMessage> RpcSent;

    /// <summary>Sends an RPC's message. There is no other machine, so it is only announced through RpcSent.</summary>
    public unsafe void SendRpc(SimulationMessage* message)
    {
        if (message == null) throw new ArgumentNullException(nameof(message));
        RpcSent?.Invoke(*message);
    }

    public void SendReliableDataToPlayer(PlayerRef player, ReliableKey key, byte[] data)
    {
        if (data == null) throw new ArgumentNullException(nameof(data));
        if (!IsRunning) throw new InvalidOperationException("the runner is not running");
        ReliableDataSent?.Invoke(player, key, (byte[])data.Clone());
        NetworkRunner to = player == LocalPlayer ? this : ClientOn(player);
        to?._inbox.Enqueue((LocalPlayer, key, (byte[])data.Clone()));
    }

    public void SendReliableDataToServer(ReliableKey key, byte[] data)
    {
        if (data == null) throw new ArgumentNullException(nameof(data));
        if (!IsRunning) throw new InvalidOperationException("the runner is not running");
        // On the host this runner is the server, so what is sent to the server arrives here.
        NetworkRunner server = _host ?? this;
        ReliableDataSent?.Invoke(server.LocalPlayer, key, (byte[])data.Clone());
        server._inbox.Enqueue((LocalPlayer, key, (byte[])data.Clone()));
    }

    // The scene the runner started in has loaded by its first frame; reliable data arrives a frame after it was sent,
    // as it would over the connection.
    private void Update()
    {
        if (_sceneLoading && IsRunning)
        {
            _sceneLoading = false;
            foreach (INetworkRunnerCallbacks callback in _callbacks.ToList()) callback.OnSceneLoadDone(this);
        }
        int count = _inbox.Count;
        for (int i = 0; i < count && IsRunning; i++)
        {
            var (sender, key, data) = _inbox.Dequeue();
            var segment = new Il2CppSystem.ArraySegment<byte>(new Il2CppStructArray<byte>(data));
            foreach (INetworkRunnerCallbacks callback in _callbacks.ToList()) callback.OnReliableDataReceived(this, sender, key, segment);
        }
    }

    private void OnDestroy()
    {
        if (IsRunning) Shutdown(false);
    }

    private void Join(PlayerRef player)
    {
        _players.Add(player);
        foreach (INetworkRunnerCallbacks callback in _callbacks.ToList()) callback.OnPlayerJoined(this, player);
    }

    private NetworkRunner ClientOn(PlayerRef player)
    {
        lock (Running) return Running.FirstOrDefault(r => r._host == this && r.LocalPlayer == player);
    }

    private static NetworkRunner RunnerAt(IntPtr pointer) =>
        Il2CppObjectBase.FromPointer<NetworkRunner>(pointer) ?? throw new NullReferenceException("no runner at " + pointer);

    private static Il2CppStructArray<byte> ArrayAt(IntPtr pointer) =>
        Il2CppObjectBase.FromPointer<Il2CppStructArray<byte>>(pointer) ?? throw new NullReferenceException("no byte array at " + pointer);
}
