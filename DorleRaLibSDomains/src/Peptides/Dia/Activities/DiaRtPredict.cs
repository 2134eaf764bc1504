/*
 * Trains and applies peptide retention-time regressors for DIA search results. TrainRtPredictor
 * splits the files into sets that share a variable-modification list (GetVarMods). For each set,
 * RtTraining collects confident target matches through GetRtPredictionData, optionally
 * cross-validates, trains a model and writes it as "rtcv{round}_{set}.pred" in the combined
 * folder. RtPredict later handles one file and one DIA range per task: it finds the file's set
 * with the same GetVarMods grouping, reads that model, overwrites the retention times of the
 * projected library entries in the slice and writes the slice back. Training for a round must
 * therefore finish before prediction for that round, and both sides must use the same
 * rtPredictionType.
 */
using BaseLibS.Api;
using BaseLibS.Mol;
using BaseLibS.Num;
using BaseLibS.Param;
using BaseLibS.Ms;
using BaseLibS.Num.Vector;
using BaseLibS.Util;
using DeepLearningCNTK.Models;
using DeepLearningCNTK.Wrapper;
using DorleRaLibS.Domains.Peptides.Basic;
using DorleRaLibS.Domains.Peptides.Data;
using DorleRaLibS.Domains.Peptides.Dia.Data;
using DorleRaLibS.Domains.Peptides.Dia.DataSimple;
using DorleRaLibS.Domains.Peptides.Dia.DataTims;
using DorleRaLibS.Domains.Peptides.Dia.Library;
using NumPluginBase;
using NumPluginSvm;
using NumPluginXgboost;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Utils.Predict;
using MsLib.Raw;
using MsLib.Util;

namespace DorleRaLibS.Domains.Peptides.Dia.Activities
{
    public static class DiaRtPredict
    {
        /// <summary>
        /// Selects the trainer in GetPredictor, the training-set cap in GetNumTrainingInstances and
        /// the model class in ReadModel, so one value keeps training and reading consistent.
        /// </summary>
        public static readonly SequencePredictionType rtPredictionType = SequencePredictionType.RnnCntk;
        /// <summary>
        /// Any value other than None makes RtTraining write validation results next to the model
        /// before the final training.
        /// </summary>
        public static readonly ValidationMethod rtValidationMethod = ValidationMethod.CrossValidation;
        /// <summary>
        /// Minimum SecondScore a match needs to become training data; a match scoring 4.9 is
        /// dropped and one scoring 4.95 is kept.
        /// </summary>
        public static readonly double scoreThreshold = 4.95;

        /// <summary>
        /// Reads the parameters itself from mqparFile, so it can run as a standalone task; it
        /// trains one model per modification set, and the loop index becomes the model file suffix.
        /// </summary>
        internal static void TrainRtPredictor(string mqparFile, int nthreads, int round, Responder responder)
        {
            var mqpar = DorleRaParams.Read(mqparFile);
            // Training runs when any group has prediction enabled, while prediction checks the
            // group of each file.
            if (!mqpar.groups.Any(g => g.diaRtPrediction)) return;
            // vmodss[i] and fileIndss[i] are parallel: the modification list of set i and the file
            // indices trained together.
            var (vmodss, fileIndss) = GetVarMods(mqpar);
            LibraryDia ld;
            if (!mqpar.HasTims) ld = new LibraryDiaSimple();
            else ld = new LibraryDiaTims();
            // Sets are trained one after another, and each training gets all nthreads.
            for (int i = 0; i < vmodss.Length; i++) RtTraining(ld, mqpar, vmodss[i], fileIndss[i], nthreads, i, round, responder);
        }

