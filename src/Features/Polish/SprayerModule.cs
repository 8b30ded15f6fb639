/*
 * Gives the game's spray hose extra effects: it cleans decals and cobwebs, trips stun mines, makes
 * customers react, and puts out molotov fires and burning people. The hoser's side counts how long
 * each target stays in the stream and, once that is long enough, sends a SprayAsk to the host, or
 * decides directly when hosting or solo. Decide checks that the hoser holds the hose and could
 * reach the target, acts through network calls, then broadcasts a SprayDone that OnDone and Show
 * turn into local effects. Things cleaned without a network id are remembered by position for the
 * current night, cleared again every two seconds and replayed to guests who join later. Delayed
 * despawns and shrink fades share one per-frame callback that stays registered only while it has
 * work.
 */
using System;
using System.Collections.Generic;
using Fusion;
using UnityEngine;
using UnityEngine.Rendering.Universal;
using Overtime.Config;
using Overtime.Core;
using Overtime.Logic;
using Overtime.Net;
using HarmonyLib;

namespace Overtime.Features.Polish;

/// <summary>
/// Lets the water spray bottle clean up messes, trip stun mines, make customers react and put out fires.
/// </summary>
/// <remarks>
/// The host is the one who removes anything. A hoser asks; the host checks that they hold the
/// hose and stand where they could have hosed that thing, acts on it, and tells the other screens.
/// </remarks>
internal sealed partial class SprayerModule : ModuleBase
{
    /// <summary>
    /// Inventory holding index that Decide requires of the hoser; an ask from a player holding any
    /// other index is logged and dropped.
    /// </summary>
    private const int HoseId = 54;
    /// <summary>
    /// Default delay in seconds before Soon and TakeAway despawn something on the host.
    /// </summary>
    private const float DespawnAfter = 0.35f;
    /// <summary>
    /// Length of the shrink in Frame; it is also reused as the match radius for cobwebs in FindSoft
    /// and ApplyCleared.
    /// </summary>
    private const float FadeSeconds = 0.6f;
    /// <summary>
    /// Added to each decal's radius in FindSoft, and used as the distance within which a remembered
    /// scorch position still matches a decal.
    /// </summary>
    private const float DecalLift = 0.35f;
    private const double SoftEvery = 1.0;
    private const double ClearedEvery = 2.0;     // how often a reappearing item is looked for again
    private const string StoreLifeRoot = "Overtime Store Life";
    private const string DoorsRoot = "Overtime Doors";
    private const string DoorDirt = "Overtime door dirt";
    private const string FinaleHolder = "FinalSequenceNetworkHolder";
    private const string SplashClip = "Water Splash";
    private const string FireTag = "Fire";

    /// <summary>
    /// Static because the Harmony postfix is static; set in Apply and nulled in Revert, so the
    /// patch does nothing while the module is off.
    /// </summary>
    private static SprayerModule? _live;

    private readonly OvertimeConfig _config;
    private readonly ChannelModule _channel;
    /// <summary>
    /// Delegates built once in the constructor and handed to OvertimeDriver for adding and
    /// removing.
    /// </summary>
    private readonly Action _frame;
    private readonly Action _slow;
    private readonly SprayHold _hold = new();
    private readonly ShockGate _shock = new();
    private readonly SprayTalk _talk = new();

    // Host
    private readonly SendRate _rate = new(minimumGapSeconds: 0.2, burst: 8);

    // Client
    private readonly List<Soft> _soft = new();
    /// <summary>
    /// Positions of cleaned things that have no network id; cleared when the night changes and
    /// replayed to late-joining guests.
    /// </summary>
    private readonly List<(SprayKind Kind, Vec3 At)> _cleared = new();
    private double _softAt = double.NegativeInfinity;
    private double _clearedAt;
    /// <summary>
    /// Starts at -1, so the first CheckNight records the current night and empties the list unless
    /// the night is -1.
    /// </summary>
    private int _clearedNight = -1;

    /// <summary>
    /// Negative infinity makes the first OnFires call scan for fires at once.
    /// </summary>
    private double _firesAt = double.NegativeInfinity;

    private readonly List<FireSpot> _fires = new();
    // Fires already put out, whether by us or shown to us — forgotten when the session closes.
    private readonly HashSet<uint> _out = new();

    // Fade animation
    private readonly List<Fade> _fades = new();
    /// <summary>
    /// Actions with the realtime at which Frame runs them, each exactly once.
    /// </summary>
    private readonly List<(double At, Action Act)> _later = new();
    /// <summary>
    /// True while Frame is registered with OvertimeDriver, so StartFraming registers it only once.
    /// </summary>
    private bool _framing;

    // The splash, found in the game's own resources once.
    private AudioClip? _splash;
    private bool _lookedForSplash;
    /// <summary>
    /// Realtime of the last fire splash, used with SplashGap to throttle sounds.
    /// </summary>
    private double _splashAt = double.NegativeInfinity;
    private const double SplashGap = 0.30;       // a stream is not a new sound every frame of it

    // Messages that are logged only once.
    private readonly HashSet<string> _told = new(StringComparer.Ordinal);

    public SprayerModule(OvertimeConfig config, ChannelModule channel) : base("Sprayer")
    {
        _config = config;
        _channel = channel;
        _frame = Frame;
        _slow = Slow;
    }

    /// <summary>
    /// Read from the config on every use, so turning the option off takes effect without
    /// reapplying.
    /// </summary>
    private bool On => _config.GetBool("70 Polish", "Sprayer Cleans And Puts Out Fires");

