/*
 * On the host, a slow tick looks once a second at the shrine and its bucket. It takes the bucket's
 * object index and counts active copies in the world and in players' inventories. It passes those
 * counts to MissionItemWatch, along with whether the shrine still needs filling. When the watch
 * decides anything but Nothing, the bucket is spawned again through FusionNetworkManager at the
 * decided position, and the watch is told. Harmony postfixes on pickup and pour feed the watch
 * between ticks. Start and Stop add and remove the tick, and Stop also resets the cached state. A
 * separate prefix strips the flashlight tag from objects without the flashlight script before the
 * store toggles flashlights.
 */
using Fusion;
using HarmonyLib;
using Overtime.Core;
using Overtime.Features.Polish;
using Overtime.Logic;
using UnityEngine;

namespace Overtime.Features.Fixes;

// The host watches the shrine's bucket and puts it back where it belongs when it goes
// missing while the shrine still needs it.
internal sealed class MissionItems
{
    private const double LookSeconds = 1.0;
    /// <summary>
    /// The same delegate instance goes to AddSlow and to RemoveSlow.
    /// </summary>
    private readonly System.Action _tick;

    private Shrine? _shrine;
    /// <summary>
    /// Time of the next look. 0 after Forget, so the next tick looks at once.
    /// </summary>
    private double _next;
    private bool _running;
    /// <summary>
    /// Makes the warning about 5 returns log once until Forget runs.
    /// </summary>
    private bool _toldCeiling;

    private readonly MissionItemWatch _watch = new();

    public MissionItems()
    {
        _tick = Tick;
    }

    /// <summary>
    /// Calling Start twice adds the tick only once.
    /// </summary>
    public void Start()
    {
        if (_running)
        {
            return;
        }
        _running = true;
        // One place per second for every feature that wants that. See OvertimeDriver.
        OvertimeDriver.AddSlow(_tick);
    }

    public void Stop()
    {
        if (!_running)
        {
            return;
        }
        _running = false;
        OvertimeDriver.RemoveSlow(_tick);
        Forget();
    }

    public void Forget()
    {
        _watch.Reset();
        _shrine = null;
        _next = 0;
        _toldCeiling = false;
    }

    private void Tick()
    {
        double now = Time.unscaledTimeAsDouble;
        // The tick keeps its own clock too. If it looks at 10.0, _next becomes 11.0, and a call at
        // 10.98 does nothing.
        if (now < _next)
        {
            return;
        }
        _next = now + LookSeconds;

        // _next has already moved, so a skipped tick still waits a full second.
        if (!FixesModule.MissionItemsBackOn
            || !GameRefs.IsHost || GameRefs.ActiveSceneName != "Game")
        {
            return;
        }

        Shrine? shrine = FindShrine();
        int id = BucketId(shrine);
        // -1 covers no live shrine, no filledBucket, or no PickupObject on it.
        if (id < 0)
        {
            return;
        }

        // at is the position of the last active copy found, or zero if none was found.
        int lying = InWorld(id, out Vector3 at);
        int held = Held(id);
        // An id of 0 or more means BucketId found a shrine, so shrine is not null here.
        MissionItemDecision decision = _watch.Look(Open(shrine!), lying, V(at), held, now);

        // Logged once, when the watch's return count first reaches 5.
        if (!_toldCeiling && _watch.Returned >= 5)
        {
            _toldCeiling = true;
            Log.Warning("the shrine's bucket came back 5 times tonight, so it is left alone now");
        }

        if (decision.Call == MissionItemCall.Nothing)
        {
            return;
        }
        // The watch works in Vec3, so the position is turned back into a Unity vector.
        var put = new UnityEngine.Vector3(decision.At.X, decision.At.Y, decision.At.Z);
        // The watch is told only when the spawn really returned an object.
        if (Spawn(shrine!, put))
        {
            _watch.CameBack();
            Log.Warning(decision.Call == MissionItemCall.PutBack
                ? $"the shrine's bucket was picked up but never reached anybody's hands, so it was put back where it was {decision.At}"
                : $"the shrine's bucket went from somebody's hands without being poured, so it is back where the game put it {decision.At}");
        }
    }

    // Puts the bucket back by hand, for the host only, and only when the shrine still needs
    // it and the bucket is neither lying about nor carried.
    public string RespawnByHand()
    {
        // Each refusal comes back as a message for the console. The checks run in order: host,
        // bucket, shrine open, lying about, carried.
        if (!GameRefs.IsHost)
        {
            return "only the host can put the bucket back";
        }

        Shrine? shrine = FindShrine();
        int id = BucketId(shrine);
        if (id < 0)
        {
            return "there is no shrine bucket in this night";
        }
        if (!Open(shrine!))
        {
            return "the shrine is already full, it needs no bucket";
        }
        if (InWorld(id, out Vector3 at) > 0)
        {
            return $"the bucket is still out there, at {V(at)}";
        }
        if (Held(id) > 0)
        {
            return "somebody is carrying the bucket";
        }

        // Unlike Tick, this uses the shrine's own spawn point, not a position from the watch.
        Transform? spawn = shrine!.filledBucketSpawnPoint;
        if (spawn == null || !Spawn(shrine, spawn.position))
        {
            return "the bucket could not be made again";
        }
        _watch.CameBack();
        Log.Warning("the shrine's bucket was put back by hand from the console");
        return "the bucket is back where the game first put it";
    }

    public void PickedUp(PickupObject pickup)
    {
        if (!FixesModule.MissionItemsBackOn || !GameRefs.IsHost || pickup == null)
        {
            return;
        }

        int id = BucketId(FindShrine());
        // Matched by object index against the shrine's filledBucket.
        if (id >= 0 && pickup.objectIndex == id)
        {
            _watch.PickedUp(V(pickup.transform.position));
            Log.Verbose($"the shrine's bucket was picked up at {V(pickup.transform.position)}");
        }
    }

