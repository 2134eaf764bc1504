/*
 * Records dependent peptides against one protein sequence, grouped by cluster index, and rejects
 * any peptide whose sequence does not occur in that protein. Each cluster's info object is created
 * on first use, then updated.
 */
using System;
using System.Collections.Generic;
using MsLib.Search;

namespace DorleRaLibS.Domains.Peptides.Dependent
{
    public class DependentProteinGroupSites
    {
        private readonly string protSequence;
        private readonly Dictionary<int, DependentProteinGroupClusterInfo> clusterInfos = new Dictionary<int, DependentProteinGroupClusterInfo>();

        public DependentProteinGroupSites(string protSequence)
        {
            this.protSequence = protSequence;
        }

        public void AddDepPep(AndromedaPeptide ap, int clusterIndex)
        {
            var mp = ap.Peptide1;
            // IndexOf returns the first occurrence, or -1 when the peptide sequence is absent.
            var indexInProt = protSequence.IndexOf(mp.Sequence, StringComparison.InvariantCulture);
            if (indexInProt < 0)
            {
                throw new Exception("peptide is not contained in protein");
            }

            // The first peptide for a cluster index creates its entry, so Add below always finds
            // one.
            if (!clusterInfos.ContainsKey(clusterIndex))
            {
                clusterInfos.Add(clusterIndex, new DependentProteinGroupClusterInfo());
            }

            clusterInfos[clusterIndex].Add();
        }
    }
}
