// Stand-ins for Obi (rope solver) and the HLG game-data library as the plugin uses them.
using UnityEngine;

namespace Obi
{
    public class ObiSolver : MonoBehaviour
    {
        public ObiSolver() { }
        public ObiSolver(IntPtr pointer) : base(pointer) { }
    }
}

namespace HLG.Runtime.Serialisation
{
    /// <summary>The game's own key/value preferences store (kept in memory here).</summary>
    public static class PlayerPrefsManager
    {
        private static readonly Dictionary<string, string> Values = new();

        public static void AddOrReplace(string key, string value)
        {
            lock (Values) Values[key] = value;
        }

        /// <summary>Stand-in helper: the value stored under a key, or null.</summary>
        public static string Get(string key)
        {
            lock (Values) return Values.TryGetValue(key, out string value) ? value : null;
        }
    }
}

namespace HLG.Patching.Unity
{
    // The plugin imports this namespace without using a type from it; this keeps the namespace in existence.
    internal static class NamespaceMarker { }
}