    protected override IEnumerable<Type> PatchTypes => new[] { typeof(HosePatch) };

    protected override void Apply()
    {
        // Set before the handlers are registered, so the patch can reach this instance from the
        // first hose call.
        _live = this;
        _channel.Handle(WireMessageId.SprayAsk, OnAsk);
        _channel.Handle(WireMessageId.Spray, OnDone);
        _channel.GuestGreeted += OnGuestGreeted;
        _channel.SessionClosed += OnSessionClosed;
        OvertimeDriver.AddSlow(_slow);
    }

    protected override void Revert()
    {
        // Cleared first so the Harmony postfix stops forwarding while the rest is torn down.
        _live = null;
        OvertimeDriver.RemoveSlow(_slow);
        StopFraming();
        _channel.GuestGreeted -= OnGuestGreeted;
        _channel.SessionClosed -= OnSessionClosed;
        _channel.Forget(WireMessageId.SprayAsk);
        _channel.Forget(WireMessageId.Spray);
    }

    /// <summary>Forgets everything kept for the session that just closed.</summary>
    private void OnSessionClosed()
    {
        // Throttles, reaction memory, remembered positions, pending actions and the set of doused
        // fires all belong to one session and are reset together.
        _rate.Clear();
        _shock.Clear();
        _talk.Clear();
        _cleared.Clear();
        _later.Clear();
        _out.Clear();
        _fires.Clear();
    }

    // --- fires in the stream --------------------------------------------

    /// <summary>Asks about every fire the stream reaches that is not already out.</summary>
    private void OnFires(Vec3 eye, Vec3 along, float length, double counted, double now)
    {
        // Rescans the scene at most once a second; in between, the cached list is checked against
        // the stream and the _out set.
        if (now - _firesAt > 1.0) { _firesAt = now; FindFires(_fires); }
        foreach (var spot in _fires)
        {
            if (spot.Object == null || _out.Contains(spot.Id)) continue;
            if (!SprayRules.OnFire(eye, along, length, spot.Centre, spot.Reach)) continue;
            InStream(SprayKind.FireField, spot.Id, spot.Centre, spot.Reach, counted, now);
        }
    }

    /// <summary>
    /// Counts how long one thing has been in the stream, and asks the host once it has been long enough.
    /// </summary>
    private void InStream(SprayKind kind, uint id, Vec3 at, float size, double counted, double now)
    {
        // A target with no network id is told apart by a spot derived from its position; one with
        // an id uses spot 0.
        int spot = id == 0 ? SprayHold.Spot(at) : 0;
        // SprayHold returns true only once the target has stayed in the stream for the kind- and
        // size-dependent hold time.
        if (!_hold.InStream(kind, id, spot, SprayRules.HoldSeconds(kind, size), counted, now))
            return;
        var ask = new SprayAsk(kind, id, at, _hold.Burst);
        // The host or a solo player rules on its own ask directly, as if it had arrived over the
        // network.
        if (GameRefs.IsHost || GameRefs.IsSolo) Decide(GameRefs.LocalPlayerId, ask);
        else _channel.SendToServer(WireMessageId.SprayAsk, ask.Encode());
    }

    // --- soft decals and scene fixtures ---------------------------------

    /// <summary>Lists the decals and cobwebs that can be hosed away.</summary>
    private void FindSoft()
    {
        // Rebuilt from scratch on each call, so destroyed or hidden things drop out.
        _soft.Clear();

        var decals = UnityEngine.Object.FindObjectsByType<DecalProjector>(FindObjectsSortMode.None);
        if (decals is not null)
        {
            foreach (var decal in decals)
            {
                if (decal == null || !decal.enabled || !decal.gameObject.activeInHierarchy) continue;
                var kind = DecalKind(decal, out var id);
                if (kind == SprayKind.None) continue;
                var scale = decal.transform.lossyScale;
                // Radius is half the larger of the scaled width and height, e.g. size (2, 1) and
                // scale (1.5, -1) give max(3, 1) = 3, so 1.5, plus DecalLift 0.35 = 1.85.
                float radius = 0.5f * Mathf.Max(decal.size.x * Mathf.Abs(scale.x), decal.size.y * Mathf.Abs(scale.y));
                _soft.Add(new Soft
                {
                    Object = decal.gameObject,
                    Kind = kind,
                    Id = id,
                    Centre = V(decal.transform.position),
                    Radius = radius + DecalLift,
                });
            }
        }

        var store = UnityEngine.GameObject.Find(StoreLifeRoot);
        if (store != null)
        {
            for (int i = 0; i < store.transform.childCount; i++)
            {
                var child = store.transform.GetChild(i);
                // Only active direct children of the store root whose names contain "Cobweb"
                // count.
                if (child == null || !child.gameObject.activeSelf || !child.name.Contains("Cobweb", StringComparison.Ordinal)) continue;
                _soft.Add(new Soft { Object = child.gameObject, Kind = SprayKind.OvertimeMess, Centre = V(child.position), Radius = FadeSeconds });
            }
        }
    }

