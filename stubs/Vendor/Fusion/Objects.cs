// Stand-in for Photon Fusion's networked objects and behaviours on one machine: every NetworkObject has an id from
// the moment it is made, belongs to the running runner, and the host holds state authority over all of them.
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using UnityEngine;

namespace Fusion;

public class SimulationBehaviour : MonoBehaviour
{
    public SimulationBehaviourRuntimeFlags Flags { get; set; }
}

public class NetworkBehaviour : SimulationBehaviour
{
    /// <summary>Set while an RPC method runs as the receiving end (the call is not sent again).</summary>
    public bool InvokeRpc { get; set; }

    /// <summary>The networked object this behaviour belongs to (on its own object or a parent).</summary>
    public NetworkObject Object => GetComponentInParent<NetworkObject>(true);

    public NetworkRunner Runner => Object?.Runner;

    public NetworkBehaviourId Id
    {
        get
        {
            NetworkObject owner = Object;
            return owner == null ? default : new NetworkBehaviourId { Behaviour = owner.IndexOf(this) };
        }
    }
}

public class NetworkObject : MonoBehaviour
{
    private static uint _lastId;
    private static readonly Dictionary<uint, WeakReference<NetworkObject>> ById = new();

    // Readonly, so a copy made by Instantiate gets an id of its own.
    private readonly uint _id;

    public NetworkObject()
    {
        lock (ById)
        {
            _id = ++_lastId;
            ById[_id] = new WeakReference<NetworkObject>(this);
        }
    }

    public NetworkId Id => new() { Raw = _id };

    /// <summary>The runner the object lives in: the running one.</summary>
    public NetworkRunner Runner => NetworkRunner.Default;

    /// <summary>The player whose input drives the object; None for objects nobody controls.</summary>
    public PlayerRef InputAuthority { get; set; }

    public bool IsValid => this != null && Runner != null && Runner.IsRunning;
    public bool HasStateAuthority => IsValid && Runner.IsServer;
    public bool HasInputAuthority => IsValid && InputAuthority.IsRealPlayer && InputAuthority == Runner.LocalPlayer;

    public Il2CppReferenceArray<NetworkBehaviour> NetworkedBehaviours =>
        new(GetComponentsInChildren<NetworkBehaviour>(true).ToArray());

    internal int IndexOf(NetworkBehaviour behaviour) => Array.IndexOf(GetComponentsInChildren<NetworkBehaviour>(true).ToArray(), behaviour);

    internal static NetworkObject Find(uint id)
    {
        lock (ById)
        {
            if (ById.TryGetValue(id, out var held) && held.TryGetTarget(out NetworkObject found) && found != null) return found;
            ById.Remove(id);
            return null;
        }
    }
}

/// <summary>What a runner calls on the callbacks handed to it with AddCallbacks.</summary>
public interface INetworkRunnerCallbacks
{
    void OnPlayerJoined(NetworkRunner runner, PlayerRef player);
    void OnPlayerLeft(NetworkRunner runner, PlayerRef player);
    void OnShutdown(NetworkRunner runner, ShutdownReason shutdownReason);
    void OnSceneLoadDone(NetworkRunner runner);
    void OnReliableDataReceived(NetworkRunner runner, PlayerRef player, ReliableKey key, Il2CppSystem.ArraySegment<byte> data);
}

/// <summary>
/// A component that forwards the runner's callbacks to UnityEvents. The events start empty (null) as on a
/// freshly added component; a callback whose event is null is not forwarded.
/// </summary>
public class NetworkEvents : Behaviour, INetworkRunnerCallbacks
{
    public class RunnerEvent : UnityEngine.Events.UnityEvent<NetworkRunner> { }
    public class PlayerEvent : UnityEngine.Events.UnityEvent<NetworkRunner, PlayerRef> { }
    public class ShutdownEvent : UnityEngine.Events.UnityEvent<NetworkRunner, ShutdownReason> { }

    public class ReliableDataEvent : UnityEngine.Events.UnityEventBase
    {
        public void Invoke(NetworkRunner runner, PlayerRef player, ReliableKey key, Il2CppSystem.ArraySegment<byte> data) =>
            InvokeAll(new object[] { runner, player, key, data });
    }

    public PlayerEvent PlayerJoined { get; set; }
    public PlayerEvent PlayerLeft { get; set; }
    public ShutdownEvent OnShutdown { get; set; }
    public RunnerEvent OnSceneLoadDone { get; set; }
    public ReliableDataEvent OnReliableData { get; set; }

    public void OnPlayerJoined(NetworkRunner runner, PlayerRef player) => PlayerJoined?.Invoke(runner, player);
    public void OnPlayerLeft(NetworkRunner runner, PlayerRef player) => PlayerLeft?.Invoke(runner, player);
    void INetworkRunnerCallbacks.OnShutdown(NetworkRunner runner, ShutdownReason shutdownReason) => OnShutdown?.Invoke(runner, shutdownReason);
    void INetworkRunnerCallbacks.OnSceneLoadDone(NetworkRunner runner) => OnSceneLoadDone?.Invoke(runner);

    public void OnReliableDataReceived(NetworkRunner runner, PlayerRef player, ReliableKey key, Il2CppSystem.ArraySegment<byte> data) =>
        OnReliableData?.Invoke(runner, player, key, data);
}
