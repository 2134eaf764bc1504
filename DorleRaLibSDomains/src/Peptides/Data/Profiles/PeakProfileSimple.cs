using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BaseLibS.Mol;
using BaseLibS.Num;
using DorleRaLibS.Data;
using DorleRaLibS.Domains.Peptides.Data.Pdetect;
using DorleRaLibS.Domains.Peptides.Dia.Data;
using MsLib.Util;

namespace DorleRaLibS.Domains.Peptides.Dia.DataSimple {
    /// <summary>
    /// The elution profile of a DIA feature without ion mobility: one or more sub-profiles (an
    /// isotope cluster, one row per isotope, or a single peak), placed on one retention-time axis.
    /// The profile is their summed intensity per retention-time index.
    /// </summary>
    [Serializable]
    public class PeakProfileSimple : AbstractPeakProfileSimple {
        private SubProfileSimple[] subProfiles;
        private int minRtInd;
        private float[] profile;

        /// <summary>A single peak (index peakInd), with no charge known.</summary>
        public PeakProfileSimple(Peak peak, int peakInd) {
            minRtInd = peak.FirstScanIndex;
            subProfiles = new[] {Sub(new[] {peak}, new[] {peakInd}, -1, 0, 0, minRtInd, peak.LastScanIndex)};
            profile = CalcProfile();
        }

        /// <summary>An isotope cluster (index isoClusterId) of the peak list, one row per member.</summary>
        public PeakProfileSimple(IsotopeCluster isotopeCluster, int isoClusterId, IPeakDetection3DResult peakList) {
            Peak[] peaks = isotopeCluster.Members.Select(peakList.GetPeak).ToArray();
            minRtInd = peaks.Min(p => p.FirstScanIndex);
            int maxRtInd = peaks.Max(p => p.LastScanIndex);
            subProfiles = new[] {
                Sub(peaks, isotopeCluster.Members, isoClusterId, isotopeCluster.Charge, isotopeCluster.IsotopePatternStart, minRtInd, maxRtInd)
            };
            profile = CalcProfile();
        }

        /// <summary>Reads the layout Write gives: the base, MinRtInd, then the sub-profiles.</summary>
        public PeakProfileSimple(BinaryReader reader) : base(reader) {
            minRtInd = reader.ReadInt32();
            subProfiles = new SubProfileSimple[reader.ReadInt32()];
            for (int i = 0; i < subProfiles.Length; i++) {
                subProfiles[i] = new SubProfileSimple(reader);
            }
            profile = CalcProfile();
        }

        public override void Write(BinaryWriter writer) {
            base.Write(writer);
            writer.Write(minRtInd);
            writer.Write(subProfiles.Length);
            foreach (SubProfileSimple s in subProfiles) {
                s.Write(writer);
            }
        }

        private static SubProfileSimple Sub(Peak[] peaks, int[] peakInds, int isoInd, int charge, int isotopePatternStart,
            int minRtInd, int maxRtInd) {
            int len = maxRtInd - minRtInd + 1;
            var mz = new double[peaks.Length][];
            var intens = new float[peaks.Length][];
            for (int i = 0; i < peaks.Length; i++) {
                mz[i] = new double[len];
                intens[i] = new float[len];
                for (int j = 0; j < peaks[i].Count; j++) {
                    int k = peaks[i].ScanIndices[j] - minRtInd;
                    mz[i][k] = peaks[i].MzCentroid[j];
                    intens[i][k] = peaks[i].OrigIntensityProfile[j];
                }
            }
            return new SubProfileSimple {
                Charge = charge, IsoInd = isoInd, IsotopePatternStart = isotopePatternStart, PeakInds = peakInds,
                MzVals = mz, Intensities = intens
            };
        }

        private float[] CalcProfile() {
            int len = subProfiles.Max(s => s.MzVals[0].Length);
            var result = new float[len];
            foreach (SubProfileSimple s in subProfiles) {
                foreach (float[] row in s.Intensities) {
                    for (int j = 0; j < row.Length; j++) {
                        result[j] += row[j];
                    }
                }
            }
            return result;
        }

