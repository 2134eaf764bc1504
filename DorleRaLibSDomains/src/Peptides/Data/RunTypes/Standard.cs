/*
 * Defines the default LC-MS run type. It searches a FASTA database and uses none of the special
 * acquisition modes. Its only settings are the base-class multiplicity choice over
 * Tables.GetLabelModifications.
 */
using System;
using BaseLibS.Mol;
using BaseLibS.Param;
using BaseLibS.Util;
using Utils;
using BaseLibS.Num.Vector;
using BaseLibS.Num;

namespace DorleRaLibS.Domains.Peptides.Data.RunTypes {
    [Serializable]
    public class Standard : LcmsRunType {
        public override Parameters GetParameters() {
            // Returns a new set on each call, built by the same helper QuantificationOnly uses.
            return CreateMultiplicityParam(Tables.GetLabelModifications());
        }

        public override bool UsesFasta { get { return true; } }
        public override bool UsesLibrary { get { return false; } }
        public override bool IsTims { get { return false; } }

        public override string Name {
            get { return "Standard"; }
        }

        public override bool IsDia { get { return false; } }
        public override bool IsReporterQuant { get { return false; } }
        public override bool IsBoxcar { get { return false; } }
        public override bool IsFaims { get { return false; } }
    }
}
