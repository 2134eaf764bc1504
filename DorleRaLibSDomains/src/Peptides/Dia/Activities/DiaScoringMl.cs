/*
 * Scores DIA library matches with a cross-validated XGBoost classifier that separates targets from
 * decoys, then turns the scores into q-values and posterior error probabilities and stores them on
 * the matches. GetMlData builds one feature vector and one label per match by walking each range's
 * processed data from range 0 upward and through its Matches in order. Every reader and writer
 * here walks the same order, so one per-file index names the same match in each of them. GlobalMl1
 * pools matches from all files of a parameter group, trains on a subset, predicts the remainder
 * and writes MlScore (and Pep when globalPep) per file. GlobalMl2 then reads those stored scores
 * back per file to set q-values, while RunMlPerFile does training, q-values and PEP inside one
 * file.
 */
using BaseLibS.Api;
using BaseLibS.Num;
using BaseLibS.Num.Vector;
using BaseLibS.Ms;
using BaseLibS.Param;
using BaseLibS.Util;
using DorleRaLibS.Domains.Peptides.Basic;
using DorleRaLibS.Domains.Peptides.Data;
using DorleRaLibS.Domains.Peptides.Dia.Data;
using DorleRaLibS.Domains.Peptides.Dia.Library;
using NumPluginBase;
using NumPluginXgboost;
using System;
using System.Collections.Generic;
using System.Linq;
using DorleRaLibS.Domains.Peptides.Dia.DataSimple;

namespace DorleRaLibS.Domains.Peptides.Dia.Activities
{
    public static class DiaScoringMl
    {
        /// <summary>
        /// When true, training keeps one match per peptide sequence, and the other matches of that
        /// sequence are scored by the fold model whose test group held the kept match.
        /// </summary>
        public static readonly bool sequenceUniqueMl = true;
        /// <summary>
        /// When true, PEP is fitted on the raw SecondScore instead of the classifier output.
        /// </summary>
        public static readonly bool useRawScoreForPep = false;
        /// <summary>
        /// These two flags decide whether the ion mobility error and the retention time error enter
        /// the feature vector as real values or as constant zeros.
        /// </summary>
        public static readonly bool useCcsErrorInMl = true;
        public static readonly bool useRtErrorInMl = true;
        /// <summary>
        /// Upper bound on the training set of one fold after class balancing; larger sets are cut
        /// down by a random subset.
        /// </summary>
        public static readonly int maxTrainInstances = 1000000;
        /// <summary>
        /// When true, the PEP model is fitted once on the pooled data in GlobalMl1 and written with
        /// the ML scores; when false, GlobalMl2 fits PEP per file.
        /// </summary>
        public static readonly bool globalPep = true;

        /// <summary>
        /// The switch is read from the group of file 0 only, and a run with DIA no-ML mode skips
        /// global scoring entirely; otherwise each parameter group is trained and scored
        /// independently.
        /// </summary>
        internal static void GlobalMl1(string mqparFile, int nthreads)
        {
            var mqpar = DorleRaParams.Read(mqparFile);
            var groupParams = mqpar.GetGroupParamsForFile(0);
            if (!groupParams.diaGlobalMl || mqpar.HasDiaNoMl) return;
            for (var i = 0; i < mqpar.groups.Length; i++)
            {
                GlobalMl1PerParameterGroup(nthreads, mqpar, i);
            }
        }

        /// <summary>
        /// Runs per file after the pooled step, since it reads MlScore values that GlobalMl1 has
        /// already stored on the matches. Only the labels and library indices come from GetMlData
        /// here; the features are built but not used.
        /// </summary>
        internal static void GlobalMl2(string mqparFile, int fileIndex)
        {
            var mqpar = DorleRaParams.Read(mqparFile);
            var groupParams = mqpar.GetGroupParamsForFile(fileIndex);
            if (!groupParams.diaGlobalMl || mqpar.HasDiaNoMl) return;
            var path = mqpar.RawFilePath(fileIndex);
            var basePath = DorleRaTasks.GetPosLayerBasePath(path);
            var ld = LibraryDia.ReadLibraryDia(basePath);
            GenericRun run = groupParams.lcmsRunType.IsTims ? (GenericRun)new TimsRun(path) : new Run(path);
            var nLibs = groupParams.GetDiaLibraryCount();
            var (x, y, libraryInds, scores, _) = GetMlData(ld, basePath, groupParams, run, nLibs > 1, useRawScoreForPep, false);
            // With one library, a null index list makes CalcQvalues rank all matches together
            // instead of splitting by library.
            if (nLibs == 1) libraryInds = null;
            var nranges = DiaRangeCombination.GetCount(run);
            var mlScores = ReadMlScores(ld, nranges, basePath);

            var qvalues = CalcQvalues(mlScores, y, libraryInds, nLibs);
            // With a global PEP, Pep was written together with the ML score, so only q-values
            // remain; otherwise PEP is fitted on this file's data alone.
            if (globalPep)
            {
                SetQvalues(ld, nranges, basePath, qvalues);
            }
            else
            {
                var peps = CalcPep(useRawScoreForPep ? scores : mlScores, y);
                SetQvaluesAndPep(ld, nranges, basePath, qvalues, peps);
            }
        }

