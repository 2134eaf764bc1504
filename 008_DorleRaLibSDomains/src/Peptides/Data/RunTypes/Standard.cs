using System;
using BaseLibS.Cmd;
using BaseLibS.Graph;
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
using DorleRaLibS.Mol;
using DorleRaLibS.MqResults;
using DorleRaLibS.Search;
using Utils;
using BaseLibS.Num.Vector;
using BaseLibS.Spec.Tag;
using BaseLibS.Num;
using BaseLibS.Mol.Utils;
using BaseLibS.Graph.Basic;
using DorleRaLibS.Spectral;
using BaseLibS.Spec.MassSpecData.Utils;
using BaseLibS.Param.Results;
using BaseLibS.Param.Matches;

namespace DorleRaLibS.Domains.Peptides.Data.RunTypes {
    /// <summary>
    /// Default run type: FASTA search with a label multiplicity choice, and every special
    /// acquisition flag false.
    /// </summary>
    [Serializable]
    public class Standard : LcmsRunType {
        public override Parameters GetParameters() {
            // Multiplicity is offered over the general label modification table, the same as
            // QuantificationOnly.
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
