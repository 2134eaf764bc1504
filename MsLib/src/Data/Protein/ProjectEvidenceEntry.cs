/*
 * Holds one evidence row and, at construction, rescales its raw reporter intensities so that they
 * become shares of the row's total intensity. Both reporter arrays pass through CalcReporters. The
 * row's type string is kept private and is turned into an EvidenceEnum only when Type is read.
 */
using System;
using MsLib.Data.Evidence;

namespace MsLib.Data.Protein {
    public class ProjectEvidenceEntry {
        public string sequence;
        public string modSequence;
        public string[] proteins;
        public int rawFileIndex;
        private readonly string type;
        public int charge;
        public double calRt;
        public double calRtsMin;
        public double calRtsMax;
        public double intensity;
        public double[] reporterIntensities;
        public double[] reporterIntensitiesCorrected;
        public double pif;

        public ProjectEvidenceEntry(string sequence, string modSequence, string[] proteins, int rawFileIndex,
            string type, int charge, double calRt, double calRtsMin, double calRtsMax, double intensity,
            double[] reporterIntensities, double[] reporterIntensitiesCorrected, double decompressionFactor, double pif) {
            this.sequence = sequence;
            this.modSequence = modSequence;
            this.proteins = proteins;
            this.rawFileIndex = rawFileIndex;
            this.type = type;
            this.charge = charge;
            this.calRt = calRt;
            this.calRtsMin = calRtsMin;
            this.calRtsMax = calRtsMax;
            this.intensity = intensity;
            // The uncorrected and corrected arrays are scaled with the same intensity and factor,
            // so each sums to the row intensity. A null array, as in label-free rows, stays null.
            this.reporterIntensities = CalcReporters(reporterIntensities, intensity, decompressionFactor);
            this.reporterIntensitiesCorrected = CalcReporters(reporterIntensitiesCorrected, intensity, decompressionFactor);
            this.pif = pif;
        }

        /// <summary>
        /// Raises each reporter value to decompressionFactor, then scales all values by intens
        /// divided by their sum. Example: values 1 and 3 with factor 2 become 1 and 9; the sum is
        /// 10, so with intens 100 the result is 10 and 90.
        /// </summary>
        private static double[] CalcReporters(double[] repIntens, double intens, double decompressionFactor) {
            if (repIntens == null) {
                return null;
            }

            double[] result = new double[repIntens.Length];
            double sum = 0;
            for (int i = 0; i < result.Length; i++) {
                double el = Math.Pow(repIntens[i], decompressionFactor);
                result[i] = el;
                sum += el;
            }
            for (int i = 0; i < result.Length; i++) {
                // When the powered values do not sum to a positive number, every channel becomes 0
                // and no division by that sum takes place.
                if (sum > 0) {
                    result[i] *= intens / sum;
                } else {
                    result[i] = 0;
                }
            }
            return result;
        }

        public EvidenceEnum Type {
            get {
                switch (type) {
                    case "MULTI-MSMS": return EvidenceEnum.MultiMsms;
                    case "MSMS": return EvidenceEnum.Msms;
                    case "MULTI-SECPEP": return EvidenceEnum.MultiSecpep;
                    case "MULTI-MATCH": return EvidenceEnum.MultiMatch;
                    case "MULTI-MATCH-MSMS": return EvidenceEnum.MultiMatchMsms;
                    // Any other type string throws here. This happens only when Type is read, so
                    // construction succeeds whatever the string is.
                    default: throw new NotImplementedException();
                }
            }
        }
    }
}
