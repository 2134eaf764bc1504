/*
 * Serializes a peptide index, a mass and a modification hash in one of two binary layouts. The
 * fixed layout writes them as Int64, double and Int32. The compact layout stores the index as its
 * offset from a minimum, in a chosen number of little-endian bytes, and stores the hash as its
 * position in a table of all hash values. A compact record can only be read back with the same
 * byte widths, minimum and table that wrote it.
 */
using System.Collections.Generic;
using System.IO;

namespace MsLib.Data.ModPep
{
    public class DatabaseModifiedPeptidePair
    {
        /// <summary>
        /// Size of one record in the fixed layout: 8 + 8 + 4 = 20 bytes, in the order that
        /// Write(BinaryWriter) writes them.
        /// </summary>
        internal const long entrySize = sizeof(long) + sizeof(double) + sizeof(int);

        public long peptideIndex;
        public double mass;

        internal int modHash;

        private DatabaseModifiedPeptidePair()
        {
        }

        internal DatabaseModifiedPeptidePair(long peptideIndex, double mass, int modHash)
        {
            this.peptideIndex = peptideIndex;
            this.mass = mass;
            this.modHash = modHash;
        }

        internal static DatabaseModifiedPeptidePair Read(BinaryReader reader)
        {
            // An end of stream, even partway through a record, returns null rather than throwing,
            // so callers can read records until they get null.
            try
            {
                var ret = new DatabaseModifiedPeptidePair {peptideIndex = reader.ReadInt64(), mass = reader.ReadDouble(), modHash = reader.ReadInt32()};
                return ret;
            }
            catch (EndOfStreamException)
            {
                return null;
            }
        }

        internal static DatabaseModifiedPeptidePair Read(BinaryReader reader, int bytesPerNumInd, long minInd, int bytesPerNumHash, int[] allHashVals)
        {
            try
            {
                var ret = new DatabaseModifiedPeptidePair();
                var v = new byte[bytesPerNumInd];
                for (int i = 0; i < bytesPerNumInd; i++)
                {
                    v[i] = reader.ReadByte();
                }
                // Example: with bytesPerNumInd 2, stored bytes 44 and 1, and minInd 700, Convert
                // gives 44 + 1*256 = 300, so the index is 1000.
                ret.peptideIndex = minInd + Convert(v);
                ret.mass = reader.ReadDouble(); 
                var h = new byte[bytesPerNumHash];
                for (int i = 0; i < bytesPerNumHash; i++)
                {
                    h[i] = reader.ReadByte();
                }
                // The stored bytes are a position in allHashVals, not the hash itself.
                ret.modHash = allHashVals[Convert(h)];
                return ret;
            }
            catch (EndOfStreamException)
            {
                return null;
            }
        }

        internal void Write(BinaryWriter writer)
        {
            writer.Write(peptideIndex);
            writer.Write(mass);
            writer.Write(modHash);
        }

        private static IEnumerable<byte> Convert(ulong x, int bytesPerNum)
        {
            var xb = new byte[bytesPerNum];
            for (int i = 0; i < xb.Length; i++)
            {
                // Little-endian: byte i takes bits 8*i to 8*i+7 of x, so any higher bytes past
                // bytesPerNum are not written.
                xb[i] = (byte)(x >> 8 * i);
            }

            return xb;
        }

        private static long Convert(IEnumerable<byte> bytes)
        {
            long ret = 0;
            long pw = 1;
            foreach (var b in bytes)
            {
                ret += b * pw;
                pw *= 256;
            }

            return ret;
        }

        internal void Write(BinaryWriter writer, int bytesPerNumInd, long minInd, int bytesPerNumHash, int[] allHashVals)
        {
            foreach (var b in Convert((ulong)(peptideIndex - minInd), bytesPerNumInd))
            {
                writer.Write(b);
            }
            writer.Write(mass);
            // BinarySearch requires allHashVals sorted ascending; the position it finds is the
            // value the compact Read uses as a lookup index.
            var index = System.Array.BinarySearch(allHashVals, modHash);
            foreach (var b in Convert((ulong)index, bytesPerNumHash))
            {
                writer.Write(b);
            }
        }
    }
}
