using System;
using System.Collections.Generic;
using System.Diagnostics;
using Fusion;
using Overtime.Core;
using Overtime.Logic;
using UnityEngine;
using UnityObject = UnityEngine.Object;

namespace Overtime.Features.Doors;

/// <summary>
/// Shows the night's watchers outside their doors. A watcher steps to a new spot only while nobody is looking at
/// where it stands or where it goes, and it is gone once a player comes close.
///
/// Most bodies are stripped copies of the game's own models, shown on this screen alone. A figure is a shopper
/// the host spawns through Fusion, so it stands on every screen.
/// </summary>
internal sealed class DoorWatcherStage
{
    private const double CheckSeconds = 0.2;
    private const float HeadHeight = 1.5f;

    private readonly ModuleLog _log;
    private readonly HashSet<string> _told = new(StringComparer.Ordinal);
    private readonly Dictionary<string, Standing> _standing = new(StringComparer.Ordinal);
    private GameObject? _root;
    private double _nextCheck;
    private int _night = -1;

    public DoorWatcherStage(ModuleLog log) => _log = log;

    /// <summary>Whether the hittable belongs to a shopper stood outside as a figure.</summary>
    internal static bool IsSpawnedWatcher(Hittable hittable) => hittable != null && SpawnedHittables.Contains(hittable.Pointer);

    /// <summary>
    /// Puts the night's watchers outside their doors.
    /// </summary>
    public void Show(DoorWatcherState? state)
    {
        if (state == null) return;
        _night = state.Night;

        var wanted = new HashSet<string>(StringComparer.Ordinal);
        foreach (var watcher in state.Watchers)
        {
            wanted.Add(watcher.Door);
            if (!_standing.TryGetValue(watcher.Door, out var standing))
            {
                standing = new Standing();
                _standing[watcher.Door] = standing;
            }
            if (watcher.Body == WatcherBody.Figure)
            {
                // A figure has no local body, so only a change of kind or variant forces the old
                // shopper down.
                if (standing.Kind != watcher.Body || standing.Variant != watcher.Variant)
                {
                    Remove(standing);
                    standing.Kind = watcher.Body;
                    standing.Variant = watcher.Variant;
                }
                standing.Wanted = watcher;
                continue;
            }
            if (standing.Body == null || standing.Kind != watcher.Body || standing.Variant != watcher.Variant)
            {
                Remove(standing);
                standing.Body = Build(watcher.Body, watcher.Variant);
                standing.Kind = watcher.Body;
                standing.Variant = watcher.Variant;
                // A fresh body starts as never shown, so it waits until it may step before it
                // appears.
                standing.ShownStage = 0;
            }
            standing.Wanted = watcher;
        }
        // The keys are copied because removing entries while walking the dictionary would throw.
        var snapshot = new List<string>(_standing.Keys);
        foreach (var door in snapshot)
            if (!wanted.Contains(door))
            {
                Remove(_standing[door]);
                _standing.Remove(door);
            }
        // Zero forces the next Tick to check at once instead of waiting out the interval.
        _nextCheck = 0;
    }

    public void Tick()
    {
        if (_standing.Count == 0) return;
        var now = Stopwatch.GetTimestamp() / (double)Stopwatch.Frequency;
        if (now < _nextCheck) return;
        _nextCheck = now + CheckSeconds;

        // Either night counter may match, so a watcher set for the night keeps ticking whichever
        // of the two the game has moved on.
        if (GameRefs.CurrentNight != _night && GameRefs.SaveNight != _night) return;

        var camera = Camera.main;
        foreach (var standing in _standing.Values)
        {
            if (standing.Kind == WatcherBody.Figure && standing.Wanted != null)
            {
                if (GameRefs.IsHost) TickSpawned(standing, camera);
                continue;
            }
            if (standing.Body == null || standing.Wanted == null) continue;
            var watcher = standing.Wanted;
            var at = new Vector3(watcher.At.X, watcher.At.Y, watcher.At.Z);

            // somebody close by sends the watcher away; otherwise it steps to its stage while nobody sees it
            if (standing.GoneAtStage != watcher.Stage)
            {
                // ShownStage 0 means nothing has been placed yet, so a body still parked off is
                // never sent away.
                if (standing.ShownStage > 0 && SomebodyNear(standing.Body.transform.position))
                {
                    // Going by the shown stage keeps the watcher hidden until Show asks for a
                    // different stage.
                    standing.GoneAtStage = standing.ShownStage;
                    standing.Body.SetActive(false);
                    _log.Verbose($"the watcher at {watcher.Door} is gone, somebody came too close");
                }
                else if (standing.ShownStage != watcher.Stage
                    && DoorWatcher.MayStep(standing.Body.activeSelf && Looking(camera, standing.Body.transform.position), Looking(camera, at))
                    && !SomebodyNear(at))
                {
                    standing.Body.transform.SetPositionAndRotation(at, Quaternion.Euler(0f, watcher.Yaw, 0f));
                    standing.Body.SetActive(true);
                    standing.ShownStage = watcher.Stage;
                    _log.Verbose($"the watcher at {watcher.Door} stands at stage {watcher.Stage}");
                }
            }
        }
    }

