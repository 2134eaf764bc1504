using System;
using DorleRaLibS.Data;
using DorleRaLibS.Domains.Peptides.Data.PlistData;

namespace DorleRaLibS.Domains.Peptides.Neucode
{
    public static partial class NeucodeQuant
    {
        /// <summary>
        /// The label traces of a multiplet per isotope (first index, counted from the
        /// monoisotope) and NeuCode group (second index, the multiplet's label state): for the
        /// cluster of each group, every member's high-resolution peaks split into one trace per
        /// label m/z of the group, as GetProfiles gives them; massDevs gets their mass deviations.
        /// Groups without a cluster and isotopes a cluster lacks stay null.
        /// </summary>
        private static double[,][][] CalcProfiles(Multiplet multiplet, PeakListLayerData peakList, double[][] dm,
            double baseMass, int charge, int[][] neucodeClusterInds, out double[,][][] massDevs, double maxPpm, int kcount,
            double ppmCal)
        {
            int niso = 0;
            int ngroups = Math.Min(dm.Length, multiplet.IsotopeClusterIndices.Length);
            for (int j = 0; j < ngroups; j++)
            {
                int icInd = multiplet.IsotopeClusterIndices[j];
                if (icInd < 0) continue;
                IsotopeCluster ic = peakList.GetIsotopeCluster(icInd);
                niso = Math.Max(niso, ic.Members.Length + ic.IsotopePatternStart);
            }
            var profiles = new double[niso, dm.Length][][];
            massDevs = new double[niso, dm.Length][][];
            for (int j = 0; j < ngroups; j++)
            {
                int icInd = multiplet.IsotopeClusterIndices[j];
                if (icInd < 0) continue;
                IsotopeCluster ic = peakList.GetIsotopeCluster(icInd);
                for (int m = 0; m < ic.Members.Length; m++)
                {
                    int iso = m + ic.IsotopePatternStart;
                    if (iso < 0) continue;
                    profiles[iso, j] = GetProfiles(baseMass, m, ic, dm[j], charge, neucodeClusterInds, peakList, out _,
                        out massDevs[iso, j], maxPpm, kcount, ppmCal);
                }
            }
            return profiles;
        }
    }
}
