/*
 * Carries Overtime's frames over the runner's own reliable data calls, with a NetworkEvents
 * component added to the runner's callbacks as the receiving side. Attach builds a persistent
 * holder object for that component, fills its empty event slots and registers it with the runner.
 * On the host it also makes sure client-to-server reliable data is allowed. A send looks up the
 * target PlayerRef and calls into the runner through stored native method pointers, marking the
 * diagnostics log before and after. Received segments are copied into a managed array and passed
 * to the deliver callback given at construction.
 */
using System;
using System.Reflection;
using Fusion;
using Il2CppInterop.Runtime;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using Overtime.Core;
using Overtime.Logic;
using UnityEngine;
using UnityEngine.Events;

namespace Overtime.Net;

// Reliable data rides the same connection Fusion's own game traffic uses.
internal sealed partial class ReliableChannel : IChannelTransport, IChannelTransportState
{
    private const string SendToPlayerField =
        "NativeMethodInfoPtr_SendReliableDataToPlayer_Public_Void_PlayerRef_ReliableKey_Il2CppStructArray_1_Byte_0";
    private const string SendToServerField =
        "NativeMethodInfoPtr_SendReliableDataToServer_Public_Void_ReliableKey_Il2CppStructArray_1_Byte_0";

    /// <summary>
    /// Release clears this only while it still points at this instance, so releasing an older
    /// channel does not unpublish a newer one.
    /// </summary>
    private static ReliableChannel? _live;
    private static IntPtr _sendToPlayer;
    private static IntPtr _sendToServer;

    private readonly Action<int, byte[], int, int> _deliver;
    private readonly ModuleLog _log;

    private NetworkRunner? _runner;
    private NetworkEvents? _events;
    private GameObject? _holder;

    public ReliableChannel(Action<int, byte[], int, int> deliver, ModuleLog log)
    {
        _deliver = deliver;
        _log = log;
    }

    public bool IsAttached => _runner != null && _events != null;

    /// <summary>
    /// The first failing condition wins, checked in order: detached, then shut down, then not
    /// running. Null means the runner looks usable.
    /// </summary>
    public string? WhyNotLive => !IsAttached ? "the channel is not attached to a runner"
        : _runner!.IsShutdown ? "the runner is shut down"
        : !_runner.IsRunning ? "the runner is not running"
        : null;

    public bool Attach(NetworkRunner runner)
    {
        if (runner == null)
        {
            return false;
        }

        // Compares native pointers, so the same runner seen through a different wrapper object is
        // still recognised and nothing is rebuilt.
        if (IsAttached && _runner!.Pointer == runner.Pointer)
        {
            return true;
        }

        // Resolved before any teardown, so a failure here leaves an existing attachment in place.
        if (!ResolveSends())
        {
            return false;
        }

        // Removes any earlier attachment, possibly to another runner, before the new holder is
        // built.
        Detach();
        _holder = new GameObject("OvertimeChannel");
        // Keeps the holder, and so the callbacks, alive through the scene changes that follow
        // attach.
        UnityEngine.Object.DontDestroyOnLoad(_holder);
        _events = _holder.AddComponent<NetworkEvents>();
        // Runs before the component is registered with the runner, so every event slot that can be
        // filled is filled by then.
        FillEmptyEvents(_events);

        INetworkRunnerCallbacks? callbacks = _events.TryCast<INetworkRunnerCallbacks>();
        // On a failed cast the half-built holder is torn down and Attach reports failure.
        if (callbacks == null)
        {
            Detach();
            return false;
        }

        runner.AddCallbacks(new Il2CppReferenceArray<INetworkRunnerCallbacks>(new[] { callbacks }));
        _runner = runner;
        _live = this;
        if (runner.IsServer)
        {
            AllowClientToServer(runner);
        }
        _log.Verbose("reliable channel attached to the runner as player " + runner.LocalPlayer.PlayerId);
        return true;
    }

    // With client to server reliable off, a single hello from a guest gets its
    // connection dropped. Only the host's side ever reads those frames, and the config
    // is that side's, so widening it there is all the setting needs.
    private void AllowClientToServer(NetworkRunner runner)
    {
        NetworkConfiguration? network = runner.Config?.Network;
        if (network == null)
        {
            _log.Warning("the runner has no network configuration to read, so the client to server reliable mode is whatever the game set");
            return;
        }

        NetworkConfiguration.ReliableDataTransfers modes = network.ReliableDataTransferModes;
        // Already on: the current modes are only logged.
        if ((modes & NetworkConfiguration.ReliableDataTransfers.ClientToServer) != 0)
        {
            _log.Verbose("reliable data transfer modes are " + modes);
            return;
        }

        // ORs the flag in, keeping whatever other modes the game had set.
        network.ReliableDataTransferModes = modes | NetworkConfiguration.ReliableDataTransfers.ClientToServer;
        _log.Warning("the game's network config had client to server reliable data off (" + modes +
                     "); switched on for this session, or a guest's first hello would get it disconnected");
    }

