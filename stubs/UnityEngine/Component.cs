// Stand-in for UnityEngine.Component, Behaviour and MonoBehaviour: components on a GameObject; MonoBehaviours get their
// Awake/OnEnable/Start/Update/LateUpdate/OnDisable/OnDestroy called by reflection (private ones too), coroutines and Invoke.
using System.Reflection;
using Il2CppInterop.Runtime.InteropTypes.Arrays;

namespace UnityEngine;

public class Component : Object
{
    private GameObject _gameObject;

    public Component() { }
    public Component(IntPtr pointer) : base(pointer) { }

    internal void Attach(GameObject go) => _gameObject = go;

    // A component made with `new` outside any GameObject gets one of its own when first asked for it.
    public GameObject gameObject
    {
        get
        {
            if (_gameObject is null && !WasCollected)
            {
                new GameObject(GetType().Name).AdoptComponent(this);
            }
            return _gameObject;
        }
    }

    internal GameObject GameObjectRaw => _gameObject;
    public Transform transform => gameObject?.transform;
    public override string name { get => gameObject?.name ?? base.name; set { if (gameObject != null) gameObject.name = value; else base.name = value; } }

    public bool CompareTag(string tag) => gameObject.CompareTag(tag);
    public T GetComponent<T>() => gameObject.GetComponent<T>();
    public T GetComponentInChildren<T>() => gameObject.GetComponentInChildren<T>(false);
    public T GetComponentInChildren<T>(bool includeInactive) => gameObject.GetComponentInChildren<T>(includeInactive);
    public Il2CppArrayBase<T> GetComponentsInChildren<T>() => gameObject.GetComponentsInChildren<T>(false);
    public Il2CppArrayBase<T> GetComponentsInChildren<T>(bool includeInactive) => gameObject.GetComponentsInChildren<T>(includeInactive);
    public T GetComponentInParent<T>() => gameObject.GetComponentInParent<T>(false);
    public T GetComponentInParent<T>(bool includeInactive) => gameObject.GetComponentInParent<T>(includeInactive);

    internal override void OnDestroying()
    {
        if (this is MonoBehaviour mb) mb.TearDown();
        _gameObject?.RemoveComponent(this);
    }
}

public class Behaviour : Component
{
    private bool _enabled = true;

    public Behaviour() { }
    public Behaviour(IntPtr pointer) : base(pointer) { }

    internal bool EnabledRaw { get => _enabled; set => _enabled = value; }

    public bool enabled
    {
        get => _enabled;
        set
        {
            if (_enabled == value) return;
            _enabled = value;
            if (this is MonoBehaviour mb && GameObjectRaw is { } go) mb.Refresh(go.activeInHierarchy);
        }
    }

    public bool isActiveAndEnabled => _enabled && GameObjectRaw is { } go && go.activeInHierarchy;
}

public class MonoBehaviour : Behaviour
{
    private bool _awoken, _onEnabled, _started;

    public MonoBehaviour() { }
    public MonoBehaviour(IntPtr pointer) : base(pointer) { }

    internal bool Started => _started;

    // Brings the lifecycle calls in line with whether the behaviour is live (its object active in the hierarchy).
    internal void Refresh(bool objectLive)
    {
        if (WasCollected) return;
        if (objectLive && !_awoken)
        {
            _awoken = true;
            CallByName("Awake");
        }
        bool on = objectLive && enabled && _awoken;
        if (on && !_onEnabled)
        {
            _onEnabled = true;
            CallByName("OnEnable");
        }
        else if (!on && _onEnabled)
        {
            _onEnabled = false;
            CallByName("OnDisable");
        }
        if (!objectLive) EngineLoop.StopCoroutinesOf(this);
    }

    internal void RunStart()
    {
        if (_started) return;
        _started = true;
        object result = CallByName("Start");
        if (result is System.Collections.IEnumerator routine) EngineLoop.StartCoroutine(this, routine);
    }

    internal void TearDown()
    {
        if (_onEnabled)
        {
            _onEnabled = false;
            CallByName("OnDisable");
        }
        if (_awoken) CallByName("OnDestroy");
        EngineLoop.StopCoroutinesOf(this);
        EngineLoop.CancelInvokes(this, null);
    }

    internal object CallByName(string method)
    {
        MethodInfo m = EngineLoop.FindMethod(GetType(), method);
        if (m == null) return null;
        try
        {
            return m.Invoke(this, null);
        }
        catch (TargetInvocationException ex)
        {
            Debug.LogException(ex.InnerException ?? ex);
            return null;
        }
    }

    public Coroutine StartCoroutine(Il2CppSystem.Collections.IEnumerator routine) => EngineLoop.StartCoroutine(this, routine);

    public void Invoke(string methodName, float time) => EngineLoop.ScheduleInvoke(this, methodName, time);
    public void CancelInvoke(string methodName) => EngineLoop.CancelInvokes(this, methodName);
    public bool IsInvoking(string methodName) => EngineLoop.IsInvoking(this, methodName);
}
