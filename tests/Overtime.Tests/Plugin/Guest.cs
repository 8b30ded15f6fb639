using Fusion;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using Overtime.Host;
using Overtime.Logic;
using Steamworks;

namespace Overtime.Tests.Plugin;

/// <summary>
/// A guest with Overtime in the host's session: it joins the runner, says hello on the mod channel
/// and keeps every framed message the host sends it.
/// </summary>
internal sealed class Guest : IDisposable
{
    private static NetworkRunner Runner => StandInWorld.Runner;

    public Guest(PluginFixture plugin)
    {
        // A guest enters the host's Steam lobby, then joins its session.
        SteamMatchmaking.SetLobbyMember(Lobby, _steamId, true);
        Player = Runner.AddPlayer();
        Runner.ReliableDataSent += OnSent;
        var hello = new Hello(Overtime.Plugin.Version, plugin.Config.Hash(), false, ContentStamp.From(ContentHealth.Current));
        Say(WireMessageId.Hello, hello.Encode());
        Stage.Frames(3);
    }

    public PlayerRef Player { get; }

    private static CSteamID Lobby => ((PlatformManager_Steam)PlatformManager.Instance)._currentLobby;

    private static ulong _guests;

    private readonly CSteamID _steamId = new(76561190000000100UL + ++_guests);

    public List<WireMessage> Received { get; } = new();

    public void Say(WireMessageId id, byte[] payload)
    {
        byte[] frame = Wire.Encode(id, payload);
        UnityEngine.Object.FindObjectOfType<NetworkEvents>().OnReliableDataReceived(Runner, Player, default,
            new Il2CppSystem.ArraySegment<byte>(new Il2CppStructArray<byte>(frame)));
    }

    private void OnSent(PlayerRef to, ReliableKey key, byte[] frame)
    {
        if (to == Player && Wire.TryDecode(frame, out WireMessage message, out _)) Received.Add(message);
    }

    public void Dispose()
    {
        Runner.ReliableDataSent -= OnSent;
        Runner.Disconnect(Player);
        SteamMatchmaking.SetLobbyMember(Lobby, _steamId, false);
    }
}
