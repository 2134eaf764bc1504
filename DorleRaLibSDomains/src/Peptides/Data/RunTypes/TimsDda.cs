/*
 * Defines the TIMS DDA run type, the only one of these four whose IsTims flag is true.
 * GetParameters joins two public static arrays into one set: first the feature-detection settings
 * (scan averaging, scan step, m/z smoothing resolution), then the DDA settings (MS/MS threshold,
 * precursor removal, spectrum collapsing and optional reporter ions).
 */
using System.Linq;
using BaseLibS.Mol;
using BaseLibS.Param;
using BaseLibS.Util;
using DorleRaLibS.Graph;
using Utils;
using BaseLibS.Num;
using System;
using System.Collections.Concurrent;
using BaseLibS.Num.Vector;

namespace DorleRaLibS.Domains.Peptides.Data.RunTypes {
    [Serializable]
    public class TimsDda : LcmsRunType {
        public override Parameters GetParameters()
        {
            // Feature-detection settings come first, followed by the DDA settings, in a single
            // flat parameter set.
            return new Parameters(ArrayUtils.Concat(GetTimsFeatureParameters(), GetTimsDdaParameters()));
        }

        /// <summary>
        /// Each call creates new Parameter objects, so a caller can change values without affecting
        /// any set built earlier.
        /// </summary>
        public static Parameter[] GetTimsFeatureParameters()
        {
            return new Parameter[]
            {
                new IntParam("TIMS half width", 6)
                {
                    Help = "This parameter determines how many consecutive IMS scans are averaged prior to data analysis"
                },
                new IntParam("TIMS step", 3)
                {
                    Help = "The step parameter determines how many IMS scans are skipped during feature detection. The effective number of planes of constant ion mobility used in the 4D feature detection is effectively reduced by this factor."
                },
                new DoubleParam("TIMS resolution", 32000)
                {
                    Help = "The intensities are smoothed in m/z direction with a Gaussian kernel of a width corresponding to this resolution."
                },
            };
        }

        /// <summary>
        /// Defaults are an MS/MS intensity threshold of 1.5, with precursor removal and collapsing
        /// both on. "Reporter ions" is a checkbox whose sub-settings apply in its true state: the
        /// base-class isobaric label choice, a 0.005 Da matching tolerance, and normalization,
        /// which starts at index 0, "None". The two width values set its layout.
        /// </summary>
        public static Parameter[] GetTimsDdaParameters()
        {
            return new Parameter[]
            {
                new DoubleParam("TIMS min ms/ms intensity", 1.5)
                {
                    Help = "This is an intensity threshold for MS/MS spectra."
                },
                new BoolParam("TIMS remove precursor", true)
                {
                    Help = "If true, the precursor will be removed from MS/MS spectra."
                },
                new BoolParam("TIMS collapse ms/ms", true)
                {
                    Help = "If true, MS/MS spectra belonging to the same precursor will be collapsed to a single spectrum that will be submitted to the search engine."
                },
                new BoolWithSubParams("Reporter ions")
                {
                    SubParamsTrue = new Parameters
                    (
                        CreateIsobaricParam(),
                        new DoubleParam("Reporter mass tol. [Da]", 0.005)
                        {
                            Help = "This is the tolerance in Da that is used to match reporter ions in the spectrum to the theoretical mass value."
                        },
                        new SingleChoiceParam("Normalization", 0) { Values = new[] { "None", "Ratio to reference channel", "Weighted ratio to reference channel" }, Visible = true }
                    ),
                    ParamNameWidth = 74, TotalWidth = 1250,
                },
            };
        }
        /// <summary>
        /// Apart from its name, these flags differ from Standard only in IsTims being true.
        /// </summary>
        public override string Name { get { return "TIMS-DDA"; } }
        public override bool IsTims { get { return true; } }
        public override bool UsesFasta { get { return true; } }
        public override bool UsesLibrary { get { return false; } }
        public override bool IsDia { get { return false; } }
        public override bool IsReporterQuant { get { return false; } }
        public override bool IsBoxcar { get { return false; } }
        public override bool IsFaims { get { return false; } }
    }
}
