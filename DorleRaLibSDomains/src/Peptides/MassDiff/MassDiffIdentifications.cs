/*
 * Holds the mass-difference hits of one raw file as parallel arrays, one entry per row. The arrays
 * are either passed in and sorted by multiplet index, or read from the binary file on first use.
 * EnsureRead is the gate: Count, GetRowByIndex, GetProteinIds and Write call it directly, and the
 * name lookups reach it through GetProteinIds. Write and EnsureRead use the same field order on
 * disk. Dispose nulls the arrays, so the next access reloads them from the file.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BaseLibS.Mol;
using BaseLibS.Ms.Data.Protein;
using BaseLibS.Util;
using DorleRaLibS.Domains.Peptides.Data;
using MsLib.Search;

namespace DorleRaLibS.Domains.Peptides.MassDiff
{
    /// <summary>
    /// The mass-difference hits of one raw file: per row an unidentified multiplet explained as an
    /// identified peptide (from its base scan) carrying one more modification, with the mass error
    /// of that explanation and the retention time difference to the base. Rows are in ascending
    /// multiplet order; a missing file means no rows.
    /// </summary>
    public class MassDiffIdentifications : IDisposable
    {
        /// <summary>
        /// The path EnsureRead loads from and Write overwrites.
        /// </summary>
        private readonly string filePath;
        /// <summary>
        /// Row r of every array describes the same hit. index stays ascending because GetRowByIndex
        /// binary-searches it. A null index means the rows are not loaded yet.
        /// </summary>
        public int[] index;
        public ushort[] mods;
        public double[] deltaMass;
        public double[] deltaTs;
        public AndromedaPeptide[] peptide;
        public int[] baseScanNumber;

        public MassDiffIdentifications(string filePath)
        {
            this.filePath = filePath;
        }

        public MassDiffIdentifications(string filePath, int[] index, ushort[] mods, double[] deltaMass, double[] deltaTs,
            AndromedaPeptide[] peptide, int[] baseScanNumber)
        {
            this.filePath = filePath;
            // o is the permutation that sorts rows by multiplet index. For example, index {7,2,5}
            // gives o {1,2,0} and a stored index of {2,5,7}. OrderBy is stable, so equal indexes
            // keep their input order. Every array must have at least index.Length entries.
            int[] o = Enumerable.Range(0, index.Length).OrderBy(i => index[i]).ToArray();
            this.index = o.Select(i => index[i]).ToArray();
            this.mods = o.Select(i => mods[i]).ToArray();
            this.deltaMass = o.Select(i => deltaMass[i]).ToArray();
            this.deltaTs = o.Select(i => deltaTs[i]).ToArray();
            this.peptide = o.Select(i => peptide[i]).ToArray();
            this.baseScanNumber = o.Select(i => baseScanNumber[i]).ToArray();
        }

        public int Count
        {
            get
            {
                EnsureRead();
                return index.Length;
            }
        }

        /// <summary>The row of the multiplet, or -1 when it has no hit.</summary>
        public int GetRowByIndex(int multipletIndex)
        {
            EnsureRead();
            // A miss returns the bitwise complement of the insertion point, which is negative, so
            // it is mapped to -1.
            int row = Array.BinarySearch(index, multipletIndex);
            return row < 0 ? -1 : row;
        }

        public string[] GetProteinIds(CombinedData cdata, int row, ProteinSet proteinSet)
        {
            EnsureRead();
            return peptide[row].GetProteinIds(proteinSet);
        }

        public string[] GetProteinNames(CombinedData cdata, int row, ProteinSet proteinSet)
        {
            // Empty names are dropped, and a name shared by several proteins is kept once.
            return GetAnnotations(cdata, row, proteinSet).Select(a => a.ProteinName).Where(n => n.Length > 0).Distinct().ToArray();
        }

        public string[] GetGeneNames(CombinedData cdata, int row, ProteinSet proteinSet)
        {
            return GetAnnotations(cdata, row, proteinSet).Select(a => a.GeneName).Where(n => n.Length > 0).Distinct().ToArray();
        }

        private IEnumerable<ProteinAnnotation> GetAnnotations(CombinedData cdata, int row, ProteinSet proteinSet)
        {
            // The ids are made distinct first because ToDictionary throws on a duplicate key. Each
            // annotation starts from the protein's description in proteinSet.
            var annotations = GetProteinIds(cdata, row, proteinSet).Distinct()
                .ToDictionary(id => id, id => new ProteinAnnotation(id, proteinSet.Get(id).Description));
            ProteinAnnotation.FillInAnnotation(annotations);
            return annotations.Values;
        }

        private void EnsureRead()
        {
            // A non-null index counts as loaded, so rows passed to the second constructor are
            // never overwritten by a read.
            if (index != null)
            {
                return;
            }
            // A missing file gives empty arrays, so Count is 0 and every lookup returns -1.
            if (!File.Exists(filePath))
            {
                index = new int[0];
                mods = new ushort[0];
                deltaMass = new double[0];
                deltaTs = new double[0];
                peptide = new AndromedaPeptide[0];
                baseScanNumber = new int[0];
                return;
            }
            using (BinaryReader reader = FileUtils.GetBinaryReader(filePath))
            {
                // The order here must match Write. The peptide records come last, and their count
                // is taken from the length of index.
                index = reader.ReadInt32Array();
                mods = reader.ReadUshortArray();
                deltaMass = reader.ReadDoubleArray();
                deltaTs = reader.ReadDoubleArray();
                baseScanNumber = reader.ReadInt32Array();
                peptide = new AndromedaPeptide[index.Length];
                for (int i = 0; i < peptide.Length; i++)
                {
                    peptide[i] = new AndromedaPeptide(reader);
                }
            }
        }

        public void Write()
        {
            // With the path-only constructor, this loads the existing file before rewriting it.
            // With the arrays constructor, nothing is read.
            EnsureRead();
            using (BinaryWriter writer = FileUtils.GetBinaryWriter(filePath))
            {
                index.Write(writer);
                mods.Write(writer);
                deltaMass.Write(writer);
                deltaTs.Write(writer);
                baseScanNumber.Write(writer);
                foreach (AndromedaPeptide p in peptide)
                {
                    p.Write(writer);
                }
            }
        }

        /// <summary>Drops the rows; the next access reads them again from the file.</summary>
        public void Dispose()
        {
            // Nulling index is what makes EnsureRead read the file again.
            index = null;
            mods = null;
            deltaMass = null;
            deltaTs = null;
            peptide = null;
            baseScanNumber = null;
        }
    }
}
