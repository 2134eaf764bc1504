/*
 * Chooses up to topx precursor peaks for sequencing by merging two candidate lists, SILAC clusters
 * and isotope clusters, taking at each step whichever current head has the higher LastIntensity.
 * The clusters consumed from each list are trimmed by that count and handed to SetSequenced.
 */
using System.Collections.Generic;
using BaseLibS.Num;
using DorleRaLibS.Realtime;

namespace DorleRaLibS.Domains.Peptides.Realtime
{
    public class IntensitySortedAnalyzer : RealTimeAnalyzer
    {
        public IntensitySortedAnalyzer(byte multiplicity, string[] labels1, string[] labels2)
            : base(multiplicity, labels1, labels2)
        {
        }

        protected override RealTimePeak[] SequencingLogic(int topx)
        {
            var silClusts = GetUnsequencedSilacClusters();
            var best = GetBestPeaks(silClusts, out RealTimeSilacCluster[] bestAssociatedSilacClusters);
            SortCandidates(ref bestAssociatedSilacClusters, ref best);
            var silAreas = new double[best.Length];
            for (int i = 0; i < silAreas.Length; i++)
            {
                silAreas[i] = best[i].LastIntensity;
            }
            var isoClusts = GetUnsequencedIsotopeClusters();
            var isoBest = GetBestPeaks(isoClusts, out RealTimeIsotopeCluster[] bestAssociatedIsoClusters);
            SortCandidates(ref bestAssociatedIsoClusters, ref isoBest);
            var isoAreas = new double[isoBest.Length];
            for (int i = 0; i < isoAreas.Length; i++)
            {
                isoAreas[i] = isoBest[i].LastIntensity;
            }
            int s = 0;
            int i1 = 0;
            var selSilLocalInds = new List<int>();
            var selIsoLocalInds = new List<int>();
            while (s < best.Length || i1 < isoBest.Length)
            {
                // -1 marks an exhausted list; it is below any non-negative intensity, so the other
                // list wins until both run out.
                double silArea = -1;
                double isoArea = -1;
                if (s < best.Length)
                {
                    silArea = silAreas[s];
                }
                if (i1 < isoBest.Length)
                {
                    isoArea = isoAreas[i1];
                }
                // Ties go to the isotope list. Example with SILAC intensities [9, 5], isotope [7]
                // and topx 2: 9 > 7 picks SILAC 0, then 5 < 7 picks isotope 0, and the loop stops
                // after two picks.
                if (silArea > isoArea)
                {
                    selSilLocalInds.Add(s);
                    selIsoLocalInds.Add(-1);
                    s++;
                }
                else
                {
                    selIsoLocalInds.Add(i1);
                    selSilLocalInds.Add(-1);
                    i1++;
                }
                // Both index lists grow by one per step, so this Count is the total number of
                // picks; with topx of zero or less, one peak is still chosen if any candidate
                // exists.
                if (selSilLocalInds.Count >= topx) break;
            }
            bestAssociatedSilacClusters = bestAssociatedSilacClusters.SubArray(s);
            SetSequenced(bestAssociatedSilacClusters);
            bestAssociatedIsoClusters = bestAssociatedIsoClusters.SubArray(i1);
            SetSequenced(bestAssociatedIsoClusters);
            var selectedPeaks = new RealTimePeak[selSilLocalInds.Count];
            for (int i = 0; i < selectedPeaks.Length; i++)
            {
                // A non-negative SILAC index means that step picked from the SILAC list; otherwise
                // the isotope index holds the pick.
                selectedPeaks[i] = selSilLocalInds[i] >= 0 ?
                    best[selSilLocalInds[i]] : isoBest[selIsoLocalInds[i]];
            }
            return selectedPeaks;
        }
    }
}
