/*
 * Defines the TIMS MaxDIA run type, a DIA run on TIMS data that uses both a FASTA file and a
 * library. Its settings join two groups into one parameter set, the DIA library parameters first
 * and then the TIMS feature parameters taken from the TimsDda run type.
 */
using BaseLibS.Num;
using BaseLibS.Param;

namespace DorleRaLibS.Domains.Peptides.Data.RunTypes
{
    [System.Serializable]
    public class DiaTimsLibrary : LcmsRunType
    {
        public override string Name => "TIMS MaxDIA";

        public override bool UsesFasta => true;

        public override bool UsesLibrary => true;

        public override bool IsTims => true;

        public override bool IsDia => true;

        public override bool IsReporterQuant => false;

        public override bool IsBoxcar => false;

        public override bool IsFaims => false;

        public override Parameters GetParameters()
        {
            return new Parameters(ArrayUtils.Concat(GetDiaLibraryParameters(), TimsDda.GetTimsFeatureParameters()));
        }
    }
}