        /// <summary>
        /// Returns the stored MlScore of every match in range order, so the array lines up with the
        /// labels from GetMlData for the same file.
        /// </summary>
        internal static double[] ReadMlScores(LibraryDia ld, int nranges, string rawFilePath)
        {
            var nMatches = ld.GetTotalMatchCount(nranges, rawFilePath);
            var scores = new double[nMatches];
            var index = 0;
            for (var rind = 0; rind < nranges; rind++)
            {
                var dd = ld.ReadDiaDataProcessed(rawFilePath, rind);
                var cands = dd.Matches;
                foreach (var m in cands)
                {
                    scores[index] = m.MlScore;
                    index++;
                }
            }
            return scores;
        }

        /// <summary>
        /// With libraryInds set, q-values are computed separately for each library, so one
        /// library's decoys do not affect another's FDR. Each library's subset is scored by
        /// CalcQvalues2 and scattered back to the original positions. Example: libraryInds [0,1,0]
        /// takes positions 0 and 2 for library 0 and position 1 for library 1. Library numbers must
        /// lie in 0..nLibs-1 or their matches keep a q-value of 0.
        /// </summary>
        internal static double[] CalcQvalues(double[] input, IList<int[]> y, IList<int> libraryInds, int nLibs)
        {
            double[] qvals;
            if (libraryInds != null)
            {
                qvals = new double[libraryInds.Count];
                for (int i = 0; i < nLibs; i++)
                {
                    var indsi = libraryInds.IndicesOf(i);
                    var qvals2 = CalcQvalues2(input.SubArray(indsi), y.SubArray(indsi));
                    for (int j = 0; j < indsi.Length; j++)
                    {
                        qvals[indsi[j]] = qvals2[j];
                    }
                }
            }
            else
            {
                qvals = CalcQvalues2(input, y);
            }
            return qvals;
        }

        /// <summary>
        /// Target-decoy q-values: after the reversal, matches are visited from the highest score
        /// down, and each gets the running ratio of decoys to targets seen so far. The backward
        /// pass then takes the running minimum from the bottom, so q-values never fall as the score
        /// drops. Example with ranked labels T,T,D,T: the ratios are 0, 0, 1/2, 1/3; the backward
        /// pass lowers 1/2 to 1/3, giving 0, 0, 1/3, 1/3. A decoy ranked above every target gives
        /// an infinite ratio, which the backward pass lowers to the smallest q-value below it.
        /// </summary>
        private static double[] CalcQvalues2(double[] input, IList<int[]> y)
        {
            var inds = input.Order();
            Array.Reverse(inds);
            var qvals = new double[input.Length];
            double number = 0;
            double numberDecoy = 0;
            foreach (var ind in inds)
            {
                // Label 1 means decoy, as set in GetMlData.
                if (y[ind][0] == 1) numberDecoy++;
                else number++;
                qvals[ind] = numberDecoy / number;
            }
            var minVal = double.MaxValue;
            for (int i = inds.Length - 1; i >= 0; i--)
            {
                if (qvals[inds[i]] > minVal)
                {
                    qvals[inds[i]] = minVal;
                }
                minVal = Math.Min(minVal, qvals[inds[i]]);
            }
            return qvals;
        }

