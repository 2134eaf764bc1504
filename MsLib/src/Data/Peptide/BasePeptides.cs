/*
 * Stores peptide sequences once each and links external integer indices to them. Each new sequence
 * gets the next number (0, 1, 2, …) in basePeptides, and map points an index at that number. The
 * BinaryReader constructor reads the layout that Write produces: a flag, the count and pairs of
 * map, then the count and pairs of the sequence table.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace MsLib.Data.Peptide
{
    public class BasePeptides
    {
        /// <summary>
        /// Maps a sequence to its number. A new number is always the current Count, so the numbers
        /// run from 0 to Count-1 with no gaps.
        /// </summary>
        private readonly Dictionary<string, int> basePeptides;
        private readonly Dictionary<int, int> map;

        public BasePeptides()
        {
            basePeptides = new Dictionary<string, int>();
            map = new Dictionary<int, int>();
        }

        public BasePeptides(BinaryReader reader) : this()
        {
            // When the flag is true, nothing follows it in the stream, so both dictionaries stay
            // empty.
            bool mapMissing = reader.ReadBoolean();
            if (mapMissing) { return; }
            int nmap = reader.ReadInt32();
            for (int i = 0; i < nmap; i++)
            {
                map.Add(reader.ReadInt32(), reader.ReadInt32());
            }
            int nseqs = reader.ReadInt32();
            for (int i = 0; i < nseqs; i++)
            {
                basePeptides.Add(reader.ReadString(), reader.ReadInt32());
            }
        }

        /// <summary>
        /// The getter returns null for an index that was never set. Otherwise it scans every
        /// sequence entry for the matching number, so its cost grows with the number of distinct
        /// sequences.
        /// </summary>
        public string this[int index]
        {
            get
            {
                int mind;
                if (!map.TryGetValue(index, out mind))
                {
                    return null;
                }

                return basePeptides.FirstOrDefault(kv => kv.Value == mind).Key;
            }
            // A repeated sequence reuses its number. Setting index 5 to "PEPTIDE" and then index 9
            // to "PEPTIDE" stores one sequence, numbered 0, with both indices mapped to 0. Setting
            // the same index twice throws, because map.Add rejects duplicate keys.
            set
            {
                int seqInd;
                if (!basePeptides.TryGetValue(value, out seqInd))
                {
                    seqInd = basePeptides.Count;
                    basePeptides.Add(value, seqInd);
                }
                map.Add(index, seqInd);
            }
        }
        public void Write(BinaryWriter writer)
        {
            bool mapMissing = map == null;
            writer.Write(mapMissing);
            if (mapMissing)
            {
                return;
            }
            writer.Write(map.Count);
            foreach (var kv in map)
            {
                writer.Write(kv.Key);
                writer.Write(kv.Value);
            }
            writer.Write(basePeptides.Count);
            foreach (var kv in basePeptides)
            {
                writer.Write(kv.Key);
                writer.Write(kv.Value);
            }
        }
    }
}
