// Stand-in for UnityEngine.GameObject: a named object holding components and a transform, active or not, in a scene.
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using UnityEngine.SceneManagement;

namespace UnityEngine;

public sealed class GameObject : Object
{
    private readonly List<Component> _components = new();
    private bool _activeSelf = true;
    private Transform _transform;
    internal int SceneHandle;

    public GameObject() : this("New Game Object") { }

    public GameObject(string name) : this(name, Type.EmptyTypes) { }

    public GameObject(string name, params Type[] components)
    {
        this.name = name;
        SceneHandle = SceneManager.GetActiveScene().handle;
        Type transformType = components?.FirstOrDefault(t => typeof(Transform).IsAssignableFrom(t)) ?? typeof(Transform);
        _transform = (Transform)Cloner.Construct(transformType);
        Link(_transform);
        foreach (Type t in components ?? Type.EmptyTypes)
        {
            if (!typeof(Transform).IsAssignableFrom(t)) AddComponent(t);
        }
    }

    internal IReadOnlyList<Component> ComponentsRaw => _components;

    public Transform transform => _transform;
    /// <summary>
    /// Any string is accepted as a tag in this stub, unlike Unity, which throws when assigning a
    /// tag that is not defined in the Tag Manager.
    /// </summary>
    public string tag { get; set; } = "Untagged";
    /// <summary>
    /// Any int is stored as the layer in this stub, while Unity only accepts layers 0 to 31 and
    /// logs an error otherwise.
    /// </summary>
    public int layer { get; set; }
    public bool activeSelf => _activeSelf;
    public bool activeInHierarchy => !WasCollected && _activeSelf && (_transform?.parent == null || _transform.parent.gameObject.activeInHierarchy);
    public Scene scene => SceneManager.SceneByHandle(SceneHandle);

    public bool CompareTag(string tag) => this.tag == tag;

    public void SetActive(bool value)
    {
        if (_activeSelf == value) return;
        _activeSelf = value;
        RefreshLifecycle();
    }

    internal void SetScene(Scene scene)
    {
        SceneHandle = scene.handle;
        for (int i = 0; i < _transform.childCount; i++) _transform.GetChild(i).gameObject.SetScene(scene);
    }

    private void Link(Component c)
    {
        c.Attach(this);
        _components.Add(c);
    }

    internal Component AttachNew(Type type, bool awake)
    {
        if (typeof(Transform).IsAssignableFrom(type))
        {
            if (type.IsInstanceOfType(_transform)) return _transform;
            var replacement = (Transform)Cloner.Construct(type);
            _transform.CopyLocalTo(replacement);
            _transform.HandOverTo(replacement);
            _components[_components.IndexOf(_transform)] = replacement;
            replacement.Attach(this);
            Object.DestroyNow(_transform);
            _transform = replacement;
            return replacement;
        }
        var c = (Component)Cloner.Construct(type);
        Link(c);
        if (awake) RefreshLifecycle();
        return c;
    }

    // Takes in a component that was made with `new` outside any GameObject.
    internal void AdoptComponent(Component c)
    {
        if (c is Transform t)
        {
            _transform.CopyLocalTo(t);
            _transform.HandOverTo(t);
            _components[_components.IndexOf(_transform)] = t;
            t.Attach(this);
            Object.DestroyNow(_transform);
            _transform = t;
            return;
        }
        Link(c);
        RefreshLifecycle();
    }

    internal void RemoveComponent(Component c) => _components.Remove(c);

    // Calls Awake/OnEnable on behaviours that have become live and OnDisable on those that stopped, down the tree.
    internal void RefreshLifecycle()
    {
        if (WasCollected) return;
        bool live = activeInHierarchy;
        foreach (Component c in _components.ToList())
        {
            if (c is MonoBehaviour mb) mb.Refresh(live);
        }
        for (int i = 0; i < _transform.childCount; i++) _transform.GetChild(i).gameObject.RefreshLifecycle();
    }

    public T AddComponent<T>() where T : Component => (T)AttachNew(typeof(T), true);
    public Component AddComponent(Type componentType) => AttachNew(componentType, true);

    public T GetComponent<T>() => _components.OfType<T>().FirstOrDefault();

    public Il2CppArrayBase<T> GetComponents<T>() => new(_components.OfType<T>().ToArray());

    internal IEnumerable<GameObject> SelfAndDescendants()
    {
        yield return this;
        for (int i = 0; i < _transform.childCount; i++)
        {
            foreach (GameObject go in _transform.GetChild(i).gameObject.SelfAndDescendants()) yield return go;
        }
    }

    public T GetComponentInChildren<T>(bool includeInactive) =>
        SelfAndDescendants().Where(g => includeInactive || g.activeInHierarchy)
            .SelectMany(g => g._components).OfType<T>().FirstOrDefault();

    public Il2CppArrayBase<T> GetComponentsInChildren<T>() => GetComponentsInChildren<T>(false);

    public Il2CppArrayBase<T> GetComponentsInChildren<T>(bool includeInactive) =>
        new(SelfAndDescendants().Where(g => includeInactive || g.activeInHierarchy).SelectMany(g => g._components).OfType<T>().ToArray());

    public T GetComponentInParent<T>() => GetComponentInParent<T>(false);

    public T GetComponentInParent<T>(bool includeInactive)
    {
        for (Transform t = _transform; t != null; t = t.parent)
        {
            if (!includeInactive && !t.gameObject.activeInHierarchy) continue;
            T found = t.gameObject.GetComponent<T>();
            if (found != null) return found;
        }
        return default;
    }

    // Finds an active object by name, or by a path "a/b/c" from a root.
    public static GameObject Find(string name)
    {
        if (string.IsNullOrEmpty(name)) return null;
        var roots = Snapshot().OfType<GameObject>().Where(g => g.activeInHierarchy);
        if (!name.Contains('/')) return roots.FirstOrDefault(g => g.name == name);
        string path = name.TrimStart('/');
        int slash = path.IndexOf('/');
        string first = path[..slash];
        foreach (GameObject root in roots.Where(g => g.transform.parent == null && g.name == first))
        {
            Transform hit = root.transform.Find(path[(slash + 1)..]);
            if (hit != null && hit.gameObject.activeInHierarchy) return hit.gameObject;
        }
        return null;
    }

    /// <summary>
    /// A tag that matches nothing gives an empty array in this stub, unlike Unity, which throws for
    /// a tag that is not defined.
    /// </summary>
    public static Il2CppReferenceArray<GameObject> FindGameObjectsWithTag(string tag) =>
        new(Snapshot().OfType<GameObject>().Where(g => g.activeInHierarchy && g.tag == tag).ToArray());

    internal override void OnDestroying()
    {
        for (int i = _transform.childCount - 1; i >= 0; i--) DestroyNow(_transform.GetChild(i).gameObject);
        foreach (Component c in _components.ToList()) DestroyNow(c);
        _transform.SetParentRaw(null);
    }
}