        /// <summary>
        /// Pools one parameter group across its files. Features are read in parallel, a subset of
        /// rows is chosen per file and then across files, and the pooled rows are normalised and
        /// scored by 5-fold cross-validation. If any file lost rows in the per-file selection,
        /// every match of every file is rescored by ExtendAndWriteMlScores; otherwise the pooled
        /// scores are written back in file order.
        /// </summary>
        internal static void GlobalMl1PerParameterGroup(int nthreads, DorleRaParams mqpar, int i)
        {
            var gp = mqpar.groups[i];
            var fileInds = mqpar.GetFileIndicesForGroup(i);
            // Splits a budget of two million rows evenly over the files, e.g. 3 files give 666667
            // rows each. GetIndices uses the budget only when sequenceUniqueMl is off.
            var maxEntriesPerFile = (int)Math.Round(2000000 / (double)fileInds.Length);
            var inds = new int[fileInds.Length][];
            var xAll = new BaseVector[fileInds.Length][];
            var yAll = new int[fileInds.Length][][];
            double[][] scoresAll = null;
            if (useRawScoreForPep)
            {
                scoresAll = new double[fileInds.Length][];
            }
            string[][] sequencesAll = null;
            if (sequenceUniqueMl)
            {
                sequencesAll = new string[fileInds.Length][];
            }
            var shortened = new bool[fileInds.Length];
            // Uses up to 32 workers, and each worker writes only the slots at its own index, so
            // the shared arrays need no locking. They are read right after Start, which relies on
            // all workers having finished by then.
            var td = new ThreadDistributor(Math.Min(nthreads, 32), fileInds.Length, index => GetMlDataPerFile(fileInds[index], index, mqpar, gp, xAll, yAll, scoresAll, sequencesAll, inds, maxEntriesPerFile, shortened));
            td.Start();
            var xList = new List<BaseVector>();
            var yList = new List<int[]>();
            List<double> scores = null;
            if (useRawScoreForPep)
            {
                scores = new List<double>();
            }
            List<string> sequences = null;
            if (sequenceUniqueMl)
            {
                sequences = new List<string>();
            }
            // Removes sequences that repeat across files. Files are visited in a permutation from
            // a fixed seed, so the result is reproducible, and the first file in that order to
            // hold a sequence keeps it. validInds are positions inside inds[ind], so the subset
            // keeps that file's sorted row order.
            if (sequenceUniqueMl)
            {
                var allSeqs = new HashSet<string>();
                var rand = new Random2(7);
                var permu = rand.NextPermutation(fileInds.Length);
                foreach (var ind in permu)
                {
                    var validInds = new List<int>();
                    for (int j = 0; j < inds[ind].Length; j++)
                    {
                        var sj = sequencesAll[ind][inds[ind][j]];
                        if (!allSeqs.Contains(sj))
                        {
                            validInds.Add(j);
                            allSeqs.Add(sj);
                        }
                    }
                    inds[ind] = inds[ind].SubArray(validInds);
                }
            }
            // Flattens the kept rows file by file. This order is the one the scoring steps below
            // expect when they walk values with a running index.
            for (var j = 0; j < fileInds.Length; j++)
            {
                foreach (var ind in inds[j])
                {
                    xList.Add(xAll[j][ind]);
                    yList.Add(yAll[j][ind]);
                    if (useRawScoreForPep)
                    {
                        scores.Add(scoresAll[j][ind]);
                    }
                    if (sequenceUniqueMl)
                    {
                        sequences.Add(sequencesAll[j][ind]);
                    }
                }
            }
            // Normalisation constants are kept so that rows left out of training can be scaled the
            // same way before prediction.
            var x = Normalize(xList, out var minVals, out var maxVals);
            var values = CalcMlScores(x, yList, nthreads, out var models, out var index2TestGroup, gp);
            // shortened is set in GetMlDataPerFile whenever the per-file selection dropped rows;
            // those dropped rows have no score yet and must be predicted.
            if (shortened.Or())
            {
                Dictionary<string, int> seq2TestGroup = null;
                if (sequenceUniqueMl)
                {
                    // Each sequence appears only once among the pooled rows, so Add cannot meet a
                    // duplicate key. The map gives each sequence's fold, which selects the model
                    // used for the other matches of that sequence.
                    seq2TestGroup = new Dictionary<string, int>();
                    for (int j = 0; j < sequences.Count; j++)
                    {
                        seq2TestGroup.Add(sequences[j], index2TestGroup[j]);
                    }
                }
                BayesianInversion1D pepModel = null;
                if (globalPep)
                {
                    // Only the model is fitted here, because PEP must also be evaluated for
                    // predicted rows that are not in values.
                    pepModel = CalcPepModel(useRawScoreForPep ? scores.ToArray() : values, yList);
                }
                ExtendAndWriteMlScores(fileInds, values, inds, models, minVals, maxVals, mqpar, gp, pepModel, seq2TestGroup);
            }
            else
            {
                double[] peps = null;
                if (globalPep)
                {
                    peps = CalcPep2(useRawScoreForPep ? scores.ToArray() : values, yList);
                }
                // count runs on across files, so each file takes the next block of values in the
                // pooled order.
                long count = 0;
                foreach (var fileInd in fileInds)
                {
                    WriteMlScores(ref count, values, peps, gp, mqpar, fileInd);
                }
            }
        }

        private static double[] CalcMlScores(IList<BaseVector> x, IList<int[]> y, int nthreads, out ClassificationModel[] models, out Dictionary<int, int> index2TestGroup, GroupParams gp)
        {
            var (cme, param) = GetClassifier(gp);
            return CrossValidation(x, y, cme, param, nthreads, out models, out index2TestGroup);
        }

        /// <summary>
        /// Five folds: the model for fold i is trained on the other four folds and predicts fold i,
        /// so every row is scored by a model that never saw it. Each worker creates its own
        /// generator from seed 7, so the sampling does not depend on thread scheduling. Only the
        /// first component of PredictStrength is kept as the score.
        /// </summary>
        private static double[] CrossValidation(IList<BaseVector> x, IList<int[]> y, ClassificationMethod cme, Parameters param, int nthreads, out ClassificationModel[] models, out Dictionary<int, int> index2TestGroup)
        {
            const int foldNumber = 5;
            var nfoldSubGroups = NumPluginUtils.GetNfoldSubGroups(x.Count, foldNumber, out index2TestGroup);
            var result = new double[x.Count][];
            var models1 = new ClassificationModel[foldNumber];
            var min = Math.Min(nthreads, foldNumber);
            var td = new ThreadDistributor(min, foldNumber, i =>
            {
                var nfolds = nfoldSubGroups[i];
                // Joins the index lists of all folds except fold i into the training indices.
                var inds = ArrayUtils.RemoveAtIndex(nfoldSubGroups, i).Concat();
                var trainX = x.SubArray(inds);
                var trainY = y.SubArray(inds);
                var rand = new Random2(7);
                (trainX, trainY) = FilterEqualGroupSizes(trainX, trainY, rand);
                if (trainX.Length > maxTrainInstances)
                {
                    (trainX, trainY) = FilterSize(trainX, trainY, maxTrainInstances, rand);
                }
                // Two classes, matching the 0/1 labels; models1[i] is stored so later predictions
                // can choose a fold's model.
                var model = cme.Train(trainX, trainY, 2, param, 1);
                foreach (var ind in nfolds)
                {
                    result[ind] = model.PredictStrength(x[ind]);
                }
                models1[i] = model;
            });
            td.Start();
            var doubleResult = new double[x.Count];
            for (int i = 0; i < doubleResult.Length; i++)
            {
                doubleResult[i] = result[i][0];
            }
            models = models1;
            return doubleResult;
        }

