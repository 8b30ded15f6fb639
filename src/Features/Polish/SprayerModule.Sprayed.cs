using Fusion;
using UnityEngine;
using Overtime.Core;
using Overtime.Logic;

namespace Overtime.Features.Polish;

internal sealed partial class SprayerModule
{
    /// <summary>
    /// One frame of the local player's hose: the stream runs from the camera along the view until
    /// it strikes something, and whatever it covers is counted towards asking the host.
    /// </summary>
    private void Sprayed(InventoryManager inventory)
    {
        if (!On || inventory == null || inventory.holdingIndex != HoseId) return;
        var local = ClientPlayer.Instance == null ? null : ClientPlayer.Instance.playerMan;
        // Every screen runs the hose of every player; only the local hoser's stream is read here.
        if (local == null || local.dead || local.inventoryMan == null || local.inventoryMan.Pointer != inventory.Pointer) return;
        if (GameRefs.ActiveSceneName != "Game") return;

        double now = UnityEngine.Time.realtimeSinceStartupAsDouble;
        double counted = _hold.Tick(now);

        var camera = Camera.main;
        var from = camera != null ? camera.transform.position : local.transform.position + UnityEngine.Vector3.up * 1.5f;
        var toward = (camera != null ? camera.transform.forward : local.transform.forward).normalized;

        // The stream stops at the nearest thing that is not the hoser.
        float length = SprayRules.Reach;
        var hits = Physics.RaycastAll(from, toward, SprayRules.Reach, ~0, QueryTriggerInteraction.Ignore);
        if (hits != null)
        {
            foreach (RaycastHit hit in hits)
                if (NotHoser(hit, local) && hit.distance < length) length = hit.distance;
        }

        var eye = V(from);
        var along = V(toward);
        var landed = eye + along * length;

        OnFires(eye, along, length, counted, now);

        if (now - _softAt >= SoftEvery) { _softAt = now; FindSoft(); }
        foreach (var soft in _soft)
        {
            if (soft.Object == null || !soft.Object.activeInHierarchy) continue;
            if (SprayRules.Covers(landed, soft.Centre, soft.Radius)) InStream(soft.Kind, soft.Id, soft.Centre, soft.Radius, counted, now);
        }

        var cob = StoreCobwebProp();
        if (cob != null && cob.gameObject.activeSelf && SprayRules.Covers(landed, V(cob.position), FadeSeconds))
            InStream(SprayKind.StoreCobweb, 0, V(cob.position), FadeSeconds, counted, now);

        if (hits == null) return;
        foreach (RaycastHit hit in hits)
        {
            if (NotHoser(hit, local) && hit.distance <= length) Struck(hit.collider, local, counted, now);
        }
    }

    /// <summary>What the stream struck: a burning player, a mine, a burning or plain customer, or a spun cobweb.</summary>
    private void Struck(Collider thing, PlayerManager local, double counted, double now)
    {
        var partner = thing.GetComponentInParent<PlayerManager>();
        if (partner != null)
        {
            // A player is hosed only to put them out; the id is their player id.
            if (partner.Object != null && (partner.onFire || Burning(partner)))
                InStream(SprayKind.BurningPlayer, (uint)partner.Object.InputAuthority.PlayerId, V(partner.transform.position), 0f, counted, now);
            return;
        }

        var bound = thing.GetComponentInParent<NetworkObject>();
        if (bound == null) return;
        var at = V(bound.transform.position);
        var mine = bound.GetComponentInChildren<StunMine>(true);
        if (mine != null)
        {
            if (Live(mine)) InStream(SprayKind.StunMine, bound.Id.Raw, at, 0f, counted, now);
            return;
        }
        var hittable = bound.GetComponentInChildren<Hittable>();
        if (hittable != null && hittable.fireObj != null && hittable.fireObj.activeSelf)
        {
            InStream(SprayKind.BurningPerson, bound.Id.Raw, at, 0f, counted, now);
            return;
        }
        if (bound.GetComponent<StoreBrowseBehaviour>() != null)
        {
            InStream(SprayKind.Person, bound.Id.Raw, at, 0f, counted, now);
            return;
        }
        if (bound.gameObject.name.Contains("Cobweb", System.StringComparison.Ordinal) && !UnderFinale(bound.transform))
            InStream(SprayKind.SpunCobweb, bound.Id.Raw, at, 0f, counted, now);
    }

    private static bool NotHoser(RaycastHit hit, PlayerManager local) =>
        hit.collider != null && !hit.collider.transform.IsChildOf(local.transform);
}
