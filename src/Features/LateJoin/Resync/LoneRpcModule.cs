/*
 * This routes every RPC sent during one callback to a single player. ToOne stores the target and
 * runs the callback, and a prefix on NetworkRunner.SendRpc retargets each outgoing message and
 * counts it. The target is cleared in a finally block, so RPCs sent outside the callback keep
 * their own targets.
 */
using System;
using Fusion;
using HarmonyLib;
using Overtime.Core;

namespace Overtime.Features.LateJoin.Resync;

internal sealed class LoneRpcModule : ModuleBase
{
    private static LoneRpcModule? _live;
    private static PlayerRef? _target;
    private static int _sent;

    public LoneRpcModule() : base("LoneRpc") { }

    protected override System.Collections.Generic.IEnumerable<Type> PatchTypes => new[] { typeof(SendRpcPatch) };

    internal static bool Sending => _target != null;

    protected override void Apply() => _live = this;

    protected override void Revert()
    {
        _live = null;
        _target = null;
    }

    internal static int ToOne(PlayerRef player, Action send)
    {
        // Returns 0 without running the callback when the module is off, the callback is null,
        // this is not the host, or the player is not real.
        if (_live == null || send == null || !GameRefs.IsHost || !player.IsRealPlayer) return 0;
        _target = player;
        _sent = 0;
        try { send(); }
        finally { _target = null; }
        return _sent;
    }

    [HarmonyPatch(typeof(NetworkRunner), "SendRpc")]
    internal static class SendRpcPatch
    {
        private static unsafe void Prefix(SimulationMessage* message)
        {
            if (_target == null || (nuint)message == 0u) return;
            message->SetTarget(_target.Value);
            _sent++;
        }
    }
}
