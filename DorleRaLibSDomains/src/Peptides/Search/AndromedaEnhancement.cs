/*
 * Estimates posterior error probabilities (PEPs) for the peptide identifications stored with each
 * raw file, and then filters them at the peptide FDR, in steps that each reread the parameter file
 * and write their results back into the files. PepCalculation gathers score and log-length data
 * per spectrum key and fits one 2-D inversion per key. It writes the PEPs, refits a pooled
 * modification, cleavage and charge correction, and scales groups and file layers onto one limit
 * before a global rescale. It saves the limit, ndata and a 2×2 covariance to a pepLimit file,
 * which the public FdrThresholdingSp reads to fit and scale the Sp identifications before
 * filtering them. FdrThresholding filters the Multiplet, Isotope and Peak identifications by the
 * PEPs they currently hold; per-file work runs through ThreadDistributor, and the per-file slots
 * are merged after Start returns.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BaseLibS.Mol;
using BaseLibS.Num;
using BaseLibS.Util;
using DorleRaLibS.Base;
using DorleRaLibS.Domains.Peptides.Basic;
using DorleRaLibS.Domains.Peptides.Data;
using MsLib.Search;
using MsLib.Util;
using BaseLibS.Ms;
using BaseLibS.Ms.Search;
using Utils;

namespace DorleRaLibS.Domains.Peptides.Search
{
    /// <summary>
    /// Runs PEP estimation and FDR filtering as separate steps. Each step rereads the parameter
    /// file and the per-file results from disk and writes its changes back.
    /// </summary>
    public static class AndromedaEnhancement
    {
        /// <summary>
        /// Set to true, so each file is filtered at its own FDR threshold rather than at the group
        /// median.
        /// </summary>
        public const bool perFileThresholding = true;

        /// <summary>
        /// fileIndex picks both the group parameters and the path from FilePaths, so the type of
        /// run layer follows the group that file belongs to. The layer does the copying itself and
        /// is disposed once the three copies have run.
        /// </summary>
        public static void CopyIdentifications(string mqparFile, int fileIndex)
        {
            DorleRaParams mqpar = DorleRaParams.Read(mqparFile);
            GroupParams gp = mqpar.GetGroupParamsForFile(fileIndex);
            var runLayer = RunUtil.CreateRunLayer(gp.lcmsRunType, mqpar.FilePaths[fileIndex]);
            // Multi, isotope and peak identifications are copied in that order. The isotope copy
            // only happens when the layer is a RunLayer.
            runLayer.CopyMultiIdentifications();
            (runLayer as RunLayer)?.CopyIsotopeIdentifications();
            runLayer.CopyPeakIdentifications();
            runLayer.Dispose();
        }

        /// <summary>
        /// Builds one DatabaseWishList from the parameters and has it write into the search folder
        /// of mqpar. With library DIA only the library peptide files are requested. Otherwise the
        /// first-search and main-search peptide files are requested, and the protein files are
        /// created before CreateFiles runs. nCores and infoFolder are handed to the writers
        /// unchanged.
        /// </summary>
        public static void PrepareSearches(string mqparFile, int nCores, string infoFolder)
        {
            var mqpar = DorleRaParams.Read(mqparFile);
            var wishList = new DatabaseWishList();
            if (mqpar.HasLibraryDia)
            {
                wishList.AddPeptideFilesLibraryDia(mqpar);
            }
            else
            {
                wishList.AddPeptideFilesFirstSearch(mqpar);
                wishList.AddPeptideFilesMainSearch(mqpar);
                wishList.CreateProteinFiles(mqpar.GetSearchFolder(), mqparFile, nCores, infoFolder,
                    mqpar.CalculationType, mqpar.useDotNetCore, mqpar.profilePerformance);
            }
            // Database files are written in both branches; protein files are written only outside
            // library DIA.
            wishList.CreateFiles(mqpar.GetSearchFolder(), mqpar, nCores, infoFolder);
        }

        /// <summary>
        /// Fits PEP models, aligns their scales, calibrates globally and writes the PEP limit and
        /// covariance that the spectrum-type step needs.
        /// </summary>
        public static void PepCalculation(string mqparFile, int nthreads, string combinedFolder)
        {
            var mqpar = DorleRaParams.Read(mqparFile);
            // isRecal has one entry per path in FilePaths, indexed the same way. Every later split
            // into recalibrated and non-recalibrated lists looks up file indices in this array.
            bool[] isRecal = new bool[mqpar.FilePaths.Length];
            for (int fileInd = 0; fileInd < mqpar.FilePaths.Length; fileInd++)
            {
                // The run is opened only to read this flag, and the using block disposes the layer
                // before the next file is opened.
                using (var runLayer = new Run(mqpar.FilePaths[fileInd]).GetPosLayer())
                {
                    // The recalibration state of each file decides which calibration group it
                    // belongs to in every later step.
                    isRecal[fileInd] = runLayer.PeakListLayer.IsRecalibrated;
                }
            }
            // This collector gathers the (score, ln length) pairs of every normal query type in
            // every file layer. The covariance taken from it is passed to every inversion fitted
            // afterwards, both here and, through the pepLimit file, in the Sp step.
            var cc = new CovarianceCollector();
            int ndata = CountPepDataNormal(mqpar, isRecal, cc, nthreads);
            double[,] cov = cc.GetCovariance();
            // Fits and writes the PEPs of all normal identifications, scales every other group and
            // layer onto the first group of layer 0, and returns that limit.
            double pepLimit = PepCalcNormal(mqpar, nthreads, isRecal, ndata, cov);
            // Runs after the layer alignment, so the global factor is computed from PEPs that are
            // already on one common scale.
            double pepCorrect = GlobalPepCalibration(mqpar, pepLimit, nthreads);
            // The limit is scaled by the same factor that was applied to the stored PEPs, so that
            // it stays consistent with them.
            pepLimit *= pepCorrect;
            // This fixed line order (limit, ndata, then the four covariance cells row by row) is
            // what FdrThresholdingSp reads back; both sides must change together.
            string path = combinedFolder + Path.DirectorySeparatorChar + "pepLimit";
            // Values go through Parser.ToString, and the reader parses the doubles with
            // Parser.Double and ndata with int.Parse, so both sides use matching formats.
            StreamWriter w = new StreamWriter(path);
            w.WriteLine(Parser.ToString(pepLimit));
            w.WriteLine(Parser.ToString(ndata));
            w.WriteLine(Parser.ToString(cov[0, 0]));
            w.WriteLine(Parser.ToString(cov[0, 1]));
            w.WriteLine(Parser.ToString(cov[1, 0]));
            w.WriteLine(Parser.ToString(cov[1, 1]));
            w.Close();
        }

        /// <summary>
        /// Reads only the parameter file and the run layers, not the pepLimit file, and filters by
        /// whatever PEPs the files currently store.
        /// </summary>
        public static void FdrThresholding(string mqparFile, int nthreads, string combinedFolder)
        {
            var mqpar = DorleRaParams.Read(mqparFile);
            bool[] isRecal = new bool[mqpar.FilePaths.Length];
            for (int fileInd = 0; fileInd < mqpar.FilePaths.Length; fileInd++)
            {
                using (var runLayer = new Run(mqpar.FilePaths[fileInd]).GetPosLayer())
                {
                    isRecal[fileInd] = runLayer.PeakListLayer.IsRecalibrated;
                }
            }
            FdrThresholdingNormal(mqpar, isRecal, nthreads);
        }

        /// <summary>
        /// The Sp fit reuses the ndata and covariance of the normal fit read from pepLimit, instead
        /// of collecting its own, so both fits are built on the same pooled data.
        /// </summary>
        public static void FdrThresholdingSp(string combinedFolder, string mqparFile, int nthreads)
        {
            var mqpar = DorleRaParams.Read(mqparFile);
            bool[] isRecal = new bool[mqpar.FilePaths.Length];
            for (int fileInd = 0; fileInd < mqpar.FilePaths.Length; fileInd++)
            {
                using (var runLayer = new Run(mqpar.FilePaths[fileInd]).GetPosLayer())
                {
                    isRecal[fileInd] = runLayer.PeakListLayer.IsRecalibrated;
                }
            }
            string path = Path.Combine(combinedFolder, "pepLimit");
            var r = new StreamReader(path);
            // Reads the values in the same order PepCalculation wrote them, so PepCalculation must
            // run before this.
            double pepLimit = Parser.Double(r.ReadLine());
            int ndata = int.Parse(r.ReadLine());
            double[,] cov = new double[2, 2];
            cov[0, 0] = Parser.Double(r.ReadLine());
            cov[0, 1] = Parser.Double(r.ReadLine());
            cov[1, 0] = Parser.Double(r.ReadLine());
            cov[1, 1] = Parser.Double(r.ReadLine());
            r.Close();

            // sigma is the Sp limit of file layer 0 once the layers are aligned, or NaN when there
            // are no layers. Example: with pepLimit 0.03 and sigma 0.015 the factor is 2, so every
            // stored Sp PEP is doubled.
            var sigma = PepCalcSp(mqpar, nthreads, isRecal, ndata, cov);
            // The factor pepLimit / sigma maps the spectrum-type PEP scale onto the scale of the
            // normal limit, and it is applied to all files.
            CorrectPepSp(mqpar, ArrayUtils.ConsecutiveInts(mqpar.FilePaths.Length), pepLimit / sigma, nthreads);

            // Filtering runs after the rescale, so the per-file thresholds found here are on the
            // scale of the normal limit.
            FdrThresholdingSp(mqpar, isRecal, nthreads);
        }

        /// <summary>
        /// Fits Sp PEPs for each file layer, where each layer is split again by recalibration
        /// state, and then lines later layers up with layer 0.
        /// </summary>
        private static double PepCalcSp(DorleRaParams mqpar, int nthreads, IList<bool> isRecal, int ndata, double[,] cov)
        {
            var fileMap = MsmsFileWriting.GetNameMapping(mqpar);
            var fileLayers = fileMap.Values.ToArray();
            var sigma = new double[fileLayers.Length];
            for (int fileLayerInd = 0; fileLayerInd < fileLayers.Length; fileLayerInd++)
            {
                // Each call fits, writes and corrects the PEPs of that layer's files and returns
                // the layer's limit, after its recalibration groups have been aligned with each
                // other.
                sigma[fileLayerInd] = CalcPep2Sp(mqpar, fileLayers[fileLayerInd], nthreads, isRecal, ndata, cov);
            }
            // Layer 0 is the reference: each later file layer is multiplied by sigma[0] / sigma[k]
            // so that its limit lines up with layer 0. A sigma of 0 in a later layer makes the
            // factor infinite.
            for (int fileLayerInd = 1; fileLayerInd < fileLayers.Length; fileLayerInd++)
            {
                CorrectPepSp(mqpar, fileLayers[fileLayerInd], sigma[0] / sigma[fileLayerInd], nthreads);
            }
            // Returns NaN when there are no file layers, and the caller multiplies or divides PEPs
            // by this value.
            return sigma.Length > 0 ? sigma[0] : double.NaN;
        }

        /// <summary>
        /// Works over every path in FilePaths and all three normal query types, not over a single
        /// layer.
        /// </summary>
        private static double GlobalPepCalibration(BasicParams mqpar, double pepLimit, int nthreads)
        {
            double sumPep = 0, count = 0;
            CountPepNormal(mqpar, ref sumPep, ref count, pepLimit, nthreads);
            // pepMean is NaN when count is 0, but the next line then uses 1 instead, so the NaN is
            // never applied.
            double pepMean = sumPep / count;
            // Rescales every PEP so that the mean PEP of identifications at or below pepLimit
            // becomes 0.01. Example: a mean of 0.02 gives a factor of 0.5. If no identification is
            // at or below the limit, there is no mean and the values stay as they are.
            double pepCorrect = count > 0 ? 0.01 / pepMean : 1;
            CorrectPepNormal(mqpar, ArrayUtils.ConsecutiveInts(mqpar.FilePaths.Length), pepCorrect, nthreads);
            return pepCorrect;
        }

        /// <summary>
        /// Applies one factor to the Multiplet, Isotope and Peak identifications of the listed
        /// files, one query type after the other.
        /// </summary>
        private static void CorrectPepNormal(BasicParams mqpar, IList<int> fileInds, double factor, int nthreads)
        {
            CorrectPep(mqpar, fileInds, QueryType.Multiplet, factor, nthreads);
            CorrectPep(mqpar, fileInds, QueryType.Isotope, factor, nthreads);
            CorrectPep(mqpar, fileInds, QueryType.Peak, factor, nthreads);
        }

        /// <summary>
        /// Adds to the caller's running sum and count instead of resetting them, so a caller must
        /// pass zeroed values to get a mean over just these files.
        /// </summary>
        public static void CountPepNormal(BasicParams mqpar, ref double sumPep, ref double count, double pepLimit, int nthreads)
        {
            CountPep(mqpar, QueryType.Multiplet, ref sumPep, ref count, pepLimit, nthreads);
            CountPep(mqpar, QueryType.Isotope, ref sumPep, ref count, pepLimit, nthreads);
            CountPep(mqpar, QueryType.Peak, ref sumPep, ref count, pepLimit, nthreads);
        }

        /// <summary>
        /// Splits the layer's file indices by their isRecal flag, keeping their order, and passes
        /// both lists to the group-level Sp fit.
        /// </summary>
        private static double CalcPep2Sp(DorleRaParams mqpar, IEnumerable<int> fileInds, int nthreads, IList<bool> isRecal, int ndata, double[,] cov)
        {
            List<int> recalFiles = new List<int>();
            List<int> nonRecalFiles = new List<int>();
            foreach (int fileInd in fileInds)
            {
                if (isRecal[fileInd])
                {
                    recalFiles.Add(fileInd);
                }
                else
                {
                    nonRecalFiles.Add(fileInd);
                }
            }
            return CalcPepSp(mqpar, recalFiles, nonRecalFiles, nthreads, ndata, cov);
        }

        /// <summary>
        /// Same split as CalcPep2Sp, but it feeds the normal fit, which also covers the Multiplet,
        /// Isotope and Peak query types.
        /// </summary>
        private static double CalcPep2Normal(DorleRaParams mqpar, IEnumerable<int> fileInds, int nthreads, IList<bool> isRecal, int ndata, double[,] cov)
        {
            List<int> recalFiles = new List<int>();
            List<int> nonRecalFiles = new List<int>();
            foreach (int fileInd in fileInds)
            {
                if (isRecal[fileInd])
                {
                    recalFiles.Add(fileInd);
                }
                else
                {
                    nonRecalFiles.Add(fileInd);
                }
            }
            return CalcPepNormal(mqpar, recalFiles, nonRecalFiles, nthreads, ndata, cov);
        }

        /// <summary>
        /// Splits the layer by recalibration state so that counts are collected for the same groups
        /// that CalcPepNormal later fits.
        /// </summary>
        private static int CountPepData2Normal(DorleRaParams mqpar, IEnumerable<int> fileInds, bool[] isRecal, CovarianceCollector cc, int nthreads)
        {
            List<int> recalFiles = new List<int>();
            List<int> nonRecalFiles = new List<int>();
            foreach (int fileInd in fileInds)
            {
                if (isRecal[fileInd])
                {
                    recalFiles.Add(fileInd);
                }
                else
                {
                    nonRecalFiles.Add(fileInd);
                }
            }
            return CountPepDataNormal(mqpar, recalFiles, nonRecalFiles, cc, nthreads);
        }

        /// <summary>
        /// Each file layer is filtered on its own, and inside a layer the files are split again by
        /// recalibration state before any threshold is found.
        /// </summary>
        private static void FdrThresholdingNormal(DorleRaParams mqpar, IList<bool> isRecal, int nthreads)
        {
            var fileMap = MsmsFileWriting.GetNameMapping(mqpar);
            var fileLayers = fileMap.Values.ToArray();
            foreach (var fileInds in fileLayers)
            {
                FdrThresholding2Normal(mqpar, fileInds, isRecal, nthreads);
            }
        }

        /// <summary>
        /// Walks every layer only to gather counts and covariance. Nothing is written to the files
        /// in this pass.
        /// </summary>
        private static int CountPepDataNormal(DorleRaParams mqpar, bool[] isRecal, CovarianceCollector cc, int nthreads)
        {
            var fileMap = MsmsFileWriting.GetNameMapping(mqpar);
            var fileLayers = fileMap.Values.ToArray();
            List<int> counts = new List<int>();
            foreach (var fileInds in fileLayers)
            {
                int count = CountPepData2Normal(mqpar, fileInds, isRecal, cc, nthreads);
                // Layers with no count are left out so that they do not pull the median down. When
                // all are empty the result is int.MinValue, which is passed on as ndata.
                if (count > 0)
                {
                    counts.Add(count);
                }
            }
            if (counts.Count == 0)
            {
                return int.MinValue;
            }
            // ndata is the median count per spectrum key over layers and types, rounded; for
            // example counts 40, 60, 90 give 60.
            return (int)Math.Round(counts.Median());
        }

        /// <summary>
        /// Each layer limit comes from CalcPep2Normal, after that call has aligned the groups
        /// inside the layer. Example: sigma[0] of 0.02 and sigma[2] of 0.05 give a factor of 0.4
        /// for every normal PEP in layer 2.
        /// </summary>
        private static double PepCalcNormal(DorleRaParams mqpar, int nthreads, IList<bool> isRecal, int ndata, double[,] cov)
        {
            var fileMap = MsmsFileWriting.GetNameMapping(mqpar);
            var fileLayers = fileMap.Values.ToArray();
            double[] sigma = new double[fileLayers.Length];
            for (int fileLayerInd = 0; fileLayerInd < fileLayers.Length; fileLayerInd++)
            {
                sigma[fileLayerInd] = CalcPep2Normal(mqpar, fileLayers[fileLayerInd], nthreads, isRecal, ndata, cov);
            }
            // Same alignment onto layer 0 as in PepCalcSp, but here it covers all three query
            // types.
            for (int fileLayerInd = 1; fileLayerInd < fileLayers.Length; fileLayerInd++)
            {
                CorrectPepNormal(mqpar, fileLayers[fileLayerInd], sigma[0] / sigma[fileLayerInd], nthreads);
            }
            return sigma.Length > 0 ? sigma[0] : double.NaN;
        }


        /// <summary>
        /// Sp counterpart of the layer loop above; each layer is again split by recalibration
        /// state.
        /// </summary>
        private static void FdrThresholdingSp(DorleRaParams mqpar, IList<bool> isRecal, int nthreads)
        {
            var fileMap = MsmsFileWriting.GetNameMapping(mqpar);
            var fileLayers = fileMap.Values.ToArray();
            foreach (var fileInds in fileLayers)
            {
                FdrThresholding2Sp(mqpar, fileInds, isRecal, nthreads);
            }
        }

        /// <summary>
        /// perFileThresholding is the only value passed as perFileThreshold anywhere in this class.
        /// </summary>
        private static void FdrThresholding2Normal(DorleRaParams mqpar, IEnumerable<int> fileInds, IList<bool> isRecal, int nthreads)
        {
            List<int> recalFiles = new List<int>();
            List<int> nonRecalFiles = new List<int>();
            foreach (int fileInd in fileInds)
            {
                if (isRecal[fileInd])
                {
                    recalFiles.Add(fileInd);
                }
                else
                {
                    nonRecalFiles.Add(fileInd);
                }
            }
            FdrThresholdingNormal(mqpar, recalFiles, nonRecalFiles, perFileThresholding, nthreads);
        }

        /// <summary>
        /// Same split for the Sp identifications, which are then thresholded per recalibration
        /// group with no query-type split.
        /// </summary>
        private static void FdrThresholding2Sp(DorleRaParams mqpar, IEnumerable<int> fileInds, IList<bool> isRecal, int nthreads)
        {
            List<int> recalFiles = new List<int>();
            List<int> nonRecalFiles = new List<int>();
            foreach (int fileInd in fileInds)
            {
                if (isRecal[fileInd])
                {
                    recalFiles.Add(fileInd);
                }
                else
                {
                    nonRecalFiles.Add(fileInd);
                }
            }
            FdrThresholdingSp(mqpar, recalFiles, nonRecalFiles, perFileThresholding, nthreads);
        }

        /// <summary>
        /// Sorts identifications by ascending PEP and finds the largest PEP at which the ratio of
        /// decoys to correct items is within peptideFdr.
        /// </summary>
        public static double FindReverseHitThresholdValue(Identifications identifications, double peptideFdr)
        {
            int n = identifications.Count;
            // A file with no identifications yields 1, which is then one of the values the median
            // is taken over in per-group thresholding.
            if (n == 0)
            {
                return 1;
            }
            // qualities and isCorrect are indexed by position in the file, while order maps each
            // rank to a position.
            double[] qualities = new double[n];
            bool[] isCorrect = new bool[n];
            for (int binId = 0; binId < n; binId++)
            {
                // The PEP comes from the first peptide at each position.
                qualities[binId] = identifications.GetPeptidesAt(binId)[0].Pep;
                isCorrect[binId] = identifications.IsHighestScoringCorrect(binId);
            }
            // Example with peptideFdr 0.25 and ranks correct, correct, correct, not correct, not
            // correct: the ratios are 0, 0, 0, 1/3 and 2/3, so only the first three PEPs are
            // collected, and the third one is returned.
            int[] order = ArrayUtils.Order(qualities);
            double correctCount = 0;
            List<double> backQualities = new List<double>();
            for (int orderInd = 0; orderInd < n; orderInd++)
            {
                int ind = order[orderInd];
                if (isCorrect[ind])
                {
                    correctCount++;
                }
                // Items ranked so far minus the correct ones among them; these are the ranked
                // items counted as not correct.
                double backCount = orderInd + 1 - correctCount;
                // When no correct item has been seen yet, this divides by zero; a positive back
                // count then gives infinity and is rejected, while zero over zero gives NaN and is
                // also rejected.
                if (backCount / correctCount <= peptideFdr)
                {
                    backQualities.Add(qualities[ind]);
                }
            }
            // The threshold is the highest PEP whose prefix still met the FDR. It is not the last
            // such PEP in rank order, so a later dip below the FDR can raise it. Returns 0 when no
            // prefix qualified, which makes the caller keep only items with PEP at or below 0.
            return backQualities.Count > 0 ? ArrayUtils.Max(backQualities.ToArray()) : 0;
        }

        /// <summary>
        /// Same prefix-ratio rule as FindReverseHitThresholdValue, applied to Sp identifications,
        /// including 1 for an empty file and 0 when no prefix qualifies.
        /// </summary>
        private static double FindReverseHitThresholdValueSp(IdentificationsSp identifications, double peptideFdr)
        {
            int n = identifications.Count;
            if (n == 0)
            {
                return 1;
            }
            double[] qualities = new double[n];
            bool[] isCorrect = new bool[n];
            for (int binId = 0; binId < n; binId++)
            {
                qualities[binId] = identifications.GetPeptidesAt(binId)[0].Pep;
                isCorrect[binId] = identifications.IsHighestScoringCorrect(binId);
            }
            int[] order = ArrayUtils.Order(qualities);
            double correctCount = 0;
            List<double> backQualities = new List<double>();
            for (int orderInd = 0; orderInd < n; orderInd++)
            {
                int ind = order[orderInd];
                if (isCorrect[ind])
                {
                    correctCount++;
                }
                double backCount = orderInd + 1 - correctCount;
                if (backCount / correctCount <= peptideFdr)
                {
                    backQualities.Add(qualities[ind]);
                }
            }
            return backQualities.Count > 0 ? ArrayUtils.Max(backQualities.ToArray()) : 0;
        }

        /// <summary>
        /// Overwrites the PEP of the first peptide at each position with the value of the inversion
        /// for that spectrum key, then writes the whole identification set back in one call.
        /// </summary>
        private static void SetPep(RawFileLayer rfl, Identifications identifications, IDictionary<Ms2Key, BayesianInversion2D> inversions, bool useDeltaScore, bool isTims)
        {
            for (int i = 0; i < identifications.Count; i++)
            {
                // Only the first peptide at a position gets a new PEP; any other candidates at
                // that position keep theirs.
                var peptide = identifications.GetPeptidesAt(i)[0];
                var scanNumber = identifications.ScanNumbers[i];
                Ms2Key ms2Key;
                // On TIMS data every spectrum goes into one fixed TOF/HCD/profile model, and the
                // raw-file lookup is skipped.
                if (isTims)
                {
                    ms2Key = new Ms2Key(MassAnalyzerEnum.Tof, FragmentationTypeEnum.Hcd, SignalType.Profile);
                }
                else
                {
                    int ms2Ind = rfl.GetMs2IndexFromScanNumber(scanNumber);
                    // Spectra that cannot be matched to an MS2 scan keep their previous PEP, just
                    // as they were left out of the model fit.
                    if (ms2Ind < 0)
                    {
                        continue;
                    }
                    ms2Key = new Ms2Key(
                        rfl.GetMs2MassAnalyzer(ms2Ind),
                        rfl.GetMs2FragmentationType(ms2Ind),
                        rfl.HasMs2Profile(ms2Ind) ? SignalType.Profile : SignalType.Centroid);
                }
                // Model input is the score (or delta score) together with ln(sequence length), the
                // same x used when the data were collected. The indexer throws if this key had no
                // training data.
                peptide.Pep = inversions[ms2Key].GetValue(useDeltaScore ? identifications.GetDeltaScore(i) : peptide.Score, Math.Log(peptide.Peptide1.Sequence.Length));
            }
            // Write is called once after the loop, so the new PEPs are stored only if every lookup
            // in the loop succeeded.
            identifications.Write();
        }

        /// <summary>
        /// Sp counterpart of SetPep. Keys and model inputs are formed the same way, and the set is
        /// written once at the end.
        /// </summary>
        private static void SetPepSp(RawFileLayer rfl, IdentificationsSp identifications, IDictionary<Ms2Key, BayesianInversion2D> inversions, bool useDeltaScore, bool hasTims)
        {
            for (int i = 0; i < identifications.Count; i++)
            {
                var peptide = identifications.GetPeptidesAt(i)[0];
                Ms2Key ms2Key;
                if (hasTims)
                {
                    ms2Key = new Ms2Key(MassAnalyzerEnum.Tof, FragmentationTypeEnum.Hcd, SignalType.Profile);
                }
                else
                {
                    // Unlike SetPep, there is no check for a missing scan index here.
                    int ms2Ind = rfl.GetMs2IndexFromScanNumber(identifications.ScanNumbers[i]);
                    ms2Key = new Ms2Key(
                        rfl.GetMs2MassAnalyzer(ms2Ind),
                        rfl.GetMs2FragmentationType(ms2Ind),
                        rfl.HasMs2Profile(ms2Ind) ? SignalType.Profile : SignalType.Centroid);
                }
                peptide.Pep = inversions[ms2Key].GetValue(useDeltaScore ? identifications.GetDeltaScore(i) : peptide.Score, Math.Log(peptide.Peptide1.Sequence.Length));
            }
            identifications.Write();
        }

        /// <summary>
        /// Keeps each position whose first peptide has a PEP at or below the threshold, in the
        /// original order, and writes the reduced set. A NaN PEP fails the comparison and is
        /// dropped, and a threshold of double.MaxValue keeps every finite PEP.
        /// </summary>
        public static void ApplyReverseHitThreshold(Identifications identifications, double pepThreshold)
        {
            int n = identifications.Count;
            List<int> retInds = new List<int>();
            for (int i = 0; i < n; i++)
            {
                var pep = identifications.GetPeptidesAt(i)[0];
                if (pep.Pep <= pepThreshold)
                {
                    retInds.Add(i);
                }
            }
            // retInds is filled in loop order, so Extract receives positions in ascending order.
            identifications.Extract(retInds.ToArray());
            identifications.Write();
        }

        /// <summary>
        /// Same keep rule as ApplyReverseHitThreshold, applied to Sp identifications and written
        /// back the same way.
        /// </summary>
        private static void ApplyReverseHitThresholdSp(IdentificationsSp identifications, double pepThreshold)
        {
            int n = identifications.Count;
            List<int> retInds = new List<int>();
            for (int i = 0; i < n; i++)
            {
                var pep = identifications.GetPeptidesAt(i)[0];
                if (pep.Pep <= pepThreshold)
                {
                    retInds.Add(i);
                }
            }
            identifications.Extract(retInds.ToArray());
            identifications.Write();
        }

        private static void FdrThresholdingNormal(DorleRaParams mqpar, IList<int> fileInds, QueryType type, bool perFileThreshold, int nthreads)
        {
            // SubArray takes the paths at fileInds in that order, so index i below stands for
            // fileInds[i], and pepThreshVals[i] is that file's threshold.
            string[] rawFiles = mqpar.FilePaths.SubArray(fileInds);
            double[] pepThreshVals = new double[rawFiles.Length];
            double pepThreshVal;
            // A peptideFdr of 1 or more turns filtering off: MaxValue thresholds keep every
            // identification.
            if (mqpar.peptideFdr < 1)
            {
                // Each work item writes only its own slot of pepThreshVals. Example for the
                // median: thresholds 0.01, 0.03 and 0.05 give a group value of 0.03.
                new ThreadDistributor(nthreads, rawFiles.Length, i => FdrThresholdingNormal1(i, type, pepThreshVals, mqpar.peptideFdr, rawFiles[i])).Start();
                // The median over files is used only when perFileThreshold is false. Because
                // perFileThresholding is the const true, each file currently uses its own
                // threshold.
                pepThreshVal = pepThreshVals.Median();
            }
            else
            {
                for (int i = 0; i < rawFiles.Length; i++)
                {
                    pepThreshVals[i] = double.MaxValue;
                }
                pepThreshVal = double.MaxValue;
            }
            // This second pass must start after the first has filled pepThreshVals and the median,
            // so it is run as a separate distributor.
            new ThreadDistributor(nthreads, rawFiles.Length, i => FdrThresholdingNormal2(type, pepThreshVals[i], perFileThreshold, pepThreshVal, rawFiles[i])).Start();
        }

        /// <summary>
        /// Finds one file's threshold for one query type and stores it in slot i; this pass only
        /// reads the file.
        /// </summary>
        private static void FdrThresholdingNormal1(int i, QueryType type, IList<double> pepThreshVals, double peptideFdr, string filename)
        {
            var runLayer = new Run(filename).GetPosLayer();
            pepThreshVals[i] = FindReverseHitThresholdValue(runLayer.GetIdentifications(type), peptideFdr);
            runLayer.Dispose();
        }

        /// <summary>
        /// The parameter named pepThreshVals holds a single file's threshold here, and
        /// perFileThreshold decides whether it or the group median is applied.
        /// </summary>
        private static void FdrThresholdingNormal2(QueryType type, double pepThreshVals, bool perFileThreshold, double pepThreshVal, string filename)
        {
            var runLayer = new Run(filename).GetPosLayer();
            ApplyReverseHitThreshold(runLayer.GetIdentifications(type), perFileThreshold ? pepThreshVals : pepThreshVal);
            runLayer.Dispose();
        }

        /// <summary>
        /// Same two-pass scheme as the normal version, over the Sp identifications of one
        /// recalibration group.
        /// </summary>
        private static void FdrThresholdingSp(DorleRaParams mqpar, IList<int> fileInds, bool perFileThreshold, int nthreads)
        {
            string[] rawFiles = mqpar.FilePaths.SubArray(fileInds);
            double[] pepThreshVals = new double[rawFiles.Length];
            double pepThreshVal;
            if (mqpar.peptideFdr < 1)
            {
                new ThreadDistributor(nthreads, rawFiles.Length, i => FdrThresholdingSp1(i, mqpar, pepThreshVals, rawFiles)).Start();
                pepThreshVal = pepThreshVals.Median();
            }
            else
            {
                for (int i = 0; i < rawFiles.Length; i++)
                {
                    pepThreshVals[i] = double.MaxValue;
                }
                pepThreshVal = double.MaxValue;
            }
            new ThreadDistributor(nthreads, rawFiles.Length, i => FdrThresholdingSp2(pepThreshVals[i], rawFiles[i], perFileThreshold, pepThreshVal)).Start();
        }

        /// <summary>
        /// Applies either this file's own Sp threshold or the group median, then writes the
        /// filtered set back.
        /// </summary>
        private static void FdrThresholdingSp2(double pepThreshVals, string rawFile, bool perFileThreshold, double pepThreshVal)
        {
            var runLayer = new Run(rawFile).GetPosLayer();
            ApplyReverseHitThresholdSp(runLayer.GetIdentificationsSp(), perFileThreshold ? pepThreshVals : pepThreshVal);
            runLayer.Dispose();
        }

        /// <summary>
        /// Reads the peptide FDR from mqpar itself and fills only slot i of the shared threshold
        /// array.
        /// </summary>
        private static void FdrThresholdingSp1(int i, DorleRaParams mqpar, IList<double> pepThreshVals, IList<string> rawFiles)
        {
            var runLayer = new Run(rawFiles[i]).GetPosLayer();
            pepThreshVals[i] = FindReverseHitThresholdValueSp(runLayer.GetIdentificationsSp(), mqpar.peptideFdr);
            runLayer.Dispose();
        }

        /// <summary>
        /// Returns one count per spectrum key whose pooled collector has a positive count, and
        /// folds the per-file covariances into cc.
        /// </summary>
        private static IEnumerable<int> CountPepDataNormal(DorleRaParams mqpar, IList<int> fileInds, QueryType type, CovarianceCollector cc, int nthreads)
        {
            bool useDeltaScore = mqpar.useDeltaScore;
            int length = fileInds.Count;
            // Each file gets its own dictionary and collector, so the worker threads share no
            // mutable collection; they are merged on the calling thread afterwards.
            var dicts = new Dictionary<Ms2Key, DataCollector>[length];
            var ccs = new CovarianceCollector[length];
            for (int i = 0; i < length; i++)
            {
                dicts[i] = new Dictionary<Ms2Key, DataCollector>();
                ccs[i] = new CovarianceCollector();
            }

            // Half the threads are used here, at least 1, which limits how many files are open
            // concurrently. DelayMs staggers the start of the work items.
            new ThreadDistributor(Math.Max(nthreads / 2, 1), fileInds.Count, i => CountPepDataNormal1(type, useDeltaScore, dicts[i], ccs[i], mqpar.FilePaths[fileInds[i]], mqpar.HasTims)) { DelayMs = 5 }.Start();

            // Example: if file 0 and file 2 both have data for the same key, file 2's collector is
            // added into file 0's, and that object is the one kept in totalDict.
            var totalDict = new Dictionary<Ms2Key, DataCollector>();
            foreach (var dict in dicts)
            {
                foreach (var pair in dict)
                {
                    DataCollector dc;
                    // Per-file collectors are merged by spectrum key, and the first file's
                    // collector becomes the merged one, which is modified in place.
                    if (totalDict.TryGetValue(pair.Key, out dc))
                    {
                        dc.Add(pair.Value);
                    }
                    else
                    {
                        totalDict.Add(pair.Key, pair.Value);
                    }
                }
            }
            foreach (var cc2 in ccs)
            {
                // Merging into cc happens on the calling thread, and cc is the single collector
                // shared across all counting calls made from PepCalculation.
                cc.Add(cc2);
            }

            var counts = new List<int>();
            foreach (var pair in totalDict.Keys)
            {
                int ndata, count;
                // GetCounts also yields an ndata value, which is ignored here; only count decides
                // whether a key contributes.
                totalDict[pair].GetCounts(out ndata, out count);
                if (count > 0)
                {
                    counts.Add(count);
                }
            }
            return counts;
        }

        /// <summary>
        /// Fills one file's dictionary and collector. x is the natural log of the best sequence's
        /// length, so a 7-residue peptide gives about 1.95.
        /// </summary>
        private static void CountPepDataNormal1(QueryType type, bool useDeltaScore, IDictionary<Ms2Key, DataCollector> dict, CovarianceCollector cc, string filename, bool hasTims)
        {
            var runLayer = new Run(filename).GetPosLayer();
            var identifications = runLayer.GetIdentifications(type);
            // A second Run is opened to get the raw-file layer, and it is disposed separately
            // below.
            var rawFileLayer = new Run(filename).GetPosLayer().RawFileLayer;
            int n2 = identifications.Count;
            for (int i = 0; i < n2; i++)
            {
                bool isCorrect = identifications.IsHighestScoringCorrect(i);
                double score = useDeltaScore ? identifications.GetDeltaScore(i) : identifications.GetHighestScore(i);
                string peptideSequence = identifications.GetBestSequence(i);
                double x = Math.Log(peptideSequence.Length);
                // NaN and infinite scores are skipped, so they never reach the fit or the
                // covariance.
                if (double.IsNaN(score) || double.IsInfinity(score))
                {
                    continue;
                }
                var scanNumber = identifications.ScanNumbers[i];
                Ms2Key ms2Key;
                if (hasTims)
                {
                    ms2Key = new Ms2Key(MassAnalyzerEnum.Tof, FragmentationTypeEnum.Hcd, SignalType.Profile);
                }
                else
                {
                    int ms2Ind = rawFileLayer.GetMs2IndexFromScanNumber(scanNumber);
                    if (ms2Ind < 0)
                    {
                        continue;
                    }
                    ms2Key = new Ms2Key(
                        rawFileLayer.GetMs2MassAnalyzer(ms2Ind),
                        rawFileLayer.GetMs2FragmentationType(ms2Ind),
                        rawFileLayer.HasMs2Profile(ms2Ind) ? SignalType.Profile : SignalType.Centroid);
                }
                // A key is added on its first use in this file, so the dictionary holds only keys
                // with at least one usable spectrum.
                if (!dict.ContainsKey(ms2Key))
                {
                    dict.Add(ms2Key, new DataCollector());
                }
                dict[ms2Key].Add(isCorrect, score, x);
                // The covariance gets the same (score, x) pairs as the per-key collectors, but
                // without the correctness flag.
                cc.Add(score, x);
            }
            rawFileLayer.Dispose();
            runLayer.Dispose();
        }

        /// <summary>
        /// Fits, writes and corrects the PEPs of one query type over the given files and returns
        /// the limit of that group.
        /// </summary>
        private static double CalcPepNormal(DorleRaParams mqpar, IList<int> fileInds, QueryType type, int nthreads, int ndata, double[,] cov)
        {
            bool useDeltaScore = mqpar.useDeltaScore;
            Dictionary<Ms2Key, DataCollector> dict = new Dictionary<Ms2Key, DataCollector>();
            var dicts = new Dictionary<Ms2Key, DataCollector>[fileInds.Count];
            for (int i = 0; i < fileInds.Count; i++)
            {
                dicts[i] = new Dictionary<Ms2Key, DataCollector>();
            }

            // PepCalc fills one dictionary per file. Unlike the counting step, this uses the full
            // nthreads and sets no DelayMs.
            new ThreadDistributor(nthreads, fileInds.Count, i => PepCalc(type, useDeltaScore, dicts[i], mqpar.FilePaths[fileInds[i]], mqpar.HasTims)).Start();

            foreach (var dict2 in dicts)
            {
                foreach (var pair in dict2)
                {
                    DataCollector dc;
                    if (dict.TryGetValue(pair.Key, out dc))
                    {
                        dc.Add(pair.Value);
                    }
                    else
                    {
                        dict.Add(pair.Key, pair.Value);
                    }
                }
            }
            // Without any usable scores there is nothing to fit, so the PEPs are left unchanged
            // and 1 is returned as the limit.
            if (dict.Count == 0)
            {
                return 1;
            }
            var inversions = new Dictionary<Ms2Key, BayesianInversion2D>();
            foreach (var key in dict.Keys)
            {
                // Every spectrum key gets its own 2-D inversion, all built with the same pooled
                // ndata and covariance.
                inversions.Add(key, dict[key].GetResult(nthreads, ndata, cov, BuildType.debug));
            }
            // PEPs must be written before the modification and cleavage correction reads them
            // back, and before the limit is computed from the corrected values.
            new ThreadDistributor(nthreads, fileInds.Count, j => SetPep1(mqpar.useDeltaScore, type, inversions, mqpar.FilePaths[fileInds[j]], mqpar.HasTims)).Start();
            // The correction and the limit cover only these files and this query type, so each
            // group in CalcPepNormal gets its own limit.
            CorrectNmodsNcleave(mqpar, fileInds, type, nthreads);
            return GetLimitPep(mqpar, fileInds, type, nthreads);
        }

        /// <summary>
        /// Opens the file twice, once for the identifications and once for the raw-file layer, and
        /// disposes both after SetPep has written the PEPs.
        /// </summary>
        private static void SetPep1(bool useDeltaScore, QueryType type, IDictionary<Ms2Key, BayesianInversion2D> inversions, string filename, bool hasTims)
        {
            var runLayer = new Run(filename).GetPosLayer();
            var identifications = runLayer.GetIdentifications(type);
            var rawFileLayer = new Run(filename).GetPosLayer().RawFileLayer;
            SetPep(rawFileLayer, identifications, inversions, useDeltaScore, hasTims);
            rawFileLayer.Dispose();
            runLayer.Dispose();
        }

        /// <summary>
        /// Keys and skips identifications exactly as CountPepDataNormal1 does, but gathers no
        /// covariance, so the fit sees the same items that were counted.
        /// </summary>
        private static void PepCalc(QueryType type, bool useDeltaScore, IDictionary<Ms2Key, DataCollector> dict, string filename, bool hasTims)
        {
            var runLayer = new Run(filename).GetPosLayer();
            var identifications = runLayer.GetIdentifications(type);
            var rawFileLayer = new Run(filename).GetPosLayer().RawFileLayer;
            for (int i = 0; i < identifications.Count; i++)
            {
                bool isCorrect = identifications.IsHighestScoringCorrect(i);
                double score = useDeltaScore ? identifications.GetDeltaScore(i) : identifications.GetHighestScore(i);
                string peptideSequence = identifications.GetBestSequence(i);
                double x = Math.Log(peptideSequence.Length);
                if (double.IsNaN(score) || double.IsInfinity(score))
                {
                    continue;
                }
                var scanNumber = identifications.ScanNumbers[i];
                Ms2Key ms2Key;
                if (hasTims)
                {
                    ms2Key = new Ms2Key(MassAnalyzerEnum.Tof, FragmentationTypeEnum.Hcd, SignalType.Profile);
                }
                else
                {
                    int ms2Ind = rawFileLayer.GetMs2IndexFromScanNumber(scanNumber);
                    if (ms2Ind < 0)
                    {
                        continue;
                    }
                    ms2Key = new Ms2Key(
                        rawFileLayer.GetMs2MassAnalyzer(ms2Ind),
                        rawFileLayer.GetMs2FragmentationType(ms2Ind),
                        rawFileLayer.HasMs2Profile(ms2Ind) ? SignalType.Profile : SignalType.Centroid);
                }
                if (!dict.ContainsKey(ms2Key))
                {
                    dict.Add(ms2Key, new DataCollector());
                }
                dict[ms2Key].Add(isCorrect, score, x);
            }
            runLayer.Dispose();
            rawFileLayer.Dispose();
        }

        /// <summary>
        /// Fits one correction over the PEPs of all files in the group and then applies it file by
        /// file, for a single query type.
        /// </summary>
        private static void CorrectNmodsNcleave(DorleRaParams mqpar, IList<int> fileInds, QueryType type, int nthreads)
        {
            int length = fileInds.Count;
            var corrects = new List<bool>[length];
            var peps = new List<double>[length];
            // Correction key: modifications, stored cleavage class, charge, the always-mutated
            // flag (0 unless kept separately), and the proteogenomic flag.
            var nmodsNCleaves = new List<Tuple<ModificationKey, short, short, byte, bool>>[length];
            for (int i = 0; i < length; i++)
            {
                corrects[i] = new List<bool>();
                peps[i] = new List<double>();
                nmodsNCleaves[i] = new List<Tuple<ModificationKey, short, short, byte, bool>>();
            }

            // Pass 1 collects PEPs, correctness and keys from every file in the group. The
            // combined correction is fitted once on the pooled data and applied to each file in
            // pass 2.
            new ThreadDistributor(nthreads, length, j => Correct1(type, corrects[j], peps[j], nmodsNCleaves[j], mqpar.GetGroupParamsForFile(fileInds[j]), mqpar.independentEnzymes, mqpar.FilePaths[fileInds[j]], 
                mqpar.mutatedPeptidesSeparately, mqpar.proteogenomicPeptidesSeparately)).Start();

            var corrects2 = new List<bool>();
            var peps2 = new List<double>();
            var nmodsNCleaves2 = new List<Tuple<ModificationKey, short, short, byte, bool>>();
            foreach (var corrects3 in corrects)
            {
                corrects2.AddRange(corrects3);
            }
            foreach (var peps3 in peps)
            {
                peps2.AddRange(peps3);
            }
            foreach (var nmodsNCleaves3 in nmodsNCleaves)
            {
                nmodsNCleaves2.AddRange(nmodsNCleaves3);
            }
            // The three pooled lists stay aligned by index because each file's three lists are
            // filled in step and appended in the same file order.
            var pc = new PepCorrectionCombined(peps2, corrects2, nmodsNCleaves2);
            // Correct2 rebuilds each key from the file rather than reusing the pass-1 lists, so it
            // must produce the same key for the same identification.
            new ThreadDistributor(nthreads, length, j => Correct2(type, pc, mqpar.GetGroupParamsForFile(fileInds[j]), mqpar.independentEnzymes, mqpar.FilePaths[fileInds[j]], 
                mqpar.mutatedPeptidesSeparately, mqpar.proteogenomicPeptidesSeparately)).Start();
        }

        /// <summary>
        /// Appends one entry per identification position to each of the three collections, in the
        /// same order, so index k in each refers to the same item.
        /// </summary>
        private static void Correct1(QueryType type, ICollection<bool> correcty, ICollection<double> peps, ICollection<Tuple<ModificationKey, short, short, byte, bool>> nmodsNCleaves, GroupParams gp, bool independentEnzymes, string filename, bool mutatedPeptidesSeparately, bool proteogenomicPeptidesSeparately)
        {
            var runLayer = new Run(filename).GetPosLayer();
            var identifications = runLayer.GetIdentifications(type);
            int n = identifications.Count;

            var enzymeMode = gp.enzymeMode;
            var enzymes = gp.enzymes.ToEnzymes();

            for (int i = 0; i < n; i++)
            {
                var peptide = identifications.GetPeptidesAt(i)[0];
                short ncs;
                // Cleavage classes are computed only in Specific enzyme mode, and the sequence is
                // digested with the group's own enzymes.
                if (enzymeMode == EnzymeMode.Specific)
                {
                    string sequence = peptide.Peptide1.Sequence;
                    // The count and the consecutive flag are turned into the stored class; for
                    // example 2 cleavages give class 3.
                    var ncleave = DigestionUtil.GetNcleave(enzymes, independentEnzymes, sequence, out bool consecutiveCleave);
                    ncs = (short)CalcNcleaveStored(ncleave, consecutiveCleave);
                }
                else
                {
                    // When enzyme mode is not Full, every identification gets cleavage class 0
                    // here, and Correct2 leaves those files unchanged.
                    ncs = 0;
                }
                double pep = peptide.Pep;
                peps.Add(pep);
                var key = identifications.GetMods(i);
                // The mutation byte and the proteogenomic flag vary only when the matching
                // separately option is on; otherwise every item gets 0 and false.
                nmodsNCleaves.Add(new Tuple<ModificationKey, short, short, byte, bool>(key, ncs, (short)peptide.Charge, mutatedPeptidesSeparately ? peptide.IsAlwaysMutated : (byte)0, proteogenomicPeptidesSeparately && peptide.Proteogenomic));

                bool isCorrect = identifications.IsHighestScoringCorrect(i);
                correcty.Add(isCorrect);
            }

            runLayer.Dispose();
        }

        /// <summary>
        /// Replaces each PEP with the output of the combined correction for that PEP and key, then
        /// writes the file once.
        /// </summary>
        private static void Correct2(QueryType type, PepCorrectionCombined pc, GroupParams gp, bool independentEnzymes, string filename, bool mutatedPeptidesSeparately, bool proteogenomicPeptidesSeparately)
        {
            var runLayer = new Run(filename).GetPosLayer();
            var identifications = runLayer.GetIdentifications(type);

            var enzymeMode = gp.enzymeMode;
            // Files whose enzyme mode is not Full keep their PEPs, even though their data were
            // used in the pooled fit.
            if (enzymeMode != EnzymeMode.Specific)
            {
                runLayer.Dispose();
                return;
            }
            var enzymes = gp.enzymes.ToEnzymes();

            for (int i = 0; i < identifications.Count; i++)
            {
                var peptide = identifications.GetPeptidesAt(i)[0];
                double score = peptide.Pep;
                short ncs;
                string peptideSeq = peptide.Peptide1.Sequence;
                {
                    var ncleave = DigestionUtil.GetNcleave(enzymes, independentEnzymes, peptideSeq, out bool consecutiveCleave);
                    ncs = (short)CalcNcleaveStored(ncleave, consecutiveCleave);
                }
                var nmods = identifications.GetMods(i);
                // The key is built field for field as in Correct1, so what is passed to CorrectPep
                // matches the keys the correction was fitted on.
                peptide.Pep = pc.CorrectPep(score, new Tuple<ModificationKey, short, short, byte, bool>(nmods, ncs, (short)peptide.Charge, mutatedPeptidesSeparately ? peptide.IsAlwaysMutated : (byte)0, proteogenomicPeptidesSeparately && peptide.Proteogenomic));
            }
            identifications.Write();

            runLayer.Dispose();
        }

        /// <summary>
        /// Sp version of the single-group fit: merge per-file data, build one inversion per key,
        /// write PEPs, apply the pooled correction, then compute the limit.
        /// </summary>
        private static double CalcPepSp(DorleRaParams mqpar, IList<int> fileInds, int nthreads, int ndata, double[,] cov)
        {
            bool useDeltaScore = mqpar.useDeltaScore;
            Dictionary<Ms2Key, DataCollector> dict = new Dictionary<Ms2Key, DataCollector>();
            int length = fileInds.Count;
            var dicts = new Dictionary<Ms2Key, DataCollector>[length];
            for (int i = 0; i < length; i++)
            {
                dicts[i] = new Dictionary<Ms2Key, DataCollector>();
            }

            new ThreadDistributor(nthreads, fileInds.Count, i => CalcPepSp1(useDeltaScore, dicts[i], mqpar.FilePaths[fileInds[i]], mqpar.HasTims)).Start();

            foreach (var dict2 in dicts)
            {
                foreach (var pair in dict2)
                {
                    if (!dict.TryGetValue(pair.Key, out var dc))
                    {
                        dict.Add(pair.Key, pair.Value);
                    }
                    else
                    {
                        dc.Add(pair.Value);
                    }
                }
            }
            if (dict.Count == 0)
            {
                return 1;
            }
            var inversions = new Dictionary<Ms2Key, BayesianInversion2D>();
            foreach (var key in dict.Keys)
            {
                inversions.Add(key, dict[key].GetResult(nthreads, ndata, cov, BuildType.debug));
            }
            // The correction that follows reads back the PEPs written by this pass, so the two
            // steps keep this order.
            new ThreadDistributor(nthreads, fileInds.Count, i => CalcPepSp2(inversions, mqpar.FilePaths[fileInds[i]], mqpar.useDeltaScore, mqpar.HasTims)).Start();
            CorrectNmodsNcleaveSp(mqpar, fileInds, nthreads);
            return GetLimitPepSp(mqpar, fileInds, nthreads);
        }

        /// <summary>
        /// Unlike SetPep1, the raw-file layer is taken from the same run layer instead of from a
        /// second Run.
        /// </summary>
        private static void CalcPepSp2(IDictionary<Ms2Key, BayesianInversion2D> inversions, string filename, bool useDeltaScore, bool hasTims)
        {
            var runLayer = new Run(filename).GetPosLayer();
            var identifications = runLayer.GetIdentificationsSp();
            var rawFileLayer = runLayer.RawFileLayer;
            SetPepSp(rawFileLayer, identifications, inversions, useDeltaScore, hasTims);
            rawFileLayer.Dispose();
            runLayer.Dispose();
        }

        /// <summary>
        /// Collects Sp training data per spectrum key. As in PepCalc, non-finite scores are skipped
        /// before any key lookup.
        /// </summary>
        private static void CalcPepSp1(bool useDeltaScore, IDictionary<Ms2Key, DataCollector> dict, string filename, bool hasTims)
        {
            var runLayer = new Run(filename).GetPosLayer();
            var rawFileLayer = runLayer.RawFileLayer;
            var identifications = runLayer.GetIdentificationsSp();
            int n = identifications.Count;
            for (int i = 0; i < n; i++)
            {
                bool isCorrect = identifications.IsHighestScoringCorrect(i);
                double score = useDeltaScore ? identifications.GetDeltaScore(i) : identifications.GetHighestScore(i);
                double x = Math.Log(identifications.GetBestSequence(i).Length);
                if (double.IsNaN(score) || double.IsInfinity(score))
                {
                    continue;
                }
                var scanNumber = identifications.ScanNumbers[i];
                Ms2Key ms2Key;
                if (hasTims)
                {
                    ms2Key = new Ms2Key(MassAnalyzerEnum.Tof, FragmentationTypeEnum.Hcd, SignalType.Profile);
                }
                else
                {
                    int ms2Ind = rawFileLayer.GetMs2IndexFromScanNumber(scanNumber);
                    ms2Key = new Ms2Key(
                        rawFileLayer.GetMs2MassAnalyzer(ms2Ind),
                        rawFileLayer.GetMs2FragmentationType(ms2Ind),
                        rawFileLayer.HasMs2Profile(ms2Ind) ? SignalType.Profile : SignalType.Centroid);
                }
                if (!dict.ContainsKey(ms2Key))
                {
                    dict.Add(ms2Key, new DataCollector());
                }
                dict[ms2Key].Add(isCorrect, score, x);
            }
            rawFileLayer.Dispose();
            runLayer.Dispose();
        }

        /// <summary>
        /// Same two-pass pooled correction as CorrectNmodsNcleave, over the Sp identifications of
        /// the given files.
        /// </summary>
        private static void CorrectNmodsNcleaveSp(DorleRaParams mqpar, IList<int> fileInds, int nthreads)
        {
            int length = fileInds.Count;
            var corrects = new List<bool>[length];
            var peps = new List<double>[length];
            var nmodsNCleaves = new List<Tuple<ModificationKey, short, short, byte, bool>>[length];
            for (int i = 0; i < length; i++)
            {
                corrects[i] = new List<bool>();
                peps[i] = new List<double>();
                nmodsNCleaves[i] = new List<Tuple<ModificationKey, short, short, byte, bool>>();
            }

            // Every file in the list feeds the pooled fit in pass 1, whatever its enzyme mode.
            new ThreadDistributor(nthreads, fileInds.Count, j => CorrectNmodsNcleaveSp1(peps[j], corrects[j], nmodsNCleaves[j], mqpar.FilePaths[fileInds[j]], mqpar.GetGroupParamsForFile(fileInds[j]), mqpar.independentEnzymes, mqpar.mutatedPeptidesSeparately, mqpar.proteogenomicPeptidesSeparately)).Start();

            var corrects2 = new List<bool>();
            var peps2 = new List<double>();
            var nmodsNCleaves2 = new List<Tuple<ModificationKey, short, short, byte, bool>>();
            foreach (var corrects3 in corrects)
            {
                corrects2.AddRange(corrects3);
            }
            foreach (var peps3 in peps)
            {
                peps2.AddRange(peps3);
            }
            foreach (var nmodsNCleaves3 in nmodsNCleaves)
            {
                nmodsNCleaves2.AddRange(nmodsNCleaves3);
            }
            var pc = new PepCorrectionCombined(peps2, corrects2, nmodsNCleaves2);
            new ThreadDistributor(nthreads, fileInds.Count, j => CorrectNmodsNcleaveSp2(pc, mqpar.FilePaths[fileInds[j]], mqpar.GetGroupParamsForFile(fileInds[j]), mqpar.independentEnzymes, mqpar.mutatedPeptidesSeparately, mqpar.proteogenomicPeptidesSeparately)).Start();
        }

        /// <summary>
        /// Leaves files whose group is not in Specific enzyme mode unchanged; otherwise it rebuilds
        /// each key and stores the corrected PEP.
        /// </summary>
        private static void CorrectNmodsNcleaveSp2(PepCorrectionCombined pc, string filename, GroupParams gp, bool independentEnzymes, bool mutatedPeptidesSeparately, bool proteogenomicPeptidesSeparately)
        {
            var runLayer = new Run(filename).GetPosLayer();
            var identifications = runLayer.GetIdentificationsSp();
            int n = identifications.Count;

            var enzymeMode = gp.enzymeMode;
            if (enzymeMode != EnzymeMode.Specific)
            {
                runLayer.Dispose();
                return;
            }
            var enzymes = gp.enzymes.ToEnzymes();

            for (int i = 0; i < n; i++)
            {
                var peptide = identifications.GetPeptidesAt(i)[0];
                var nmods = identifications.GetMods(i);
                double score = peptide.Pep;
                short ncs;
                {
                    string sequence = peptide.Peptide1.Sequence;
                    var ncleave = DigestionUtil.GetNcleave(enzymes, independentEnzymes, sequence, out bool consecutiveCleave);
                    ncs = (short)CalcNcleaveStored(ncleave, consecutiveCleave);
                }
                peptide.Pep = pc.CorrectPep(score, new Tuple<ModificationKey, short, short, byte, bool>(nmods, ncs, (short)peptide.Charge, mutatedPeptidesSeparately ? peptide.IsAlwaysMutated : (byte)0, proteogenomicPeptidesSeparately && peptide.Proteogenomic));
            }
            identifications.Write();

            runLayer.Dispose();
        }

        /// <summary>
        /// Collects PEP, key and correctness for each Sp identification in matching order, with
        /// cleavage class 0 outside Specific mode.
        /// </summary>
        private static void CorrectNmodsNcleaveSp1(ICollection<double> peps, ICollection<bool> correcty, ICollection<Tuple<ModificationKey, short, short, byte, bool>> nmodsNCleaves, string filename, GroupParams gp, bool independentEnzymes, bool mutatedPeptidesSeparately, bool proteogenomicPeptidesSeparately)
        {
            var enzymeMode = gp.enzymeMode;
            var enzymes = gp.enzymes.ToEnzymes();
            var runLayer = new Run(filename).GetPosLayer();
            var identifications = runLayer.GetIdentificationsSp();
            int n = identifications.Count;
            for (int i = 0; i < n; i++)
            {
                var peptide = identifications.GetPeptidesAt(i)[0];
                bool isCorrect = identifications.IsHighestScoringCorrect(i);
                var nmods = identifications.GetMods(i);
                double pep = peptide.Pep;
                peps.Add(pep);
                short ncs;
                if (enzymeMode == EnzymeMode.Specific)
                {
                    string sequence = peptide.Peptide1.Sequence;
                    var ncleave = DigestionUtil.GetNcleave(enzymes, independentEnzymes, sequence, out bool consecutiveCleave);
                    ncs = (short)CalcNcleaveStored(ncleave, consecutiveCleave);
                }
                else
                {
                    ncs = 0;
                }
                nmodsNCleaves.Add(new Tuple<ModificationKey, short, short, byte, bool>(nmods, ncs, (short)peptide.Charge, mutatedPeptidesSeparately ? peptide.IsAlwaysMutated : (byte)0, proteogenomicPeptidesSeparately && peptide.Proteogenomic));
                correcty.Add(isCorrect);
            }
            runLayer.Dispose();
        }

        /// <summary>
        /// Pools PEPs over the files and returns the PEP at which decoys first reach 1% of the
        /// correct items.
        /// </summary>
        public static double GetLimitPep(BasicParams mqpar, IList<int> fileInds, QueryType type, int nthreads)
        {
            int length = fileInds.Count;
            var corrects = new List<bool>[length];
            var peps = new List<double>[length];
            for (int i = 0; i < length; i++)
            {
                corrects[i] = new List<bool>();
                peps[i] = new List<double>();
            }

            // Each work item fills its own pair of lists, and they are joined in file order so
            // corrects2 and peps2 stay aligned by index.
            new ThreadDistributor(nthreads, length, j => GetLimitPep1(type, corrects[j], peps[j], mqpar.FilePaths[fileInds[j]])).Start();
            var corrects2 = new List<bool>();
            var peps2 = new List<double>();
            foreach (var corrects3 in corrects)
            {
                corrects2.AddRange(corrects3);
            }
            foreach (var peps3 in peps)
            {
                peps2.AddRange(peps3);
            }
            if (corrects2.Count == 0)
            {
                // With no identifications in any file the limit is 1, the same value CalcPepNormal
                // returns when no score data was collected.
                return 1;
            }
            // The order runs over the pooled PEPs, so one limit is shared by all files of the
            // group rather than found per file.
            int[] order = ArrayUtils.Order(peps2.ToArray());
            double count = 0;
            double back = 0;
            double backLimit = double.NaN;
            for (int i = 0; i < order.Length; i++)
            {
                int ind = order[i];
                // indNext is -1 at the last rank, so the tie test always passes there.
                int indNext = i < order.Length - 1 ? order[i + 1] : -1;
                if (corrects2[ind])
                {
                    count++;
                }
                else
                {
                    back++;
                }
                // The cut is only placed where the next PEP differs, so tied PEPs are never split
                // across the limit. Example: once 1 decoy has been seen after 100 correct items,
                // the limit is 1 >= 0.01 * 100, and this returns that PEP.
                if ((indNext < 0 || peps2[indNext] != peps2[ind]) && back >= 0.01 * count)
                {
                    // This returns straight away, so the backLimit fallback below is reached only
                    // when the 1% ratio is never met.
                    return peps2[ind];
                }
            }
            if (double.IsNaN(backLimit))
            {
                // If decoys never reach 1% of the correct items, the limit falls back to the
                // largest PEP.
                backLimit = peps2[order[order.Length - 1]];
            }
            return backLimit;
        }

        /// <summary>
        /// Reads the PEP of the first peptide and the correctness flag at every position; the file
        /// is not modified.
        /// </summary>
        private static void GetLimitPep1(QueryType type, ICollection<bool> correcty, ICollection<double> peps, string filename)
        {
            var runLayer = new Run(filename).GetPosLayer();
            var identifications = runLayer.GetIdentifications(type);
            int n = identifications.Count;
            for (int i = 0; i < n; i++)
            {
                var peptide = identifications.GetPeptidesAt(i)[0];
                bool isCorrect = identifications.IsHighestScoringCorrect(i);
                double pep = peptide.Pep;
                peps.Add(pep);
                correcty.Add(isCorrect);
            }
            runLayer.Dispose();
        }

        /// <summary>
        /// Same computation as GetLimitPep, using break instead of return. Joining peps before
        /// corrects keeps them aligned, since both follow file order.
        /// </summary>
        private static double GetLimitPepSp(BasicParams mqpar, IList<int> fileInds, int nthreads)
        {
            int length = fileInds.Count;
            var corrects = new List<bool>[length];
            var peps = new List<double>[length];
            for (int i = 0; i < length; i++)
            {
                corrects[i] = new List<bool>();
                peps[i] = new List<double>();
            }

            new ThreadDistributor(nthreads, fileInds.Count, j => GetLimitPepSp1(corrects[j], peps[j], mqpar.FilePaths[fileInds[j]])).Start();
            var corrects2 = new List<bool>();
            var peps2 = new List<double>();
            foreach (var peps3 in peps)
            {
                peps2.AddRange(peps3);
            }
            foreach (var corrects3 in corrects)
            {
                corrects2.AddRange(corrects3);
            }
            if (corrects2.Count == 0)
            {
                return 1;
            }
            int[] order = ArrayUtils.Order(peps2.ToArray());
            double count = 0;
            double back = 0;
            double backLimit = double.NaN;
            for (int i = 0; i < order.Length; i++)
            {
                int ind = order[i];
                int indNext = i < order.Length - 1 ? order[i + 1] : -1;
                if (corrects2[ind])
                {
                    count++;
                }
                else
                {
                    back++;
                }
                // Same rule as in GetLimitPep: the cut is at the end of a tie group and needs
                // decoys to be at least 1% of the correct items.
                if ((indNext < 0 || peps2[indNext] != peps2[ind]) && back >= 0.01 * count)
                {
                    backLimit = peps2[ind];
                    break;
                }
            }
            if (double.IsNaN(backLimit))
            {
                backLimit = peps2[order[order.Length - 1]];
            }
            return backLimit;
        }

        /// <summary>
        /// Sp counterpart of GetLimitPep1; it only reads the file.
        /// </summary>
        private static void GetLimitPepSp1(ICollection<bool> correcty, ICollection<double> peps, string filename)
        {
            var runLayer = new Run(filename).GetPosLayer();
            var identifications = runLayer.GetIdentificationsSp();
            int n = identifications.Count;
            for (int i = 0; i < n; i++)
            {
                var peptide = identifications.GetPeptidesAt(i)[0];
                bool isCorrect = identifications.IsHighestScoringCorrect(i);
                double pep = peptide.Pep;
                peps.Add(pep);
                correcty.Add(isCorrect);
            }
            runLayer.Dispose();
        }

        public static int CalcNcleaveStored(int ncleave, bool consecutiveCleave)
        {
            // 0 stays 0, a single cleavage becomes 1 or 2 depending on consecutiveCleave, and n >=
            // 2 becomes n + 1. For example 1 with consecutiveCleave false gives 2, and 3 gives 4,
            // so the stored classes do not overlap.
            if (ncleave == 0)
            {
                return 0;
            }
            if (ncleave == 1)
            {
                return consecutiveCleave ? 1 : 2;
            }
            return ncleave + 1;
        }

        /// <summary>
        /// Each recalibration group is fitted per query type, and then every other entry is scaled
        /// onto the limit of entry 0. Example: if entry 0 has limit 0.02 and another entry has
        /// 0.01, that entry's PEPs are multiplied by 2.
        /// </summary>
        private static double CalcPepNormal(DorleRaParams mqpar, IList<int> recalFiles, IList<int> nonRecalFiles, int nthreads, int ndata, double[,] cov)
        {
            var tups = new List<Tuple<double, IList<int>, QueryType>>();
            if (recalFiles.Count > 0)
            {
                tups.Add(new Tuple<double, IList<int>, QueryType>(CalcPepNormal(mqpar, recalFiles, QueryType.Multiplet, nthreads, ndata, cov), recalFiles, QueryType.Multiplet));
                tups.Add(new Tuple<double, IList<int>, QueryType>(CalcPepNormal(mqpar, recalFiles, QueryType.Isotope, nthreads, ndata, cov), recalFiles, QueryType.Isotope));
            }
            if (nonRecalFiles.Count > 0)
            {
                tups.Add(new Tuple<double, IList<int>, QueryType>(CalcPepNormal(mqpar, nonRecalFiles, QueryType.Multiplet, nthreads, ndata, cov), nonRecalFiles, QueryType.Multiplet));
                tups.Add(new Tuple<double, IList<int>, QueryType>(CalcPepNormal(mqpar, nonRecalFiles, QueryType.Isotope, nthreads, ndata, cov), nonRecalFiles, QueryType.Isotope));
            }
            var inds = ArrayUtils.ConsecutiveInts(mqpar.FilePaths.Length);
            // The Peak type is fitted over every file in FilePaths, not only this layer's files,
            // each time this runs for a layer.
            tups.Add(new Tuple<double, IList<int>, QueryType>(CalcPepNormal(mqpar, inds, QueryType.Peak, nthreads, ndata, cov), inds, QueryType.Peak));
            // Entry 0 (recalibrated normal if there is one, otherwise non-recalibrated normal,
            // otherwise known proteins) sets the scale, and every other group is scaled to its
            // limit. Known proteins is always added and always uses all files, so tups is never
            // empty.
            for (int i = 1; i < tups.Count; i++)
            {
                // A group whose limit is 0 would make this factor infinite.
                CorrectPep(mqpar, tups[i].Item2, tups[i].Item3, tups[0].Item1 / tups[i].Item1, nthreads);
            }
            return tups[0].Item1;
        }

        /// <summary>
        /// Joins the per-key counts of every group and query type and returns their rounded median;
        /// for example counts 10, 20 and 50 give 20.
        /// </summary>
        private static int CountPepDataNormal(DorleRaParams mqpar, IList<int> recalFiles, IList<int> nonRecalFiles, CovarianceCollector cc, int nthreads)
        {
            var counts = new List<int>();
            if (recalFiles.Count > 0)
            {
                counts.AddRange(CountPepDataNormal(mqpar, recalFiles, QueryType.Multiplet, cc, nthreads));
                counts.AddRange(CountPepDataNormal(mqpar, recalFiles, QueryType.Isotope, cc, nthreads));
            }
            // Known-protein counts are collected over all files each time this runs for a file
            // layer, so with several layers the same data is counted again and added to cc again.
            var inds = ArrayUtils.ConsecutiveInts(mqpar.FilePaths.Length);
            counts.AddRange(CountPepDataNormal(mqpar, inds, QueryType.Peak, cc, nthreads));
            if (nonRecalFiles.Count > 0)
            {
                counts.AddRange(CountPepDataNormal(mqpar, nonRecalFiles, QueryType.Multiplet, cc, nthreads));
                counts.AddRange(CountPepDataNormal(mqpar, nonRecalFiles, QueryType.Isotope, cc, nthreads));
            }
            if (counts.Count == 0)
            {
                return int.MinValue;
            }
            return (int)Math.Round(counts.Median());
        }

        /// <summary>
        /// Sp groups are split only by recalibration state, with one fit per group.
        /// </summary>
        private static double CalcPepSp(DorleRaParams mqpar, IList<int> recalFiles, IList<int> nonRecalFiles, int nthreads, int ndata, double[,] cov)
        {
            List<Tuple<double, IList<int>>> tups = new List<Tuple<double, IList<int>>>();
            // Unlike the normal path, tups is empty when both lists are empty, and then tups[0]
            // throws.
            if (recalFiles.Count > 0)
            {
                tups.Add(new Tuple<double, IList<int>>(CalcPepSp(mqpar, recalFiles, nthreads, ndata, cov), recalFiles));
            }
            if (nonRecalFiles.Count > 0)
            {
                tups.Add(new Tuple<double, IList<int>>(CalcPepSp(mqpar, nonRecalFiles, nthreads, ndata, cov), nonRecalFiles));
            }
            for (int i = 1; i < tups.Count; i++)
            {
                // Example: a recalibrated limit of 0.02 and a non-recalibrated limit of 0.04 halve
                // the non-recalibrated Sp PEPs.
                CorrectPepSp(mqpar, tups[i].Item2, tups[0].Item1 / tups[i].Item1, nthreads);
            }
            return tups[0].Item1;
        }

        /// <summary>
        /// Multiplies the stored PEPs of one query type in the listed files by factor; with an
        /// empty list no work item runs.
        /// </summary>
        private static void CorrectPep(BasicParams mqpar, IList<int> fileInds, QueryType type, double factor, int nthreads)
        {
            new ThreadDistributor(nthreads, fileInds.Count, j => CorrectPep1(type, factor, mqpar.FilePaths[fileInds[j]])).Start();
        }

        private static void CorrectPep1(QueryType type, double factor, string filename)
        {
            var runLayer = new Run(filename).GetPosLayer();
            var identifications = runLayer.GetIdentifications(type);
            int n = identifications.Count;
            for (int i = 0; i < n; i++)
            {
                var peptide = identifications.GetPeptidesAt(i)[0];
                double score = peptide.Pep;
                // The correction is a plain multiplication, so a PEP can rise above 1.
                peptide.Pep = score * factor;
            }
            identifications.Write();
            runLayer.Dispose();
        }

        /// <summary>
        /// Example: two files with sums 0.3 and 0.1 and counts 20 and 20 add 0.4 to sumPep and 40
        /// to count.
        /// </summary>
        private static void CountPep(BasicParams mqpar, QueryType type, ref double sumPep, ref double count, double pepLimit, int nthreads)
        {
            int length = mqpar.FilePaths.Length;
            double[] sumPeps = new double[length];
            double[] counts = new double[length];
            // Each file writes its own slot, and the slots are summed only after all threads
            // finish.
            new ThreadDistributor(nthreads, length, j => CountPep1(type, out sumPeps[j], out counts[j], pepLimit, mqpar.FilePaths[j])).Start();

            sumPep += ArrayUtils.Sum(sumPeps);
            count += ArrayUtils.Sum(counts);
        }

        /// <summary>
        /// sumPep and count are out parameters bound to one file's array slots, so each work item
        /// writes only its own pair.
        /// </summary>
        private static void CountPep1(QueryType type, out double sumPep, out double count, double pepLimit, string filename)
        {
            var runLayer = new Run(filename).GetPosLayer();
            var identifications = runLayer.GetIdentifications(type);
            int n = identifications.Count;
            sumPep = 0;
            count = 0;
            for (int i = 0; i < n; i++)
            {
                var peptide = identifications.GetPeptidesAt(i)[0];
                double score = peptide.Pep;
                // Only identifications at or below the limit enter the mean that the global
                // calibration uses.
                if (score <= pepLimit)
                {
                    sumPep += score;
                    count++;
                }
            }
            runLayer.Dispose();
        }

        /// <summary>
        /// Unlike CorrectPep there is no query type here; all Sp identifications of each listed
        /// file are multiplied.
        /// </summary>
        private static void CorrectPepSp(BasicParams mqpar, IList<int> fileInds, double factor, int nthreads)
        {
            new ThreadDistributor(nthreads, fileInds.Count, j => CorrectPepSp1(factor, mqpar.FilePaths[fileInds[j]])).Start();
        }

        /// <summary>
        /// A plain multiplication as in CorrectPep1, followed by one write of the file's Sp set.
        /// </summary>
        private static void CorrectPepSp1(double factor, string filename)
        {
            var runLayer = new Run(filename).GetPosLayer();
            var identifications = runLayer.GetIdentificationsSp();
            int n = identifications.Count;
            for (int i = 0; i < n; i++)
            {
                var peptide = identifications.GetPeptidesAt(i)[0];
                double score = peptide.Pep;
                peptide.Pep = score * factor;
            }
            identifications.Write();
            runLayer.Dispose();
        }

        private static void FdrThresholdingNormal(DorleRaParams mqpar, IList<int> recalFiles, IList<int> nonRecalFiles, bool perFileThreshold, int nthreads)
        {
            if (recalFiles.Count > 0)
            {
                // Per query type and recalibration state, each group gets its own FDR threshold.
                // Known proteins are thresholded once over both file lists combined.
                FdrThresholdingNormal(mqpar, recalFiles, QueryType.Multiplet, perFileThreshold, nthreads);
                FdrThresholdingNormal(mqpar, recalFiles, QueryType.Isotope, perFileThreshold, nthreads);
            }
            if (nonRecalFiles.Count > 0)
            {
                FdrThresholdingNormal(mqpar, nonRecalFiles, QueryType.Multiplet, perFileThreshold, nthreads);
                FdrThresholdingNormal(mqpar, nonRecalFiles, QueryType.Isotope, perFileThreshold, nthreads);
            }
            // The two lists are concatenated, so a file index that appears in both would be
            // processed twice.
            int[] allFiles = ArrayUtils.Concat(recalFiles, nonRecalFiles);
            // The Peak pass runs after the Multiplet and Isotope passes of both groups, and it
            // uses one threshold set over the combined list.
            FdrThresholdingNormal(mqpar, allFiles, QueryType.Peak, perFileThreshold, nthreads);
        }

        /// <summary>
        /// Sp filtering has no Peak pass. Each non-empty recalibration group gets its own set of
        /// thresholds, and an empty group is skipped.
        /// </summary>
        private static void FdrThresholdingSp(DorleRaParams mqpar, IList<int> recalFiles, IList<int> nonRecalFiles, bool perFileThreshold, int nthreads)
        {
            if (recalFiles.Count > 0)
            {
                FdrThresholdingSp(mqpar, recalFiles, perFileThreshold, nthreads);
            }
            if (nonRecalFiles.Count > 0)
            {
                FdrThresholdingSp(mqpar, nonRecalFiles, perFileThreshold, nthreads);
            }
        }
    }
}
