/*
 * Abstract contract for a trained molecule model that predicts one value and reads and writes
 * files.
 */
namespace MsLib.Predict.RegressionMetab
{
    public abstract class MoleculeRegressionModel
    {
        public abstract double Predict(MoleculeInstance x);

        public abstract void Write(string filePath);

        public abstract MoleculeRegressionModel Read(string filePath);
    }
}
