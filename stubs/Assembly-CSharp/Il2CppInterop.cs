// Stand-in for Il2CppInterop: the managed wrapper base of every game object and the native arrays.
using System;
using System.Threading;

namespace Il2CppInterop.Runtime.InteropTypes
{
    /// <summary>Wrapper of a native object: a unique non-zero pointer and checked casts.</summary>
    public class Il2CppObjectBase
    {
        private static long _nextPointer;

        public IntPtr Pointer { get; private set; } = new IntPtr(Interlocked.Increment(ref _nextPointer));

        /// <summary>A copied wrapper stands for a new native object.</summary>
        protected void RefreshPointer() => Pointer = new IntPtr(Interlocked.Increment(ref _nextPointer));

        public T TryCast<T>() where T : Il2CppObjectBase => this as T;

        /// <summary>The object's type in the game runtime.</summary>
        public Il2CppSystem.Type GetIl2CppType() => new Il2CppSystem.Type(GetType());

        public T Cast<T>() where T : Il2CppObjectBase
            => this as T ?? throw new InvalidCastException($"{GetType().Name} is not a {typeof(T).Name}.");
    }
}

namespace Il2CppInterop.Runtime.InteropTypes.Arrays
{
    /// <summary>A native array of object references.</summary>
    public class Il2CppReferenceArray<T> : Il2CppObjectBase
    {
        private readonly T[] _items;
        public Il2CppReferenceArray(T[] items) => _items = items;
        public int Length => _items.Length;
        public T this[int index] { get => _items[index]; set => _items[index] = value; }
    }

    /// <summary>A native array of values.</summary>
    public class Il2CppStructArray<T> : Il2CppObjectBase
    {
        private readonly T[] _items;
        public Il2CppStructArray(long size) => _items = new T[size];
        public int Length => _items.Length;
        public T this[int index] { get => _items[index]; set => _items[index] = value; }
    }
}
