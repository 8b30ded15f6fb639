// Stand-in for the Unity player loop (no such public API exists in Unity): a frame loop a host ticks. Each Tick advances
// Time, calls Awake/Start/FixedUpdate/Update/LateUpdate on live behaviours by reflection, steps coroutines and due Invoke
// calls, then runs the Destroys that fell due.
using System.Collections;
using System.Reflection;

namespace UnityEngine;

public static class EngineLoop
{
    private sealed class Routine
    {
        public MonoBehaviour Owner;
        public readonly Stack<IEnumerator> Stack = new();
        public Coroutine Handle;
        public double ResumeAt;
        public int ResumeFrame;
        public Coroutine WaitFor;
        public bool Done;
    }

    private sealed class Pending
    {
        public MonoBehaviour Owner;
        public string Method;
        public double Due;
    }

    private static readonly List<Routine> Routines = new();
    private static readonly List<Pending> Invokes = new();
    private static readonly List<(Object Target, double Due)> Destroys = new();
    private static readonly Dictionary<(Type, string), MethodInfo> Methods = new();

    public static void Run(int frames, float deltaSeconds = 1f / 60f)
    {
        for (int i = 0; i < frames; i++) Tick(deltaSeconds);
    }

    public static void Tick(float deltaSeconds = 1f / 60f)
    {
        Time.Advance(deltaSeconds);
        List<MonoBehaviour> live = LiveBehaviours();
        foreach (MonoBehaviour mb in live) mb.Refresh(true);
        foreach (MonoBehaviour mb in live)
        {
            if (IsLive(mb)) mb.RunStart();
        }
        // FixedUpdate runs exactly once per Tick, whatever the step; Unity runs it zero or more
        // times a frame to keep a fixed timestep.
        Call(live, "FixedUpdate");
        Call(live, "Update");
        Call(live, "LateUpdate");
        StepInvokes();
        // Coroutines resume here, after LateUpdate; in Unity, routines waiting on null or
        // WaitForSeconds resume after Update and before LateUpdate.
        StepRoutines();
        RunDestroys();
    }

    private static bool IsLive(MonoBehaviour mb) => !mb.WasCollected && mb.enabled && mb.GameObjectRaw is { } go && go.activeInHierarchy;

    private static List<MonoBehaviour> LiveBehaviours() => Object.Snapshot().OfType<MonoBehaviour>().Where(IsLive).ToList();

    private static void Call(List<MonoBehaviour> behaviours, string method)
    {
        foreach (MonoBehaviour mb in behaviours)
        {
            if (IsLive(mb) && mb.Started) mb.CallByName(method);
        }
    }

