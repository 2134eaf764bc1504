/*
 * Holds a list of MassList objects with indexed access, appending, sorting by average mass and
 * filtering by member count.
 */
using System.Collections.Generic;
using BaseLibS.Num;
using MsLib.Util;

namespace DorleRaLibS.Domains.Peptides.Matching
{
    public class MassListSet
    {
        private List<MassList> massLists = new List<MassList>();

        private MassListSet(List<MassList> massLists)
        {
            this.massLists = massLists;
        }

        public MassListSet() {}

        public int Count => massLists.Count;

        public void Add(MassList list) { massLists.Add(list); }

        public MassList this[int i] => massLists[i];

        private MassListSet SubList(int[] indices) { return new MassListSet(ArrayUtils.SubList(massLists, indices)); }

        /// <summary>
        /// Returns a new set ordered by AvMass along with the sorted masses, then clears this set's
        /// list, so only the returned set stays usable.
        /// </summary>
        public MassListSet Sort(out double[] masses)
        {
            masses = new double[massLists.Count]; for (int i = 0; i < masses.Length; i++) masses[i] = massLists[i].AvMass;
            int[] order = ArrayUtils.Order(masses); masses = ArrayUtils.SubArray(masses, order);
            List<MassList> ca1 = ArrayUtils.SubList(massLists, order); massLists.Clear();
            return new MassListSet(ca1);
        }

        public void AddRange(MassListSet lists) { for (int i = 0; i < lists.Count; i++) { massLists.Add(lists[i]); } }

        public MassListSet RemoveSingletons()
        {
            // Keeps lists whose CountIncludeFdr exceeds 1; the original set is left unchanged.
            List<int> inds = new List<int>(); for (int i = 0; i < massLists.Count; i++) { if (massLists[i].CountIncludeFdr > 1) inds.Add(i); }
            return SubList(inds.ToArray());
        }

        /// <summary>
        /// Sets the list to null, so any later member call throws a NullReferenceException.
        /// </summary>
        public void Dispose() { massLists.Clear(); massLists = null; }
    }
}
