using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BaseLibS.Mol;
using BaseLibS.Ms.Data.Protein;
using BaseLibS.Num;
using BaseLibS.Util;
using DorleRaLibS.Domains.Peptides.Basic;
using DorleRaLibS.Domains.Peptides.Data;
using MsLib.Data.Protein;
using MsLib.Search;

namespace DorleRaLibS.Domains.Peptides.Dependent
{
    /// <summary>
    /// The dependent-peptide hits of one raw file for one query type: per row an unidentified
    /// (or decoy-identified) spectrum explained by an identified base peptide plus a mass shift,
    /// with the positional profile of the shift, the base spectrum it came from, and the
    /// properties of the mass cluster the shift falls into. Loaded lazily from the file Write
    /// produces; a missing file means no rows.
    /// </summary>
    public class DependentIdentifications : IDisposable
    {
        private readonly string filePath;
        private List<Row> rows;

        private class Row
        {
            public bool decoy;
            public double score;
            public double[] profile;
            public int position;
            public double massDifference;
            public double timeDifference;
            public AndromedaPeptide peptide;
            public ushort[] fixedMods;
            public int baseScanNumber;
            public int baseFileIndex;
            public int modScanNumber;
            public int silIsoIndex;
            public int labelIndex;
            public double pep = double.NaN;
            public int clusterIndex = -1;
            public double clusterMass = double.NaN;
            public double clusterMassError = double.NaN;
            public int forwardClusterSize;
            public int reverseClusterSize;
            public string modName = "";
            public int pepLengthDifference;
        }

        public DependentIdentifications(string filePath)
        {
            this.filePath = filePath;
        }

        public DependentIdentifications(string filePath, bool[] decoys, double[] scores, double[][] profiles, int[] positions,
            double[] massDifferences, double[] timeDifferences, AndromedaPeptide[] peptides, object[] fixedMods,
            int[] baseScanNumbers, int[] baseFileIndices, int[] modScanNumbers, int[] silIsoIndices, int[] labelIndices)
        {
            this.filePath = filePath;
            rows = new List<Row>();
            for (int i = 0; i < decoys.Length; i++)
            {
                rows.Add(new Row
                {
                    decoy = decoys[i], score = scores[i], profile = profiles[i], position = positions[i],
                    massDifference = massDifferences[i], timeDifference = timeDifferences[i], peptide = peptides[i],
                    fixedMods = fixedMods[i] as ushort[] ?? new ushort[0], baseScanNumber = baseScanNumbers[i],
                    baseFileIndex = baseFileIndices[i], modScanNumber = modScanNumbers[i], silIsoIndex = silIsoIndices[i],
                    labelIndex = labelIndices[i]
                });
            }
        }

        private List<Row> Rows
        {
            get
            {
                if (rows == null)
                {
                    Read();
                }
                return rows;
            }
        }

        public int Count => Rows.Count;

        public bool GetDecoy(int i) => Rows[i].decoy;
        public double GetScore(int i) => Rows[i].score;
        public double[] GetProfile(int i) => Rows[i].profile;
        public int GetPosition(int i) => Rows[i].position;
        public double GetMassDifference(int i) => Rows[i].massDifference;
        /// <summary>Retention time of the modified spectrum's feature minus that of the base spectrum.</summary>
        public double GetTimeDifference(int i) => Rows[i].timeDifference;
        public AndromedaPeptide GetPeptide(int i) => Rows[i].peptide;
        public string GetBaseSequence(int i) => Rows[i].peptide.Peptide1.Sequence;
        public int GetBaseScanNumber(int i) => Rows[i].baseScanNumber;
        public int GetBaseFileIndex(int i) => Rows[i].baseFileIndex;
        public int GetModScanNumber(int i) => Rows[i].modScanNumber;
        public double GetPep(int i) => Rows[i].pep;
        public int GetClusterIndex(int i) => Rows[i].clusterIndex;
        public double GetClusterMass(int i) => Rows[i].clusterMass;
        public double GetClusterMassError(int i) => Rows[i].clusterMassError;
        public int GetForwardClusterSize(int i) => Rows[i].forwardClusterSize;
        public int GetReverseClusterSize(int i) => Rows[i].reverseClusterSize;
        public int GetTotalClusterSize(int i) => Rows[i].forwardClusterSize + Rows[i].reverseClusterSize;
        public string GetModName(int i) => Rows[i].modName;
        public int GetPepLengthDifference(int i) => Rows[i].pepLengthDifference;

