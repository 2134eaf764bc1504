/*
 * Four fixed instances hold each analyzer's default tolerances. The constructor derives the
 * remaining defaults from the ppm flag and the deisotope tolerance. FromName and FromEnum look
 * instances up from settings names or from the analyzer enum. The defaults from TopxDefault on are
 * the same for every analyzer.
 */
using System;
using System.Linq;
using BaseLibS.Ms;

namespace MsLib.Analyzer {
    /// <summary>
    /// An MS/MS mass analyzer with its default fragment-spectrum settings. The names are the
    /// upper-case analyzer enum names, which is how settings dictionaries are keyed.
    /// </summary>
    public class MsmsMassAnalyzer {
        public static readonly MsmsMassAnalyzer ftms = new MsmsMassAnalyzer("FTMS", 0, 20, true, 12, 7);
        public static readonly MsmsMassAnalyzer itms = new MsmsMassAnalyzer("ITMS", 1, 0.5, false, 8, 0.15);
        public static readonly MsmsMassAnalyzer tof = new MsmsMassAnalyzer("TOF", 2, 40, true, 10, 0.01);
        public static readonly MsmsMassAnalyzer unknown = new MsmsMassAnalyzer("UNKNOWN", 3, 20, true, 12, 7);
        /// <summary>
        /// Each instance's Index equals its position in this array, 0 to 3.
        /// </summary>
        public static readonly MsmsMassAnalyzer[] AllMassAnalyzers = { ftms, itms, tof, unknown };

        public string Name { get; }
        public int Index { get; }
        public double MatchToleranceDefault { get; }
        public bool MatchToleranceInPpmDefault { get; }
        public double DeNovoToleranceDefault { get; }
        public bool DeNovoToleranceInPpmDefault { get; }
        public double DeisotopeToleranceDefault { get; }
        public bool DeisotopeToleranceInPpmDefault { get; }
        public bool DeisotopeDefault { get; }
        public int TopxDefault => 12;
        public double TopxIntervalDefault => 100;
        public bool HigherChargesDefault => true;
        public bool WaterDefault => true;
        public bool AmmoniaDefault => true;
        public bool DependentLossesDefault => true;
        public bool RecalibrationDefault => false;

        private MsmsMassAnalyzer(string name, int index, double matchTol, bool inPpm, double deNovoTol, double deisotopeTol) {
            Name = name;
            Index = index;
            MatchToleranceDefault = matchTol;
            MatchToleranceInPpmDefault = inPpm;
            DeNovoToleranceDefault = deNovoTol;
            // The de novo tolerance takes the same unit as the match tolerance.
            DeNovoToleranceInPpmDefault = inPpm;
            DeisotopeToleranceDefault = deisotopeTol;
            // Deisotoping is in ppm only for a ppm analyzer whose tolerance is above 1: FTMS (7)
            // is in ppm, but TOF (0.01) is not, though its match tolerance is.
            DeisotopeToleranceInPpmDefault = inPpm && deisotopeTol > 1;
            // Deisotoping is on by default for FTMS, TOF and UNKNOWN and off for ITMS.
            DeisotopeDefault = inPpm;
        }

        /// <summary>Case-insensitive; an unknown name gives the UNKNOWN analyzer.</summary>
        public static MsmsMassAnalyzer FromName(string name) {
            // A null name or one that matches nothing gives the unknown analyzer.
            return AllMassAnalyzers.FirstOrDefault(a => string.Equals(a.Name, name, StringComparison.OrdinalIgnoreCase)) ?? unknown;
        }

        /// <summary>FT and FTMS map to FTMS, IT and ITMS to ITMS, TOF and TIMS to TOF.</summary>
        public static MsmsMassAnalyzer FromEnum(MassAnalyzerEnum e) {
            string s = e.ToString().ToUpper();
            // These are prefix tests, so any enum name starting with "FT" or "IT" matches; TOF and
            // TIMS must match exactly, and everything else gives unknown.
            if (s.StartsWith("FT")) return ftms;
            if (s.StartsWith("IT")) return itms;
            if (s == "TOF" || s == "TIMS") return tof;
            return unknown;
        }

        public override string ToString() => Name;
    }
}
