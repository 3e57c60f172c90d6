// Stand-in for Il2CppInterop and the Il2CppSystem types: plain managed objects take the place of
// IL2CPP's wrapped native ones. Called members only.
using System.Collections;
using System.Runtime.CompilerServices;

namespace Il2CppInterop.Runtime.InteropTypes
{
    /// <summary>
    /// Pointers here are counter values 16 apart, starting at 0x1010. They are not addresses of
    /// native objects as in Il2CppInterop, so nothing can be read through them.
    /// </summary>
    public class Il2CppObjectBase
    {
        static long _next = 0x1000;
        static readonly Dictionary<IntPtr, WeakReference<Il2CppObjectBase>> Live = new();

        /// <summary>Unique per object, as a native pointer is.</summary>
        public IntPtr Pointer { get; }

        public Il2CppObjectBase() { Pointer = NewPointer(); lock (Live) Live[Pointer] = new(this); }
        public static IntPtr NewPointer() => new IntPtr(Interlocked.Add(ref _next, 16));
        /// <summary>A wrapper around an object that already exists: <see cref="Target"/> finds it.</summary>
        public Il2CppObjectBase(IntPtr pointer) { Pointer = pointer; lock (Live) if (!Live.ContainsKey(pointer)) Live[pointer] = new(this); }

        /// <summary>The object that this pointer was first given to.</summary>
        public static Il2CppObjectBase? Target(IntPtr p) { lock (Live) return Live.TryGetValue(p, out var w) && w.TryGetTarget(out var o) ? o : null; }

        /// <summary>
        /// Casts only by the managed type of this object, or of the first object registered under
        /// its pointer. Il2CppInterop checks the IL2CPP class of the native object and can wrap it
        /// anew as T.
        /// </summary>
        public T? TryCast<T>() where T : class => this as T ?? Target(Pointer) as T;
        public T Cast<T>() where T : class => TryCast<T>() ?? throw new InvalidCastException($"{GetType().Name} is not {typeof(T).Name}");
        public Il2CppSystem.Type GetIl2CppType() => Il2CppSystem.Type.Of(GetType());
    }
}

namespace Il2CppInterop.Runtime.InteropTypes.Arrays
{
    public class Il2CppArrayBase<T> : Il2CppSystem.Object, IEnumerable<T>
    {
        protected readonly T[] Items;
        public Il2CppArrayBase(T[] items) { Items = items; }
        public int Length => Items.Length;
        public int Count => Items.Length;
        public T this[int i] { get => Items[i]; set => Items[i] = value; }
        public IEnumerator<T> GetEnumerator() => ((IEnumerable<T>)Items).GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => Items.GetEnumerator();
        public static implicit operator T[](Il2CppArrayBase<T> a) => a.Items;
    }
    public class Il2CppReferenceArray<T> : Il2CppArrayBase<T> where T : class
    {
        public Il2CppReferenceArray(T[] items) : base(items) { }
        public static implicit operator Il2CppReferenceArray<T>(T[] a) => new(a);
    }
    public class Il2CppStructArray<T> : Il2CppArrayBase<T> where T : struct
    {
        public Il2CppStructArray(T[] items) : base(items) { }
        public static implicit operator Il2CppStructArray<T>(T[] a) => new(a);
    }
}

namespace Il2CppInterop.Runtime
{
    /// <summary>
    /// ConvertDelegate only rebinds the same method and target to T, so T must have a matching
    /// signature. Il2CppInterop instead makes a native IL2CPP delegate that calls the managed one.
    /// </summary>
    public static class DelegateSupport
    {
        /// <summary>A delegate of type T that calls the managed one.</summary>
        public static T ConvertDelegate<T>(Delegate d) where T : Delegate =>
            (T)Delegate.CreateDelegate(typeof(T), d.Target, d.Method);
    }

    public static class Il2CppType
    {
        public static Il2CppSystem.Type Of<T>() => Il2CppSystem.Type.Of(typeof(T));
    }
}

namespace Il2CppSystem
{
    public class Object : Il2CppInterop.Runtime.InteropTypes.Il2CppObjectBase
    {
        public Object() { }
        public Object(IntPtr pointer) : base(pointer) { }
    }

    public delegate void Action();
    public delegate void Action<in T>(T obj);

    public sealed class Type : Object
    {
        static readonly Dictionary<System.Type, Type> Known = new();
        readonly System.Type _t;
        Type(System.Type t) { _t = t; }
        internal static Type Of(System.Type t) { lock (Known) return Known.TryGetValue(t, out var k) ? k : Known[t] = new Type(t); }
        public string Name => _t.Name;
        public string FullName => _t.FullName ?? _t.Name;
        public override string ToString() => FullName;
    }

    /// <summary>IL2CPP's span over chars; here the string it was made from.</summary>
    public readonly struct ReadOnlySpan<T>
    {
        public readonly string Text;
        public ReadOnlySpan(string text) { Text = text; }
        public override string ToString() => Text;
    }

    public static class MemoryExtensions
    {
        public static ReadOnlySpan<char> AsSpan(string text) => new(text);
    }
}

namespace Il2CppSystem.Collections.Generic
{
    public class List<T> : Il2CppSystem.Object, IEnumerable<T>
    {
        readonly System.Collections.Generic.List<T> _items = new();
        public List() { }
        public List(IEnumerable<T> items) { _items.AddRange(items); }
        public int Count => _items.Count;
        public T this[int i] { get => _items[i]; set => _items[i] = value; }
        public void Add(T item) => _items.Add(item);
        public bool Remove(T item) => _items.Remove(item);
        public bool Contains(T item) => _items.Contains(item);
        public int IndexOf(T item) => _items.IndexOf(item);
        public void Clear() => _items.Clear();
        public T[] ToArray() => _items.ToArray();
        public IEnumerator<T> GetEnumerator() => _items.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => _items.GetEnumerator();
    }

    public class Dictionary<TKey, TValue> : Il2CppSystem.Object, IEnumerable<System.Collections.Generic.KeyValuePair<TKey, TValue>> where TKey : notnull
    {
        readonly System.Collections.Generic.Dictionary<TKey, TValue> _map = new();
        public int Count => _map.Count;
        public TValue this[TKey k] { get => _map[k]; set => _map[k] = value; }
        public bool TryGetValue(TKey k, out TValue v) => _map.TryGetValue(k, out v!);
        public bool ContainsKey(TKey k) => _map.ContainsKey(k);
        public void Add(TKey k, TValue v) => _map.Add(k, v);
        public IEnumerable<TKey> Keys => _map.Keys;
        public IEnumerable<TValue> Values => _map.Values;
        public IEnumerator<System.Collections.Generic.KeyValuePair<TKey, TValue>> GetEnumerator() => _map.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => _map.GetEnumerator();
    }
}
