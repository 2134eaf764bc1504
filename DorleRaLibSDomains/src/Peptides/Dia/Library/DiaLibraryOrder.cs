/*
 * Keeps five parallel arrays (sequence, modification, charge, cluster index, library index) where
 * one position describes one library entry. The arrays are filled from lists or from a binary
 * stream, reordered together and written back. Write emits the arrays in the same order the reader
 * constructor consumes them, so the two must be changed together.
 */
using System;
using System.Collections.Generic;
using BaseLibS.Util;
using System.IO;
using BaseLibS.Num;

namespace DorleRaLibS.Domains.Peptides.Dia.Library
{
    [Serializable]
    public class DiaLibraryOrder
    {
        public string[] Sequences { get; set; }

        public string[] Modifications { get; set; }

        public int[] Charges { get; set; }

        public int[] ClusterInds { get; set; }

        public int[] LibraryInds { get; set; }

        /// <summary>
        /// Nothing checks that the five lists have equal length; the arrays are only meaningful if
        /// position i refers to the same entry in each.
        /// </summary>
        public DiaLibraryOrder(List<string> seq, List<string> mod, List<int> ch, List<int> clusterInd, List<int> libraryInd) 
        {
            this.Sequences = seq.ToArray();
            this.Modifications = mod.ToArray();
            this.Charges = ch.ToArray();
            this.ClusterInds = clusterInd.ToArray();
            this.LibraryInds = libraryInd.ToArray();
        }

        /// <summary>
        /// Reads Sequences, Modifications, Charges, ClusterInds, LibraryInds in that order,
        /// mirroring Write.
        /// </summary>
        public DiaLibraryOrder(BinaryReader reader)
        {
            this.Sequences = FileUtils.ReadStringArray(reader);
            this.Modifications = FileUtils.ReadStringArray(reader);
            this.Charges = FileUtils.ReadInt32Array(reader);
            this.ClusterInds = FileUtils.ReadInt32Array(reader);
            this.LibraryInds = FileUtils.ReadInt32Array(reader);
        }

        /// <summary>
        /// Applies the same index array to all five arrays so they stay aligned; for example order
        /// {2, 0} leaves two entries, the old third followed by the old first.
        /// </summary>
        public void ApplyOrder(int[] order)
        {
            this.Sequences = this.Sequences.SubArray(order);
            this.Modifications = this.Modifications.SubArray(order);
            this.Charges = this.Charges.SubArray(order);
            this.ClusterInds = this.ClusterInds.SubArray(order);
            this.LibraryInds = this.LibraryInds.SubArray(order);
        }

        public void Write(BinaryWriter writer)
        {
            FileUtils.Write(this.Sequences, writer);
            FileUtils.Write(this.Modifications, writer);
            FileUtils.Write(this.Charges, writer);
            FileUtils.Write(this.ClusterInds, writer);
            FileUtils.Write(this.LibraryInds, writer);
        }
    }
}
