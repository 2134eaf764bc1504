/*
 * Holds m/z and intensity matrices in which row i is isotope peak i + IsotopePatternStart and
 * column j is retention-time index j + minRtInd. When IsoInd is negative, only row 0 is read.
 * AddMasses turns points into weighted neutral monoisotopic masses, GetRecalData collects ppm
 * errors against a calculated mass, and EnlargeProfile pads the retention-time axis. The binary
 * form is the base fields followed by both matrices.
 */
using System;
using System.Collections.Generic;
using System.IO;
using BaseLibS.Mol;
using BaseLibS.Util;
using DorleRaLibS.Domains.Peptides.Dia.Data;
using MsLib.Util;

namespace DorleRaLibS.Domains.Peptides.Dia.DataSimple {
    [Serializable]
    public class SubProfileSimple : SubProfile {
        internal double[][] MzVals { get; set; }

        internal float[][] Intensities { get; set; }

        /// <summary>
        /// Reads in the order Write emits: base fields, then MzVals, then Intensities. The two must
        /// change together.
        /// </summary>
        public SubProfileSimple(BinaryReader reader) : base(reader) {
            MzVals = FileUtils.Read2DDoubleArray(reader);
            Intensities = FileUtils.Read2DFloatArray(reader);
        }

        public SubProfileSimple() { }

        public override void Write(BinaryWriter writer) {
            base.Write(writer);
            FileUtils.Write(MzVals, writer);
            FileUtils.Write(Intensities, writer);
        }

        /// <summary>
        /// Returns a copy whose rows have deltaMin zeros in front and deltaMax zeros behind. The
        /// new length comes from row 0. Example: length 5, deltaMin 2 and deltaMax 1 give length 8,
        /// with the old values at 2 to 6.
        /// </summary>
        public SubProfileSimple EnlargeProfile(int deltaMin, int deltaMax) {
            int newLen = MzVals[0].Length + deltaMin + deltaMax;
            return new SubProfileSimple {
                Charge = Charge,
                IsoInd = IsoInd,
                IsotopePatternStart = IsotopePatternStart,
                PeakInds = PeakInds,
                MzVals = Enlarge(MzVals, newLen, deltaMin),
                Intensities = Enlarge(Intensities, newLen, deltaMin),
            };
        }

        private static float[][] Enlarge(float[][] x, int newLen, int deltaMin) {
            float[][] newEntries = new float[x.Length][];
            for (int i = 0; i < newEntries.Length; i++) {
                newEntries[i] = Enlarge(x[i], newLen, deltaMin);
            }
            return newEntries;
        }

        private static double[][] Enlarge(double[][] x, int newLen, int deltaMin) {
            double[][] newEntries = new double[x.Length][];
            for (int i = 0; i < newEntries.Length; i++) {
                newEntries[i] = Enlarge(x[i], newLen, deltaMin);
            }
            return newEntries;
        }

        /// <summary>
        /// Copies x, shifted right by deltaMin, into a zero-filled array of length newLen.
        /// </summary>
        private static float[] Enlarge(float[] x, int newLen, int deltaMin) {
            float[] newEntries = new float[newLen];
            for (int i = 0; i < x.Length; i++) {
                newEntries[i + deltaMin] = x[i];
            }
            return newEntries;
        }

        private static double[] Enlarge(double[] x, int newLen, int deltaMin) {
            double[] newEntries = new double[newLen];
            for (int i = 0; i < x.Length; i++) {
                newEntries[i + deltaMin] = x[i];
            }
            return newEntries;
        }
        
