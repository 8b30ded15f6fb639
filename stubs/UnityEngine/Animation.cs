// Stand-in for UnityEngine's Animator: its controller has no states; it holds the current state per layer.
// Nothing animates; Play switches the state at once.
namespace UnityEngine;

public class RuntimeAnimatorController : Object { }

public struct AnimatorStateInfo
{
    internal AnimatorStateInfo(int hash) => shortNameHash = hash;

    public int shortNameHash { get; }
}

public class Animator : Behaviour
{
    private readonly Dictionary<int, int> _current = new();

    public RuntimeAnimatorController runtimeAnimatorController { get; set; }
    public bool applyRootMotion { get; set; }
    public bool fireEvents { get; set; } = true;

    // A stable hash of the name (FNV-1a over UTF-16 units), used for state and parameter names alike.
    public static int StringToHash(string name)
    {
        uint hash = 2166136261;
        foreach (char c in name ?? string.Empty)
        {
            hash ^= c;
            hash *= 16777619;
        }
        return unchecked((int)hash);
    }

    public AnimatorStateInfo GetCurrentAnimatorStateInfo(int layerIndex) =>
        _current.TryGetValue(layerIndex, out int s) ? new AnimatorStateInfo(s) : default;

    public bool HasState(int layerIndex, int stateID) => false;

    public void Play(int stateNameHash, int layer, float normalizedTime) => _current[Math.Max(0, layer)] = stateNameHash;

    public void SetTrigger(string name) { }
    public void ResetTrigger(string name) { }
}
