/*
 * Holds label-free quantification intensities for protein groups and peptides, indexed by row and
 * label, with each cell an array over experiments, plus occupancy values and errors per
 * modification and site. Protein rows are filled through SetProteinGroupRow or InitNaN, can be
 * rescaled by AdjustMedians or completed from label ratios by FillInDoubletRatios, and are read
 * back through GetRow. Write and the BinaryReader constructor form a pair: the reader consumes
 * counts, experiment names, protein rows, norm, occupancy keys and tables, then an optional
 * peptide block, in exactly the order Write emits them. Occupancy dictionaries are created lazily
 * on the first SetOccupancies call.
 */
using BaseLibS.Num;
using BaseLibS.Util;
using MsLib.Data.Peptide;
using System.IO;
using System.Linq;
using System;
using System.Collections.Generic;

#pragma warning disable IDE1006


namespace MsLib.Data.Protein
{
    public class LabelFreeQuantResult
    {
        #region member variables

        /// <summary>
        /// proten group matrix [proten-group index][label/SIL][experiment index]
        /// </summary>        
        public double[,][] ProteinGroupIntensities
        {
            get;
            private set;
        }

        /// <summary>
        /// peptide matrix [peptide-group index][label/SIL][experiment index]
        /// </summary>
        public double[,][] PeptideIntensities
        {
            get;
            private set;
        }

        /// <summary>
        /// occupancy values per modification / site / experiment
        /// </summary>
        private Dictionary<int, double[][]> occupancies;
        /// <summary>
        /// Parallel to occupancies: SetOccupancies and the reading constructor always add a key to
        /// both dictionaries together, so every key present in one is present in the other with a
        /// table of the same length.
        /// </summary>
        private Dictionary<int, double[][]> occupancyErrors;

        private readonly string[] expNames;
        private readonly double[] norm;
        #endregion

        #region c'tor
        /// <summary>
        /// Only the outer matrices are allocated; every cell stays null until a row is assigned
        /// through SetProteinGroupRow or InitNaN, and Write, AdjustMedians and FillInDoubletRatios
        /// index into those cells.
        /// </summary>
        public LabelFreeQuantResult(string[] expNames, int nproteins, int npeptides, int nlabel, double[] norm)
        {
            this.expNames = expNames;
            this.norm = norm;

            ProteinGroupIntensities = new double[nproteins, nlabel][];
            PeptideIntensities = new double[npeptides, nlabel][];
        }

        /// <summary>
        /// The per-modification tables are sized by siteCount on the first call for a given modInd;
        /// later calls keep that size, so siteInd must stay below it. Example: a first call with
        /// siteCount 3 allows siteInd 0 to 2 for that modification.
        /// </summary>
        public void SetOccupancies(double[] occ, double[] err, int modInd, int siteInd, int siteCount)
        {
            if (occupancies == null)
            {
                occupancies = new Dictionary<int, double[][]>();
                occupancyErrors = new Dictionary<int, double[][]>();
            }
            if (!occupancies.ContainsKey(modInd))
            {
                occupancies.Add(modInd, new double[siteCount][]);
                occupancyErrors.Add(modInd, new double[siteCount][]);
            }
            occupancies[modInd][siteInd] = occ;
            occupancyErrors[modInd][siteInd] = err;
        }

        public void SetProteinGroupRow(double[] values, int row, int silIndex)
        {
            this.ProteinGroupIntensities[row, silIndex] = values;
        }

        public void Write(BinaryWriter writer)
        {
            // Both counts come from the protein matrix; the peptide block below reuses nlabels, so
            // peptide rows must have the same number of labels.
            int nproteins = this.ProteinGroupIntensities.GetLength(0);
            int nlabels = this.ProteinGroupIntensities.GetLength(1);
            writer.Write(nproteins);
            writer.Write(nlabels);
            FileUtils.Write(this.expNames, writer);

            for (int i = 0; i < nproteins; i++)
            {
                for (int j = 0; j < nlabels; j++)
                {
                    FileUtils.Write(this.ProteinGroupIntensities[i, j], writer);
                }
            }
            FileUtils.Write(this.norm, writer);
            // Empty dictionaries are created here so an empty key array is still written, keeping
            // the stream layout the same whether or not occupancies were ever set.
            if (occupancies == null)
            {
                occupancies = new Dictionary<int, double[][]>();
                occupancyErrors = new Dictionary<int, double[][]>();
            }
            var keys = occupancies.Keys.ToArray();
            FileUtils.Write(keys, writer);
            // For each key the occupancy table is written before the error table, matching the
            // order in which the reading constructor adds them.
            foreach (var key in keys)
            {
                double[][] occScale = this.occupancies[key];
                FileUtils.Write(occScale, writer);
                double[][] errScale = this.occupancyErrors[key];
                FileUtils.Write(errScale, writer);
            }
            // This flag tells the reader whether a peptide block follows; when it is false the
            // reader leaves PeptideIntensities null.
            var doPeptides = this.PeptideIntensities != null;
            writer.Write(doPeptides);
            if (doPeptides)
            {
                int npep = this.PeptideIntensities.GetLength(0);
                writer.Write(npep);
                for (int j = 0; j < npep; j++)
                {
                    for (int i = 0; i < nlabels; i++)
                    {
                        FileUtils.Write(PeptideIntensities[j, i], writer);
                    }
                }
            }
        }

