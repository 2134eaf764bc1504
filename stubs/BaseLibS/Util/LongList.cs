// Stand-in for the outside library's list indexed by long, able to hold more elements than one array can.
using System.Collections;
using System.Collections.Generic;

namespace BaseLibS.Util {
    public class LongList<T> : IEnumerable<T> {
        private const int chunkSize = 1 << 20;
        private readonly List<List<T>> chunks = new List<List<T>>();
        public long Count { get; private set; }

        public T this[long index] {
            get => chunks[(int) (index / chunkSize)][(int) (index % chunkSize)];
            set => chunks[(int) (index / chunkSize)][(int) (index % chunkSize)] = value;
        }

        public void Add(T item) {
            if (Count % chunkSize == 0) chunks.Add(new List<T>());
            chunks[chunks.Count - 1].Add(item);
            Count++;
        }

        public void AddRange(IEnumerable<T> items) {
            foreach (T item in items) Add(item);
        }

        public IEnumerator<T> GetEnumerator() {
            for (long i = 0; i < Count; i++) yield return this[i];
        }

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }
}