        /// <summary>All positions whose probability equals the highest one in the profile.</summary>
        public int[] GetPositions(int i)
        {
            double[] profile = Rows[i].profile;
            if (profile == null || profile.Length == 0)
            {
                return new int[0];
            }
            double max = profile.Max();
            return Enumerable.Range(0, profile.Length).Where(j => profile[j] == max).ToArray();
        }

        /// <summary>The row of the multiplet or isotope pattern, or -1 when it has no dependent hit.</summary>
        public int GetRowBySilIsoIndex(int silIsoIndex)
        {
            return Rows.FindIndex(r => r.silIsoIndex == silIsoIndex);
        }

        /// <summary>The row of the modified spectrum's scan, or -1 when the scan has no dependent hit.</summary>
        public int GetRowByScanNumber(int scanNumber)
        {
            return Rows.FindIndex(r => r.modScanNumber == scanNumber);
        }

        public string[] GetProteinIds(int i, ProteinSet proteinSet)
        {
            return Rows[i].peptide.GetProteinIds(proteinSet);
        }

        public string[] GetProteinNames(int i, ProteinSet proteinSet)
        {
            return GetAnnotations(i, proteinSet).Select(a => a.ProteinName).Where(n => n.Length > 0).Distinct().ToArray();
        }

        public string[] GetGeneNames(int i, ProteinSet proteinSet)
        {
            return GetAnnotations(i, proteinSet).Select(a => a.GeneName).Where(n => n.Length > 0).Distinct().ToArray();
        }

        private IEnumerable<ProteinAnnotation> GetAnnotations(int i, ProteinSet proteinSet)
        {
            var annotations = new Dictionary<string, ProteinAnnotation>();
            foreach (string id in GetProteinIds(i, proteinSet))
            {
                annotations[id] = new ProteinAnnotation(id, proteinSet.Get(id).Description);
            }
            ProteinAnnotation.FillInAnnotation(annotations);
            return annotations.Values;
        }

        /// <summary>
        /// The ratio between labels ind1 and ind2 of the first protein group that holds one of the
        /// base peptide's proteins; NaN when no group does.
        /// </summary>
        public void GetProteinRatio(CombinedData cdata, out double ratio, out double normalizedRatio, int ind1, int ind2, int i,
            ProteinSet proteinSet, DorleRaParams mqpar)
        {
            ratio = double.NaN;
            normalizedRatio = double.NaN;
            var ids = new HashSet<string>(GetProteinIds(i, proteinSet));
            for (int j = 0; j < cdata.ProteinGroupCount; j++)
            {
                ProteinGroup pg = cdata.GetProteinGroupAt(j);
                if (!pg.ProteinIds.Any(ids.Contains))
                {
                    continue;
                }
                pg.GetRatio(ind1, ind2, cdata, out ratio, out normalizedRatio, out _, out _, out _, mqpar.quantMode,
                    mqpar.useCounterparts, mqpar.restrictProteinQuantification, mqpar.minRatioCount, mqpar.advancedRatios, 0.05, null);
                return;
            }
        }

        public void SetClusterInfo(int i, int clusterIndex, double clusterMass, double clusterMassError, int forwardSize,
            int reverseSize, string modName)
        {
            // The placeholder that stands for a file without rows (CalcMassHistogram1) has no row.
            if (i >= Rows.Count)
            {
                return;
            }
            Row r = Rows[i];
            r.clusterIndex = clusterIndex;
            r.clusterMass = clusterMass;
            r.clusterMassError = clusterMassError;
            r.forwardClusterSize = forwardSize;
            r.reverseClusterSize = reverseSize;
            r.modName = modName ?? "";
        }

        /// <summary>Moves the row to the merged cluster; the sizes are the member counts over all files.</summary>
        public void UpdateClusterInfo(int i, int clusterIndex, double clusterMass, double clusterMassError, int count, int decoyCount)
        {
            Row r = Rows[i];
            r.clusterIndex = clusterIndex;
            r.clusterMass = clusterMass;
            r.clusterMassError = clusterMassError;
            r.forwardClusterSize = count - decoyCount;
            r.reverseClusterSize = decoyCount;
        }

        /// <summary>
        /// The PEP of each row from the score and the log of its cluster size; 1 when no model
        /// could be built.
        /// </summary>
        public void CalcPep(BayesianInversion2D bi)
        {
            foreach (Row r in Rows)
            {
                r.pep = bi == null ? 1 : bi.GetValue(r.score, Math.Log(r.forwardClusterSize + r.reverseClusterSize));
            }
        }

        /// <summary>Keeps the rows whose PEP is at most the threshold.</summary>
        public void FilterPep(double pepThreshold)
        {
            rows = Rows.Where(r => r.pep <= pepThreshold).ToList();
        }