        /// <summary>
        /// Keeps the first len indices of a random permutation, so the output order is random, not
        /// the input order.
        /// </summary>
        private static (BaseVector[], int[][]) FilterSize(BaseVector[] trainX, int[][] trainY, int len, Random2 rand)
        {
            var inds = rand.NextPermutation(trainX.Length).SubArray(len);
            return (trainX.SubArray(inds), trainY.SubArray(inds));
        }

        /// <summary>
        /// Downsamples every label group to the size of the smallest one, e.g. 600 targets and 400
        /// decoys become 400 of each. A group already at the minimum is kept whole, so a set with a
        /// single label is returned unchanged. The output lists one group's rows after the other's,
        /// following the dictionary's enumeration order.
        /// </summary>
        private static (BaseVector[], int[][]) FilterEqualGroupSizes(BaseVector[] x, int[][] y, Random2 rand)
        {
            var group2Inds = new Dictionary<int, List<int>>();
            for (int i = 0; i < x.Length; i++)
            {
                var group = y[i][0];
                if (!group2Inds.ContainsKey(group)) group2Inds.Add(group, new List<int>());
                group2Inds[group].Add(i);
            }
            var minCount = int.MaxValue;
            foreach (var inds in group2Inds.Values)
            {
                minCount = Math.Min(minCount, inds.Count);
            }
            var newInds = new List<int>();
            foreach (var inds in group2Inds.Values)
            {
                if (inds.Count == minCount) newInds.AddRange(inds);
                else
                {
                    var permu = rand.NextPermutation(inds.Count);
                    permu = permu.SubArray(minCount);
                    newInds.AddRange(inds.SubArray(permu));
                }
            }
            return (x.SubArray(newInds), y.SubArray(newInds));
        }

        /// <summary>
        /// Copies the group's XGBoost settings into the plugin parameters by name; each string must
        /// match a parameter name the classifier defines, or GetParam cannot find it.
        /// </summary>
        private static (ClassificationMethod, Parameters) GetClassifier(GroupParams gp)
        {
            ClassificationMethod cme = new XgboostClassification();
            var param = cme.Parameters;
            param.GetParam<double>("Base score").Value = gp.diaXgBoostBaseScore;
            param.GetParam<int>("Learning objective").Value = gp.DiaXgBoostLearningObjective;
            param.GetParam<int>("Min child weight").Value = gp.diaXgBoostMinChildWeight;
            param.GetParam<int>("Maximum tree depth").Value = gp.diaXgBoostMaximumTreeDepth;
            param.GetParam<double>("Sub Sample").Value = gp.diaXgBoostSubSample;
            param.GetParam<int>("Estimators").Value = gp.diaXgBoostEstimators;
            param.GetParam<double>("Gamma").Value = gp.diaXgBoostGamma;
            param.GetParam<int>("Max delta step").Value = gp.diaXgBoostMaxDeltaStep;
            return (cme, param);
        }

        /// <summary>
        /// Feature 0 of each vector, which GetMlData fills with SecondScore; on normalised vectors
        /// this is the scaled value.
        /// </summary>
        internal static double[] ExtractSecondScores(BaseVector[] x)
        {
            var scores = new double[x.Length];
            for (int i = 0; i < x.Length; i++)
            {
                scores[i] = x[i][0];
            }
            return scores;
        }

        /// <summary>
        /// Fits the PEP model on every row, with true marking a target (label 0), and evaluates it
        /// at each row's own score.
        /// </summary>
        private static double[] CalcPep(double[] scores, IList<int[]> y)
        {
            var classification = new bool[y.Count];
            for (int i = 0; i < classification.Length; i++)
            {
                classification[i] = y[i][0] == 0;
            }
            var min = new BayesianInversion1D(scores, classification);
            var peps = new double[classification.Length];
            for (int i = 0; i < peps.Length; i++)
            {
                peps[i] = min.GetValue(scores[i]);
            }
            return peps;
        }

        /// <summary>
        /// Like CalcPep, but the model comes from CalcPepModel, which may fit on a sample of the
        /// rows; the PEP is still evaluated for every row.
        /// </summary>
        private static double[] CalcPep2(double[] mlScores, List<int[]> y)
        {
            var min = CalcPepModel(mlScores, y);
            var peps = new double[mlScores.Length];
            for (int i = 0; i < peps.Length; i++)
            {
                peps[i] = min.GetValue(mlScores[i]);
            }
            return peps;
        }

        /// <summary>
        /// Fits PEP on the rows chosen by GetIndices2, with true again marking targets.
        /// </summary>
        private static BayesianInversion1D CalcPepModel(double[] scores, IList<int[]> y)
        {
            var inds = GetIndices2(scores.Length);
            var classification2 = new bool[inds.Length];
            for (var i = 0; i < classification2.Length; i++)
            {
                var ind = inds[i];
                classification2[i] = y[ind][0] == 0;
            }
            var min2 = new BayesianInversion1D(scores.SubArray(inds), classification2);
            return min2;
        }

        /// <summary>
        /// Returns all indices up to eight million rows; above that it takes eight million from a
        /// permutation with a fixed seed, so the sample is reproducible.
        /// </summary>
        private static int[] GetIndices2(int count)
        {
            if (count <= 8000000)
            {
                return ArrayUtils.ConsecutiveInts(0, count);
            }
            var rand = new Random2(7);
            return rand.NextPermutation(count).SubArray(8000000);
        }

