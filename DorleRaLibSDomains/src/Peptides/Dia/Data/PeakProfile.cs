/*
 * Base for peak profiles that lazily computes and caches retention time plus calibrated and
 * uncalibrated mass. NaN marks a value not yet computed. Subclasses supply the computations
 * through the internal abstract methods. The three cached values are also written and read back as
 * raw doubles, so a reloaded profile keeps whatever was cached.
 */
using System;
using System.IO;

namespace DorleRaLibS.Domains.Peptides.Dia.Data {
    [Serializable]
    public abstract class PeakProfile {
        private double rt = double.NaN;
        private double mass = double.NaN;
        private double uncalMass = double.NaN;

        /// <summary>
        /// Reads rt, mass, uncalMass in the same order Write uses. NaN values round-trip, so
        /// uncached values stay uncached.
        /// </summary>
        protected PeakProfile(BinaryReader reader) {
            rt = reader.ReadDouble();
            mass = reader.ReadDouble();
            uncalMass = reader.ReadDouble();
        }

        protected PeakProfile() { }

        public abstract bool HasIso();
        public virtual void Write(BinaryWriter writer) {
            writer.Write(rt);
            writer.Write(mass);
            writer.Write(uncalMass);
        }

        /// <summary>
        /// A null recalData selects the uncalibrated cache; anything else selects the calibrated
        /// one. The first computation fixes each value. Later calls with other recalibration data
        /// or another preferred charge return the cached mass until ResetMass is called.
        /// </summary>
        public double GetMass(IDiaMzRecalibrationData recalData, int preferredCharge) {
            if (recalData == null) {
                if (double.IsNaN(uncalMass))
                    uncalMass = GetMassInternal(null, preferredCharge);
                return uncalMass;
            }
            if (double.IsNaN(mass))
                mass = GetMassInternal(recalData, preferredCharge);
            return mass;
        }

        internal abstract double GetMassInternal(IDiaMzRecalibrationData recalData, int preferredCharge);

        /// <summary>
        /// Likewise, the first call fixes rt, and later arguments are ignored until ResetRt.
        /// </summary>
        public double GetRt(LinearRecalibration recalData, double[] rtVals) {
            if (double.IsNaN(rt))
                rt = GetRtInternal(recalData, rtVals);
            return rt;
        }

        public void ResetMass() {
            mass = double.NaN;
            uncalMass = double.NaN;
        }

        public void ResetRt() {
            rt = double.NaN;
        }

        internal abstract double GetRtInternal(LinearRecalibration recalData, double[] rtVals);
        public abstract int MinRtInd { get; }
    }
}