        /// <summary>
        /// Rebuilds an instance from a stream produced by Write; each read must follow the same
        /// order as the corresponding write, or every later field is read from the wrong position.
        /// </summary>
        public LabelFreeQuantResult(BinaryReader reader)
        {
            int nproteins = reader.ReadInt32();
            int nlabels = reader.ReadInt32();
            this.expNames = FileUtils.ReadStringArray(reader);
            this.ProteinGroupIntensities = new double[nproteins, nlabels][];
            for (int i = 0; i < nproteins; i++)
            {
                for (int j = 0; j < nlabels; j++)
                {
                    this.ProteinGroupIntensities[i, j] = FileUtils.ReadDoubleArray(reader);
                }
            }
            this.norm = FileUtils.ReadDoubleArray(reader);

            var keys = FileUtils.ReadInt32Array(reader);
            this.occupancies = new Dictionary<int, double[][]>();
            this.occupancyErrors = new Dictionary<int, double[][]>();
            foreach (var key in keys)
            {
                occupancies.Add(key, FileUtils.Read2DDoubleArray(reader));
                occupancyErrors.Add(key, FileUtils.Read2DDoubleArray(reader));
            }
            var doPeptides = reader.ReadBoolean();
            if (doPeptides)
            {
                int npep = reader.ReadInt32();
                this.PeptideIntensities = new double[npep, nlabels][];
                for (int j = 0; j < npep; j++)
                {
                    for (int i = 0; i < nlabels; i++)
                    {
                        this.PeptideIntensities[j, i] = FileUtils.ReadDoubleArray(reader);
                    }
                }
            }
        }
        #endregion

        public string[] GetExperiments()
        {
            return this.expNames;
        }

        /// <summary>
        /// A negative index returns null instead of throwing, so a caller that found no protein
        /// group, signalled by -1, gets null back.
        /// </summary>
        public double[] GetRow(int i, int silIndex)
        {
            if (i < 0)
            {
                return null;
            }
            return this.ProteinGroupIntensities[i, silIndex];
        }

        public double[] GetPeptideRow(int i, int silIndex)
        {
            return this.PeptideIntensities[i, silIndex];
        }

        /// <summary>
        /// Rescales each label so its median intensity matches the median of all label medians.
        /// Only experiment cells where every label is nonzero contribute to the medians. Example
        /// with three labels whose medians are 100, 200 and 400: the overall median is 200, so
        /// label 0 is multiplied by 2, label 1 by 1 and label 2 by 0.5. The experiment count is
        /// taken from cell [0,0], so every row must be filled and of equal length.
        /// </summary>
        public void AdjustMedians()
        {
            int nlabels = this.ProteinGroupIntensities.GetLength(1);
            int n = this.ProteinGroupIntensities.GetLength(0);
            int nexps = this.ProteinGroupIntensities[0, 0].Length;
            List<double>[] lfqMedians = new List<double>[nlabels];
            for (int i = 0; i < nlabels; i++)
            {
                lfqMedians[i] = new List<double>();
            }
            for (int i = 0; i < n; i++)
            {
                for (int k = 0; k < nexps; k++)
                {
                    bool useRatio = true;
                    for (int j = 0; j < nlabels; j++)
                    {
                        if (this.ProteinGroupIntensities[i, j][k] == 0)
                        {
                            useRatio = false;
                            break;
                        }
                    }
                    if (useRatio)
                    {
                        for (int j = 0; j < nlabels; j++)
                        {
                            lfqMedians[j].Add(this.ProteinGroupIntensities[i, j][k]);
                        }
                    }
                }
            }
            double[] medians = new double[nlabels];
            for (int j = 0; j < nlabels; j++)
            {
                medians[j] = lfqMedians[j].ToArray().Median();
            }
            double overall = medians.Median();
            for (int i = 0; i < n; i++)
            {
                for (int k = 0; k < nexps; k++)
                {
                    for (int j = 0; j < nlabels; j++)
                    {
                        // The factor is applied to every cell, including the zero cells that were
                        // left out of the median calculation.
                        this.ProteinGroupIntensities[i, j][k] *= overall / medians[j];
                    }
                }
            }
        }

