using BaseLibS.Num;
using MsLib.Analyzer;
using MsLib.Annot;
using BaseLibS.Mol;
using MsLib.Fragment;
namespace MsLib.Predict.Rank
{
    /// <summary>
    /// Ranks by a random permutation of the annotation count, ignoring the peptide and spectrum
    /// settings. The fixed seed 7 makes each new instance yield the same sequence of permutations;
    /// a null annotation array throws.
    /// </summary>
    public class RandomRankPredictionModel : RankPredictionModel
    {
        readonly Random2 _rand = new Random2(7);
        public override short[] GetRanks(FragmentationType fragType, int charge, string sequence, PeptideModificationState varMods, PeakAnnotation[] annotation, MsmsMassAnalyzer massAnalyzer)
        {
            return _rand.NextPermutationShort(annotation.Length);
        }
    }
}
