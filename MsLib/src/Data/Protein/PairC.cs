/*
 * A Tuple whose instances sort by Item1 first, with ties on Item1 broken by comparing Item2.
 */
using System;

namespace MsLib.Data.Protein {
    public class PairC<T1, T2> : Tuple<T1, T2>, IComparable<PairC<T1, T2>> where T1 : IComparable where T2 : IComparable {
        public PairC(T1 first, T2 second) : base(first, second) {
        }

        public int CompareTo(PairC<T1,T2> other) {
            int comp = Item1.CompareTo(other.Item1);
            return comp != 0 ? comp : Item2.CompareTo(other.Item2);
        }
    }
}
