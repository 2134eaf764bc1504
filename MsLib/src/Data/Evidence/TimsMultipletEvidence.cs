/*
 * An abstract multiplet that adds ion mobility data: an index with its dip and range, CCS values
 * with their range and calibrated value, K0Inv values with their range and calibrated value, and
 * an optional profile of four arrays. Write appends these after the base fields without a type
 * tag, so each concrete subclass writes its tag before calling it. The reader constructor mirrors
 * Write value for value, and subclasses add their own fields after the profile block.
 */
using System.IO;

namespace MsLib.Data.Evidence {
    public abstract class TimsMultipletEvidence : MultipletEvidence {
        public double ImsInd { get; set; }

        public double ImsIndMin { get; set; }

        public double ImsIndMax { get; set; }

        public double ImsIndDip { get; set; }

        public double Ccs { get; set; }

        public double CcsMin { get; set; }

        public double CcsMax { get; set; }

        public double CalibratedCcs { get; set; }

        public double K0Inv { get; set; }

        public double K0InvMin { get; set; }

        public double K0InvMax { get; set; }

        public double CalibratedK0Inv { get; set; }

        /// <summary>
        /// The four profile arrays are written and read as a group. ProfileIntensities alone
        /// decides whether the block is present.
        /// </summary>
        public double[] ProfileIntensities { get; set; }

        public double[] ProfileK0Inv { get; set; }

        public double[] ProfileCalibratedK0Inv { get; set; }

        public int[] ProfileIndices { get; set; }

        /// <summary>
        /// The parameter order differs from the serialization order. For example, calibratedCcs is
        /// the last argument but the twelfth double on disk. The assignments here follow names, not
        /// either order.
        /// </summary>
        protected TimsMultipletEvidence(int multipletId, int rawFileIndex, int charge, double calibRt,
                double retentionTime, double retentionTimeMin, double retentionTimeMax,
                double[] ratios, int[] shifts, double[] normalizedRatios, double[] intensities, double intensityCorrection,
                double calibratedMass, double uncalibratedMass, double[] highestPeakMzs, int npoints,
                int niso, int nscans, double[] ncIntens, double imsInd, double imsIndDip, double imsIndMin, 
                double imsIndMax, double k0Inv, double k0InvMin, double k0InvMax, double ccs, double ccsMin,
                double ccsMax, double calibratedK0Inv, double[] profileK0Inv, double[] profileCalibratedK0Inv,
                double[] profileIntensities, int [] profileIndices, double[] massDiffs, double calibratedCcs) :
            base(multipletId, rawFileIndex, charge, calibRt, retentionTime, retentionTimeMin, retentionTimeMax, ratios, 
                    shifts, normalizedRatios, intensities, intensityCorrection, calibratedMass, uncalibratedMass, highestPeakMzs, 
                    npoints, niso, nscans, ncIntens, massDiffs) {
            ImsInd = imsInd;
            ImsIndDip = imsIndDip;
            ImsIndMin = imsIndMin;
            ImsIndMax = imsIndMax;
            Ccs = ccs;
            CcsMin = ccsMin;
            CcsMax = ccsMax;
            K0Inv = k0Inv;
            K0InvMin = k0InvMin;
            K0InvMax = k0InvMax;
            CalibratedK0Inv = calibratedK0Inv;
            ProfileK0Inv = profileK0Inv;
            ProfileCalibratedK0Inv = profileCalibratedK0Inv;
            ProfileIntensities = profileIntensities;
            ProfileIndices = profileIndices;
            CalibratedCcs = calibratedCcs;
        }

        /// <summary>
        /// Reads the base fields, then twelve doubles in a fixed order. Nothing in the stream
        /// labels a value, so this must match Write exactly.
        /// </summary>
        protected TimsMultipletEvidence(BinaryReader reader) : base(reader) {
            ImsInd = reader.ReadDouble();
            ImsIndDip = reader.ReadDouble();
            ImsIndMin = reader.ReadDouble();
            ImsIndMax = reader.ReadDouble();
            Ccs = reader.ReadDouble();
            CcsMin = reader.ReadDouble();
            CcsMax = reader.ReadDouble();
            K0Inv = reader.ReadDouble();
            K0InvMin = reader.ReadDouble();
            K0InvMax = reader.ReadDouble();
            CalibratedK0Inv = reader.ReadDouble();
            CalibratedCcs = reader.ReadDouble();
            // A false flag leaves all four profile arrays null.
            bool hasProfile = reader.ReadBoolean();
            if (hasProfile) {
                ProfileK0Inv = BaseLibS.Util.FileUtils.ReadDoubleArray(reader);
                ProfileCalibratedK0Inv = BaseLibS.Util.FileUtils.ReadDoubleArray(reader);
                ProfileIntensities = BaseLibS.Util.FileUtils.ReadDoubleArray(reader);
                ProfileIndices = BaseLibS.Util.FileUtils.ReadInt32Array(reader);
            }
        }

        /// <summary>
        /// No type tag is written here; a subclass writes it first.
        /// </summary>
        public override void Write(BinaryWriter writer) {
            base.Write(writer);
            writer.Write(ImsInd);
            writer.Write(ImsIndDip);
            writer.Write(ImsIndMin);
            writer.Write(ImsIndMax);
            writer.Write(Ccs);
            writer.Write(CcsMin);
            writer.Write(CcsMax);
            writer.Write(K0Inv);
            writer.Write(K0InvMin);
            writer.Write(K0InvMax);
            writer.Write(CalibratedK0Inv);
            writer.Write(CalibratedCcs);
            // Only ProfileIntensities is checked. The other three arrays are written with it in
            // the order K0Inv, calibrated K0Inv, intensities, indices, and the reader repeats that
            // order.
            bool hasProfile = ProfileIntensities != null;
            writer.Write(hasProfile);
            if (hasProfile) {
                BaseLibS.Util.FileUtils.Write(ProfileK0Inv, writer);
                BaseLibS.Util.FileUtils.Write(ProfileCalibratedK0Inv, writer);
                BaseLibS.Util.FileUtils.Write(ProfileIntensities, writer);
                BaseLibS.Util.FileUtils.Write(ProfileIndices, writer);
            }
        }
    }
}