        /// <summary>
        /// Single-file pipeline. In no-ML mode the raw SecondScore serves as the ML score, which is
        /// why scores are requested in that case too. Otherwise it trains on one match per
        /// sequence, predicts the rest with ExtendScores, and derives q-values and PEP from the
        /// full score array before writing all three.
        /// </summary>
        internal static void RunMlPerFile(GroupParams gp, DorleRaParams mqpar, int fileIndex, int nthreads)
        {
            var path = mqpar.RawFilePath(fileIndex);
            var basePath = DorleRaTasks.GetPosLayerBasePath(path);
            var ld = LibraryDia.ReadLibraryDia(basePath);
            GenericRun run = gp.lcmsRunType.IsTims ? (GenericRun)new TimsRun(path) : new Run(path);
            var nLibs = gp.GetDiaLibraryCount();
            var (xRaw, y, libraryInds, scores, sequences) = GetMlData(ld, basePath, gp, run, nLibs > 1, useRawScoreForPep || mqpar.HasDiaNoMl, sequenceUniqueMl);
            // The normalisation constants are discarded here because x already holds every match
            // of the file, so no later scaling is needed.
            var x = Normalize(xRaw, out var _, out var _);
            if (nLibs == 1) libraryInds = null;
            var validInds = sequenceUniqueMl ? GetValidInds(sequences) : null;
            ClassificationModel[] models = null;
            Dictionary<int, int> index2TestGroup = null;
            // index2TestGroup refers to positions inside the validInds subset, not to original
            // match positions.
            var mlScores = mqpar.HasDiaNoMl ? scores : CalcMlScores(validInds != null ? x.SubArray(validInds) : x, validInds != null ? y.SubArray(validInds) : y, nthreads, out models, out index2TestGroup, gp);
            if (sequenceUniqueMl && !mqpar.HasDiaNoMl)
            {
                var seq2Ind = new Dictionary<string, int>();
                // Converts subset positions back to sequences: i indexes validInds, and
                // validInds[i] is the original match position.
                for (int i = 0; i < validInds.Length; i++)
                {
                    seq2Ind.Add(sequences[validInds[i]], index2TestGroup[i]);
                }
                mlScores = ExtendScores(mlScores, validInds, models, x, seq2Ind, sequences);
            }
            var qvalues = CalcQvalues(mlScores, y, libraryInds, nLibs);
            var peps = CalcPep(useRawScoreForPep ? scores : mlScores, y);
            var nranges = DiaRangeCombination.GetCount(run);
            SetQvaluesMlScoresAndPep(ld, nranges, basePath, mlScores, qvalues, peps);
        }

        /// <summary>
        /// Walks each file's matches again in GetMlData order. Rows that were in training take the
        /// next pooled score; the others are scaled with the stored training min and max and
        /// predicted by the fold model of their sequence, or by a random fold model when
        /// sequenceUniqueMl is off. scoreIndex continues across files because the pooled scores
        /// were flattened file by file. Each file is then written in full with its PEP values.
        /// </summary>
        private static void ExtendAndWriteMlScores(int[] fileInds, double[] mlScores, int[][] inds, ClassificationModel[] models, double[] minNorm, double[] maxNorm, 
            DorleRaParams mqpar, GroupParams gp, BayesianInversion1D pepModel, Dictionary<string, int> seq2TestGroup)
        {
            long scoreIndex = 0;
            var rand = new Random2(7);
            for (var i = 0; i < fileInds.Length; i++)
            {
                var scoreList = new List<double>();
                List<double> pepList = null;
                if (globalPep) pepList = new List<double>();
                var indsSub = inds[i];
                var fileInd = fileInds[i];
                var (x, _, _, scores, sequences) = GetMlData(gp, mqpar, fileInd, useRawScoreForPep, sequenceUniqueMl);
                for (int j = 0; j < x.Length; j++)
                {
                    // indsSub is sorted, which BinarySearch needs; the sorting is done in
                    // GetIndices.
                    if (Array.BinarySearch(indsSub, j) >= 0)
                    {
                        var score = mlScores[scoreIndex];
                        scoreList.Add(score);
                        if (globalPep)
                        {
                            pepList.Add(pepModel.GetValue(useRawScoreForPep ? scores[j] : score));
                        }
                        scoreIndex++;
                    }
                    else
                    {
                        var norm = x[j];
                        for (var k = 0; k < minNorm.Length; k++)
                        {
                            // Same scaling as Normalize, using the stored constants; a constant
                            // training column was stored as 0 and 1, so the value passes through
                            // unchanged. NaN features stay NaN.
                            norm[k] = (norm[k] - minNorm[k]) / (maxNorm[k] - minNorm[k]);
                        }
                        // In the sequence-unique mode every sequence of the file must appear in
                        // seq2TestGroup, or the lookup throws.
                        var modelInd = sequenceUniqueMl ? seq2TestGroup[sequences[j]] : rand.Next(models.Length);

                        var mlScore = models[modelInd].PredictStrength(norm)[0];
                        scoreList.Add(mlScore);
                        if (globalPep)
                        {
                            pepList.Add(pepModel.GetValue(useRawScoreForPep ? scores[j] : mlScore));
                        }

                    }
                }
                var path = mqpar.RawFilePath(fileInd);
                var basePath = DorleRaTasks.GetPosLayerBasePath(path);
                var ld = LibraryDia.ReadLibraryDia(basePath);
                GenericRun run = gp.lcmsRunType.IsTims ? (GenericRun)new TimsRun(path) : new Run(path);
                var nranges = DiaRangeCombination.GetCount(run);
                WriteMlScores(ld, nranges, basePath, scoreList, pepList);
            }
        }

