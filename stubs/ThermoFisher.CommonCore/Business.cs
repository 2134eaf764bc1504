// Stands in for the Thermo RawFileReader's data classes: only the members the Thermo plug-in reads.
namespace ThermoFisher.CommonCore.Data.Business
{
    public enum Device { None = -1, MS, Analog, AD, Pda, UV }

    public class RunHeader
    {
        public int FirstSpectrum { get; set; }
        public int LastSpectrum { get; set; }
    }

    public class ScanStatistics
    {
        public double LowMass { get; set; }
        public double HighMass { get; set; }
        public double TIC { get; set; }
        public double BasePeakMass { get; set; }
        public double BasePeakIntensity { get; set; }
    }

    public class LogEntry
    {
        public string[] Labels { get; set; }
        public string[] Values { get; set; }
        public int Length => Labels.Length;
    }

    public class CentroidStream
    {
        public double[] Masses { get; set; }
        public double[] Intensities { get; set; }
    }

    public class SegmentedScan
    {
        public double[] Positions { get; set; }
        public double[] Intensities { get; set; }
    }
}