    /// <summary>
    /// Checks run in order, so a decal under the Overtime roots is always a mess with id 0, never a
    /// scorch or graffiti; unmatched decals are None.
    /// </summary>
    private static SprayKind DecalKind(DecalProjector decal, out uint id)
    {
        id = 0;
        var parent = decal.transform.parent;
        if (decal.gameObject.name == DoorDirt || IsUnder(decal.transform, StoreLifeRoot) || IsUnder(decal.transform, DoorsRoot))
            return SprayKind.OvertimeMess;
        var bound = decal.GetComponentInParent<NetworkObject>();
        if (parent != null && parent.name == "ExplosionDecalHolder")
        {
            // A scorch carries the id of its enclosing network object, or 0 if there is none,
            // which makes it a position-only record later.
            id = bound == null ? 0u : bound.Id.Raw;
            return SprayKind.Scorch;
        }
        if (bound != null && bound.gameObject.name.StartsWith("GraffitiNuisanceObject", StringComparison.Ordinal))
        {
            id = bound.Id.Raw;
            return SprayKind.Graffiti;
        }
        return SprayKind.None;
    }

    // --- the host decides what was cleaned ------------------------------

    private void OnAsk(int sender, byte[] payload)
    {
        // Only the host rules on asks; a guest that receives one ignores it.
        if (!GameRefs.IsHost) return;
        // The throttle is checked before decoding, so spam is dropped cheaply.
        if (!_rate.Allow(sender, UnityEngine.Time.unscaledTime))
        {
            Log.Verbose($"player {sender} is asking faster than a hose could");
            return;
        }
        // A payload that fails to decode is dropped silently.
        if (SprayAsk.TryDecode(payload, out var ask)) Decide(sender, ask);
    }

    /// <summary>The host's say: act on it, if this hoser was here to do it.</summary>
    private void Decide(int sender, SprayAsk ask)
    {
        if (!On) return;  // the option is off here; never say yes whatever a hoser sends
        var player = Player(sender);
        // The hoser must exist, be alive, have an inventory and be holding the hose; otherwise
        // nothing happens.
        if (player == null || player.dead || player.inventoryMan == null || player.inventoryMan.holdingIndex != HoseId)
        {
            Log.Verbose($"player {sender} asked about {ask.Kind} without a hose in hand");
            return;
        }
        var found = Find(ask.Id);
        // For a network object the host uses its current position rather than the hoser's report;
        // for id 0 or an object not found, the reported point stands.
        var target = ask.Id != 0 && found != null ? V(found.transform.position) : ask.At;
        if (ask.Kind == SprayKind.BurningPlayer)
        {
            // For a burning player the id is a player id, and that player's position becomes the
            // target.
            var burning = Player((int)ask.Id);
            target = burning == null ? ask.At : V(burning.transform.position);
        }
        // The hoser's position and facing must plausibly reach the target, or the ask is refused.
        if (!SprayRules.HostBelieves(V(player.transform.position), V(player.transform.forward), target))
        {
            Log.Verbose($"player {sender} is not where they could hose {ask.Kind} at {target}");
            return;
        }
        // -1 means no reaction line; only the Person case sets it.
        short line = -1;
        // Each case either returns or jumps with goto to the shared block that records, broadcasts
        // and shows; any kind not listed does nothing.
        switch (ask.Kind)
        {
            case SprayKind.FireField:
                // A fire is put out through PutOut, which broadcasts per spot itself, so it skips
                // the shared block.
                if (found != null && IsFireField(found.gameObject)) PutOut(sender, found);
                return;
            case SprayKind.BurningPerson:
            {
                var hittable = found == null ? null : found.GetComponentInChildren<Hittable>();
                if (hittable == null || hittable.fireObj == null || !hittable.fireObj.activeSelf) return;
                // Resetting timeOnFire to -0.5 ends the burn for that person.
                hittable.timeOnFire = -0.5f;
                goto case SprayKind.StoreCobweb;
            }
            case SprayKind.BurningPlayer:
            {
                var partner = Player((int)ask.Id);
                if (partner == null || (!partner.onFire && !Burning(partner))) return;
                goto case SprayKind.StoreCobweb;
            }
            case SprayKind.SpunCobweb:
                // Cobwebs under the finale holder are left alone; others are despawned 0.7 seconds
                // later and shown fading meanwhile.
                if (found == null || UnderFinale(found.transform)) return;
                Soon(found.gameObject, 0.7f);
                goto case SprayKind.StoreCobweb;
            case SprayKind.Scorch:
                // Only a scorch whose object carries an Explosion is despawned; a scorch with id 0
                // still goes on to be recorded and shown.
                if (found != null && found.GetComponent<Explosion>() != null) Soon(found.gameObject, 0.7f);
                goto case SprayKind.StoreCobweb;
            case SprayKind.Graffiti:
                // The object must still be a graffiti nuisance object; EndGraffiti then ends it
                // one way or the other.
                if (found == null || !found.gameObject.name.StartsWith("GraffitiNuisanceObject", StringComparison.Ordinal)
                    || !EndGraffiti(found.gameObject)) return;
                goto case SprayKind.StoreCobweb;
            case SprayKind.StunMine:
                if (Shock(sender, player, found, ask.Burst)) goto case SprayKind.StoreCobweb;
                return;
            case SprayKind.Person:
                // React returns -1 when the customer will not react, which stops the broadcast.
                line = React(player, found);
                if (line < 0) return;
                goto case SprayKind.StoreCobweb;
            case SprayKind.StoreCobweb:
            case SprayKind.OvertimeMess:
            {
                // A burning player or a thing with an id is reported at the host's target;
                // anything else at the point the hoser reported.
                var done = new SprayDone(ask.Kind, ask.Id, ask.Kind == SprayKind.BurningPlayer ? target
                    : ask.Id != 0 ? target : ask.At, sender, line);
                Log.Info($"player {sender} hosed {ask.Kind}{(ask.Id != 0 ? " " + ask.Id : string.Empty)} at {done.At}");
                // A thing with no network id is remembered, so a guest who joins later is told about it too.
                if (SprayRules.LocalOnly(ask.Kind) || (ask.Kind == SprayKind.Scorch && ask.Id == 0)) Remember(done.Kind, done.At);
                // The host shows the result itself because OnDone ignores broadcasts on the host.
                _channel.Broadcast(WireMessageId.Spray, done.Encode());
                Show(done);
                return;
            }
        }
    }

