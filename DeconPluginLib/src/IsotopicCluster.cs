/*
 * Records one detected isotopic cluster: its source file and plugin, retention-time span, charge,
 * mass, merit, intensity, width and per-isotope intensities.
 */
using System;

namespace DeconPluginLib
{
    [Serializable]
    public class IsotopicCluster
    {
        public string RawFile { get; set; }
        public string DeconvolutionPlugin { get; set; }
        public int ChargeStateCluster { get; set; }
        public int Index { get; set; }
        public double RtStart { get; set; }
        public double RtEnd { get; set; }
        public int SpectrumIndex { get; set; }
        public int Charge { get; set; }
        public double Mass { get; set; }
        public double Merit { get; set; }
        public double Intensity { get; set; }
        public double Fwhm { get; set; }
        public double[] IsotopeIntensities { get; set; }
    }
}
