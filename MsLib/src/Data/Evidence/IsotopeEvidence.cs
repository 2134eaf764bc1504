/*
 * Abstract base for evidence built from an isotope pattern. It holds pairwise ratios, shifts,
 * normalized ratios and per-channel intensities on top of the AbstractEvidence fields. The
 * BinaryReader constructor reads fields in exactly the order Write writes them after base.Write,
 * so the two must change together. IsotopeDependentEvidence and IsotopeMsmsEvidence write their
 * type tag before calling this Write. Pair values live in linear arrays addressed through
 * ArrayUtils.TriangleToLinearIndex, and indexes past the end read as NaN or 0 instead of throwing.
 */
using System.IO;
using System.Linq;
using BaseLibS.Num;
using BaseLibS.Util;
using MsLib.Data.Psm;

namespace MsLib.Data.Evidence
{
    public abstract class IsotopeEvidence : AbstractEvidence
    {
        private readonly double[] ratios;
        private readonly int[] shifts;
        private readonly double[] normalizedRatios;
        /// <summary>
        /// Protected and not readonly so UpdateIntensities, here or in an override, can replace the
        /// whole array.
        /// </summary>
        protected double[] intensities;

        public int IsotopeId { get; }
        public double Intensity { get; }
        private readonly double intensityCorrection;

        protected IsotopeEvidence(int isotopeId, int fileIndex, double intensity, double intensityCorrection, double calibRt, double retentionTime, double retentionTimeMin, double retentionTimeMax,
            int charge, double[] ratios, int[] shifts, double[] normalizedRatios, double[] intensities)
            : base(fileIndex, retentionTime, retentionTimeMin, retentionTimeMax, calibRt, charge)
        {
            IsotopeId = isotopeId;
            Intensity = intensity;
            this.intensityCorrection = intensityCorrection;
            this.ratios = ratios;
            this.shifts = shifts;
            this.normalizedRatios = normalizedRatios;
            this.intensities = intensities;
        }

        /// <summary>
        /// Field order must match Write: id, the four arrays, then intensityCorrection before
        /// Intensity, which is the reverse of their order among the constructor parameters.
        /// </summary>
        protected IsotopeEvidence(BinaryReader reader) : base(reader)
        {
            IsotopeId = reader.ReadInt32();
            ratios = FileUtils.ReadDoubleArray(reader);
            shifts = FileUtils.ReadInt32Array(reader);
            normalizedRatios = FileUtils.ReadDoubleArray(reader);
            intensities = FileUtils.ReadDoubleArray(reader);
            intensityCorrection = reader.ReadDouble();
            Intensity = reader.ReadDouble();
        }

        public override void Write(BinaryWriter writer)
        {
            base.Write(writer);
            writer.Write(IsotopeId);
            FileUtils.Write(ratios, writer);
            FileUtils.Write(shifts, writer);
            FileUtils.Write(normalizedRatios, writer);
            FileUtils.Write(intensities, writer);
            writer.Write(intensityCorrection);
            writer.Write(Intensity);
        }

        public override double CalibratedMass => double.NaN;

        public double GetIntensitySum()
        {
            return ArrayUtils.Sum(intensities);
        }

        public double IntensityCorrection => intensityCorrection;

        /// <summary>
        /// An index past the end yields NaN, so a pair with no stored ratio reads as missing rather
        /// than throwing.
        /// </summary>
        private double GetRatio(int ind)
        {
            return ind >= ratios.Length ? double.NaN : ratios[ind];
        }

        /// <summary>
        /// Missing shifts read as 0 rather than NaN, because the value is an int.
        /// </summary>
        private int GetShift(int ind)
        {
            return ind >= shifts.Length ? 0 : shifts[ind];
        }

        private double GetNormalizedRatio(int ind)
        {
            return ind >= normalizedRatios.Length ? double.NaN : normalizedRatios[ind];
        }

        /// <summary>
        /// The channel pair is turned into a position in the linear ratios array by
        /// ArrayUtils.TriangleToLinearIndex; the shift and normalized-ratio lookups below use the
        /// same mapping.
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
        /// A channel index past the end of intensities reads as NaN.
        /// </summary>
        public double GetIntensity(int which)
        {
            return which >= intensities.Length ? double.NaN : intensities[which];
        }

        /// <summary>
        /// True only when the ratios array exists, is non-empty, and its first value is a number; a
        /// NaN first ratio counts as false.
        /// </summary>
        public bool IsRequantified => ratios != null && ratios.Length > 0 && !double.IsNaN(ratios[0]);

        /// <summary>
        /// A single channel needs no rebuild. For 2 or 3 channels, absent or unusable intensities
        /// are replaced by a fresh array. The whole Intensity goes into the channel named by the
        /// first MultipletIndexArray entry of the hit returned by GetBestPepMsmsHit.
        /// </summary>
        public virtual void UpdateIntensities(byte multiplicity)
        {
            if (multiplicity == 1)
            {
                return;
            }

            if (multiplicity == 2)
            {
                // Any NaN or zero channel triggers the rebuild; for example, {300, 0} with index 0
                // becomes {Intensity, 0}.
                if (intensities == null || double.IsNaN(intensities[0]) || double.IsNaN(intensities[1]) || intensities[0] == 0 || intensities[1] == 0)
                {
                    intensities = new double[2];
                    var mult = GetBestPepMsmsHit().MultipletIndexArray[0];
                    if (mult == 0)
                    {
                        intensities[0] = Intensity;
                    }
                    if (mult == 1)
                    {
                        intensities[1] = Intensity;
                    }
                }
            }
            if (multiplicity == 3)
            {
                // Pairwise sums mean one zero channel out of three is tolerated, while two zero
                // channels force the rebuild.
                if (intensities == null || double.IsNaN(intensities[0]) || double.IsNaN(intensities[1]) || double.IsNaN(intensities[2]) || (intensities[0] + intensities[1]) == 0 || (intensities[0] + intensities[2]) == 0 || (intensities[1] + intensities[2]) == 0)
                {
                    intensities = new double[3];
                    var mult = GetBestPepMsmsHit().MultipletIndexArray[0];
                    if (mult == 0)
                    {
                        intensities[0] = Intensity;
                    }
                    if (mult == 1)
                    {
                        intensities[1] = Intensity;
                    }
                    if (mult == 2)
                    {
                        intensities[2] = Intensity;
                    }
                }
            }
        }
    }
}