    /// <summary>Out go the fire and every spot of the same fire; everyone is told.</summary>
    private void PutOut(int sender, NetworkObject found)
    {
        // A fire already in _out is ignored, so two asks for the same fire never double the
        // despawn.
        if (!_out.Add(found.Id.Raw)) return;
        var at = V(found.transform.position);
        var spots = new List<NetworkObject> { found };
        var all = new List<FireSpot>();
        // A fresh scan is used here instead of the cached _fires list, which only refreshes once a
        // second.
        FindFires(all);
        foreach (var spot in all)
        {
            // Every other burning spot close enough to count as the same fire goes out too, each
            // added to _out once.
            if (spot.Object == null || !SprayRules.SameFire(at, V(spot.Object.transform.position))) continue;
            if (_out.Add(spot.Id)) spots.Add(spot.Object);
        }
        var ids = new List<string>();
        foreach (var spot in spots)
        {
            var done = new SprayDone(SprayKind.FireField, spot.Id.Raw, V(spot.transform.position), sender, -1);
            _channel.Broadcast(WireMessageId.Spray, done.Encode());
            Show(done);
            // Each spot is broadcast and shown before its despawn is queued, so screens can douse
            // it before it disappears.
            TakeAway(spot);
            ids.Add(spot.Id.Raw.ToString(System.Globalization.CultureInfo.InvariantCulture));
        }
        Log.Info($"the fire at {at} went out: player {sender} hosed it, doused on every Overtime screen, and the host takes {(spots.Count == 1 ? "its molotov" : "its " + spots.Count + " molotovs")} away ({string.Join(", ", ids)})");
    }

    /// <summary>
    /// Despawns a fire a moment from now, and warns if it is still there half a second after.
    /// </summary>
    private void TakeAway(NetworkObject fire)
    {
        // The id and object are captured now, because the fire may be gone by the time the delayed
        // action runs.
        var id = fire.Id.Raw;
        var thing = fire.gameObject;
        Later(DespawnAfter, () =>
        {
            // Skips the despawn if the object is already gone or this player stopped being host
            // during the delay.
            if (thing == null || !GameRefs.IsHost) return;
            FusionNetworkManager.Instance?.DestroyItem(thing);
            // Half a second after the despawn, the id is looked up again and a warning is logged
            // if the fire still exists.
            Later(0.5f, () => { if (Find(id) != null) Log.Warning($"fire {id} is still there half a second after the host took it away"); });
        });
    }

    /// <summary>Ends the nuisance customer's visit that made this graffiti, or else despawns the graffiti.</summary>
    private bool EndGraffiti(GameObject graffiti)
    {
        // Finds the nuisance customer whose current nuisance object is this graffiti, compared by
        // Pointer.
        var customers = UnityEngine.Object.FindObjectsByType<NuisanceCustomer>(FindObjectsSortMode.None);
        if (customers is not null)
        {
            foreach (var customer in customers)
            {
                if (customer == null || !customer.beingANuisance || customer.curNuisanceObject == null) continue;
                if (customer.curNuisanceObject!.Pointer != graffiti.Pointer) continue;
                // Ending the nuisance and walking the customer out is preferred over removing the
                // graffiti directly.
                customer.Rpc_EndNuisance();
                customer.WalkOutOfStore();
                return true;
            }
        }
        FusionNetworkManager.Instance?.DestroyItem(graffiti);
        // Returns true in both branches, so graffiti that reached this point always counts as
        // hosed.
        return true;
    }

    /// <summary>Trips the stun mine that was hosed and spawns its stun wave at the hoser.</summary>
    private bool Shock(int sender, PlayerManager holder, NetworkObject? found, int burst)
    {
        var mine = found == null ? null : found.GetComponentInChildren<StunMine>(true);
        // The mine must be live and not caught, and the shock throttle must allow this hoser and
        // burst, or nothing happens.
        if (mine == null || !Live(mine) || !_shock.Allow(sender, burst, UnityEngine.Time.unscaledTime)) return false;
        var pulse = mine.stunWave == null ? null : mine.stunWave.GetComponent<NetworkObject>();
        // The mine is trapped first, then its stun wave prefab is spawned at the hoser's feet, not
        // at the mine.
        mine.Trap();
        if (pulse != null) FusionNetworkManager.Instance?.SpawnItem(pulse, holder.transform.position, Quaternion.identity, null);
        return true;
    }

