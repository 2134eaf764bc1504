/*
 * Defines the DIA-BoxCar-no-library run type, a DIA BoxCar run that uses no FASTA file or library
 * and has no TIMS, FAIMS or reporter quantification. It returns an empty parameter set, so
 * choosing it adds no settings.
 */
using BaseLibS.Param;

namespace DorleRaLibS.Domains.Peptides.Data.RunTypes
{
    [System.Serializable]
    public class DiaBoxcarNoLibrary : LcmsRunType
    {
        public override Parameters GetParameters()
        {
            return new Parameters();
        }

        public override string Name => "DIA-BoxCar-no-library";

        public override bool UsesFasta => false;

        public override bool UsesLibrary => false;

        public override bool IsTims => false;

        public override bool IsDia => true;

        public override bool IsReporterQuant => false;

        public override bool IsBoxcar => true;

        public override bool IsFaims => false;
    }
}
