/*
 * Wraps the reliable transport and the channel core into one module that the rest of Overtime uses
 * for its own messages. Apply builds a ReliableChannel that hands every received frame to the
 * core's Deliver. It also adds a slow tick that drives the core with real time, and publishes the
 * instance through the static Live. The Harmony postfixes use Live to turn the game's scene-load,
 * player-left and shutdown callbacks into OnSessionReady, OnPlayerLeft and OnSessionClosed.
 * Questions about guests are answered only on the host, by combining the runner's active players
 * with what the core recorded per peer. Revert undoes each of these steps.
 */
using System;
using System.Collections.Generic;
using Fusion;
using HarmonyLib;
using Overtime.Config;
using Overtime.Core;
using Overtime.Features.Polish;
using Overtime.Logic;

namespace Overtime.Net;

// The reliable path being up is judged on the machine, not by guessing from other
// machines.
internal sealed class ChannelModule : ModuleBase
{
    /// <summary>
    /// Set in Apply and cleared in Revert. The static postfixes do nothing while it is null, so
    /// game callbacks before Apply or after Revert are ignored.
    /// </summary>
    private static ChannelModule? _live;

    private readonly OvertimeConfig _config;
    private readonly ChannelCore _core;

    private ReliableChannel? _transport;
    private Action? _tick;
    /// <summary>
    /// Limits the switched-off warning to one per module instance, since OnSessionReady runs on
    /// every scene load and this flag is never reset.
    /// </summary>
    private bool _saidSwitchedOff;

    public ChannelModule(OvertimeConfig config, string modVersion)
        : base("Channel")
    {
        _config = config;
        // The core reads the config hash and the content stamp through delegates, so each call
        // sees the current values rather than those at construction.
        _core = new ChannelCore(modVersion, () => config.Hash(),
            () => ContentStamp.From(ContentHealth.Current), Say, config.SelfCheckOnLoad);
        _core.GuestGreeted += OnGuestGreeted;
        // Forwarded through a lambda, so the event's subscribers are looked up at the moment of
        // each greeting, including after Revert has set it to null.
        _core.HostGreeted += () => HostGreeted?.Invoke();
    }

    protected override IEnumerable<Type> PatchTypes => new[]
    {
        typeof(ReliableChannel.DeliveryPatch),
        typeof(SessionPatch),
        typeof(LeavePatch),
        typeof(ShutdownPatch),
    };

    public static ChannelModule? Live => _live;

    public ProbeResult Probe => _core.Probe;

    /// <summary>
    /// Reads Reliable only while the transport exists and still holds both a runner and an events
    /// component. After a detach or release it reads None.
    /// </summary>
    public ChannelKind Kind => _transport != null && _transport.IsAttached
        ? ChannelKind.Reliable : ChannelKind.None;

    public HashSet<int> MismatchedPeers => _core.MismatchedPeers;
    public HashSet<int> ContentMismatchedPeers => _core.ContentMismatchedPeers;

    public event Action<PlayerRef>? GuestGreeted;
    public event Action? HostGreeted;
    public event Action? SessionClosed;

    public void Handle(WireMessageId id, Action<int, byte[]> handler) => _core.Handle(id, handler);
    public void Forget(WireMessageId id) => _core.Forget(id);

    public bool SendToPlayer(PlayerRef player, WireMessageId id, byte[] payload)
        => player.IsRealPlayer && _core.SendToPlayer(player.PlayerId, id, payload);

    // The Fusion reference for a player id, or None when there is no such player.
    public static PlayerRef Peer(NetworkRunner? runner, int playerId) =>
        PlayerRefFor(runner, playerId);

    // Whether Overtime is knowingly on the other end of that seat. A side that
    // does not know, and a side that cannot be asked, both say no.
    public bool SaidHello(int playerId) => _core.GreetedPeers.Contains(playerId);

    public bool SendToServer(WireMessageId id, byte[] payload) => _core.SendToServer(id, payload);
    public int Broadcast(WireMessageId id, byte[] payload) => _core.Broadcast(id, payload);

    // Only the host knows who is in the session, so only the host ever says who is
    // being held.
    public string? WhyPackPeopleAreHeld()
    {
        List<int>? guests = Guests();
        // Null off the host. On the host, the core builds the reason from the guest ids and names
        // people through Gamertags.Of.
        return guests == null ? null : _core.WhyPackPeopleAreHeld(guests, Gamertags.Of);
    }

    public bool EveryGuestHasOvertime()
    {
        List<int>? guests = Guests();
        // Off the host there is no list, so the answer is true. On the host, a negative
        // WithoutOvertime result is taken as every guest having Overtime.
        return guests == null || _core.WithoutOvertime(guests) < 0;
    }

    public string? PackHoldNote()
    {
        List<int>? guests = Guests();
        if (guests == null)
        {
            return null;
        }

        PackHold? held = _core.PackHoldOn(guests);
        return held == null ? null : PackPeopleGate.HostNote(held, Gamertags.Of(held.PlayerId));
    }

