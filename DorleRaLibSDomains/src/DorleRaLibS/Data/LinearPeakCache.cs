using System;

namespace DorleRaLibS.Data
{
    /// <summary>
    /// Bandwith-matrix based cache containing the last LC points.
    /// The cache value is null when not there (what qualifies this cache only for reference types, like 'Model4DAlign' or 'PeptideFeature').
    /// <para />
    /// Once a cache miss occurs, everything before the current left bound is automatically eliminated. Therefore, the algorithm 
    /// should ensure that access to peaks is monotonically increasing.
    /// </summary>
    public class LinearPeakCache<T>
    {
        private readonly int _initialCacheSize;

        private T[] _cache;
        private int _start;

        public LinearPeakCache(int initialCacheSize)
        {
            _initialCacheSize = initialCacheSize;
            _cache = new T[_initialCacheSize];
        }

        /// <summary>If not true, nothing was found. If true, the item is cached. Be sure to call 'CheckIfResizeNeeded' before.</summary>
        public bool TryGet(int indexOrdered, out T item)
        {
            // Index must be within [_start, _start + _cache.Length).
            int iloc = indexOrdered - _start;

            // OUT OF RANGE EXCEPTION when index non monotone (indexOrdered-1 > index(this==call) > indexOrdered where indexOrdered - 1 had been previousl in indexOrdered)
            item = _cache[iloc];

            // Empty slots hold default(T), so only a null entry counts as a miss.
            if (item == null)
            {
                return false;
            }
            else
                return true;
        }

        /// <summary>Add. Be sure to call 'CheckIfResizeNeeded' before.</summary>
        public void Set(int indexOrdered, T item)
        {
            int iloc = indexOrdered - _start;
            _cache[iloc] = item;
        }

        public void CheckIfResizeNeeded(int indexOrdered, int leftBound)
        {
            // resize = keep the bandwidth matrix
            // cleanup by shifting left bound is not done here because left bound also depends on other conditions

            int iloc = indexOrdered - _start;

            if (iloc < _cache.Length)
                return;

            int ileftloc = leftBound - _start;
            // Sized to hold leftBound through indexOrdered, at least the initial size. Example:
            // initial 100, leftBound 200, index 250 gives max(100, 51) = 100 slots.
            int capacity = Math.Max(_initialCacheSize, indexOrdered - leftBound + 1);

            T[] cachenew = new T[capacity];
            // Keeps only entries from leftBound to the old end, so leftBound must lie between
            // _start and _start + _cache.Length.
            Array.Copy(_cache, ileftloc, cachenew, 0, _cache.Length - ileftloc);

            _cache = cachenew;
            // Indexes below leftBound now map to negative slots and throw.
            _start = leftBound;
        }
    }
}
