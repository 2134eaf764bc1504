/*
 * Fits reference protein amounts against measured iBAQ intensities and computes top-N peptide
 * intensities per protein group. For iBAQ, GetData reads the reference table from ibaq.txt and
 * ties each listed protein to a protein group. QuantifyIbaq then sums the group's iBAQ over its
 * label channels, once for all data and once for each experiment, and Fit turns each set of sums
 * into a pair of coefficients a and b that are stored and written. For top-N,
 * GetTopNModPepAndChargeInfo picks each group's strongest modified-peptide/charge entries.
 * PrepareLfq saves only their ids, while QuantifyTopN sums their intensities per experiment, with
 * Impute filling in entries missing from an experiment.
 */
using System;
using System.Collections.Generic;
using System.IO;
using BaseLibS.Data;
using BaseLibS.Ms.Data.Protein;
using BaseLibS.Ms.Search;
using BaseLibS.Mol;
using BaseLibS.Num;
using BaseLibS.Parse;
using MsLib.Data.ModPep;
using MsLib.Search;
using System.Linq;
using BaseLibS.Util;

namespace MsLib.Data.Protein
{
    public static class AbsoluteQuant
    {
        /// <summary>
        /// Upper peptide length passed to DigestionUtil.CountPeptides when counting theoretical
        /// peptides for iBAQ.
        /// </summary>
        public const int ibaqMaxPepLen = 30;
        public const bool enhanced = false;
        /// <summary>
        /// Runs the full iBAQ overload with fixed settings: razor mode, no counterparts, restricted
        /// quantification, all global experiments, dependent enzymes, minimum length 7, Trypsin/P
        /// for the combined value and for every experiment, and a linear fit.
        /// </summary>
        public static void QuantifyIbaq(EvidenceInfo info, ProteinQuantParams pqp, ProteinSet proteinSet)
        {
            QuantifyIbaq(info, proteinSet, QuantMode.Razor, false, true, info.allGlobalExperimentValues, false, 7, x =>
            {
                // Turns a global experiment name into raw file indices by finding its project
                // first.
                int ind = info.globalExpName2EvidenceFileIndex[x];
                ProjectEvidenceInfo pei = info.projectEvidence[ind];
                // A name such as "P_:_E1" is reduced to "E1"; a name without the separator is used
                // as is.
                string exp = x.Contains("_:_") ? x.Substring(x.IndexOf("_:_", StringComparison.InvariantCulture) + "_:_".Length) : x;
                // Array.BinarySearch needs allExperimentValues to be sorted; a name not found
                // gives a negative index.
                return pei.expInd2GlobalRawFileIndices[Array.BinarySearch(pei.allExperimentValues, exp)];
            }, true, new EquatableArray<string>(new[] { "Trypsin/P" }), x => new EquatableArray<string>(new[] { "Trypsin/P" }), false);
        }
        /// <summary>
        /// For each group, takes the intensities of label channel 0 per (modified peptide index,
        /// charge) key and keeps the topN highest. It returns two parallel arrays indexed by group;
        /// a group with topN or fewer entries keeps all of them.
        /// </summary>
        public static (double[][], Tuple<int, int>[][]) GetTopNModPepAndChargeInfo(IProteinQuantData cdata, QuantMode quantMode, bool useCounterparts, bool restrictProteinQuantification, int topN)
        {
            var nmodPepIntensitiesPerLfq = new double[cdata.ProteinGroupCount][];
            var modPepIdsAndCharge = new Tuple<int, int>[cdata.ProteinGroupCount][];
            for (int i = 0; i < cdata.ProteinGroupCount; i++)
            {
                var pg = cdata.GetProteinGroupAt(i);
                var map = pg.GetPeptideMap(cdata);
                var dict = pg.GetIntensitiesPerModPepAndCharge(cdata, 0, quantMode, useCounterparts, restrictProteinQuantification, map, null).Item1;
                var intMpc = dict.Keys.ToArray();
                var intens = new double[intMpc.Length];
                for (int j = 0; j < intens.Length; j++)
                {
                    intens[j] = dict[intMpc[j]];
                }
                // ArrayUtils.Order sorts ascending, so reversing it puts the highest intensity
                // first.
                var order = ArrayUtils.Order(intens);
                Array.Reverse(order);//descending!
                intens = ArrayUtils.SubArray(intens, order);
                intMpc = ArrayUtils.SubArray(intMpc, order);
                // With 5 entries and topN 3, only the three highest intensities and their keys
                // remain.
                if (intens.Length > topN)
                {
                    intens = ArrayUtils.SubArray(intens, topN);
                    intMpc = ArrayUtils.SubArray(intMpc, topN);
                }
                nmodPepIntensitiesPerLfq[i] = intens;
                modPepIdsAndCharge[i] = intMpc;
            }
            return (nmodPepIntensitiesPerLfq, modPepIdsAndCharge);
        }
        /// <summary>
        /// Only the selected (peptide index, charge) keys are saved, to the file "LfqInfo" in
        /// cdata.Folder; the intensities are discarded.
        /// </summary>
        public static void PrepareLfq(IProteinQuantData cdata, QuantMode quantMode, bool useCounterparts, bool restrictProteinQuantification, int topN)
        {
            var (_, modPepIdsAndCharge) = GetTopNModPepAndChargeInfo(cdata, quantMode, useCounterparts, restrictProteinQuantification, topN);
            var lfqInfo = new LabelFreeQuantInfo(modPepIdsAndCharge);
            var writer = FileUtils.GetBinaryWriter(cdata.Folder + Path.DirectorySeparatorChar + "LfqInfo");
            lfqInfo.Write(writer);
            writer.Close();
        }
        /// <summary>
        /// Each group gets one value per experiment and one combined value, each being the sum of
        /// the selected entries' intensities. The selection and reference intensities come from the
        /// combined data, so every experiment sums the same entries.
        /// </summary>
        public static void QuantifyTopN(IProteinQuantData cdata, QuantMode quantMode, bool useCounterparts, bool restrictProteinQuantification, int topN, string[] exps, Func<string, HashSet<int>> getFileIndicesNoPtm)
        {
            // Imputation is always on here, so an entry missing in one experiment is estimated
            // from the others.
            var imputeTopNQuant = true;
            var (nmodPepIntensitiesPerLfq, modPepIdsAndCharge) = GetTopNModPepAndChargeInfo(cdata, quantMode, useCounterparts, restrictProteinQuantification, topN);
            var topNQuantResult = new TopNQuantResult(exps, cdata.ProteinGroupCount, 1);
            for (int i = 0; i < cdata.ProteinGroupCount; i++)
            {
                var expSpecificQuant = new double[exps.Length];
                for (int e = 0; e < exps.Length; e++)
                {
                    var exp = exps[e];
                    var mpIntens = GetMpIntens(cdata, modPepIdsAndCharge[i], nmodPepIntensitiesPerLfq[i], getFileIndicesNoPtm, imputeTopNQuant, exp);
                    expSpecificQuant[e] = ArrayUtils.Sum(mpIntens);
                }
                // A null experiment passes no file restriction to GetIntensity0, giving the
                // combined value.
                var mpIntens2 = GetMpIntens(cdata, modPepIdsAndCharge[i], nmodPepIntensitiesPerLfq[i], getFileIndicesNoPtm, imputeTopNQuant, null);
                var combinedQuant = ArrayUtils.Sum(mpIntens2);
                topNQuantResult.SetProteinGroupRow(expSpecificQuant, i, 0);
                topNQuantResult.SetProteinGroupRowTotal(combinedQuant, i, 0);
            }
            cdata.TopNResult = topNQuantResult;
            cdata.WriteTopN();
        }

