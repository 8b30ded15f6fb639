// Stand-in for UnityEngine.Object (CoreModule): names, instance ids, Destroy/Instantiate/Find*, and Unity's rule that a
// destroyed object compares equal to null. Live objects are kept in a registry the frame loop and Find* read.
using System.Reflection;
using Il2CppInterop.Runtime.InteropTypes;
using Il2CppInterop.Runtime.InteropTypes.Arrays;

namespace UnityEngine;

public enum HideFlags { None = 0, HideInHierarchy = 1, HideInInspector = 2, DontSaveInEditor = 4, NotEditable = 8, DontSaveInBuild = 16, DontUnloadUnusedAsset = 32, DontSave = 52, HideAndDontSave = 61 }

public enum FindObjectsSortMode { None = 0, InstanceID = 1 }

public class Object : Il2CppSystem.Object
{
    internal static readonly List<Object> Live = new();
    private static int _nextId;
    private readonly int _instanceId;
    private string _name = string.Empty;

    public Object() : this(IntPtr.Zero) { }

    public Object(IntPtr pointer) : base(pointer)
    {
        _instanceId = Interlocked.Increment(ref _nextId);
        lock (Live) Live.Add(this);
    }

    public virtual string name { get => _name; set => _name = value ?? string.Empty; }
    public HideFlags hideFlags { get; set; }
    /// <summary>
    /// Ids here start at 1 and count up for every object made, whereas Unity gives objects created
    /// at runtime negative instance ids.
    /// </summary>
    public int GetInstanceID() => _instanceId;

    public static bool operator ==(Object a, Object b)
    {
        bool aNull = a is null || a.WasCollected, bNull = b is null || b.WasCollected;
        if (aNull || bNull) return aNull && bNull;
        return ReferenceEquals(a, b);
    }

    public static bool operator !=(Object a, Object b) => !(a == b);
    public override bool Equals(object other) => other is Object o ? this == o : other is null && WasCollected;
    public override int GetHashCode() => _instanceId;
    /// <summary>
    /// The type's short name is printed, so a cube reads "Cube (GameObject)", whereas Unity prints
    /// the namespace-qualified type, as in "Cube (UnityEngine.GameObject)".
    /// </summary>
    public override string ToString() => $"{name} ({GetType().Name})";

    // Destroy happens at the end of the current frame (EngineLoop.Tick), or after t seconds of simulated time.
    public static void Destroy(Object obj) => Destroy(obj, 0f);

    public static void Destroy(Object obj, float t)
    {
        if (obj is null || obj.WasCollected) return;
        EngineLoop.QueueDestroy(obj, Time.time + Math.Max(0f, t));
    }

    public static void DestroyImmediate(Object obj) => DestroyNow(obj);

    internal static void DestroyNow(Object obj)
    {
        if (obj is null || obj.WasCollected) return;
        obj.OnDestroying();
        obj.WasCollected = true;
        lock (Live) Live.Remove(obj);
    }

    // Called once just before the object is marked destroyed; GameObject and Component tear down their links here.
    internal virtual void OnDestroying() { }

    public static void DontDestroyOnLoad(Object target)
    {
        GameObject go = target as GameObject ?? (target as Component)?.gameObject;
        if (go == null) return;
        go.transform.root.gameObject.SetScene(SceneManagement.SceneManager.DontDestroyOnLoadScene);
    }

    internal static List<Object> Snapshot()
    {
        lock (Live) return Live.Where(o => !o.WasCollected).ToList();
    }

    // Without includeInactive only objects on active GameObjects count (assets always do).
    private static bool IsLiveInScene(Object o, bool includeInactive) => o switch
    {
        GameObject go => includeInactive || go.activeInHierarchy,
        Component c => includeInactive || c.gameObject.activeInHierarchy,
        _ => true,
    };

    internal static IEnumerable<T> FindAll<T>(Type type, bool includeInactive)
    {
        foreach (Object o in Snapshot())
        {
            if (!type.IsInstanceOfType(o) || o is not T t) continue;
            if (!IsLiveInScene(o, includeInactive)) continue;
            yield return t;
        }
    }

    public static T FindObjectOfType<T>() where T : Object => FindAll<T>(typeof(T), false).FirstOrDefault();
    public static T FindFirstObjectByType<T>() where T : Object => FindObjectOfType<T>();
    public static Object FindObjectOfType(Il2CppSystem.Type type, bool includeInactive) =>
        type == null ? null : FindAll<Object>(type.ManagedType, includeInactive).FirstOrDefault();

    public static Il2CppArrayBase<T> FindObjectsOfType<T>() where T : Object => FindObjectsOfType<T>(false);
    public static Il2CppArrayBase<T> FindObjectsOfType<T>(bool includeInactive) where T : Object =>
        new(FindAll<T>(typeof(T), includeInactive).ToArray());
    /// <summary>
    /// The sortMode argument is ignored, and results come in registry (creation) order. Ids rise
    /// with creation, so this is ascending instance-id order even when Unity would give no defined
    /// order.
    /// </summary>
    public static Il2CppArrayBase<T> FindObjectsByType<T>(FindObjectsSortMode sortMode) where T : Object => FindObjectsOfType<T>(false);