    /// <summary>A hosed customer turns to the hoser and picks a line to say, unless they are busy.</summary>
    private short React(PlayerManager holder, NetworkObject? found)
    {
        // Only a browsing customer with a dialogue component can react; anything else returns -1.
        var customer = found == null ? null : found.GetComponent<StoreBrowseBehaviour>();
        var dialogue = customer == null ? null : customer.dialogueInteractable;
        if (dialogue == null || !GameRefs.IsLive(customer)) return -1;
        var manager = StoreManager.Instance;
        // A hunt counts if either the store manager or the hunt object says one is running.
        bool inHunt = (manager != null && manager.inHunt) || (GameRefs.Hunt != null && GameRefs.Hunt!.huntInProgress);
        var till = TransactionManager.Instance;
        // A customer is at the till when the running transaction's NPC is this same object.
        bool atTill = till != null && till.transactionInProgress && till.curNpcScript != null
            && till.curNpcScript.Pointer == customer!.Pointer;
        // Customers with scripted or forced dialogue are reported as scripted so SprayTalk can
        // skip them.
        bool scripted = dialogue.nonCustomerDialogueInteractable || dialogue.replaceInitialDialogueWithForced || customer!.forceTalkAtVeryStart;
        // SprayTalk decides per network id whether this customer may react now; a refusal returns
        // -1.
        if (!_talk.MayReact(found!.Id.Raw, UnityEngine.Time.unscaledTime, inHunt, atTill, dialogue.interacting, scripted)) return -1;
        // The customer turns toward a point 1.5 units above the hoser's position.
        var eye = holder.transform.position + UnityEngine.Vector3.up * 1.5f;
        dialogue.Rpc_CMD_StartLerpLookAtTarget(eye);
        // The chosen line index travels in the SprayDone so every screen shows the same line.
        return (short)_talk.Pick(dialogue.dialogueId, SprayTalk.LineCount);
    }

    /// <summary>
    /// Despawns a thing on the host after a delay, doing nothing if it is gone or host status was
    /// lost.
    /// </summary>
    private void Soon(UnityEngine.GameObject? thing, float after = DespawnAfter)
    {
        Later(after, () =>
        {
            if (thing == null || !GameRefs.IsHost) return;
            FusionNetworkManager.Instance?.DestroyItem(thing);
        });
    }

    /// <summary>
    /// Only the host replays; each remembered position goes to the new guest with id 0, sender -1
    /// and no line.
    /// </summary>
    private void OnGuestGreeted(PlayerRef player)
    {
        if (!GameRefs.IsHost) return;
        foreach (var (kind, at) in _cleared)
        {
            // Sent only to the greeted player, so the others do not redo work.
            _channel.SendToPlayer(player, WireMessageId.Spray, new SprayDone(kind, 0, at, -1, -1).Encode());
        }
    }

    private void OnDone(int sender, byte[] payload)
    {
        // The host already showed the result when it decided, so its own broadcast is ignored
        // here.
        if (GameRefs.IsHost) return;
        if (!SprayDone.TryDecode(payload, out var done)) return;
        // Marking the fire out stops this screen's OnFires from asking about it again.
        if (done.Kind == SprayKind.FireField) _out.Add(done.Id);
        // Guests keep the same position records as the host, so Slow can clear things again on
        // their screens too.
        if (SprayRules.LocalOnly(done.Kind) || (done.Kind == SprayKind.Scorch && done.Id == 0)) Remember(done.Kind, done.At);
        Show(done);
    }

    /// <summary>What the host's decision means on this screen.</summary>
    private void Show(SprayDone done)
    {
        // Network lookup is skipped for id 0 and for a burning player, whose id is a player id.
        var found = done.Id == 0 || done.Kind == SprayKind.BurningPlayer ? null : Find(done.Id);
        switch (done.Kind)
        {
            case SprayKind.FireField:
                Douse(found);
                // Several spots of one fire shown within 0.3 seconds play one splash: spots at
                // 0.00 and 0.10 seconds give one sound, a third at 0.40 gives another.
                if (UnityEngine.Time.realtimeSinceStartupAsDouble - _splashAt > SplashGap)
                {
                    _splashAt = UnityEngine.Time.realtimeSinceStartupAsDouble;
                    Splash(done.At);
                }
                return;
            case SprayKind.BurningPerson:
                Splash(done.At);
                return;
            case SprayKind.BurningPlayer:
            {
                var local = ClientPlayer.Instance == null ? null : ClientPlayer.Instance.playerMan;
                // Only the screen of the player who was burning clears its own fire timer;
                // everyone hears the splash.
                if (local != null && GameRefs.LocalPlayerId == (int)done.Id) local.timeOnFire = -0.5f;
                Splash(done.At);
                return;
            }
            case SprayKind.SpunCobweb:
                if (found != null) FadeOut(found.gameObject, false);
                return;
            case SprayKind.Scorch:
                if (found != null)
                {
                    // The scorch decals are shrunk and then hidden, not destroyed, since the host
                    // may despawn the object itself.
                    foreach (var decal in found.GetComponentsInChildren<DecalProjector>()) FadeOut(decal.gameObject, false);
                }
                else ApplyCleared();
                return;
            case SprayKind.StoreCobweb:
            case SprayKind.OvertimeMess:
                ApplyCleared();
                return;
            case SprayKind.Person:
                Say(found, done.Line);
                return;
            // These had their whole effect through network calls on the host, so nothing is drawn
            // here.
            case SprayKind.Graffiti:
            case SprayKind.StunMine:
                return;
        }
    }

