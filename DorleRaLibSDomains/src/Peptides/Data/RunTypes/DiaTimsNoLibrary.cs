/*
 * Defines the TIMS-DIA-no-library run type as fixed flags for DIA on TIMS data with no FASTA,
 * BoxCar, FAIMS or reporter quantification. Its only settings are the TIMS feature parameters it
 * shares with the TimsDda run type.
 */
using BaseLibS.Param;

namespace DorleRaLibS.Domains.Peptides.Data.RunTypes
{
    [System.Serializable]
    public class DiaTimsNoLibrary : LcmsRunType
    {
        public override string Name => "TIMS-DIA-no-library";

        public override bool UsesFasta => false;

        public override bool UsesLibrary => true;

        public override bool IsTims => true;

        public override bool IsDia => true;

        public override bool IsReporterQuant => false;

        public override bool IsBoxcar => false;

        public override bool IsFaims => false;

        public override Parameters GetParameters()
        {
            return new Parameters(TimsDda.GetTimsFeatureParameters());
        }
    }
}
