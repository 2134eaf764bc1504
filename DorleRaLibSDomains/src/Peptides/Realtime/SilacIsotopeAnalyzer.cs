/*
 * Chooses which peaks to sequence next in two ranked stages: unsequenced SILAC clusters come
 * first, then unsequenced isotope clusters fill any places the SILAC stage left open. Each stage
 * gets its best peaks with their candidates, sorts the two arrays together, trims both to the open
 * places and marks the kept candidates sequenced.
 */
using BaseLibS.Num;
using DorleRaLibS.Realtime;

namespace DorleRaLibS.Domains.Peptides.Realtime
{
    public class SilacIsotopeAnalyzer : RealTimeAnalyzer
    {
        public SilacIsotopeAnalyzer(byte multiplicity, string[] labels1, string[] labels2)
            : base(multiplicity, labels1, labels2)
        {
        }

        protected override RealTimePeak[] SequencingLogic(int topx)
        {
            var silacWindows = GetUnsequencedSilacClusters();
            RealTimeSilacCluster[] silacCandidates;
            var silacPeaks = GetBestPeaks(silacWindows, out silacCandidates);
            SortCandidates(ref silacCandidates, ref silacPeaks);
            silacCandidates = silacCandidates.SubArray(topx);
            silacPeaks = silacPeaks.SubArray(topx);
            SetSequenced(silacCandidates); //We set all silac windows as sequenced, even if they are not
            if (silacPeaks.Length == topx) return silacPeaks;
            var isotopeWindows = GetUnsequencedIsotopeClusters();
            RealTimeIsotopeCluster[] candidates;
            var isotopePeaks = GetBestPeaks(isotopeWindows, out candidates);
            SortCandidates(ref candidates, ref isotopePeaks);
            // Places still open: topx 10 with 4 SILAC peaks gives len 6. The result keeps the
            // SILAC peaks ahead of the isotope peaks.
            var len = topx - silacPeaks.Length;
            candidates = candidates.SubArray(len);
            isotopePeaks = isotopePeaks.SubArray(len);
            SetSequenced(candidates);
            return silacPeaks.Concat(isotopePeaks);
        }
    }
}
