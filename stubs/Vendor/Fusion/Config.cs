// Stand-in for Photon Fusion's project configuration: network and simulation settings and the prefab table.
namespace Fusion;

public class NetworkProjectConfig
{
    /// <summary>The project's configuration, which every runner reads.</summary>
    public static NetworkProjectConfig Global { get; set; } = new();

    public NetworkConfiguration Network { get; set; } = new();
    public SimulationConfig Simulation { get; set; } = new();
    public NetworkPrefabTable PrefabTable { get; set; } = new();
}

public class NetworkConfiguration
{
    [Flags]
    public enum ReliableDataTransfers
    {
        ClientToServer = 1,
        ClientToClientWithServerProxy = 2,
    }

    public ReliableDataTransfers ReliableDataTransferModes { get; set; }
}

public class SimulationConfig
{
    /// <summary>The most players a session admits.</summary>
    public int PlayerCount { get; set; } = 4;
}

/// <summary>The prefabs a session can spawn, found by guid; a host adds them.</summary>
public class NetworkPrefabTable
{
    private readonly List<(NetworkObjectGuid Guid, NetworkObject Prefab)> _prefabs = new();

    public NetworkPrefabId Add(NetworkObjectGuid guid, NetworkObject prefab)
    {
        _prefabs.Add((guid, prefab));
        return new NetworkPrefabId { RawValue = (uint)_prefabs.Count };
    }

    public NetworkPrefabId GetId(NetworkObjectGuid guid)
    {
        int index = _prefabs.FindIndex(p => p.Guid.Equals(guid));
        return new NetworkPrefabId { RawValue = (uint)(index + 1) };
    }

    public NetworkObject Load(NetworkPrefabId prefabId, bool isSynchronous) =>
        prefabId.IsValid && prefabId.RawValue <= _prefabs.Count ? _prefabs[(int)prefabId.RawValue - 1].Prefab : null;
}

public class SessionInfo
{
    private readonly NetworkRunner _runner;

    internal SessionInfo(NetworkRunner runner) => _runner = runner;

    public bool IsValid => _runner.IsRunning;
    public int PlayerCount => _runner.PlayerCount;
}