        /// <summary>
        /// Opens the file's library and run and builds its feature data; a convenience form of the
        /// main GetMlData overload.
        /// </summary>
        private static (BaseVector[], int[][], int[], double[], string[]) GetMlData(GroupParams gp, DorleRaParams mqpar, int fileIndex, bool getScores, bool getSequences)
        {
            var path = mqpar.RawFilePath(fileIndex);
            var basePath = DorleRaTasks.GetPosLayerBasePath(path);
            var ld = LibraryDia.ReadLibraryDia(basePath);
            var run = gp.lcmsRunType.IsTims ? (GenericRun)new TimsRun(path) : new Run(path);
            var nLibs = gp.GetDiaLibraryCount();
            return GetMlData(ld, basePath, gp, run, nLibs > 1, getScores, getSequences);
        }

        /// <summary>
        /// Worker body for one file: stores its features, labels and optional scores and sequences
        /// in slot index, then chooses which rows enter training. The generator seed is the slot
        /// index, so the choice is reproducible per file.
        /// </summary>
        private static void GetMlDataPerFile(int fileInd, int index, DorleRaParams mqpar, GroupParams gp, BaseVector[][] xAll, int[][][] yAll, double[][] scoresAll, string[][] sequencesAll, int[][] inds, int maxEntriesPerFile, bool[] shortened)
        {
            var rand = new Random2(index);
            var (x, y, _, scores, sequences) = GetMlData(gp, mqpar, fileInd, useRawScoreForPep, sequenceUniqueMl);
            xAll[index] = x;
            yAll[index] = y;
            if (useRawScoreForPep)
            {
                scoresAll[index] = scores;
            }
            if (sequenceUniqueMl)
            {
                sequencesAll[index] = sequences;
            }
            inds[index] = GetIndices(maxEntriesPerFile, y.Length, rand, sequences);
            if (inds[index].Length < xAll[index].Length)
            {
                shortened[index] = true;
            }
        }

        /// <summary>
        /// Sequence-unique mode keeps one randomly chosen match per distinct sequence and ignores
        /// maxEntriesPerFile. Otherwise all rows are kept up to the budget, or a random subset of
        /// that size above it. Both results are sorted so callers can use BinarySearch and keep
        /// file order.
        /// </summary>
        private static int[] GetIndices(int maxEntriesPerFile, int n, Random2 rand, string[] sequences)
        {
            if (sequenceUniqueMl)
            {
                var permu = rand.NextPermutation(sequences.Length);
                var allSequences = new HashSet<string>();
                var indList = new List<int>();
                foreach (var ind in permu)
                {
                    var seq = sequences[ind];
                    if (!allSequences.Contains(seq))
                    {
                        indList.Add(ind);
                        allSequences.Add(seq);
                    }
                }
                indList.Sort();
                return indList.ToArray();
            }
            if (n <= maxEntriesPerFile)
            {
                return ArrayUtils.ConsecutiveInts(n);
            }
            else
            {
                var inds = rand.NextPermutation(n).SubArray(maxEntriesPerFile);
                Array.Sort(inds);
                return inds;
            }
        }

        /// <summary>
        /// Opens the file's library and run to get the range count, then writes the next block of
        /// pooled scores to that file.
        /// </summary>
        private static void WriteMlScores(ref long c, double[] mlScores, double[] peps, GroupParams gp, DorleRaParams mqpar, int fileIndex)
        {
            var path = mqpar.RawFilePath(fileIndex);
            var basePath = DorleRaTasks.GetPosLayerBasePath(path);
            var ld = LibraryDia.ReadLibraryDia(basePath);
            GenericRun run = gp.lcmsRunType.IsTims ? (GenericRun)new TimsRun(path) : new Run(path);
            var nranges = DiaRangeCombination.GetCount(run);
            WriteMlScores(ld, ref c, nranges, basePath, mlScores, peps);
        }

        /// <summary>
        /// Writes list entries in match order starting at 0, then saves each range back; the lists
        /// must hold exactly one entry per match of the file.
        /// </summary>
        internal static void WriteMlScores(LibraryDia ld, int nranges, string path, List<double> mlScores, List<double> peps)
        {
            var index = 0;
            for (var i = 0; i < nranges; i++)
            {
                var dd = ld.ReadDiaDataProcessed(path, i);
                var matches = dd.Matches;
                foreach (var m in matches)
                {
                    m.MlScore = (float)mlScores[index];
                    if (globalPep)
                    {
                        m.Pep = (float)peps[index];
                    }
                    index++;
                }
                LibraryDia.WriteDiaData(dd, path, i);
            }
        }

        /// <summary>
        /// Like the list form, but reads from position c onward and leaves c after the last match,
        /// so consecutive calls for several files consume one pooled array in order.
        /// </summary>
        internal static void WriteMlScores(LibraryDia ld, ref long c, int nranges, string path, double[] mlScores, double[] peps)
        {
            for (var i = 0; i < nranges; i++)
            {
                var dd = ld.ReadDiaDataProcessed(path, i);
                var matches = dd.Matches;
                foreach (var m in matches)
                {
                    m.MlScore = (float)mlScores[c];
                    if (globalPep)
                    {
                        m.Pep = (float)peps[c];
                    }
                    c++;
                }
                LibraryDia.WriteDiaData(dd, path, i);
            }
        }

