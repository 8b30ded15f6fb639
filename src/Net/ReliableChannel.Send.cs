using System;
using System.Reflection;
using Fusion;
using HarmonyLib;
using Il2CppInterop.Runtime.InteropTypes.Arrays;

namespace Overtime.Net;

internal sealed partial class ReliableChannel
{
    /// <summary>
    /// Reads the two native send pointers off the runner's interop fields, once; false when this
    /// build of the game does not have them.
    /// </summary>
    private bool ResolveSends()
    {
        if (_sendToPlayer != IntPtr.Zero && _sendToServer != IntPtr.Zero)
        {
            return true;
        }

        _sendToPlayer = NativePointer(SendToPlayerField);
        _sendToServer = NativePointer(SendToServerField);
        if (_sendToPlayer != IntPtr.Zero && _sendToServer != IntPtr.Zero)
        {
            return true;
        }

        _log.Warning("this build of the game has no native reliable send on the runner, so the channel stays off");
        return false;
    }

    private static IntPtr NativePointer(string field) =>
        typeof(NetworkRunner).GetField(field, BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static)
            ?.GetValue(null) is IntPtr pointer ? pointer : IntPtr.Zero;

    public bool SendToServer(byte[] frame)
    {
        if (!IsAttached)
        {
            return false;
        }

        return Call(_sendToServer, null, frame, "the host");
    }

    private bool Send(PlayerRef target, byte[] frame) => Call(_sendToPlayer, target, frame, "player " + target.PlayerId);

    /// <summary>
    /// One native send: a value argument goes by address and the byte array as its object
    /// pointer, the player first where there is one. A send that throws is logged and counts as
    /// not sent.
    /// </summary>
    private unsafe bool Call(IntPtr method, PlayerRef? target, byte[] frame, string to)
    {
        ReliableKey key = default;
        var data = new Il2CppStructArray<byte>(frame);
        PlayerRef player = target ?? PlayerRef.None;
        IntPtr* args = stackalloc IntPtr[3];
        int count = 0;
        if (target != null)
        {
            args[count++] = (IntPtr)(&player);
        }
        args[count++] = (IntPtr)(&key);
        args[count] = data.Pointer;
        try
        {
            Invoke(method, args, frame, to);
            return true;
        }
        catch (Exception ex)
        {
            _log.Warning("the reliable send to " + to + " failed: " + ex.Message);
            return false;
        }
    }

    /// <summary>Frames that reach this channel's own forwarder on its own runner are handed on.</summary>
    [HarmonyPatch(typeof(NetworkEvents), nameof(NetworkEvents.OnReliableDataReceived))]
    internal static class DeliveryPatch
    {
        private static void Postfix(NetworkEvents __instance, NetworkRunner runner, PlayerRef player,
            Il2CppSystem.ArraySegment<byte> data)
        {
            ReliableChannel? live = _live;
            if (live == null || live._events == null || live._runner == null || __instance == null || runner == null
                || __instance.Pointer != live._events.Pointer || runner.Pointer != live._runner.Pointer)
            {
                return;
            }

            live.Receive(player, data);
        }
    }
}
