// Stand-in for Unity.Collections.NativeArray<T> and Allocator: a managed array wrapper.
using System;

namespace Unity.Collections
{
    public enum Allocator { Invalid = 0, None = 1, Temp = 2, TempJob = 3, Persistent = 4 }

    public struct NativeArray<T> : IDisposable where T : struct
    {
        T[] items;
        public NativeArray(T[] array, Allocator allocator) { items = (T[])array.Clone(); }
        /// <summary>
        /// The allocator is ignored; Unity rejects Invalid and None, this stub does not.
        /// </summary>
        public NativeArray(int length, Allocator allocator) { items = new T[length]; }
        public int Length => items?.Length ?? 0;
        public bool IsCreated => items != null;
        public T this[int index] { get => items[index]; set => items[index] = value; }
        public T[] ToArray() => (T[])(items ?? new T[0]).Clone();
        public void Dispose() => items = null;
    }
}
