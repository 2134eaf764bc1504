// Stands in for the Thermo RawFileReader: reads a plain-text scan list instead of a vendor .raw file.
//
// Layout: one scan per line ('#' starts a comment line), tab-separated key=value fields:
//   scan (number), rt (minutes), order (Ms|Ms2|Ms3), polarity (Positive|Negative), analyzer (a MassAnalyzerType name),
//   data (Centroid|Profile), mode (Full|Sim), multiplex (Off|On), precursors, activations (ActivationType names) and
//   energies (one comma-separated entry per reaction), trailer (label=value pairs joined by '|'), masses and
//   intensities (comma-separated). Numbers are written in the invariant culture; a missing field is empty or the
//   enum's first value.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using ThermoFisher.CommonCore.Data.Business;
using ThermoFisher.CommonCore.Data.FilterEnums;
using ThermoFisher.CommonCore.Data.Interfaces;

namespace ThermoFisher.CommonCore.RawFileReader
{
    public static class RawFileReaderAdapter
    {
        public static IRawDataPlus FileFactory(string fileName) => new TextRawFile(fileName);
    }

    internal class TextRawFile : IRawDataPlus
    {
        private readonly Dictionary<int, Dictionary<string, string>> scans;

        public TextRawFile(string fileName)
        {
            scans = File.ReadAllLines(fileName).Where(l => l.Length > 0 && !l.StartsWith("#"))
                .Select(l => l.Split('\t').Select(f => f.Split(new[] { '=' }, 2)).ToDictionary(f => f[0], f => f.Length > 1 ? f[1] : ""))
                .ToDictionary(d => int.Parse(d["scan"], CultureInfo.InvariantCulture));
            RunHeaderEx = new RunHeader { FirstSpectrum = scans.Keys.Min(), LastSpectrum = scans.Keys.Max() };
        }

        public RunHeader RunHeaderEx { get; }

        public void SelectInstrument(Device type, int index)
        {
            // Only device MS with index 1 is accepted here; the Thermo reader selects any device
            // in the file, counting each type's devices from 1.
            if (type != Device.MS || index != 1) throw new ArgumentException("The file holds only the first MS device.");
        }

        private string Field(int scan, string key) => scans[scan].TryGetValue(key, out string v) ? v : "";
        private string[] List(int scan, string key) => Field(scan, key).Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries);
        private double[] Numbers(int scan, string key) => List(scan, key).Select(s => double.Parse(s, CultureInfo.InvariantCulture)).ToArray();
        internal T Enum<T>(int scan, string key) where T : struct => Field(scan, key).Length == 0 ? default : (T)System.Enum.Parse(typeof(T), Field(scan, key));

        public ScanStatistics GetScanStatsForScanNumber(int scanNumber)
        {
            double[] m = Numbers(scanNumber, "masses"), i = Numbers(scanNumber, "intensities");
            int top = i.Length == 0 ? -1 : Array.IndexOf(i, i.Max());
            return new ScanStatistics
            {
                LowMass = m.Length == 0 ? 0 : m.Min(), HighMass = m.Length == 0 ? 0 : m.Max(), TIC = i.Sum(),
                BasePeakMass = top < 0 ? 0 : m[top], BasePeakIntensity = top < 0 ? 0 : i[top]
            };
        }

        public LogEntry GetTrailerExtraInformation(int scanNumber)
        {
            string[][] pairs = Field(scanNumber, "trailer").Split(new[] { '|' }, StringSplitOptions.RemoveEmptyEntries)
                .Select(p => p.Split(new[] { '=' }, 2)).ToArray();
            return new LogEntry { Labels = pairs.Select(p => p[0]).ToArray(), Values = pairs.Select(p => p.Length > 1 ? p[1] : "").ToArray() };
        }

        public double RetentionTimeFromScanNumber(int scanNumber) => double.Parse(Field(scanNumber, "rt"), CultureInfo.InvariantCulture);

        /// <summary>
        /// The flag is ignored here, while the Thermo reader uses it to keep or drop reference and
        /// exception peaks.
        /// </summary>
        public CentroidStream GetCentroidStream(int scanNumber, bool includeReferenceAndExceptionPeaks) =>
            new CentroidStream { Masses = Numbers(scanNumber, "masses"), Intensities = Numbers(scanNumber, "intensities") };

        /// <summary>
        /// Gives the same lists as GetCentroidStream and ignores stats, while the Thermo reader
        /// returns the scan's segmented data, which for profile scans is not the centroid list.
        /// </summary>
        public SegmentedScan GetSegmentedScanFromScanNumber(int scanNumber, ScanStatistics stats) =>
            new SegmentedScan { Positions = Numbers(scanNumber, "masses"), Intensities = Numbers(scanNumber, "intensities") };

        public IScanFilter GetFilterForScanNumber(int scanNumber) => scans.ContainsKey(scanNumber) ? new ScanFilter(this, scanNumber) : null;

        public IScanEvent GetScanEventForScanNumber(int scanNumber) => new ScanFilter(this, scanNumber);

        /// <summary>
        /// Nothing is released because the constructor reads the whole file at once; the Thermo
        /// reader keeps the raw file open until disposed.
        /// </summary>
        public void Dispose()
        {
        }

        private class Reaction : IReaction
        {
            public double PrecursorMass { get; set; }
            public ActivationType ActivationType { get; set; }
        }

        private class ScanFilter : IScanFilter, IScanEvent
        {
            private readonly TextRawFile file;
            private readonly int scan;

            public ScanFilter(TextRawFile file, int scan)
            {
                this.file = file;
                this.scan = scan;
            }

            public MSOrderType MSOrder => file.Enum<MSOrderType>(scan, "order");
            public ScanDataType ScanData => file.Enum<ScanDataType>(scan, "data");
            public PolarityType Polarity => file.Enum<PolarityType>(scan, "polarity");
            public MassAnalyzerType MassAnalyzer => file.Enum<MassAnalyzerType>(scan, "analyzer");
            public ScanModeType ScanMode => file.Enum<ScanModeType>(scan, "mode");
            public TriState Multiplex => file.Enum<TriState>(scan, "multiplex");

            /// <summary>Throws when the scan has fewer reactions than index + 1.</summary>
            public IReaction GetReaction(int index) => new Reaction
            {
                PrecursorMass = file.Numbers(scan, "precursors")[index],
                ActivationType = (ActivationType)System.Enum.Parse(typeof(ActivationType), file.List(scan, "activations")[index])
            };

            public double GetEnergy(int index) => file.Numbers(scan, "energies")[index];
        }
    }
}
