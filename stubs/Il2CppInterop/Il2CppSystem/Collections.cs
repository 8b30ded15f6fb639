// Stand-in for Il2CppSystem.Collections(.Generic): IEnumerator (resolvable by pointer), List<T>, Dictionary<K,V>, Queue<T>
// as managed collections that are also Il2CppSystem.Object.
using Il2CppInterop.Runtime.InteropTypes;
using Il2CppInterop.Runtime.InteropTypes.Arrays;

namespace Il2CppSystem.Collections
{
    // Either wraps a managed enumerator (coroutines) or, built from a pointer, forwards to the object behind it.
    public class IEnumerator : Object, System.Collections.IEnumerator
    {
        private readonly System.Collections.IEnumerator _managed;

        public IEnumerator(IntPtr pointer) : base(pointer)
        {
            _managed = FromPointer(pointer) as System.Collections.IEnumerator;
        }

        public IEnumerator(System.Collections.IEnumerator managed) { _managed = managed; }

        public System.Collections.IEnumerator Managed => _managed;

        public bool MoveNext() => _managed != null && _managed.MoveNext();
        object System.Collections.IEnumerator.Current => _managed?.Current;
        public void Reset() => _managed?.Reset();
    }
}

namespace Il2CppSystem.Collections.Generic
{
    // Enumerator handed out by the collections; it has a pointer so it can be walked through Il2CppSystem.Collections.IEnumerator.
    public class Enumerator<T> : Object, IEnumerator<T>
    {
        private readonly IEnumerator<T> _inner;
        public Enumerator(IEnumerable<T> items) { _inner = items.GetEnumerator(); }
        public T Current => _inner.Current;
        object System.Collections.IEnumerator.Current => _inner.Current;
        public bool MoveNext() => _inner.MoveNext();
        public void Reset() => _inner.Reset();
        public void Dispose() => _inner.Dispose();
    }

    public class List<T> : Object, IList<T>, IReadOnlyList<T>
    {
        private readonly System.Collections.Generic.List<T> _items;

        public List() { _items = new System.Collections.Generic.List<T>(); }
        public List(IEnumerable<T> items) { _items = new System.Collections.Generic.List<T>(items); }

        public int Count => _items.Count;
        public bool IsReadOnly => false;
        public T this[int index] { get => _items[index]; set => _items[index] = value; }
        public void Add(T item) => _items.Add(item);
        public void Insert(int index, T item) => _items.Insert(index, item);
        public bool Remove(T item) => _items.Remove(item);
        public void RemoveAt(int index) => _items.RemoveAt(index);
        public bool Contains(T item) => _items.Contains(item);
        public int IndexOf(T item) => _items.IndexOf(item);
        public void Clear() => _items.Clear();
        public void CopyTo(T[] array, int arrayIndex) => _items.CopyTo(array, arrayIndex);
        public Enumerator<T> GetEnumerator() => new(_items);
        IEnumerator<T> IEnumerable<T>.GetEnumerator() => GetEnumerator();
        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public class Dictionary<TKey, TValue> : Object, IEnumerable<KeyValuePair<TKey, TValue>>
    {
        private readonly System.Collections.Generic.Dictionary<TKey, TValue> _items = new();

        public int Count => _items.Count;
        public TValue this[TKey key] { get => _items[key]; set => _items[key] = value; }
        public bool ContainsKey(TKey key) => _items.ContainsKey(key);
        public bool Remove(TKey key) => _items.Remove(key);
        public Enumerator<KeyValuePair<TKey, TValue>> GetEnumerator() => new(_items);
        IEnumerator<KeyValuePair<TKey, TValue>> IEnumerable<KeyValuePair<TKey, TValue>>.GetEnumerator() => GetEnumerator();
        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public class Queue<T> : Object, IEnumerable<T>
    {
        private readonly System.Collections.Generic.Queue<T> _items = new();

        public int Count => _items.Count;
        public void Enqueue(T item) => _items.Enqueue(item);
        public T Dequeue() => _items.Dequeue();
        public Il2CppArrayBase<T> ToArray() => new(_items.ToArray());
        public void Clear() => _items.Clear();
        public Enumerator<T> GetEnumerator() => new(_items);
        IEnumerator<T> IEnumerable<T>.GetEnumerator() => GetEnumerator();
        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();
    }
}
