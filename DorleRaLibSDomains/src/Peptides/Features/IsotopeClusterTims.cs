/*
 * Extends IsotopeCluster with ion mobility, mass, point and frame counts and an optional mobility
 * profile, and round-trips them through a binary stream. The reader constructor reads the base
 * fields and then each property in exactly the order Write writes them, so adding or reordering a
 * field means changing both. The three profile arrays travel behind one boolean flag and are read
 * or written only as a group. Dispose clears the profile arrays, and the two width properties are
 * differences of the stored bounds.
 */
using System.IO;
using BaseLibS.Util;
using DorleRaLibS.Data;

namespace DorleRaLibS.Domains.Peptides.Features {
    /// <summary>
    /// An isotope cluster of ion mobility data: besides the retention time also the mobility
    /// (index, 1/K0 and collision cross section, each with its range), the mass, the point and
    /// frame counts and, when written, the mobility profile.
    /// </summary>
    public class IsotopeClusterTims : IsotopeCluster {
        public double Mass { get; set; }
        /// <summary>
        /// Starts at -1 for clusters built from members and charge; the reader constructor
        /// overwrites it with the stored value.
        /// </summary>
        public int MsmsScanNumber { get; set; } = -1;
        public double IonMobilityInd { get; set; }
        public double IonMobilityIndDip { get; set; }
        public double IonMobilityIndMin { get; set; }
        public double IonMobilityIndMax { get; set; }
        public double IonMobilityIndFwhmMin { get; set; }
        public double IonMobilityIndFwhmMax { get; set; }
        public double K0InvMean { get; set; }
        public double K0InvMin { get; set; }
        public double K0InvMax { get; set; }
        public double CcsMean { get; set; }
        public double CcsMin { get; set; }
        public double CcsMax { get; set; }
        public int Niso { get; set; }
        public int Npoints { get; set; }
        public int Nframes { get; set; }
        public double[] ProfileIntensities { get; set; }
        public double[] ProfileK0Inv { get; set; }
        public int[] ProfileIndices { get; set; }

        public IsotopeClusterTims(int[] members, int charge) : base(members, charge) { }

        /// <summary>The base fields, then these in the order Write writes them.</summary>
        public IsotopeClusterTims(BinaryReader reader) : base(reader) {
            // Read order must match Write field for field, with the same types (doubles, then
            // Int32s for MsmsScanNumber and the three counts); any mismatch shifts every later
            // value.
            Mass = reader.ReadDouble();
            MsmsScanNumber = reader.ReadInt32();
            IonMobilityInd = reader.ReadDouble();
            IonMobilityIndDip = reader.ReadDouble();
            IonMobilityIndMin = reader.ReadDouble();
            IonMobilityIndMax = reader.ReadDouble();
            IonMobilityIndFwhmMin = reader.ReadDouble();
            IonMobilityIndFwhmMax = reader.ReadDouble();
            K0InvMean = reader.ReadDouble();
            K0InvMin = reader.ReadDouble();
            K0InvMax = reader.ReadDouble();
            CcsMean = reader.ReadDouble();
            CcsMin = reader.ReadDouble();
            CcsMax = reader.ReadDouble();
            Niso = reader.ReadInt32();
            Npoints = reader.ReadInt32();
            Nframes = reader.ReadInt32();
            // This is the flag Write stores. When it is false, the three profile properties stay
            // null and nothing more belongs to this cluster in the stream.
            if (reader.ReadBoolean()) {
                ProfileIntensities = FileUtils.ReadDoubleArray(reader);
                ProfileK0Inv = FileUtils.ReadDoubleArray(reader);
                ProfileIndices = FileUtils.ReadInt32Array(reader);
            }
        }

        public override void Write(BinaryWriter writer) {
            base.Write(writer);
            writer.Write(Mass);
            writer.Write(MsmsScanNumber);
            writer.Write(IonMobilityInd);
            writer.Write(IonMobilityIndDip);
            writer.Write(IonMobilityIndMin);
            writer.Write(IonMobilityIndMax);
            writer.Write(IonMobilityIndFwhmMin);
            writer.Write(IonMobilityIndFwhmMax);
            writer.Write(K0InvMean);
            writer.Write(K0InvMin);
            writer.Write(K0InvMax);
            writer.Write(CcsMean);
            writer.Write(CcsMin);
            writer.Write(CcsMax);
            writer.Write(Niso);
            writer.Write(Npoints);
            writer.Write(Nframes);
            // All three arrays must be set for any to be written. A cluster with only one or two
            // of them set is written with the flag false, so it reads back with no profile at all.
            bool hasProfile = ProfileIntensities != null && ProfileK0Inv != null && ProfileIndices != null;
            writer.Write(hasProfile);
            if (hasProfile) {
                FileUtils.Write(ProfileIntensities, writer);
                FileUtils.Write(ProfileK0Inv, writer);
                FileUtils.Write(ProfileIndices, writer);
            }
        }

        /// <summary>
        /// For example, a minimum of 100 and a maximum of 130 gives 30 mobility index units.
        /// </summary>
        public double IonMobilityIndLength => IonMobilityIndMax - IonMobilityIndMin;

        public double IonMobilityIndFwhm => IonMobilityIndFwhmMax - IonMobilityIndFwhmMin;

        /// <summary>
        /// After this, a call to Write stores the flag as false, because the profile arrays are
        /// null.
        /// </summary>
        public override void Dispose() {
            base.Dispose();
            ProfileIntensities = null;
            ProfileK0Inv = null;
            ProfileIndices = null;
        }
    }
}
