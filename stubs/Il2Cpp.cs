// Stand-in for Il2CppInterop and the game's Il2CppSystem types: plain managed objects that carry a
// fake native pointer, so the plug-in can run without the IL2CPP runtime. The real game replaces it.
using System;
using System.Collections.Generic;
using System.Threading;

namespace Il2CppInterop.Runtime.InteropTypes
{
    public class Il2CppObjectBase
    {
        private static long _nextPointer = 0x10000;

        /// <summary>The object's "native" address: non-zero, unique and fixed for its life.</summary>
        public IntPtr Pointer { get; }

        public Il2CppObjectBase(IntPtr pointer) { Pointer = pointer; }

        public Il2CppObjectBase() : this(NewPointer()) { }

        internal static IntPtr NewPointer() { return new IntPtr(Interlocked.Add(ref _nextPointer, 16)); }

        /// <summary>
        /// Checks only the managed type and returns this same object; Il2CppInterop's TryCast tests
        /// the native object's IL2CPP class and can return a new wrapper for it.
        /// </summary>
        public T TryCast<T>() where T : Il2CppObjectBase { return this as T; }
    }
}

namespace Il2CppInterop.Runtime.InteropTypes.Arrays
{
    public class Il2CppReferenceArray<T> : Il2CppObjectBase where T : Il2CppObjectBase
    {
        private readonly T[] _items;

        public Il2CppReferenceArray(long length) { _items = new T[length]; }

        public int Length { get { return _items.Length; } }

        public T this[int index] { get { return _items[index]; } set { _items[index] = value; } }
    }

    public class Il2CppStructArray<T> : Il2CppObjectBase where T : unmanaged
    {
        internal readonly T[] Values;

        public Il2CppStructArray(T[] values) { Values = (T[])values.Clone(); }
    }
}

namespace Il2CppInterop.Runtime
{
    public static class Il2CppType
    {
        public static Il2CppSystem.Type Of<T>() { return new Il2CppSystem.Type(typeof(T)); }
    }
}

namespace Il2CppInterop.Runtime.Injection
{
    public static class ClassInjector
    {
        private static readonly HashSet<Type> Registered = new HashSet<Type>();

        /// <summary>
        /// Only records the type, so that Engine.AddComponent accepts it; Il2CppInterop builds a
        /// native IL2CPP class for the type, which nothing here does.
        /// </summary>
        public static void RegisterTypeInIl2Cpp<T>() where T : class
        {
            lock (Registered) Registered.Add(typeof(T));
        }

        internal static bool IsRegistered(Type t) { lock (Registered) return Registered.Contains(t); }
    }
}

namespace Il2CppSystem
{
    public class Object : Il2CppInterop.Runtime.InteropTypes.Il2CppObjectBase
    {
        public Object() { }
        public Object(IntPtr pointer) : base(pointer) { }

        public Type GetIl2CppType() { return new Type(GetType()); }
    }

    public class Type : Object
    {
        internal readonly System.Type Managed;

        internal Type(System.Type managed) { Managed = managed; }

        public string Name { get { return Managed.Name; } }
    }
}

namespace Il2CppSystem.Collections.Generic
{
    public class List<T> : Il2CppSystem.Object
    {
        private readonly System.Collections.Generic.List<T> _items = new System.Collections.Generic.List<T>();

        public int Count { get { return _items.Count; } }

        public T this[int index] { get { return _items[index]; } }

        public void Add(T item) { _items.Add(item); }
    }
}
