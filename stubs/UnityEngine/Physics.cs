// Stand-in for UnityEngine's physics queries: colliders are boxes (their world bounds), and Raycast/Linecast/RaycastAll/
// OverlapSphere test rays and spheres against them for real. Nothing moves on its own.
using Il2CppInterop.Runtime.InteropTypes.Arrays;

namespace UnityEngine;

public enum QueryTriggerInteraction { UseGlobal = 0, Ignore = 1, Collide = 2 }

// The collider is kept by its pointer, so the hit stays an unmanaged struct like the real one.
public struct RaycastHit
{
    internal IntPtr ColliderPointer;
    private Collider Hit => Il2CppInterop.Runtime.InteropTypes.Il2CppObjectBase.FromPointer<Collider>(ColliderPointer);
    public Collider collider => Hit;
    public Vector3 point { get; set; }
    public Vector3 normal { get; set; }
    public float distance { get; set; }
    public Transform transform => Hit?.transform;
    public Rigidbody rigidbody => Hit?.attachedRigidbody;
}

public class Collider : Component
{
    public bool enabled { get; set; } = true;
    public bool isTrigger { get; set; }

    // Host-side: the collider's box in local space (a BoxCollider's center and size).
    public Vector3 center { get; set; } = Vector3.zero;
    public Vector3 size { get; set; } = Vector3.one;
    protected virtual Bounds LocalBounds => new(center, size);
    public Bounds bounds => WorldBounds.Of(transform, LocalBounds);
    public Rigidbody attachedRigidbody => GetComponentInParent<Rigidbody>(true);
}

public class MeshCollider : Collider
{
    public Mesh sharedMesh { get; set; }
    protected override Bounds LocalBounds => sharedMesh?.bounds ?? base.LocalBounds;
}

public class Rigidbody : Component
{
    public bool isKinematic { get; set; }
}

public static class Physics
{
    public const int DefaultRaycastLayers = -5;

    private static IEnumerable<Collider> Colliders(int layerMask, QueryTriggerInteraction triggers)
    {
        // UseGlobal always counts as hitting triggers here, whereas Unity reads
        // Physics.queriesHitTriggers, which is true by default.
        bool hitTriggers = triggers == QueryTriggerInteraction.Collide || triggers == QueryTriggerInteraction.UseGlobal;
        return Object.FindAll<Collider>(typeof(Collider), false)
            .Where(c => c.enabled && (hitTriggers || !c.isTrigger) && (layerMask & (1 << c.gameObject.layer)) != 0);
    }

    // Slab test of a ray against a box; a ray that starts inside the box does not hit it.
    private static bool Intersect(Bounds box, Vector3 origin, Vector3 dir, float maxDistance, out float distance, out Vector3 normal)
    {
        distance = 0f;
        normal = Vector3.zero;
        float tMin = float.NegativeInfinity, tMax = float.PositiveInfinity;
        int axis = -1;
        float sign = 0f;
        Vector3 min = box.min, max = box.max;
        for (int i = 0; i < 3; i++)
        {
            if (MathF.Abs(dir[i]) < 1e-12f)
            {
                if (origin[i] < min[i] || origin[i] > max[i]) return false;
                continue;
            }
            float t1 = (min[i] - origin[i]) / dir[i], t2 = (max[i] - origin[i]) / dir[i];
            float s = -1f;
            if (t1 > t2) { (t1, t2) = (t2, t1); s = 1f; }
            if (t1 > tMin) { tMin = t1; axis = i; sign = s; }
            tMax = MathF.Min(tMax, t2);
            if (tMin > tMax) return false;
        }
        if (axis < 0 || tMin < 0f || tMin > maxDistance) return false;
        distance = tMin;
        var n = Vector3.zero;
        n[axis] = sign;
        normal = n;
        return true;
    }

    private static List<RaycastHit> Cast(Vector3 origin, Vector3 direction, float maxDistance, int layerMask, QueryTriggerInteraction triggers)
    {
        var hits = new List<RaycastHit>();
        Vector3 dir = direction.normalized;
        if (dir == Vector3.zero) return hits;
        foreach (Collider c in Colliders(layerMask, triggers))
        {
            // Every collider, mesh ones included, is tested as its world axis-aligned bounds box,
            // so a rotated box or a mesh is hit where its bounding box lies, whereas Unity tests
            // the collider's actual shape.
            if (Intersect(c.bounds, origin, dir, maxDistance, out float d, out Vector3 n))
            {
                hits.Add(new RaycastHit { ColliderPointer = c.Pointer, distance = d, point = origin + dir * d, normal = n });
            }
        }
        // The hits come back sorted nearest first, which RaycastAll passes on, whereas Unity's
        // RaycastAll gives its hits in no set order.
        hits.Sort((a, b) => a.distance.CompareTo(b.distance));
        return hits;
    }

    public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance) =>
        Raycast(origin, direction, out hitInfo, maxDistance, DefaultRaycastLayers, QueryTriggerInteraction.UseGlobal);

    public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance, int layerMask, QueryTriggerInteraction queryTriggerInteraction)
    {
        List<RaycastHit> hits = Cast(origin, direction, maxDistance, layerMask, queryTriggerInteraction);
        hitInfo = hits.FirstOrDefault();
        return hits.Count > 0;
    }

    public static Il2CppStructArray<RaycastHit> RaycastAll(Vector3 origin, Vector3 direction, float maxDistance, int layerMask, QueryTriggerInteraction queryTriggerInteraction) =>
        new(Cast(origin, direction, maxDistance, layerMask, queryTriggerInteraction).ToArray());

    public static bool Linecast(Vector3 start, Vector3 end, out RaycastHit hitInfo, int layerMask, QueryTriggerInteraction queryTriggerInteraction) =>
        Raycast(start, end - start, out hitInfo, (end - start).magnitude, layerMask, queryTriggerInteraction);

    /// <summary>
    /// A collider counts as inside when its bounds box comes within the radius, not its own shape
    /// as in Unity.
    /// </summary>
    public static Il2CppReferenceArray<Collider> OverlapSphere(Vector3 position, float radius, int layerMask, QueryTriggerInteraction queryTriggerInteraction) =>
        new(Colliders(layerMask, queryTriggerInteraction).Where(c => c.bounds.SqrDistance(position) <= radius * radius).ToArray());
}
