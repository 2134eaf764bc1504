/*
 * Runs per-raw-file DIA library matching in three stages and persists the state carried between
 * them. Process1, Process2 and Process3 each read the parameters file and open a Tims or non-Tims
 * run for the chosen raw file. Each then hands its matching ProcessImpl stage to
 * ProcessLibraryDia. Process1 creates a fresh concrete LibraryDia, while the later stages load the
 * object written by the stage before, so the stages must run in order. After each stage the whole
 * object, recalibration fields included, is binary-serialized to the ".diadata" path.
 * FindBestMatches scores each range's slice data in parallel, writes the results, then gathers
 * second scores over all slices to compute and store q-values.
 */
using System;
using System.IO;
using System.Runtime.Serialization.Formatters.Binary;
using BaseLibS.Mol;
using BaseLibS.Num;
using BaseLibS.Ms;
using BaseLibS.Util;
using DorleRaLibS.Domains.Peptides.Basic;
using DorleRaLibS.Domains.Peptides.Data;
using DorleRaLibS.Domains.Peptides.Dia.Activities;
using DorleRaLibS.Domains.Peptides.Dia.Library;

namespace DorleRaLibS.Domains.Peptides.Dia.Data {
    [Serializable]
    public abstract class LibraryDia {
        /// <summary>
        /// Recalibration data, tolerances and mass-accuracy curves stored on the instance, so they
        /// survive the serialization between stages.
        /// </summary>
        internal RecalRegion[] rtRegion;
        internal LinearRecalibration[] linearRtRecalData;
        internal double[] linearDeltaRt;
        internal IDiaMzRecalibrationData linearPrecMzRecalData;
        internal IDiaMzRecalibrationData linearFragMzRecalData;
        internal IDiaMzRecalibrationData nonlinearPrecMzRecalData;
        internal IDiaMzRecalibrationData nonlinearFragMzRecalData;

        internal double linearPrecMassTolPpm;
        internal double linearFragMassTolPpm;
        internal double nonlinearPrecMassTolPpm;
        internal double nonlinearFragMassTolPpm;

        internal LinearInterpolator movingPrecMassAccuracy;
        internal LinearInterpolator movingFragMassAccuracy;
        /// <summary>
        /// The three stage hooks share one signature so that ProcessLibraryDia can call any of
        /// them. nranges is the slice count and nlibs the library count. ind2K0Inv returns the
        /// reciprocal of the Index2K0Ms1 value on Tims runs and 0 otherwise. The last argument
        /// receives gp.diaMassWindowFactor.
        /// </summary>
        public abstract void ProcessImpl1(
            GroupParams gp,
            int nthreads,
            int nranges,
            int nlibs,
            string basePath,
            Modification[] fixedMods,
            IDiaScoringMethod scoringMethod,
            double[] rts,
            Func<int, double> ind2K0Inv,
            double recalNwindowsMass1);
        public abstract void ProcessImpl2(
            GroupParams gp,
            int nthreads,
            int nranges,
            int nlibs,
            string basePath,
            Modification[] fixedMods,
            IDiaScoringMethod scoringMethod,
            double[] rts,
            Func<int, double> ind2K0Inv,
            double recalNwindowsMass1);
        public abstract void ProcessImpl3(
            GroupParams gp,
            int nthreads,
            int nranges,
            int nlibs,
            string basePath,
            Modification[] fixedMods,
            IDiaScoringMethod scoringMethod,
            double[] rts,
            Func<int, double> ind2K0Inv,
            double recalNwindowsMass1);

        /// <summary>
        /// FindBestMatches reads each slice through the unprocessed reader, and GetSecondScores and
        /// GetTotalMatchCount re-read the written results through the processed reader.
        /// </summary>
        public abstract DiaSliceData ReadDiaDataUnprocessed(string rawFilePath, int i);
        public abstract DiaSliceData ReadDiaDataProcessed(string rawFilePath, int i);

        /// <summary>
        /// Stage one picks the concrete class by run type: LibraryDiaTims for Tims runs,
        /// LibraryDiaSimple otherwise. Nothing is read from disk first, so any earlier .diadata
        /// file at this base path is replaced.
        /// </summary>
        internal static void Process1(string mqparFile, int fileIndex, int nthreads) {
            var mqpar = DorleRaParams.Read(mqparFile);

            var gp = mqpar.GetGroupParamsForFile(fileIndex);
            var rawFilePath = mqpar.RawFilePath(fileIndex);

            GenericRun run;
            if (!gp.lcmsRunType.IsTims) run = new Run(rawFilePath);
            else run = new TimsRun(rawFilePath);
            // The number of range combinations in the run becomes the slice count passed as
            // nranges everywhere below.
            int numSlices = DiaRangeCombination.GetCount(run);
            string basePath = DorleRaTasks.GetPosLayerBasePath(rawFilePath);
            LibraryDia ld;
            if (!gp.lcmsRunType.IsTims) ld = new DataSimple.LibraryDiaSimple();
            else ld = new DataTims.LibraryDiaTims();
            ProcessLibraryDia(gp, nthreads, run, numSlices, basePath, ld.ProcessImpl1);
            WriteLibraryDia(ld, basePath);
        }

