/*
 * Provides a rank prediction model that never predicts: GetRanks ignores all its arguments and
 * returns null, the same value the full-enumeration model returns when it has no match.
 */
using MsLib.Analyzer;
using MsLib.Annot;
using MsLib.Fragment;
using BaseLibS.Mol;

namespace MsLib.Predict.Rank
{
    public class EmptyRankPredictionModel: RankPredictionModel
    {
        public override short[] GetRanks(FragmentationType fragType, int charge, string sequence, PeptideModificationState varMods,
            PeakAnnotation[] annotation, MsmsMassAnalyzer massAnalyzer)
        {
            return null;
        }
    }
}
