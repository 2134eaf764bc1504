/*
 * Fills topx sequencing places through three stages in order: unsequenced SILAC clusters, then
 * unsequenced isotope clusters within SILAC, then plain unsequenced isotope clusters. This is the
 * reverse of the last two stages in SilacIsotopeSilacAnalyzer. Each stage sorts candidates
 * together with their peaks, trims both to the open places and marks the kept candidates
 * sequenced. The method returns as soon as topx peaks are collected.
 */
using BaseLibS.Num;
using DorleRaLibS.Realtime;

namespace DorleRaLibS.Domains.Peptides.Realtime
{
    public class SilacSilacIsotopeAnalyzer : RealTimeAnalyzer
    {
        public SilacSilacIsotopeAnalyzer(byte multiplicity, string[] labels1, string[] labels2)
            : base(multiplicity, labels1, labels2)
        {
        }

        protected override RealTimePeak[] SequencingLogic(int topx)
        {
            var silacWindows = GetUnsequencedSilacClusters();
            RealTimeIsotopeCluster[] candidates;
            var silacPeaks = GetBestPeaks(silacWindows, out candidates);
            SortCandidates(ref candidates, ref silacPeaks);
            candidates = candidates.SubArray(topx);
            silacPeaks = silacPeaks.SubArray(topx);
            SetSequenced(candidates); //We set all silac windows as sequenced, even if they are not
            if (silacPeaks.Length == topx) return silacPeaks;

            var isotopeWindows = GetUnsequencedIsotopeClustersInSilac();
            var isotopePeaks = GetBestPeaks(isotopeWindows, out candidates);
            SortCandidates(ref candidates, ref isotopePeaks);
            var len = topx - silacPeaks.Length;
            candidates = candidates.SubArray(len);
            isotopePeaks = isotopePeaks.SubArray(len);
            SetSequenced(candidates);
            // Stops before the third stage when the first two stages filled every place.
            if (silacPeaks.Length + isotopePeaks.Length == topx) return silacPeaks.Concat(isotopePeaks);

            var isotopeWindowsSilac = GetUnsequencedIsotopeClusters();
            var isotopePeaksSilac = GetBestPeaks(isotopeWindowsSilac, out candidates);
            SortCandidates(ref candidates, ref isotopePeaksSilac);
            // With topx 6, 2 SILAC peaks and 1 in-SILAC isotope peak, 3 places are left for the
            // last stage, and the output follows stage order.
            len = topx - silacPeaks.Length - isotopePeaks.Length;
            candidates = candidates.SubArray(len);
            isotopePeaksSilac = isotopePeaksSilac.SubArray(len);
            SetSequenced(candidates);
            return silacPeaks.Concat(isotopePeaks).Concat(isotopePeaksSilac);
        }
    }
}