        /// <summary>
        /// taskIndex is resolved through the run info into a file and one of its DIA ranges, so
        /// each task rewrites exactly one slice file.
        /// </summary>
        internal static void RtPredict(string mqparFile,int taskIndex, int round, Responder responder)
        {
            var mqpar = DorleRaParams.Read(mqparFile);
            int fileInd, rangeInd;
            (fileInd, rangeInd) = WorkflowModel.ReadRunInfo(mqpar).GetIndicesRtPrediction(taskIndex);
            var mqgroup = mqpar.GetGroupParamsForFile(fileInd);
            // Files whose parameter group has prediction disabled keep their slice unchanged.
            if (!mqgroup.diaRtPrediction) return;
            var fileIndss = GetVarMods(mqpar).Item2;
            LibraryDia ld;
            if (!mqpar.HasTims) ld = new LibraryDiaSimple();
            else ld = new LibraryDiaTims();
            // Recomputes the grouping used in training so that the index here names the same model
            // file RtTraining wrote.
            int ind = GetIndexForFileInd(fileIndss, fileInd);
            // Must match the path built in RtTraining; for example round 2 and set 1 give
            // "rtcv2_1.pred".
            string modelPath = Path.Combine(mqpar.CombinedFolder, "rtcv" + round + "_" + ind);
            var model = ReadModel(modelPath + ".pred", rtPredictionType);
            var rawFilePath = mqpar.RawFilePath(fileInd);
            var mqgp = mqpar.GetGroupParamsForFile(fileInd);
            GenericRun exp;
            // The run object is only needed here to count the DIA ranges for the progress message.
            if (!mqgp.lcmsRunType.IsTims) exp = new Run(rawFilePath);
            else exp = new TimsRun(rawFilePath);            
            int ntargRanges = DiaRangeCombination.GetCount(exp);
            string posLayerBasePath = DorleRaTasks.GetPosLayerBasePath(rawFilePath);
            // rangeInd is zero-based, so the message shows it one-based, for example "2/8" for
            // index 1.
            responder.Comment("Predictions for range " + (rangeInd + 1) + "/" + ntargRanges);
            // The unprocessed slice is edited in place and written back to the same base path and
            // range afterwards.
            var slice = ld.ReadDiaDataUnprocessed(posLayerBasePath, rangeInd);
            foreach (var lib in slice.ProjectedLibraries)
            {
                var matches = lib.map.Values.ToArray();
                // Empty libraries are skipped so that no model call is made with empty input.
                if (matches.Length == 0) continue;
                var predictions = GetRtPredictions(matches, model);
                // The predictions come back in the order of matches, and each is narrowed to float
                // for SetRt.
                for (int i = 0; i < matches.Length; i++) matches[i].SetRt((float)predictions[i]);
            }
            LibraryDia.WriteDiaDataUnprocessed(slice, posLayerBasePath, rangeInd);
        }

        /// <summary>
        /// The modification state is parsed from each entry's ModSequence text, and only the first
        /// output row of Predict is used, one value per entry.
        /// </summary>
        internal static double[] GetRtPredictions(LibraryEntry[] matches, SequenceRegressionModel model)
        {
            var seqs = new string[matches.Length];
            var mods = new PeptideModificationState[matches.Length];
            for (int i = 0; i < seqs.Length; i++)
            {
                seqs[i] = matches[i].Sequence;
                mods[i] = PeptideModificationState.FromString(matches[i].ModSequence).Item2;
            }
            return model.Predict(seqs, mods, null)[0];
        }

        /// <summary>
        /// Linear search that returns the first set containing fileInd, or -1 when no set contains
        /// it.
        /// </summary>
        private static int GetIndexForFileInd(int[][] fileInds, int fileInd)
        {
            for (int i = 0; i < fileInds.Length; i++)
            {
                for (int j = 0; j < fileInds[i].Length; j++)
                {
                    // GetVarMods adds each file index under one set only, so the first hit is the
                    // only one.
                    if (fileInds[i][j] == fileInd) return i;
                }
            }
            return -1;
        }

        /// <summary>
        /// Groups parameter groups by identical variable-modification lists. With one group, or
        /// when every group has the same list, a single set covering files 0 to FileCount-1 is
        /// returned. Example: groups 0 and 2 list [A] and group 1 lists [A, B], which gives two
        /// sets, one holding the files of groups 0 and 2 and one holding the files of group 1.
        /// </summary>
        private static (string[][] vmods, int[][] ind) GetVarMods(DorleRaParams mqpar)
        {
            if (mqpar.groups.Length == 1) return (new[] { DorleRaTasks.ReadDiaVarMods(0, mqpar) }, new[] { ArrayUtils.ConsecutiveInts(mqpar.FileCount) });

            var hash = new Dictionary<string, List<int>>();
            for (int i = 0; i < mqpar.groups.Length; i++)
            {
                // The joined list serves as the dictionary key, so the same modifications in a
                // different order form a separate set.
                string concat = StringUtils.Concat("x", DorleRaTasks.ReadDiaVarMods(i, mqpar));
                if (!hash.ContainsKey(concat)) hash.Add(concat, new List<int>());
                hash[concat].AddRange(mqpar.GetFileIndicesForGroup(i));
            }
            if (hash.Count == 1) return (new[] { DorleRaTasks.ReadDiaVarMods(0, mqpar) }, new[] { ArrayUtils.ConsecutiveInts(mqpar.FileCount) });

            var fileIndss = hash.Values.ToArray();
            var fileIndss2 = new int[fileIndss.Length][];
            for (int i = 0; i < fileIndss2.Length; i++) fileIndss2[i] = fileIndss[i].ToArray();
            var vmodss = new string[fileIndss2.Length][];
            // All files in a set share one list by construction, so reading it from the parameter
            // group of the set's first file is enough.
            for (int i = 0; i < vmodss.Length; i++) vmodss[i] = DorleRaTasks.ReadDiaVarMods(mqpar.ParamGroupIndices[fileIndss2[i][0]], mqpar);
            return (vmodss, fileIndss2);
        }

