/*
 * Runs peptide database searches over APL spectrum files and builds a protein summary from the
 * .res result files they produce. The job entry points read a list of APL and parameter file pairs
 * and give every jobCount-th pair to one worker. For each pair the code loads the protein, peptide
 * and modified-peptide sets and reads spectra in ascending precursor mass. It walks the modified
 * peptides in ascending mass and keeps a sliding window of candidates, scoring each spectrum
 * against that window. Result lines collect in a shared buffer that is written to the .res file in
 * batches and once more at the end. AssembleProteins reads those .res files back to group proteins
 * by the peptides they share.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BaseLibS.Param;
using BaseLibS.Num.Vector;
using BaseLibS.Num;
using System.IO;
using BaseLibS.Ms;
using BaseLibS.Graph.Base;
using BaseLibS.Util;
using System.Threading;
using BaseLibS.Ms.Data;
using BaseLibS.Mol;
using BaseLibS.Ms.Data.Protein;
using MsLib.Predict.Rank;
using MsLib.Data.ModPep;
using BaseLibS.Data;
using MsLib.Data.Peptide;
using MsLib.Search.Crosslink;
using MsLib.Util;
using MsLib.Predict.Intens;
using BaseLibS.Parse;
using MsLib.Predict;

namespace MsLib.Search
{
    /// <summary>
    /// Holds static methods only; the public static fields below are the only state shared across
    /// calls, so changing them affects every search in the process.
    /// </summary>
    public static class AndromedaAnalysis
    {
        /// <summary>
        /// Compared with the integer on the first line of a search folder's version file; any
        /// mismatch makes CheckSearchFolder delete that folder.
        /// </summary>
        public static int andromedaVersion = 24;
        public static int andromedaCacheSize = 350000;
        /// <summary>
        /// Returned as the second element of IntensityPredictionModel's result whenever a real
        /// prediction model is chosen; the same array instance is handed out each time.
        /// </summary>
        public static int[] topIntens = new int[] { 3, 5, 7, 10, 13 };

        /// <summary>
        /// Splits the pairs listed in andromeda/aplfiles among jobCount workers by striding: worker
        /// jobIndex takes indices jobIndex, jobIndex+jobCount and so on. For example, jobIndex 1 of
        /// 3 searches pairs 1, 4 and 7. Every worker must read the same list, in the order
        /// GetAparAplFiles sorts it, for the shares to neither overlap nor leave gaps.
        /// </summary>
        public static void SearchFile(string searchFolder, string combinedFolder, int jobIndex, int jobCount, int delay, bool firstSearch, CalculationType calculationType, bool useDotNetCore, bool profilePerformance)
        {
            EnsureFolder(searchFolder);
            string aplFolder = Path.Combine(combinedFolder, "andromeda");
            string[] apars, apls;

            // Path.Combine with a single argument returns "aplfiles" unchanged, so the list is
            // read from andromeda/aplfiles.
            GetAparAplFiles(Path.Combine(aplFolder, Path.Combine("aplfiles")), out apars, out apls);

            for(int i = jobIndex; i < apars.Length; i += jobCount)
            {
                // Sleeps before each file; the inner SearchFile sleeps for delay again before
                // loading, so each file waits twice.
                System.Threading.Thread.Sleep(delay);
                // The first-search flag is passed through, but MS3-cleavable mode is always off on
                // this path.
                SearchFile(searchFolder, apars[i], apls[i], delay, firstSearch, calculationType, useDotNetCore, profilePerformance, false);
            }
        }

        /// <summary>
        /// Uses the same striding as SearchFile, but over the pairs in andromeda/secpepFiles, taken
        /// in file order without sorting. These pairs are always searched as a non-first search
        /// with MS3-cleavable mode off.
        /// </summary>
        public static void SecpepSearchFile(string searchFolder, string combinedFolder, int jobIndex, int jobCount, int delay,
            CalculationType calculationType, bool useDotNetCore, bool profilePerformance)
        {
            List<string> aplFiles, parFiles;
            ReadSecpepAplFiles(combinedFolder, out aplFiles, out parFiles, false);

            for (int i = jobIndex; i < parFiles.Count; i += jobCount)
            {
                System.Threading.Thread.Sleep(delay);
                SearchFile(searchFolder, parFiles[i], aplFiles[i], delay, false, calculationType, useDotNetCore, profilePerformance, false);
            }
        }

        public static void EnsureFolder(string path)
        {
            if (!Directory.Exists(path))
            {
                Directory.CreateDirectory(path);
            }
        }

        /// <summary>
        /// Loads the parameters from the parameter file path and delegates to the overload that
        /// takes AndromedaParams.
        /// </summary>
        public static void SearchFile(string searchFolder, string parFile, string aplFile, int delay, bool firstSearch, CalculationType calculationType,
            bool useDotNetCore, bool profilePerformance, bool isMs3Cleavable)
        {
            SearchFile(searchFolder, new AndromedaParams(parFile), aplFile, delay, firstSearch, calculationType, useDotNetCore, profilePerformance, isMs3Cleavable);
        }

        /// <summary>
        /// Checks fixed modifications before any waiting or data loading, so a conflicting
        /// parameter set fails at once. It then builds a peptide list controller rooted at the
        /// search folder and runs the search.
        /// </summary>
        public static void SearchFile(string searchFolder, AndromedaParams param, string aplFile, int delay, bool firstSearch, CalculationType calculationType,
            bool useDotNetCore, bool profile, bool isMs3Cleavable)
        {
            CheckFixedModifications(param.FixedModifications);
            // Skipped entirely when delay is zero or negative.
            if (delay > 0) Thread.Sleep(delay);
            PeptideListController plc = new PeptideListController(searchFolder);

            GoProtein(param, aplFile, plc, firstSearch, searchFolder, calculationType, useDotNetCore, profile, isMs3Cleavable);
        }

        /// <summary>
        /// Throws when two fixed modifications, or one modification naming the same amino acid
        /// twice, target the same amino acid; the message reports this as unsupported. For example,
        /// fixed mods on C and on C,M fail at C. An empty list passes.
        /// </summary>
        public static void CheckFixedModifications(IEnumerable<string> fixedModifications)
        {
            Dictionary<char, Modification2> mods = new Dictionary<char, Modification2>();

            foreach (string t in fixedModifications)
            {
                Modification2 mod = new Modification2(t);

                for (int i = 0; i < mod.AaCount; i++)
                {
                    char aa = mod.GetAaAt(i);

                    if (mods.ContainsKey(aa)) throw new Exception("There are two fixed modifications for amino acid " + aa + ", " + mods[aa].Name +
                        " and " + mod.Name + ". This is not supported");

                    mods.Add(aa, mod);
                }
            }
        }

        /// <summary>
        /// Deletes the whole folder when its version file is missing or does not hold
        /// andromedaVersion, so stale contents are removed before searching. A folder that does not
        /// exist is left alone.
        /// </summary>
        public static void CheckSearchFolder(string folder)
        {
            if (!Directory.Exists(folder)) return; //no directory means no files that can conflict with current version, we're safe
            string ver = Path.Combine(folder, Util.Suffix.ver);
            if (!File.Exists(ver) || WrongVersion(ver)) FileUtils.Rmdir(folder);
        }

        /// <summary>
        /// Returns true when the first line is not an integer or differs from andromedaVersion. An
        /// empty file reads as null, which TryParse rejects, so it counts as the wrong version.
        /// </summary>
        private static bool WrongVersion(string file)
        {
            StreamReader sw = new StreamReader(file);
            string line = sw.ReadLine();
            int ver;
            bool vr = int.TryParse(line, out ver);
            sw.Close();
            return !vr || ver != andromedaVersion;
        }

        /// <summary>
        /// Loads the protein, peptide and modified-peptide sets for these parameters with a thread
        /// count of 1 and searches the APL file with one thread. It then disposes all three sets.
        /// </summary>
        public static void GoProtein(AndromedaParams sp, string aplFileName, PeptideListController plc, bool firstSearch, string searchFolder, 
            CalculationType calculationType, bool useDotNetCore, bool profile, bool isMs3Cleavable)
        {
            ProteinSet protSet;

            PeptideSet peptideProperties;
            ModifiedPeptideSet modifiedPeptideProperties;
            plc.GetData(out protSet, out peptideProperties, out modifiedPeptideProperties, sp, 1, searchFolder, calculationType, useDotNetCore, profile);

            SearchAplFile(aplFileName, peptideProperties, modifiedPeptideProperties, sp, protSet, firstSearch, 1, isMs3Cleavable);

            protSet.Dispose();
            peptideProperties.Dispose();
            modifiedPeptideProperties.Dispose();
        }

        /// <summary>
        /// Writes one .res file next to the APL file, at the same path with the extension replaced.
        /// The name must contain a '.', or Substring throws. When the APL file has no spectra the
        /// method returns early and the file holds only the FixedMods header line.
        /// </summary>
        public static void SearchAplFile(string name, global::MsLib.Data.Peptide.PeptideSet peptideSet, global::MsLib.Data.ModPep.ModifiedPeptideSet modifiedPeptideSet, global::MsLib.Search.AndromedaParams sp, global::BaseLibS.Ms.Data.Protein.ProteinSet proteinSet, bool firstSearch, int nthreads, bool isMs3Cleavable)
        {
            string outputFile = name.Substring(0, name.LastIndexOf('.')) + Util.Suffix.res;

            var thData = new StreamWriter(outputFile);
            var buffer = new List<string>();


            AplParser apl = null;
            try
            {
                thData.WriteLine("FixedMods=" + StringUtils.Concat<string>(",", sp.FixedModifications));
                // Label and variable modifications are combined into dependent-modification
                // tables. When additional variable modifications exist, a second set is built from
                // the variable ones plus the additional ones, and both sets go to scoring.
                Modification2[][] lMods = LabelModifications(sp);
                Modification[] vmods = VariableModifications(sp);

                Modification2[][][] dependentMods;
                bool hasDependentMods;
                (dependentMods, hasDependentMods) = PepUtils.CreateDependentMods(lMods, vmods);

                bool hasAddVmods = sp.HasAdditionalVariableModifications;
                Modification[] allVmods = null;
                bool hasAllDependentMods = false;
                Modification2[][][] allDependentMods = null;
                if (hasAddVmods)
                {
                    allVmods = ArrayUtils.Concat(vmods, Tables.FromStrings(sp.AdditionalVariableModifications));
                    (allDependentMods, hasAllDependentMods) = PepUtils.CreateDependentMods(lMods, allVmods);
                }


                // The mass-list cache is thread-safe only when more than one thread is used, while
                // the peptide cache below is always thread-safe; both are capped at sp.CacheSize.
                ICache<MassListKey, MassListValue> massListCache = CreateMassListCache(sp, nthreads);

                // Returns the fixed masses of amino acids with conflicting fixed modifications,
                // sorted by amino acid, and the fixed N- and C-terminal modifications.
                var (fixedMassesAas, fixedMasses, fixedNtermMod, fixedCtermMod) = FixedMasses(sp);
                apl = new AplParser();
                apl.Reset(name);

                if (!apl.HasNext()) return;

                // A crosslinker name that is null, empty or only whitespace means no crosslinker;
                // any other name is looked up by its trimmed form.
                CrossLinker xl = null;
                string strXl = sp.Crosslink;
                strXl = strXl?.Trim();
                if (!String.IsNullOrEmpty(strXl)) xl = Tables.CrossLinkers[strXl];

                // Sliding window of candidate peptides used by the loop methods; it starts empty
                // and is filled in ascending mass order.
                var modifiedPeptides = new LinkedList<DatabaseModifiedPeptidePair>();

                ICache<long, DatabasePeptidePair> peptideCache = new ThreadSafeCache<long, DatabasePeptidePair>() { MaxEntries = sp.CacheSize };

                // Any unit other than ppm, compared case-insensitively, is treated as an absolute
                // tolerance in Da.
                bool ppm = sp.PeptideMassTolUnit.ToLower().Equals("ppm");
                // This local topIntens hides the static field; it is null whenever no real rank
                // prediction model is active.
                var (ipm, topIntens) = IntensityPredictionModel(sp.IntensityPredictionsFile, firstSearch, sp.IntensPred, sp.IntensPredModelReTrain);
                if (ppm)
                {
                    LoopPpm(ipm, apl, peptideSet, name, firstSearch, modifiedPeptides, modifiedPeptideSet, sp,
                        proteinSet, lMods, vmods, hasDependentMods, dependentMods, hasAddVmods, allVmods, hasAllDependentMods, allDependentMods, peptideCache, massListCache, fixedMassesAas, fixedMasses, fixedNtermMod, fixedCtermMod, nthreads, buffer, thData, 10000, xl, topIntens, isMs3Cleavable);
                }
                else
                {
                    LoopDa(ipm, apl, peptideSet, name, firstSearch, modifiedPeptides, modifiedPeptideSet, sp,
                        proteinSet, lMods, vmods, hasDependentMods, dependentMods, hasAddVmods, allVmods, hasAllDependentMods, allDependentMods, peptideCache, massListCache, fixedMassesAas, fixedMasses, fixedNtermMod, fixedCtermMod, nthreads, buffer, thData, 10000, xl, topIntens, isMs3Cleavable);
                }

                // Writes the lines left after the last full batch written inside the loop.
                WriteBufferAndClear(thData, buffer);


                apl.Close();

                thData.Close();
            }
            finally
            {
                apl.Close();
                thData.Close();
            }
        }

        /// <summary>
        /// Crosslink variant of SearchAplFile with the same setup and output. The extra crosslink
        /// arguments and the filtered peptide set reach scoring only when the tolerance is in ppm
        /// and the crosslinker is MS-cleavable without MS3 mode. Every other case falls back to
        /// LoopPpm or LoopDa with the full peptide set.
        /// </summary>
        public static void SearchAplFileCleavable(string name, PeptideSet peptideSet, PeptideSet filteredPeptideSet,  
            ModifiedPeptideSet modifiedPeptideSet, AndromedaParams sp, ProteinSet proteinSet, bool firstSearch,
            int nthreads, double signaturePeakMassTolerance, int crosslinkMaxDiUnsaturated, int crosslinkMaxDiSaturated, int minPeplen,
            int minPairedPepLenXl, bool isMs3Cleavable, bool crosslinkOnlyIntraProtein, HashSet<int> identifiedProteinIndices,
            Crosslink.CrosslinkMode mode, CalculationType ct, bool useDotNet, bool profilePerformance,
            string combinedFolder, string infoFolder)
        {
            string outputFile = name.Substring(0, name.LastIndexOf('.')) + Util.Suffix.res;

            var thData = new StreamWriter(outputFile);
            var buffer = new List<string>();

            AplParser apl = null;
            try
            {
                thData.WriteLine("FixedMods=" + StringUtils.Concat<string>(",", sp.FixedModifications));
                Modification2[][] lMods = LabelModifications(sp);
                Modification[] vmods = VariableModifications(sp);

                Modification2[][][] dependentMods;
                bool hasDependentMods;
                (dependentMods, hasDependentMods) = PepUtils.CreateDependentMods(lMods, vmods);

                bool hasAddVmods = sp.HasAdditionalVariableModifications;
                Modification[] allVmods = null;
                bool hasAllDependentMods = false;
                Modification2[][][] allDependentMods = null;
                if (hasAddVmods)
                {
                    allVmods = ArrayUtils.Concat(vmods, Tables.FromStrings(sp.AdditionalVariableModifications));
                    (allDependentMods, hasAllDependentMods) = PepUtils.CreateDependentMods(lMods, allVmods);
                }

                ICache<MassListKey, MassListValue> massListCache = CreateMassListCache(sp, nthreads);

                var (fixedMassesAas, fixedMasses, fixedNtermMod, fixedCtermMod) = FixedMasses(sp);

                apl = new AplParser();
                apl.Reset(name);

                if (!apl.HasNext()) return;

                CrossLinker xl = null;
                string strXl = sp.Crosslink;
                strXl = strXl?.Trim();
                if (!String.IsNullOrEmpty(strXl)) xl = Tables.CrossLinkers[strXl];

                var modifiedPeptides = new LinkedList<DatabaseModifiedPeptidePair>();

                ICache<long, DatabasePeptidePair> peptideCache = new ThreadSafeCache<long, DatabasePeptidePair>() { MaxEntries = sp.CacheSize };

                bool ppm = sp.PeptideMassTolUnit.ToLower().Equals("ppm");
                var (ipm, topIntens) = IntensityPredictionModel(sp.IntensityPredictionsFile, firstSearch, sp.IntensPred, sp.IntensPredModelReTrain);
                if (ppm)
                {
                    // An MS-cleavable crosslinker searched at the MS2 level sends both the full
                    // and the filtered peptide sets to the linked scoring loop.
                    if (xl != null && xl.IsMsCleavableCrosslinker && !isMs3Cleavable)
                    {
                        AndromedaScoreLinked.LoopPpmCleavable(ipm, apl, peptideSet, filteredPeptideSet, name, firstSearch,
                            modifiedPeptideSet, sp, proteinSet, lMods, vmods, hasDependentMods, dependentMods, hasAddVmods, allVmods,
                            hasAllDependentMods, allDependentMods, peptideCache, massListCache, fixedMassesAas, fixedMasses,
                            fixedNtermMod, fixedCtermMod, nthreads, buffer, thData, 10000, xl, topIntens, signaturePeakMassTolerance,
                            crosslinkMaxDiUnsaturated, crosslinkMaxDiSaturated, false, minPeplen, minPairedPepLenXl, 
                            crosslinkOnlyIntraProtein, identifiedProteinIndices, mode, lMods, ct, useDotNet, profilePerformance, 
                            combinedFolder, infoFolder);
                    }
                    else
                    {
                        LoopPpm(ipm, apl, peptideSet, name, firstSearch, modifiedPeptides, modifiedPeptideSet, sp,
                        proteinSet, lMods, vmods, hasDependentMods, dependentMods, hasAddVmods, allVmods,
                        hasAllDependentMods, allDependentMods, peptideCache, massListCache, fixedMassesAas, fixedMasses,
                        fixedNtermMod, fixedCtermMod, nthreads, buffer, thData, 10000, xl, topIntens, isMs3Cleavable);
                    }
                }
                else
                {
                    // A Da tolerance always uses LoopDa here, even when the crosslinker is
                    // cleavable.
                    LoopDa(ipm, apl, peptideSet, name, firstSearch, modifiedPeptides, modifiedPeptideSet, sp,
                        proteinSet, lMods, vmods, hasDependentMods, dependentMods, hasAddVmods, allVmods,
                        hasAllDependentMods, allDependentMods, peptideCache, massListCache, fixedMassesAas, fixedMasses,
                        fixedNtermMod, fixedCtermMod, nthreads, buffer, thData, 10000, xl, topIntens, isMs3Cleavable);
                }

                WriteBufferAndClear(thData, buffer);

                apl.Close();

                thData.Close();
            }
            finally
            {
                apl.Close();
                thData.Close();
            }
        }

        /// <summary>
        /// Single-threaded searches get the plain Cache; when nthreads &gt; 1 the cache is shared
        /// between threads, so the thread-safe type is used.
        /// </summary>
        public static ICache<MassListKey, MassListValue> CreateMassListCache(AndromedaParams sp, int nthreads)
        {
            ICache<MassListKey, MassListValue> massListCache;
            if (nthreads > 1)
            {
                massListCache = new ThreadSafeCache<MassListKey, MassListValue>();
            }
            else
            {
                massListCache = new Cache<MassListKey, MassListValue>();
            }
            massListCache.MaxEntries = sp.CacheSize;
            return massListCache;
        }

        /// <summary>
        /// Builds two index-aligned arrays sorted by amino acid: the keys M and C, for example,
        /// become ['C','M'] with their masses in the same order. The fixed terminal modifications
        /// are returned separately.
        /// </summary>
        public static (char[], double[], Modification, Modification) FixedMasses(AndromedaParams sp)
        {
            Dictionary<char, double> conflictingModMasses = MolUtil.GetConflictingModMasses(sp.FixedModifications);
            char[] aas = conflictingModMasses.Keys.ToArray();
            Array.Sort(aas);
            double[] fixedMasses = new double[aas.Length];
            for (int i = 0; i < fixedMasses.Length; i++)
            {
                fixedMasses[i] = conflictingModMasses[aas[i]];
            }

            MolUtil.GetTerminalModifications(sp.FixedModifications, out Modification fixedNtermMod, out Modification fixedCtermMod);
            return (aas, fixedMasses, fixedNtermMod, fixedCtermMod);
        }

        /// <summary>
        /// Variable modifications come first and multi-modifications follow, in one array used for
        /// all scoring.
        /// </summary>
        public static Modification[] VariableModifications(AndromedaParams sp)
        {
            Modification[] vmods1 = Tables.FromStrings(sp.VariableModifications);
            Modification[] vm2 = Tables.FromStrings(sp.MultiModifications);
            Modification[] vmods = ArrayUtils.Concat(vmods1, vm2);
            return vmods;
        }

        /// <summary>
        /// Chooses the fragment rank prediction model. A first search, or no prediction file with
        /// prediction off, gives the empty model and a null top-intensity list. A prediction file
        /// with prediction off gives the enumeration model built from that file. Prediction on
        /// without retraining gives the trained deep model, and prediction on with retraining gives
        /// the empty model. Only the two real models come with the topIntens array.
        /// </summary>
        public static (RankPredictionModel, int[]) IntensityPredictionModel(string[] intensityPredictionsFile, bool firstSearch, bool intensPred, bool intensPredModelReTrain)
        {
            if ((intensityPredictionsFile.Length == 0 && !intensPred) || firstSearch)
            {
                return (new EmptyRankPredictionModel(), (int[])null);
            }
            else if (intensityPredictionsFile.Length != 0 && !intensPred)
            {
                return (new FullEnumerationRankPredictionModel_v2(intensityPredictionsFile), topIntens);
            }
            else if ((intensPred && !intensPredModelReTrain))
            {
                return (new TrainedRankPredictionModel(new DeepMassIpm(true)), topIntens);
            }
            else if (intensPred && intensPredModelReTrain)
            {
                return (new EmptyRankPredictionModel(), (int[])null);
            }
            return (new EmptyRankPredictionModel(), (int[])null);
        }

        /// <summary>
        /// Turns each label set of modification names into Modification2 objects and keeps the
        /// jagged shape; a null label list gives an empty outer array.
        /// </summary>
        public static Modification2[][] LabelModifications(AndromedaParams sp)
        {
            var ll = new Modification2[sp.LabelModifications == null ? 0 : sp.LabelModifications.Length][];
            var stringLabels = sp.LabelModifications;
            for (int i = 0; i < ll.Length; i++)
            {

                ll[i] = new Modification2[stringLabels[i].Length];
                for (int j = 0; j < ll[i].Length; j++)
                {
                    ll[i][j] = new Modification2(stringLabels[i][j]);
                }
            }

            return ll;
        }

        /// <summary>
        /// Search loop for a Da tolerance. It walks the modified peptides in ascending mass while
        /// advancing through spectra in ascending precursor mass. The window keeps peptides above
        /// the wide lower bound PeptideMassTol × MaxCharge, but only those within PeptideMassTol ×
        /// PrecursorCharge are scored. For example, with 0.5 Da and MaxCharge 4 the window spans ±2
        /// Da, while a charge-2 spectrum scores only peptides within ±1 Da.
        /// </summary>
        private static void LoopDa(RankPredictionModel ipm, AplParser aplParser, PeptideSet peptideSet, string name, bool firstSearch, LinkedList<DatabaseModifiedPeptidePair> modifiedPeptides,
            ModifiedPeptideSet modifiedPeptideSet, AndromedaParams sp, ProteinSet proteinSet, Modification2[][] lMods, Modification[] vmods, bool hasDependentMods, 
            Modification2[][][] dependentMods, bool hasAddVmods, Modification[] allVmods, bool hasAllDependentMods, Modification2[][][] allDependentMods,
            ICache<long, DatabasePeptidePair> peptideCache, ICache<MassListKey, MassListValue> massListCache,
            char[] fixedMassesAas, double[] fixedMasses, Modification fixedNtermMod, Modification fixedCtermMod,
            int nthreads, List<string> buffer, TextWriter writer, int maxLen, CrossLinker crossLinker, int[] topIntens, bool isMs3Cleavable)
        {
            // Takes the first spectrum without checking HasNext; both callers have already
            // returned when the file holds no spectra.
            AplEntry aplEntry = aplParser.Next();


            double targetMass = aplEntry.PrecursorMass;
            double tolerance = sp.PeptideMassTol * aplEntry.PrecursorCharge;
            double upperTolerance = sp.PeptideMassTol * sp.MaxCharge;

            // Merged precursor mass intervals of the whole file, passed on to scoring.
            GetMassRanges(sp, name, out double[] minMasses, out double[] maxMasses);

            // Rewinds the peptide set and jumps to the first peptide that can fall inside the
            // first spectrum's wide window.
            modifiedPeptideSet.Reset();
            modifiedPeptideSet.MoveToMass(targetMass - upperTolerance);


            var cachedAndromedaScoreDynamic = new CachedAndromedaScoreDynamic(sp.TopxWindow, 500);

            while (modifiedPeptideSet.HasNext())
            {
                DatabaseModifiedPeptidePair dmp = modifiedPeptideSet.Next();

                if (dmp == null)
                {
                    continue;
                }
                // A peptide below the wide lower bound cannot match this spectrum or any later
                // one, because later spectra are heavier and the wide bound does not depend on
                // charge.
                if (dmp.mass < targetMass - upperTolerance)
                {
                    continue;
                }

                // First searches stop at the first peptide above 3800; because peptide masses only
                // rise from here, no later peptide would pass this test either.
                if (firstSearch && dmp.mass > 3800)
                {
                    return;
                }

                // Reaching MaxPeptideMass ends the loop in the same way.
                if (dmp.mass > sp.MaxPeptideMass)
                {
                    return;
                }

                bool hasMorePeaks = true;
                // The current peptide lies beyond the current spectrum's window, so that window is
                // complete. The spectrum is scored and the next one is read, and this repeats
                // while the peptide is still beyond the new window, so one peptide can close
                // several spectra in a row.
                while (dmp.mass > targetMass + upperTolerance)
                {
                    // Narrows the wide window to the charge-dependent tolerance before scoring.
                    var p = new List<DatabaseModifiedPeptidePair>();
                    foreach (DatabaseModifiedPeptidePair mp in modifiedPeptides)
                    {
                        if (mp.mass >= targetMass - tolerance && mp.mass <= targetMass + tolerance)
                        {
                            p.Add(mp);
                        }
                    }
                    
                    Score(ipm, aplEntry, p, peptideSet, modifiedPeptideSet, sp, proteinSet, lMods, vmods, hasDependentMods, dependentMods, hasAddVmods, allVmods, hasAllDependentMods, allDependentMods, peptideCache, minMasses, maxMasses, massListCache, fixedMassesAas, fixedMasses, fixedNtermMod, fixedCtermMod, nthreads, buffer, crossLinker, sp.Connected,
                        (float)sp.ConnectedScore0, (float)sp.ConnectedScore1, (float)sp.ConnectedScore2, sp.CacheBinInds,
                        sp.EtdIncludeB, topIntens,cachedAndromedaScoreDynamic, sp.InternalFragments, (float)sp.InternalFragmentWeight, new HashSet<char>(sp.InternalFragmentAas), isMs3Cleavable);
                    // The check runs after a spectrum's lines are added, so with maxLen 10000 the
                    // buffer can pass 10000 by one spectrum's lines before it is written.
                    if (buffer.Count >= maxLen)
                    {
                        WriteBufferAndClear(writer, buffer);
                    }

                    // With no spectra left the method ends without adding the pending peptide.
                    if (!aplParser.HasNext())
                    {
                        hasMorePeaks = false;
                        break;
                    }

                    aplEntry = aplParser.Next();



                    // Allows 1e-9 of slack for equal masses; any real decrease aborts the search,
                    // because the window logic depends on rising precursor masses.
                    if (aplEntry.PrecursorMass < targetMass - 0.000000001) throw new Exception("Error: The APL-file does not contain entries in ascending mass order.");

                    targetMass = aplEntry.PrecursorMass;
                    tolerance = sp.PeptideMassTol * aplEntry.PrecursorCharge;
                    upperTolerance = sp.PeptideMassTol * sp.MaxCharge;

                    // Drops peptides below the new spectrum's wide lower bound from the front,
                    // which works only because the list is kept in ascending mass.
                    while (modifiedPeptides.Count > 0 && modifiedPeptides.First.Value.mass < targetMass - upperTolerance)
                    {
                        modifiedPeptides.RemoveFirst();

                    }
                    // An empty window means nothing from the previous spectrum carries over, so
                    // the set is moved to the new lower bound to skip peptides that cannot match.
                    // The pending peptide is still handled below.
                    if (modifiedPeptides.Count == 0)
                    {
                        modifiedPeptideSet.MoveToMass(targetMass - upperTolerance);
                    }
                }

                if (!hasMorePeaks)
                {
                    return;
                }
                //check if the mass has achieved masstolerance
                if (dmp.mass >= targetMass - upperTolerance)
                {
                    // Adds the pending peptide once it is at or above the lower bound of the
                    // current spectrum.
                    modifiedPeptides.AddLast(dmp);
                }
            }
        }

        /// <summary>
        /// Same sliding-window loop with a ppm tolerance computed from each spectrum's own
        /// precursor mass: 20 ppm at 1000 gives ±0.02. There is a single bound rather than a wide
        /// one and a narrow one, and a CachedAndromedaScore using Topx replaces the dynamic scorer.
        /// </summary>
        private static void LoopPpm(RankPredictionModel ipm, AplParser aplParser, PeptideSet peptideSet, string name, bool firstSearch, LinkedList<DatabaseModifiedPeptidePair> modifiedPeptides,
            ModifiedPeptideSet modifiedPeptideSet, AndromedaParams sp, ProteinSet proteinSet, Modification2[][] lMods, Modification[] vmods, 
            bool hasDependentMods, Modification2[][][] dependentMods, bool hasAddVmods, Modification[] allVmods, bool hasAllDependentMods, Modification2[][][] allDependentMods,
            ICache<long, DatabasePeptidePair> peptideCache, ICache<MassListKey, MassListValue> massListCache,
            char[] fixedMassesAas, double[] fixedMasses, Modification fixedNtermMod, Modification fixedCtermMod,
            int nthreads, List<string> buffer, TextWriter writer, int maxLen, CrossLinker crossLinker, int[] topIntens,
            bool isMs3Cleavable)
        {
            AplEntry aplEntry = aplParser.Next();

            double targetMass = aplEntry.PrecursorMass;
            double tolerance = sp.PeptideMassTol * targetMass * 0.000001;
            GetMassRanges(sp, name, out double[] minMasses, out double[] maxMasses);

            modifiedPeptideSet.Reset();

            modifiedPeptideSet.MoveToMass(targetMass - tolerance);

            var cachedAndromedaScore = new CachedAndromedaScore(sp.Topx, sp.TopxWindow, 500, false);
            while (modifiedPeptideSet.HasNext())
            {
                DatabaseModifiedPeptidePair dmp = modifiedPeptideSet.Next();

                if (dmp == null)
                {
                    continue;
                }
                if (dmp.mass < targetMass - tolerance)
                {
                    continue;
                }

                if (firstSearch && dmp.mass > 3800)
                {
                    return;
                }
                if (dmp.mass > sp.MaxPeptideMass)
                {
                    return;
                }

                bool hasMorePeaks = true;
                while (dmp.mass > targetMass + tolerance)
                {
                    // The whole window is scored without filtering. Peptides enter only while they
                    // lie within the upper bound, and both bounds rise with the precursor mass, so
                    // every window member already lies within the tolerance.
                    Score(ipm, aplEntry, modifiedPeptides.ToArray(), peptideSet, modifiedPeptideSet, sp, proteinSet, lMods, vmods, hasDependentMods, dependentMods, hasAddVmods, allVmods, hasAllDependentMods, allDependentMods,
                        peptideCache, minMasses, maxMasses, massListCache, fixedMassesAas, fixedMasses, fixedNtermMod, fixedCtermMod,
                        nthreads, buffer, crossLinker, sp.Connected,
                        (float)sp.ConnectedScore0, (float)sp.ConnectedScore1, (float)sp.ConnectedScore2, sp.CacheBinInds, sp.EtdIncludeB,
                        topIntens, cachedAndromedaScore, sp.InternalFragments, (float)sp.InternalFragmentWeight, new HashSet<char>(sp.InternalFragmentAas), isMs3Cleavable);
                    if (buffer.Count >= maxLen)
                    {
                        WriteBufferAndClear(writer, buffer);
                    }

                    if (!aplParser.HasNext())
                    {
                        hasMorePeaks = false;
                        break;
                    }
                    aplEntry = aplParser.Next();

                    // Same ascending-order check as in LoopDa.
                    if (aplEntry.PrecursorMass < targetMass - 0.000000001) throw new Exception("Error: The APL-file does not contain entries in ascending mass order.");

                    targetMass = aplEntry.PrecursorMass;

                    // Recomputed for each spectrum because the tolerance scales with precursor
                    // mass.
                    tolerance = sp.PeptideMassTol * targetMass * 0.000001;

                    while (modifiedPeptides.Count > 0 && modifiedPeptides.First.Value.mass < targetMass - tolerance)
                    {
                        modifiedPeptides.RemoveFirst();

                    }
                    if (modifiedPeptides.Count == 0)
                    {
                        modifiedPeptideSet.MoveToMass(targetMass - tolerance);
                    }
                }
                if (!hasMorePeaks)
                {
                    return;
                }
                //check if the mass has achieved masstolerance
                if (dmp.mass >= targetMass - tolerance)
                {
                    modifiedPeptides.AddLast(dmp);
                }


            }
        }

        /// <summary>
        /// Scores one spectrum against the given candidates. The spectrum's amino-acid count string
        /// is split into letters and counts, and GetBestN is asked for sp.NumberOfCandidates hits,
        /// which it returns as parallel arrays. These are formatted into result lines and appended
        /// to the shared buffer, which the loop methods write out.
        /// </summary>
        private static void Score(RankPredictionModel ipm, AplEntry currentAplEntry, IList<DatabaseModifiedPeptidePair> mps, PeptideSet peptideSet, 
            ModifiedPeptideSet modifiedPeptideSet, AndromedaParams sp, ProteinSet proteinSet, Modification2[][] lMods, Modification[] vmods, 
            bool hasDependentMods, Modification2[][][] dependentMods, bool hasAddVmods, Modification[] allVmods, bool hasAllDependentMods,
            Modification2[][][] allDependentMods, ICache<long, DatabasePeptidePair> peptideCache, double[] minMasses, double[] maxMasses,
            ICache<MassListKey, MassListValue> massListCache, char[] fixedMassesAas, double[] fixedMasses, Modification fixedNtermMod, Modification fixedCtermMod,
            int nthreads, List<string> buffer, CrossLinker crossLinker,
            bool connected, float connectedScore0, float connectedScore1, float connectedScore2, bool cacheBinInds, bool etdIncludeB, 
            int[] topIntens, ICachedAndromedaScore cachedAndromedaScore, bool internalFragments, float internalFragmentWeight,
            HashSet<char> internalFragmentAas, bool isMs3Cleavable)
        {
            char[] prec = ToCounts(currentAplEntry.Aacount, out int[] intPrec);
            AndromedaScore.GetBestN(ipm, mps, peptideSet, modifiedPeptideSet, proteinSet, sp, currentAplEntry.PrecursorMass, currentAplEntry.Masses,
                    currentAplEntry.Intensities, currentAplEntry.PrecursorCharge, out double[] peps, out double[] anScores, out double[] uScores, 
                    out int[] peaks, out int[] freqs, out int[] xlPoss, out int[] assignedXlPoss, out string[] compIds, out string[] assignedCompIds,
                    out bool[] isMs2Sel, out bool[] isMsMsSel,
                    out ushort[] specIndsBest, out ushort[] specIndsSecondBest,
                    out double[] dds, out PeptideModificationState[] states, out PeptideModificationState[] assignedStates,
                    out LinkPatternResult[] linkPatterns,
                    out string[][] proteins, out string[][] assignedProteins, out byte[][] proteinPositions,
                    out byte[][] assignedProteinPoss, out string[][] proteinGroups,
                    out string[][] assignedProteinGroups, sp.NumberOfCandidates, lMods,
                    hasDependentMods, dependentMods, vmods, prec, intPrec, peptideCache, massListCache, int.MaxValue, out int[] counters,
                    hasAddVmods, allVmods, hasAllDependentMods, allDependentMods, minMasses, maxMasses, fixedMasses, fixedMassesAas,
                    fixedNtermMod, fixedCtermMod, nthreads, crossLinker, connected, connectedScore0, connectedScore1, connectedScore2,
                    cacheBinInds, etdIncludeB, topIntens, cachedAndromedaScore, internalFragments, internalFragmentWeight, internalFragmentAas,
                    isMs3Cleavable);
            IEnumerable<string> resultLines = AndromedaAnalysisResults.ResultsToStrings(currentAplEntry, peps, anScores, uScores, peaks, freqs, compIds,
                dds, states, proteins, proteinPositions, proteinGroups, isMs2Sel, assignedCompIds, assignedStates, assignedProteins,
                assignedProteinPoss, assignedProteinGroups, isMsMsSel, linkPatterns, xlPoss, assignedXlPoss);
            
            buffer.AddRange(resultLines);
        }

        /// <summary>
        /// Writes every buffered line in order, then empties the list so the caller can keep
        /// filling it.
        /// </summary>
        internal static void WriteBufferAndClear(TextWriter writer, ICollection<string> buffer)
        {

            foreach (var bufferLine in buffer)
            {
                writer.WriteLine(bufferLine);
            }

            buffer.Clear();
        }

        /// <summary>
        /// Parses semicolon-separated letter-count items into parallel arrays: "K2;R1" gives
        /// letters ['K','R'] and counts [2,1]. Null or empty input gives two empty arrays. Each
        /// item must be one character followed by an integer; an empty item, such as after a
        /// trailing ';', or a non-numeric count throws.
        /// </summary>
        internal static char[] ToCounts(string aacount, out int[] ints)
        {
            if (string.IsNullOrEmpty(aacount))
            {
                ints = new int[] { };
                return new char[] { };
            }
            string[] parts = aacount.Split(';');
            ints = new int[parts.Length];
            char[] c = new char[parts.Length];
            for (int i = 0; i < parts.Length; i++)
            {
                c[i] = parts[i][0];
                ints[i] = int.Parse(parts[i].Substring(1));
            }
            return c;
        }

        /// <summary>
        /// Reads the whole APL file a second time with its own parser and turns each spectrum's
        /// tolerance interval into a sorted list of disjoint mass ranges.
        /// </summary>
        private static void GetMassRanges(AndromedaParams sp, string name, out double[] min, out double[] max)
        {
            var parser = new AplParser();
            var min1 = new List<double>();
            var max1 = new List<double>();
            // For each entry, the interval is the precursor mass ± the parameters' delta for that
            // mass and charge.
            parser.HandleEntry = entry =>
            {
                double m = entry.PrecursorMass;
                double deltaM = sp.GetPeptideDeltaM(m, entry.PrecursorCharge);
                min1.Add(m - deltaM);
                max1.Add(m + deltaM);
            };
            var sr = new StreamReader(name);
            parser.Parse(sr);
            sr.Close();

            // Sorts the intervals by lower bound and keeps each upper bound paired with its lower
            // bound.
            int[] o = ArrayUtils.Order(min1);
            min1 = ArrayUtils.SubList(min1, o);
            max1 = ArrayUtils.SubList(max1, o);

            // Makes the upper bounds a running maximum, because ReduceMinMax overwrites the end of
            // a range instead of taking a maximum. For [100,110] followed by [101,102], the second
            // upper bound becomes 110, so the merged range keeps 110 instead of shrinking to 102.
            for (int i = 1; i < max1.Count; i++)
            {
                if (max1[i] < max1[i - 1])
                {
                    max1[i] = max1[i - 1];
                }
            }

            List<double> min2;
            List<double> max2;
            ReduceMinMax(min1, max1, out min2, out max2);

            min = min2.ToArray();
            max = max2.ToArray();

            int[] o2 = ArrayUtils.Order(min);
            min = ArrayUtils.SubArray(min, o2);
            max = ArrayUtils.SubArray(max, o2);
        }

        /// <summary>
        /// Merges intervals sorted by lower bound, with non-decreasing upper bounds, into disjoint
        /// ranges; an interval starting at or before the current range's end extends that range.
        /// For example, [100,101], [100.5,102] and [105,106] become [100,102] and [105,106].
        /// Touching ranges merge too, because the test is &lt;=. Empty input gives two empty lists.
        /// </summary>
        internal static void ReduceMinMax(IList<double> min1, IList<double> max1, out List<double> resultMin, out List<double> resultMax)
        {
            resultMin = new List<double>();
            resultMax = new List<double>();

            if (min1.Count < 1)
            {
                return;
            }

            resultMin.Add(min1[0]);
            resultMax.Add(max1[0]);

            for (int i = 1; i < min1.Count; i++)
            {
                double newMin = min1[i];
                double newMax = max1[i];

                if (newMin <= resultMax[resultMax.Count - 1])
                {
                    resultMax[resultMax.Count - 1] = newMax;
                }
                else
                {
                    resultMin.Add(newMin);
                    resultMax.Add(newMax);
                }
            }
        }

        /// <summary>
        /// Reads a tab-separated list with the APL path in the first column and the parameter path
        /// in the second, one pair per line; a line without a tab makes entries[1] throw. Both
        /// arrays are then reordered by the same permutation, so the pairs stay aligned.
        /// </summary>
        public static void GetAparAplFiles(string filename, out string[] par, out string[] apl)
        {
            List<string> aplFiles = new List<string>();
            List<string> parFiles = new List<string>();
            int[] il;
            using (var sr = new StreamReader(filename))
            {
                string line;
                while ((line = sr.ReadLine()) != null)
                {
                    String[] entries = line.Split('\t');
                    aplFiles.Add(entries[0]);
                    parFiles.Add(entries[1]);
                }
            }
            par = parFiles.ToArray();
            apl = aplFiles.ToArray();

            il = SortAplFiles(apl);

            par = ArrayUtils.SubArray(par, il);
            apl = ArrayUtils.SubArray(apl, il);
        }

        /// <summary>
        /// Returns an index permutation that puts names containing "iso_" first and all other names
        /// after them, each group ordered by OrderByNumbers.
        /// </summary>
        public static int[] SortAplFiles(string[] apl)
        {
            var l1 = new List<int>();
            var l2 = new List<int>();
            int[] iso, nonIso;
            for (int i=0; i<apl.Length; i++)
            {
                if (apl[i].Contains("iso_"))
                    l1.Add(i);
                else l2.Add(i);
            }
            iso = l1.ToArray();
            nonIso = l2.ToArray();
            iso = ArrayUtils.SubArray(iso, OrderByNumbers(ArrayUtils.SubArray(apl, iso)));
            nonIso = ArrayUtils.SubArray(nonIso, OrderByNumbers(ArrayUtils.SubArray(apl, nonIso)));

            return ArrayUtils.Concat(iso, nonIso);
        }

        /// <summary>
        /// Builds a sort key from the text between the last '_' and the next '.'. The number is
        /// negated so larger numbers sort first, and 10000 is subtracted for each comma anywhere in
        /// the string. So "a_3.apl" gives -3 and "b,c_2.apl" gives -10002, and the second sorts
        /// first. The comma rule dominates only while the numbers stay below 10000. A name with no
        /// '.' after its last '_' throws.
        /// </summary>
        private static int[] OrderByNumbers(IList<string> x)
        {
            int[] ints = new int[x.Count];

            for (int i = 0; i < x.Count; i++)
            {
                int commas = StringUtils.AllIndicesOf(x[i], ",").Length;
                string s = x[i].Substring(x[i].LastIndexOf('_') + 1);
                s = s.Substring(0, s.IndexOf('.'));
                ints[i] = -int.Parse(s) - 10000 * commas;
            }
            return ArrayUtils.Order(ints);
        }

        /// <summary>
        /// Pairs files by scanning a directory: every file ending in .apl, in any case, is paired
        /// with the parameter file GetSuitableParFile picks. No sorting is applied, and .apar files
        /// that match no APL file are ignored.
        /// </summary>
        [Obsolete]
        public static void GetAparAplFilesOld(string path, out string[] par, out string[] apl)
        {
            List<string> aplFiles = new List<string>();
            List<string> parFiles = new List<string>();
            foreach (string file in Directory.GetFiles(path)) // put all files in an array and search for .apar/.apl extension
            {
                if (file.ToLower().EndsWith(".apl"))
                {
                    aplFiles.Add(file); //add apl files to the correct list
                }
                if (file.ToLower().EndsWith(".apar"))
                {
                    parFiles.Add(file);
                }
            }

            List<string> pars = new List<string>();
            List<string> apls = new List<string>();

            foreach (string s in aplFiles)
            {
                string s1 = GetSuitableParFile(parFiles, s);
                pars.Add(s1);
                apls.Add(s);

            }


            par = pars.ToArray();
            apl = apls.ToArray();
        }

        /// <summary>
        /// Picks the first parameter path that contains the APL path up to its last '_', or "full"
        /// when there is no '_'; returns null when no path matches.
        /// </summary>
        private static string GetSuitableParFile(IEnumerable<string> parFiles, string aplFile)
        {
            int idx = aplFile.LastIndexOf('_');
            String filePrefix = idx >= 0 ? aplFile.Substring(0, idx) : "full";
            foreach (string parFile in parFiles)
            {
                if (parFile.Contains(filePrefix))
                {
                    return parFile;
                }
            }
            return null;
        }

        /// <summary>
        /// Builds a protein summary from the .res files of the given APL files. Hits scoring at
        /// least scoreThreshold are mapped from protein to peptide, and proteins are grouped and
        /// clustered by their peptides. proteinSummary.txt in folder gets one tab-separated row per
        /// group: the quoted protein names, the summed best peptide scores, the peptide count and
        /// the peptides.
        /// </summary>
        public static void AssembleProteins(string folder, IList<string> aplFiles, double scoreThreshold)
        {
            Dictionary<string, double> pep2Score;
            Dictionary<string, Dictionary<string, byte>> p2pTable = GetProtein2PeptideTable(aplFiles, scoreThreshold, out pep2Score);
            string[][] groups, peptides;
            byte[][] mods;

            PepUtils.CreateProteinAndPeptideLists(p2pTable, out groups, out peptides, out mods);
            PepUtils.ClusterProteins(ref groups, ref peptides, ref mods);

            StreamWriter sw = new StreamWriter(folder+System.IO.Path.DirectorySeparatorChar+"proteinSummary.txt");
            sw.WriteLine("Proteins\tScore\tPeptide count\tPeptides");
            for (int i = 0; i < groups.Length; i++)
            {
                sw.WriteLine("\"" + StringUtils.Concat("\";\"", groups[i]) + "\"\t" + CalcScore(peptides[i], pep2Score)
                    + "\t" + peptides[i].Length + "\t" + StringUtils.Concat(";", peptides[i]));
            }

            sw.Close();
        }

        /// <summary>
        /// Sums each peptide's best score over all files; every peptide must have an entry in
        /// pep2Score, or the indexer throws.
        /// </summary>
        private static double CalcScore(IEnumerable<string> peptides, IDictionary<string, double> pep2Score)
        {
            double result = 0;

            foreach (string p in peptides)
            {
                result += pep2Score[p];
            }

            return result;
        }

        /// <summary>
        /// Derives each .res path from its APL path the same way SearchAplFile names its output,
        /// then merges all files into one table.
        /// </summary>
        private static Dictionary<string, Dictionary<string, byte>> GetProtein2PeptideTable(IEnumerable<string> aplFiles, double scoreThreshold, out Dictionary<string, double> pep2Score)
        {
            Dictionary<string, Dictionary<string, byte>> result = new Dictionary<string, Dictionary<string, byte>>();
            pep2Score = new Dictionary<string, double>();
            var aplResFiles = aplFiles.Select(aplFile => aplFile.Substring(0, aplFile.LastIndexOf('.')) + Util.Suffix.res);
            foreach (string resFile in aplResFiles)
            {
                FillP2PTable(resFile, result, pep2Score, scoreThreshold);
            }
            return result;
        }

        /// <summary>
        /// Reads result lines as tab-separated columns: column 0 is the sequence, column 1 the
        /// score and column 5 the quoted protein list. Lines below the threshold add nothing. Kept
        /// lines record the best score per sequence and link that sequence to each listed protein.
        /// </summary>
        private static void FillP2PTable(string resFile, IDictionary<string, Dictionary<string, byte>> protein2Pep, IDictionary<string, double> pep2Score, double scoreThreshold)
        {
            StreamReader sr = new StreamReader(resFile);

            string line;
            while ((line = sr.ReadLine()) != null)
            {
                if (line.StartsWith(">")) // header
                {
                    continue;
                }
                if(line.StartsWith("AllIonFrag")) // this is the header, with column names
                {
                    continue;
                }
                if (line.StartsWith("FixedMods")) // Fixed modification
                {
                    continue;
                }
                
                String[] ss = line.Split('\t');
                double score = Parser.Double(ss[1]);

                if (score < scoreThreshold)
                {
                    continue;  // only continue if peptide is > threshold
                }

                string sequence = ss[0];

                if (!pep2Score.ContainsKey(sequence)) //add data as it is not in dictionary yet
                {
                    pep2Score.Add(sequence, score);
                }
                else
                {
                    if (score > pep2Score[sequence]) // replace key/value pair as score is better than previous instance of sequence
                    {
                        pep2Score[sequence] = score;
                    }
                }

                // Strips the outer quotes and splits on the quote-semicolon-quote separator, so
                // the field "P1";"P2:M" gives P1 and P2:M.
                string[] protein = ss[5].Substring(1, ss[5].Length - 2).Split(new string[] { "\";\"" }, StringSplitOptions.None);
                byte[] modPos = new byte[protein.Length];
                for (int i = 0; i < protein.Length; i++)
                {
                    string p = protein[i];
                    // A two-character suffix of a colon and one letter is removed from the name.
                    // The flag is 1 when that letter is 'M' and 0 otherwise, so P2:M becomes P2
                    // with flag 1, and names without such a suffix keep flag 0.
                    if (p.Length > 2 && p[p.Length - 2] == ':')
                    {
                        char last = p[p.Length - 1];
                        modPos[i] = last == 'M' ? (byte)1 : (byte)0;
                        protein[i] = p.Substring(0, p.Length - 2);
                    }
                }
                for (int i = 0; i < protein.Length; i++)
                {
                    string prot = protein[i];
                    byte m = modPos[i];
                    if (!protein2Pep.ContainsKey(prot))
                    {
                        protein2Pep.Add(prot, new Dictionary<string, byte>()); // add new protein if not yet in map
                    }


                    if (!protein2Pep[prot].ContainsKey(sequence))
                    {
                        protein2Pep[prot].Add(sequence, m); // add sequence if not yet in map
                    }
                    else
                    {
                        // When the same protein-peptide pair appears again the flag keeps the
                        // minimum, so a single occurrence with flag 0 fixes it at 0.
                        protein2Pep[prot][sequence] = Math.Min(protein2Pep[prot][sequence], m);
                    }

                }
            }
        }

        /// <summary>
        /// Lists the .res paths for the APL files named in andromedaFolder/aplfiles, in the order
        /// GetAparAplFiles sorts them into; a missing list file gives an empty result.
        /// </summary>
        public static IEnumerable<string> GetResFiles(string andromedaFolder)
        {
            IList<string> result = new List<string>();
            string aplFilesPath = Path.Combine(andromedaFolder, "aplfiles");
            if (File.Exists(aplFilesPath))
            {
                GetAparAplFiles(aplFilesPath, out string[] _, out string[] apls);
                foreach (string aplFile in apls)
                {
                    result.Add(aplFile.Substring(0, aplFile.LastIndexOf('.')) + Util.Suffix.res);
                }
            }
            return result;
        }

        /// <summary>
        /// Same as the overload above, but reads the list file named by aplFilesName.
        /// </summary>
        public static IEnumerable<string> GetResFiles(string andromedaFolder, string aplFilesName)
        {
            IList<string> result = new List<string>();
            string aplFilesPath = Path.Combine(andromedaFolder, aplFilesName);
            if (File.Exists(aplFilesPath))
            {
                GetAparAplFiles(aplFilesPath, out string[] _, out string[] apls);
                foreach (string aplFile in apls)
                {
                    result.Add(aplFile.Substring(0, aplFile.LastIndexOf('.')) + Util.Suffix.res);
                }
            }
            return result;
        }

        /// <summary>
        /// Reads the secpepFiles list from andromeda2 for crosslink searches or from andromeda
        /// otherwise. Each line is an APL path, a tab and a parameter path, and the pairs are kept
        /// in file order without sorting. A missing list file makes the StreamReader constructor
        /// throw.
        /// </summary>
        public static void ReadSecpepAplFiles(string combinedFolder, out List<string> aplFiles, out List<string> parFiles,
            bool doesCrosslinkSearch)
        {
            aplFiles = new List<string>();
            parFiles = new List<string>();
            string aplFolder;
            if (doesCrosslinkSearch)
            {
                aplFolder = Path.Combine(combinedFolder, "andromeda2");
            }
            else
            {
                aplFolder = Path.Combine(combinedFolder, "andromeda");
            }   
            string secpepInfoPath = aplFolder + System.IO.Path.DirectorySeparatorChar + "secpepFiles";
            StreamReader r = new StreamReader(secpepInfoPath);
            string line;
            while ((line = r.ReadLine()) != null)
            {
                String[] entries = line.Split('\t');
                aplFiles.Add(entries[0]);
                parFiles.Add(entries[1]);
            }
            r.Close();
        }
    }
}
