/*
 * Gathers the union of keys from a precursor dictionary and per-fragment dictionaries so callers
 * can walk key positions 0..Count-1. For each position they decode an RT and ion-mobility index
 * and learn which dictionaries hold the key.
 */
using DorleRaLibS.Domains.Peptides.Dia.Data;
using System.Collections.Generic;
using System.Linq;

namespace DorleRaLibS.Domains.Peptides.Dia.DataTims
{
    public class MapTims : IMap
    {
        /// <summary>
        /// Divisor splitting a key into RT index (quotient) and ion-mobility index (remainder).
        /// </summary>
        public const int maxImsInds = short.MaxValue;

        private int[] keys;
        private Dictionary<int, int> mapPrec;
        private Dictionary<int, int>[] mapFrag;

        public int Count => keys.Length;

        public MapTims(Dictionary<int, int> mapPrec, Dictionary<int, int>[] mapFrag)
        {
            HashSet<int> allKeys = new HashSet<int>();
            foreach (int key in mapPrec.Keys)
                allKeys.Add(key);
            foreach (var dict in mapFrag)
                foreach (int key in dict.Keys)
                    allKeys.Add(key);
            // HashSet order is unspecified, so key positions are only meaningful within this
            // instance.
            this.keys = allKeys.ToArray();
            this.mapPrec = mapPrec;
            this.mapFrag = mapFrag;
        }

        public int GetRtIndAt(int ind)
        {
            // For example, key 65536 gives RT index 2 and ion-mobility index 2.
            return keys[ind] / maxImsInds;
        }

        public int GetImsIndAt(int ind)
        {
            return keys[ind] % maxImsInds;
        }

        public (int[], int[]) GetValueAt(int ind)
        {
            List<int> fragInds = new List<int>();
            List<int> matchInds = new List<int>();
            int key = keys[ind];
            if (mapPrec.ContainsKey(key))
            {
                // -1 marks the precursor entry; fragment entries carry their dictionary's index.
                fragInds.Add(-1);
                matchInds.Add(mapPrec[key]);
            }
            for (int i = 0; i < mapFrag.Length; i++)
            {
                var dict = mapFrag[i];
                if (dict.ContainsKey(key))
                {
                    fragInds.Add(i);
                    matchInds.Add(dict[key]);
                }
            }
            return (fragInds.ToArray(), matchInds.ToArray());
        }

        /// <summary>
        /// Clears the dictionaries passed to the constructor, which are held by reference.
        /// </summary>
        public void Dispose()
        {
            this.keys = null;
            this.mapPrec.Clear();
            foreach (var dict in mapFrag)
                dict.Clear();
            mapPrec = null;
            mapFrag = null;
        }
    }
}
