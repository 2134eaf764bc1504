/*
 * Sparse matrix of float profile correlations, with one lazily created dictionary per row keyed by
 * column. Missing rows and missing cells read as NaN. The binary layout is the row count, then for
 * each row a presence flag followed by the dictionary when present.
 */
using System.Collections.Generic;
using System.IO;
using BaseLibS.Util;

namespace DorleRaLibS.Domains.Peptides.Dia.Data {
    public class ProfileCorrelationMatrix {
        /// <summary>
        /// A null row means no values have been set in that row.
        /// </summary>
        private readonly Dictionary<int, float>[] map;
        public ProfileCorrelationMatrix(int len) {
            map = new Dictionary<int, float>[len];
        }

        public ProfileCorrelationMatrix(BinaryReader reader) {
            int len = reader.ReadInt32();
            map = new Dictionary<int, float>[len];
            for (int i = 0; i < len; i++) {
                bool hasMap = reader.ReadBoolean();
                if (!hasMap) continue;
                map[i] = FileUtils.ReadDictionaryIntFloat(reader);
            }
        }

        public void Write(BinaryWriter writer) {
            writer.Write(map.Length);
            foreach (var dict in map) {
                bool hasMap = dict != null;
                writer.Write(hasMap);
                if (!hasMap) continue;
                FileUtils.Write(dict, writer);
            }
        }

        /// <summary>
        /// i must be within 0 to len-1; j may be any int.
        /// </summary>
        public bool HasValueAt(int i, int j) {
            if (map[i] == null) return false;
            return map[i].ContainsKey(j);
        }

        public void SetValueAt(int i, int j, float value) {
            if (map[i] == null) map[i] = new Dictionary<int, float>();
            // Overwrites any existing value. Symmetry is not enforced: setting (i,j) leaves (j,i)
            // unset.
            map[i][j] = value;
        }

        public float GetValueAt(int i, int j) {
            if (map[i] == null) return float.NaN;
            if (!map[i].ContainsKey(j)) return float.NaN;
            return map[i][j];
        }
    }
}
