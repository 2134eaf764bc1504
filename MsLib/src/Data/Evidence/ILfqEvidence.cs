/*
 * Supplies an evidence's raw file, charge, peptide and intensities for label-free quantification,
 * as totals or per index, scalar or array.
 */
using MsLib.Search;

namespace MsLib.Data.Evidence
{
    public interface ILfqEvidence
    {
        int RawFileIndex { get; }
        int Charge { get; }
        int ModifiedPeptideId { get; }
        double IntensityCorrection { get; }
        double GetIntensitySum();
        double GetIntensity(int which);
        float[] GetMultIntensitySum();
        float[] GetMultIntensity(int which);
    }
}
