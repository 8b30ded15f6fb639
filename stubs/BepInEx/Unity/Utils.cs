// Stand-in for BepInEx.Unity.IL2CPP.Utils(.Collections) (BepInEx 6): running a managed iterator as an Il2Cpp coroutine.

namespace BepInEx.Unity.IL2CPP.Utils.Collections
{
    public static class CollectionExtensions
    {
        /// <summary>Wraps a managed iterator as an Il2Cpp enumerator that MonoBehaviour.StartCoroutine takes.</summary>
        public static Il2CppSystem.Collections.IEnumerator WrapToIl2Cpp(this System.Collections.IEnumerator self) => new(self);
    }
}
