/*
 * Defines the LTQ run type as a non-DIA run searched against a FASTA file, with no library, TIMS,
 * FAIMS, BoxCar or reporter quantification.
 */
using BaseLibS.Param;
using BaseLibS.Mol;

namespace DorleRaLibS.Domains.Peptides.Data.RunTypes
{
    [System.Serializable]
    public class Ltq : LcmsRunType
    {
        public override Parameters GetParameters()
        {
            // The single setting is a multiplicity choice over the label modifications from
            // Tables, the same setup the BoxCar type uses.
            return CreateMultiplicityParam(Tables.GetLabelModifications());
        }

        public override string Name => "LTQ";
        public override bool UsesFasta => true;

        public override bool UsesLibrary => false;

        public override bool IsTims => false;

        public override bool IsDia => false;

        public override bool IsReporterQuant => false;

        public override bool IsBoxcar => false;

        public override bool IsFaims => false;
    }
}
