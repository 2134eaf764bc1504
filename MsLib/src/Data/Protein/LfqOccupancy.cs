/*
 * Estimates, for each modification site, the fraction of a protein that carries the modification
 * in each experiment, and stores the estimates and their errors in a LabelFreeQuantResult. For
 * each selected modification and site, one protein group row of LFQ intensities is chosen and the
 * site's modified and unmodified intensities are summed over each experiment's files. Each
 * experiment is then compared with every other usable experiment. Every comparison turns changes
 * in the protein, modified and unmodified intensities into an estimate of modified-to-unmodified
 * odds. These estimates are combined in log space with weights from their errors and converted to
 * a fraction.
 */
using BaseLibS.Num;
using MsLib.Data.Sites;
using System;
using System.Collections.Generic;

namespace MsLib.Data.Protein
{
    public static class LfqOccupancy
    {
        /// <summary>
        /// Modification indices follow the order of the internal modification array and become the
        /// keys in lfqResult. When restrictProteinQuantification is set, modifications named in
        /// restrictMods get only a placeholder, and all others are computed.
        /// </summary>
        public static void LfqOccupancies(LabelFreeQuantResult lfqResult, MsLib.Search.IProteinQuantData combinedData, int[] lfqFileInds, bool restrictProteinQuantification, int nModColumns,
            string[] restrictMods, Func<string, HashSet<int>> getFileIndices, Func<int, string> getExperiment)
        {
            var exps = MaxLfq.GetSubArray(getExperiment, lfqFileInds).UniqueValues();
            var mods = combinedData.GetInternalModifications();
            var occMods = new HashSet<string>();
            if (restrictProteinQuantification)
            {
                var restrictedMods = new HashSet<string>(restrictMods);
                for (int i = 0; i < mods.Length; i++)
                {
                    if (!restrictedMods.Contains(mods[i]))
                    {
                        occMods.Add(mods[i]);
                    }
                }
            }
            else
            {
                for (int i = 0; i < mods.Length; i++)
                {
                    occMods.Add(mods[i]);
                }
            }
            for (int i = 0; i < mods.Length; i++)
            {
                if (occMods.Contains(mods[i]))
                {
                    Occupy(i, combinedData, exps, lfqResult, nModColumns, getFileIndices);
                }
                else
                {
                    // The placeholder is a one-site table holding empty arrays, so GetOcc returns
                    // an empty array for these modifications rather than null.
                    lfqResult.SetOccupancies(new double[0], new double[0], i, 0, 1);
                }
            }
        }

        private static void Occupy(int modInd, Search.IProteinQuantData cdata, IList<string> exps, LabelFreeQuantResult lfqResult, int nModColumns, Func<string, HashSet<int>> getFileIndices)
        {
            int nsites = cdata.GetSiteCount(modInd);
            for (int isite = 0; isite < nsites; isite++)
            {
                Site site = cdata.GetSiteAt(isite, modInd);
                var pgIds = site.ProtGroupIds.ToArray();
                var selectedProtGroupInd = SelectProteinGroup(pgIds, lfqResult);

                var peptides = MaxLfq.GetPeptideMap(site, cdata);
                // Sites with no best localization evidence are skipped, so their slot stays null;
                // if every site of a modification is skipped, no table is created for it.
                if (site.BestLocEvidenceIndex < 0)
                {
                    continue;
                }
                // When no protein group was selected the index is -1, GetRow returns null, and
                // every experiment of this site ends up NaN.
                double[] intensityProtein = lfqResult.GetRow(selectedProtGroupInd, 0);
                double[] intensityModified = new double[exps.Count];
                double[] intensityUnmodified = new double[exps.Count];
                if (intensityProtein != null)
                {
                    for (int i = 0; i < exps.Count; i++)
                    {
                        var exp = exps[i];
                        intensityModified[i] = site.GetIntensityMultiple(getFileIndices(exp), 0, peptides, null, nModColumns).Sum();
                        intensityUnmodified[i] = site.GetIntensityUnmod(getFileIndices(exp), 0, peptides);
                    }
                }
                double[] occupancies = new double[exps.Count];
                double[] occuError = new double[exps.Count];
                for (int i = 0; i < occupancies.Length; i++)
                {
                    // An estimate is attempted only where the protein, modified and unmodified
                    // intensities are all positive in experiment i.
                    if (intensityProtein != null && intensityProtein[i] > 0 && intensityModified[i] > 0 && intensityUnmodified[i] > 0)
                    {
                        occupancies[i] = CalcOccupancy(i, intensityProtein, intensityModified, intensityUnmodified, out occuError[i]);
                    }
                    else
                    {
                        occupancies[i] = double.NaN;
                        occuError[i] = double.NaN;
                    }
                }
                lfqResult.SetOccupancies(occupancies, occuError, modInd, isite, nsites);
            }
        }

