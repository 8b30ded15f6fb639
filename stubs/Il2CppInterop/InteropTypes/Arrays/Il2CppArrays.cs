// Stand-in for Il2CppInterop.Runtime.InteropTypes.Arrays: Il2Cpp arrays backed by a managed T[], with conversions to and from T[].
using System.Collections;

namespace Il2CppInterop.Runtime.InteropTypes.Arrays;

public class Il2CppArrayBase<T> : Il2CppObjectBase, IList<T>, IReadOnlyList<T>
{
    protected readonly T[] Items;

    public Il2CppArrayBase(int size) { Items = new T[size]; }

    public Il2CppArrayBase(T[] items) { Items = items == null ? Array.Empty<T>() : (T[])items.Clone(); }

    public int Length => Items.Length;
    public int Count => Items.Length;
    public bool IsReadOnly => false;

    public T this[int index]
    {
        get => Items[index];
        set => Items[index] = value;
    }

    public IEnumerator<T> GetEnumerator() => ((IEnumerable<T>)Items).GetEnumerator();
    IEnumerator IEnumerable.GetEnumerator() => Items.GetEnumerator();
    public int IndexOf(T item) => Array.IndexOf(Items, item);
    public bool Contains(T item) => IndexOf(item) >= 0;
    public void CopyTo(T[] array, int arrayIndex) => Items.CopyTo(array, arrayIndex);
    public void Add(T item) => throw new NotSupportedException("fixed size");
    public void Clear() => Array.Clear(Items);
    public void Insert(int index, T item) => throw new NotSupportedException("fixed size");
    public bool Remove(T item) => throw new NotSupportedException("fixed size");
    public void RemoveAt(int index) => throw new NotSupportedException("fixed size");

    public static implicit operator T[](Il2CppArrayBase<T> array) => array == null ? null : (T[])array.Items.Clone();
}

public class Il2CppReferenceArray<T> : Il2CppArrayBase<T> where T : class
{
    public Il2CppReferenceArray(int size) : base(size) { }
    public Il2CppReferenceArray(T[] items) : base(items) { }

    public static implicit operator Il2CppReferenceArray<T>(T[] items) => items == null ? null : new Il2CppReferenceArray<T>(items);
    public static implicit operator T[](Il2CppReferenceArray<T> array) => array == null ? null : (T[])array.Items.Clone();
}

public class Il2CppStructArray<T> : Il2CppArrayBase<T> where T : unmanaged
{
    public Il2CppStructArray(int size) : base(size) { }
    public Il2CppStructArray(T[] items) : base(items) { }

    public static implicit operator T[](Il2CppStructArray<T> array) => array == null ? null : (T[])array.Items.Clone();
}

public class Il2CppStringArray : Il2CppArrayBase<string>
{
    public Il2CppStringArray(string[] items) : base(items) { }
}
