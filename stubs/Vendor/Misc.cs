// Stand-ins for Obi (rope solver) and the HLG game-data library as the plugin uses them.
using UnityEngine;

namespace Obi
{
    public class ObiSolver : MonoBehaviour { }
}

namespace HLG.Runtime.Serialisation
{
    /// <summary>The game's own key/value preferences store (nothing is kept here).</summary>
    public static class PlayerPrefsManager
    {
        public static void AddOrReplace(string key, string value) { }
    }
}

namespace HLG.Patching.Unity
{
    // The plugin imports this namespace without using a type from it; this keeps the namespace in existence.
    internal static class NamespaceMarker { }
}
