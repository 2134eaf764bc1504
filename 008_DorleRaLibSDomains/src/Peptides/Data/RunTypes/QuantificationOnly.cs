using System;
using BaseLibS.Cmd;
using BaseLibS.Mol;
using BaseLibS.Mol.Features;
using BaseLibS.Param;
using BaseLibS.Param.Function;
using BaseLibS.Param.Solution;
using BaseLibS.Parse;
using BaseLibS.Spec.Mass;
using BaseLibS.Spec.MassSpecData;
using BaseLibS.Spec.Reporter;
using BaseLibS.Util;
using DeconTools.Utilities;
using DorleRaLibS.Constants;
using DorleRaLibS.LabelFree;
using DorleRaLibS.Search;
using Utils;
using BaseLibS.Graph;
using BaseLibS.Num;
using BaseLibS.Spec.Tag;

namespace DorleRaLibS.Domains.Peptides.Data.RunTypes {
    /// <summary>
    /// Same capability flags as Standard, with labels taken from the general label modification
    /// table.
    /// </summary>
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
            // Offers the same multiplicity choice over label modifications as Standard.
            return CreateMultiplicityParam(Tables.GetLabelModifications());
        }
    }

    /// <summary>
    /// Variant that exposes no settings at all. It keeps the same capability flags as
    /// QuantificationOnly and differs only in name.
    /// </summary>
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
            // An empty parameter set, so the user has nothing to configure for this run type.
            return new Parameters();
        }
    }
}