        /// <summary>
        /// Reads each selected entry's intensity from its modified peptide at the stored charge,
        /// limited to the experiment's files when exp is not null. The intensities array holds the
        /// combined values the entries were chosen by and only serves as the reference for
        /// imputation.
        /// </summary>
        private static double[] GetMpIntens(IProteinQuantData cdata, Tuple<int, int>[] modPepIdsAndCharge,
            double[] intensities, Func<string, HashSet<int>> getFileIndicesNoPtm, bool imputeTopNQuant, string exp)
        {
            var mpIntens = new double[modPepIdsAndCharge.Length];
            for (int j = 0; j < modPepIdsAndCharge.Length; j++)
            {
                var modPepInd = modPepIdsAndCharge[j].Item1;
                var charge = modPepIdsAndCharge[j].Item2;
                var modPep = cdata.GetModifiedPeptideAt(modPepInd);
                mpIntens[j] = modPep.GetIntensity0(exp == null ? null : getFileIndicesNoPtm(exp), charge);
            }
            if (imputeTopNQuant)
            {
                mpIntens = Impute(mpIntens, intensities);
            }

            return mpIntens;
        }

        /// <summary>
        /// Entries at or below zero count as missing. Their total is estimated by scaling the
        /// reference share of the missing entries by how the observed entries compare with their
        /// reference. That total is then split by reference share. Example: ref [10,6,4] and values
        /// [5,0,2] give t2=14, s1=6, s2=7, t2New=3, so the missing entry becomes 6/6*3=3.
        /// </summary>
        private static double[] Impute(double[] mpIntens, double[] refIntens)
        {
            var inds1 = new List<int>();
            var inds2 = new List<int>();
            for (int i = 0; i < mpIntens.Length; i++)
            {
                if (mpIntens[i] <= 0)
                {
                    inds1.Add(i);
                }
                else
                {
                    inds2.Add(i);
                }
            }

            // With nothing missing there is nothing to fill, and with everything missing there is
            // no observed entry to scale from, so the array is returned unchanged.
            if (inds1.Count == 0 || inds2.Count == 0)
            {
                return mpIntens;
            }
            var t1 = ArrayUtils.Sum(refIntens);
            var t2 = ArrayUtils.Sum(ArrayUtils.SubArray(refIntens, inds2));
            var s1 = t1 - t2;
            var s2 = ArrayUtils.Sum(ArrayUtils.SubArray(mpIntens, inds2));
            var t2New = s1 / t2 * s2;
            if (inds1.Count == 1)
            {
                mpIntens[inds1[0]] = t2New;
            }
            // For a single missing entry this gives the same value as the assignment above, since
            // s1 then equals that entry's reference.
            foreach (var ind in inds1)
            {
                mpIntens[ind] = refIntens[ind] / s1 * t2New;
            }
            return mpIntens;
        }

