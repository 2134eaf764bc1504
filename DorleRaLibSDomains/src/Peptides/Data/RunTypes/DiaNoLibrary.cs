/*
 * Defines the DIA-no-library run type, a plain DIA run that uses a FASTA file but no library, with
 * no BoxCar, TIMS, FAIMS or reporter flags. It returns an empty parameter set, so it adds no
 * settings.
 */
using BaseLibS.Param;

namespace DorleRaLibS.Domains.Peptides.Data.RunTypes
{
    [System.Serializable]
    public class DiaNoLibrary : LcmsRunType
    {
        public override string Name => "DIA-no-library";

        public override bool UsesFasta => true;

        public override bool UsesLibrary => false;

        public override bool IsTims => false;

        public override bool IsDia => true;

        public override bool IsReporterQuant => false;

        public override bool IsBoxcar => false;

        public override bool IsFaims => false;

        public override Parameters GetParameters()
        {
            return new Parameters();
        }
    }
}
