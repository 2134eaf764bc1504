using System.Collections.Generic;

namespace DorleRaLibS.Graph {
    /// <summary>
    /// The peaks of one fragment spectrum as the MS/MS plot draws and labels them.
    /// </summary>
    public class Graph {
        public Graph(IEnumerable<Ms2Peak> peaks) {
            Peaks = new List<Ms2Peak>(peaks);
        }

        public List<Ms2Peak> Peaks { get; }

        /// <summary>
        /// Orders the peaks by ascending m/z (the peaks' own order).
        /// </summary>
        public void Sort() {
            Peaks.Sort();
        }
    }
}
