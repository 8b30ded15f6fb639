// Stand-in for Photon Fusion's small value types the plugin uses: players, object ids, reliable keys, prefab ids,
// networked arrays and the simulation message an RPC is sent in.
namespace Fusion;

/// <summary>A seat in the session. Player ids count from 1; <see cref="None"/> (0) is no player.</summary>
public struct PlayerRef : IEquatable<PlayerRef>
{
    private int _encoded;

    public static PlayerRef None => default;
    public static PlayerRef FromEncoded(int encoded) => new() { _encoded = encoded };

    public int PlayerId => _encoded;
    public bool IsRealPlayer => _encoded > 0;

    public bool Equals(PlayerRef other) => _encoded == other._encoded;
    public override bool Equals(object obj) => obj is PlayerRef other && Equals(other);
    public override int GetHashCode() => _encoded;
    public static bool operator ==(PlayerRef a, PlayerRef b) => a._encoded == b._encoded;
    public static bool operator !=(PlayerRef a, PlayerRef b) => a._encoded != b._encoded;
    public override string ToString() => IsRealPlayer ? "[Player:" + _encoded + "]" : "[Player:None]";
}

/// <summary>A networked object's id within its runner; 0 is no object.</summary>
public struct NetworkId : IEquatable<NetworkId>
{
    public uint Raw;

    public bool Equals(NetworkId other) => Raw == other.Raw;
    public override bool Equals(object obj) => obj is NetworkId other && Equals(other);
    public override int GetHashCode() => (int)Raw;
    public override string ToString() => "[Id:" + Raw + "]";
}

/// <summary>A behaviour's id: its place among its object's networked behaviours.</summary>
public struct NetworkBehaviourId
{
    public int Behaviour;
}

/// <summary>The four ints that name a piece of reliable data.</summary>
public struct ReliableKey : IEquatable<ReliableKey>
{
    public int Key0, Key1, Key2, Key3;

    public bool Equals(ReliableKey other) => Key0 == other.Key0 && Key1 == other.Key1 && Key2 == other.Key2 && Key3 == other.Key3;
    public override bool Equals(object obj) => obj is ReliableKey other && Equals(other);
    public override int GetHashCode() => HashCode.Combine(Key0, Key1, Key2, Key3);
    public override string ToString() => $"[Key:{Key0},{Key1},{Key2},{Key3}]";
}

public struct NetworkObjectGuid : IEquatable<NetworkObjectGuid>
{
    public long RawGuidValue0, RawGuidValue1;

    public NetworkObjectGuid(long data0, long data1)
    {
        RawGuidValue0 = data0;
        RawGuidValue1 = data1;
    }

    public bool Equals(NetworkObjectGuid other) => RawGuidValue0 == other.RawGuidValue0 && RawGuidValue1 == other.RawGuidValue1;
    public override bool Equals(object obj) => obj is NetworkObjectGuid other && Equals(other);
    public override int GetHashCode() => HashCode.Combine(RawGuidValue0, RawGuidValue1);
}

/// <summary>A prefab's place in the prefab table; 0 is none.</summary>
public struct NetworkPrefabId
{
    public uint RawValue;

    public bool IsValid => RawValue != 0;
}

/// <summary>A fixed-length networked array; copies share the same slots.</summary>
public struct NetworkArray<T>
{
    private readonly T[] _items;

    public int Length => _items?.Length ?? 0;
    public T Get(int index) => _items[index];
    public void Set(int index, T value) => _items[index] = value;
}

/// <summary>The message an RPC goes out in; a sender may point it at one player before it leaves.</summary>
public struct SimulationMessage
{
    /// <summary>The one player the message goes to; None sends it to everyone the RPC names.</summary>
    public PlayerRef Target;

    public void SetTarget(PlayerRef target) => Target = target;
}

[Flags]
public enum SimulationBehaviourRuntimeFlags
{
    None = 0,
    Destroyed = 1,
}

public enum ShutdownReason
{
    Ok,
    Error,
    DisconnectedByPluginLogic,
}