    /// <summary>Everything that goes when a fire goes out, on this screen only.</summary>
    private static void Douse(NetworkObject? fire)
    {
        // Works only on this screen; a missing object is skipped.
        if (fire == null) return;
        foreach (var zone in fire.GetComponentsInChildren<Collider>() ?? Array.Empty<Collider>())
        {
            // Disabling the fire-tagged colliders also keeps FindFires from listing this fire
            // again, since it needs an enabled zone.
            if (zone != null && zone.CompareTag(FireTag)) zone.enabled = false;
        }
        foreach (var pitch in fire.GetComponentsInChildren<ChangePitchPerLoop>() ?? Array.Empty<ChangePitchPerLoop>())
        {
            if (pitch != null) pitch.enabled = false;
        }
        foreach (var sound in fire.GetComponentsInChildren<AudioSource>() ?? Array.Empty<AudioSource>())
        {
            if (sound != null) sound.Stop();
        }
        foreach (var light in fire.GetComponentsInChildren<Light>() ?? Array.Empty<Light>())
        {
            if (light != null) light.enabled = false;
        }
        var particles = fire.GetComponentsInChildren<ParticleSystem>();
        if (particles is null) return;
        foreach (var item in particles)
        {
            if (item == null) continue;
            if (item.gameObject.name.Contains("Smoke", StringComparison.OrdinalIgnoreCase))
            {
                // The smoke is left behind to drift away and is cleaned up later.
                item.transform.SetParent(null, true);
                // Emission stops but live particles stay, and the detached smoke object is
                // destroyed five seconds later.
                item.Stop(true, ParticleSystemStopBehavior.StopEmitting);
                UnityEngine.Object.Destroy(item.gameObject, 5f);
            }
            else
            {
                // Other particles stop emitting in place and fade with their own lifetimes.
                item.Stop(true, ParticleSystemStopBehavior.StopEmitting);
            }
        }
    }

    /// <summary>Shows the reacting customer's line in the dialogue history.</summary>
    private void Say(NetworkObject? found, short line)
    {
        var customer = found == null ? null : found.GetComponent<StoreBrowseBehaviour>();
        var dialogue = customer == null ? null : customer.dialogueInteractable;
        // No reaction is written if the customer has no dialogue or no line was picked.
        if (dialogue == null || line < 0) return;
        // The line text comes from the game's misc text table under a key chosen by line index.
        var text = GameText.MiscRow("UI Text 4", SprayTalk.LineKey(line));
        var table = SpeakingManager.Instance;
        var speaker = table == null || string.IsNullOrEmpty(dialogue.dialogueId) ? null : table.GetDialogueText(dialogue.dialogueId, "Name", false);
        // Without a translated line the customer has already turned, so only a one-time note is
        // logged.
        if (string.IsNullOrEmpty(text) || MissingText.IsMissing(text))
        {
            Once("the reaction lines are not in this language's tables, so the customer only turns round");
            return;
        }
        // An unknown or untranslated speaker name is shown as "???".
        HistoryLines.Show(string.IsNullOrEmpty(speaker) || MissingText.IsMissing(speaker) ? "???" : speaker!, text);
    }

    /// <summary>Remembers where something was cleaned, until the night changes.</summary>
    private void Remember(SprayKind kind, Vec3 at)
    {
        // Stale records from an earlier night are dropped before the new one is compared.
        CheckNight();
        // A duplicate is found by where it is, not byte by byte.
        foreach (var (k, where) in _cleared)
        {
            var away = where - at;
            // A squared distance under 0.01 means within 0.1 units, so a spot hosed twice is
            // stored once.
            if (k == kind && away.Dot(away) < 0.01f) return;
        }
        _cleared.Add((kind, at));
    }

    /// <summary>Everything cleaned stands only for the night it was cleaned in.</summary>
    private void CheckNight()
    {
        int night = GameRefs.CurrentNight;
        // Nothing changes while the night number stays the same.
        if (night == _clearedNight) return;
        _clearedNight = night;
        _cleared.Clear();
    }

    /// <summary>Looks for what has come back, but not every frame.</summary>
    private void Slow()
    {
        // Cheap exit when nothing has been cleaned.
        if (_cleared.Count == 0) return;
        CheckNight();
        double now = UnityEngine.Time.realtimeSinceStartupAsDouble;
        // Runs at most every ClearedEvery seconds, e.g. calls at 10.0, 11.5 and 12.1 run at 10.0
        // and 12.1 only.
        if (now - _clearedAt < ClearedEvery) return;
        _clearedAt = now;
        ApplyCleared();
    }

    /// <summary>Removes what has been cleaned above and nothing else.</summary>
    private void ApplyCleared()
    {
        // The props only exist in the Game scene, so nothing is searched elsewhere.
        if (_cleared.Count == 0 || GameRefs.ActiveSceneName != "Game") return;

        var cob = StoreCobwebProp();
        var store = UnityEngine.GameObject.Find(StoreLifeRoot);
        var doors = UnityEngine.GameObject.Find(DoorsRoot);
        foreach (var (kind, at) in _cleared)
        {
            switch (kind)
            {
                case SprayKind.StoreCobweb:
                    // The store's own cobweb prop is hidden only if it is still active and near a
                    // remembered cobweb point.
                    if (cob != null && cob.gameObject.activeSelf && Near(cob.position, at, FadeSeconds))
                        cob.gameObject.SetActive(false);
                    break;
                case SprayKind.OvertimeMess:
                    // Mess may have come back under either Overtime root, so both are searched.
                    ClearUnder(store, at);
                    ClearUnder(doors, at);
                    break;
                case SprayKind.Scorch:
                {
                    var decals = UnityEngine.Object.FindObjectsByType<DecalProjector>(FindObjectsSortMode.None);
                    foreach (var decal in decals ?? Array.Empty<DecalProjector>())
                    {
                        if (decal == null || !decal.enabled) continue;
                        var parent = decal.transform.parent;
                        // A scorch that drifted further than DecalLift is not taken out again.
                        if (parent != null && parent.name == "ExplosionDecalHolder" && Near(decal.transform.position, at, DecalLift))
                            FadeOut(decal.gameObject, false);
                    }
                    break;
                }
            }
        }
    }

