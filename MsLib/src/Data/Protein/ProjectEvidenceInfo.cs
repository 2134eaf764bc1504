/*
 * Loads every row of a tab-separated evidence table into parallel per-column arrays and hands out
 * single rows as ProjectEvidenceEntry objects through GetEntry. The constructor first inspects the
 * header to choose between reporter and label-free handling, and for reporter files it collects
 * the uncorrected and corrected reporter column names. It then reads the text columns and maps raw
 * file names to global indices that start after the raw files already counted. Next it groups raw
 * files by experiment and fraction. Last it reads the numeric columns, zeroing non-finite
 * intensities and, for reporter files, imputing them. All arrays share one row order, so a single
 * index selects one evidence row across them.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BaseLibS.Mol;
using BaseLibS.Num;
using BaseLibS.Parse;
using MsLib.Data.Evidence;

namespace MsLib.Data.Protein {
    public class ProjectEvidenceInfo {
        public string[] sequences;
        public string[] modSequences;
        public string[] proteins;
        public int[] globalRawFileIndices;
        public string[] types;
        public string[] experiments;
        public string[] globalExperiments;
        public int[] charges;
        public double[] calRts;
        public double[] calRtsMin;
        public double[] calRtsMax;
        public double[] intensities;
        public double[] pif;
        /// <summary>
        /// Indexed as [channel][row] and filled only for reporter files; otherwise it stays null.
        /// GetEntry gathers one row across all channels.
        /// </summary>
        public double[][] reporterIntensities = null;
        public double[][] reporterIntensitiesCorrected = null;
        public EvidenceFileType evidenceFileType;
        /// <summary>
        /// Assigned only for reporter files, so it stays 0 for label-free files. For reporter files
        /// it is at least 1, because detection already requires a corrected reporter column.
        /// </summary>
        public int multiplicity;
        public bool hasFractions;
        public string[] allExperimentValues;
        public short[] allFractionValues;
        public string[] allRawFileNames;
        public ushort[] allVarMods;
        public ushort[] allInternalMods;
        public Dictionary<string, int> rawFileName2GlobalIndex;
        public Dictionary<int, short> globalRawFileIndex2Fraction;
        /// <summary>
        /// Indexed by an experiment's position in allExperimentValues. Each set holds the global
        /// indices of the raw files that have rows in that experiment.
        /// </summary>
        public HashSet<int>[] expInd2GlobalRawFileIndices;

        readonly ProteinQuantParams pqp;
        readonly int evidenceFileIndex;

        /// <summary>
        /// Class that models the protein-filtered part of an evidence file.
        /// </summary>
        /// <param name="evidenceFile"></param>
        /// <param name="evidenceFileIndex">Index in a multi-experiment project</param>
        /// <param name="rawFileCount"></param>
        /// <param name="pqp"></param>
        public ProjectEvidenceInfo(string evidenceFile, int evidenceFileIndex, int rawFileCount,
            ProteinQuantParams pqp) {
            this.pqp = pqp;
            this.evidenceFileIndex = evidenceFileIndex;
            evidenceFileType = DetectFileType(evidenceFile);
            string[] colNames = null;
            string[] colNamesCorrected = null;
            if (evidenceFileType == EvidenceFileType.Reporter) {
                // colNames and colNamesCorrected stay null for other file types and are only read
                // later under the same reporter condition.
                multiplicity = DetermineReporterMultiplicity(evidenceFile, out colNames, out colNamesCorrected);
            }
            bool hasExps = TabSep.HasColumn("Experiment", evidenceFile, '\t');
            hasFractions = TabSep.HasColumn("Fraction", evidenceFile, '\t');
            // The order of this list fixes the indices into cols used below: 0 sequence, 1
            // modified sequence, 2 proteins, 3 raw file, 4 type, and 5 experiment when that column
            // exists.
            string[] requiredCols = { "Sequence", "Modified sequence", "Proteins", "Raw file", "Type" };
            if (hasExps) {
                requiredCols = requiredCols.Concat("Experiment");
            }
            string[][] cols = TabSep.GetColumns(requiredCols, evidenceFile, 0, '\t');
            sequences = cols[0];
            modSequences = cols[1];
            HashSet<ushort> varMods = new HashSet<ushort>();
            HashSet<ushort> intMods = new HashSet<ushort>();
            // Legacy abbreviations are expanded before parsing, and the expanded string replaces
            // the stored one. GetEntry therefore returns the expanded form too.
            for (int i = 0; i < modSequences.Length; i++) {
                modSequences[i] = ReplaceLegacyMods(modSequences[i]);
                PeptideModificationState pms = PeptideModificationState.FromString(modSequences[i]).Item2;
                foreach (ushort mod in pms.GetAllModifications()) {
                    varMods.Add(mod);
                }
                foreach (ushort mod in pms.GetAllInternalModifications()) {
                    intMods.Add(mod);
                }
            }
            // These hold the distinct modification ids over all rows, in HashSet enumeration order
            // rather than any sorted order.
            allVarMods = varMods.ToArray();
            allInternalMods = intMods.ToArray();
            proteins = cols[2];
            string[] rawFiles = cols[3];
            allRawFileNames = rawFiles.UniqueValues();
            rawFileName2GlobalIndex = CreateRawFileMap(allRawFileNames, rawFileCount);
            globalRawFileIndices = new int[rawFiles.Length];
            for (int i = 0; i < rawFiles.Length; i++) {
                // Every name is found in the map, because the map was built from the unique values
                // of this same column.
                globalRawFileIndices[i] = rawFileName2GlobalIndex[rawFiles[i]];
            }
            types = cols[4];
            if (hasExps) {
                experiments = cols[5];
                globalExperiments = new string[experiments.Length];
                allExperimentValues = experiments.UniqueValues();
                // The sort is required by the BinarySearch below. On an unsorted array
                // BinarySearch can return a negative index, and indexing the set array with it
                // would throw.
                Array.Sort(allExperimentValues);
                expInd2GlobalRawFileIndices = new HashSet<int>[allExperimentValues.Length];
                for (int i = 0; i < expInd2GlobalRawFileIndices.Length; i++) {
                    expInd2GlobalRawFileIndices[i] = new HashSet<int>();
                }
                for (int i = 0; i < experiments.Length; i++) {
                    int ind = Array.BinarySearch(allExperimentValues, experiments[i]);
                    expInd2GlobalRawFileIndices[ind].Add(globalRawFileIndices[i]);
                }
            } else {
                // Without an Experiment column every row gets the same placeholder value. The
                // result is a single experiment whose set holds all raw files, and a one-element
                // array needs no sort for BinarySearch.
                experiments = ArrayUtils.FillArray("NoExperiment", types.Length);
                allExperimentValues = experiments.UniqueValues();
                expInd2GlobalRawFileIndices = new HashSet<int>[allExperimentValues.Length];
                for (int i = 0; i < expInd2GlobalRawFileIndices.Length; i++) {
                    expInd2GlobalRawFileIndices[i] = new HashSet<int>();
                }
                for (int i = 0; i < experiments.Length; i++) {
                    int ind = Array.BinarySearch(allExperimentValues, experiments[i]);
                    expInd2GlobalRawFileIndices[ind].Add(globalRawFileIndices[i]);
                }
            }

            charges = TabSep.GetIntColumn("Charge", evidenceFile, '\t');
            globalRawFileIndex2Fraction = new Dictionary<int, short>();
            if (hasFractions) {
                short[] allFractions = TabSep.GetShortColumn("Fraction", evidenceFile, '\t');

                allFractionValues = allFractions.UniqueValues();
                // The first row seen for a raw file decides that file's fraction. Later rows of
                // the same raw file are not checked against it.
                for (int i = 0; i < globalRawFileIndices.Length; i++) {
                    if (!globalRawFileIndex2Fraction.ContainsKey(globalRawFileIndices[i])) {
                        globalRawFileIndex2Fraction.Add(globalRawFileIndices[i], allFractions[i]);
                    }
                }
            } else {
                allFractionValues = new short[0];
            }
            // This order fixes the layout of d: 0 retention time, 1 start, 2 finish, 3 intensity,
            // 4 PIF. The uncorrected reporter columns follow, and then the corrected ones.
            requiredCols = new[] { "Calibrated Retention Time", "Calibrated Retention Time Start", "Calibrated Retention Time Finish", "Intensity", "PIF" };
            if (evidenceFileType == EvidenceFileType.Reporter) {
                requiredCols = requiredCols.Concat(colNames);
                requiredCols = requiredCols.Concat(colNamesCorrected);
            }
            double[][] d = new double[0][];
            try {
                d = TabSep.GetDoubleColumns(requiredCols, evidenceFile, '\t');
            } catch (ArgumentException) {
                requiredCols = new[] { "Calibrated retention time", "Calibrated retention time start", "Calibrated retention time finish", "Intensity", "PIF" };
                if (evidenceFileType == EvidenceFileType.Reporter) {
                    requiredCols = requiredCols.Concat(colNames);
                    requiredCols = requiredCols.Concat(colNamesCorrected);
                }
                d = TabSep.GetDoubleColumns(requiredCols, evidenceFile, '\t');
            }
            calRts = d[0];
            calRtsMin = d[1];
            calRtsMax = d[2];
            intensities = d[3];
            // Non-finite intensities become 0 in place. For label-free files these zeros are kept;
            // for reporter files the next step imputes them.
            Cleanup(intensities);
            if (evidenceFileType == EvidenceFileType.Reporter) {
                intensities = ReplaceMissingsByGaussianForOneColumn(0.3, 1.4, intensities);
            }
            pif = d[4];
            if (evidenceFileType == EvidenceFileType.Reporter) {
                reporterIntensities = new double[multiplicity][];
                reporterIntensitiesCorrected = new double[multiplicity][];
                for (int i = 0; i < multiplicity; i++) {
                    // Corrected columns begin after all the uncorrected ones, which assumes both
                    // name lists have multiplicity entries. Example: with multiplicity 6, the
                    // uncorrected columns sit at d[5..10] and the corrected ones at d[11..16].
                    reporterIntensities[i] = d[5 + i];
                    reporterIntensitiesCorrected[i] = d[5 + multiplicity + i];
                }
            }
        }

        /// <summary>
        /// Works in place on the caller's array, so intensities is changed directly.
        /// </summary>
        private static void Cleanup(double[] intensities) {
            // NaN and Infinity handling
            for (int i = 0; i < intensities.Length; i++) {
                if (double.IsNaN(intensities[i]) || double.IsInfinity(intensities[i])) {
                    intensities[i] = 0;
                }
            }
        }

        /// <summary>
        /// Imputes missing values in log space from a narrowed Gaussian placed below the observed
        /// values, and modifies the passed array in place. Example: with a log mean of 20 and a
        /// stddev of 2, shift 1.4 and width 0.3 give draws around 17.2 with stddev 0.6.
        /// </summary>
        private static double[] ReplaceMissingsByGaussianForOneColumn(double width, double shift, double[] intensities) {
            // The fixed seed makes the imputed values the same on every run for the same input.
            Random2 rand = new Random2(7);
            for (int i = 0; i < intensities.Length; i++) {
                // Zeros left by Cleanup become negative infinity and negative values become NaN.
                // Both count as missing below.
                intensities[i] = Math.Log(intensities[i]);
            }
            List<double> list = new List<double>();
            foreach (var intens in intensities) {
                if (!(double.IsNaN(intens) || double.IsInfinity(intens))) {
                    list.Add(intens);
                }
            }
            double stddev;
            // The mean and standard deviation come only from finite log values, so the missing
            // entries do not distort them.
            double mean = list.MeanAndStddev(out stddev);
            double mean2 = mean - shift * stddev;
            double stddev2 = stddev * width;
            for (int i = 0; i < intensities.Length; i++) {
                if (double.IsNaN(intensities[i]) || double.IsInfinity(intensities[i])) {
                    intensities[i] = rand.NextGaussian(mean2, stddev2);
                }
            }
            for (int i = 0; i < intensities.Length; i++) {
                // This converts back to the linear scale. Observed values return to their original
                // numbers, apart from floating-point rounding.
                intensities[i] = Math.Exp(intensities[i]);
            }
            return intensities;
        }

        /// <summary>
        /// This is the number of evidence rows, taken from the Sequence column that every array
        /// shares.
        /// </summary>
        public int Count => sequences.Length;

        /// <summary>
        /// Example outputs are "Detected label-free quantification." or "Detected reporter
        /// quantification 10-plex."; the plex count is appended for every type except Lfq.
        /// </summary>
        public string GetParseMessage() {
            string str = "Detected ";
            switch (evidenceFileType) {
                case EvidenceFileType.Lfq: str += "label-free quantification."; break;
                case EvidenceFileType.Reporter: str += "reporter quantification "; break;
                case EvidenceFileType.Ms1Labels: str += "MS1 labels "; break;
            }
            if (evidenceFileType != EvidenceFileType.Lfq) {
                str += multiplicity + "-plex.";
            }
            return str;
        }

        private static EvidenceFileType DetectFileType(string evidenceFile) {
            if (IsReporter(evidenceFile)) {
                return EvidenceFileType.Reporter;
            }
            return EvidenceFileType.Lfq;
        }

        /// <summary>
        /// A file counts as reporter as soon as any header starts with the corrected reporter
        /// prefix.
        /// </summary>
        private static bool IsReporter(string evidenceFile) {
            string[] names = TabSep.GetColumnNames(evidenceFile, '\t');
            foreach (var name in names) {
                if (name.StartsWith("Reporter intensity corrected")) { return true; }
            }
            return false;
        }

        /// <summary>
        /// Determines the plexity of a reporter experiment by parsing the column names
        /// </summary>
        /// <param name="evidenceFile"></param>
        /// <param name="colNames"></param>
        /// <param name="colNamesCorrected"></param>
        /// <returns></returns>
        private static int DetermineReporterMultiplicity(string evidenceFile, out string[] colNames, out string[] colNamesCorrected) {
            string[] names = TabSep.GetColumnNames(evidenceFile, '\t');
            List<int> nrList = new List<int>();
            List<string> namesCorrectedList = new List<string>();
            List<string> namesList = new List<string>();
            foreach (var name in names) {
                // The corrected prefix must be tested first, because the plain "Reporter
                // intensity" prefix would also match corrected columns and put them in the wrong
                // list.
                if (name.StartsWith("Reporter intensity corrected")) {
                    namesCorrectedList.Add(name);
                    string label = name.Substring(name.LastIndexOf(' ') + 1);
                    // The text after the last space must parse as an integer, otherwise int.Parse
                    // throws FormatException and construction fails.
                    nrList.Add(int.Parse(label));
                } else if (name.StartsWith("Reporter intensity")) {
                    namesList.Add(name);
                }
            }
            colNames = namesList.ToArray();
            colNamesCorrected = namesCorrectedList.ToArray();
            // The multiplicity is the count of corrected columns, whatever their numbering, and it
            // is -1 when there are none.
            return nrList.Count == 0 ? -1 : nrList.Count;
        }

        /// <summary>
        /// Plain string replacement of three legacy abbreviations with full modification names.
        /// Text without them is returned unchanged.
        /// </summary>
        public static string ReplaceLegacyMods(string modSequence) {
            string mod = modSequence.Replace("(ac)", "(Acetyl (Protein N-term))");
            mod = mod.Replace("(ox)", "(Oxidation (M))");
            mod = mod.Replace("(de)", "(Deamidation (NQ))");
            return mod;
        }

        /// <summary>
        /// Global indices continue after rawFileCount so raw files from several evidence files do
        /// not collide. Example: rawFileCount 3 and two names map to 3 and 4.
        /// </summary>
        private static Dictionary<string, int> CreateRawFileMap(string[] allRawFileNames, int rawFileCount) {
            Dictionary<string, int> rawFileName2GlobalIndex = new Dictionary<string, int>();
            for (int i = 0; i < allRawFileNames.Length; i++) {
                // Dictionary.Add throws on a repeated key, so the names passed in must be
                // distinct.
                rawFileName2GlobalIndex.Add(allRawFileNames[i], i + rawFileCount);
            }
            return rawFileName2GlobalIndex;
        }

        /// <summary>
        /// Builds an entry for one row by gathering that row's value from every reporter channel.
        /// Reporter arrays and PIF are supplied only for reporter files; otherwise they are null
        /// and NaN.
        /// </summary>
        public ProjectEvidenceEntry GetEntry(int index) {
            double[] reporterIntensityArr = null;
            double[] reporterIntensityArrCorr = null;
            if (evidenceFileType == EvidenceFileType.Reporter) {
                reporterIntensityArr = new double[multiplicity];
                reporterIntensityArrCorr = new double[multiplicity];
                for (int i = 0; i < multiplicity; i++) {
                    reporterIntensityArr[i] = reporterIntensities[i][index];
                    reporterIntensityArrCorr[i] = reporterIntensitiesCorrected[i][index];
                }
            }
            // Protein groups are separated by semicolons, and empty pieces such as those from a
            // trailing semicolon are dropped.
            string[] prots = proteins[index].Split(new []{';'}, StringSplitOptions.RemoveEmptyEntries);
            var entry = new ProjectEvidenceEntry(
                sequences[index],
                modSequences[index],
                prots,
                globalRawFileIndices[index],
                types[index],
                charges[index],
                calRts[index],
                calRtsMin[index],
                calRtsMax[index],
                intensities[index],
                reporterIntensityArr,
                reporterIntensityArrCorr,
                pqp.decompressionFactors[evidenceFileIndex],
                evidenceFileType == EvidenceFileType.Reporter ? pif[index] : double.NaN);
            return entry;
        }

    }
}