        /// <summary>
        /// Fits coefficients for the combined data and, when hasExperiments is set, for each
        /// experiment. Only proteins from the reference table that matched a group take part.
        /// </summary>
        public static void QuantifyIbaq(IProteinQuantData combinedData, ProteinSet proteinSet, QuantMode quantMode, bool useCounterparts, bool restrictProteinQuantification, string[] exps,
            bool independentEnzymes, int minPepLen, Func<string, HashSet<int>> getFileIndicesNoPtm, bool hasExperiments, EquatableArray<string> enz, Func<string, EquatableArray<string>> getEnzymes, bool ibaqLogFit)
        {
            GetData(combinedData, out var protIds, out var conc, out var protGroupIds);

            double[] intensities = new double[protIds.Length];
            var intensitiesPerExp = new double[exps.Length][];//exp, protein
            for (int i = 0; i < intensitiesPerExp.Length; i++)
            {
                intensitiesPerExp[i] = new double[protIds.Length];
            }
            for (int p = 0; p < protIds.Length; p++)
            {
                var pg = combinedData.GetProteinGroupAt(protGroupIds[p]);
                var map = pg.GetPeptideMap(combinedData);
                var prot = proteinSet.Get(protIds[p]);
                // Decoys are counted with an empty sequence rather than their own.
                var seq = prot.Decoy ? "" : prot.AaSequence;
                var iccs = GetIbaqPeptideCount(seq, combinedData.AllEnzymes, independentEnzymes, minPepLen);
                var actualEnzInd = -1;
                // What goes to GetIbaq is the peptide count that iccs holds for enz, or -1 when
                // enz is null. The Dictionary indexer throws KeyNotFoundException if enz is not
                // among combinedData.AllEnzymes.
                if (enz != null)
                {
                    // The given enz applies to the combined value; each experiment looks up its
                    // own enzymes.
                    actualEnzInd = iccs[enz];
                }
                // Same lookup per experiment, using the enzymes getEnzymes returns for it.
                var enzInds = new Dictionary<string, int>();
                foreach (var ex in exps)
                {
                    var exEnz = getEnzymes(ex);
                    if (exEnz != null)
                    {
                        enzInds.Add(ex, iccs[exEnz]);
                    }
                    else
                    {
                        enzInds.Add(ex, -1);
                    }
                }
                // Sums the iBAQ of each label channel up to MaxMultiplicity. Any multiplicity
                // other than 1 to 3 leaves the intensity at its default 0.
                switch (combinedData.MaxMultiplicity)
                {
                    case 1:
                        var v0 = pg.GetIbaq(combinedData, 0, actualEnzInd, 1, 0, false, quantMode, useCounterparts, restrictProteinQuantification, map, false);
                        intensities[p] = v0;
                        break;
                    case 2:
                        var v1 = pg.GetIbaq(combinedData, 0, actualEnzInd, 1, 0, false, quantMode, useCounterparts, restrictProteinQuantification, map, false);
                        var v2 = pg.GetIbaq(combinedData, 1, actualEnzInd, 1, 0, false, quantMode, useCounterparts, restrictProteinQuantification, map, false);
                        intensities[p] = v1 + v2;
                        break;
                    case 3:
                        var v3 = pg.GetIbaq(combinedData, 0, actualEnzInd, 1, 0, false, quantMode, useCounterparts, restrictProteinQuantification, map, false);
                        var v4 = pg.GetIbaq(combinedData, 1, actualEnzInd, 1, 0, false, quantMode, useCounterparts, restrictProteinQuantification, map, false);
                        var v5 = pg.GetIbaq(combinedData, 2, actualEnzInd, 1, 0, false, quantMode, useCounterparts, restrictProteinQuantification, map, false);
                        intensities[p] = v3 + v4 + v5;
                        break;
                }
                // Without experiments the per-experiment arrays stay zero, no per-experiment fits
                // are made, and the result map is empty.
                if (hasExperiments)
                {
                    for (int e = 0; e < exps.Length; e++)
                    {
                        var ex = exps[e];
                        switch (combinedData.MaxMultiplicity)
                        {
                            case 1:
                                var v0E = pg.GetIbaq(combinedData, getFileIndicesNoPtm(ex), 0, enzInds[ex], 1, 0, false, quantMode, useCounterparts, restrictProteinQuantification, map, false);
                                intensitiesPerExp[e][p] = v0E;
                                break;
                            case 2:
                                var v1E = pg.GetIbaq(combinedData, getFileIndicesNoPtm(ex), 0, enzInds[ex], 1, 0, false, quantMode, useCounterparts, restrictProteinQuantification, map, false);
                                var v2E = pg.GetIbaq(combinedData, getFileIndicesNoPtm(ex), 1, enzInds[ex], 1, 0, false, quantMode, useCounterparts, restrictProteinQuantification, map, false);
                                intensitiesPerExp[e][p] = v1E + v2E;
                                break;
                            case 3:
                                var v3E = pg.GetIbaq(combinedData, getFileIndicesNoPtm(ex), 0, enzInds[ex], 1, 0, false, quantMode, useCounterparts, restrictProteinQuantification, map, false);
                                var v4E = pg.GetIbaq(combinedData, getFileIndicesNoPtm(ex), 1, enzInds[ex], 1, 0, false, quantMode, useCounterparts, restrictProteinQuantification, map, false);
                                var v5E = pg.GetIbaq(combinedData, getFileIndicesNoPtm(ex), 2, enzInds[ex], 1, 0, false, quantMode, useCounterparts, restrictProteinQuantification, map, false);
                                intensitiesPerExp[e][p] = v3E + v4E + v5E;
                                break;
                        }
                    }
                }
            }
            // Fit regresses amount on intensity: DoLinFit and DoLogFit receive intensities as x
            // and amounts as y.
            Fit(conc, intensities, out var a, out var b, ibaqLogFit);
            var result = new Dictionary<string, double[]>();
            if (hasExperiments)
            {
                for (int e = 0; e < exps.Length; e++)
                {
                    Fit(conc, intensitiesPerExp[e], out var aN, out var bN, ibaqLogFit);
                    result.Add(exps[e], new[] { aN, bN });
                }
            }

            combinedData.IbaqResult = new IbaqResult(a, b, result);
            combinedData.WriteIbaq();
        }

