using System.Collections.Generic;
using DorleRaLibS.Domains.Peptides.Dia.Data;

namespace DorleRaLibS.Domains.Peptides.Dia.DataSimple {
    /// <summary>
    /// The matches of a library entry on the retention-time axis: per retention-time index the
    /// precursor profile matched there and, per fragment, the fragment profile (-1 for none).
    /// Only the indices where something matched are listed.
    /// </summary>
    public class MapSimple : IMap {
        private int[] rtInds;
        private int[] precMap;
        private int[][] fragMaps;

        public MapSimple(int[] precMap, int[][] fragMaps) {
            this.precMap = precMap;
            this.fragMaps = fragMaps;
            var inds = new List<int>();
            for (int j = 0; j < precMap.Length; j++) {
                bool any = precMap[j] >= 0;
                foreach (int[] f in fragMaps) {
                    any |= j < f.Length && f[j] >= 0;
                }
                if (any) inds.Add(j);
            }
            rtInds = inds.ToArray();
        }

        public int Count => rtInds.Length;

        public int GetRtIndAt(int ind) {
            return rtInds[ind];
        }

        public int GetImsIndAt(int ind) {
            return 0;
        }

        /// <summary>Fragment slots (-1 for the precursor, which comes first) and their profile indices.</summary>
        public (int[], int[]) GetValueAt(int ind) {
            int j = rtInds[ind];
            var slots = new List<int>();
            var profiles = new List<int>();
            if (precMap[j] >= 0) {
                slots.Add(-1);
                profiles.Add(precMap[j]);
            }
            for (int i = 0; i < fragMaps.Length; i++) {
                if (j < fragMaps[i].Length && fragMaps[i][j] >= 0) {
                    slots.Add(i);
                    profiles.Add(fragMaps[i][j]);
                }
            }
            return (slots.ToArray(), profiles.ToArray());
        }

        public void Dispose() {
            rtInds = null;
            precMap = null;
            fragMaps = null;
        }
    }
}