    // Everyone in the session besides this machine, on the host and only there.
    private static List<int>? Guests()
    {
        NetworkRunner? runner = GameRefs.Runner;
        // Clients get null here, and each caller above turns that into its off-host answer.
        if (runner == null || !runner.IsServer)
        {
            return null;
        }

        var guests = new List<int>();
        foreach (PlayerRef player in GameRefs.ActivePlayers(runner))
        {
            // Skips non-real refs and this machine's own seat. On a host with two guests, the list
            // holds exactly those two ids.
            if (player.IsRealPlayer && player != runner.LocalPlayer)
            {
                guests.Add(player.PlayerId);
            }
        }

        return guests;
    }

    protected override void Apply()
    {
        _transport = new ReliableChannel((peer, data, offset, count) =>
            _core.Deliver(peer, data, offset, count), Log);

        // Real time since startup keeps advancing even when Unity's time scale is changed, so the
        // core's timing is not slowed by it.
        _tick = () => _core.Tick(UnityEngine.Time.realtimeSinceStartup);
        OvertimeDriver.AddSlow(_tick);
        _live = this;
    }

    protected override void Revert()
    {
        if (_tick != null)
        {
            OvertimeDriver.RemoveSlow(_tick);
            _tick = null;
        }

        // Detach removes the callbacks from the runner before the core is told that the session is
        // over.
        _transport?.Detach();
        _transport = null;
        _core.OnSessionClosed();
        // Clearing the events drops every outside subscriber, so a module that subscribed must
        // subscribe again after a fresh Apply.
        GuestGreeted = null;
        HostGreeted = null;
        SessionClosed = null;
        _live = null;
    }

    private void OnSessionReady(NetworkRunner? runner)
    {
        if (runner == null || _transport == null)
        {
            return;
        }

        // Read on every session ready, so a change to the setting takes effect at the next scene
        // load.
        if (!_config.GetBool("90 Advanced", "Mod Channel"))
        {
            // Detaches any transport left attached from an earlier scene and resets the core, so
            // nothing crosses while the channel is switched off.
            _transport.Detach();
            _core.OnSessionClosed();
            if (!_saidSwitchedOff)
            {
                _saidSwitchedOff = true;
                Log.Warning("the mod channel is switched off in the settings, so nothing of Overtime's crosses between machines");
            }
            return;
        }

        // Attach returns true at once for the same runner, so repeated scene loads in one session
        // do not rebuild the wiring.
        if (!_transport.Attach(runner))
        {
            _core.Fail("the reliable path could not be wired to the runner");
            return;
        }

        _core.OnSessionReady(_transport, runner.IsServer, runner.LocalPlayer.PlayerId,
            UnityEngine.Time.realtimeSinceStartup);
    }

    private void OnPlayerLeft(PlayerRef player)
    {
        if (player.IsRealPlayer)
        {
            _core.OnPlayerLeft(player.PlayerId);
        }
    }

    private void OnSessionClosed()
    {
        // On shutdown only Release runs. It destroys the holder and drops the references without
        // calling RemoveCallbacks on the runner.
        _transport?.Release();
        _core.OnSessionClosed();
        Gamertags.Clear();
        SessionClosed?.Invoke();
    }

    private void OnGuestGreeted(int playerId)
    {
        // The core reports a bare id. GuestGreeted is raised only if that id still maps to an
        // active player, so a guest who has since left is not announced.
        PlayerRef player = PlayerRefFor(GameRefs.Runner, playerId);
        if (player.IsRealPlayer)
        {
            GuestGreeted?.Invoke(player);
        }
    }

    /// <summary>
    /// Any level other than Error, Warning and Info goes to Verbose.
    /// </summary>
    private void Say(OvertimeLogLevel level, string message)
    {
        switch (level)
        {
            case OvertimeLogLevel.Error:
                Log.Error(message);
                break;
            case OvertimeLogLevel.Warning:
                Log.Warning(message);
                break;
            case OvertimeLogLevel.Info:
                Log.Info(message);
                break;
            default:
                Log.Verbose(message);
                break;
        }
    }

    /// <summary>
    /// Linear search over the active players. An id with no match yields PlayerRef.None.
    /// </summary>
    private static PlayerRef PlayerRefFor(NetworkRunner? runner, int playerId)
    {
        foreach (PlayerRef player in GameRefs.ActivePlayers(runner))
        {
            if (player.PlayerId == playerId)
            {
                return player;
            }
        }

        return PlayerRef.None;
    }

    /// <summary>
    /// The scene-load-done callback fires on every scene load, so OnSessionReady runs again each
    /// time within one session.
    /// </summary>
    [HarmonyPatch(typeof(FusionNetworkManager), nameof(FusionNetworkManager.OnSceneLoadDone))]
    internal static class SessionPatch
    {
        private static void Postfix(NetworkRunner runner) => _live?.OnSessionReady(runner);
    }

    [HarmonyPatch(typeof(FusionNetworkManager), nameof(FusionNetworkManager.OnPlayerLeft))]
    internal static class LeavePatch
    {
        private static void Postfix(PlayerRef player) => _live?.OnPlayerLeft(player);
    }

    [HarmonyPatch(typeof(FusionNetworkManager), nameof(FusionNetworkManager.OnShutdown))]
    internal static class ShutdownPatch
    {
        private static void Postfix() => _live?.OnSessionClosed();
    }
}