    public static T Instantiate<T>(T original) where T : Object => Instantiate(original, null, false);
    public static T Instantiate<T>(T original, Transform parent) where T : Object => Instantiate(original, parent, false);

    public static T Instantiate<T>(T original, Transform parent, bool worldPositionStays) where T : Object
    {
        if (original == null) throw new ArgumentException("The Object you want to instantiate is null.");
        if (original is GameObject || original is Component)
        {
            GameObject source = original as GameObject ?? ((Component)(Object)original).gameObject;
            GameObject copy = Cloner.CloneHierarchy(source, out var map);
            copy.name = source.name + "(Clone)";
            if (parent != null) copy.transform.SetParent(parent, worldPositionStays);
            copy.RefreshLifecycle();
            return (T)map[original];
        }
        var plain = (T)Cloner.CloneFields(original);
        plain.name = original.name + "(Clone)";
        return plain;
    }

    public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object => Instantiate(original, position, rotation, null);

    public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation, Transform parent) where T : Object
    {
        T copy = Instantiate(original, parent, false);
        Transform t = (copy as GameObject)?.transform ?? (copy as Component)?.transform;
        t?.SetPositionAndRotation(position, rotation);
        return copy;
    }
}

// Builds objects through their parameterless or (IntPtr) constructor and copies fields, remapping references into a
// cloned hierarchy onto the clones.
internal static class Cloner
{
    public static object Construct(Type type)
    {
        const BindingFlags Flags = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;
        ConstructorInfo plain = type.GetConstructor(Flags, null, Type.EmptyTypes, null);
        if (plain != null) return plain.Invoke(null);
        ConstructorInfo pointer = type.GetConstructor(Flags, null, new[] { typeof(IntPtr) }, null);
        if (pointer != null) return pointer.Invoke(new object[] { IntPtr.Zero });
        throw new MissingMethodException($"{type.Name} has neither a parameterless nor an (IntPtr) constructor");
    }

    /// <summary>
    /// Every non-readonly instance field below the engine base classes is copied, serialized or
    /// not. Unity's Instantiate copies only serialized fields and leaves the rest at their
    /// defaults.
    /// </summary>
    private static IEnumerable<FieldInfo> CopyableFields(Type type)
    {
        for (Type t = type; t != null && t != typeof(Il2CppSystem.Object) && t != typeof(Il2CppObjectBase); t = t.BaseType)
        {
            if (t == typeof(Object) || t == typeof(Component) || t == typeof(Behaviour) || t == typeof(MonoBehaviour) || t == typeof(GameObject)) continue;
            foreach (FieldInfo f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
            {
                if (!f.IsInitOnly) yield return f;
            }
        }
    }

    public static Object CloneFields(Object original)
    {
        var copy = (Object)Construct(original.GetType());
        foreach (FieldInfo f in CopyableFields(original.GetType())) f.SetValue(copy, f.GetValue(original));
        return copy;
    }

    public static GameObject CloneHierarchy(GameObject source, out Dictionary<Object, Object> map)
    {
        map = new Dictionary<Object, Object>(ReferenceEqualityComparer.Instance);
        GameObject copy = CloneNode(source, map, null);
        foreach (var pair in map.ToList())
        {
            if (pair.Key is not Component from || pair.Key is Transform) continue;
            var to = (Component)pair.Value;
            foreach (FieldInfo f in CopyableFields(from.GetType()))
            {
                object value = f.GetValue(from);
                f.SetValue(to, value is Object o && map.TryGetValue(o, out var mapped) ? mapped : value);
            }
        }
        return copy;
    }

    private static GameObject CloneNode(GameObject source, Dictionary<Object, Object> map, Transform parent)
    {
        var copy = new GameObject(source.name, source.transform.GetType() == typeof(Transform) ? Type.EmptyTypes : new[] { source.transform.GetType() });
        copy.tag = source.tag;
        copy.layer = source.layer;
        copy.SetActive(source.activeSelf);
        map[source] = copy;
        Transform st = source.transform, ct = copy.transform;
        map[st] = ct;
        st.CopyLocalTo(ct);
        if (parent != null) ct.SetParentRaw(parent);
        foreach (Component c in source.ComponentsRaw)
        {
            if (c is Transform) continue;
            Component made = copy.AttachNew(c.GetType(), awake: false);
            if (c is Behaviour b) ((Behaviour)made).EnabledRaw = b.enabled;
            map[c] = made;
        }
        for (int i = 0; i < st.childCount; i++) CloneNode(st.GetChild(i).gameObject, map, ct);
        return copy;
    }
}