        internal static void Process2(string mqparFile, int fileIndex, int nthreads) {
            var mqpar = DorleRaParams.Read(mqparFile);

            var gp = mqpar.GetGroupParamsForFile(fileIndex);
            var rawFilePath = mqpar.RawFilePath(fileIndex);
            GenericRun run;
            if (!gp.lcmsRunType.IsTims) run = new Run(rawFilePath);
            else run = new TimsRun(rawFilePath);
            int numSlices = DiaRangeCombination.GetCount(run);
            string basePath = DorleRaTasks.GetPosLayerBasePath(rawFilePath);
            // Needs the file written by an earlier stage; FileMode.Open throws if it is missing.
            LibraryDia ld = ReadLibraryDia(basePath);
            ProcessLibraryDia(gp, nthreads, run, numSlices, basePath, ld.ProcessImpl2);
            WriteLibraryDia(ld, basePath);
        }
        internal static void Process3(string mqparFile, int fileIndex, int nthreads) {
            var mqpar = DorleRaParams.Read(mqparFile);
            var gp = mqpar.GetGroupParamsForFile(fileIndex);
            var rawFilePath = mqpar.RawFilePath(fileIndex);
            GenericRun run;
            if (!gp.lcmsRunType.IsTims) run = new Run(rawFilePath);
            else run = new TimsRun(rawFilePath);
            int numSlices = DiaRangeCombination.GetCount(run);
            string basePath = DorleRaTasks.GetPosLayerBasePath(rawFilePath);
            LibraryDia ld = ReadLibraryDia(basePath);
            ProcessLibraryDia(gp, nthreads, run, numSlices, basePath, ld.ProcessImpl3);
            DiaQuant.PrepareQuant(ld, numSlices, basePath, gp.diaFeatureQuantMethod);

            // Removes the "_tmp" slice files that WriteDiaDataUnprocessed produces. This happens
            // only after stage three and quantification preparation, which come first.
            for (int i = 0; i < numSlices; i++) DeleteDiaDataUnprocessed(basePath, i);
            WriteLibraryDia(ld, basePath);
            // Per-file ML scoring runs unless gp.diaGlobalMl is set and mqpar.HasDiaNoMl is false.
            if (!gp.diaGlobalMl || mqpar.HasDiaNoMl) 
                DiaScoringMl.RunMlPerFile(gp, mqpar, fileIndex, nthreads);
        }

        internal static string DataPath(string rawFilePath) {
            // The argument is the positional-layer base path, so base path "x" gives "x.diadata".
            return rawFilePath + ".diadata";
        }

        internal static LibraryDia ReadLibraryDia(string basePath) {
            using (FileStream stream = new FileStream(DataPath(basePath), FileMode.Open)) {
                BinaryFormatter formatter = new BinaryFormatter();
                return (LibraryDia)formatter.Deserialize(stream);
            }
        }

        static void WriteLibraryDia(LibraryDia ld, string basePath) {
            // FileMode.Create truncates any existing file, so a smaller state never leaves stale
            // bytes behind.
            using (FileStream stream = new FileStream(DataPath(basePath), FileMode.Create)) {
                BinaryFormatter formatter = new BinaryFormatter();
                formatter.Serialize(stream, ld);
            }
        }

        static void ProcessLibraryDia(GroupParams gp, int nthreads, GenericRun run, int nranges, string basePath,
            Action<GroupParams, int, int, int, string, Modification[], IDiaScoringMethod, double[], Func<int, double>, double> calc)
        {
            var fixedMods = Modification.FromStrings(gp.fixedModifications);
            // Scoring method built from gp.diaScoreN and the class-wide scorePrecursorWeight.
            IDiaScoringMethod scoringMethod = new SumTopN(gp.diaScoreN, scorePrecursorWeight);
            RawFileLayer rfl = run.GetPosLayerGeneric().RawFileLayer;
            var isBoxcar = gp.lcmsRunType.IsBoxcar;
            double[] rts = DiaRtPredict.GetRts(run, isBoxcar);
            // Evidence paths take precedence: if any exist, their count is the library count,
            // otherwise the library path count is used.
            int nlibs = gp.diaEvidencePaths.Length != 0 ? gp.diaEvidencePaths.Length : gp.diaLibraryPaths.Length;

            int timsStep = gp.timsStep;
            // The mobility lambda only touches rfl on Tims runs and returns 0 on other runs. Index
            // i is scaled by timsStep before the lookup, so timsStep 2 and i 5 look up index 10.
            calc(gp, nthreads, nranges, nlibs, basePath, fixedMods, scoringMethod, rts, i => gp.lcmsRunType.IsTims ? 1 / rfl.Index2K0Ms1(0, new double[] { i * timsStep })[0] : 0, gp.diaMassWindowFactor);
        }

        public static void DeleteDiaDataUnprocessed(string rawFilePath, int i) {
            File.Delete(DiaDataFactory.DataPath(rawFilePath + "_tmp", i));
        }

