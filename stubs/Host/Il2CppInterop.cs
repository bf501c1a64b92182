/*
 * Stand-in for Il2CppInterop and the Il2CppSystem types the mod touches: every wrapped object has
 * a unique Pointer, knows when its native side was collected (a Unity object once destroyed),
 * and casts by type; the collection types are classes, as interop makes them, so a List can be
 * cast to its IReadOnlyCollection. Delegates convert by binding the same method; injecting a type
 * only records it.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Threading;

namespace Il2CppInterop.Runtime.InteropTypes
{
    public abstract class Il2CppObjectBase
    {
        private static long _lastPointer = 0x10000;
        public IntPtr Pointer { get; private set; }

        protected Il2CppObjectBase() => Pointer = NewPointer();
        protected Il2CppObjectBase(IntPtr pointer) => Pointer = pointer == IntPtr.Zero ? NewPointer() : pointer;

        internal static IntPtr NewPointer() => (IntPtr)Interlocked.Add(ref _lastPointer, 16);
        internal void Repoint() => Pointer = NewPointer();

        /// <summary>True once the native object is gone; only Unity objects can go.</summary>
        public virtual bool WasCollected => false;

        public T TryCast<T>() where T : Il2CppObjectBase => this as T;
        public T Cast<T>() where T : Il2CppObjectBase
            => this as T ?? throw new InvalidCastException($"{GetType().Name} can't be cast to {typeof(T).Name}");
    }
}

namespace Il2CppInterop.Runtime.InteropTypes.Arrays
{
    public class Il2CppReferenceArray<T> : Il2CppInterop.Runtime.InteropTypes.Il2CppObjectBase
    {
        private readonly T[] _items;
        public Il2CppReferenceArray(T[] items) => _items = items;
        public int Length => _items.Length;
        public T this[int i] => _items[i];
    }
}

namespace Il2CppInterop.Runtime
{
    public static class DelegateSupport
    {
        /// <summary>The same method, bound as the delegate type the native side expects.</summary>
        public static T ConvertDelegate<T>(Delegate @delegate) where T : Delegate
            => (T)Delegate.CreateDelegate(typeof(T), @delegate.Target, @delegate.Method);
    }
}

namespace Il2CppInterop.Runtime.Injection
{
    public static class ClassInjector
    {
        internal static readonly HashSet<Type> Registered = new HashSet<Type>();
        public static void RegisterTypeInIl2Cpp<T>() where T : class => Registered.Add(typeof(T));
    }
}

namespace Il2CppSystem
{
    public class Object : Il2CppInterop.Runtime.InteropTypes.Il2CppObjectBase { }
}

namespace Il2CppSystem.Collections.Generic
{
    /// <summary>Made for the engine's copies: gives a copy of itself with its items mapped.</summary>
    internal interface IRemappable { object Remapped(Func<object, object> map); }

    public abstract class IReadOnlyCollection<T> : Il2CppSystem.Object
    {
        public abstract int Count { get; }
    }

    public class List<T> : IReadOnlyCollection<T>, IEnumerable<T>, IRemappable
    {
        private readonly System.Collections.Generic.List<T> _items = new System.Collections.Generic.List<T>();
        public List() { }
        public List(IEnumerable<T> items) => _items.AddRange(items);
        public override int Count => _items.Count;
        public T this[int index] { get => _items[index]; set => _items[index] = value; }
        public void Add(T item) => _items.Add(item);
        public void Insert(int index, T item) => _items.Insert(index, item);
        public void RemoveAt(int index) => _items.RemoveAt(index);
        public void Clear() => _items.Clear();
        public IEnumerator<T> GetEnumerator() => _items.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
        object IRemappable.Remapped(Func<object, object> map) => new List<T>(_items.ConvertAll(i => (T)map(i)));
    }

    public class Dictionary<TKey, TValue> : IReadOnlyCollection<System.Collections.Generic.KeyValuePair<TKey, TValue>>,
        IEnumerable<System.Collections.Generic.KeyValuePair<TKey, TValue>>
    {
        private readonly System.Collections.Generic.Dictionary<TKey, TValue> _items = new System.Collections.Generic.Dictionary<TKey, TValue>();
        public override int Count => _items.Count;
        public TValue this[TKey key] { get => _items[key]; set => _items[key] = value; }
        public void Add(TKey key, TValue value) => _items.Add(key, value);
        public bool TryGetValue(TKey key, out TValue value) => _items.TryGetValue(key, out value);
        public IEnumerator<System.Collections.Generic.KeyValuePair<TKey, TValue>> GetEnumerator() => _items.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }
}