    /// <summary>Removes what came back under <paramref name="root"/> near <paramref name="at"/>.</summary>
    private void ClearUnder(UnityEngine.GameObject? root, Vec3 at)
    {
        // Only direct, active children within 0.35 units of the point are considered.
        if (root == null) return;
        for (int i = 0; i < root.transform.childCount; i++)
        {
            var child = root.transform.GetChild(i);
            if (child == null || !child.gameObject.activeSelf || !Near(child.position, at, 0.35f)) continue;
            // Only door dirt, decals and cobwebs are removed; other children near the point are
            // left alone.
            if (child.name != DoorDirt && child.GetComponent<DecalProjector>() == null
                && !child.name.Contains("Cobweb", StringComparison.Ordinal)) continue;
            // Things already shrinking are not queued again, and these are destroyed when the
            // shrink ends.
            if (!Fading(child.gameObject)) FadeOut(child.gameObject);
        }
    }

    /// <summary>Shrinks a decal to nothing and takes it out.</summary>
    private void FadeOut(UnityEngine.GameObject thing, bool destroy = true)
    {
        // A null object or one already fading is ignored.
        if (thing == null || Fading(thing)) return;
        var decal = thing.GetComponent<DecalProjector>();
        _fades.Add(new Fade
        {
            Object = thing,
            Decal = decal,
            From = decal != null ? decal.size : thing.transform.localScale,
            Start = UnityEngine.Time.realtimeSinceStartupAsDouble,
            Destroy = destroy,
        });
        StartFraming();
    }

    /// <summary>Nothing is shrunk twice at once.</summary>
    private bool Fading(UnityEngine.GameObject thing)
    {
        foreach (var fade in _fades)
            if (fade.Object != null && fade.Object!.Pointer == thing.Pointer) return true;
        return false;
    }

    /// <summary>Runs <paramref name="act"/> once, a moment from now.</summary>
    private void Later(float seconds, Action act)
    {
        // The deadline is in realtime, so it is not slowed by the game's time scale.
        _later.Add((UnityEngine.Time.realtimeSinceStartupAsDouble + seconds, act));
        StartFraming();
    }

    private void StartFraming()
    {
        // Registering twice would run Frame twice each frame.
        if (_framing) return;
        _framing = true;
        OvertimeDriver.Add(_frame);
    }

    private void StopFraming()
    {
        if (_framing) { _framing = false; OvertimeDriver.Remove(_frame); }
        // Running fades are dropped, leaving their objects at whatever size they had reached;
        // queued actions in _later stay.
        _fades.Clear();
    }

    private void Frame()
    {
        double now = UnityEngine.Time.realtimeSinceStartupAsDouble;
        // Runs backwards so removing an entry does not skip the next one.
        for (int i = _fades.Count - 1; i >= 0; i--)
        {
            var fade = _fades[i];
            if (fade.Object == null) { _fades.RemoveAt(i); continue; }
            // t runs from 1 to 0 over FadeSeconds: 0.3 seconds into a 0.6 second fade gives t =
            // 0.5, half the starting size.
            float t = 1f - UnityEngine.Mathf.Clamp01((float)((now - fade.Start) / FadeSeconds));
            // A decal keeps its projection depth; only its width and height shrink.
            if (fade.Decal != null) fade.Decal.size = new UnityEngine.Vector3(fade.From.x * t, fade.From.y * t, fade.From.z);
            else fade.Object.transform.localScale = fade.From * t;
            if (t <= 0f)
            {
                _fades.RemoveAt(i);
                // Destroy fades remove the object, the rest are deactivated so the game can still
                // find them.
                if (fade.Destroy) UnityEngine.Object.Destroy(fade.Object);
                else fade.Object.SetActive(false);
            }
        }
        // An action that queues another, as TakeAway does, appends it past the current index, so
        // it is not run in the same frame.
        for (int i = _later.Count - 1; i >= 0; i--)
        {
            if (now < _later[i].At) continue;
            var act = _later[i].Act;
            _later.RemoveAt(i);
            act();
        }
        // Stops running each frame once there is nothing left to do.
        if (_fades.Count == 0 && _later.Count == 0) { _framing = false; OvertimeDriver.Remove(_frame); }
    }

    /// <summary>The game's own water splash, played where the fire went out.</summary>
    private void Splash(Vec3 at)
    {
        // The clip is searched for once; if it is missing, later splashes return quietly.
        if (!_lookedForSplash)
        {
            _lookedForSplash = true;
            var clips = UnityEngine.Resources.FindObjectsOfTypeAll<AudioClip>();
            foreach (var clip in clips ?? Array.Empty<AudioClip>())
            {
                if (clip == null || clip.name != SplashClip) continue;
                _splash = clip;
                break;
            }
            if (_splash == null) Once("the game's water splash is not loaded, so a fire goes out without a sound");
        }
        if (_splash == null) return;
        // A throwaway object carries the sound at the spot where the fire went out.
        var carrier = new UnityEngine.GameObject("Overtime hose splash") { transform = { position = new UnityEngine.Vector3(at.X, at.Y, at.Z) } };
        var emitter = carrier.AddComponent<AudioSource>();
        emitter.clip = _splash;
        // Full 3D sound that fades linearly to silence at 25 units.
        emitter.spatialBlend = 1f;
        emitter.rolloffMode = AudioRolloffMode.Linear;
        emitter.maxDistance = 25f;
        var local = ClientPlayer.Instance == null ? null : ClientPlayer.Instance.playerMan;
        var js = local == null || local.thirdPersonMan == null ? null : local.thirdPersonMan.hoseSfx;
        // Uses the local hose sound's mixer group when there is one, so the splash follows the
        // same volume settings.
        if (js != null) emitter.outputAudioMixerGroup = js.outputAudioMixerGroup;
        emitter.Play();
        // The carrier lasts the clip's length plus 0.2 seconds, then it is destroyed.
        UnityEngine.Object.Destroy(carrier, _splash.length + 0.2f);
    }

