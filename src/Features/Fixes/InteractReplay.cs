/*
 * Holds back an interact press made by a player whose Player_Object the runner does not have yet,
 * and plays it back once that object exists. Allow is the gate: it returns true to let a press go
 * on as usual, or queues it, starts the sweep and returns false. Sweep runs as a coroutine on
 * FusionNetworkManager while anything is queued. On each pass it hands the presses whose player
 * now has a Player_Object to Replay. Replay finds the target by its raw id, picks one of its
 * networked behaviours and sends that type's Rpc_Interact. _sweeping is shared by StartSweeping,
 * Sweep and Clear, so only one sweep runs at a time.
 */
using BepInEx.Unity.IL2CPP.Utils.Collections;
using Fusion;
using Overtime.Core;
using Overtime.Logic;
using UnityEngine;

namespace Overtime.Features.Fixes;

internal sealed class InteractReplay
{
    /// <summary>
    /// Goes up each time Replay reaches the dispatch step. It is only read for the log.
    /// </summary>
    public int Replayed { get; private set; }

    // A joiner gets the world as components before it gets its own Player_Object, and the
    // server's check says that object cannot be found yet, so a press made in that gap
    // used to do nothing at all. The press is kept instead, and played back once the
    // Player_Object is there. A press still waiting after LifetimeSeconds is dropped.
    private const double LifetimeSeconds = 8.0;
    /// <summary>
    /// Pause between passes. With the 8 second lifetime, a press can be looked at up to 8.0 / 0.2 =
    /// 40 times.
    /// </summary>
    private const float SweepSeconds = 0.2f;

    private readonly RetryQueue<PendingInteract> _queue = new(LifetimeSeconds, capacity: 32);
    private readonly ModuleLog _log = Log.For("Fixes");
    /// <summary>
    /// True while a sweep coroutine should be running. Clear sets it false, so a running sweep
    /// leaves its loop after its next wait.
    /// </summary>
    private bool _sweeping;

    /// <summary>
    /// The press goes on unchanged when the feature is off, the behaviour is null or has InvokeRpc
    /// unset, the runner or object is missing, the player is not real, or the player already has a
    /// Player_Object.
    /// </summary>
    public bool Allow(InteractKind kind, NetworkBehaviour behaviour, PlayerRef player)
    {
        if (!FixesModule.InteractRetryOn || behaviour == null || !behaviour.InvokeRpc)
        {
            return true;
        }

        NetworkRunner runner = behaviour.Runner;
        NetworkObject target = behaviour.Object;
        if (runner == null || target == null || !player.IsRealPlayer)
        {
            return true;
        }
        if (runner.GetPlayerObject(player) != null)
        {
            return true;
        }

        // Only raw ids and the behaviour index are kept, not the behaviour itself, so Replay looks
        // the object up again from the runner.
        _queue.Enqueue(new PendingInteract(kind, target.Id.Raw, player.PlayerId, behaviour.Id.Behaviour), Now);
        StartSweeping();
        // The held-back press is not let through by the server's check. Invoke raises the flag
        // again only for the played-back call.
        behaviour.InvokeRpc = false;
        return false;
    }

    public void Clear()
    {
        _queue.Clear();
        _sweeping = false;
    }

    /// <summary>
    /// Unscaled time, so a changed time scale does not stretch a press's lifetime.
    /// </summary>
    private static double Now => Time.unscaledTimeAsDouble;

    private void StartSweeping()
    {
        if (_sweeping)
        {
            return;
        }

        // With no manager, _sweeping stays false, and the next held-back press tries to start the
        // sweep again.
        FusionNetworkManager manager = FusionNetworkManager.Instance;
        if (manager == null)
        {
            return;
        }

        _sweeping = true;
        // WrapToIl2Cpp turns the managed iterator into one the IL2CPP StartCoroutine accepts.
        manager.StartCoroutine(Sweep().WrapToIl2Cpp());
    }