        /// <summary>
        /// Maps every enzyme set to the number of peptides its digest of sequence yields, using
        /// minPepLen and ibaqMaxPepLen as the length bounds. A null sequence gives 0, and a
        /// repeated enzyme set makes Dictionary.Add throw.
        /// </summary>
        public static Dictionary<EquatableArray<string>, int> GetIbaqPeptideCount(string sequence, EquatableArray<string>[] allEnzymes, bool independentEnzymes, int minPepLen)
        {
            var result = new Dictionary<EquatableArray<string>, int>();
            foreach (var enz in allEnzymes)
            {
                result.Add(enz, sequence == null ? 0 : DigestionUtil.CountPeptides(sequence, Tables.ToEnzymes(enz.Array), independentEnzymes, minPepLen, ibaqMaxPepLen));
            }
            return result;
        }

        /// <summary>
        /// Reads the "Protein ID" and "Amount" columns of the tab-separated ibaq.txt in the config
        /// path. It sorts the ids, with the amounts kept in step, so that Array.BinarySearch can
        /// find them. Each group links to the first of its proteins that appears in the table. If
        /// two groups hold the same listed protein, the later group wins. Rows with no group are
        /// dropped from all three arrays.
        /// </summary>
        private static void GetData(IProteinQuantData cdata, out string[] protIds, out double[] conc, out int[] protGroupIds)
        {
            var file = Path.Combine(FileUtils.GetConfigPath(), "ibaq.txt");
            protIds = TabSep.GetColumn("Protein ID", file, '\t');
            conc = TabSep.GetDoubleColumn("Amount", file, '\t');
            var order = ArrayUtils.Order(protIds);
            protIds = ArrayUtils.SubArray(protIds, order);
            conc = ArrayUtils.SubArray(conc, order);
            protGroupIds = new int[protIds.Length];
            for (int i = 0; i < protGroupIds.Length; i++)
            {
                protGroupIds[i] = -1;
            }
            for (int i = 0; i < cdata.ProteinGroupCount; i++)
            {
                var pg = cdata.GetProteinGroupAt(i);
                foreach (var p in pg.ProteinIds)
                {
                    var ind = Array.BinarySearch(protIds, p);
                    if (ind < 0)
                    {
                        continue;
                    }
                    protGroupIds[ind] = i;
                    break;
                }
            }
            var inds = new List<int>();
            for (int i = 0; i < protIds.Length; i++)
            {
                if (protGroupIds[i] >= 0)
                {
                    inds.Add(i);
                }
            }
            var indsA = inds.ToArray();
            protIds = ArrayUtils.SubArray(protIds, indsA);
            conc = ArrayUtils.SubArray(conc, indsA);
            protGroupIds = ArrayUtils.SubArray(protGroupIds, indsA);
        }

