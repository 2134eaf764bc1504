using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BaseLibS.Mol;
using BaseLibS.Util;
using DorleRaLibS.Data;
using DorleRaLibS.Domains.Peptides.Data.Pdetect;
using DorleRaLibS.Domains.Peptides.Dia.Data;
using DorleRaLibS.Domains.Peptides.Features;
using MsLib.Util;

namespace DorleRaLibS.Domains.Peptides.Dia.DataTims {
    /// <summary>
    /// The profile of a DIA feature with ion mobility over retention time (frames) and mobility
    /// slices: the measured points of one or more isotope clusters or single peaks, each point
    /// with its m/z, and their summed intensity on the box from (MinRtInd, MinImsInd).
    /// </summary>
    [Serializable]
    public class PeakProfileTims : AbstractPeakProfileTims {
        /// <summary>The points of one isotope cluster (IsoInd its index) or single peak (IsoInd -1).</summary>
        [Serializable]
        private class Part {
            public int Charge, IsoInd, IsotopePatternStart;
            public int[] Rows, Frames, Slices;
            public double[] Mz;
            public float[] Intensities;
        }

        private Part[] parts;
        private int minRtInd, minImsInd;
        private float[,] profile;
        private double k0Inv = double.NaN;

        /// <summary>A single peak, with no charge known.</summary>
        public PeakProfileTims(TimsPeak peak, int peakInd) {
            parts = new[] {ToPart(new[] {peak}, -1, 0, 0)};
            Init();
        }

        /// <summary>An isotope cluster of the peak list, member i on isotope row i.</summary>
        public PeakProfileTims(IsotopeClusterTims cluster, int clusterInd, IPeakDetection4DResult peakList) {
            parts = new[] {ToPart(cluster.Members.Select(peakList.GetPeak).ToArray(), clusterInd, cluster.Charge, cluster.IsotopePatternStart)};
            Init();
        }

        /// <summary>Reads the base, then per part its charge, indices and points, as Write writes them.</summary>
        public PeakProfileTims(BinaryReader reader) : base(reader) {
            parts = new Part[reader.ReadInt32()];
            for (int i = 0; i < parts.Length; i++) {
                parts[i] = new Part {
                    Charge = reader.ReadInt32(), IsoInd = reader.ReadInt32(), IsotopePatternStart = reader.ReadInt32(),
                    Rows = FileUtils.ReadInt32Array(reader), Frames = FileUtils.ReadInt32Array(reader),
                    Slices = FileUtils.ReadInt32Array(reader), Mz = FileUtils.ReadDoubleArray(reader),
                    Intensities = FileUtils.ReadFloatArray(reader)
                };
            }
            Init();
        }

        public override void Write(BinaryWriter writer) {
            base.Write(writer);
            writer.Write(parts.Length);
            foreach (Part p in parts) {
                writer.Write(p.Charge);
                writer.Write(p.IsoInd);
                writer.Write(p.IsotopePatternStart);
                FileUtils.Write(p.Rows, writer);
                FileUtils.Write(p.Frames, writer);
                FileUtils.Write(p.Slices, writer);
                FileUtils.Write(p.Mz, writer);
                FileUtils.Write(p.Intensities, writer);
            }
        }

        private static Part ToPart(TimsPeak[] peaks, int isoInd, int charge, int isotopePatternStart) {
            var rows = new List<int>();
            var frames = new List<int>();
            var slices = new List<int>();
            var mz = new List<double>();
            var intens = new List<float>();
            for (int r = 0; r < peaks.Length; r++) {
                for (int s = 0; s < peaks[r].Peaks.Count; s++) {
                    Peak p = peaks[r].Peaks[s];
                    for (int j = 0; j < p.Count; j++) {
                        rows.Add(r);
                        frames.Add(p.ScanIndices[j]);
                        slices.Add(peaks[r].SliceInds[s]);
                        mz.Add(p.MzCentroid[j]);
                        intens.Add(p.OrigIntensityProfile[j]);
                    }
                }
            }
            return new Part {
                Charge = charge, IsoInd = isoInd, IsotopePatternStart = isotopePatternStart, Rows = rows.ToArray(),
                Frames = frames.ToArray(), Slices = slices.ToArray(), Mz = mz.ToArray(), Intensities = intens.ToArray()
            };
        }

        private void Init() {
            minRtInd = parts.SelectMany(p => p.Frames).DefaultIfEmpty(0).Min();
            minImsInd = parts.SelectMany(p => p.Slices).DefaultIfEmpty(0).Min();
            int maxRt = parts.SelectMany(p => p.Frames).DefaultIfEmpty(0).Max();
            int maxIms = parts.SelectMany(p => p.Slices).DefaultIfEmpty(0).Max();
            profile = new float[maxRt - minRtInd + 1, maxIms - minImsInd + 1];
            foreach (Part p in parts) {
                for (int i = 0; i < p.Frames.Length; i++) {
                    profile[p.Frames[i] - minRtInd, p.Slices[i] - minImsInd] += p.Intensities[i];
                }
            }
            int best0 = 0, best1 = 0;
            for (int i = 0; i < profile.GetLength(0); i++) {
                for (int j = 0; j < profile.GetLength(1); j++) {
                    if (profile[i, j] > profile[best0, best1]) {
                        best0 = i;
                        best1 = j;
                    }
                }
            }
            ApexInd0 = best0;
            ApexInd1 = best1;
        }