    /// <summary>
    /// The figure, moved by the host alone: it goes when somebody comes close, and is put at its next stage only while
    /// nobody is looking at either spot.
    /// </summary>
    private void TickSpawned(Standing standing, Camera? camera)
    {
        var watcher = standing.Wanted!;
        var at = new Vector3(watcher.At.X, watcher.At.Y, watcher.At.Z);
        // The figure stays away for the rest of the stage it left from; only a new stage from Show
        // can bring it back.
        if (standing.GoneAtStage == watcher.Stage) return;

        if (standing.Spawned != null && SomebodyNear(standing.Spawned.transform.position))
        {
            // Recording the shown stage rather than the wanted one means a stage that moved on
            // meanwhile still lets the figure return.
            standing.GoneAtStage = standing.ShownStage;
            Despawn(standing);
            _log.Verbose($"the person at {watcher.Door} is gone, somebody came too close");
            return;
        }
        if (standing.ShownStage == watcher.Stage) return;
        if (!DoorWatcher.MayStep(standing.Spawned != null && AnybodyLooking(camera, standing.Spawned.transform.position), AnybodyLooking(camera, at))) return;
        if (SomebodyNear(at)) return;

        // The old shopper is taken down before the new one goes up, so a failed spawn leaves
        // nobody standing and the next check tries again.
        Despawn(standing);
        if (Spawn(standing, at, watcher.Yaw))
        {
            // The stage only counts as shown once the spawn succeeds, so a failed spawn is retried
            // every check.
            standing.ShownStage = watcher.Stage;
            _log.Verbose($"the person at {watcher.Door} stands at stage {watcher.Stage}, on every screen");
        }
    }

    /// <summary>Whether anybody in the game is looking at the spot, the host's and every other player's screen alike.</summary>
    private static bool AnybodyLooking(Camera? camera, Vector3 feet)
    {
        if (Looking(camera, feet)) return true;

        var players = StoreManager.Instance == null ? null : StoreManager.Instance.playerMans;
        var head = feet + Vector3.up * HeadHeight;
        for (var i = 0; players != null && i < players.Count; i++)
        {
            var player = players[i];
            // The local player is skipped here since Looking already covered the host's own
            // camera.
            if (!GameRefs.IsLive(player) || player.Object == null || player.Object.HasInputAuthority) continue;
            var playerHead = player.transform.position + Vector3.up * HeadHeight;
            var delta = head - playerHead;
            // A hit within 0.3 m of the head is taken as the watcher's own spot, so the line still
            // counts as clear.
            bool clear = !Physics.Linecast(playerHead, head, out var hit, Physics.DefaultRaycastLayers, QueryTriggerInteraction.Ignore)
                || hit.distance >= delta.magnitude - 0.3f;
            if (DoorWatcher.OtherLooking(playerHead.x, playerHead.z, player.transform.forward.x, player.transform.forward.z, head.x, head.z, clear))
                return true;
        }
        return false;
    }