        /// <summary>
        /// Drops any pair where a value is NaN or infinite; in log mode the check is on the logs.
        /// As a result, a zero amount or intensity, whose log is negative infinity, and a negative
        /// one, whose log is NaN, drop out.
        /// </summary>
        private static void Fit(IList<double> conc, IList<double> intensities, out double a, out double b, bool logFit)
        {
            if (logFit)
            {
                var concN = new List<double>();
                var intensitiesN = new List<double>();
                for (int i = 0; i < conc.Count; i++)
                {
                    var cLog = Math.Log(conc[i]);
                    var iLog = Math.Log(intensities[i]);
                    if (double.IsNaN(cLog) || double.IsNaN(iLog) || double.IsInfinity(cLog) || double.IsInfinity(iLog))
                    {
                        continue;
                    }
                    concN.Add(cLog);
                    intensitiesN.Add(iLog);
                }

                DoLogFit(intensitiesN.ToArray(), concN.ToArray(), out a, out b);
            }
            else
            {
                var concN = new List<double>();
                var intensitiesN = new List<double>();
                for (int i = 0; i < conc.Count; i++)
                {
                    var c = conc[i];
                    var iIs = intensities[i];
                    if (double.IsNaN(c) || double.IsNaN(iIs) || double.IsInfinity(c) || double.IsInfinity(iIs))
                    {
                        continue;
                    }
                    concN.Add(c);
                    intensitiesN.Add(iIs);
                }
                DoLinFit(intensitiesN.ToArray(), concN.ToArray(), out a, out b);
            }
        }

        /// <summary>
        /// Uses a single basis function x, so the model is y = a*x through the origin and b stays
        /// 0. With no points the result is a=1.
        /// </summary>
        private static void DoLinFit(double[] x, double[] y, out double a, out double b)
        {
            b = 0; //has to be 0!;
            if (x.Length < 1)
            {
                a = 1;
                return;
            }
            var vals = new double[1];
            NumUtils.LinFit2(x, y, vals, (x1, a1) =>
            {
                a1[0] = x1;
            });
            a = vals[0];
        }

        /// <summary>
        /// Uses basis functions x and 1, giving y = a*x + b on the logs. With fewer than two points
        /// the result is a=1, b=0, which is the identity in log space.
        /// </summary>
        private static void DoLogFit(double[] x, double[] y, out double a, out double b)
        {
            if (x.Length < 2)
            {
                a = 1;
                b = 0;
                return;
            }
            var vals = new double[2];
            NumUtils.LinFit2(x, y, vals, (x1, a1) =>
            {
                a1[0] = x1;
                a1[1] = 1;
            });
            a = vals[0];
            b = vals[1];
        }
    }
}
