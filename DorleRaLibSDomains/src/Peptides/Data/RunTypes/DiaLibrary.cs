/*
 * Defines the MaxDIA run type: DIA searched with a FASTA file and a spectral library, with no
 * BoxCar, TIMS, FAIMS or reporter quantification. Its settings are the same DIA library parameters
 * that the BoxCar library variant uses.
 */
using BaseLibS.Param;

namespace DorleRaLibS.Domains.Peptides.Data.RunTypes
{
    [System.Serializable]
    public class DiaLibrary : LcmsRunType
    {
        public override string Name => "MaxDIA";

        public override bool UsesFasta => true;

        public override bool UsesLibrary => true;

        public override bool IsTims => false;

        public override bool IsDia => true;

        public override bool IsReporterQuant => false;

        public override bool IsBoxcar => false;

        public override bool IsFaims => false;

        public override Parameters GetParameters()
        {
            return new Parameters(GetDiaLibraryParameters());
        }
    }
}