    /// <summary>
    /// Spawns one of the game's browsing shoppers at the door and holds it still there, on every screen.
    /// </summary>
    private bool Spawn(Standing standing, Vector3 at, float yaw)
    {
        var spawner = FusionNetworkManager.Instance;
        var browsing = StoreManager.Instance == null ? null : StoreManager.Instance.allBrowsingNpcs;
        // Math.Abs keeps a negative variant from giving a negative index; the same variant always
        // picks the same shopper.
        var shopper = browsing == null || browsing.Count == 0 ? null : browsing[Math.Abs(standing.Variant) % browsing.Count];
        var prefab = shopper == null ? null : shopper.GetComponent<NetworkObject>();
        if (spawner == null || prefab == null)
        {
            Once("the game has no shopper to send outside in this scene, so nobody stands there");
            return false;
        }

        // a door close to where the person stands would swing into the body
        foreach (var collider in Physics.OverlapSphere(at + Vector3.up, 1.2f, Physics.DefaultRaycastLayers, QueryTriggerInteraction.Collide))
        {
            if (collider != null && (collider.CompareTag("Door") || collider.CompareTag("EntryDoor")))
            {
                Once("a door is too close to where the person would stand, so they stay where they were");
                return false;
            }
        }

        var spawned = spawner.SpawnItem(prefab, at, Quaternion.Euler(0f, yaw, 0f), null);
        var npc = spawned == null ? null : spawned.GetComponent<RegularBrowsingNPC>();
        if (npc == null)
        {
            // A spawned object without the shopper part is destroyed at once so nothing unheld is
            // left on every screen.
            if (spawned != null) spawner.DestroyItem(spawned.gameObject);
            Once("a shopper sent outside came up without its body, so nobody stands there");
            return false;
        }

        // left to run, the shopper's own start sends it wandering off
        npc.CancelInvoke("DelayedStart");
        if (npc.pathfinder != null)
        {
            npc.pathfinder.canMove = false;
            npc.pathfinder.enabled = false;
        }
        if (npc.seeker != null) npc.seeker.enabled = false;
        // left to physics, the body would slide off its spot
        var body = npc.GetComponent<Rigidbody>();
        if (body != null) body.isKinematic = true;

        // The pointer is recorded so IsSpawnedWatcher can recognise this shopper's hittable later.
        if (npc.hittable != null) SpawnedHittables.Add(npc.hittable.Pointer);
        standing.Spawned = spawned;
        return true;
    }

    private static void Despawn(Standing standing)
    {
        var spawned = standing?.Spawned;
        if (spawned == null) return;
        // The field is cleared before destroying so a second call does nothing.
        standing!.Spawned = null;

        var npc = spawned.GetComponent<RegularBrowsingNPC>();
        if (npc != null && npc.hittable != null) SpawnedHittables.Remove(npc.hittable.Pointer);

        // Only the host may destroy the network object; other screens just forget it.
        if (GameRefs.IsHost && FusionNetworkManager.Instance != null)
            FusionNetworkManager.Instance.DestroyItem(spawned.gameObject);
    }

    /// <summary>Puts every watcher away; the next call to Show builds them again for the new scene.</summary>
    public void SceneChanged()
    {
        foreach (var standing in _standing.Values) Remove(standing);
        _standing.Clear();
        // Spawned shoppers belong to the old scene, so their pointers are dropped with it.
        SpawnedHittables.Clear();
        // The root went with the old scene; the next Build makes a new one.
        _root = null;
        _night = -1;
    }

    /// <summary>
    /// Whether the player's own camera sees the spot: facing it, with nothing solid between the camera and the watcher's head.
    /// </summary>
    private static bool Looking(Camera? camera, Vector3 feet)
    {
        if (camera == null) return false;
        var eye = camera.transform.position;
        var head = feet + Vector3.up * HeadHeight;
        var delta = head - eye;
        var clear = !Physics.Linecast(eye, head, out var hit, Physics.DefaultRaycastLayers, QueryTriggerInteraction.Ignore)
            || hit.distance >= delta.magnitude - 0.3f;
        return DoorWatcher.Looking(Vector3.Angle(camera.transform.forward, delta), clear);
    }

    /// <summary>Whether the local camera or any player stands within four metres of the spot.</summary>
    private static bool SomebodyNear(Vector3 at)
    {
        var camera = Camera.main;
        if (camera != null && Flat(camera.transform.position, at) < DoorWatcher.VanishWithinMetres) return true;
        var players = StoreManager.Instance == null ? null : StoreManager.Instance.playerMans;
        if (players == null) return false;
        for (var i = 0; i < players.Count; i++)
        {
            var player = players[i];
            if (player != null && Flat(player.transform.position, at) < DoorWatcher.VanishWithinMetres) return true;
        }
        return false;
    }

    /// <summary>Distance ignoring height, so a watcher standing on a ledge above the player is not read as safely away.</summary>
    private static float Flat(Vector3 a, Vector3 b)
    {
        var dx = a.x - b.x;
        var dz = a.z - b.z;
        return Mathf.Sqrt(dx * dx + dz * dz);
    }

