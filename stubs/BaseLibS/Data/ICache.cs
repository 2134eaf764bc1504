// Stand-in for the outside library's bounded key/value caches (plain and thread-safe).
using System;
using System.Collections.Generic;

namespace BaseLibS.Data {
    public interface ICache<TKey, TValue> {
        /// <summary>Largest number of entries kept; adding beyond it drops the oldest entries.</summary>
        int MaxEntries { get; set; }
        int Count { get; }
        ICollection<TKey> Keys { get; }
        TValue this[TKey key] { get; }
        bool ContainsKey(TKey key);
        /// <summary>Adds the entry, or replaces the value of an existing key.</summary>
        void Add(TKey key, TValue value);
        void Clear();
    }

    public class Cache<TKey, TValue> : ICache<TKey, TValue>, IDisposable {
        private readonly Dictionary<TKey, TValue> map = new Dictionary<TKey, TValue>();
        private readonly Queue<TKey> order = new Queue<TKey>();
        public int MaxEntries { get; set; } = int.MaxValue;
        public int Count => map.Count;
        public ICollection<TKey> Keys => map.Keys;
        public TValue this[TKey key] => map[key];
        public bool ContainsKey(TKey key) => map.ContainsKey(key);

        public void Add(TKey key, TValue value) {
            if (!map.ContainsKey(key)) order.Enqueue(key);
            map[key] = value;
            while (map.Count > MaxEntries && order.Count > 0) map.Remove(order.Dequeue());
        }

        public void Clear() {
            map.Clear();
            order.Clear();
        }

        public void Dispose() => Clear();
    }

    /// <summary>A Cache whose members may be called from several threads at once.</summary>
    public class ThreadSafeCache<TKey, TValue> : ICache<TKey, TValue> {
        private readonly Cache<TKey, TValue> cache = new Cache<TKey, TValue>();
        private readonly object locker = new object();
        public int MaxEntries {
            get { lock (locker) return cache.MaxEntries; }
            set { lock (locker) cache.MaxEntries = value; }
        }
        public int Count { get { lock (locker) return cache.Count; } }
        public ICollection<TKey> Keys { get { lock (locker) return new List<TKey>(cache.Keys); } }
        public TValue this[TKey key] { get { lock (locker) return cache[key]; } }
        public bool ContainsKey(TKey key) { lock (locker) return cache.ContainsKey(key); }
        public void Add(TKey key, TValue value) { lock (locker) cache.Add(key, value); }
        public void Clear() { lock (locker) cache.Clear(); }
    }
}