        /// <summary>
        /// Appends one mass and one weight per positive-intensity point, so the two lists grow in
        /// lockstep and are never cleared. If recalData is given, the m/z is first recalibrated at
        /// the point's absolute retention-time index.
        /// </summary>
        public void AddMasses(List<double> masses, List<double> weights, IDiaMzRecalibrationData recalData, int minRtInd,
                              int preferredCharge) {
            // With no isotope assignment, only row 0 is used with preferredCharge, and the isotope
            // index is picked from the mass by GetPreferredPeakIndex.
            if (IsoInd < 0) {
                for (int j = 0; j < MzVals[0].Length; j++) {
                    if (Intensities[0][j] > 0) {
                        double mz = MzVals[0][j];
                        if (recalData != null) {
                            mz = recalData.Recalibrate(mz, j + minRtInd, Intensities[0][j], 0);
                        }
                        // Removes the proton and multiplies by charge, so m/z 500.5 at charge 2
                        // gives about 998.99. Subtracting the average isotope offset then moves
                        // the mass to the monoisotopic value.
                        double mass = (mz - Molecule.massProton) * preferredCharge;
                        double massCorr = mass -
                            MolUtil.GetAverageDifferenceToMonoisotope(mass, GetPreferredPeakIndex(mass));
                        masses.Add(massCorr);
                        weights.Add(Math.Pow(Intensities[0][j], weightExponent));
                    }
                }
            }
            else {
                for (int i = 0; i < MzVals.Length; i++) {
                    for (int j = 0; j < MzVals[0].Length; j++) {
                        // Skips rows whose isotope index would be negative. Columns run to row 0's
                        // length, so every row is assumed to be at least that long.
                        if (Intensities[i][j] > 0 && i + IsotopePatternStart >= 0) {
                            double mz = MzVals[i][j];
                            if (recalData != null) {
                                mz = recalData.Recalibrate(mz, j + minRtInd, Intensities[i][j], 0);
                            }
                            // Assigned profiles use their own Charge rather than preferredCharge.
                            double mass = (mz - Molecule.massProton) * Charge;
                            double massCorr = mass -
                                MolUtil.GetAverageDifferenceToMonoisotope(mass, i + IsotopePatternStart);
                            masses.Add(massCorr);
                            weights.Add(Math.Pow(Intensities[i][j], weightExponent));
                        }
                    }
                }
            }
        }

        /// <summary>
        /// For each positive-intensity point, fills four parallel lists: raw m/z, absolute
        /// retention-time index, intensity, and the ppm error of the monoisotope-corrected m/z
        /// against calcMass at the same charge. The m/z is not recalibrated here.
        /// </summary>
        public void GetRecalData(double calcMass, List<double> deltaMzsPpm, List<double> mzs, List<int> rtInds,
                                 List<double> intens, int minRtInd, int preferredCharge) {
            if (IsoInd < 0) {
                for (int j = 0; j < MzVals[0].Length; j++) {
                    if (Intensities[0][j] > 0) {
                        double mz = MzVals[0][j];
                        mzs.Add(mz);
                        rtInds.Add(j + minRtInd);
                        intens.Add(Intensities[0][j]);
                        // calcMz depends only on calcMass and the charge, so it is the same for
                        // every point.
                        double calcMz = calcMass / preferredCharge + Molecule.massProton;
                        double mass = (mz - Molecule.massProton) * preferredCharge;
                        double massCorr = mass -
                            MolUtil.GetAverageDifferenceToMonoisotope(mass, GetPreferredPeakIndex(mass));
                        double mzCorr = massCorr / preferredCharge + Molecule.massProton;
                        // Corrected 500.001 against calculated 500 gives 2 ppm.
                        double diff = (mzCorr - calcMz) / calcMz * 1000000;
                        deltaMzsPpm.Add(diff);
                    }
                }
            }
            else {
                for (int i = 0; i < MzVals.Length; i++) {
                    for (int j = 0; j < MzVals[0].Length; j++) {
                        // Uses the same row filter and charge choice as AddMasses.
                        if (Intensities[i][j] > 0 && i + IsotopePatternStart >= 0) {
                            double mz = MzVals[i][j];
                            mzs.Add(MzVals[i][j]);
                            rtInds.Add(j + minRtInd);
                            intens.Add(Intensities[i][j]);
                            double calcMz = calcMass / Charge + Molecule.massProton;
                            double mass = (mz - Molecule.massProton) * Charge;
                            double massCorr = mass -
                                MolUtil.GetAverageDifferenceToMonoisotope(mass, i + IsotopePatternStart);
                            double mzCorr = massCorr / Charge + Molecule.massProton;
                            double diff = (mzCorr - calcMz) / calcMz * 1000000;
                            deltaMzsPpm.Add(diff);
                        }
                    }
                }
            }
        }
    }
}