        /// <summary>
        /// Rebuilds a full-length score array. validInds is sorted, so a match found by
        /// BinarySearch takes the next trained score in order. Any other match is predicted by the
        /// fold model of its sequence. Example: validInds [0,2] with 3 matches gives scores 0 and 2
        /// from mlScores and predicts match 1.
        /// </summary>
        private static double[] ExtendScores(double[] mlScores, int[] validInds, ClassificationModel[] models, BaseVector[] xNorm, Dictionary<string, int> seq2TestGroup, string[] sequences)
        {
            var allMlScores = new double[xNorm.Length];
            var count = 0;
            for (int j = 0; j < allMlScores.Length; j++)
            {
                var ind = Array.BinarySearch(validInds, j);
                if (ind >= 0)
                {
                    allMlScores[j] = mlScores[count];
                    count++;
                }
                else
                {
                    var mlInd = seq2TestGroup[sequences[j]];
                    allMlScores[j] = models[mlInd].PredictStrength(xNorm[j])[0];
                }
            }
            return allMlScores;
        }

        /// <summary>
        /// Chooses one random representative per sequence with a fixed seed and returns the
        /// positions sorted, as ExtendScores requires.
        /// </summary>
        private static int[] GetValidInds(string[] sequences)
        {
            var rand = new Random2(7);
            var permu = rand.NextPermutation(sequences.Length);
            var inds = new List<int>();
            var seqs = new HashSet<string>();
            foreach (var ind in permu)
            {
                var seq = sequences[ind];
                if (!seqs.Contains(seq))
                {
                    inds.Add(ind);
                    seqs.Add(seq);
                }
            }
            inds.Sort();
            return inds.ToArray();
        }

        /// <summary>
        /// Builds the feature matrix. Each vector holds 18 base features, then the library index
        /// when there are several libraries, then diaScoreN fragment scores, 4 precursor features,
        /// and 3 features per fragment slot. Example: diaScoreN 6 with one library gives 18 + 6 + 4
        /// + 18 = 46 columns. Training, normalisation constants and later predictions all depend on
        /// this order, so it must stay the same across calls.
        /// </summary>
        internal static (BaseVector[], int[][], int[], double[], string[]) GetMlData(LibraryDia ld, string rawFilePath, GroupParams gp, GenericRun run, bool multipleLibs, bool getScores, bool getSequences)
        {
            var nranges = DiaRangeCombination.GetCount(run);
            var rfl = run.GetPosLayerGeneric().RawFileLayer;
            var simpleRt = gp.lcmsRunType.IsBoxcar;
            var rts = DiaRtPredict.GetRts(run, simpleRt);
            // Converts an ion mobility index to the run's mobility value on TIMS data; otherwise
            // returns 0.
            double Km(int i)
            {
                return gp.lcmsRunType.IsTims ? 1 / rfl.Index2K0Ms1(0, new double[] { i })[0] : 0;
            }
            var matchCount = ld.GetTotalMatchCount(nranges, rawFilePath);
            var x = new BaseVector[matchCount];
            var y = new int[matchCount][];
            var libIndArr = new int[matchCount];
            double[] scoreArr = null;
            if (getScores)
            {
                scoreArr = new double[matchCount];
            }
            string[] sequencesArr = null;
            if (getSequences)
            {
                sequencesArr = new string[matchCount];
            }
            var ind = 0;
            for (int rind = 0; rind < nranges; rind++)
            {
                var dd = ld.ReadDiaDataProcessed(rawFilePath, rind);
                var cands = dd.Matches;
                foreach (var m in cands)
                {
                    var fragScores = GetFragScores(m, gp);
                    var rt = m.LibraryRt;
                    // Error between the RT that DiaRtPredict gives for the match's scan and the
                    // library RT; 0 when the flag is off.
                    var rtError = useRtErrorInMl ? rts[m.ScanInd] - rt : 0;
                    // A simple library contributes no mobility value, so both im and its error use
                    // 0 in that case.
                    var im = ld is LibraryDiaSimple ? 0 : m.LibraryK0Inv;
                    var imError = useCcsErrorInMl ? Km(m.ImsInd) - im : 0;
                    var l = new List<double>(new double[] {  m.SecondScore, m.IntensityCorr, m.SpearmanIntensityCorr, rind , m.Sequence.Length, m.Charge, 
                    rt, rtError, im, imError, m.PrecMatchScore, m.LibFragIntensities.Length, m.SecondScore / m.LibFragIntensities.Length,
                    m.LibraryScore, m.MissedCleavages, m.Modifications.Count, m.SampleFragmentOverlap, m.LibraryFragmentOverlap});
                    if (multipleLibs)
                    {
                        l.Add(m.LibraryInd);
                    }
                    for (var i = 0; i < gp.diaScoreN; i++)
                    {
                        l.Add(fragScores[i]);
                    }
                    var merr = GetMerr(m, gp);
                    l.Add(m.CalcPrecMass);
                    l.Add(m.PrecMassErrorPpm);
                    l.Add(m.PrecursorPeakLen);
                    l.Add(ConvertIso(m.PrecursorIso, m.PrecMassErrorPpm));
                    for (var i = 0; i < gp.diaScoreN; i++)
                    {
                        l.Add(merr[i]);
                        l.Add(m.FragPeakLen.Length > i ? m.FragPeakLen[i] : double.NaN);
                        l.Add(m.FragIso.Length > i ? ConvertIso(m.FragIso[i], merr[i]) : double.NaN);
                    }
                    x[ind] = new DoubleArrayVector(l.ToArray());
                    // Label 1 marks a decoy and 0 a target; the q-value and PEP code reads it this
                    // way.
                    y[ind] = new int[] { m.IsDecoy ? 1 : 0 };
                    libIndArr[ind] = m.LibraryInd;
                    if (getScores)
                    {
                        scoreArr[ind] = m.SecondScore;
                    }
                    if (getSequences)
                    {
                        sequencesArr[ind] = m.Sequence;
                    }
                    ind++;
                }
            }
            return (x, y, libIndArr, scoreArr, sequencesArr);
        }

