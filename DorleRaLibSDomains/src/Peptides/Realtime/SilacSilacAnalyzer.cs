/*
 * Picks peaks to sequence in two stages: unsequenced SILAC clusters first, then unsequenced
 * isotope clusters within SILAC for any places left. Each stage sorts candidates together with
 * their peaks, trims both to the open places and marks the kept candidates sequenced. The results
 * are joined with the SILAC peaks first.
 */
using BaseLibS.Num;
using DorleRaLibS.Realtime;

namespace DorleRaLibS.Domains.Peptides.Realtime
{
    public class SilacSilacAnalyzer : RealTimeAnalyzer
    {
        public SilacSilacAnalyzer(byte multiplicity, string[] labels1, string[] labels2)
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
            // With topx 8 and 5 SILAC peaks, 3 places are left for the second stage.
            var len = topx - silacPeaks.Length;
            candidates = candidates.SubArray(len);
            isotopePeaks = isotopePeaks.SubArray(len);
            SetSequenced(candidates);

            return silacPeaks.Concat(isotopePeaks);
        }
    }
}
