// Stand-in for the outside library's array wrapper that compares and hashes by its elements.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace BaseLibS.Data {
    public class EquatableArray<T> : IEquatable<EquatableArray<T>>, IEnumerable<T> {
        public T[] Array { get; }
        public EquatableArray(T[] array) {
            Array = array ?? new T[0];
        }
        public int Length => Array.Length;
        public T this[int i] => Array[i];
        public bool Equals(EquatableArray<T> other) => other != null && Array.SequenceEqual(other.Array);
        public override bool Equals(object obj) => Equals(obj as EquatableArray<T>);
        public override int GetHashCode() {
            unchecked {
                int h = 17;
                foreach (T t in Array) h = h * 31 + (t == null ? 0 : EqualityComparer<T>.Default.GetHashCode(t));
                return h;
            }
        }
        public IEnumerator<T> GetEnumerator() => ((IEnumerable<T>) Array).GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
        public override string ToString() => string.Join(",", Array);
    }
}
