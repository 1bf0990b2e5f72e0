// Stand-in for Unity.Collections' NativeArray<T>: a fixed-length array whose copies share one storage until disposed.
using System;

namespace Unity.Collections
{
    public struct NativeArray<T> : IDisposable where T : struct
    {
        T[] buffer;

        // Managed memory always starts cleared, so both options give zeroed elements.
        public NativeArray(int length, Allocator allocator, NativeArrayOptions options = NativeArrayOptions.ClearMemory)
        {
            if (length < 0) throw new ArgumentOutOfRangeException(nameof(length));
            buffer = new T[length];
        }

        public NativeArray(T[] array, Allocator allocator)
        {
            if (array == null) throw new ArgumentNullException(nameof(array));
            buffer = (T[])array.Clone();
        }

        public bool IsCreated => buffer != null;
        public int Length => Storage.Length;

        public T this[int index]
        {
            get => Storage[index];
            set => Storage[index] = value;
        }

        T[] Storage => buffer ?? throw new ObjectDisposedException("The NativeArray has been disposed or was never created.");

        // Only this copy of the struct is marked disposed.
        public void Dispose()
        {
            if (buffer == null) throw new ObjectDisposedException("The NativeArray has already been disposed.");
            buffer = null;
        }

        public static void Copy(T[] src, int srcIndex, NativeArray<T> dst, int dstIndex, int length) => Array.Copy(src, srcIndex, dst.Storage, dstIndex, length);
    }
}
