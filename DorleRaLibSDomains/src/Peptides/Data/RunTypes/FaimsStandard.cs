/*
 * Defines the plain FAIMS run type, a non-DIA FAIMS run searched against a FASTA file, with no
 * library, TIMS, BoxCar or reporter quantification. It returns an empty parameter set, so it adds
 * no settings.
 */
using BaseLibS.Param;

namespace DorleRaLibS.Domains.Peptides.Data.RunTypes
{
    [System.Serializable]
    public class FaimsStandard : LcmsRunType
    {
        public override Parameters GetParameters()
        {
            return new Parameters();
        }

        public override string Name => "FAIMS";

        public override bool UsesFasta => true;

        public override bool UsesLibrary => false;

        public override bool IsTims => false;

        public override bool IsDia => false;

        public override bool IsReporterQuant => false;

        public override bool IsBoxcar => false;

        public override bool IsFaims => true;
    }
}