        /// <summary>
        /// Word and terminal length are used only by the simple (SVM, XGBoost, FCNN) methods, and
        /// the RNN variants ignore them. Any other type throws.
        /// </summary>
        internal static (SequenceRegressionMethod, Parameters) GetPredictor(int wordLength, int termLength)
        {
            switch (rtPredictionType)
            {
                case SequencePredictionType.Xgboost: return GetXgboostPredictor(wordLength, termLength);
                case SequencePredictionType.Svm: return GetSvmPredictor(wordLength, termLength);
                case SequencePredictionType.Fcnn: return GetFcnnPredictor(wordLength, termLength);
            }
            if (rtPredictionType == SequencePredictionType.RnnCntk) return GetCntkPredictor();
            if (rtPredictionType == SequencePredictionType.RnnTensorflow) return GetTensorflowPredictor();
            throw new Exception("Never get here.");
        }

        /// <summary>
        /// Sets C to 10 and selects kernel option 1 with a Sigma sub-parameter of 0.35 on the
        /// shared parameter object.
        /// </summary>
        private static (SequenceRegressionMethod, Parameters) GetSvmPredictor(int wordLength, int termLength)
        {
            var method = new SimpleSequenceRegression(new SvmRegression());
            var param = method.Parameters;
            param.GetParam<int>("Word length").Value = wordLength;
            param.GetParam<int>("Terminal length").Value = termLength;
            param.GetParam<double>("C").Value = 10;
            var parkernel = param.GetParamWithSubParams<int>("Kernel");
            parkernel.Value = 1;
            parkernel.GetSubParameters().GetParam<double>("Sigma").Value = 0.35;
            return (method, param);
        }

        /// <summary>
        /// Only the sequence-encoding lengths are set; all other network parameters keep their
        /// defaults.
        /// </summary>
        private static (SequenceRegressionMethod, Parameters) GetFcnnPredictor(int wordLength, int termLength)
        {
            var method = new SimpleSequenceRegression(new NNRegression());
            var param = method.Parameters;
            param.GetParam<int>("Word length").Value = wordLength;
            param.GetParam<int>("Terminal length").Value = termLength;
            return (method, param);
        }

        /// <summary>
        /// Fixed hyperparameters for the gradient-boosted trees, written into the method's own
        /// Parameters object that is returned with it.
        /// </summary>
        private static (SequenceRegressionMethod, Parameters) GetXgboostPredictor(int wordLength, int termLength)
        {
            var method = new SimpleSequenceRegression(new XgboostRegression());
            var param = method.Parameters;
            param.GetParam<int>("Word length").Value = wordLength;
            param.GetParam<int>("Terminal length").Value = termLength;
            param.GetParam<double>("Base score").Value = 0.4;
            param.GetParam<int>("Learning objective").Value = 1;
            param.GetParam<int>("Min child weight").Value = 9;
            param.GetParam<int>("Maximum tree depth").Value = 12;
            param.GetParam<double>("Sub sample").Value = 0.9;
            param.GetParam<int>("Estimators").Value = 580;
            param.GetParam<double>("Gamma").Value = 0.9;
            param.GetParam<int>("Max delta step").Value = 3;
            return (method, param);
        }

        private static (SequenceRegressionMethod, Parameters) GetTensorflowPredictor()
        {
            var method = new RnnTensorflowSequenceRegression();
            var param = method.Parameters;
            return (method, param);
        }

        /// <summary>
        /// The CNTK RNN is created for the RetentionTime prediction type and keeps its default
        /// parameters.
        /// </summary>
        private static (SequenceRegressionMethod, Parameters) GetCntkPredictor()
        {
            var method = new RnnCntkSequenceRegression(PredictionType.RetentionTime);
            var param = method.Parameters;
            return (method, param);
        }

        /// <summary>
        /// Overload for search matches: the modification state is already parsed, so it is passed
        /// through directly.
        /// </summary>
        internal static double[] GetRtPredictions(DiaLibraryMatch[] matches, SequenceRegressionModel model)
        {
            var seqs = new string[matches.Length];
            var mods = new PeptideModificationState[matches.Length];
            for (int i = 0; i < seqs.Length; i++)
            {
                seqs[i] = matches[i].Sequence;
                mods[i] = matches[i].Modifications;
            }
            return model.Predict(seqs, mods, null)[0];
        }

