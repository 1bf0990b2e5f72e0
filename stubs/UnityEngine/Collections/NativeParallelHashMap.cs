// Stand-in for Unity.Collections' NativeParallelHashMap: a key/value map whose copies share one storage until disposed.
using System;
using System.Collections.Generic;

namespace Unity.Collections
{
    public struct NativeParallelHashMap<TKey, TValue> : IDisposable where TKey : struct, IEquatable<TKey> where TValue : struct
    {
        Dictionary<TKey, TValue> map;

        public NativeParallelHashMap(int capacity, Allocator allocator) { map = new Dictionary<TKey, TValue>(capacity); }

        public bool IsCreated => map != null;

        Dictionary<TKey, TValue> Storage => map ?? throw new ObjectDisposedException("The NativeParallelHashMap has been disposed or was never created.");

        public int Count() => Storage.Count;

        // A key already present is an error, as in Unity.
        public void Add(TKey key, TValue item)
        {
            if (!Storage.TryAdd(key, item)) throw new ArgumentException("An item with the same key has already been added: " + key);
        }

        public bool TryGetValue(TKey key, out TValue item) => Storage.TryGetValue(key, out item);

        public void Dispose()
        {
            if (map == null) throw new ObjectDisposedException("The NativeParallelHashMap has already been disposed.");
            map = null;
        }
    }
}
