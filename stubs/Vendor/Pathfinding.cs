// Stand-in for the A* Pathfinding Project as the plugin uses it: AIPath agents (speed, movement switch, teleport), destination setters,
// and the global AstarPath whose GetNearest snaps a point to the nearest walkable node a host has listed.
using UnityEngine;

namespace Pathfinding
{
    public class AIPath : MonoBehaviour
    {
        public float maxSpeed = 1f;
        public bool canMove = true;

        /// <summary>Puts the agent at a point at once (the stand-in follows no path to clear).</summary>
        public void Teleport(Vector3 newPosition, bool clearPath = true) => transform.position = newPosition;
    }

    public class AIDestinationSetter : MonoBehaviour
    {
        public Transform target;
    }

    public struct NNInfo
    {
        public Vector3 position;
    }
}

public class AstarPath : MonoBehaviour
{
    /// <summary>The live pathfinder, set when it wakes.</summary>
    public static AstarPath active;

    /// <summary>The walkable nodes (stand-in: a host lists them); with none, a point is its own nearest node.</summary>
    public readonly List<Vector3> nodes = new();

    public Pathfinding.NNInfo GetNearest(Vector3 position)
    {
        Vector3 best = position;
        float bestDistance = float.MaxValue;
        foreach (Vector3 node in nodes)
        {
            float distance = (node - position).sqrMagnitude;
            if (distance < bestDistance)
            {
                bestDistance = distance;
                best = node;
            }
        }
        return new Pathfinding.NNInfo { position = best };
    }

    private void Awake() => active = this;

    private void OnDestroy()
    {
        if (ReferenceEquals(active, this)) active = null;
    }
}
