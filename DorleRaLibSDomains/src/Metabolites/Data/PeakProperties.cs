using System.IO;
using BaseLibS.Util;

namespace DorleRaLibS.Domains.Metabolites.Data
{
    /// <summary>
    /// Per peak of a peak list, the library molecule closest to it in m/z: its composition, m/z,
    /// charge and flags, and the peak's distance to it in ppm. A peak without a library match keeps
    /// NaN and an empty composition.
    /// </summary>
    public class PeakProperties
    {
        public double[] DeltaPpm { get; }
        public double[] LibraryMz { get; }
        public bool[] FromChebi { get; }
        public string[] Compositions { get; }
        public bool[] IsCompleted { get; }
        public byte[] Charges { get; }

        public PeakProperties(int count)
        {
            DeltaPpm = new double[count];
            LibraryMz = new double[count];
            FromChebi = new bool[count];
            Compositions = new string[count];
            IsCompleted = new bool[count];
            Charges = new byte[count];
            for (int i = 0; i < count; i++)
            {
                DeltaPpm[i] = double.NaN;
                LibraryMz[i] = double.NaN;
                Compositions[i] = "";
            }
        }

        /// <summary>
        /// Reads the arrays in the order Write writes them.
        /// </summary>
        public PeakProperties(BinaryReader reader)
        {
            DeltaPpm = reader.ReadDoubleArray();
            LibraryMz = reader.ReadDoubleArray();
            FromChebi = reader.ReadBooleanArray();
            Compositions = reader.ReadStringArray();
            IsCompleted = reader.ReadBooleanArray();
            Charges = reader.ReadByteArray();
        }

        public void SetAt(int index, double deltaPpm, double libraryMz, bool fromChebi, string composition, bool isCompleted, byte charge)
        {
            DeltaPpm[index] = deltaPpm;
            LibraryMz[index] = libraryMz;
            FromChebi[index] = fromChebi;
            Compositions[index] = composition;
            IsCompleted[index] = isCompleted;
            Charges[index] = charge;
        }

        public void Write(BinaryWriter writer)
        {
            DeltaPpm.Write(writer);
            LibraryMz.Write(writer);
            FromChebi.Write(writer);
            Compositions.Write(writer);
            IsCompleted.Write(writer);
            Charges.Write(writer);
        }
    }
}
