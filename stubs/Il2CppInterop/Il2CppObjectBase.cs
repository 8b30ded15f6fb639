// Stand-in for Il2CppInterop.Runtime.InteropTypes.Il2CppObjectBase: every engine object of the stand-ins derives from it.
// A pointer is a counter handed out at construction and kept in a weak table so it can be resolved back.
namespace Il2CppInterop.Runtime.InteropTypes;

public class Il2CppObjectBase
{
    private static long _next;
    private static readonly Dictionary<IntPtr, WeakReference<Il2CppObjectBase>> Table = new();
    private static int _pruneAt = 1024;

    public IntPtr Pointer { get; }

    // False until UnityEngine.Object.Destroy; a host or test may set it to act out a collected wrapper.
    public bool WasCollected { get; set; }

    public Il2CppObjectBase() : this(IntPtr.Zero) { }

    public Il2CppObjectBase(IntPtr pointer)
    {
        Pointer = pointer != IntPtr.Zero ? pointer : NewPointer();
        lock (Table)
        {
            if (!Table.TryGetValue(Pointer, out var held) || !held.TryGetTarget(out _))
            {
                Table[Pointer] = new WeakReference<Il2CppObjectBase>(this);
            }
            if (Table.Count > _pruneAt)
            {
                foreach (var key in Table.Where(p => !p.Value.TryGetTarget(out _)).Select(p => p.Key).ToList())
                {
                    Table.Remove(key);
                }
                _pruneAt = Math.Max(1024, Table.Count * 2);
            }
        }
    }

    public static IntPtr NewPointer() => new IntPtr(Interlocked.Increment(ref _next));

    public static Il2CppObjectBase FromPointer(IntPtr pointer)
    {
        if (pointer == IntPtr.Zero) return null;
        lock (Table)
        {
            return Table.TryGetValue(pointer, out var held) && held.TryGetTarget(out var target) ? target : null;
        }
    }

    public static T FromPointer<T>(IntPtr pointer) where T : class => FromPointer(pointer) as T;

    public T TryCast<T>() where T : class => this as T;
}