        public override int MinRtInd => minRtInd;
        public override int MinImsInd => minImsInd;
        public int ApexInd0 { get; private set; }
        public int ApexInd1 { get; private set; }

        public override float[,] GetProfile() {
            return profile;
        }

        /// <summary>Length along retention time (dim 0) or mobility (dim 1).</summary>
        public int GetProfileLength(int dim) {
            return profile.GetLength(dim);
        }

        public override bool HasIso() {
            return parts.Any(p => p.IsoInd >= 0);
        }

        /// <summary>The profile's intensity at the point relative to its apex, and whether the point lies before the apex in retention time.</summary>
        public (float score, bool before) CalcMatchScore(int rtInd, int imsInd) {
            int i = rtInd - minRtInd, j = imsInd - minImsInd;
            float v = i >= 0 && i < profile.GetLength(0) && j >= 0 && j < profile.GetLength(1) ? profile[i, j] / profile[ApexInd0, ApexInd1] : 0;
            return (v, i < ApexInd0);
        }

        /// <summary>Takes in the points of other; the box grows to cover both.</summary>
        public void CombineWith(PeakProfileTims other) {
            parts = parts.Concat(other.parts).ToArray();
            Init();
            ResetMass();
            ResetRt();
            ResetIm();
        }

        public void ResetIm() {
            k0Inv = double.NaN;
        }

        /// <summary>1/K0 at the apex slice, recalibrated if imsRecalData is given.</summary>
        public double GetK0Inv(LinearRecalibration imsRecalData, Func<int, double> ind2K0Inv) {
            if (double.IsNaN(k0Inv)) {
                double v = ind2K0Inv(minImsInd + ApexInd1);
                k0Inv = imsRecalData == null ? v : imsRecalData.Recalibrate(v);
            }
            return k0Inv;
        }

        /// <summary>The isotope index of a point and the charge it is read at.</summary>
        private static (int iso, int charge) IsotopeOf(Part p, int i, double mz, int preferredCharge) {
            if (p.IsoInd < 0) {
                double mass = (mz - Molecule.massProton) * preferredCharge;
                return (SubProfile.GetPreferredPeakIndex(mass), preferredCharge);
            }
            return (p.Rows[i] + p.IsotopePatternStart, p.Charge);
        }

        /// <summary>
        /// Weighted mean of the neutral masses of all points moved to the monoisotopic mass; the
        /// weight grows with intensity (intensity^SubProfile.weightExponent).
        /// </summary>
        internal override double GetMassInternal(IDiaMzRecalibrationData recalData, int preferredCharge) {
            double sum = 0, w = 0;
            foreach (Part p in parts) {
                for (int i = 0; i < p.Mz.Length; i++) {
                    if (!(p.Intensities[i] > 0)) continue;
                    double mz = recalData == null ? p.Mz[i] : recalData.Recalibrate(p.Mz[i], p.Frames[i], p.Intensities[i], p.Slices[i]);
                    (int iso, int charge) = IsotopeOf(p, i, mz, preferredCharge);
                    if (iso < 0) continue;
                    double mass = (mz - Molecule.massProton) * charge;
                    double weight = Math.Pow(p.Intensities[i], SubProfile.weightExponent);
                    sum += weight * (mass - MolUtil.GetAverageDifferenceToMonoisotope(mass, iso));
                    w += weight;
                }
            }
            return w > 0 ? sum / w : double.NaN;
        }

        internal override double GetRtInternal(LinearRecalibration recalData, double[] rtVals) {
            double rt = rtVals[Math.Min(rtVals.Length - 1, minRtInd + ApexInd0)];
            return recalData == null ? rt : recalData.Recalibrate(rt);
        }

        /// <summary>
        /// Per point of the feature: its m/z, the m/z a peptide of calcMass would have at that
        /// isotope and charge, the retention-time (frame) index, the intensity and the mobility slice.
        /// </summary>
        public (double[], double[], int[], double[], int[]) GetMzRecalData(double calcMass, int preferredCharge) {
            var mzs = new List<double>();
            var preds = new List<double>();
            var frames = new List<int>();
            var intens = new List<double>();
            var ims = new List<int>();
            foreach (Part p in parts) {
                for (int i = 0; i < p.Mz.Length; i++) {
                    (int iso, int charge) = IsotopeOf(p, i, p.Mz[i], preferredCharge);
                    if (iso < 0 || !(p.Intensities[i] > 0)) continue;
                    mzs.Add(p.Mz[i]);
                    preds.Add((calcMass + MolUtil.GetAverageDifferenceToMonoisotope(calcMass, iso)) / charge + Molecule.massProton);
                    frames.Add(p.Frames[i]);
                    intens.Add(p.Intensities[i]);
                    ims.Add(p.Slices[i]);
                }
            }
            return (mzs.ToArray(), preds.ToArray(), frames.ToArray(), intens.ToArray(), ims.ToArray());
        }
    }
}
