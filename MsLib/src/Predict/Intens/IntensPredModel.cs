using System;

namespace MsLib.Predict.Intens {
    /// <summary>
    /// An intensity prediction model for the analyzers, fragmentation methods, precursor charges
    /// and peptide lengths it was built for, with one-hot encoding of its inputs.
    /// </summary>
    public abstract class IntensPredModel : PredModel {
        protected string[] _massAnalyzer;
        protected string[] _fragMethod;
        protected int[] _charge;
        protected int _maxPeptideLength;
        protected string[] _alphabet;
        protected double[,] _identityMatrix;

        /// <summary>True if the model covers the analyzer, fragmentation, charge and length of param.</summary>
        public bool ValidInput(PredParams param) {
            return param?.Peptide?.Sequence != null && param.FragType != null && param.MassAnalyzer != null &&
                   Array.IndexOf(_massAnalyzer, param.MassAnalyzer.Name) >= 0 &&
                   Array.IndexOf(_fragMethod, param.FragType.Name) >= 0 &&
                   Array.IndexOf(_charge, param.Charge) >= 0 &&
                   param.Peptide.Sequence.Length <= _maxPeptideLength &&
                   (_alphabet == null || Array.TrueForAll(param.Peptide.Sequence.ToCharArray(),
                        c => Array.IndexOf(_alphabet, c.ToString()) >= 0));
        }

        /// <summary>A vector with 1 at the position of value in alphabet; all zero if it is absent.</summary>
        protected static double[] OneHotEncoding(string value, string[] alphabet) {
            var result = new double[alphabet.Length];
            int i = Array.IndexOf(alphabet, value);
            if (i >= 0) {
                result[i] = 1;
            }
            return result;
        }

        protected static double[,] FillIdentityMatrix(int n) {
            var result = new double[n, n];
            for (int i = 0; i < n; i++) {
                result[i, i] = 1;
            }
            return result;
        }
    }
}