    // --- lookups ----------------------------------------------------------

    private static bool IsFireField(UnityEngine.GameObject root)
    {
        // Burning molotov flames count; thrown ones still in flight do not.
        var name = root.name;
        return name.StartsWith("Molotov Flame", StringComparison.Ordinal)
            && !name.StartsWith("Molotov Flame Thrown", StringComparison.Ordinal);
    }

    /// <summary>Every burning molotov flame in the scene, once each, with its reach.</summary>
    private static void FindFires(List<FireSpot> into)
    {
        into.Clear();
        // Fires are found through their tag, then traced up to the network object that owns them.
        var tagged = UnityEngine.GameObject.FindGameObjectsWithTag(FireTag);
        if (tagged is null) return;
        foreach (var candidate in tagged)
        {
            var zone = candidate == null ? null : candidate.GetComponent<Collider>();
            var fire = zone == null || !zone.enabled ? null : candidate!.GetComponentInParent<NetworkObject>();
            // Zones that are missing or disabled, owners that are not flame fields, and owners
            // already listed are skipped, so each fire appears once.
            if (fire == null || !IsFireField(fire.gameObject) || Listed(into, fire.Id.Raw)) continue;
            var bounds = zone!.bounds;
            into.Add(new FireSpot
            {
                Object = fire,
                Id = fire.Id.Raw,
                Centre = V(bounds.center),
                Reach = Mathf.Max(bounds.extents.x, bounds.extents.z),
            });
        }
    }

    private static bool Listed(List<FireSpot> fires, uint id)
    {
        foreach (var fire in fires)
            if (fire.Id == id) return true;
        return false;
    }

    private static bool Burning(PlayerManager player)
    {
        var third = player.thirdPersonMan;
        return third != null && third.fireObj != null && third.fireObj.activeSelf;
    }

    private static bool Live(StunMine mine)
    {
        // A mine counts only if it is live on the network, active in the scene and not yet caught.
        return mine != null && GameRefs.IsLive(mine) && mine.gameObject.activeInHierarchy && !mine.caught;
    }

    private static bool UnderFinale(Transform thing) => IsUnder(thing, FinaleHolder);

    /// <summary>
    /// Checks the transform itself and then each parent up to the root by exact name.
    /// </summary>
    private static bool IsUnder(Transform? thing, string rootName)
    {
        while (thing != null)
        {
            if (thing.name == rootName) return true;
            thing = thing.parent;
        }
        return false;
    }

    private static Transform? StoreCobwebProp()
    {
        var store = UnityEngine.GameObject.Find("Store");
        // Only a direct child named "Cobweb" of the Store object counts.
        return store == null ? null : store.transform.Find("Cobweb");
    }

    private static NetworkObject? Find(uint id)
    {
        var runner = GameRefs.Runner;
        // Id 0 never resolves, and neither does any id while there is no runner.
        if (id == 0 || runner == null || !runner.TryFindObject(new NetworkId { Raw = id }, out var found)) return null;
        return found;
    }

    private static PlayerManager? Player(int playerId)
    {
        var players = StoreManager.Instance?.playerMans;
        if (players is null) return null;
        for (int i = 0; i < players.Count; i++)
        {
            var player = players[i];
            if (player == null || player.Object == null) continue;
            // Players are matched by the player id of their input authority.
            if (player.Object.InputAuthority.PlayerId == playerId) return player;
        }
        return null;
    }

    private static bool Near(UnityEngine.Vector3 position, Vec3 at, float within)
    {
        float x = position.x - at.X;
        float y = position.y - at.Y;
        float z = position.z - at.Z;
        // Compares squared distances, so a point exactly at the limit counts as near.
        return x * x + y * y + z * z <= within * within;
    }

    private static Vec3 V(UnityEngine.Vector3 v) => new(v.x, v.y, v.z);

    private void Once(string message)
    {
        // Each exact message is logged at most once for as long as this module exists.
        if (_told.Add(message)) Log.Info(message);
    }

    /// <summary>
    /// Runs after the game's own hose cleaning and passes the inventory to Sprayed while the module
    /// is live.
    /// </summary>
    [HarmonyPatch(typeof(InventoryManager), "CleanSpillHose")]
    private static class HosePatch
    {
        private static void Postfix(InventoryManager __instance)
        {
            _live?.Sprayed(__instance);
        }
    }

    /// <summary>
    /// A hoseable decal or cobweb, with its kind, network id or 0, centre and hit radius.
    /// </summary>
    private sealed class Soft
    {
        public UnityEngine.GameObject? Object;
        public SprayKind Kind;
        public uint Id;
        public Vec3 Centre;
        public float Radius;
    }

    /// <summary>
    /// A running shrink, holding the object's starting size, start time and whether it is destroyed
    /// or hidden at the end.
    /// </summary>
    private sealed class Fade
    {
        public UnityEngine.GameObject Object = null!;
        public DecalProjector? Decal;
        public UnityEngine.Vector3 From;
        public double Start;
        public bool Destroy;
    }

    /// <summary>
    /// A burning flame field with its network id, the centre of its fire zone and its horizontal
    /// reach.
    /// </summary>
    private sealed class FireSpot
    {
        public NetworkObject Object = null!;
        public uint Id;
        public Vec3 Centre;
        public float Reach;
    }
}
