using BaseLibS.Util;
using DorleRaLibS.Domains.Peptides.Basic;
using DorleRaLibS.Domains.Peptides.Data;
using DorleRaLibS.Domains.Peptides.Data.RunTypes;

namespace DorleRaLibS.Domains.Peptides.Matching
{
    /// <summary>
    /// The recalibration step of quantification-only runs. They are not searched, so they hold no
    /// identifications of their own to fit a calibration on: their peak lists get the zero
    /// calibration that NeuCode runs get in the first-search recalibration.
    /// </summary>
    public static class QuantificationOnly
    {
        public static void QuantOnly(string mqparFile, int fileIndex)
        {
            DorleRaParams par = DorleRaParams.Read(mqparFile);
            GroupParams groupPar = par.GetGroupParamsForFile(fileIndex);
            if (!Equals(groupPar.lcmsRunType, LcmsRunTypes.quantificationOnly))
            {
                return;
            }
            GenericRun run = new Run(par.FilePaths[fileIndex]);
            Recalibration.WriteEmptyCalibration(run, run.GetPosLayerGeneric().GenericPeakListLayer,
                groupPar.recalibrationInPpm, groupPar.intensityDetermination, false);
        }
    }
}
