/*
 * Defines the BoxCar MaxDIA run type: a DIA BoxCar run that uses both a FASTA file and a spectral
 * library, with no TIMS, FAIMS or reporter quantification. Its settings are exactly the inherited
 * DIA library parameters.
 */
using BaseLibS.Param;

namespace DorleRaLibS.Domains.Peptides.Data.RunTypes
{
    [System.Serializable]
    public class DiaBoxcarLibrary : LcmsRunType
    {
        public override Parameters GetParameters()
        {
            return new Parameters(GetDiaLibraryParameters());
        }

        public override string Name => "BoxCar MaxDIA";

        public override bool UsesFasta => true;

        public override bool UsesLibrary => true;

        public override bool IsTims => false;

        public override bool IsDia => true;

        public override bool IsReporterQuant => false;

        public override bool IsBoxcar => true;

        public override bool IsFaims => false;
    }
}
