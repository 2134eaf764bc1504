using BaseLibS.Num.Vector;
using MsLib.Analyzer;
using MsLib.Fragment;
using BaseLibS.Mol;
using MsLib.Annot;
using MsLib.Predict;
using MsLib.Predict.Intens;

namespace MsLib.Predict.Rank
{
    /// <summary>
    /// Turns an intensity predictor into a ranker by predicting intensities for the peptide and
    /// ranking the requested annotations by them.
    /// </summary>
    public class TrainedRankPredictionModel : RankPredictionModel
    {
        private readonly IntensPredModel _ipModel;
        public TrainedRankPredictionModel(IntensPredModel ipModel)
        {
            _ipModel = ipModel;
        }

        /// <summary>
        /// Returns null when the predictor rejects the parameters. Otherwise it predicts
        /// intensities and ranks the given annotations; a null annotation array is replaced by y1
        /// to y6 followed by b1 to b6.
        /// </summary>
        public override short[] GetRanks(FragmentationType fragType, int charge, string sequence, PeptideModificationState varMods, PeakAnnotation[] annotation, MsmsMassAnalyzer massAnalyzer)
        {
            var param = new PredParams();
            param.Peptide = new PeptideInstance { Sequence = sequence, Modifications = varMods };
            param.FragType = fragType;
            param.Charge = charge;
            param.MassAnalyzer = massAnalyzer;
            if (!_ipModel.ValidInput(param))
                return null;
            if (annotation == null)
            {
                // The series arrays must be built before they are read to fill the 12 default
                // annotations.
                FragmentSeries.CreateAnnot();
                annotation = new PeakAnnotation[12];
                for (var i = 0; i < 6; i++)
                {
                    annotation[i] = FragmentSeries.ySeriesAnnot[i];
                    annotation[i + 6] = FragmentSeries.bSeriesAnnot[i];
                }
            }
            var values = _ipModel.GetPrediction(param);
            return GetRank(values, annotation);
        }
    }
}
