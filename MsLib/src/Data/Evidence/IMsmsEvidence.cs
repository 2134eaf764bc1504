/*
 * Gives reporter results for MS/MS evidence; the pseudo variant adds raw and corrected reporter
 * intensity arrays.
 */
using MsLib.Search;

namespace MsLib.Data.Evidence
{
    public interface IMsmsEvidence
    {
        int RawFileIndex { get; }
        ReporterResult[] GetReporterResults();
    }

    public interface IPseudoMsmsEvidence : IMsmsEvidence
    {
        double[] ReporterIntensities { get; }
        double[] ReporterIntensitiesCorrected { get; }
    }
}
