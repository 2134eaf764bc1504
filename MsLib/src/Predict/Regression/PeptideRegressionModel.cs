/*
 * Abstract contract for a trained peptide model: predict one value per peptide, and write or read
 * it to and from a file.
 */
using BaseLibS.Mol;

namespace MsLib.Predict.Regression
{
    public abstract class PeptideRegressionModel
    {
        public abstract double Predict(PeptideInstance x);

        public abstract void Write(string filePath);

        public abstract PeptideRegressionModel Read(string filePath);
    }
}
