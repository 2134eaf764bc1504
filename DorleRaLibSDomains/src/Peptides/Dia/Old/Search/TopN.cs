/*
 * Keeps the N highest-scoring items: a sorted list holds them in ascending score order, Add evicts
 * the lowest once full, and enumeration yields highest score first.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace DorleRaLibS.Domains.Peptides.Dia.Old.Search
{
    public class TopN<T> : IEnumerable<T> {
        private readonly SortedList<double, T> matches;

        public int N { get; }
        public int Count { get => matches.Count; }

        public TopN (int n) {
            N = n;
            // The comparer never reports equality, so equal scores can coexist rather than clash
            // as duplicate keys.
            matches = new SortedList<double, T>(n, new DuplicateComparer<double>());
        }

        public TopN(int n, IEnumerable<T> elements, Func<T, double> getElementScore) : this(n) {
            foreach(T element in elements) {
                Add(getElementScore(element), element);
            }
        }

        public bool Add(double score, T match)
        {
            if (matches.Count < N)
            {
                matches.Add(score, match);
                return true;
            }
            else if (score > matches.First().Key)
            {
                // Index 0 holds the lowest score, so inserting then removing it keeps the count at
                // N; with N = 2 holding 1 and 3, Add(2, x) leaves 2 and 3.
                matches.Add(score, match);
                matches.RemoveAt(0);
                return true;
            }
            return false;
        }

        public IEnumerator<T> GetEnumerator()
        {
            // Reversing the ascending values puts the best score first.
            return matches.Values.Reverse().GetEnumerator();
        }

        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }

        public class DuplicateComparer<TKey> : IComparer<TKey> where TKey : IComparable
        {
            public int Compare(TKey x, TKey y)
            {
                int result = x.CompareTo(y);

                if (result == 0)
                {
                    // Because 0 is never returned, key lookups cannot match an entry, so only
                    // index access is used.
                    result = 1;
                }

                return result;
            }
        }
    }
}