        internal static void WriteDiaData(DiaSliceData diaData, string posLayerBasePath, int i) {
            DiaDataFactory.Write(diaData, posLayerBasePath, i);
        }

        internal static void WriteDiaDataUnprocessed(DiaSliceData diaData, string posLayerBasePath, int i) {
            DiaDataFactory.Write(diaData, posLayerBasePath + "_tmp", i);
        }

        internal void FindBestMatches(int nranges,
            LinearRecalibration[] rtRecalData, double[] deltaRt, RecalRegion[] rtRegion1,
            IDiaMzRecalibrationData precMzRecalData, IDiaMzRecalibrationData fragMzRecalData,
            double precMassTolPpm, double fragMassTolPpm,
            LinearRecalibration[] imsRecalData, double[] deltaK0Inv, RecalRegion[] imsRegion1, 
            double minScore, double[] rts, Func<int, double> ind2K0Inv,
            IDiaScoringMethod scoringMethod, Modification[] fixedMods, int nthreads, string path, GroupParams gp, bool lastRound, 
            LinearInterpolator precMassAccuracy, LinearInterpolator fragMassAccuracy) {
            // Each range index is handled by one worker, which reads, matches and writes its own
            // slice file. The other arguments are shared by all workers.
            var threadDistributor = new ThreadDistributor(nthreads, nranges, i => {
                var diaData = ReadDiaDataUnprocessed(path, i);
                diaData.FindBestMatches(precMzRecalData, fragMzRecalData, precMassTolPpm, fragMassTolPpm, rtRecalData, deltaRt, rtRegion1,
                                        imsRecalData, deltaK0Inv, imsRegion1, minScore, rts, ind2K0Inv,
                                        scoringMethod, fixedMods, gp.diaPrecursorFilterType, gp.diaMinFragmentOverlapScore, gp.diaMinPrecursorScore, gp.diaMinProfileCorrelation > 0, gp.diaMinProfileCorrelation, lastRound, precMassAccuracy, fragMassAccuracy, gp.diaFeatureQuantMethod);
                WriteDiaData(diaData, path, i);
            });
            threadDistributor.Start();
            // Reads back every processed slice, so it relies on all the writes above being
            // finished.
            var res = GetSecondScores(nranges, path);
            double[] secondScores = res.Item1; int[][] labels = res.Item2; int[] groups = res.Item3;
            int nlibs = ArrayUtils.UniqueValues(groups).Length;
            // nlibs here counts the distinct LibraryInd values actually present, not the
            // configured libraries. With a single value the group labels are dropped and q-values
            // are computed over all matches together. Groups {0,0,1} give nlibs 2 and are kept.
            if (nlibs == 1) groups = null;
            var pep = DiaScoringMl.CalcQvalues(secondScores, labels, groups, nlibs);
            DiaScoringMl.SetQvalues(this, nranges, path, pep);
        }

        /// <summary>
        /// Works in two passes: the first counts matches to size the arrays exactly, and the second
        /// fills them, so each slice file is read twice. Labels are one-element arrays, 1 for decoy
        /// and 0 for target. Entries are ordered range by range and match by match, which is the
        /// order of the scores passed to CalcQvalues.
        /// </summary>
        internal (double[] scores, int[][] labels, int[] fileGroups) GetSecondScores(int nranges, string rawFilePath) {
            int totalMatchCount = GetTotalMatchCount(nranges, rawFilePath);
            double[] scores = new double[totalMatchCount];
            var labels = new int[totalMatchCount][];
            var groups = new int[totalMatchCount];
            int counter = 0;
            for (int i = 0; i < nranges; i++) {
                var diaData = ReadDiaDataProcessed(rawFilePath, i);
                var matches = diaData.Matches;
                foreach (var diaLibraryMatch in matches) {
                    scores[counter] = diaLibraryMatch.SecondScore;
                    labels[counter] = new[] {diaLibraryMatch.IsDecoy ? 1 : 0};
                    groups[counter] = diaLibraryMatch.LibraryInd;
                    counter++;
                }
            }

            return (scores, labels, groups);
        }

        internal int GetTotalMatchCount(int nranges, string rawFilePath) {
            int totalMatchCount = 0;
            for (int i = 0; i < nranges; i++) {
                var diaData = ReadDiaDataProcessed(rawFilePath, i);
                totalMatchCount += diaData.Matches.Length;
            }

            return totalMatchCount;
        }

        /// <summary>
        /// Class-wide constants for the DIA pipeline; of these, only scorePrecursorWeight is used
        /// within this class.
        /// </summary>
        public static readonly double recalQvalue = 0.02;
        public static readonly double regionQvalue = 0.15;
        public static readonly double matchQvalue = double.MaxValue;
        public static readonly double scorePrecursorWeight = 1;
        public static readonly bool differentGradientLengths = true;
        public static readonly bool supplementDeamidation = true;
        public static readonly double sidednessThreshold = 0.5;
        public static readonly bool hardCcsFilter = false;
        public static readonly bool hardRtFilter = false;
        public static readonly bool hardPrecMzFilter = true;
        public static readonly bool hardFragMzFilter = true;
    }
}