    /// <summary>
    /// Copies a body under a switched-off holder so nothing on it wakes, strips it down to its looks and parks it,
    /// switched off, under the root.
    /// </summary>
    private GameObject? Build(WatcherBody body, int variant)
    {
        var source = Source(body, variant);
        if (source == null) { Once($"the game has no {body} body to copy in this scene, so nothing stands outside"); return null; }

        var hold = new GameObject("Overtime watcher hold");
        // The holder is off before the copy is made, so no Awake or OnEnable on the copy runs.
        hold.SetActive(false);
        var copy = UnityObject.Instantiate(source, hold.transform);
        copy.name = "Overtime watcher";

        var stripped = Strip(copy);
        // Any leftover part could still act, so a copy that does not strip fully is thrown away
        // whole.
        if (stripped > 0)
        {
            UnityObject.Destroy(hold);
            Once($"a {body} copy kept {stripped} parts that would not come off, so it is not shown");
            return null;
        }

        // the copy stays where it is put and fires no animation events
        foreach (var animator in copy.GetComponentsInChildren<Animator>(true))
        {
            animator.applyRootMotion = false;
            animator.fireEvents = false;
        }
        // a copy with every renderer off gets them all switched on, so it can be seen
        var renderers = copy.GetComponentsInChildren<Renderer>(true);
        var drawn = false;
        // Only when every renderer is off are they switched on; a copy with some already on keeps
        // its own choice.
        foreach (var renderer in renderers) drawn |= renderer.enabled;
        if (!drawn) foreach (var renderer in renderers) renderer.enabled = true;

        Overtime.Core.LooksOnly.Untag(copy);
        // The copy is switched off before leaving the holder so it stays asleep until a step shows
        // it.
        copy.SetActive(false);
        copy.transform.SetParent(Root().transform, false);
        UnityObject.Destroy(hold);
        return copy;
    }

    /// <summary>
    /// One body's model, taken from the hunt's own list of monsters; any other body has nothing to copy.
    /// </summary>
    private static GameObject? Source(WatcherBody body, int variant)
    {
        if (body is WatcherBody.Closet or WatcherBody.Crawler)
        {
            var monsters = GameRefs.Hunt == null ? null : GameRefs.Hunt.monsterObjs;
            // Crawler is the first monster and Closet the second; a shorter list gives no body.
            var index = body == WatcherBody.Crawler ? 0 : 1;
            if (monsters != null && index < monsters.Length) return monsters[index];
            return null;
        }
        return null;
    }

    /// <summary>Takes every part off a copy that is not kept, and returns how many would not come off.</summary>
    private static int Strip(GameObject copy)
    {
        // Four passes let parts that others require come off once those are gone.
        for (var pass = 0; pass < 4; pass++)
        {
            var all = copy.GetComponentsInChildren<Component>(true);
            // Walking backwards removes children's parts before the ones they depend on.
            for (var i = all.Length - 1; i >= 0; i--)
            {
                var part = all[i];
                if (part != null && !Kept(part))
                    // the first pass takes the behaviours, the later ones whatever those held in place
                    if (pass > 0 || part.TryCast<MonoBehaviour>() != null)
                        UnityObject.DestroyImmediate(part);
            }
        }
        var left = 0;
        foreach (var part in copy.GetComponentsInChildren<Component>(true))
            if (part != null && !Kept(part)) left++;
        return left;
    }

    /// <summary>The parts that make a body and nothing that acts like one.</summary>
    private static bool Kept(Component part) => part.TryCast<Transform>() != null
        || part.TryCast<Animator>() != null
        || part.TryCast<SkinnedMeshRenderer>() != null
        || part.TryCast<MeshRenderer>() != null
        || part.TryCast<MeshFilter>() != null
        || part.TryCast<LODGroup>() != null
        || part.TryCast<Light>() != null;

    private static void Remove(Standing standing)
    {
        Despawn(standing);
        if (standing?.Body != null) UnityObject.Destroy(standing.Body);
        if (standing != null)
        {
            standing.Body = null;
            standing.ShownStage = 0;
            // Resetting both stages lets a rebuilt watcher appear fresh rather than staying gone.
            standing.GoneAtStage = 0;
        }
    }

    private GameObject Root()
    {
        if (_root == null)
        {
            _root = new GameObject("Overtime Watchers");
        }
        return _root;
    }

    private void Once(string message)
    {
        // Each message is logged once per distinct text, so a failure repeated every check does
        // not flood the log.
        if (_told.Add(message)) _log.Info(message);
    }

    /// <summary>The hittables of the shoppers stood outside as figures.</summary>
    private static readonly HashSet<IntPtr> SpawnedHittables = new();

    /// <summary>One door's watcher: what it is, what was asked for, and where it has been shown.</summary>
    private sealed class Standing
    {
        /// <summary>The stripped copy shown for any body but a figure; null for a figure.</summary>
        public GameObject? Body;
        public WatcherBody Kind;
        public int Variant;
        /// <summary>The shopper stood outside for a figure; null while none stands.</summary>
        public NetworkObject? Spawned;
        public int ShownStage;
        public WatcherShown? Wanted;
        /// <summary>The stage the watcher was last seen leaving, so it is not put straight back.</summary>
        public int GoneAtStage;
    }
}