    public void Poured()
    {
        if (GameRefs.IsHost)
        {
            // Only the time of the pour is passed on.
            _watch.Poured(Time.unscaledTimeAsDouble);
        }
    }

    // A pickup of the shrine's bucket is told to the watch, so a bucket in somebody's
    // hands is not taken for a lost one.
    [HarmonyPatch(typeof(PickupObject), nameof(PickupObject.Rpc_Interact))]
    internal static class PickupPatch
    {
        private static void Postfix(PickupObject __instance)
        {
            FixesModule.Missions.PickedUp(__instance);
        }
    }

    // A pour tells the watch the bucket was used.
    [HarmonyPatch(typeof(Shrine), nameof(Shrine.Rpc_FillUp))]
    internal static class PourPatch
    {
        private static void Postfix()
        {
            FixesModule.Missions.Poured();
        }
    }

    // Before the store toggles flashlights, an object tagged for the flashlight without the
    // flashlight script on it loses the tag.
    [HarmonyPatch(typeof(StoreManager), nameof(StoreManager.Rpc_FlashlightToggled))]
    internal static class FlashlightTagPatch
    {
        /// <summary>
        /// Names already warned about, so each name logs once. It is static, and Forget does not
        /// clear it.
        /// </summary>
        private static readonly System.Collections.Generic.HashSet<string> Told = new();

        private static void Prefix()
        {
            if (!FixesModule.FlashlightPickupGuardOn)
            {
                return;
            }

            Il2CppInterop.Runtime.InteropTypes.Arrays.Il2CppReferenceArray<GameObject>? visible = GameObject.FindGameObjectsWithTag("FlashlightVisible");
            for (int i = 0; visible != null && i < visible.Length; i++)
            {
                GameObject? obj = visible[i];
                if (obj == null)
                {
                    continue;
                }
                // Orphaned is given the tag and whether the FlashlightVisible script is present. A
                // false result leaves the object as it is.
                if (!CopyTags.Orphaned("FlashlightVisible", obj.GetComponent<FlashlightVisible>() != null))
                {
                    continue;
                }

                obj.tag = "Untagged";
                if (Told.Add(obj.name))
                {
                    Log.Warning($"{obj.name} was tagged for the flashlight with no flashlight script on it, which broke pickups for everybody. The tag is off it now");
                }
            }
        }
    }

    private Shrine? FindShrine()
    {
        // The cached shrine is kept while live, so FindObjectOfType runs only when it is lost.
        if (_shrine == null || !GameRefs.IsLive(_shrine))
        {
            _shrine = UnityEngine.Object.FindObjectOfType<Shrine>();
        }
        return GameRefs.IsLive(_shrine) ? _shrine : null;
    }

    private static int BucketId(Shrine? shrine)
    {
        PickupObject? bucket = shrine == null || shrine.filledBucket == null
            ? null : shrine.filledBucket.GetComponent<PickupObject>();
        return bucket == null ? -1 : bucket.objectIndex;
    }

    private static bool Open(Shrine shrine)
    {
        Il2CppInterop.Runtime.InteropTypes.Arrays.Il2CppReferenceArray<UnityEngine.GameObject>? pans = shrine.fillUpObjs;
        // With 3 fill-up objects, a fillAmount of 2 is open and 3 is full. A null array counts as
        // full.
        return pans != null && shrine.fillAmount < pans.Length;
    }

    // Counts the active copies of that object index in the world. The one the shrine
    // turned off is inactive and is not counted.
    private static int InWorld(int id, out Vector3 at)
    {
        at = Vector3.zero;
        int found = 0;
        foreach (PickupObject pickup in UnityEngine.Object.FindObjectsOfType<PickupObject>())
        {
            if (pickup != null && pickup.objectIndex == id && pickup.gameObject.activeInHierarchy)
            {
                at = pickup.transform.position;
                found++;
            }
        }
        return found;
    }

    // Counts the copies of that object index in the players' inventories.
    private static int Held(int id)
    {
        NetworkRunner? runner = GameRefs.Runner;
        int carried = 0;
        foreach (PlayerRef player in GameRefs.ActivePlayers(runner))
        {
            NetworkObject? role = runner!.GetPlayerObject(player);
            PlayerManager? man = role == null ? null : role.GetComponent<PlayerManager>();
            InventoryManager? inventory = man == null ? null : man.inventoryMan;
            Il2CppInterop.Runtime.InteropTypes.Arrays.Il2CppStructArray<int>? ids = inventory == null ? null : inventory.inventoryIds;
            for (int i = 0; ids != null && i < ids.Length; i++)
            {
                // Each inventory slot holding the id counts once, so one player with two such
                // slots adds 2.
                carried += ids[i] == id ? 1 : 0;
            }
        }
        return carried;
    }

    private static bool Spawn(Shrine shrine, Vector3 at)
    {
        FusionNetworkManager? manager = FusionNetworkManager.Instance;
        // The shrine's filledBucket object is what gets spawned again.
        NetworkObject? bucket = shrine.filledBucket == null
            ? null : shrine.filledBucket.GetComponent<NetworkObject>();
        if (manager == null || bucket == null)
        {
            return false;
        }
        return manager.SpawnItem(bucket, at, Quaternion.identity, null) != null;
    }

    /// <summary>
    /// Turns a Unity vector into the Vec3 the watch takes.
    /// </summary>
    private static Vec3 V(Vector3 v) => new(v.x, v.y, v.z);

    /// <summary>
    /// This static field is named Log and hides the Log type, so the type needs its full name here.
    /// </summary>
    private static readonly ModuleLog Log = Overtime.Core.Log.For("Fixes");
}
