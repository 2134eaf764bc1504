/*
 * Abstract base for evidence from a multiplet of labelled peaks. It holds pairwise ratios, shifts
 * and normalized ratios in linear arrays, plus per-channel intensities, calibrated and
 * uncalibrated masses, highest-peak m/z values, point, isotope and scan counts, neucodeIntensities
 * and mass differences. The reader constructor and Write must keep one field order. Write emits
 * the AddtlReporterResults count, 0 when null, followed by key and result pairs, which the reader
 * rebuilds into a non-null dictionary. Pair lookups go through ArrayUtils.TriangleToLinearIndex,
 * and indexes past the end give NaN or 0.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BaseLibS.Num;
using BaseLibS.Util;
using MsLib.Data.Psm;

namespace MsLib.Data.Evidence
{
    public abstract class MultipletEvidence : AbstractEvidence, ILfqEvidence
    {
        private readonly double[] ratios;
        private readonly int[] shifts;
        private readonly double[] normalizedRatios;
        private readonly double[] intensities;

        /// <summary>
        /// The normal constructor replaces a null argument with an empty array.
        /// </summary>
        public readonly double[] neucodeIntensities;

        public override double CalibratedMass { get; }
        public double UncalibratedMass { get; }

        public int MultipletId { get; set; }

        public double[] HighestPeakMzs { get; set; }

        public double IntensityCorrection { get; }

        public int Npoints { get; set; }
        public int Niso { get; set; }
        public int Nscans { get; set; }

        /// <summary>
        /// Each ReporterResult is keyed by an int written just before it. The normal constructor
        /// leaves this null, and Write then writes a count of 0.
        /// </summary>
        public Dictionary<int, ReporterResult> AddtlReporterResults { get; set; }

        public double[] MassDiffs { get; }

        protected MultipletEvidence(int multipletId, int rawFileIndex, int charge, double calibRt, double retentionTime, double retentionTimeMin, double retentionTimeMax,
            double[] ratios, int[] shifts, double[] normalizedRatios, double[] intensities, double intensityCorrection, double calibratedMass, double uncalibratedMass, 
            double[] highestPeakMzs, int npoints, int niso, int nscans, double[]ncIntens, double[] massDiffs) :
            base(rawFileIndex, retentionTime, retentionTimeMin, retentionTimeMax, calibRt, charge)
        {
            MultipletId = multipletId;
            this.ratios = ratios;
            this.shifts = shifts;
            this.normalizedRatios = normalizedRatios;
            this.intensities = intensities;
            IntensityCorrection = intensityCorrection;
            CalibratedMass = calibratedMass;
            UncalibratedMass = uncalibratedMass;
            HighestPeakMzs = highestPeakMzs;
            Npoints = npoints;
            Niso = niso;
            Nscans = nscans;
            this.neucodeIntensities = ncIntens ?? new double[0];
            MassDiffs = massDiffs;
        }

        /// <summary>
        /// The read order mirrors Write exactly, ending with the reporter results and then
        /// MassDiffs; reordering either side shifts every later field.
        /// </summary>
        protected MultipletEvidence(BinaryReader reader) : base(reader)
        {
            MultipletId = reader.ReadInt32();
            ratios = FileUtils.ReadDoubleArray(reader);
            shifts = FileUtils.ReadInt32Array(reader);
            normalizedRatios = FileUtils.ReadDoubleArray(reader);
            intensities = FileUtils.ReadDoubleArray(reader);
            IntensityCorrection = reader.ReadDouble();
            CalibratedMass = reader.ReadDouble();
            UncalibratedMass = reader.ReadDouble();
            HighestPeakMzs = (FileUtils.ReadDoubleArray(reader));
            Npoints = reader.ReadInt32();
            Niso = reader.ReadInt32();
            Nscans = reader.ReadInt32();
            neucodeIntensities = FileUtils.ReadDoubleArray(reader);
            // Reads a count and then key/result pairs; a duplicate key in the stream would make
            // Dictionary.Add throw.
            var n = reader.ReadInt32();
            AddtlReporterResults = new Dictionary<int, ReporterResult>();
            for (int i = 0; i < n; i++)
            {
                AddtlReporterResults.Add(reader.ReadInt32(), new ReporterResult(reader));
            }
            MassDiffs = FileUtils.ReadDoubleArray(reader);
        }

        public override void Write(BinaryWriter writer)
        {
            base.Write(writer);
            writer.Write(MultipletId);
            FileUtils.Write(ratios, writer);
            FileUtils.Write(shifts, writer);
            FileUtils.Write(normalizedRatios, writer);
            FileUtils.Write(intensities, writer);
            writer.Write(IntensityCorrection);
            writer.Write(CalibratedMass);
            writer.Write(UncalibratedMass);
            FileUtils.Write(HighestPeakMzs, writer);
            writer.Write(Npoints);
            writer.Write(Niso);
            writer.Write(Nscans);
            FileUtils.Write(neucodeIntensities, writer);
            // The count is written even for a null dictionary, so the reader's loop runs zero
            // times and MassDiffs stays aligned.
            writer.Write(AddtlReporterResults?.Count ?? 0);
            if (AddtlReporterResults != null)
            {
                foreach (var addtlReporterResult in AddtlReporterResults)
                {
                    writer.Write(addtlReporterResult.Key);
                    addtlReporterResult.Value.Write(writer);
                }
            }
            FileUtils.Write(MassDiffs, writer);
        }

        /// <summary>
        /// An index past the end yields NaN, as with the isotope evidence lookups.
        /// </summary>
        private double GetRatio(int ind)
        {
            return ind >= ratios.Length ? double.NaN : ratios[ind];
        }

        private double GetNormalizedRatio(int ind)
        {
            return ind >= normalizedRatios.Length ? double.NaN : normalizedRatios[ind];
        }

        /// <summary>
        /// Missing shifts read as 0.
        /// </summary>
        private int GetShift(int ind)
        {
            return ind >= shifts.Length ? 0 : shifts[ind];
        }

        /// <summary>
        /// Maps the channel pair to a linear index with ArrayUtils.TriangleToLinearIndex; any index
        /// at or beyond ratios.Length comes back as NaN.
        /// </summary>
        public double GetRatio(int ind1, int ind2)
        {
            return GetRatio(ArrayUtils.TriangleToLinearIndex(ind1, ind2));
        }

        public int GetShift(int ind1, int ind2)
        {
            return GetShift(ArrayUtils.TriangleToLinearIndex(ind1, ind2));
        }

        public double GetNormalizedRatio(int ind1, int ind2)
        {
            return GetNormalizedRatio(ArrayUtils.TriangleToLinearIndex(ind1, ind2));
        }

        /// <summary>
        /// Adds all channel intensities with ArrayUtils.Sum; for example, {100, 250} gives 350.
        /// </summary>
        public double GetIntensitySum()
        {
            return ArrayUtils.Sum(intensities);
        }

        /// <summary>
        /// A channel index past the end reads as NaN.
        /// </summary>
        public double GetIntensity(int which)
        {
            return which >= intensities.Length ? double.NaN : intensities[which];
        }

        /// <summary>
        /// Returns null regardless of state, and so does GetMultIntensity for any index.
        /// </summary>
        public float[] GetMultIntensitySum()
        {
            return null;
        }

        public float[] GetMultIntensity(int which)
        {
            return null;
        }
    }
}
