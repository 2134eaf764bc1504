/*
 * Keeps one intensity array per multiplet index and stores them in a binary file as a count
 * followed by index and array pairs, written by Write and read back by Read in the same layout.
 */
using BaseLibS.Util;
using System.Collections.Generic;
using System.IO;
using BaseLibS.Num;

namespace DorleRaLibS.Domains.Peptides.Matching
{
    public class NeucodeQuantResult
    {
        readonly string filename;
        readonly List<int> multipletInds = new List<int>();
        readonly List<double[]> intensities = new List<double[]>();

        public NeucodeQuantResult(string filename) { this.filename = filename; }        

        /// <summary>
        /// The value passed as scanNumber is stored and searched as a multiplet index.
        /// </summary>
        public void Add(int scanNumber, double[] intens) { multipletInds.Add(scanNumber); intensities.Add(intens); }

        public void Read()
        {
            // A missing file leaves the contents unchanged.
            if (!File.Exists(filename)) return;
            BinaryReader reader = FileUtils.GetBinaryReader(filename);
            int n = reader.ReadInt32();
            for (int i = 0; i < n; i++)
            {
                multipletInds.Add(reader.ReadInt32());
                intensities.Add(FileUtils.ReadDoubleArray(reader));
            }
            reader.Close();
        }

        public void Write()
        {
            BinaryWriter writer = FileUtils.GetBinaryWriter(filename);
            writer.Write(multipletInds.Count);
            for (int i = 0; i < multipletInds.Count; i++)
            {
                writer.Write(multipletInds[i]);
                FileUtils.Write(intensities[i], writer);
            }
            writer.Close();
        }

        public void Dispose()
        {
            multipletInds?.Clear();
            intensities?.Clear();
        }

        public double[] GetAt(int multipletInd)
        {
            // BinarySearch needs the indices in ascending order, so they must be added or read
            // sorted; an absent index returns null.
            int index = multipletInds.BinarySearch(multipletInd);
            return index >= 0 ? intensities[index] : null;
        }
    }
}