    private void FillEmptyEvents(NetworkEvents events)
    {
        int filled = 0;
        foreach (PropertyInfo property in typeof(NetworkEvents).GetProperties(
                     BindingFlags.Public | BindingFlags.Instance))
        {
            // A property is filled only if it can be read and written, is a UnityEventBase type,
            // is currently null and has a parameterless constructor.
            if (!property.CanRead || !property.CanWrite ||
                !typeof(UnityEventBase).IsAssignableFrom(property.PropertyType) ||
                property.GetValue(events) != null ||
                property.PropertyType.GetConstructor(Type.EmptyTypes) == null)
            {
                continue;
            }

            property.SetValue(events, Activator.CreateInstance(property.PropertyType));
            filled++;
        }

        _log.Verbose("gave the callback forwarder " + filled + " empty events");
    }

    public void Detach()
    {
        // Callbacks are removed from the runner only when both the runner and the component exist.
        // Otherwise this only releases.
        if (_events != null && _runner != null)
        {
            _runner.RemoveCallbacks(new Il2CppReferenceArray<INetworkRunnerCallbacks>(new[]
                { _events.TryCast<INetworkRunnerCallbacks>()! }));
        }
        Release();
    }

    public void Release()
    {
        if (_holder != null)
        {
            // Unity defers Destroy to the end of the frame, but the references below are cleared
            // at once.
            UnityEngine.Object.Destroy(_holder);
        }
        _holder = null;
        _events = null;
        _runner = null;
        if (ReferenceEquals(_live, this))
        {
            _live = null;
        }
    }

    public bool SendToPlayer(int playerId, byte[] frame)
    {
        if (!IsAttached)
        {
            return false;
        }

        PlayerRef target = PlayerFor(playerId);
        // A lookup miss gives PlayerRef.None, which is not a real player, so nothing is sent and
        // false is returned.
        return target.IsRealPlayer && Send(target, frame);
    }

    public int Broadcast(byte[] frame)
    {
        if (!IsAttached)
        {
            return 0;
        }

        int sent = 0;
        foreach (PlayerRef player in GameRefs.ActivePlayers(_runner))
        {
            // Counts only sends that returned true. A host with three guests where one send fails
            // returns 2.
            if (player.IsRealPlayer && player != _runner!.LocalPlayer && Send(player, frame))
            {
                sent++;
            }
        }
        return sent;
    }

    private unsafe void Invoke(IntPtr method, IntPtr* args, byte[] frame, string to)
    {
        // FrameId reads byte 3 as the message id. A frame of three bytes or fewer shows "?".
        string records = "id=" + FrameId(frame) + " bytes=" + frame.Length + " to=" + to;
        Diagnostics.Marker("channel sending " + records);

        IntPtr exception = IntPtr.Zero;
        IL2CPP.il2cpp_runtime_invoke(method, IL2CPP.Il2CppObjectBaseToPtrNotNull(_runner!), (void**)args,
            ref exception);
        Diagnostics.Marker("channel sent " + records + (exception == IntPtr.Zero ? string.Empty : " (threw)"));
        // The after marker is written before any native exception is rethrown, so a throwing send
        // still leaves both markers.
        Il2CppException.RaiseExceptionIfNecessary(exception);
    }

    private static string FrameId(byte[] frame) =>
        frame.Length > 3 ? ((WireMessageId)frame[3]).ToString() : "?";

    private PlayerRef PlayerFor(int playerId)
    {
        PlayerRef local = _runner!.LocalPlayer;
        // This machine's own seat is matched before the active player list is searched.
        if (local.PlayerId == playerId)
        {
            return local;
        }

        foreach (PlayerRef player in GameRefs.ActivePlayers(_runner))
        {
            if (player.PlayerId == playerId)
            {
                return player;
            }
        }
        return PlayerRef.None;
    }

    private void Receive(PlayerRef sender, Il2CppSystem.ArraySegment<byte> data)
    {
        // The copy starts at index 0, so the deliver callback always gets offset 0 and the full
        // length.
        byte[] frame = Copy(data);
        _deliver(sender.PlayerId, frame, 0, frame.Length);
    }

    private static byte[] Copy(Il2CppSystem.ArraySegment<byte> segment)
    {
        Il2CppArrayBase<byte>? array = segment.Array;
        // A segment with no backing array delivers an empty frame.
        if (array == null)
        {
            return Array.Empty<byte>();
        }

        var copy = new byte[segment.Count];
        for (int i = 0; i < copy.Length; i++)
        {
            // Reads start at the segment's offset: a segment with Count 4 and Offset 10 copies
            // elements 10 through 13.
            copy[i] = array[segment.Offset + i];
        }
        return copy;
    }
}
