/*
 * Defines the FAIMS-Reporter-MS2 run type: a non-DIA FAIMS run searched against a FASTA file, with
 * reporter-ion quantification and no library, TIMS or BoxCar. It returns an empty parameter set.
 */
using BaseLibS.Param;

namespace DorleRaLibS.Domains.Peptides.Data.RunTypes
{
    [System.Serializable]
    public class FaimsReporterIonMs2 : LcmsRunType
    {
        public override Parameters GetParameters()
        {
            return new Parameters();
        }

        public override string Name => "FAIMS-Reporter-MS2";

        public override bool UsesFasta => true;

        public override bool UsesLibrary => false;

        public override bool IsTims => false;

        public override bool IsDia => false;

        public override bool IsReporterQuant => true;

        public override bool IsBoxcar => false;

        public override bool IsFaims => true;
    }
}