        /// <summary>
        /// Uses the ratio of label 1 to label 0 from each protein group to fill a missing label
        /// intensity, or to reconcile both, per experiment. It reads labels 0 and 1 directly, so at
        /// least two labels are required, and exps must list experiments in the same order as the
        /// row arrays.
        /// </summary>
        public void FillInDoubletRatios(MsLib.Search.IProteinQuantData combinedData, string[] exps, Func<string, HashSet<int>> getFileIndicesNoPtm,
            QuantMode quantMode, bool useCounterparts, bool restrictProteinQuantification, int minRatioCount, bool advancedRatios, double pvalThres)
        {
            var nProtGroups = combinedData.ProteinGroupCount;
            for (int i = 0; i < nProtGroups; i++)
            {
                ProteinGroup pg = combinedData.GetProteinGroupAt(i);
                IDictionary<int, IdentifiedPeptide> peptides = pg.GetPeptideMap(combinedData);

                for (int j = 0; j < exps.Length; j++)
                {
                    // Cells where both labels are zero are left as they are, since no ratio can
                    // supply an absolute scale.
                    if (ProteinGroupIntensities[i, 0][j] == 0 && ProteinGroupIntensities[i, 1][j] == 0)
                    {
                        continue;
                    }

                    double rawRatio, ratio, ratioVariability;
                    int ratioCount, ratioCountVal;
                    var files = getFileIndicesNoPtm(exps[j]);
                    pg.GetRatio(1, 0, files, combinedData, out rawRatio, out ratio, out ratioCount, out ratioCountVal, out ratioVariability,
                        quantMode, useCounterparts, restrictProteinQuantification, minRatioCount, advancedRatios, pvalThres, peptides, true);
                    // An invalid or negative ratio leaves the cell unchanged.
                    if (double.IsNaN(ratio) || double.IsInfinity(ratio) || ratio < 0)
                    {
                        continue;
                    }
                    // When one label is missing it is derived from the other. Example: label 0 at
                    // 1000, label 1 at 0 and ratio 2 give label 1 the value 2000.
                    if (ProteinGroupIntensities[i, 0][j] > 0 && ProteinGroupIntensities[i, 1][j] == 0)
                    {
                        ProteinGroupIntensities[i, 1][j] = ProteinGroupIntensities[i, 0][j] * ratio;
                    }
                    else if (ProteinGroupIntensities[i, 0][j] == 0 && ProteinGroupIntensities[i, 1][j] > 0)
                    {
                        ProteinGroupIntensities[i, 0][j] = ProteinGroupIntensities[i, 1][j] / ratio;
                    }
                    else
                    {
                        // When both labels are present, their geometric mean is kept and the ratio
                        // is imposed. Example: 100 and 400 give a cross value of 200; with ratio 1
                        // both become 200, and their product of 40000 stays the same.
                        var intensityCross = Math.Sqrt(ProteinGroupIntensities[i, 0][j]) * Math.Sqrt(ProteinGroupIntensities[i, 1][j]);
                        ProteinGroupIntensities[i, 1][j] = intensityCross * Math.Sqrt(ratio);
                        ProteinGroupIntensities[i, 0][j] = intensityCross / Math.Sqrt(ratio);
                    }
                }
            }
        }

        /// <summary>
        /// Every cell is set to an empty array rather than to NaN values, so GetRow then returns a
        /// zero-length array.
        /// </summary>
        public void InitNaN()
        {
            for (int i = 0; i < ProteinGroupIntensities.GetLength(0); i++)
            {
                for (int j = 0; j < ProteinGroupIntensities.GetLength(1); j++)
                {
                    ProteinGroupIntensities[i, j] = new double[0];
                }
            }
        }

        /// <summary>
        /// Returns null when no occupancies exist or the modification has no table. isite must lie
        /// within the table, and an entry can still be null if that site was never set.
        /// </summary>
        public double[] GetOcc(int modInd, int isite)
        {
            if (occupancies == null)
            {
                return null;
            }
            if (!occupancies.ContainsKey(modInd))
            {
                return null;
            }
            return occupancies[modInd][isite];
        }

        public double[] GetOccErr(int modInd, int isite)
        {
            if (occupancyErrors == null)
            {
                return null;
            }
            if (!occupancyErrors.ContainsKey(modInd))
            {
                return null;
            }
            return occupancyErrors[modInd][isite];
        }
    }
}