        /// <summary>Clamps every PEP to the range 0 to 1.</summary>
        public void LimitPep()
        {
            foreach (Row r in Rows)
            {
                r.pep = Math.Max(0, Math.Min(1, r.pep));
            }
        }

        /// <summary>
        /// A shift of whole residues: when the base peptide, extended into or cut back from its
        /// protein at either end by up to three residues, changes its mass by the shift (within
        /// the mass bin), the row records the change in length (positive for added residues).
        /// </summary>
        public void CheckPeptideLengthChange(int i, GroupParams gp, double massBin, ProteinSet proteinSet, DorleRaParams mqpar)
        {
            Row r = Rows[i];
            string seq = r.peptide.Peptide1.Sequence;
            foreach (int proteinIndex in r.peptide.Peptide1.ProteinIndices.Where(p => p >= 0))
            {
                string prot = proteinSet.Get(proteinIndex).AaSequence;
                int start = prot.IndexOf(seq, StringComparison.Ordinal);
                if (start < 0)
                {
                    continue;
                }
                int end = start + seq.Length;
                for (int n = 1; n <= 3; n++)
                {
                    // Residues added before or after the peptide, or removed from its start or end.
                    var pieces = new List<Tuple<int, int>>();
                    if (start - n >= 0) pieces.Add(Tuple.Create(start - n, n));
                    if (end + n <= prot.Length) pieces.Add(Tuple.Create(end, n));
                    if (n < seq.Length)
                    {
                        pieces.Add(Tuple.Create(start, -n));
                        pieces.Add(Tuple.Create(end - n, -n));
                    }
                    foreach (var piece in pieces)
                    {
                        double mass = Math.Sign(piece.Item2) * (AminoAcids.CalcMonoisotopicMass(prot.Substring(piece.Item1, n)) - Molecule.massWater);
                        if (Math.Abs(mass - r.massDifference) < massBin)
                        {
                            r.pepLengthDifference = piece.Item2;
                            return;
                        }
                    }
                }
            }
        }

        private void Read()
        {
            rows = new List<Row>();
            if (!File.Exists(filePath))
            {
                return;
            }
            using (BinaryReader reader = FileUtils.GetBinaryReader(filePath))
            {
                int n = reader.ReadInt32();
                for (int i = 0; i < n; i++)
                {
                    rows.Add(new Row
                    {
                        decoy = reader.ReadBoolean(), score = reader.ReadDouble(), profile = reader.ReadDoubleArray(),
                        position = reader.ReadInt32(), massDifference = reader.ReadDouble(), timeDifference = reader.ReadDouble(),
                        peptide = new AndromedaPeptide(reader), fixedMods = reader.ReadUshortArray(), baseScanNumber = reader.ReadInt32(),
                        baseFileIndex = reader.ReadInt32(), modScanNumber = reader.ReadInt32(), silIsoIndex = reader.ReadInt32(),
                        labelIndex = reader.ReadInt32(), pep = reader.ReadDouble(), clusterIndex = reader.ReadInt32(),
                        clusterMass = reader.ReadDouble(), clusterMassError = reader.ReadDouble(), forwardClusterSize = reader.ReadInt32(),
                        reverseClusterSize = reader.ReadInt32(), modName = reader.ReadString(), pepLengthDifference = reader.ReadInt32()
                    });
                }
            }
        }

        public void Write()
        {
            List<Row> all = Rows;
            using (BinaryWriter writer = FileUtils.GetBinaryWriter(filePath))
            {
                writer.Write(all.Count);
                foreach (Row r in all)
                {
                    writer.Write(r.decoy);
                    writer.Write(r.score);
                    (r.profile ?? new double[0]).Write(writer);
                    writer.Write(r.position);
                    writer.Write(r.massDifference);
                    writer.Write(r.timeDifference);
                    r.peptide.Write(writer);
                    r.fixedMods.Write(writer);
                    writer.Write(r.baseScanNumber);
                    writer.Write(r.baseFileIndex);
                    writer.Write(r.modScanNumber);
                    writer.Write(r.silIsoIndex);
                    writer.Write(r.labelIndex);
                    writer.Write(r.pep);
                    writer.Write(r.clusterIndex);
                    writer.Write(r.clusterMass);
                    writer.Write(r.clusterMassError);
                    writer.Write(r.forwardClusterSize);
                    writer.Write(r.reverseClusterSize);
                    writer.Write(r.modName);
                    writer.Write(r.pepLengthDifference);
                }
            }
        }

        /// <summary>Drops the rows; the next access reads them again from the file.</summary>
        public void Dispose()
        {
            rows = null;
        }
    }
}
