/*
 * Defines two run types whose flags are identical: both use FASTA and neither uses a library,
 * TIMS, DIA, reporter quantification, BoxCar or FAIMS. They differ only in their names and
 * settings. QuantificationOnly offers the base-class multiplicity choice over the label
 * modifications, while the "no calib" variant exposes no settings.
 */
using System;
using BaseLibS.Mol;
using BaseLibS.Param;
using BaseLibS.Util;
using Utils;
using BaseLibS.Num;

namespace DorleRaLibS.Domains.Peptides.Data.RunTypes {
    [Serializable]
    public class QuantificationOnly : LcmsRunType
    {
        public override string Name { get { return "Quantification only"; } }
        public override bool UsesFasta { get { return true; } }
        public override bool UsesLibrary { get { return false; } }
        public override bool IsTims { get { return false; } }
        public override bool IsDia { get { return false; } }
        public override bool IsReporterQuant { get { return false; } }
        public override bool IsBoxcar { get { return false; } }
        public override bool IsFaims { get { return false; } }

        public override Parameters GetParameters()
        {
            // Builds the same multiplicity setting as Standard, so the two run types offer
            // identical label choices.
            return CreateMultiplicityParam(Tables.GetLabelModifications());
        }
    }

    [Serializable]
    public class QuantificationOnlyNoCalib : LcmsRunType
    {
        public override string Name { get { return "Quantification only no calib"; } }
        public override bool UsesFasta { get { return true; } }
        public override bool UsesLibrary { get { return false; } }
        public override bool IsTims { get { return false; } }
        public override bool IsDia { get { return false; } }
        public override bool IsReporterQuant { get { return false; } }
        public override bool IsBoxcar { get { return false; } }
        public override bool IsFaims { get { return false; } }

        public override Parameters GetParameters()
        {
            // Returns a new empty parameter set rather than a label choice, so this run type has
            // nothing for the user to configure.
            return new Parameters();
        }
    }
}
