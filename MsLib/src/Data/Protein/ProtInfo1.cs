using System;
using System.Collections.Generic;

namespace MsLib.Data.Protein {
    /// <summary>
    /// For each protein, the sorted peptide sequences of its in-silico digest, used to tell which
    /// identified peptides each protein of a group could have produced.
    /// </summary>
    public class ProtInfo1 {
        public string Folder { get; }
        private readonly Dictionary<string, string[]> digests = new Dictionary<string, string[]>();
        private bool finished;

        public ProtInfo1(string folder) {
            Folder = folder;
        }

        public bool ContainsKey(string proteinId) => digests.ContainsKey(proteinId);

        /// <summary>peptides must be sorted with the default string order (Array.Sort).</summary>
        public void Add(string proteinId, string[] peptides) {
            if (finished) {
                throw new InvalidOperationException("Cannot add after Finish.");
            }
            digests.Add(proteinId, peptides);
        }

        public void Finish() {
            finished = true;
        }

        /// <summary>
        /// For each protein of map and each of its peptides, whether the peptide is in the
        /// protein's digest; proteins without a digest get false for all.
        /// </summary>
        public Dictionary<string, Dictionary<string, bool>> Contains(Dictionary<string, HashSet<string>> map) {
            var result = new Dictionary<string, Dictionary<string, bool>>();
            foreach (KeyValuePair<string, HashSet<string>> kv in map) {
                digests.TryGetValue(kv.Key, out string[] digest);
                var d = new Dictionary<string, bool>();
                foreach (string pep in kv.Value) {
                    d[pep] = digest != null && Array.BinarySearch(digest, pep) >= 0;
                }
                result.Add(kv.Key, d);
            }
            return result;
        }
    }
}
