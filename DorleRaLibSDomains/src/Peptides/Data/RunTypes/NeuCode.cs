/*
 * Defines the NeuCode LC-MS run type. Its flags say it searches a FASTA database, uses no spectral
 * library, and is not TIMS, DIA, reporter-quant, BoxCar or FAIMS. GetParameters builds a new
 * settings set on each call, with a label choice, the label count limit, a mass tolerance,
 * smoothing settings and an intensity mode.
 */
using System;
using BaseLibS.Mol;
using BaseLibS.Param;
using BaseLibS.Util;
using Utils;
using BaseLibS.Num;
using BaseLibS.Num.Vector;

namespace DorleRaLibS.Domains.Peptides.Data.RunTypes {
    [Serializable]
    public class NeuCode : LcmsRunType {
        public override string Name {
            get { return "NeuCode"; }
        }

        public override bool UsesFasta {
            get { return true; }
        }

        public override bool UsesLibrary {
            get { return false; }
        }

        public override bool IsTims {
            get { return false; }
        }

        public override bool IsDia {
            get { return false; }
        }

        public override bool IsReporterQuant {
            get { return false; }
        }

        public override bool IsBoxcar {
            get { return false; }
        }
        public override bool IsFaims { get { return false; } } 

        public override Parameters GetParameters()
        {
            // The label list offers every name returned by Tables.GetNeucodeModifications. Each
            // default selector below is a named preset that selects a subset of those names, so
            // its strings must match entries in that list.
            var paramNeucodeLabs = new MultiChoiceParam("Labels") { Values = Tables.GetNeucodeModifications() };

            paramNeucodeLabs.AddDefaultSelector("2Plex", new string[] { "K2020", "K0400" });
            paramNeucodeLabs.AddDefaultSelector("2Plex*", new string[] { "K6020", "K0800" });
            paramNeucodeLabs.AddDefaultSelector("3Plex", new string[] { "K6020", "K3410", "K0800" });
            // When BuildType.publicVersion is true, only the 2Plex, 2Plex* and 3Plex presets
            // exist. The 5-, 7- and 9-plex presets are added only when it is false.
            if (!BuildType.publicVersion)
            {
                paramNeucodeLabs.AddDefaultSelector("5Plex", new string[] { "K2020", "K0400", "K6020", "K3410", "K0800" });
                paramNeucodeLabs.AddDefaultSelector("7Plex", new string[] { "K2020", "K0400", "K6020", "K3410", "K0800", "K6420", "K3900" });
                paramNeucodeLabs.AddDefaultSelector("9Plex", new string[] { "K2020", "K0400", "K6020", "K5210", "K4400", "K0800", "K6420", "K1920", "K3900" });
            }
            // Fixed order: labels, the base-class limit on labeled amino acids, then the
            // per-channel ppm tolerance (default 3), smoothing width (default 4) with its mDa
            // flag, the low-resolution flag, and how intensities are combined per channel.
            return new Parameters
            (
                paramNeucodeLabs,
                CreateMaxLabeledAasParam(),
                new DoubleParam("Max. mass deviation [ppm]", 3) { Help = "Mass tolerance required for the detection of signals in each NeuCode channel." },
                new DoubleParam("Smoothing", 4) { Help = "" },
                new BoolParam("Smoothing in mDa", true) { Help = "" },
                new BoolParam("Calculate low res data", true) { Help = "" },
                new SingleChoiceParam("Intensity mode")
                {
                    Values = new[] { "MaxMax", "Max", "Sum" },
                    Help = "Determines the way the intensities are calculated in each NeuCode channel."
                }
            );
        }
    }
}
