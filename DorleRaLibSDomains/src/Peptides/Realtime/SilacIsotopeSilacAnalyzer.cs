/*
 * Picks up to topx peaks to sequence through three ranked stages tried in order: unsequenced SILAC
 * clusters, then unsequenced isotope clusters, then unsequenced isotope clusters within SILAC.
 * Each stage sorts candidates together with their peaks, trims both to the places still open and
 * marks the kept candidates sequenced. The method returns as soon as topx peaks are held, and one
 * candidates array is reused across the stages.
 */
using BaseLibS.Num;
using DorleRaLibS.Realtime;

namespace DorleRaLibS.Domains.Peptides.Realtime
{
    public class SilacIsotopeSilacAnalyzer : RealTimeAnalyzer
    {
        public SilacIsotopeSilacAnalyzer(byte multiplicity, string[] labels1, string[] labels2)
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

            var isotopeWindows = GetUnsequencedIsotopeClusters();
            var isotopePeaks = GetBestPeaks(isotopeWindows, out candidates);
            SortCandidates(ref candidates, ref isotopePeaks);
            var len = topx - silacPeaks.Length;
            candidates = candidates.SubArray(len);
            isotopePeaks = isotopePeaks.SubArray(len);
            SetSequenced(candidates);

            // Second stop: the first two stages together filled every place.
            if (silacPeaks.Length + isotopePeaks.Length == topx) return silacPeaks.Concat(isotopePeaks);

            var isotopeWindowsSilac = GetUnsequencedIsotopeClustersInSilac();
            var isotopePeaksSilac = GetBestPeaks(isotopeWindowsSilac, out candidates);
            SortCandidates(ref candidates, ref isotopePeaksSilac);
            // With topx 10, 4 SILAC peaks and 3 isotope peaks, the last stage may add 3, and the
            // output follows stage order.
            len = topx - silacPeaks.Length - isotopePeaks.Length;
            candidates = candidates.SubArray(len);
            isotopePeaksSilac = isotopePeaksSilac.SubArray(len);
            SetSequenced(candidates);
            return silacPeaks.Concat(isotopePeaks).Concat(isotopePeaksSilac);
        }
    }
}