    internal static MethodInfo FindMethod(Type type, string name)
    {
        lock (Methods)
        {
            if (Methods.TryGetValue((type, name), out var cached)) return cached;
            MethodInfo found = null;
            for (Type t = type; t != null && found == null; t = t.BaseType)
            {
                found = t.GetMethod(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
            }
            return Methods[(type, name)] = found;
        }
    }

    internal static void QueueDestroy(Object target, double due)
    {
        lock (Destroys) Destroys.Add((target, due));
    }

    private static void RunDestroys()
    {
        List<Object> now;
        lock (Destroys)
        {
            now = Destroys.Where(d => d.Due <= Time.timeAsDouble + 1e-9).Select(d => d.Target).ToList();
            Destroys.RemoveAll(d => d.Due <= Time.timeAsDouble + 1e-9);
        }
        foreach (Object o in now) Object.DestroyNow(o);
    }

    // Invoke by name on the simulated clock.
    internal static void ScheduleInvoke(MonoBehaviour owner, string method, float delay)
    {
        lock (Invokes) Invokes.Add(new Pending { Owner = owner, Method = method, Due = Time.timeAsDouble + Math.Max(0f, delay) });
    }

    internal static void CancelInvokes(MonoBehaviour owner, string method)
    {
        lock (Invokes) Invokes.RemoveAll(p => p.Owner == (object)owner && (method == null || p.Method == method));
    }

    internal static bool IsInvoking(MonoBehaviour owner, string method)
    {
        lock (Invokes) return Invokes.Any(p => p.Owner == (object)owner && (method == null || p.Method == method));
    }

    private static void StepInvokes()
    {
        List<Pending> due;
        lock (Invokes) due = Invokes.Where(p => p.Due <= Time.timeAsDouble + 1e-9).OrderBy(p => p.Due).ToList();
        foreach (Pending p in due)
        {
            lock (Invokes)
            {
                if (!Invokes.Remove(p)) continue;
            }
            if (p.Owner.WasCollected) continue;
            if (FindMethod(p.Owner.GetType(), p.Method) == null)
            {
                Debug.LogError($"Trying to Invoke method: {p.Owner.GetType().Name}.{p.Method} couldn't be called.");
                continue;
            }
            p.Owner.CallByName(p.Method);
        }
    }

    // Coroutines: the first step runs at once; then a routine resumes in a later frame (null), once its WaitForSeconds has
    // run out on simulated time, or when the Coroutine it yielded has ended; a yielded enumerator runs nested.
    internal static Coroutine StartCoroutine(MonoBehaviour owner, IEnumerator routine)
    {
        if (routine == null) return null;
        var r = new Routine { Owner = owner, Handle = new Coroutine() };
        r.Stack.Push(routine is Il2CppSystem.Collections.IEnumerator wrapped && wrapped.Managed != null ? wrapped.Managed : routine);
        lock (Routines) Routines.Add(r);
        Step(r);
        return r.Handle;
    }

    internal static void StopCoroutinesOf(MonoBehaviour owner)
    {
        lock (Routines) foreach (Routine r in Routines.Where(r => r.Owner == (object)owner)) Finish(r);
    }

    private static void Finish(Routine r)
    {
        r.Done = true;
        r.Handle.IsDone = true;
    }

    private static void StepRoutines()
    {
        List<Routine> now;
        lock (Routines)
        {
            Routines.RemoveAll(r => r.Done);
            now = Routines.ToList();
        }
        foreach (Routine r in now) Step(r);
    }

    private static void Step(Routine r)
    {
        if (r.Done) return;
        // A routine whose owner is gone or inactive ends here without a message, even on its first
        // step; Unity refuses to start a coroutine on an inactive object and logs an error.
        if (r.Owner is { } owner && (owner.WasCollected || owner.GameObjectRaw == null || !owner.GameObjectRaw.activeInHierarchy))
        {
            Finish(r);
            return;
        }
        if (r.WaitFor != null && !r.WaitFor.IsDone) return;
        if (Time.frameCount < r.ResumeFrame || Time.timeAsDouble + 1e-9 < r.ResumeAt) return;
        r.WaitFor = null;
        r.ResumeAt = 0;
        while (r.Stack.Count > 0)
        {
            IEnumerator top = r.Stack.Peek();
            bool more;
            try
            {
                more = top.MoveNext();
            }
            catch (Exception ex)
            {
                Debug.LogException(ex);
                Finish(r);
                return;
            }
            if (!more)
            {
                r.Stack.Pop();
                continue;
            }
            switch (top.Current)
            {
                case null:
                    r.ResumeFrame = Time.frameCount + 1;
                    return;
                case WaitForSeconds w:
                    r.ResumeFrame = Time.frameCount + 1;
                    r.ResumeAt = Time.timeAsDouble + w.Seconds;
                    return;
                case Coroutine c:
                    r.WaitFor = c;
                    return;
                case Il2CppSystem.Collections.IEnumerator nested:
                    r.Stack.Push(nested.Managed ?? nested);
                    continue;
                case IEnumerator nested:
                    r.Stack.Push(nested);
                    continue;
                default:
                    r.ResumeFrame = Time.frameCount + 1;
                    return;
            }
        }
        Finish(r);
    }
}

public class YieldInstruction : Il2CppSystem.Object
{
}

public sealed class WaitForSeconds : YieldInstruction
{
    public WaitForSeconds(float seconds) { Seconds = seconds; }
    internal float Seconds { get; }
}

public sealed class Coroutine : YieldInstruction
{
    internal bool IsDone { get; set; }
}
