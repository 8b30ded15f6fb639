// Stand-in for the Il2CppSystem (Il2Cppmscorlib) types the plugin uses: Object, Type, Action, Exception, ArraySegment<T>.
using Il2CppInterop.Runtime.InteropTypes;
using Il2CppInterop.Runtime.InteropTypes.Arrays;

namespace Il2CppSystem;

public class Object : Il2CppObjectBase
{
    public Object() { }
    public Object(IntPtr pointer) : base(pointer) { }

    public Type GetIl2CppType() => Type.From(GetType());
}

public class Type : Object
{
    private static readonly Dictionary<System.Type, Type> Cache = new();

    private Type(System.Type managed) { ManagedType = managed; }

    public System.Type ManagedType { get; }
    public string Name => ManagedType.Name;

    public static Type From(System.Type managed)
    {
        if (managed == null) return null;
        lock (Cache)
        {
            if (!Cache.TryGetValue(managed, out var type)) Cache[managed] = type = new Type(managed);
            return type;
        }
    }

    public override string ToString() => ManagedType.FullName;
}

public delegate void Action();

public class Exception : Object
{
    public Exception(System.Exception managed) { Managed = managed; }
    public System.Exception Managed { get; }
}

public class ArraySegment<T> : Object
{
    public ArraySegment(Il2CppArrayBase<T> array) : this(array, 0, array?.Length ?? 0) { }

    public ArraySegment(Il2CppArrayBase<T> array, int offset, int count)
    {
        Array = array;
        Offset = offset;
        Count = count;
    }

    public Il2CppArrayBase<T> Array { get; }
    public int Offset { get; }
    public int Count { get; }
}
