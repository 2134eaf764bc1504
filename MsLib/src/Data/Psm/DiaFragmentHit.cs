/*
 * Holds one matched fragment ion from a DIA search and reads or writes it in a fixed binary
 * layout. The binary constructor and Write handle the same nine fields in the same order, so a
 * record written by Write can be read back by the BinaryReader constructor.
 */
using System.IO;
using BaseLibS.Graph;

namespace MsLib.Data.Psm
{
    public class DiaFragmentHit
    {
        public int Id { get; set; }

        public int EvidenceId { get; set; }

        public int Charge { get; set; }

        public string Annotation { get; set; }

        public double Mass { get; set; }
        public double UncalibratedMass { get; set; }
        public double CalibratedMass { get; set; }

        public double Intensity { get; set; }

        public int Rank { get; set; }
        
        public DiaFragmentHit(string annotation, int charge, double mass, double uncalibratedMass, double calibratedMass, double intensity, int rank)
        {
            Charge = charge;
            Annotation = annotation;
            // Subtracts one proton mass from the supplied mass in this constructor only. The
            // binary constructor stores Mass as read, so a write-then-read round trip does not
            // subtract it a second time.
            Mass = mass - BaseLibS.Mol.Molecule.massProton;
            // Id and EvidenceId are not set by this constructor and stay 0 until assigned.
            UncalibratedMass = uncalibratedMass;
            CalibratedMass = calibratedMass;
            Intensity = intensity;
            Rank = rank;
        }

        /// <summary>
        /// Reads fields in exactly the order Write emits them. Any change to one method must be
        /// mirrored in the other.
        /// </summary>
        public DiaFragmentHit(BinaryReader reader)
        {
            Id = reader.ReadInt32();
            EvidenceId = reader.ReadInt32();
            Charge = reader.ReadInt32();
            Annotation = reader.ReadString();
            Mass = reader.ReadDouble();
            UncalibratedMass = reader.ReadDouble();
            CalibratedMass = reader.ReadDouble();
            Intensity = reader.ReadDouble();
            Rank = reader.ReadInt32();
        }

        public void Write(BinaryWriter writer)
        {
            writer.Write(Id);
            writer.Write(EvidenceId);
            writer.Write(Charge);
            // Annotation must not be null here, because BinaryWriter.Write(string) throws
            // ArgumentNullException on a null string.
            writer.Write(Annotation);
            writer.Write(Mass);
            writer.Write(UncalibratedMass);
            writer.Write(CalibratedMass);
            writer.Write(Intensity);
            writer.Write(Rank);
        }
    }
}
