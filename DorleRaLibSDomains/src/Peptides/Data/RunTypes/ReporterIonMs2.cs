/*
 * Defines two isobaric reporter-ion run types, one for MS2 and one for MS3, both derived from
 * LcmsRunType. Each one returns fixed flags: a FASTA database is searched, no spectral library is
 * used, and the TIMS, DIA, Boxcar and FAIMS flags are false. GetParameters in each type builds a
 * fresh settings list on every call. Both lists start with the isobaric label choice and a 0.003
 * Da reporter tolerance, and both end with the same normalization choice.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BaseLibS.Mol;
using BaseLibS.Param;
using BaseLibS.Util;
using Utils;
using BaseLibS.Num;

namespace DorleRaLibS.Domains.Peptides.Data.RunTypes {
    /// <summary>
    /// Isobaric reporter-ion quantification read from MS2 spectra. IsReporterQuant is true, unlike
    /// the label-based run types.
    /// </summary>
    [Serializable]
    public class ReporterIonMs2 : LcmsRunType {
        /// <summary>
        /// This fixed name is the only flag-level value that tells this run type apart from
        /// Reporter ion MS3.
        /// </summary>
        public override string Name { get { return "Reporter ion MS2"; } }
        /// <summary>
        /// Peptides come from a FASTA search rather than a spectral library, exactly as in the MS3
        /// variant below.
        /// </summary>
        public override bool UsesFasta { get { return true; } }
        public override bool UsesLibrary { get { return false; } }
        public override bool IsTims { get { return false; } }
        public override bool IsDia { get { return false; } }
        public override bool IsReporterQuant { get { return true; } }
        public override bool IsBoxcar { get { return false; } }
        public override bool IsFaims { get { return false; } }

        /// <summary>
        /// Builds seven settings in this order: the label choice, the tolerance, a PIF filter, base
        /// peak ratio, reporter fraction, Mode and Normalization. The 0.75 PIF threshold is shown
        /// only when the filter box is checked. Going by their help text, the two spectrum filters
        /// default to 0, so they discard nothing unless raised. Mode and Normalization default to
        /// index 0, which is "Direct" and "None".
        /// </summary>
        public override Parameters GetParameters() {
            // The parameter names here must match the MS3 and TIMS reporter blocks, such as
            // "Reporter mass tol. [Da]" and "Normalization", wherever the settings are looked up
            // by name.
            var pars = new Parameter[]
            {
                CreateIsobaricParam(),
                new DoubleParam("Reporter mass tol. [Da]", 0.003) {
                    Help = "This is the tolerance in Da that is used to match reporter ions in the spectrum to the theoretical mass value."
                },
                new BoolWithSubParams("Filter by PIF",
                    false)
                {
                    Help = "If checked, quantified PSMs will be filtered by their precursor intensity fraction to avoid using peptides that clearly suffer from co-fragmentation with other peptide species.",
                    SubParamsTrue = new Parameters(new DoubleParam("Min. reporter PIF", 0.75)
                    {
                        Help = "MS/MS spectra with a lower value for the PIF (precursor intensity fraction) will be discarded for isobaric label quantification."
                    }),
                    ParamNameWidth = 100,
                    TotalWidth = 610,
                },
                new DoubleParam("Min. base peak ratio", 0) {
                    Help =
                        "If the precursor intensity divided by the base peak intensity in the same MS spectrum is lower than the specified value, the MS/MS spectrum will be discarded."
                },
                new DoubleParam("Min. reporter fraction", 0) {
                    Help = "If the intensity contribution of the reporter ions to the whole spectrum is less than this value the MS/MS spectrum is discarded for quantification."},
                new SingleChoiceParam("Mode", 0) {Values = new[] {"Direct", "Charged loss", "Neutral loss"}, Visible = true},

                new SingleChoiceParam("Normalization", 0) {Values = new[] {"None", "Ratio to reference channel", "Weighted ratio to reference channel"}, Visible = true}
            };
            // The array is copied into a list before it is wrapped. The resulting Parameters keep
            // the same seven entries in the same order.
            var paramList = new List<Parameter>(pars);
            return new Parameters(paramList);
        }
    }

    /// <summary>
    /// MS3 reporter quantification keeps only the label, tolerance and normalization settings. The
    /// MS2 co-fragmentation filters are absent here.
    /// </summary>
    [Serializable]
    public class ReporterIonMs3 : LcmsRunType {
        /// <summary>
        /// This fixed name is what distinguishes this type from Reporter ion MS2, since every flag
        /// below has the same value.
        /// </summary>
        public override string Name { get { return "Reporter ion MS3"; } }
        public override bool UsesFasta { get { return true; } }
        public override bool UsesLibrary { get { return false; } }
        public override bool IsTims { get { return false; } }
        public override bool IsDia { get { return false; } }
        /// <summary>
        /// IsReporterQuant is true, as in MS2, so any check on this flag treats both variants the
        /// same way.
        /// </summary>
        public override bool IsReporterQuant { get { return true; } }
        public override bool IsBoxcar { get { return false; } }
        public override bool IsFaims { get { return false; } }

        /// <summary>
        /// Builds three settings: the label choice, a 0.003 Da tolerance, and normalization
        /// defaulting to index 0, "None".
        /// </summary>
        public override Parameters GetParameters() {
            var pars = new Parameter[]
            {
                CreateIsobaricParam(),
                new DoubleParam("Reporter mass tol. [Da]", 0.003) {
                    Help = "This is the tolerance in Da that is used to match reporter ions in the spectrum to the theoretical mass value."
                },
                new SingleChoiceParam("Normalization", 0) {Values = new[] {"None", "Ratio to reference channel", "Weighted ratio to reference channel"}, Visible = true}
            };

            // The array goes straight into Parameters, so the order above is the order in which
            // the settings appear.
            return new Parameters(pars);
        }
    }
}