    private System.Collections.IEnumerator Sweep()
    {
        while (_sweeping && _queue.Count > 0)
        {
            yield return new WaitForSeconds(SweepSeconds);
            NetworkRunner runner = GameRefs.Runner;
            // Without a runner the session is gone, so every waiting press is dropped.
            if (runner == null)
            {
                _queue.Clear();
                break;
            }

            foreach (PendingInteract pending in _queue.TakeReady(item => IsReady(runner, item), Now))
            {
                Replay(runner, pending);
            }
        }
        _sweeping = false;
    }

    private static bool IsReady(NetworkRunner runner, PendingInteract pending)
    {
        return runner.GetPlayerObject(PlayerRef.FromEncoded(pending.PlayerId)) != null;
    }

    private void Replay(NetworkRunner runner, PendingInteract pending)
    {
        // The entry has already left the queue, so a target that vanished drops the press quietly.
        if (!runner.TryFindObject(new NetworkId { Raw = pending.TargetId }, out NetworkObject target)
            || target == null)
        {
            return;
        }

        var player = PlayerRef.FromEncoded(pending.PlayerId);
        Il2CppInterop.Runtime.InteropTypes.Arrays.Il2CppReferenceArray<NetworkBehaviour> behaviours = target.NetworkedBehaviours;
        var candidates = new System.Collections.Generic.List<ReplayCandidate>();
        // Nulls are skipped, but each candidate keeps its real index i, so behaviours[index] below
        // maps back to the same behaviour.
        for (int i = 0; behaviours != null && i < behaviours.Length; i++)
        {
            NetworkBehaviour behaviour = behaviours[i];
            if (behaviour != null)
            {
                // The flag records whether the behaviour sits on the networked object's own
                // GameObject rather than on a child.
                candidates.Add(new ReplayCandidate(i, KindOf(behaviour), behaviour.gameObject == target.gameObject));
            }
        }

        int index = ReplayTarget.Pick(candidates, pending);
        if (index < 0)
        {
            _log.Info($"nothing to play {pending} back to, it is gone");
            return;
        }
        NetworkBehaviour picked = behaviours[index];

        switch (pending.Kind)
        {
            case InteractKind.Vent:
                Invoke(picked.TryCast<Vent>(), each => each.Rpc_Interact(player));
                break;
            case InteractKind.Trash:
                Invoke(picked.TryCast<Trash>(), each => each.Rpc_Interact(player));
                break;
            case InteractKind.IdCard:
                Invoke(picked.TryCast<IDCard>(), each => each.Rpc_Interact(player));
                break;
            // GunCase and any other kind take this branch.
            default:
                Invoke(picked.TryCast<GunCase>(), each => each.Rpc_Interact(player));
                break;
        }

        Replayed++;
        _log.Info($"replayed {pending}, {Replayed} so far");
    }

    /// <summary>
    /// The first matching cast wins, with IDCard checked first. null means the behaviour is none of
    /// the four.
    /// </summary>
    private static InteractKind? KindOf(NetworkBehaviour behaviour)
    {
        if (behaviour.TryCast<IDCard>() != null)
        {
            return InteractKind.IdCard;
        }
        if (behaviour.TryCast<Vent>() != null)
        {
            return InteractKind.Vent;
        }
        if (behaviour.TryCast<Trash>() != null)
        {
            return InteractKind.Trash;
        }
        if (behaviour.TryCast<GunCase>() != null)
        {
            return InteractKind.GunCase;
        }
        return null;
    }

    /// <summary>
    /// A failed TryCast gives null, and then no RPC is sent.
    /// </summary>
    private static void Invoke<T>(T? behaviour, System.Action<T> call) where T : NetworkBehaviour
    {
        if (behaviour == null)
        {
            return;
        }

        // The server's own RPC check reads this flag and lets the call through when it is set.
        // It is set for one call only and always put back, so a normal press is still checked.
        behaviour.InvokeRpc = true;
        try
        {
            call(behaviour);
        }
        finally
        {
            behaviour.InvokeRpc = false;
        }
    }
}
