/*
 * Stores two values, IbaqA and IbaqB, plus an (a, b) pair for each experiment name, and writes
 * them to and reads them from a binary stream. The reading constructor expects exactly the layout
 * that Write produces, so the two must change together.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace MsLib.Search
{
    public class IbaqResult
    {
        private readonly Dictionary<string, double[]> abExp;

        public IbaqResult(BinaryReader reader)
        {
            IbaqA = reader.ReadDouble();
            IbaqB = reader.ReadDouble();
            // This is the number of entries. Each entry is a string key followed by its a and b
            // doubles. If the stream repeats a key, Add throws.
            int q = reader.ReadInt32();
            abExp = new Dictionary<string, double[]>();
            for (int j = 0; j < q; j++)
            {
                string exp = reader.ReadString();
                double a = reader.ReadDouble();
                double b = reader.ReadDouble();
                abExp.Add(exp, new[] { a, b });
            }
        }

        public IbaqResult(double a, double b, Dictionary<string, double[]> abExp)
        {
            // The caller's dictionary is stored as is, not copied. Each value array must hold at
            // least two doubles.
            this.abExp = abExp;
            IbaqA = a;
            IbaqB = b;
        }

        public double IbaqA { get; }
        public double IbaqB { get; }

        public void Write(BinaryWriter writer)
        {
            writer.Write(IbaqA);
            writer.Write(IbaqB);
            writer.Write(abExp.Count);
            // The keys are written in dictionary enumeration order. Reading them back rebuilds the
            // same map.
            string[] q = abExp.Keys.ToArray();
            foreach (string exp in q)
            {
                writer.Write(exp);
                double[] ab = abExp[exp];
                writer.Write(ab[0]);
                writer.Write(ab[1]);
            }
        }

        public double GetIbaqA(string exp)
        {
            // An experiment name that is not in the map throws KeyNotFoundException.
            return abExp[exp][0];
        }

        public double GetIbaqB(string exp)
        {
            return abExp[exp][1];
        }
    }
}
