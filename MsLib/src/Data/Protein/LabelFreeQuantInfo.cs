/*
 * Holds a set of integer pairs for each index and stores the sets in a binary stream. Duplicate
 * pairs collapse because Tuple compares by value. The reader constructor expects exactly what
 * Write produces: an outer count, then for each set its count and its pairs.
 */
namespace MsLib.Data.Protein
{
    using System;
    using System.Collections.Generic;
    using System.IO;

    public class LabelFreeQuantInfo
    {
        private readonly HashSet<Tuple<int, int>>[] pepIds;

        public LabelFreeQuantInfo(Tuple<int, int>[][] pepIds)
        {
            this.pepIds = new HashSet<Tuple<int, int>>[pepIds.Length];
            for (var i = 0; i < this.pepIds.Length; i++)
            {
                // Each input array is copied into a new set.
                this.pepIds[i] = new HashSet<Tuple<int, int>>(pepIds[i]);
            }
        }

        public LabelFreeQuantInfo(BinaryReader reader)
        {
            var n = reader.ReadInt32();
            pepIds = new HashSet<Tuple<int, int>>[n];
            for (var i = 0; i < n; i++)
            {
                var count = reader.ReadInt32();
                pepIds[i] = new HashSet<Tuple<int, int>>();
                for (var j = 0; j < count; j++)
                {
                    var first = reader.ReadInt32();
                    var second = reader.ReadInt32();
                    pepIds[i].Add(new Tuple<int, int>(first, second));
                }
            }
        }

        public void Write(BinaryWriter writer)
        {
            writer.Write(pepIds.Length);
            foreach (var hs in pepIds)
            {
                writer.Write(hs.Count);
                foreach (var tuple in hs)
                {
                    writer.Write(tuple.Item1);
                    writer.Write(tuple.Item2);
                }
            }
        }

        /// <summary>
        /// Returns the stored set itself, so changes made by the caller alter this object.
        /// </summary>
        public HashSet<Tuple<int, int>> GetMapAt(int index)
        {
            return pepIds[index];
        }
    }
}