        /// <summary>
        /// Returns parallel arrays for the non-decoy matches of all nranges ranges of one run, with
        /// each retention time looked up from rts by scan index. The arrays are sized by
        /// GetTotalMatchCount, and any slot left unfilled keeps score 0, which is below
        /// scoreThreshold in GetRtPredictionData.
        /// </summary>
        internal static (string[] seqs, PeptideModificationState[] mods, double[] rt, double[] score)
            GetRtPredictionDataSingleRun(LibraryDia ld, int nranges, string rawFilePath, double[] rts)
        {
            int I = ld.GetTotalMatchCount(nranges, rawFilePath);
            double[] rts2 = new double[I], scores = new double[I];
            string[] seqs = new string[I];
            PeptideModificationState[] mods = new PeptideModificationState[I];
            int ind = 0;
            for (int i = 0; i < nranges; i++)
            {
                var matches = ld.ReadDiaDataProcessed(rawFilePath, i).Matches;
                foreach (var match in matches)
                {
                    if (match.IsDecoy) continue;
                    seqs[ind] = match.Sequence;
                    scores[ind] = match.SecondScore;
                    // rts comes from GetRts, so ScanInd indexes the MS1 times, or only the full
                    // scans for BoxCar.
                    rts2[ind] = rts[match.ScanInd];
                    mods[ind] = match.Modifications;
                    ind++;
                }
            }
            return (seqs, mods, rts2, scores);
        }

        /// <summary>
        /// Builds the modification vocabulary from vmods, gathers at most the type-specific number
        /// of training examples, then validates, trains and writes the model.
        /// </summary>
        internal static void RtTraining(LibraryDia ld, DorleRaParams mqpar, string[] vmods, int[] fileInds,
            int nthreads, int ind, int round, Responder responder)
        {
            var allModifications = new AllModifications(vmods);
            responder.Comment("Getting data");
            var (seqs, mods, rts) = GetRtPredictionData(ld, mqpar, scoreThreshold, fileInds, GetNumTrainingInstances(rtPredictionType));
            // Word length 2 and terminal length 2 matter only for the simple regression types.
            var (method, param) = GetPredictor(2, 2);
            var modelPath = Path.Combine(mqpar.CombinedFolder, "rtcv" + round + "_" + ind);
            // Removes an older model first, so a failed training leaves no stale .pred file for
            // RtPredict to read.
            if (File.Exists(modelPath + ".pred")) File.Delete(modelPath + ".pred");

            if (rtValidationMethod != ValidationMethod.None)
            {
                responder.Comment("Validating");
                // Validation runs on the same data and parameters as the final model, and its
                // output is written under the same base path.
                var (rtPredict, mu) = NumPluginUtils.RegressionPerformanceValidation(seqs, mods, null, rts, method, param, nthreads, allModifications, rtValidationMethod);
                NumPluginUtils.WriteValidation(rtPredict, mu, modelPath);
            }

            responder.Comment("Training predictor");
            // The final model is trained on all collected examples, after any validation.
            var m = method.Train(seqs, mods, null, rts, allModifications, param, 1, responder);
            responder.Comment("Writing predictor");
            m.Write(modelPath + ".pred");
            responder.Comment("Done.");
        }

        /// <summary>
        /// Caps on the number of training examples for each type. For example, RnnCntk uses at most
        /// 30000 peptides, and a type not listed throws.
        /// </summary>
        private static int GetNumTrainingInstances(SequencePredictionType sequencePredictionType)
        {
            if (sequencePredictionType == SequencePredictionType.Svm) return 10000;
            if (sequencePredictionType == SequencePredictionType.Xgboost) return 20000;
            if (sequencePredictionType == SequencePredictionType.RnnTensorflow || sequencePredictionType == SequencePredictionType.Fcnn) return 50000;
            if (sequencePredictionType == SequencePredictionType.RnnCntk) return 30000;
            throw new Exception("Never get here.");
        }

        /// <summary>
        /// The model class must match the type that wrote the file; the three simple types share
        /// one model class and are told apart by the file contents it reads.
        /// </summary>
        public static SequenceRegressionModel ReadModel(string path, SequencePredictionType predictionType)
        {
            SequenceRegressionModel model;
            switch (predictionType)
            {
                case SequencePredictionType.Xgboost:
                case SequencePredictionType.Svm:
                case SequencePredictionType.Fcnn:
                    model = new SimpleSequenceRegressionModel(); break;
                case SequencePredictionType.RnnTensorflow:
                    model = new RnnTensorflowSequenceRegressionModel(); break;
                case SequencePredictionType.RnnCntk:
                    model = new RnnCntkSequenceRegressionModel(); break;
                default:
                    throw new Exception("Never get here.");
            }
            model.Read(path);
            return model;
        }

