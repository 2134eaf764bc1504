/*
 * Describes the BoxCar run type as a set of fixed flags. It is a non-DIA run searched against a
 * FASTA file, with no library, TIMS, FAIMS or reporter quantification.
 */
using BaseLibS.Mol;
using BaseLibS.Param;

namespace DorleRaLibS.Domains.Peptides.Data.RunTypes
{
    [System.Serializable]
    public class Boxcar : LcmsRunType
    {
        public override string Name => "BoxCar";

        public override bool UsesFasta => true;

        public override bool UsesLibrary => false;

        public override bool IsTims => false;

        public override bool IsFaims => false;

        public override bool IsDia => false;

        public override bool IsReporterQuant => false;

        public override bool IsBoxcar => true;

        public override Parameters GetParameters()
        {
            // The only setting is a multiplicity choice built from the label modifications that
            // Tables returns.
            return CreateMultiplicityParam(Tables.GetLabelModifications());
        }
    }
}
