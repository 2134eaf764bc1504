namespace MsLib.Fragment {
    /// <summary>
    /// Fragment-spectrum settings of one mass analyzer: matching, de novo and de-isotoping
    /// tolerances, top-x filtering and which losses and charges enter the theoretical spectra.
    /// </summary>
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

        public FragmentSpectrumSettings() { }

        public FragmentSpectrumSettings(string name, int topx, double topxInterval, double matchTolerance,
            bool matchToleranceInPpm, double deNovoTolerance, bool deNovoToleranceInPpm, double deisotopeTolerance,
            bool deisotopeToleranceInPpm, bool deisotope, bool higherCharges, bool includeWater, bool includeAmmonia,
            bool dependentLosses, bool recalibration) {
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
            return (FragmentSpectrumSettings) MemberwiseClone();
        }

        /// <summary>True if the two masses agree within the match tolerance (ppm of the second).</summary>
        public bool MassMatch(double mass, double theorMass) {
            double tol = MatchToleranceInPpm ? theorMass * MatchTolerance * 1e-6 : MatchTolerance;
            return System.Math.Abs(mass - theorMass) <= tol;
        }
    }
}
