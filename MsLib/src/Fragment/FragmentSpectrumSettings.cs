/*
 * Holds the fragment-spectrum settings of one analyzer and exposes them to parameter-file code
 * through a list and a lookup by name. It also tests a measured mass against a theoretical one.
 * The parameterless constructor builds map from vals, and the full constructor chains to it before
 * setting the properties, so every instance has the lookup. Clone copies all properties and shares
 * vals and map with the original.
 */
using System.Collections.Generic;
using System.Linq;
using BaseLibS.Util;

namespace MsLib.Fragment {
    /// <summary>
    /// Fragment-spectrum settings of one mass analyzer: matching, de novo and de-isotoping
    /// tolerances, top-x filtering and which losses and charges enter the theoretical spectra.
    /// </summary>
    [System.Serializable]
    public class FragmentSpectrumSettings {
        public string Name { get; set; }
        public int Topx { get; set; }
        public double TopxInterval { get; set; }
        public double MatchTolerance { get; set; }
        public bool MatchToleranceInPpm { get; set; }
        public double DeNovoTolerance { get; set; }
        public bool DeNovoToleranceInPpm { get; set; }
        public double DeisotopeTolerance { get; set; }
        public bool DeisotopeToleranceInPpm { get; set; }
        public bool Deisotope { get; set; }
        public bool HigherCharges { get; set; }
        public bool IncludeWater { get; set; }
        public bool IncludeAmmonia { get; set; }
        public bool DependentLosses { get; set; }
        public bool Recalibration { get; set; }

        /// <summary>The settings as elements of a parameter file, in file order.</summary>
        public readonly List<InputParameter> vals = new List<InputParameter> {
            new InputParameter<string>("name", "Name"), new InputParameter<double>("matchTolerance", "MatchTolerance"),
            new InputParameter<bool>("matchToleranceInPpm", "MatchToleranceInPpm"), new InputParameter<double>("deNovoTolerance", "DeNovoTolerance"),
            new InputParameter<bool>("deNovoToleranceInPpm", "DeNovoToleranceInPpm"), new InputParameter<double>("deisotopeTolerance", "DeisotopeTolerance"),
            new InputParameter<bool>("deisotopeToleranceInPpm", "DeisotopeToleranceInPpm"), new InputParameter<bool>("deisotope", "Deisotope"),
            new InputParameter<int>("topx", "Topx"), new InputParameter<double>("topxInterval", "TopxInterval"),
            new InputParameter<bool>("higherCharges", "HigherCharges"), new InputParameter<bool>("includeWater", "IncludeWater"),
            new InputParameter<bool>("includeAmmonia", "IncludeAmmonia"), new InputParameter<bool>("dependentLosses", "DependentLosses"),
            new InputParameter<bool>("recalibration", "Recalibration")
        };
        /// <summary>
        /// Keyed by each parameter's Name and built in the constructor from vals. A duplicate name
        /// in vals would make ToDictionary throw.
        /// </summary>
        public readonly Dictionary<string, InputParameter> map;

        public FragmentSpectrumSettings() {
            map = vals.ToDictionary(v => v.Name);
        }

        /// <summary>
        /// Chains to the parameterless constructor, so map exists before any property is set.
        /// </summary>
        public FragmentSpectrumSettings(string name, int topx, double topxInterval, double matchTolerance,
            bool matchToleranceInPpm, double deNovoTolerance, bool deNovoToleranceInPpm, double deisotopeTolerance,
            bool deisotopeToleranceInPpm, bool deisotope, bool higherCharges, bool includeWater, bool includeAmmonia,
            bool dependentLosses, bool recalibration) : this() {
            Name = name;
            Topx = topx;
            TopxInterval = topxInterval;
            MatchTolerance = matchTolerance;
            MatchToleranceInPpm = matchToleranceInPpm;
            DeNovoTolerance = deNovoTolerance;
            DeNovoToleranceInPpm = deNovoToleranceInPpm;
            DeisotopeTolerance = deisotopeTolerance;
            DeisotopeToleranceInPpm = deisotopeToleranceInPpm;
            Deisotope = deisotope;
            HigherCharges = higherCharges;
            IncludeWater = includeWater;
            IncludeAmmonia = includeAmmonia;
            DependentLosses = dependentLosses;
            Recalibration = recalibration;
        }

        public FragmentSpectrumSettings Clone() {
            // map and vals hold no values, so the clone may share them.
            return (FragmentSpectrumSettings) MemberwiseClone();
        }

        /// <summary>True if the two masses agree within the match tolerance (ppm of the second).</summary>
        public bool MassMatch(double mass, double theorMass) {
            // In ppm mode the window scales with the theoretical mass, so 20 ppm at 1000 gives
            // 0.02. Otherwise MatchTolerance is an absolute difference.
            double tol = MatchToleranceInPpm ? theorMass * MatchTolerance * 1e-6 : MatchTolerance;
            // The bound is inclusive, so a difference equal to the tolerance still matches.
            return System.Math.Abs(mass - theorMass) <= tol;
        }
    }
}
