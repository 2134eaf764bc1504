/*
 * Defines the FAIMS-Reporter-MS3 run type. Its flags and its empty parameter set match the
 * FAIMS-Reporter-MS2 type, so the two differ only in their name.
 */
using System;
using BaseLibS.Param;

namespace DorleRaLibS.Domains.Peptides.Data.RunTypes
{
    [Serializable]
    public class FaimsReporterIonMs3 : LcmsRunType
    {
        public override Parameters GetParameters()
        {
            return new Parameters();
        }

        public override string Name => "FAIMS-Reporter-MS3";

        public override bool UsesFasta => true;

        public override bool UsesLibrary => false;

        public override bool IsTims => false;

        public override bool IsDia => false;

        public override bool IsReporterQuant => true;

        public override bool IsBoxcar => false;

        public override bool IsFaims => true;
    }
}