        /// <summary>
        /// Pools matches from all fileInds, drops those below scoreThreshold and keeps one
        /// retention time per (sequence, modifications) pair, taken from its highest-scoring
        /// observation. Example: scores 5.2 at 30.1 and 7.0 at 31.4 keep 31.4. When more than
        /// maxNum pairs remain, only the maxNum best-scoring ones are returned.
        /// </summary>
        internal static (string[] seqs, PeptideModificationState[] mods, double[] rt) GetRtPredictionData(LibraryDia ld, DorleRaParams mqpar, double scoreThreshold, int[] fileInds, int maxNum)
        {
            var hash = new Dictionary<Tuple<string, PeptideModificationState>, Tuple<double, double>>();
            foreach (int fileInd in fileInds)
            {
                var rawFilePath = mqpar.RawFilePath(fileInd);
                var posLayerBasePath = DorleRaTasks.GetPosLayerBasePath(rawFilePath);
                var mqgp = mqpar.GetGroupParamsForFile(fileInd);
                GenericRun exp;
                if (!mqgp.lcmsRunType.IsTims) exp = new Run(rawFilePath);
                else exp = new TimsRun(rawFilePath);
                int nranges = DiaRangeCombination.GetCount(exp);
                // BoxCar runs change which MS1 scans GetRts indexes, so the flag is taken from
                // each file's own parameter group.
                bool isBoxCar = mqgp.lcmsRunType.IsBoxcar;
                var rts = GetRts(exp, isBoxCar);
                var (seqs2, mods2, rt2, score2) = GetRtPredictionDataSingleRun(ld, nranges, posLayerBasePath, rts);
                for (int i = 0; i < seqs2.Length; i++)
                {
                    if (score2[i] < scoreThreshold) continue;
                    var key = new Tuple<string, PeptideModificationState>(seqs2[i], mods2[i]);
                    if (!hash.ContainsKey(key)) hash.Add(key, new Tuple<double, double>(rt2[i], score2[i]));
                    else
                    {
                        // Only a strictly higher score replaces the stored time, so on ties the
                        // first file in fileInds wins.
                        if (score2[i] > hash[key].Item2) hash[key] = new Tuple<double, double>(rt2[i], score2[i]);
                    }
                }
            }
            var seqsAl = new List<string>();
            var modsAl = new List<PeptideModificationState>();
            var rtsAl = new List<double>();
            var scoresAl = new List<double>();
            foreach (var pair in hash)
            {
                seqsAl.Add(pair.Key.Item1);
                modsAl.Add(pair.Key.Item2);
                rtsAl.Add(pair.Value.Item1);
                scoresAl.Add(pair.Value.Item2);
            }
            // At or below the cap, every pair is returned in dictionary enumeration order without
            // sorting.
            if (seqsAl.Count <= maxNum) return (seqsAl.ToArray(), modsAl.ToArray(), rtsAl.ToArray());
            // Order followed by Reverse yields indices from the highest score down, and SubArray
            // keeps the first maxNum; for example, 30001 pairs with a cap of 30000 drop the
            // lowest-scoring one.
            var inds = ArrayUtils.Order(scoresAl);
            Array.Reverse(inds);
            inds = ArrayUtils.SubArray(inds, maxNum);
            return (ArrayUtils.SubArray(seqsAl, inds), ArrayUtils.SubArray(modsAl, inds), ArrayUtils.SubArray(rtsAl, inds));
        }

        /// <summary>
        /// Returns MS1 retention times indexed like the scan indices of the matches; for BoxCar
        /// data only the full-scan entries are taken, as chosen by RawLayerMs1BoxCarScans.
        /// </summary>
        internal static double[] GetRts(GenericRun run, bool isBoxCar)
        {
            var rawLayer = run.GetPosLayerGeneric().RawFileLayer;
            if (isBoxCar)
            {
                var rawBox = new RawLayerMs1BoxCarScans(rawLayer, rawLayer.GetConsecutiveSimScans(), BoxCarMode.FullScans) { Buffered = true };
                var inds = rawBox.indsFullScan;
                return ArrayUtils.SubArray(rawLayer.Ms1Rt, inds);
            }
            return rawLayer.Ms1Rt;
        }
    }
}
