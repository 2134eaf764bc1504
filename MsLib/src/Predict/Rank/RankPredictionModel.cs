using System.Collections.Generic;
using System.Linq;
using BaseLibS.Mol;
using MsLib.Analyzer;
using MsLib.Annot;
using MsLib.Fragment;

namespace MsLib.Predict.Rank {
    /// <summary>
    /// Predicts the intensity rank of each theoretical fragment peak; rank 0 is the most intense.
    /// Null means no prediction.
    /// </summary>
    public abstract class RankPredictionModel {
        public abstract short[] GetRanks(FragmentationType fragType, int charge, string sequence,
            PeptideModificationState varMods, PeakAnnotation[] annotation, MsmsMassAnalyzer massAnalyzer);

        /// <summary>Rank of each value, highest first (0); ties keep their order.</summary>
        protected static int[] Rank(double[] values) {
            int[] order = Enumerable.Range(0, values.Length).OrderByDescending(i => values[i]).ToArray();
            var ranks = new int[values.Length];
            for (int r = 0; r < order.Length; r++) {
                ranks[order[r]] = r;
            }
            return ranks;
        }

        /// <summary>
        /// Ranks the annotations by their predicted value, highest first. Annotations without a
        /// value follow all predicted ones in their given order. Null if nothing is predicted.
        /// </summary>
        protected static short[] GetRank(Dictionary<PeakAnnotation, double> values, PeakAnnotation[] annotation) {
            if (values == null || annotation == null) {
                return null;
            }
            int[] order = Enumerable.Range(0, annotation.Length)
                .OrderByDescending(i => annotation[i] != null && values.ContainsKey(annotation[i]))
                .ThenByDescending(i => annotation[i] != null && values.TryGetValue(annotation[i], out double v) ? v : 0)
                .ToArray();
            var ranks = new short[annotation.Length];
            for (int r = 0; r < order.Length; r++) {
                ranks[order[r]] = (short) r;
            }
            return ranks;
        }
    }
}