        /// <summary>
        /// Returns -1 for no groups and the single id without a row check for one group. For
        /// several groups it returns the one with the largest summed label-0 intensity, and a
        /// missing row counts as NaN.
        /// </summary>
        private static int SelectProteinGroup(IList<int> pgIds, LabelFreeQuantResult lfqResult)
        {
            if (pgIds.Count == 0)
            {
                return -1;
            }
            if (pgIds.Count == 1)
            {
                return pgIds[0];
            }
            double[] lfqSums = new double[pgIds.Count];
            for (int i = 0; i < lfqSums.Length; i++)
            {
                double[] row = lfqResult.GetRow(pgIds[i], 0);
                lfqSums[i] = row != null ? row.Sum() : double.NaN;
            }
            int maxInd = lfqSums.MaxInd();
            if (maxInd < 0)
            {
                return -1;
            }
            return pgIds[maxInd];
        }

        /// <summary>
        /// Experiment i is the reference; each other experiment with all three intensities positive
        /// contributes log ratios of its values to the reference values. With no such experiment
        /// the result and error are NaN.
        /// </summary>
        private static double CalcOccupancy(int i, IList<double> intensityProt, IList<double> intensityMod, IList<double> intensityUnmod, out double error)
        {
            var lrPepList = new List<double>();
            var lrUnmodPepList = new List<double>();
            var lrModPepList = new List<double>();

            for (int db = 0; db < intensityProt.Count; db++)
            {
                if (i == db)
                {
                    continue;
                }
                if (intensityProt[db] > 0 && intensityMod[db] > 0 && intensityUnmod[db] > 0)
                {
                    lrPepList.Add(Math.Log(intensityProt[db] / intensityProt[i]));
                    lrModPepList.Add(Math.Log(intensityMod[db] / intensityMod[i]));
                    lrUnmodPepList.Add(Math.Log(intensityUnmod[db] / intensityUnmod[i]));
                }
            }

            if (lrPepList.Count == 0)
            {
                error = double.NaN;
                return double.NaN;
            }
            var occupancy = CalcOcc(lrPepList.ToArray(), lrModPepList.ToArray(), lrUnmodPepList.ToArray(), out error);
            return TransformToOcc(occupancy);
        }

        /// <summary>
        /// Converts odds to a fraction, x/(1+x): odds 1 give 0.5, and odds 3 give 0.75.
        /// </summary>
        private static double TransformToOcc(double x)
        {
            return 1 / (1 + 1 / x);
        }

        private static double CalcOcc(IList<double> lrProt, IList<double> lrMod, IList<double> lrUnmod, out double error)
        {
            var occList = new List<double>();
            var errList = new List<double>();
            for (int i = 0; i < lrProt.Count; i++)
            {
                var lrh = lrUnmod[i] - lrProt[i];
                var lrp = lrMod[i] - lrProt[i];
                // Example: the protein is unchanged (lrProt 0), the unmodified form halves
                // (exp(lrh) 0.5) and the modified form doubles (exp(lrp) 2). This gives odds 0.5/1
                // = 0.5 at the reference, which TransformToOcc turns into 1/3.
                var occ = (1 - Math.Exp(lrh)) / (Math.Exp(lrp) - 1);

                // Non-positive odds have no logarithm and are dropped.
                if (occ <= 0)
                {
                    continue;
                }
                // The error grows without bound as either the unmodified or modified ratio
                // approaches the protein ratio; an exact match gives infinity, and that estimate
                // is dropped below.
                var err = Math.Sqrt(1 / (1 - Math.Exp(lrh)) / (1 - Math.Exp(lrh)) + 1 / (1 - Math.Exp(lrp)) / (1 - Math.Exp(lrp)));

                if (double.IsNaN(err) || double.IsInfinity(err))
                {
                    continue;
                }
                occList.Add(Math.Log(occ));
                errList.Add(err);
            }
            if (occList.Count == 0)
            {
                error = double.NaN;
                return double.NaN;
            }
            return CallcOccis(occList.ToArray(), errList.ToArray(), out error);
        }

        /// <summary>
        /// A single estimate is returned as is. Otherwise log odds are averaged with weights 1/err,
        /// and the error is sqrt(n) divided by the sum of weights. Example: log odds 0 and ln 4,
        /// both with error 1, give exp(ln 4 / 2) = 2 and an error of sqrt(2)/2, about 0.707.
        /// </summary>
        private static double CallcOccis(IList<double> occs, IList<double> errs, out double error)
        {
            if (occs.Count == 1)
            {
                error = errs[0];
                return Math.Exp(occs[0]);
            }
            double w = 0, sum = 0;
            for (int i = 0; i < occs.Count; i++)
            {
                w += occs[i] / errs[i];
                sum += 1 / errs[i];
            }
            error = Math.Sqrt(occs.Count) / sum;
            return Math.Exp(w / sum);
        }
    }
}
