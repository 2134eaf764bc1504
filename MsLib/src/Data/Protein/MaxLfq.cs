/*
 * Computes label-free protein-group quantities from peptide evidence in three stages:
 * normalization coefficients are computed and written under LfqNormPrefix, worker jobs each
 * quantify a slice of protein groups and write a LabelFreeQuantResult to TmpLfqPrefix plus the job
 * index, and a collect step merges those files, adds peptide-level intensities and stores the
 * result on the quant data. For each protein group and channel, evidence is gathered per
 * experiment and reduced to one normalized intensity per peptide/charge (or
 * peptide/charge/channel) feature. Log ratios are formed for every pair of experiments from the
 * features both share, and the largest connected block of defined ratios is passed to
 * ProteinRatiosAndSignificance. The two static flags change how evidence is reduced for every
 * caller.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BaseLibS.Api;
using BaseLibS.Mol;
using BaseLibS.Ms;
using BaseLibS.Ms.Data.Protein;
using BaseLibS.Num;
using BaseLibS.Util;
using MsLib.Data.Evidence;
using MsLib.Data.Evidence.Dia;
using MsLib.Data.Peptide;
using MsLib.Data.Sites;
using MsLib.Search;

namespace MsLib.Data.Protein
{
    public static class MaxLfq
    {
        /// <summary>
        /// When an experiment name contains this separator, only the text after its first
        /// occurrence is looked up in the evidence file's sorted experiment list; "A_:_B" is
        /// searched as "B". Names without it are used whole.
        /// </summary>
        private const string ExpNameMultiplySeparator = "_:_";
        /// <summary>
        /// When true, GetProteinInfo keeps only the strongest evidence for each peptide/charge/file
        /// combination before summing, so repeated features in one file are not counted twice.
        /// </summary>
        private static bool filterEvidenceByFile = true;
        /// <summary>
        /// Selects max instead of sum when per-file intensities of one feature are combined: with
        /// normalized values 100 and 400, max mode yields 400 and sum mode 500. Calc passes this
        /// field directly, so changing it affects all LFQ ratios.
        /// </summary>
        internal static bool prefracMaxIntensityConst = true;

        /// <summary>
        /// Runs the whole pipeline on one EvidenceInfo. The order is required: QuantifyImpl reads
        /// the normalization file that CalcNormCoeffs writes, and Collect reads the temporary files
        /// written by every job, so it must only run after all jobs have finished.
        /// </summary>
        public static void QuantifyLfq(EvidenceInfo info, ProteinQuantParams pqp, Action<string> message)
        {
            var nFiles = info.globalFileIndex2EvidenceFileIndex.Count;
            var nthreads = pqp.nthreads;
            message(@"Calculating LFQ normalization coefficients.");
            MaxLfqNorm.CalcNormCoeffs(info, info.Folder, nthreads, 0, -1, false, LfqNormType.Median,
                pqp.lfqMinEdgesPerNode, pqp.lfqAvEdgesPerNode, true, nFiles, info.allGlobalExperimentValues,
                i =>
                {
                    // Fraction lookup for global file i goes through the evidence file that owns
                    // it; a file with no fraction entry gets short.MaxValue.
                    var dict = info.projectEvidence[info.globalFileIndex2EvidenceFileIndex[i]]
                        .globalRawFileIndex2Fraction;
                    return dict.ContainsKey(i) ? dict[i] : short.MaxValue;
                },
                i => info.globalFileIndex2GlobalExpName[i],
                exp =>
                {
                    // Maps a global experiment name to its raw file indices: find the owning
                    // evidence file, strip any separator prefix, then binary-search the sorted
                    // experiment list. A name that is absent gives a negative index, and the array
                    // access then fails.
                    var ind = info.globalExpName2EvidenceFileIndex[exp];
                    var evidenceInfo = info.projectEvidence[ind];
                    var wasInternalMultiplication = exp.Contains(
                        ExpNameMultiplySeparator);
                    var endIndexOfExpName = exp.IndexOf(ExpNameMultiplySeparator,
                        StringComparison.InvariantCulture);
                    var trueName = wasInternalMultiplication
                        ? exp.Substring(endIndexOfExpName + ExpNameMultiplySeparator.Length)
                        : exp;
                    // Array.BinarySearch requires allExperimentValues to be sorted with the
                    // default string comparer; otherwise the returned index is meaningless.
                    var experimentInd =
                        Array.BinarySearch(evidenceInfo.allExperimentValues, trueName);
                    return evidenceInfo.expInd2GlobalRawFileIndices[experimentInd];
                }, i => "",
                ArrayUtils.ConsecutiveInts(nFiles), pqp.lfqNormClusterSize);

            message(@"Performing LFQ quantification.");
            // One job per thread; each job index selects a slice of protein groups in Quantify and
            // names its own temporary output file.
            var dist = new ThreadDistributor(nthreads, nthreads, i => { Quantify(info, i, pqp); });
            dist.Start();

            message(@"Collecting LFQ results.");
            // Collect reads min(nthreads, protein group count) temporary files, which matches the
            // number of jobs that Quantify lets write output.
            Collect(info, pqp);
        }

        /// <summary>
        /// Sums the intensity of channel "which" over all LFQ and isotope MS/MS evidence of the
        /// peptide with no file restriction. If restrictProteinQuantification is set,
        /// modification-specific forms whose modifications are not quantifiable are skipped. Values
        /// are not normalized here.
        /// </summary>
        public static double GetIntensity(IdentifiedPeptide peptide, IProteinQuantData pqd, int which,
            bool restrictProteinQuantification)
        {
            var multi = GetLfqEvidenceRestricted(peptide, pqd, restrictProteinQuantification);
            // A null file set tells GetIsotopeMsmsEvidenceRestricted to accept evidence from every
            // raw file.
            var isotope = GetIsotopeMsmsEvidenceRestricted(peptide, pqd, null, restrictProteinQuantification);
            return ProteinRatiosAndSignificance.GetIntensity(multi, isotope, which);
        }

        /// <summary>
        /// Maps each file index through getExperiment, keeping order and duplicates, so the result
        /// has one entry per file index. CollectImpl makes it unique and sorts it to obtain the
        /// experiment column order.
        /// </summary>
        public static string[] GetSubArray(Func<int, string> getExperiment, int[] fileInds)
        {
            var result = new string[fileInds.Length];
            for (var i = 0; i < result.Length; i++)
            {
                result[i] = getExperiment(fileInds[i]);
            }

            return result;
        }

        /// <summary>
        /// Builds the peptide lookup for a site: it starts from the site's own small map and adds
        /// every peptide of each protein group listed for the site. A peptide ID already present is
        /// kept as is, so shared peptides appear once.
        /// </summary>
        public static Dictionary<int, IdentifiedPeptide> GetPeptideMap(Site site, IProteinQuantData pqd)
        {
            var peptideMap = site.GetPeptideMapSmall(pqd);
            foreach (var proteinGroupId in site.ProtGroupIds)
            {
                var group = pqd.GetProteinGroupAt(proteinGroupId);
                foreach (var peptideId in @group.PeptideIds)
                {
                    if (!peptideMap.ContainsKey(peptideId))
                    {
                        var peptide = pqd.GetPeptideAt(peptideId);
                        peptideMap.Add(peptideId, peptide);
                    }
                }
            }

            return peptideMap;
        }

        /// <summary>
        /// Merges the per-job temporary results for normalization set lfqInd into one
        /// LabelFreeQuantResult, then derives doublet ratios, occupancies and peptide intensities,
        /// stores it on ipqd and writes it out. The experiment columns must match the sorted order
        /// that QuantifyImpl used, because cells are copied by index.
        /// </summary>
        public static void CollectImpl(IProteinQuantData ipqd, int nfiles, int lfqInd, bool isCustomQuant,
            Func<string, HashSet<int>> getFileIndicesNoPtm, QuantMode quantMode, bool useCounterparts,
            bool restrictProteinQuantification, int minRatioCount, bool advancedRatios, double pvalThres,
            int[] lfqFileInds, int nModColumns,
            string[] restrictMods, Func<string, HashSet<int>> getFileIndices, Func<int, string> getExperiment,
            int lfqGroupCount, int multiplicity)

        {
            var fileInds = lfqFileInds;
            var numRows = ipqd.ProteinGroupCount;
            // Only min(jobs, protein groups) temporary files exist, because jobs with no protein
            // group return before writing; reading more would open missing files.
            nfiles = Math.Min(nfiles, numRows);
            var reader = FileUtils.GetBinaryReader(ipqd.LfqNormPrefix + lfqInd);
            var norm = FileUtils.ReadDoubleArray(reader);
            // Experiment columns are the unique, sorted experiment names of the LFQ files. This
            // must reproduce the sorted exps of QuantifyImpl so that column k means the same
            // experiment in both.
            var exps = GetSubArray(getExperiment, fileInds).UniqueValues();
            Array.Sort(exps);
            var pepCount = ipqd.PeptideCount;
            var result = new LabelFreeQuantResult(exps, numRows, pepCount, multiplicity, norm);
            for (var i = 0; i < nfiles; i++)
            {
                var file = ipqd.TmpLfqPrefix + i;
                var r = FileUtils.GetBinaryReader(file);
                var res = new LabelFreeQuantResult(r);
                // The slices from different jobs do not overlap. Because rows a job did not
                // compute are empty arrays and are skipped, each file fills only its own rows; a
                // later file overwrites a cell only if that cell is non-empty in it.
                for (var j = 0; j < res.ProteinGroupIntensities.GetLength(0); j++)
                {
                    for (var k = 0; k < res.ProteinGroupIntensities.GetLength(1); k++)
                    {
                        if (res.ProteinGroupIntensities[j, k].Length == 0)
                        {
                            continue;
                        }

                        result.ProteinGroupIntensities[j, k] = res.ProteinGroupIntensities[j, k];
                    }
                }

                r.Close();
            }

            // Temporary files are deleted only after all of them have been read, so a failure
            // while reading leaves them on disk.
            for (var i = 0; i < nfiles; i++)
            {
                var file = ipqd.TmpLfqPrefix + i;
                File.Delete(file);
            }


            // With one channel no median adjustment or doublet ratios are computed; the ratio step
            // runs only for exactly two channels.
            if (multiplicity != 1)
            {
                result.AdjustMedians();
            }

            if (multiplicity == 2)
            {
                result.FillInDoubletRatios(ipqd, exps, getFileIndicesNoPtm, quantMode, useCounterparts,
                    restrictProteinQuantification, minRatioCount, advancedRatios, pvalThres);
            }

            // Occupancies are computed only for standard quantification, from the merged protein
            // intensities.
            if (!isCustomQuant)
            {
                LfqOccupancy.LfqOccupancies(result, ipqd, lfqFileInds, restrictProteinQuantification, nModColumns,
                    restrictMods, getFileIndices, getExperiment);
            }

            // For index 0 the result array is created fresh with every slot pointing to the same
            // result object; later indices first reload the stored array and replace only their
            // own slot. So index 0 must be collected before any other index.
            if (lfqInd == 0)
            {
                ipqd.LabelFreeResult = new LabelFreeQuantResult[lfqGroupCount];
                for (var i = 0; i < lfqGroupCount; i++)
                {
                    ipqd.LabelFreeResult[i] = result;
                }
            }
            else
            {
                ipqd.ReadLabelFree();
                ipqd.LabelFreeResult[lfqInd] = result;
            }

            // Peptide intensities are added after the protein result has been placed in
            // ipqd.LabelFreeResult but before it is written, so the written result includes them.
            CalcPeptideLfq(result, ipqd, getFileIndices, multiplicity, exps, fileInds, norm,
                restrictProteinQuantification);

            ipqd.WriteLabelFree();
        }

        /// <summary>
        /// Collects the isotope MS/MS evidence of all modification-specific forms of a peptide.
        /// Forms with non-quantifiable modifications are skipped when restrictProteinQuantification
        /// is set. A null fileIndices keeps evidence from every raw file; otherwise only evidence
        /// whose RawFileIndex is in the set is kept.
        /// </summary>
        public static IsotopeMsmsEvidence[] GetIsotopeMsmsEvidenceRestricted(IdentifiedPeptide peptide,
            IProteinQuantData pqd, ICollection<int> fileIndices, bool restrictProteinQuantification)
        {
            var list = new List<IsotopeMsmsEvidence>();
            foreach (var modPep in peptide.ModifcationSpecificPeptides)
            {
                if (restrictProteinQuantification &&
                    !pqd.AreQuantifiableModifications(modPep.Counts.ModificationTypes))
                {
                    continue;
                }

                foreach (var isotopeMsmsEvidence in modPep.IsotopeMsmsEvidence)
                {
                    if (fileIndices == null || fileIndices.Contains(isotopeMsmsEvidence.RawFileIndex))
                    {
                        list.Add(isotopeMsmsEvidence);
                    }
                }
            }

            return list.ToArray();
        }


        /// <summary>
        /// Same gathering as the isotope variant but for LFQ evidence and without any file
        /// restriction; every LFQ evidence of an accepted form is returned.
        /// </summary>
        public static ILfqEvidence[] GetLfqEvidenceRestricted(IdentifiedPeptide peptide, IProteinQuantData pqd,
            bool restrictProteinQuantification)
        {
            var list = new List<ILfqEvidence>();
            foreach (var modPep in peptide.ModifcationSpecificPeptides)
            {
                if (restrictProteinQuantification &&
                    !pqd.AreQuantifiableModifications(modPep.Counts.ModificationTypes))
                {
                    continue;
                }

                foreach (var lfqEvidence in modPep.LfqEvidence)
                {
                    list.Add(lfqEvidence);
                }
            }

            return list.ToArray();
        }

        /// <summary>
        /// Reduces one protein group to one experiment's feature list for channel mInd. LFQ
        /// evidence comes first and isotope evidence after it in the concatenated arrays, so index
        /// i lines up across pepIds, charges, intensities, fileInds and hasMsms. multIntens holds
        /// only the LFQ part and is not extended by the isotope part. The returned intensity is the
        /// normalized total from CalcIntensity, and pep is the product of the PEPs of the remaining
        /// features.
        /// </summary>
        internal static (double intensity, int[] modPepIds, int[] charges, double[] intensities,
            float[][] multIntensities, int[] fileInds, bool[] hasMsms, double pep) GetProteinInfo(
                ProteinGroup proteinGroup, IProteinQuantData pqd,
                HashSet<int> rawFileIndices, int mInd, double[] norm,
                IDictionary<int, IdentifiedPeptide> peptideMap, int[] fileIndices, int multiplicity,
                QuantMode quantMode, bool useCounterparts, bool restrictProteinQuantification,
                HashSet<Tuple<int, int>> filter, bool hasMultipleIntensities)
        {
            var lfqInfo = GetLfqEvidenceInfo(proteinGroup, pqd, rawFileIndices, mInd, quantMode, useCounterparts,
                restrictProteinQuantification,
                peptideMap, fileIndices, filter, hasMultipleIntensities);
            var lfqPepIds = lfqInfo.ids;
            var lfqCharges = lfqInfo.charges;
            var lfqIntensities = lfqInfo.intensities;
            var multIntensities = lfqInfo.multIntensities;
            var lfqFileInds = lfqInfo.fileInds;
            var hasMsmsL = lfqInfo.hasMsms;
            var isoInfo = GetIsoEvidenceInfo(proteinGroup, pqd, rawFileIndices, mInd, quantMode, useCounterparts,
                restrictProteinQuantification, peptideMap, fileIndices, multiplicity, filter);
            var isoPepIds = isoInfo.ids;
            var isoCharges = isoInfo.charges;
            var isoIntensities = isoInfo.intensities;
            var isoFileInds = isoInfo.fileInds;
            var hasMsmsI = isoInfo.hasMsms;

            // All parallel arrays must be concatenated in the same LFQ-then-isotope order, because
            // FilterEvidenceByFile and the ratio code address them by a shared index.
            var pepIds = ArrayUtils.Concat(lfqPepIds, isoPepIds);
            var charges = ArrayUtils.Concat(lfqCharges, isoCharges);
            var intensities = ArrayUtils.Concat(lfqIntensities, isoIntensities);
            var multIntens = multIntensities;
            var fileInds = ArrayUtils.Concat(lfqFileInds, isoFileInds);
            var hasMsms = ArrayUtils.Concat(hasMsmsL, hasMsmsI);

            if (filterEvidenceByFile)
            {
                FilterEvidenceByFile(ref pepIds, ref charges, ref intensities, ref multIntens, ref fileInds,
                    ref hasMsms);
            }

            // The PEP product is taken after filtering, so dropped duplicate features do not lower
            // it. With no features left it stays 1.
            var peptideNs = CalcPep(pepIds, pqd);
            var inten = CalcIntensity(intensities, multIntens, fileInds, norm, prefracMaxIntensityConst);

            return (inten, pepIds, charges, intensities, multIntens, fileInds, hasMsms, (peptideNs));
        }

        /// <summary>
        /// Turns the isotope MS/MS evidence for one experiment into parallel feature arrays.
        /// Evidence with multiplicity below 2 is discarded entirely. Requantified evidence reports
        /// its intensity for channel mInd. Other evidence contributes its whole intensity only if
        /// its best MS/MS hit's first multiplet index equals mInd, and 0 otherwise. Features with
        /// intensity 0 or less are removed at the end.
        /// </summary>
        private static (int[] ids, int[] charges, double[] intensities, int[] fileInds, bool[] hasMsms)
            GetIsoEvidenceInfo(ProteinGroup proteinGroup, IProteinQuantData pqd,
                HashSet<int> rawFileIndices, int mInd, QuantMode quantMode,
                bool useCounterparts, bool restrictProteinQuantification,
                IDictionary<int, IdentifiedPeptide> peptideMap, int[] fileIndices, int multiplicity,
                HashSet<Tuple<int, int>> filter)
        {
            var isoEvidence = proteinGroup.GetIsotopeMsmsEvidenceRestricted(pqd, rawFileIndices, quantMode,
                useCounterparts, restrictProteinQuantification, peptideMap);
            if (multiplicity < 2)
            {
                isoEvidence = new IsotopeMsmsEvidence[0];
            }

            // A non-null filter keeps only peptide/charge keys it contains, which restricts
            // quantification to a chosen feature set.
            if (filter != null)
            {
                isoEvidence = Filter(isoEvidence, filter);
            }

            var nAll = isoEvidence.Length;
            var modPepIds = new int[nAll];
            var charges = new int[nAll];
            var intensities = new double[nAll];
            var fileInds = new int[nAll];
            var hasMsms = new bool[nAll];
            for (var i = 0; i < nAll; i++)
            {
                var e = isoEvidence[i];
                modPepIds[i] = e.ModifiedPeptideId;
                charges[i] = e.Charge;
                var intensity = 0.0;
                if (e.IsRequantified)
                {
                    intensity = e.GetIntensity(mInd);
                }
                else
                {
                    // For evidence that was not requantified, the channel is taken from the first
                    // multiplet index of the best-scoring MS/MS hit; the whole measured intensity
                    // is attributed to that one channel.
                    var msmsInd = e.GetBestPepMsmsHit().MultipletIndexArray[0];
                    if (msmsInd == mInd)
                    {
                        intensity = e.Intensity;
                    }
                }

                intensities[i] = intensity;
                // Converts the raw file index into its position in the sorted fileIndices array;
                // this position is the index used for the normalization coefficients. A file
                // missing from the array gives a negative position, which later maps to a
                // coefficient of 0.
                var absInd = Array.BinarySearch(fileIndices, e.RawFileIndex);
                fileInds[i] = absInd;
                hasMsms[i] = e.GetBestPepMsmsHit().MultipletIndexArray[0] == mInd;
            }

            // Drops features with no positive intensity so that later log-ratio steps never take
            // the log of zero. Example: intensities [0, 5, 0] keep only index 1.
            var nGood = new List<int>();
            for (var i = 0; i < nAll; i++)
            {
                if (intensities[i] > 0)
                {
                    nGood.Add(i);
                }
            }

            var good = nGood.ToArray();
            modPepIds = modPepIds.SubArray(good);
            charges = charges.SubArray(good);
            intensities = intensities.SubArray(good);
            fileInds = fileInds.SubArray(good);
            hasMsms = hasMsms.SubArray(good);
            return (modPepIds, charges, intensities, fileInds, hasMsms);
        }

        /// <summary>
        /// Keeps only the isotope evidence whose (modified peptide ID, charge) key is in the
        /// filter; the order of the input is preserved.
        /// </summary>
        private static IsotopeMsmsEvidence[] Filter(IsotopeMsmsEvidence[] isoEvidence,
            HashSet<Tuple<int, int>> filter)
        {
            var ev = new List<IsotopeMsmsEvidence>();
            foreach (var isotopeMsmsEvidence in isoEvidence)
            {
                var key = new Tuple<int, int>(isotopeMsmsEvidence.ModifiedPeptideId,
                    isotopeMsmsEvidence.Charge);
                if (filter.Contains(key))
                {
                    ev.Add(isotopeMsmsEvidence);
                }
            }

            return ev.ToArray();
        }

        /// <summary>
        /// Same filtering as the isotope overload, applied to LFQ evidence.
        /// </summary>
        private static ILfqEvidence[] Filter(ILfqEvidence[] lfqEvidence,
            HashSet<Tuple<int, int>> filter)
        {
            var ev = new List<ILfqEvidence>();
            foreach (var isotopeMsmsEvidence in lfqEvidence)
            {
                var key = new Tuple<int, int>(isotopeMsmsEvidence.ModifiedPeptideId,
                    isotopeMsmsEvidence.Charge);
                if (filter.Contains(key))
                {
                    ev.Add(isotopeMsmsEvidence);
                }
            }

            return ev.ToArray();
        }

        /// <summary>
        /// Builds parallel feature arrays from LFQ evidence. A negative mInd means every channel is
        /// summed; otherwise only channel mInd is read. With hasMultipleIntensities the per-feature
        /// arrays of multiple intensities are also filled, following the same sum-or-channel
        /// choice. Unlike the isotope variant, features with zero intensity are kept here.
        /// </summary>
        private static (int[] ids, int[] charges, double[] intensities, float[][] multIntensities, int[] fileInds,
            bool[] hasMsms)
            GetLfqEvidenceInfo(ProteinGroup proteinGroup, IProteinQuantData pqd, HashSet<int> rawFileIndices, int mInd,
                QuantMode quantMode,
                bool useCounterparts, bool restrictProteinQuantification,
                IDictionary<int, IdentifiedPeptide> peptideMap, int[] fileIndices, HashSet<Tuple<int, int>> filter,
                bool hasMultipleIntensities)
        {
            var lfqEvidence = proteinGroup.GetLfqEvidenceRestricted(pqd, rawFileIndices, quantMode, useCounterparts,
                restrictProteinQuantification, peptideMap);
            if (filter != null)
            {
                lfqEvidence = Filter(lfqEvidence, filter);
            }

            var nAll = lfqEvidence.Length;
            var modPeps = new int[nAll];
            var charges = new int[nAll];
            var intensities = new double[nAll];
            float[][] multIntensities = null;
            if (hasMultipleIntensities)
            {
                multIntensities = new float[nAll][];
            }

            var fileInds = new int[nAll];
            var hasMsms = new bool[nAll];
            for (var i = 0; i < nAll; i++)
            {
                var e = lfqEvidence[i];
                modPeps[i] = e.ModifiedPeptideId;
                charges[i] = e.Charge;
                intensities[i] = mInd < 0 ? e.GetIntensitySum() : e.GetIntensity(mInd);
                if (hasMultipleIntensities)
                {
                    multIntensities[i] = mInd < 0 ? e.GetMultIntensitySum() : e.GetMultIntensity(mInd);
                }

                var absInd = Array.BinarySearch(fileIndices, e.RawFileIndex);
                fileInds[i] = absInd;
                // Only these three evidence types count as backed by MS/MS; any other LFQ evidence
                // is marked false, and requireMsms in the ratio step can then exclude it.
                hasMsms[i] = e is MultipletMsmsEvidence || e is TimsMultipletMsmsEvidence ||
                             e is DiaEvidence;
            }

            return (modPeps, charges, intensities, multIntensities, fileInds, hasMsms);
        }

        /// <summary>
        /// Combines features into one normalized intensity. Each value is scaled by
        /// exp(norm[fileIndex - 1]); file position 0, and any negative position from a failed
        /// search, get coefficient 0, so the first file is the reference. When multIntensities is
        /// present, each feature's value is the sum of its array instead of intensities[i].
        /// Example: values 100 and 200 at positions 0 and 2 with norm[1] = ln 2 give 100 and 400;
        /// max mode returns 400, sum mode 500.
        /// </summary>
        private static double CalcIntensity(double[] intensities, float[][] multIntensities, int[] fileIndices,
            double[] norm, bool prefracMaxIntensity)
        {
            var inten = 0.0;
            for (var i = 0; i < intensities.Length; i++)
            {
                var intensitySum = multIntensities != null
                    ? ArrayUtils.Sum(multIntensities[i])
                    : intensities[i];
                var ind = fileIndices[i];
                var normCoeff = 0.0;
                if (ind > 0)
                {
                    normCoeff = norm[ind - 1];
                }

                var current = Math.Exp(normCoeff) * intensitySum;
                if (prefracMaxIntensity)
                {
                    if (current > inten)
                    {
                        inten = current;
                    }
                }
                else
                {
                    inten += current;
                }
            }

            return inten;
        }

        /// <summary>
        /// Groups features by (peptide, charge, file position) and keeps one index per group, the
        /// one with the highest intensity. All parallel arrays are cut to the same kept indices, so
        /// they stay aligned. The output follows dictionary enumeration order rather than the input
        /// order.
        /// </summary>
        private static void FilterEvidenceByFile(ref int[] pepIds, ref int[] charges, ref double[] intensities,
            ref float[][] multIntensities, ref int[] fileInds, ref bool[] hasMsms)
        {
            var dict =
                new Dictionary<Tuple<int, int, int>, List<int>>();
            for (var i = 0; i < pepIds.Length; i++)
            {
                var key = new Tuple<int, int, int>(pepIds[i], charges[i], fileInds[i]);
                if (!dict.ContainsKey(key))
                {
                    dict.Add(key, new List<int>());
                }

                dict[key].Add(i);
            }

            var indsToAdd = new List<int>();
            foreach (var id in dict.Values)
            {
                // A group whose intensities give no maximum index (negative MaxInd) is dropped
                // completely.
                var best = GetBestInd(id.ToArray(), intensities);
                if (best >= 0)
                {
                    indsToAdd.Add(best);
                }
            }

            pepIds = pepIds.SubArray(indsToAdd);
            charges = charges.SubArray(indsToAdd);
            intensities = intensities.SubArray(indsToAdd);
            multIntensities = multIntensities?.SubArray(indsToAdd);
            fileInds = fileInds.SubArray(indsToAdd);
            hasMsms = hasMsms.SubArray(indsToAdd);
        }

        /// <summary>
        /// Returns the original index of the largest intensity among inds, or -1 if MaxInd reports
        /// none. Example: inds [3, 7] with intensities[3] = 2 and intensities[7] = 9 returns 7.
        /// </summary>
        private static int GetBestInd(int[] inds, double[] intensities)
        {
            var intens = intensities.SubArray(inds);
            var max = intens.MaxInd();
            if (max < 0)
            {
                return -1;
            }

            return inds[max];
        }

        /// <summary>
        /// Multiplies the PEPs of the modified peptides, duplicates included; an empty sequence
        /// gives 1. A product near 0 means at least one feature is very confidently identified.
        /// </summary>
        private static double CalcPep(IEnumerable<int> modPepIds, IProteinQuantData data)
        {
            var pep = 1.0;
            foreach (var t in modPepIds)
            {
                pep *= data.GetModifiedPeptideAt(t).GetPep();
            }

            return pep;
        }

        /// <summary>
        /// Fills PeptideIntensities[peptide, channel] with one normalized intensity sum per sorted
        /// experiment. Every peptide is evaluated once per channel and experiment, and
        /// getFileIndices is called again for each of these combinations.
        /// </summary>
        private static void CalcPeptideLfq(LabelFreeQuantResult result, IProteinQuantData pqd,
            Func<string, HashSet<int>> getFileIndices, int multiplicity, string[] exps, int[] fileInds,
            double[] norm,
            bool restrictProteinQuantification)
        {
            for (var i = 0; i < pqd.PeptideCount; i++)
            {
                var pep = pqd.GetPeptideAt(i);
                for (var j = 0; j < multiplicity; j++)
                {
                    var thisPep = new double[exps.Length];
                    for (var k = 0; k < thisPep.Length; k++)
                    {
                        thisPep[k] = GetIntensity(pep, pqd, getFileIndices(exps[k]), j, restrictProteinQuantification, fileInds, norm);
                    }

                    result.PeptideIntensities[i, j] = thisPep;
                }
            }
        }

        /// <summary>
        /// Restricts the peptide's LFQ and isotope evidence to the experiment's raw files, then
        /// sums normalized intensities for channel "which".
        /// </summary>
        private static double GetIntensity(IdentifiedPeptide peptide, IProteinQuantData pqd,
            HashSet<int> rawFileIndices, int which, bool restrictProteinQuantification, int[] fileInds, double[] norm)
        {
            var multi = GetLfqEvidenceRestricted(peptide, pqd, rawFileIndices, restrictProteinQuantification);
            var isotope = GetIsotopeMsmsEvidenceRestricted(peptide, pqd, rawFileIndices,
                restrictProteinQuantification);
            return GetIntensity(multi, isotope, which, fileInds, norm);
        }

        /// <summary>
        /// Sums exp(norm coefficient) times intensity over all evidence, placing file positions
        /// with the same rule as CalcIntensity (position 0 or not found gives factor 1). Isotope
        /// evidence uses the same channel rule as GetIsoEvidenceInfo: requantified evidence gives
        /// its channel value, and other evidence adds its full intensity only when its best hit's
        /// channel matches. isoEvidences must hold IsotopeMsmsEvidence objects, because each one is
        /// cast to that type.
        /// </summary>
        private static double GetIntensity(ILfqEvidence[] multiEvidences, AbstractEvidence[] isoEvidences, int which,
            int[] fileInds, double[] norm)
        {
            var res = 0.0;
            foreach (var multipletEvidence in multiEvidences)
            {
                var absInd = Array.BinarySearch(fileInds, multipletEvidence.RawFileIndex);
                var normCoeff = 0.0;
                if (absInd > 0)
                {
                    normCoeff = norm[absInd - 1];
                }

                res += Math.Exp(normCoeff) * multipletEvidence.GetIntensity(which);
            }

            foreach (var isotopeMsmsEvidence in isoEvidences)
            {
                var isoMsms = (IsotopeMsmsEvidence) isotopeMsmsEvidence;
                var absInd = Array.BinarySearch(fileInds, isoMsms.RawFileIndex);
                var normCoeff = 0.0;
                if (absInd > 0)
                {
                    normCoeff = norm[absInd - 1];
                }

                if (isoMsms.IsRequantified)
                {
                    res += Math.Exp(normCoeff) * isoMsms.GetIntensity(which);
                }
                else
                {
                    if (isoMsms.GetBestPepMsmsHit().MultipletIndexArray[0] == which)
                    {
                        res += Math.Exp(normCoeff) * isoMsms.Intensity;
                    }
                }
            }

            return res;
        }

        /// <summary>
        /// File-restricted LFQ evidence gathering. Unlike the isotope variant, fileIndices is used
        /// directly and must not be null.
        /// </summary>
        internal static ILfqEvidence[] GetLfqEvidenceRestricted(IdentifiedPeptide peptide, IProteinQuantData pqd,
            ICollection<int> fileIndices,
            bool restrictProteinQuantification)
        {
            var list = new List<ILfqEvidence>();
            foreach (var modPep in peptide.ModifcationSpecificPeptides)
            {
                if (restrictProteinQuantification &&
                    !pqd.AreQuantifiableModifications(modPep.Counts.ModificationTypes))
                {
                    continue;
                }

                foreach (var lfqEvidence in modPep.LfqEvidence)
                {
                    if (fileIndices.Contains(lfqEvidence.RawFileIndex))
                    {
                        list.Add(lfqEvidence);
                    }
                }
            }

            return list.ToArray();
        }

        /// <summary>
        /// Splits two experiments' features by (peptide, charge) key. Keys present on both sides
        /// become paired groups of indices, and keys on one side only become unique groups. count
        /// is the number of shared keys. With requireMsms, keys where neither side has an
        /// MS/MS-backed feature are skipped entirely, both as shared and as unique keys. Example: j
        /// has keys {A, B} and k has {B, C}; then count is 1, B is shared, A is unique to j and C
        /// is unique to k.
        /// </summary>
        private static (int count, double[][] i1, int[][] f1, double[][] i2, int[][] f2, double[][] i3, int
            [][] f3, (
            double[][] i4, int[][] f4) rest) GetCommonIntensities(
            double[] intensj, int[] fileIndj, bool[] hasMsmsj, int[] modPepIdsj, int[] chargesj,
            double[] intensk, int[] fileIndk, bool[] hasMsmsk, int[] modPepIdsk, int[] chargesk, bool requireMsms)
        {
            // allPairs is sorted and unique, and it holds every key of both sides, so each
            // BinarySearch below finds an exact match and returns a valid slot.
            var allPairs = GetAllPairs(modPepIdsj, modPepIdsk, chargesj, chargesk);
            var indj = new List<int>[allPairs.Length];
            var indk = new List<int>[allPairs.Length];
            var hasMsms = new bool[allPairs.Length];
            for (var i = 0; i < allPairs.Length; i++)
            {
                indj[i] = new List<int>();
                indk[i] = new List<int>();
            }

            for (var i = 0; i < modPepIdsj.Length; i++)
            {
                var searchInd = Array.BinarySearch(allPairs, new PairC<int, int>(modPepIdsj[i], chargesj[i]));
                indj[searchInd].Add(i);
                if (hasMsmsj[i])
                {
                    // A key counts as MS/MS-backed if any feature on either side has the flag.
                    hasMsms[searchInd] = true;
                }
            }

            for (var i = 0; i < modPepIdsk.Length; i++)
            {
                var searchInd = Array.BinarySearch(allPairs, new PairC<int, int>(modPepIdsk[i], chargesk[i]));
                indk[searchInd].Add(i);
                if (hasMsmsk[i])
                {
                    hasMsms[searchInd] = true;
                }
            }

            var goodj = new List<int[]>();
            var goodk = new List<int[]>();
            var singlej = new List<int[]>();
            var singlek = new List<int[]>();
            var nsucc = 0;
            for (var i = 0; i < allPairs.Length; i++)
            {
                if (requireMsms && !hasMsms[i])
                {
                    continue;
                }

                if (indj[i].Count > 0 && indk[i].Count > 0)
                {
                    nsucc++;
                    goodj.Add(indj[i].ToArray());
                    goodk.Add(indk[i].ToArray());
                }
                else
                {
                    if (indj[i].Count > 0)
                    {
                        singlej.Add(indj[i].ToArray());
                    }

                    if (indk[i].Count > 0)
                    {
                        singlek.Add(indk[i].ToArray());
                    }
                }
            }

            // Each shared key yields the intensities and file positions of all its features on
            // each side; CalcNormalizedIntensity later reduces each group to one value.
            var commonIntensj = new double[goodj.Count][];
            var commonFileIndj = new int[goodj.Count][];
            var commonIntensk = new double[goodk.Count][];
            var commonFileIndk = new int[goodk.Count][];
            for (var i = 0; i < goodj.Count; i++)
            {
                commonIntensj[i] = intensj.SubArray(goodj[i]);
                commonIntensk[i] = intensk.SubArray(goodk[i]);
                commonFileIndj[i] = fileIndj.SubArray(goodj[i]);
                commonFileIndk[i] = fileIndk.SubArray(goodk[i]);
            }

            var uniqueInstensj = new double[singlej.Count][];
            var uniqueFileIndj = new int[singlej.Count][];
            for (var i = 0; i < singlej.Count; i++)
            {
                uniqueInstensj[i] = intensj.SubArray(singlej[i]);
                uniqueFileIndj[i] = fileIndj.SubArray(singlej[i]);
            }

            var uniqueInstensk = new double[singlek.Count][];
            var uniqueFileIndk = new int[singlek.Count][];
            for (var i = 0; i < singlek.Count; i++)
            {
                uniqueInstensk[i] = intensk.SubArray(singlek[i]);
                uniqueFileIndk[i] = fileIndk.SubArray(singlek[i]);
            }

            return (nsucc, commonIntensj, commonFileIndj, commonIntensk, commonFileIndk, uniqueInstensj,
                uniqueFileIndj, (uniqueInstensk, uniqueFileIndk));
        }

        /// <summary>
        /// Variant of the pairing for features that carry one intensity per channel. Keys are
        /// (peptide, charge, channel index), and only channel entries with intensity above 0 take
        /// part. count is the number of distinct (peptide, charge) pairs that are shared in at
        /// least one channel, not the number of shared triplets. Example: peptide 5 with charge 2
        /// shared in channels 0 and 1 gives two paired groups but a count of 1.
        /// </summary>
        private static (int count, float[][] i1, int[][] f1, float[][] i2, int[][] f2, double[][] i3,
            int[][] f3, (double[][] i4, int[][] f4)) GetCommonIntensities(
                float[][] intensj, int[] fileIndj,
                int[] modPepIdsj, int[] chargesj,
                float[][] intensk, int[] fileIndk, int[] modPepIdsk, int[] chargesk)
        {
            var allPairs = GetAllTriplets(modPepIdsj, modPepIdsk, chargesj, chargesk, intensj, intensk);
            var indjs = new List<Tuple<int, int>>[allPairs.Length];
            var indks = new List<Tuple<int, int>>[allPairs.Length];
            for (var i = 0; i < allPairs.Length; i++)
            {
                indjs[i] = new List<Tuple<int, int>>();
                indks[i] = new List<Tuple<int, int>>();
            }

            for (var i = 0; i < modPepIdsj.Length; i++)
            {
                for (var j = 0; j < intensj[i].Length; j++)
                {
                    if (intensj[i][j] <= 0)
                    {
                        continue;
                    }

                    var searchInd =
                        Array.BinarySearch(allPairs, new TripletC<int, int, int>(modPepIdsj[i], chargesj[i], j));
                    indjs[searchInd].Add(new Tuple<int, int>(i, j));
                }
            }

            for (var i = 0; i < modPepIdsk.Length; i++)
            {
                for (var j = 0; j < intensk[i].Length; j++)
                {
                    if (intensk[i][j] <= 0)
                    {
                        continue;
                    }

                    var searchInd =
                        Array.BinarySearch(allPairs, new TripletC<int, int, int>(modPepIdsk[i], chargesk[i], j));
                    indks[searchInd].Add(new Tuple<int, int>(i, j));
                }
            }

            var goodj = new List<Tuple<int, int>[]>();
            var goodk = new List<Tuple<int, int>[]>();
            var singlej = new List<Tuple<int, int>[]>();
            var singlek = new List<Tuple<int, int>[]>();
            var nsucc = 0;
            var hasOccurred = new HashSet<Tuple<int, int>>();
            for (var i = 0; i < allPairs.Length; i++)
            {
                if (indjs[i].Count > 0 && indks[i].Count > 0)
                {
                    hasOccurred.Add(new Tuple<int, int>(allPairs[i].Item1, allPairs[i].Item2));
                    goodj.Add(indjs[i].ToArray());
                    goodk.Add(indks[i].ToArray());
                }
                else
                {
                    if (indjs[i].Count > 0)
                    {
                        singlej.Add(indjs[i].ToArray());
                    }

                    if (indks[i].Count > 0)
                    {
                        singlek.Add(indks[i].ToArray());
                    }
                }
            }

            // Counting distinct (peptide, charge) pairs keeps minPeptides comparable with the
            // single-intensity path, even when one peptide is shared in several channels.
            nsucc = hasOccurred.Count;
            var commonIntensj = new float[goodj.Count][];
            var commonFileIndj = new int[goodj.Count][];
            var commonIntensk = new float[goodk.Count][];
            var commonFileIndk = new int[goodk.Count][];

            // Collects, for each shared triplet, the channel intensity and the file position of
            // every referenced feature on each side.
            for (var i = 0; i < goodj.Count; i++)
            {
                commonIntensj[i] = new float[goodj[i].Length];
                commonFileIndj[i] = new int[goodj[i].Length];
                for (var j = 0; j < commonIntensj[i].Length; j++)
                {
                    commonIntensj[i][j] = intensj[goodj[i][j].Item1][goodj[i][j].Item2];
                    commonFileIndj[i][j] = fileIndj[goodj[i][j].Item1];
                }

                commonIntensk[i] = new float[goodk[i].Length];
                commonFileIndk[i] = new int[goodk[i].Length];
                for (var j = 0; j < commonIntensk[i].Length; j++)
                {
                    commonIntensk[i][j] = intensk[goodk[i][j].Item1][goodk[i][j].Item2];
                    commonFileIndk[i][j] = fileIndk[goodk[i][j].Item1];
                }
            }


            // Unique groups are widened to double so that they go through the same
            // CalcNormalizedIntensity overload as the single-intensity path.
            var uniqueInstensj = new double[singlej.Count][];
            var uniqueFileIndj = new int[singlej.Count][];
            for (var i = 0; i < singlej.Count; i++)
            {
                uniqueInstensj[i] = new double[singlej[i].Length];
                uniqueFileIndj[i] = new int[singlej[i].Length];
                for (var j = 0; j < uniqueInstensj[i].Length; j++)
                {
                    uniqueInstensj[i][j] = intensj[singlej[i][j].Item1][singlej[i][j].Item2];
                    uniqueFileIndj[i][j] = fileIndj[singlej[i][j].Item1];
                }
            }

            var uniqueInstensk = new double[singlek.Count][];
            var uniqueFileIndk = new int[singlek.Count][];
            for (var i = 0; i < singlek.Count; i++)
            {
                uniqueInstensk[i] = new double[singlek[i].Length];
                uniqueFileIndk[i] = new int[singlek[i].Length];
                for (var j = 0; j < uniqueInstensk[i].Length; j++)
                {
                    uniqueInstensk[i][j] = intensk[singlek[i][j].Item1][singlek[i][j].Item2];
                    uniqueFileIndk[i][j] = fileIndk[singlek[i][j].Item1];
                }
            }

            return (nsucc, commonIntensj, commonFileIndj, commonIntensk, commonFileIndk, uniqueInstensj,
                uniqueFileIndj, (uniqueInstensk, uniqueFileIndk));
        }

        /// <summary>
        /// Lists every (peptide, charge, channel) triplet with positive intensity from both sides,
        /// returned unique and sorted so that it can be binary-searched.
        /// </summary>
        private static TripletC<int, int, int>[] GetAllTriplets(int[] pepIds1, int[] pepIds2, int[] charges1,
            int[] charges2, float[][] intens1, float[][] intens2)
        {
            var list = new List<TripletC<int, int, int>>();
            for (var i = 0; i < pepIds1.Length; i++)
            {
                for (var j = 0; j < intens1[i].Length; j++)
                {
                    if(intens1[i][j] <= 0){
                            continue;
                    }
                    list.Add(new TripletC<int, int, int>(pepIds1[i], charges1[i], j));
                }
            }

            for (var i = 0; i < pepIds2.Length; i++)
            {
                for (var j = 0; j < intens2[i].Length; j++)
                {
                    if(intens2[i][j] <= 0){
                        continue;
                    }
                    list.Add(new TripletC<int, int, int>(pepIds2[i], charges2[i], j));
                }
            }

            return list.ToArray().UniqueValues();
        }

        /// <summary>
        /// Lists every (peptide, charge) key from both sides, returned unique and sorted so that it
        /// can be binary-searched; the order of the arrays is not important.
        /// </summary>
        private static PairC<int, int>[] GetAllPairs(int[] pepIds1, int[] pepIds2, int[] charges1, int[] charges2)
        {
            var list = new List<PairC<int, int>>();
            for (var i = 0; i < pepIds1.Length; i++)
            {
                list.Add(new PairC<int, int>(pepIds1[i], charges1[i]));
            }

            for (var i = 0; i < pepIds2.Length; i++)
            {
                list.Add(new PairC<int, int>(pepIds2[i], charges2[i]));
            }

            return list.ToArray().UniqueValues();
        }

        /// <summary>
        /// Runs the single-experiment GetProteinInfo once per experiment and collects the results
        /// into per-experiment arrays. The slot named peptideNs receives each experiment's
        /// normalized protein intensity, and the last slot, rest, receives each experiment's PEP
        /// product. Calc reads them in that way. multIntensities stays null unless
        /// hasMultipleIntensities is set.
        /// </summary>
        internal static (int[][] modPeps, int[][] charges, double[][] intenssities, float[][][] multIntensities,
            int[][] fileInds, bool[][] hasMsms, double[] peptideNs, double[] rest) GetProteinInfo(
                ProteinGroup proteinGroup, IProteinQuantData pqd,
                HashSet<int>[] rawFileIndices, int mInd, int nexp, double[] norm,
                IDictionary<int, IdentifiedPeptide> peptideMap, int[] fileIndices, int multiplicity,
                QuantMode quantMode, bool useCounterparts, bool restrictProteinQuantification,
                HashSet<Tuple<int, int>> filter, bool hasMultipleIntensities)
        {
            var modPepIds = new int[nexp][];
            var charges = new int[nexp][];
            var intensities = new double[nexp][];
            float[][][] multIntensities = null;
            if (hasMultipleIntensities)
            {
                multIntensities = new float[nexp][][];
            }

            var fileInds = new int[nexp][];
            var hasMsms = new bool[nexp][];
            var isoPeptideNs = new double[nexp];
            var peptideNs = new double[nexp];
            for (var i = 0; i < nexp; i++)
            {
                var outp = GetProteinInfo(proteinGroup, pqd,
                    rawFileIndices[i], mInd, norm,
                    peptideMap, fileIndices, multiplicity, quantMode, useCounterparts,
                    restrictProteinQuantification, filter, hasMultipleIntensities);
                isoPeptideNs[i] = outp.intensity;
                modPepIds[i] = outp.modPepIds;
                charges[i] = outp.charges;
                intensities[i] = outp.intensities;
                var outpMult = outp.multIntensities;
                fileInds[i] = outp.fileInds;
                hasMsms[i] = outp.hasMsms;
                peptideNs[i] = outp.pep;
                if (hasMultipleIntensities)
                {
                    multIntensities[i] = outpMult;
                }
            }

            return (modPepIds, charges, intensities, multIntensities, fileInds, hasMsms, isoPeptideNs,
                (peptideNs));
        }

        /// <summary>
        /// Same normalization and max-or-sum combination as CalcIntensity, for plain double
        /// intensities. An empty input returns 0, and the first file position always has factor 1.
        /// </summary>
        internal static double CalcNormalizedIntensity(double[] intensities, int[] fileIndices,
            double[] norm, bool prefracMaxIntensity)
        {
            var inten = 0.0;
            for (var i = 0; i < intensities.Length; i++)
            {
                var intensity = intensities[i];
                var ind = fileIndices[i];
                var normCoeff = 0.0;
                if (ind > 0)
                {
                    normCoeff = norm[ind - 1];
                }

                var current = Math.Exp(normCoeff) * intensity;
                if (prefracMaxIntensity)
                {
                    if (current > inten)
                    {
                        inten = current;
                    }
                }
                else
                {
                    inten += current;
                }
            }

            return inten;
        }

        /// <summary>
        /// Combines the median of the shared-feature ratios with a total-intensity ratio that also
        /// includes unique features. Without stabilize, or when one of the two estimates is NaN, a
        /// single estimate is returned. Otherwise the blend depends on frac, the larger side's
        /// total feature count divided by the shared count. Below 2.5 the median is used, above 5
        /// the total ratio, and in between the two are interpolated in log space.
        /// </summary>
        private static double FitRatio(double[] intensj, double[] intensk, double[] intensjU, double[] intenskU,
            bool stabilize, bool weighted)
        {
            var ratio = weighted ? MedianRatioWeighted(intensj, intensk) : MedianRatio(intensj, intensk);
            if (!stabilize)
            {
                return ratio;
            }

            var ratio2 = GetProtRatio(intensj, intensk, intensjU, intenskU);
            if (double.IsNaN(ratio))
            {
                return ratio2;
            }

            if (double.IsNaN(ratio2))
            {
                return ratio;
            }

            // setj is the number of shared features, which is the same on both sides, because the
            // j and k arrays come from the same paired groups.
            var setj = intensj.Length;
            var totalNum = Math.Max(intensj.Length + intensjU.Length, intensk.Length + intenskU.Length);
            if (setj == totalNum)
            {
                return ratio;
            }

            // Example: 4 shared features and totalNum 14 give frac 3.5 and w 0.4, so the result is
            // exp(0.4 ln ratio2 + 0.6 ln ratio). With totalNum 10, frac is 2.5 and the median
            // alone is returned.
            var frac = (double) totalNum / setj;
            if (frac < 2.5)
            {
                return ratio;
            }

            if (frac > 5)
            {
                return ratio2;
            }

            var w = (frac - 2.5) / 2.5;
            ratio = Math.Log(ratio);
            ratio2 = Math.Log(ratio2);
            var output = ratio2 * w + ratio * (1 - w);
            return Math.Exp(output);
        }

        /// <summary>
        /// The median of per-feature log ratios is weighted by (i1 + i2)^0.4, so brighter features
        /// count more but less than in proportion. Zero intensities would give infinite logs;
        /// GetIsoEvidenceInfo and the triplet path exclude them.
        /// </summary>
        private static double MedianRatioWeighted(double[] i1, double[] i2)
        {
            var power = 0.4;
            var lfqs = new double[i1.Length];
            var weights = new double[i1.Length];
            for (var i = 0; i < i1.Length; i++)
            {
                lfqs[i] = Math.Log(i1[i]) - Math.Log(i2[i]);
                weights[i] = Math.Pow(i1[i] + i2[i], power);
            }

            var mainLfq = lfqs.WeightedMedian(weights);
            return Math.Exp(mainLfq);
        }

        /// <summary>
        /// Returns exp of the plain median of the per-feature log ratios; it stays in ratio space
        /// so that FitRatio can compare it with the total-intensity ratio.
        /// </summary>
        private static double MedianRatio(double[] i1, double[] i2)
        {
            var lfqs = new double[i1.Length];
            for (var i = 0; i < i1.Length; i++)
            {
                lfqs[i] = Math.Log(i1[i]) - Math.Log(i2[i]);
            }

            var mainLfq = lfqs.Median();
            return Math.Exp(mainLfq);
        }

        /// <summary>
        /// Ratio of total intensities, including unique features; any result that is not strictly
        /// positive and finite becomes NaN. Example: sums 30 and 10 give 3, while 0 over 10, and 0
        /// over 0, give NaN.
        /// </summary>
        private static double GetProtRatio(IEnumerable<double> i1, IEnumerable<double> i2, IEnumerable<double> i1U,
            IEnumerable<double> i2U)
        {
            var prot = (i1.Sum() + i1U.Sum()) / (i2.Sum() + i2U.Sum());
            return prot is > 0.0 and not double.PositiveInfinity ? prot : double.NaN;
        }

        /// <summary>
        /// Log ratio of experiment j over experiment k for one protein and channel. If fewer than
        /// minPeptides keys are shared, it returns NaN, and that pair then has no value in the
        /// ratio matrix. Each shared or unique group is first reduced to one normalized intensity;
        /// the ratio is then fitted without weighting.
        /// </summary>
        private static double CalcLogRatio(double[] intInj, int[] fileIndInj,bool[] hasMsmsj, int[] modPepIdsj, int[] chargesj,
            double[] intInk, int[] fileIndInk, bool[] hasMsmsk, int[] modPepIdsk, int[] chargesk, double[] norm, int minPeptides,
            bool prefracMaxIntensity, bool stabilize, bool requireMsms)
        {
            var r = GetCommonIntensities(intInj, fileIndInj, hasMsmsj,
                modPepIdsj, chargesj, intInk, fileIndInk, hasMsmsk, modPepIdsk,
                chargesk, requireMsms);
            var nCommon = r.count;
            var intensj = r.i1;
            var fileIndj = r.f1;
            var intensk = r.i2;
            var fileIndk = r.f2;
            var peptideUniqueIntensj = r.i3;
            var peptideUniqueFileIndj = r.f3;
            var peptideUniqueIntensk = r.rest.i4;
            var peptideUniqueFileIndk = r.rest.f4;
            if (nCommon < minPeptides)
            {
                return double.NaN;
            }

            var i1 = new double[intensj.Length];
            var i2 = new double[intensj.Length];
            for (var j = 0; j < i1.Length; j++)
            {
                i1[j] = CalcNormalizedIntensity(intensj[j], fileIndj[j], norm, prefracMaxIntensity);
                i2[j] = CalcNormalizedIntensity(intensk[j], fileIndk[j], norm, prefracMaxIntensity);
            }

            var i1U = new double[peptideUniqueIntensj.Length];
            for (var j = 0; j < i1U.Length; j++)
            {
                i1U[j] = CalcNormalizedIntensity(peptideUniqueIntensj[j], peptideUniqueFileIndj[j], norm,
                    prefracMaxIntensity);
            }

            var i2U = new double[peptideUniqueIntensk.Length];
            for (var j = 0; j < i2U.Length; j++)
            {
                i2U[j] = CalcNormalizedIntensity(peptideUniqueIntensk[j], peptideUniqueFileIndk[j],
                    norm,
                    prefracMaxIntensity);
            }

            double ratio = FitRatio(i1, i2, i1U, i2U, stabilize, false);
            if (double.IsNaN(ratio))
            {
                return double.NaN;
            }

            return Math.Log(ratio);
        }

        /// <summary>
        /// Multi-intensity variant of CalcLogRatio: features are paired per channel triplet, and
        /// the weighted median can be chosen. The NaN and minPeptides rules are the same as in the
        /// single-intensity version.
        /// </summary>
        private static double CalcLogRatio(float[][] intInj, int[] fileIndInj,
            int[] modPepIdsj,
            int[] chargesj, float[][] intInk, int[] fileIndInk, int[] modPepIdsk, int[] chargesk, double[] norm,
            int minPeptides,
            bool prefracMaxIntensity, bool stabilize, bool weighted)
        {
            var (nCommon, intensj, fileIndj, intensk, fileIndk, peptideUniqueIntensj,
                    peptideUniqueFileIndj, rest) =
                GetCommonIntensities(intInj, fileIndInj, modPepIdsj, chargesj, intInk,
                    fileIndInk,
                    modPepIdsk,
                    chargesk);
            var peptideUniqueIntensk = rest.i4;
            var peptideUniqueFileIndk = rest.f4;
            if (nCommon < minPeptides)
            {
                return double.NaN;
            }

            var i1 = new double[intensj.Length];
            var i2 = new double[intensj.Length];
            for (var j = 0; j < i1.Length; j++)
            {
                i1[j] = CalcNormalizedIntensity(intensj[j].ToDoubles(), fileIndj[j], norm, prefracMaxIntensity);
                i2[j] = CalcNormalizedIntensity(intensk[j].ToDoubles(), fileIndk[j], norm, prefracMaxIntensity);
            }

            var i1U = new double[peptideUniqueIntensj.Length];
            for (var j = 0; j < i1U.Length; j++)
            {
                i1U[j] = CalcNormalizedIntensity(peptideUniqueIntensj[j], peptideUniqueFileIndj[j], norm,
                    prefracMaxIntensity);
            }

            var i2U = new double[peptideUniqueIntensk.Length];
            for (var j = 0; j < i2U.Length; j++)
            {
                i2U[j] = CalcNormalizedIntensity(peptideUniqueIntensk[j], peptideUniqueFileIndk[j],
                    norm,
                    prefracMaxIntensity);
            }

            double ratio = FitRatio(i1, i2, i1U, i2U, stabilize, weighted);
            if (double.IsNaN(ratio))
            {
                return double.NaN;
            }

            return Math.Log(ratio);
        }

        /// <summary>
        /// Fills the lower triangle of the pairwise log-ratio matrix: row j has j entries, one for
        /// each k &lt; j. Example for three experiments: [[], [r10], [r20, r21]]. The cost grows
        /// with the square of the number of experiments.
        /// </summary>
        private static double[][] CalcLogRatios(double[][] intensities, int[][] fileInds, bool[][] hasMsms,
            int[][] modPepIds, int[][] charges, double[] norm, int minPeptides, bool prefracMaxIntensity,
            bool stabilize, bool requireMsms)
        {
            var n = intensities.Length;
            var lratios = new double[n][];
            for (var j = 0; j < n; j++)
            {
                lratios[j] = new double[j];
                for (var k = 0; k < j; k++)
                {
                    lratios[j][k] = CalcLogRatio(intensities[j], fileInds[j], hasMsms[j], modPepIds[j], charges[j],
                        intensities[k],
                        fileInds[k], hasMsms[k], modPepIds[k], charges[k], norm, minPeptides,
                        prefracMaxIntensity,
                        stabilize, requireMsms);
                }
            }

            return lratios;
        }

        /// <summary>
        /// Lower-triangle matrix for multi-intensity features, with the same shape and meaning as
        /// the single-intensity overload.
        /// </summary>
        private static double[][] CalcLogRatios(float[][][] intensities, int[][] fileInds, int[][] modPepIds,
            int[][] charges, double[] norm, int minPeptides, bool prefracMaxIntensity,
            bool stabilize, bool weighted)
        {
            var n = intensities.Length;
            var lratios = new double[n][];
            for (var j = 0; j < n; j++)
            {
                lratios[j] = new double[j];
                for (var k = 0; k < j; k++)
                {
                    lratios[j][k] = CalcLogRatio(intensities[j], fileInds[j], modPepIds[j], charges[j], intensities[k],
                        fileInds[k], modPepIds[k], charges[k], norm, minPeptides, prefracMaxIntensity,
                        stabilize, weighted);
                }
            }

            return lratios;
        }

        /// <summary>
        /// Quantifies protein group i in channel silInd. It gathers per-experiment features
        /// (restricted to the top-N map when info is present), builds the pairwise log-ratio
        /// matrix, selects the block of experiments to quantify and writes the resulting row into
        /// result. exps must be in the same sorted order as rawFileIndices, because both are
        /// indexed by experiment position.
        /// </summary>
        private static void Calc(int i, IProteinQuantData pqd, HashSet<int>[] rawFileIndices, int silInd,
            IList<string> exps, double[] norm, int minRatioCount, LabelFreeQuantResult result, int[] fileIndices,
            int multiplicity, QuantMode quantMode, bool useCounterparts, bool restrictProteinQuantification,
            bool stabilize, bool requireMsms, LabelFreeQuantInfo info, bool hasMultipleIntensities, bool weighted)
        {
            var proteinGroup = pqd.GetProteinGroupAt(i);
            var filter = info?.GetMapAt(i);
            var peptideMap = proteinGroup.GetPeptideMap(pqd);
            var t = GetProteinInfo(proteinGroup, pqd,
                rawFileIndices, silInd, exps.Count, norm, peptideMap, fileIndices, multiplicity, quantMode,
                useCounterparts, restrictProteinQuantification, filter, hasMultipleIntensities);
            var modPepIds = t.modPeps;
            var charges = t.charges;
            var intensities = t.intenssities;
            var multIntensities = t.multIntensities;
            var fileInds = t.fileInds;
            var hasMsms = t.hasMsms;
            var peptideNs = t.peptideNs;


            // The multi-intensity path takes the weighted flag, while the single-intensity path
            // takes requireMsms; neither path uses both flags.
            var lratios = hasMultipleIntensities
                ? CalcLogRatios(multIntensities, fileInds, modPepIds, charges, norm, minRatioCount,
                    prefracMaxIntensityConst, stabilize, weighted)
                : CalcLogRatios(intensities, fileInds, hasMsms, modPepIds, charges, norm, minRatioCount,
                    prefracMaxIntensityConst, stabilize, requireMsms);
            // t.rest holds the PEP product for each experiment and is used only to choose between
            // blocks of equal size; t.peptideNs, the per-experiment intensities, goes to the
            // result calculation.
            var block = GetQuantificationBlock(lratios, t.rest);
            var calcResultIntensitiesWeights =
                ProteinRatiosAndSignificance.CalcResultIntensitiesWeights(block, exps.Count, lratios, peptideNs);
            result.SetProteinGroupRow(calcResultIntensitiesWeights, i, silInd);
        }

        /// <summary>
        /// Chooses which experiments are quantified together, from the blocks found in the ratio
        /// matrix. A single largest block is returned directly. Among several blocks of the top
        /// length, the product of the peps values over each block's members is computed. A chosen
        /// block with only one experiment becomes an empty array, because one experiment has no
        /// ratio.
        /// </summary>
        private static int[] GetQuantificationBlock(double[][] lratios, double[] peps)
        {
            var blocks = ProteinRatiosAndSignificance.GetBlocks(lratios);
            blocks = ProteinRatiosAndSignificance.GetLargestBlocks(blocks);
            if (blocks.Length == 1)
            {
                return blocks[0];
            }

            var lengths = new int[blocks.Length];
            for (var i = 0; i < blocks.Length; i++)
            {
                lengths[i] = blocks[i].Length;
            }

            var maxes = lengths.MaxInds();
            if (maxes.Length == 1)
            {
                var max = blocks[maxes[0]];
                return max.Length > 1 ? max : new int[0];
            }

            var ps = new double[maxes.Length];
            for (var i = 0; i < maxes.Length; i++)
            {
                ps[i] = peps.SubArray(blocks[maxes[i]]).Product();
            }

            var minInd = maxes[ps.MinInd()];
            var ret = blocks[maxes[minInd]];
            return ret.Length > 1 ? ret : new int[0];
        }

        /// <summary>
        /// Serializes one job's result to the given path; the path is a file name, not a folder,
        /// despite the parameter name.
        /// </summary>
        private static void WriteLabelFree(LabelFreeQuantResult result, string folder)
        {
            var writer = FileUtils.GetBinaryWriter(folder);
            result.Write(writer);
            writer.Close();
        }

        /// <summary>
        /// Returns the sorted members of x that also appear in fileInds. fileInds must be sorted
        /// for the BinarySearch to work; an empty x gives an empty array.
        /// </summary>
        internal static int[] Filter(HashSet<int> x, int[] fileInds)
        {
            var fileInds2 = new HashSet<int>();
            foreach (var i in x)
            {
                if (Array.BinarySearch(fileInds, i) >= 0)
                {
                    fileInds2.Add(i);
                }
            }

            var arr = fileInds2.ToArray();
            Array.Sort(arr);
            return arr;
        }

        /// <summary>
        /// Worker for protein groups istart through iend inclusive, across all channels. It reads
        /// the normalization coefficients for lfqInd, prepares per-experiment raw file sets and an
        /// all-NaN result, and optionally loads the top-N feature map and the prediction model. It
        /// then runs the classic or the model-based calculation for every row and writes the result
        /// to TmpLfqPrefix plus jobIndex, which CollectImpl later reads.
        /// </summary>
        public static void QuantifyImpl(int jobIndex, IProteinQuantData pqd, int istart, int iend, int lfqInd,
            int[] fileInds, int minRatioCount, string[] exps, QuantMode quantMode, bool useCounterparts,
            bool restrictProteinQuantification, bool stabilize, bool requireMsms,
            Func<string, HashSet<int>> getFileIndices, int multiplicity, int topNPeptides,
            bool hasMultipleIntensities, LfqMode mode, string combinedFolder,
            ProteinSet proteinSet, EnzymeCombination[] ec, HashSet<int>[] fileIndsEc, bool weighted)
        {
            var reader = FileUtils.GetBinaryReader(pqd.LfqNormPrefix + lfqInd);
            var norm = FileUtils.ReadDoubleArray(reader);
            reader.Close();
            var numRows = pqd.ProteinGroupCount;
            // Sorts a copy of the caller's array. Column order in the result follows this sorted
            // order.
            exps = (string[]) exps.Clone();
            Array.Sort(exps);
            // rawFileIndices[i] belongs to the sorted exps[i]; this pairing is what Calc and
            // Calc20 rely on.
            var rawFileIndices = new HashSet<int>[exps.Length];
            for (var i = 0; i < exps.Length; i++)
            {
                rawFileIndices[i] = getFileIndices(exps[i]);
            }

            var result = new LabelFreeQuantResult(exps, numRows, 0, multiplicity, norm);
            // Rows outside this job's slice stay NaN here; they are written as they are, and
            // CollectImpl merges only cells that are non-empty.
            result.InitNaN();
            LabelFreeQuantInfo info = null;
            // A positive topNPeptides makes the stored LfqInfo feature map restrict every protein
            // group's evidence. The file must already exist in pqd.Folder.
            if (topNPeptides > 0)
            {
                var reader2 = FileUtils.GetBinaryReader(pqd.Folder + Path.DirectorySeparatorChar + "LfqInfo");
                info = new LabelFreeQuantInfo(reader2);
                reader2.Close();
            }

            SequenceRegressionModel lfqPredict = null;
            var inEc = false;
            int[] file2Enzyme = null;

            if (mode == LfqMode.Lfq20)
            {
                var predictionFile = Path.Combine(combinedFolder, "lfqPredict");
                lfqPredict = MaxLfq20.ReadModel(predictionFile + ".pred", MaxLfq20.lfqPredictionType);
                inEc = MaxLfq20.lfqIncludeEnzymes;
                // Enzyme information is used only when at least two enzyme combinations are given;
                // null or a single combination turns it off.
                if (ec is not {Length: >= 2})
                {
                    inEc = false;
                }

                if (inEc)
                {
                    // Each experiment is assigned the enzyme index of whichever raw file its set
                    // enumerates first. Every such file must appear in fileIndsEc, or the
                    // dictionary lookup throws.
                    var dict = GetFile2Enzyme(fileIndsEc);
                    file2Enzyme = new int[exps.Length];
                    for (var i = 0; i < file2Enzyme.Length; i++)
                    {
                        var ints = getFileIndices(exps[i]);
                        var a = ints.First();
                        file2Enzyme[i] = dict[a];
                    }
                }
            }

            // The outer loop runs over channels and the inner one over rows, so each protein group
            // gets one SetProteinGroupRow call per channel.
            for (var j = 0; j < multiplicity; j++)
            {
                for (var i = istart; i <= iend; i++)
                {
                    if (mode == LfqMode.Lfq)
                    {
                        Calc(i, pqd, rawFileIndices, j, exps, norm, minRatioCount, result, fileInds,
                            multiplicity, quantMode, useCounterparts, restrictProteinQuantification,
                            stabilize, requireMsms, info, hasMultipleIntensities, weighted);
                    }
                    else
                    {
                        MaxLfq20.Calc20(i, pqd, rawFileIndices, j, exps, norm, result, fileInds,
                            multiplicity, quantMode, useCounterparts, restrictProteinQuantification, info,
                            hasMultipleIntensities, lfqPredict, proteinSet, inEc, file2Enzyme, ec?.Length ?? 1);
                    }
                }
            }

            WriteLabelFree(result, pqd.TmpLfqPrefix + jobIndex);
        }

        /// <summary>
        /// Inverts the per-enzyme file sets into a map from raw file index to enzyme index.
        /// Dictionary.Add throws if a file appears under two enzymes, so the sets must be disjoint.
        /// </summary>
        private static Dictionary<int, int> GetFile2Enzyme(HashSet<int>[] fileIndsEc)
        {
            var result = new Dictionary<int, int>();
            for (var i = 0; i < fileIndsEc.Length; i++)
            {
                foreach (var t in fileIndsEc[i])
                {
                    result.Add(t, i);
                }
            }

            return result;
        }

        /// <summary>
        /// Maps a job index to a contiguous range of protein groups and runs QuantifyImpl with
        /// fixed settings: normalization index 0, razor mode, no counterparts, restricted
        /// quantification, stabilization on, no MS/MS requirement, one channel, no top-N filter,
        /// single intensities and no weighting.
        /// </summary>
        private static void Quantify(EvidenceInfo info, int jobIndex, ProteinQuantParams pqp)
        {
            var nFiles = info.globalFileIndex2EvidenceFileIndex.Count;
            var fileIndex = ArrayUtils.ConsecutiveInts(nFiles);
            var proteinGroupCount = info.ProteinGroupCount;
            var nthreads = pqp.nthreads;
            // When there are no more protein groups than threads, job i takes only group i. Jobs
            // at or beyond the group count return without writing a file, which matches the file
            // count of min(threads, groups) used in CollectImpl.
            if (proteinGroupCount <= nthreads)
            {
                if (jobIndex >= proteinGroupCount)
                {
                    return;
                }

                QuantifyImpl(jobIndex, info, jobIndex, jobIndex, 0, fileIndex, pqp.lfqMinRatioCount,
                    info.allGlobalExperimentValues, QuantMode.Razor, false, true, true,
                    false, exp =>
                    {
                        var ind = info.globalExpName2EvidenceFileIndex[exp];
                        var evidenceInfo = info.projectEvidence[ind];
                        var wasInternalMultiplication = exp.Contains(
                            ExpNameMultiplySeparator);
                        var endIndexOfExpName = exp.IndexOf(ExpNameMultiplySeparator,
                            StringComparison.InvariantCulture);
                        var trueName = wasInternalMultiplication
                            ? exp.Substring(endIndexOfExpName +
                                            ExpNameMultiplySeparator.Length)
                            : exp;
                        var experimentInd =
                            Array.BinarySearch(evidenceInfo.allExperimentValues, trueName);
                        return evidenceInfo.expInd2GlobalRawFileIndices[experimentInd];
                    }, 1, 0, false, pqp.lfqMode, pqp.outputFolder, null,
                    null,
                    null, false);
                return;
            }


            // Splits the groups proportionally with Math.Round, which rounds halves to even. For
            // 10 groups and 4 threads the ranges are 0-1, 2-4, 5-7 and 8-9; each job's start is
            // the previous job's end plus one, so no group is missed or counted twice.
            var istart = (int) Math.Round(jobIndex / (double) nthreads * proteinGroupCount);
            var iend = (int) Math.Round((jobIndex + 1) / (double) nthreads * proteinGroupCount) - 1;
            QuantifyImpl(jobIndex, info, istart, iend, 0, fileIndex, pqp.lfqMinRatioCount,
                info.allGlobalExperimentValues, QuantMode.Razor, false, true, true,
                false, exp =>
                {
                    var ind = info.globalExpName2EvidenceFileIndex[exp];
                    var evidenceInfo = info.projectEvidence[ind];
                    var wasInternalMultiplication = exp.Contains(
                        ExpNameMultiplySeparator);
                    var endIndexOfExpName = exp.IndexOf(ExpNameMultiplySeparator,
                        StringComparison.InvariantCulture);
                    var trueName = wasInternalMultiplication
                        ? exp.Substring(endIndexOfExpName +
                                        ExpNameMultiplySeparator.Length)
                        : exp;
                    var experimentInd =
                        Array.BinarySearch(evidenceInfo.allExperimentValues, trueName);
                    return evidenceInfo.expInd2GlobalRawFileIndices[experimentInd];
                }, 1, 0, false, pqp.lfqMode, pqp.outputFolder, null,
                null,
                null, false);
        }

        /// <summary>
        /// Merges the job outputs for normalization index 0 with fixed settings. Thread count is
        /// used as the file count, razor mode, restricted quantification, advanced ratios with a
        /// p-value threshold of 0.005, three modification columns, no restricted modifications, one
        /// LFQ group and one channel. With one channel, CollectImpl skips median adjustment and
        /// doublet ratios.
        /// </summary>
        private static void Collect(EvidenceInfo info, ProteinQuantParams pqp)
        {
            var nFiles = info.globalFileIndex2EvidenceFileIndex.Count;
            var lfqIndex = 0;
            CollectImpl(info, pqp.nthreads, lfqIndex, false, exp =>
                {
                    var ind = info.globalExpName2EvidenceFileIndex[exp];
                    var evidenceInfo = info.projectEvidence[ind];
                    var wasInternalMultiplication = exp.Contains(
                        ExpNameMultiplySeparator);
                    var endIndexOfExpName = exp.IndexOf(ExpNameMultiplySeparator,
                        StringComparison.InvariantCulture);
                    var trueName = wasInternalMultiplication
                        ? exp.Substring(endIndexOfExpName +
                                        ExpNameMultiplySeparator.Length)
                        : exp;
                    var experimentInd =
                        Array.BinarySearch(evidenceInfo.allExperimentValues, trueName);
                    return evidenceInfo.expInd2GlobalRawFileIndices[experimentInd];
                }, QuantMode.Razor, false, true, pqp.lfqMinRatioCount, true, 0.005,
                ArrayUtils.ConsecutiveInts(nFiles), 3,
                new string[0], exp =>
                {
                    var ind = info.globalExpName2EvidenceFileIndex[exp];
                    var evidenceInfo = info.projectEvidence[ind];
                    var wasInternalMultiplication = exp.Contains(
                        ExpNameMultiplySeparator);
                    var endIndexOfExpName = exp.IndexOf(ExpNameMultiplySeparator,
                        StringComparison.InvariantCulture);
                    var trueName = wasInternalMultiplication
                        ? exp.Substring(endIndexOfExpName +
                                        ExpNameMultiplySeparator.Length)
                        : exp;
                    var experimentInd =
                        Array.BinarySearch(evidenceInfo.allExperimentValues, trueName);
                    return evidenceInfo.expInd2GlobalRawFileIndices[experimentInd];
                }, i => info.globalFileIndex2GlobalExpName[i],
                1, 1);
        }
    }
}