        /// <summary>
        /// Min-max scaling per column on copies, so the input vectors stay unchanged. NaN values
        /// are skipped when finding the range and stay NaN after scaling. A constant column, or one
        /// that is all NaN, gets min 0 and max 1, so its values pass through unchanged instead of
        /// dividing by zero. An empty input returns empty constants.
        /// </summary>
        private static BaseVector[] Normalize(IList<BaseVector> x, out double[] minNorm, out double[] maxNorm)
        {
            var x2 = new BaseVector[x.Count];
            if (x.Count == 0)
            {
                minNorm = new double[0];
                maxNorm = new double[0];
                return x2;
            }
            for (var i = 0; i < x.Count; i++)
            {
                x2[i] = x[i].Copy();
            }
            minNorm = new double[x[0].Length];
            maxNorm = new double[x[0].Length];
            for (var i = 0; i < x[0].Length; i++)
            {
                var min = double.MaxValue;
                var max = double.MinValue;
                foreach (var vector in x)
                {
                    var d = vector[i];
                    if (!double.IsNaN(d))
                    {
                        min = Math.Min(min, d);
                        max = Math.Max(max, d);
                    }
                }
                if (max <= min)
                {
                    max = 1;
                    min = 0;
                }
                foreach (var vector in x2)
                {
                    vector[i] = (vector[i] - min) / (max - min);
                }
                minNorm[i] = min;
                maxNorm[i] = max;
            }
            return x2;
        }

        /// <summary>
        /// A missing mass error (NaN) marks the fragment or precursor as absent, so its isotope
        /// flag becomes NaN instead of 0.
        /// </summary>
        private static double ConvertIso(bool isIso, double massErr)
        {
            return double.IsNaN(massErr) ? double.NaN : isIso ? 1 : 0;
        }

        /// <summary>
        /// Pads to diaScoreN entries with NaN when the match has fewer fragment mass errors,
        /// keeping the vector length fixed.
        /// </summary>
        private static double[] GetMerr(DiaLibraryMatch m, GroupParams groupParams)
        {
            var merr = new double[groupParams.diaScoreN];
            for (int i = 0; i < merr.Length; i++)
            {
                merr[i] = m.FragMassErrorsPpm.Length > i ? m.FragMassErrorsPpm[i] : double.NaN;
            }
            return merr;
        }


        /// <summary>
        /// Pads to diaScoreN entries with 0, unlike mass errors, so a missing fragment counts as a
        /// zero score.
        /// </summary>
        private static double[] GetFragScores(DiaLibraryMatch m, GroupParams groupParams)
        {
            var fsc = new double[groupParams.diaScoreN];
            for (int i = 0; i < fsc.Length; i++)
            {
                fsc[i] = m.FragMatchScores.Length > i ? m.FragMatchScores[i] : 0;
            }
            return fsc;
        }

        /// <summary>
        /// Stores q-values in match order, rewriting each range's data; the array must have one
        /// entry per match of the file.
        /// </summary>
        internal static void SetQvalues(LibraryDia ld, int nranges, string path, double[] qvalues)
        {
            var ind = 0;
            for (var rind = 0; rind < nranges; rind++)
            {
                var dd = ld.ReadDiaDataProcessed(path, rind);
                var cands = dd.Matches;
                foreach (var m in cands)
                {
                    m.Qvalue = (float)qvalues[ind];
                    ind++;
                }
                LibraryDia.WriteDiaData(dd, path, rind);
            }
        }

        /// <summary>
        /// Same walk as SetQvalues, also storing PEP from a parallel array.
        /// </summary>
        internal static void SetQvaluesAndPep(LibraryDia ld, int nranges, string path, double[] qvalues, double[] peps)
        {
            var ind = 0;
            for (var rind = 0; rind < nranges; rind++)
            {
                var dd = ld.ReadDiaDataProcessed(path, rind);
                var cands = dd.Matches;
                foreach (var m in cands)
                {
                    m.Qvalue = (float)qvalues[ind];
                    m.Pep = (float)peps[ind];
                    ind++;
                }
                LibraryDia.WriteDiaData(dd, path, rind);
            }
        }

        /// <summary>
        /// Stores the per-file pipeline's three outputs, each array indexed in the same match
        /// order.
        /// </summary>
        internal static void SetQvaluesMlScoresAndPep(LibraryDia ld, int nranges, string path, double[] mlScores, double[] qvalues, double[] peps)
        {
            var ind = 0;
            for (var rind = 0; rind < nranges; rind++)
            {
                var dd = ld.ReadDiaDataProcessed(path, rind);
                var cands = dd.Matches;
                foreach (var m in cands)
                {
                    m.Qvalue = (float)qvalues[ind];
                    m.MlScore = (float)mlScores[ind];
                    m.Pep = (float)peps[ind];
                    ind++;
                }
                LibraryDia.WriteDiaData(dd, path, rind);
            }
        }
    }
}
