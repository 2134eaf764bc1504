// Stands in for Agilent's MassSpecDataReader: reads a plain-text scan list inside the .d folder instead of vendor data.
//
// Layout: AcqData/scans.txt holds one scan per line, row 0 first ('#' starts a comment line), as tab-separated
// key=value fields: rt (minutes), level (MS|MSMS), polarity (Positive|Negative), precursor (m/z, MS/MS only),
// energy (collision energy), masses and intensities (comma-separated). Numbers are written in the invariant
// culture. Profile and peak reads return the same list.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;

namespace Agilent.MassSpectrometry.DataAnalysis
{
    public enum MSLevel { All, MS, MSMS }
    public enum IonPolarity { Positive, Negative, Mixed }
    public enum DesiredMSStorageType { Profile, Peak, PeakElseProfile, ProfileElsePeak }

    public interface IMsdrPeakFilter { }
    /// <summary>
    /// This filter has no threshold settings here, unlike the vendor library's filter, which sets
    /// which peaks a read keeps.
    /// </summary>
    public class MsdrPeakFilter : IMsdrPeakFilter { }

    public interface IRange
    {
        double Start { get; }
        double End { get; }
    }

    public interface IBDAMSScanFileInformation
    {
        long TotalScansPresent { get; }
    }

    public interface IBDASpecData
    {
        double[] XArray { get; }
        float[] YArray { get; }
        IonPolarity IonPolarity { get; }
        MSLevel MSLevelInfo { get; }
        IRange MeasuredMassRange { get; }
        IRange[] AcquiredTimeRange { get; }
        double CollisionEnergy { get; }
        double[] GetPrecursorIon(out int precursorCount);
    }

    public interface IMsdrDataReader
    {
        bool OpenDataFile(string fileName);
        IBDAMSScanFileInformation MSScanFileInformation { get; }
        IBDASpecData GetSpectrum(int rowNumber, IMsdrPeakFilter peakMsFilter, IMsdrPeakFilter peakMsMsFilter);
        IBDASpecData GetSpectrum(int rowNumber, IMsdrPeakFilter peakMsFilter, IMsdrPeakFilter peakMsMsFilter, DesiredMSStorageType storageType);
    }

    public class MassSpecDataReader : IMsdrDataReader, IBDAMSScanFileInformation
    {
        private Dictionary<string, string>[] rows;

        public bool OpenDataFile(string fileName)
        {
            rows = File.ReadAllLines(Path.Combine(fileName, "AcqData", "scans.txt")).Where(l => l.Length > 0 && !l.StartsWith("#"))
                .Select(l => l.Split('\t').Select(f => f.Split(new[] { '=' }, 2)).ToDictionary(f => f[0], f => f.Length > 1 ? f[1] : "")).ToArray();
            return true;
        }

        public IBDAMSScanFileInformation MSScanFileInformation => this;
        public long TotalScansPresent => rows.Length;

        /// <summary>
        /// Both peak filters are ignored, so every stored mass and intensity comes back, whereas
        /// the vendor reader applies the filters.
        /// </summary>
        public IBDASpecData GetSpectrum(int rowNumber, IMsdrPeakFilter peakMsFilter, IMsdrPeakFilter peakMsMsFilter) => new SpecData(rows[rowNumber]);

        public IBDASpecData GetSpectrum(int rowNumber, IMsdrPeakFilter peakMsFilter, IMsdrPeakFilter peakMsMsFilter, DesiredMSStorageType storageType) =>
            new SpecData(rows[rowNumber]);

        private class Range : IRange
        {
            public double Start { get; set; }
            public double End { get; set; }
        }

        private class SpecData : IBDASpecData
        {
            private readonly Dictionary<string, string> row;

            public SpecData(Dictionary<string, string> row)
            {
                this.row = row;
                XArray = Numbers("masses").ToArray();
                YArray = Numbers("intensities").Select(y => (float)y).ToArray();
            }

            private string Field(string key) => row.TryGetValue(key, out string v) ? v : "";
            private IEnumerable<double> Numbers(string key) =>
                Field(key).Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries).Select(s => double.Parse(s, CultureInfo.InvariantCulture));

            public double[] XArray { get; }
            public float[] YArray { get; }
            public IonPolarity IonPolarity => (IonPolarity)Enum.Parse(typeof(IonPolarity), Field("polarity"));
            public MSLevel MSLevelInfo => (MSLevel)Enum.Parse(typeof(MSLevel), Field("level"));
            public IRange MeasuredMassRange => new Range { Start = XArray.Length == 0 ? 0 : XArray.Min(), End = XArray.Length == 0 ? 0 : XArray.Max() };
            public IRange[] AcquiredTimeRange => new IRange[] { new Range { Start = Numbers("rt").First(), End = Numbers("rt").First() } };
            public double CollisionEnergy => Numbers("energy").FirstOrDefault();

            public double[] GetPrecursorIon(out int precursorCount)
            {
                double[] p = Numbers("precursor").ToArray();
                precursorCount = p.Length;
                return p;
            }
        }
    }
}