        public override int MinRtInd => minRtInd;

        public override float[] GetProfile() {
            return profile;
        }

        public int GetProfileLength() {
            return profile.Length;
        }

        public int ApexInd => profile.MaxInd();

        public override bool HasIso() {
            return subProfiles.Any(s => s.IsoInd >= 0);
        }

        /// <summary>The profile's intensity at the retention-time index relative to its apex, and whether the index lies before the apex.</summary>
        public (float, bool) CalcMatchScore(int rtInd) {
            int k = rtInd - minRtInd;
            float v = k >= 0 && k < profile.Length ? profile[k] / profile[ApexInd] : 0;
            return (v, k < ApexInd);
        }

        /// <summary>Takes in the sub-profiles of other, on the retention-time axis covering both.</summary>
        public void CombineWith(PeakProfileSimple other) {
            int newMin = Math.Min(minRtInd, other.minRtInd);
            int newMax = Math.Max(minRtInd + profile.Length, other.minRtInd + other.profile.Length) - 1;
            SubProfileSimple[] Shift(PeakProfileSimple p) => p.subProfiles.Select(s =>
                s.EnlargeProfile(p.minRtInd - newMin, newMax - (p.minRtInd + s.MzVals[0].Length - 1))).ToArray();
            subProfiles = Shift(this).Concat(Shift(other)).ToArray();
            minRtInd = newMin;
            profile = CalcProfile();
            ResetMass();
            ResetRt();
        }

        /// <summary>
        /// Weighted mean of the neutral masses of all points, each moved to the monoisotopic mass
        /// (the weights grow with intensity).
        /// </summary>
        internal override double GetMassInternal(IDiaMzRecalibrationData recalData, int preferredCharge) {
            var masses = new List<double>();
            var weights = new List<double>();
            foreach (SubProfileSimple s in subProfiles) {
                s.AddMasses(masses, weights, recalData, minRtInd, preferredCharge);
            }
            double sum = 0, w = 0;
            for (int i = 0; i < masses.Count; i++) {
                sum += masses[i] * weights[i];
                w += weights[i];
            }
            return w > 0 ? sum / w : double.NaN;
        }

        /// <summary>
        /// Per point of the feature: its m/z, the m/z a peptide of calcMass would have at that
        /// isotope and charge (preferredCharge where the charge is not known), the retention-time
        /// index and the intensity.
        /// </summary>
        public (double[], double[], int[], double[]) GetMzRecalData(double calcMass, int preferredCharge) {
            var mzs = new List<double>();
            var preds = new List<double>();
            var rtInds = new List<int>();
            var ints = new List<double>();
            foreach (SubProfileSimple s in subProfiles) {
                for (int i = 0; i < s.MzVals.Length; i++) {
                    for (int j = 0; j < s.MzVals[i].Length; j++) {
                        if (!(s.Intensities[i][j] > 0)) continue;
                        int charge = s.IsoInd < 0 ? preferredCharge : s.Charge;
                        int iso = s.IsoInd < 0
                            ? SubProfile.GetPreferredPeakIndex((s.MzVals[i][j] - Molecule.massProton) * charge)
                            : i + s.IsotopePatternStart;
                        if (iso < 0) continue;
                        mzs.Add(s.MzVals[i][j]);
                        preds.Add((calcMass + MolUtil.GetAverageDifferenceToMonoisotope(calcMass, iso)) / charge + Molecule.massProton);
                        rtInds.Add(j + minRtInd);
                        ints.Add(s.Intensities[i][j]);
                    }
                }
            }
            return (mzs.ToArray(), preds.ToArray(), rtInds.ToArray(), ints.ToArray());
        }

        /// <summary>The time of the apex, recalibrated if recalData is given.</summary>
        internal override double GetRtInternal(LinearRecalibration recalData, double[] rtVals) {
            double rt = rtVals[Math.Min(rtVals.Length - 1, minRtInd + ApexInd)];
            return recalData == null ? rt : recalData.Recalibrate(rt);
        }
    }
}
