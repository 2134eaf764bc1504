/*
 * Holds Pfam domains as parallel arrays: for index i, an id, a name, and an inclusive start and
 * end position.
 */
namespace MsLib.Sequence {
    public class PfamDomainsTrackInfo {
        public string[] PfamIds { get; set; }
        public string[] PfamNames { get; set; }
        public int[] PfamStart { get; set; }
        public int[] PfamEnd { get; set; }

        /// <summary>
        /// Count follows PfamIds. The other arrays are read at the same index and need at least
        /// that many entries.
        /// </summary>
        public int Count { get { return PfamIds.Length; } }

        public PfamDomainsTrackInfo(string[] pfamIds, string[] pfamNames, int[] pfamStart, int[] pfamEnd) {
            this.PfamIds = pfamIds;
            this.PfamNames = pfamNames;
            this.PfamStart = pfamStart;
            this.PfamEnd = pfamEnd;
        }
    }
}
