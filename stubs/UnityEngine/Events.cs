// Stand-in for UnityEngine.Events: UnityAction delegates and UnityEvents with runtime listeners and a persistent-call list
// (the calls a scene would have wired up), which a host can fill through AddPersistentListener.
using System.Reflection;

namespace UnityEngine.Events;

public delegate void UnityAction();
public delegate void UnityAction<T0>(T0 arg0);
public delegate void UnityAction<T0, T1>(T0 arg0, T1 arg1);

public enum UnityEventCallState { Off = 0, EditorAndRuntime = 1, RuntimeOnly = 2 }

/// <summary>
/// No event here offers RemoveListener or RemoveAllListeners, which Unity's UnityEvent classes
/// have.
/// </summary>
public abstract class UnityEventBase : Il2CppSystem.Object
{
    private sealed class PersistentCall
    {
        public Object Target;
        public string MethodName;
        public UnityEventCallState State = UnityEventCallState.RuntimeOnly;
    }

    private readonly List<PersistentCall> _persistent = new();
    protected readonly List<Delegate> Listeners = new();

    // Host-side: adds a call as if wired in the scene; it calls target's method by name (private ones too) on Invoke.
    public void AddPersistentListener(Object target, string methodName) =>
        _persistent.Add(new PersistentCall { Target = target, MethodName = methodName });

    public int GetPersistentEventCount() => _persistent.Count;
    public Object GetPersistentTarget(int index) => _persistent[index].Target;
    public string GetPersistentMethodName(int index) => _persistent[index].MethodName;
    public UnityEventCallState GetPersistentListenerState(int index) => _persistent[index].State;
    public void SetPersistentListenerState(int index, UnityEventCallState state) => _persistent[index].State = state;

    protected void InvokeAll(object[] args)
    {
        foreach (PersistentCall call in _persistent.ToList())
        {
            if (call.State == UnityEventCallState.Off || call.Target == null) continue;
            MethodInfo m = FindPersistent(call.Target.GetType(), call.MethodName, args.Length);
            if (m == null) continue;
            try
            {
                m.Invoke(call.Target, m.GetParameters().Length == 0 ? null : args);
            }
            catch (TargetInvocationException ex)
            {
                Debug.LogException(ex.InnerException ?? ex);
            }
        }
        foreach (Delegate listener in Listeners.ToList())
        {
            try
            {
                listener.DynamicInvoke(args);
            }
            catch (TargetInvocationException ex)
            {
                Debug.LogException(ex.InnerException ?? ex);
            }
        }
    }

    private static MethodInfo FindPersistent(Type type, string name, int argCount)
    {
        for (Type t = type; t != null; t = t.BaseType)
        {
            MethodInfo m = t.GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly)
                .Where(x => x.Name == name && (x.GetParameters().Length == argCount || x.GetParameters().Length == 0))
                .OrderByDescending(x => x.GetParameters().Length).FirstOrDefault();
            if (m != null) return m;
        }
        return null;
    }
}

public class UnityEvent : UnityEventBase
{
    public void AddListener(UnityAction call) => Listeners.Add(call);
    public void Invoke() => InvokeAll(Array.Empty<object>());
}

public class UnityEvent<T0> : UnityEventBase
{
    public void AddListener(UnityAction<T0> call) => Listeners.Add(call);
    public void Invoke(T0 arg0) => InvokeAll(new object[] { arg0 });
}

/// <summary>
/// This stub has no AddListener, so only persistent calls reach a two-argument event; Unity's
/// UnityEvent&lt;T0, T1&gt; takes runtime listeners too.
/// </summary>
public class UnityEvent<T0, T1> : UnityEventBase
{
    public void Invoke(T0 arg0, T1 arg1) => InvokeAll(new object[] { arg0, arg1 });
}
