/*
 * Groups isotopic clusters and recomputes its summary values from the list on every access.
 */
using System.Collections.Generic;
using System.Linq;

namespace DeconPluginLib
{
    public class MetaCluster
    {
        public List<IsotopicCluster> IsotopicClusters { get; set; }

        /// <summary>
        /// Both retention-time bounds come from RtStart; RtEnd is not used. An empty list gives all
        /// zeros.
        /// </summary>
        public (double minRt, double maxRt, double minMass, double maxMass) Size => IsotopicClusters.Count == 0 ? (0, 0, 0, 0) : (IsotopicClusters.Select(p => p.RtStart).Min(), IsotopicClusters.Select(p => p.RtStart).Max(), IsotopicClusters.Select(p => p.Mass).Min(), IsotopicClusters.Select(p => p.Mass).Max());
        public int Id { get; set; }
        public int NumberOfFeatures => IsotopicClusters.Count;
        /// <summary>
        /// Mass and Intensity are plain means. Unlike Size, they throw InvalidOperationException
        /// when the list is empty.
        /// </summary>
        public double Mass => IsotopicClusters.Select(p => p.Mass).ToArray().Average();
        public double Intensity => IsotopicClusters.Select(p => p.Intensity).ToArray().Average();

    }
}
