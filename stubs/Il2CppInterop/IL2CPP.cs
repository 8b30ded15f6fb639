// Stand-in for Il2CppInterop.Runtime (IL2CPP native calls, Il2CppException, Il2CppType, DelegateSupport).
// Native methods are managed delegates registered under fresh ids; il2cpp_runtime_invoke calls them.
using Il2CppInterop.Runtime.InteropTypes;

namespace Il2CppInterop.Runtime;

public unsafe delegate IntPtr NativeMethod(IntPtr obj, void** args);

public static class IL2CPP
{
    private static readonly Dictionary<IntPtr, NativeMethod> Methods = new();

    public static IntPtr RegisterNativeMethod(NativeMethod method)
    {
        if (method == null) throw new ArgumentNullException(nameof(method));
        IntPtr id = Il2CppObjectBase.NewPointer();
        lock (Methods) Methods[id] = method;
        return id;
    }

    public static unsafe IntPtr il2cpp_runtime_invoke(IntPtr method, IntPtr obj, void** args, ref IntPtr exc)
    {
        exc = IntPtr.Zero;
        NativeMethod target;
        lock (Methods) Methods.TryGetValue(method, out target);
        try
        {
            if (target == null) throw new MissingMethodException($"no native method registered under {method}");
            return target(obj, args);
        }
        catch (Exception ex)
        {
            exc = new Il2CppSystem.Exception(ex).Pointer;
            return IntPtr.Zero;
        }
    }

    // Internal calls by name: an engine stand-in registers its managed implementation, callers resolve it to their own delegate type.
    private static readonly Dictionary<string, Delegate> ICalls = new();

    public static void RegisterICall(string name, Delegate implementation)
    {
        lock (ICalls) ICalls[name] = implementation;
    }

    public static T ResolveICall<T>(string signature) where T : Delegate
    {
        Delegate found;
        lock (ICalls) ICalls.TryGetValue(signature, out found);
        if (found == null) throw new EntryPointNotFoundException($"internal call {signature} not found");
        return found as T ?? (T)Delegate.CreateDelegate(typeof(T), found.Target, found.Method);
    }

    public static IntPtr Il2CppObjectBaseToPtrNotNull(Il2CppObjectBase obj) =>
        obj?.Pointer ?? throw new NullReferenceException("object is null");
}

public class Il2CppException : Exception
{
    public Il2CppException(IntPtr exception) : base(MessageOf(exception), Il2CppObjectBase.FromPointer<Il2CppSystem.Exception>(exception)?.Managed) { }

    private static string MessageOf(IntPtr exception) =>
        Il2CppObjectBase.FromPointer<Il2CppSystem.Exception>(exception)?.Managed is { } ex
            ? $"{ex.GetType().Name}: {ex.Message}"
            : "Il2Cpp exception";

    public static void RaiseExceptionIfNecessary(IntPtr returnedException)
    {
        if (returnedException != IntPtr.Zero) throw new Il2CppException(returnedException);
    }
}

public static class Il2CppType
{
    public static Il2CppSystem.Type Of<T>() => Il2CppSystem.Type.From(typeof(T));
}

public static class DelegateSupport
{
    public static T ConvertDelegate<T>(Delegate @delegate) where T : Delegate
    {
        if (@delegate == null) return null;
        if (@delegate is T same) return same;
        return (T)Delegate.CreateDelegate(typeof(T), @delegate.Target, @delegate.Method);
    }
}
