/*
 * Builds or reloads cached protein, peptide and modified-peptide sets, each stored at a path under
 * baseFolder whose name is derived by hashing a settings string. Each Get*Set method follows the
 * same pattern: compute the path, take a LockFile on it, try to open an existing set there, and on
 * any exception build the set, write it and its statistics, then release the lock in a finally
 * block. The lock is held around both the load attempt and the build. GetData runs all three for
 * one AndromedaParams in the order protein, peptide, modified peptide.
 */
using BaseLibS.Ms.Data.Protein;
using BaseLibS.Mol;
using BaseLibS.Util;
using System;
using System.IO;
using MsLib.Data.ModPep;
using System.Threading;
using System.Diagnostics;
using MsLib.Search;
using MsLib.Data.Protein;
using MsLib.Util;
using BaseLibS.Ms.Decoy;
using BaseLibS.Ms.Search;

namespace MsLib.Data.Peptide {
    public class PeptideListController {
        /// <summary>
        /// Static, so it is shared by all instances; the fixed seed 7 makes the sequence of retry
        /// delays in WriteVersion repeat from one process run to the next.
        /// </summary>
        private static readonly Random randy = new Random(7);
        /// <summary>
        /// Root folder for the cache paths produced by Encode and for the version file written by
        /// WriteVersion.
        /// </summary>
        private readonly string baseFolder;
        public PeptideListController(string baseFolder) {
            this.baseFolder = baseFolder;
        }

        /// <summary>
        /// Derives all three sets from one AndromedaParams and passes null as infoFolder to the
        /// peptide and modified-peptide builders; the decoy strategy is recomputed for each call
        /// from the same two parameters.
        /// </summary>
        public void GetData(out ProteinSet proteinSet, out PeptideSet peptideSet,
            out ModifiedPeptideSet modPepSet, AndromedaParams sp, int nCores, string searchFolder,
            CalculationType calculationType, bool useDotNetCore, bool profile) {
            proteinSet = GetProteinSet(sp.FastaFiles, sp.FastaFilesPg,
                ProteinUtil.GetDecoyStrategy(sp.DecoyModeEnum, sp.SpecialAas),
                sp.IncludeContaminants, sp.DisableMd5);
            // The minimum and maximum lengths passed here only take effect when the enzyme mode is
            // not Specific; see GetPeptideSet.
            peptideSet = GetPeptideSet(searchFolder, sp.FastaFiles, sp.FastaFilesPg,
                ProteinUtil.GetDecoyStrategy(sp.DecoyModeEnum, sp.SpecialAas),
                sp.IncludeContaminants, sp.Enzymes,
                sp.EnzymeModeEnum, sp.IndependentEnzymes, sp.MaxMissedCleavages,
                sp.FixedModifications, sp.MinPepLenNoEnzyme, sp.MaxPepLenNoEnzyme, nCores, null,
                calculationType, useDotNetCore, profile, sp.VariationModeEnum, sp.DisableMd5);

            modPepSet = GetModPeptideSet(searchFolder, sp.FastaFiles, sp.FastaFilesPg,
                ProteinUtil.GetDecoyStrategy(sp.DecoyModeEnum, sp.SpecialAas),
                sp.IncludeContaminants, sp.Enzymes, sp.EnzymeModeEnum, sp.IndependentEnzymes, sp.MaxMissedCleavages,
                sp.FixedModifications, sp.VariableModifications, sp.MultiModifications,
                sp.GetLabelModifications(), sp.HasAdditionalVariableModifications,
                sp.AdditionalVariableModifications, sp.AdditionalVariableModificationProteins,
                sp.MaxPeptideMass, sp.MaxNmods, sp.MinPepLenNoEnzyme, sp.MaxPepLenNoEnzyme, nCores,
                null, calculationType, useDotNetCore, profile, sp.VariationModeEnum, sp.DisableMd5);
        }
        /// <summary>
        /// Returns the cached protein set if one can be opened at the hashed path; otherwise builds
        /// it from the FASTA files and writes a short index, statistics, duplicates and the version
        /// file before returning.
        /// </summary>
        public ProteinSet GetProteinSet(FastaFileInfo[] fastaFiles, FastaFileInfo[] fastaFilesPg,
            DecoyStrategy decoyStrategy, bool includeContaminants, bool disableMd5) {
            string path = GetProteinPath(fastaFiles, fastaFilesPg,
                decoyStrategy, includeContaminants, disableMd5);
            LockFile lk = new LockFile(path);
            lk.Lock();
            try {
                // Any exception from opening the cache counts as no usable cache and is discarded,
                // so a missing or unreadable set at this path leads to a rebuild rather than an
                // error.
                try {
                    return new ProteinSet(path);
                } catch (Exception) {
                }

                // Building reads the FASTA inputs with the given decoy strategy and contaminant
                // setting.
                ProteinSet proteinSet = new ProteinSet(
                    path, fastaFiles, fastaFilesPg, decoyStrategy, includeContaminants);
                proteinSet.WriteShortIndex();
                proteinSet.WriteStatistics();
                proteinSet.WriteDuplicates();
                // In this class the version file is written only here, after a fresh protein
                // build, and not when a cached set is loaded.
                WriteVersion();
                return proteinSet;
            } catch (Exception) {
                throw;
            } finally {
                lk.Release();
            }
            return null;
        }
        /// <summary>
        /// The path depends only on baseFolder and the settings string built from these arguments,
        /// so the same FASTA files, decoy strategy, contaminant flag and disableMd5 value lead to
        /// the same cache location.
        /// </summary>
        public string GetProteinPath(FastaFileInfo[] fastaFiles,
            FastaFileInfo[] fastaFilesPg, DecoyStrategy decoyStrategy, bool includeContaminants,
            bool disableMd5) {
            return Encode(PeptideUtil.GetProteinString(
                                fastaFiles, fastaFilesPg, decoyStrategy, includeContaminants, disableMd5));
        }
        /// <summary>
        /// Makes up to 100 attempts to overwrite the version file with the Andromeda version and
        /// returns after the first that succeeds. Failed attempts are skipped silently. Each
        /// attempt is preceded by a random wait of 0 to 499 ms, so the waits add up to at most
        /// about 50 s.
        /// </summary>
        private void WriteVersion() {
            for (int k = 0; k < 100; k++) {
                // Random delays spread out processes that may be trying to write the same file at
                // the same moment.
                Thread.Sleep(randy.Next(500));
                try {
                    // This StreamWriter constructor overwrites any existing file rather than
                    // appending to it.
                    StreamWriter ssw = new StreamWriter(Path.Combine(baseFolder, Suffix.ver));
                    ssw.WriteLine(AndromedaAnalysis.andromedaVersion);
                    ssw.Close();
                } catch (Exception) {
                    continue;
                }
                return;
            }

            // Reached only after all 100 attempts failed; this last write is not guarded, so its
            // exception reaches GetProteinSet, which rethrows it after releasing the lock.
            StreamWriter sw = new StreamWriter(Path.Combine(baseFolder, Suffix.ver));
            sw.WriteLine(AndromedaAnalysis.andromedaVersion);
            sw.Close();
        }

        /// <summary>
        /// Same load-or-digest flow as GetPeptideSet, but the cache path comes from
        /// GetPeptidePathXl, which also takes variationParseRule. The minimum length minPepLenXl is
        /// passed to the digest unchanged in every enzyme mode; only the maximum is replaced for
        /// Specific mode.
        /// </summary>
        public PeptideSet GetPeptideSetXl(string searchFolder, FastaFileInfo[] fastaFiles,
            FastaFileInfo[] fastaFilesPg,
            DecoyStrategy decoyStrategy, bool includeContaminants,
            string[] enzymes, EnzymeMode enzymeMode, bool independentEnzymes, int maxMissedCleavages,
            string[] fixedMods, int minPepLenXl, int maxPepLenNoEnzyme, int nCores, string infoFolder, 
            CalculationType calculationType, bool useDotNetCore, bool profile, VariationMode variationMode, string variationParseRule, bool disableMd5) {
            string path = GetPeptidePathXl(fastaFiles, fastaFilesPg,
                decoyStrategy, includeContaminants, enzymes, enzymeMode,
                independentEnzymes, maxMissedCleavages, fixedMods, minPepLenXl, maxPepLenNoEnzyme, variationMode, variationParseRule,
                disableMd5);
            LockFile lk = new LockFile(path);
            lk.Lock();
            try {
                try {
                    // Init runs as part of the load attempt, so a set that opens but fails in Init
                    // also triggers a rebuild; the exception is only written to the debug output.
                    PeptideSet peptideSet1 = new PeptideSet(path);
                    peptideSet1.Init();
                    return peptideSet1;
                } catch (Exception e2) {
                    Debug.WriteLine(e2);
                }

                // Example: with EnzymeMode.Specific the maximum length passed is 65535 whatever
                // maxPepLenNoEnzyme is; in any other mode maxPepLenNoEnzyme is used.
                PeptideSet peptideSet = ProteinUtil.Digest(fastaFiles, fastaFilesPg, decoyStrategy, includeContaminants,
                            enzymes, enzymeMode, independentEnzymes, maxMissedCleavages, path, minPepLenXl,
                            enzymeMode != EnzymeMode.Specific ? maxPepLenNoEnzyme : 65535,
                            fixedMods, nCores, searchFolder, infoFolder, calculationType, useDotNetCore, profile, variationMode,
                            disableMd5);
                peptideSet.Write();
                peptideSet.WriteStatistics();
                return peptideSet;
            } catch (Exception e) {
                // Failures in digesting or writing are rethrown as a new Exception whose message
                // joins the message, stack trace and Data of the exception and of its inner
                // exception, with the original kept as the inner exception.
                Debug.WriteLine(e);
                string msg = "GetPeptideSet ended unexpectedly. \n" + e.Message + "\t" + e.StackTrace + "\t" + StringUtils.ToString(e.Data);
                var ex = e;
                if (ex.InnerException != null) {
                    msg = msg + ex.InnerException.Message + "\t" + ex.InnerException.StackTrace + "\t" +
                               StringUtils.ToString(ex.InnerException.Data);
                }

                throw new Exception(msg, e);
            } finally {
                lk.Release();
            }
        }
        /// <summary>
        /// Returns the cached digested peptide set for these settings or creates it by digesting
        /// the FASTA files, writing the set and its statistics. Exceptions from the build are
        /// wrapped with a detailed message; the lock is released in every case.
        /// </summary>
        public PeptideSet GetPeptideSet(string searchFolder, FastaFileInfo[] fastaFiles,
            FastaFileInfo[] fastaFilesPg,
            DecoyStrategy decoyStrategy, bool includeContaminants,
            string[] enzymes, EnzymeMode enzymeMode, bool independentEnzymes, int maxMissedCleavages,
            string[] fixedMods, int minPepLenNoEnzyme, int maxPepLenNoEnzyme,
            int nCores, string infoFolder,  CalculationType calculationType, bool useDotNetCore, bool profile, VariationMode variationMode,
            bool disableMd5) {
            string path = GetPeptidePath(fastaFiles, fastaFilesPg,
                decoyStrategy, includeContaminants, enzymes, enzymeMode,
                independentEnzymes, maxMissedCleavages, fixedMods, minPepLenNoEnzyme, maxPepLenNoEnzyme, variationMode,
                disableMd5);
            LockFile lk = new LockFile(path);
            lk.Lock();
            try {
                try {
                    // A failed load, including a failure in Init, is written to the debug output
                    // and leads to a rebuild at the same path.
                    PeptideSet peptideSet1 = new PeptideSet(path);
                    peptideSet1.Init();
                    return peptideSet1;
                } catch (Exception e2) {
                    Debug.WriteLine(e2);
                }

                // Length limits depend on the enzyme mode. Example: Specific gives 6 to 65535
                // whatever was passed in, while a non-Specific mode with 8 and 25 gives 8 to 25.
                // The path above still includes the passed values, so in Specific mode different
                // values give different cache folders for the same digest.
                PeptideSet peptideSet = ProteinUtil.Digest(fastaFiles, fastaFilesPg,
                    decoyStrategy, includeContaminants,
                    enzymes, enzymeMode, independentEnzymes,
                    maxMissedCleavages, path,
                    enzymeMode != EnzymeMode.Specific ? minPepLenNoEnzyme : 6,
                    enzymeMode != EnzymeMode.Specific ? maxPepLenNoEnzyme : 65535,
                    fixedMods, nCores, searchFolder, infoFolder, calculationType, useDotNetCore, profile, variationMode,
                    disableMd5);
                peptideSet.Write();
                peptideSet.WriteStatistics();
                return peptideSet;
            } catch (Exception e) {
                Debug.WriteLine(e);
                // The message joins text, stack trace and Data of the exception and of one level
                // of inner exception; the original exception is kept as the inner exception of the
                // one thrown.
                string msg = "GetPeptideSet ended unexpectedly. \n" + e.Message + "\t" + e.StackTrace + "\t" + StringUtils.ToString(e.Data);
                var ex = e;
                if (ex.InnerException != null) {
                    msg = msg + ex.InnerException.Message + "\t" + ex.InnerException.StackTrace + "\t" +
                                    StringUtils.ToString(ex.InnerException.Data);
                }

                throw new Exception(msg, e);
            } finally {
                lk.Release();
            }
        }
        /// <summary>
        /// Hashes the digestion settings into a cache path under baseFolder; identical settings
        /// give the same path.
        /// </summary>
        public string GetPeptidePath(FastaFileInfo[] fastaFiles,
            FastaFileInfo[] fastaFilesPg, DecoyStrategy decoyStrategy, bool includeContaminants,
            string[] enzymes, EnzymeMode enzymeMode, bool independentEnzymes, int maxMissedCleavages,
            string[] fixedMods, int minPepLenNoEnzyme, int maxPepLenNoEnzyme,
            VariationMode variationMode, bool disableMd5) {
            return Encode(PeptideUtil.GetPeptideString(
                    fastaFiles, fastaFilesPg, decoyStrategy, includeContaminants, enzymes, enzymeMode,
                    independentEnzymes, maxMissedCleavages, fixedMods, minPepLenNoEnzyme,
                    maxPepLenNoEnzyme, variationMode, disableMd5));
        }

        /// <summary>
        /// Like GetPeptidePath, but the settings string also includes variationParseRule and a
        /// final true argument passed to GetPeptideStringXl.
        /// </summary>
        public string GetPeptidePathXl(FastaFileInfo[] fastaFiles,
            FastaFileInfo[] fastaFilesPg, DecoyStrategy decoyStrategy, bool includeContaminants,
            string[] enzymes, EnzymeMode enzymeMode, bool independentEnzymes, int maxMissedCleavages,
            string[] fixedMods, int minPepLenXl, int maxPepLenNoEnzyme,
            VariationMode variationMode, string variationParseRule, bool disableMd5) {
            return Encode(PeptideUtil.GetPeptideStringXl(
                    fastaFiles, fastaFilesPg, decoyStrategy, includeContaminants, enzymes, enzymeMode,
                    independentEnzymes, maxMissedCleavages, fixedMods, minPepLenXl,
                    maxPepLenNoEnzyme, variationMode, variationParseRule, disableMd5, true));
        }

        /// <summary>
        /// Returns the cached set of modified peptides for these settings or builds it by applying
        /// the variable, multi, label and additional modifications, then writes the set and its
        /// statistics. Exceptions propagate unchanged after the lock is released.
        /// </summary>
        public ModifiedPeptideSet GetModPeptideSet(string searchFolder, FastaFileInfo[] fastaFiles,
            FastaFileInfo[] fastaFilesPg, DecoyStrategy decoyStrategy, bool includeContaminants,
            string[] enzymes, EnzymeMode enzymeMode,
            bool independentEnzymes, int maxMissedCleavages, string[] fixedMods,
            string[] varMods, string[] multiMods, string[][] labelMods,
            bool hasAddtlVarMods, string[][] addtlVarMods, string[][] addtlVarModProteins,
            double maxPeptideMass, int maxNmods, int minPepLenNoEnzyme, int maxPepLenNoEnzyme, int nCores, string infoFolder, 
            CalculationType calculationType, bool useDotNetCore, bool profile, VariationMode variationMode,
            bool disableMd5) {
            // Null additional-modification arrays become empty ones, so the sorting step and the
            // path and build calls below always receive arrays.
            if (addtlVarMods == null) {
                addtlVarMods = new string[0][];
            }

            if (addtlVarModProteins == null) {
                addtlVarModProteins = new string[0][];
            }

            // Sorting makes the settings string, and so the cache folder, independent of the order
            // the additional modifications were given in. The protein lists are reordered together
            // with the modifications, so the pairing by index between them is kept.
            if (hasAddtlVarMods) {
                string[][] mods = addtlVarMods;
                string[][] prots = addtlVarModProteins;
                // Each modification list becomes one sort key by joining its entries with tabs,
                // e.g. {"B","A"} becomes "B\tA".
                string[] keys = Array.ConvertAll(mods, m => string.Join("\t", m));
                int[] order = new int[mods.Length];
                for (int i = 0; i < order.Length; i++) {
                    order[i] = i;
                }
                // Array.Sort with two arrays reorders order in step with keys; ordinal comparison
                // keeps the result independent of culture. Example: keys ["b","a"] with order
                // [0,1] become ["a","b"] with order [1,0], so mods[1] comes first.
                Array.Sort(keys, order, StringComparer.Ordinal);
                addtlVarMods = Array.ConvertAll(order, i => mods[i]);
                // When the protein lists do not match the modifications one to one by count, they
                // are left in their given order.
                addtlVarModProteins = prots.Length == mods.Length ? Array.ConvertAll(order, i => prots[i]) : prots;
            }

            // The path is computed from the sorted additional modifications, so it matches the
            // data the build below receives.
            string path = GetModPeptidePath(fastaFiles, fastaFilesPg,
                decoyStrategy, includeContaminants, enzymes, enzymeMode,
                independentEnzymes, maxMissedCleavages, fixedMods, varMods,
                multiMods, labelMods, hasAddtlVarMods, addtlVarMods,
                addtlVarModProteins, maxPeptideMass, minPepLenNoEnzyme, maxPepLenNoEnzyme,
                variationMode, disableMd5);
            LockFile lk = new LockFile(path);
            lk.Lock();
            try {
                try {
                    // A failed load or Init is written to the debug output and leads to a rebuild
                    // at the same path.
                    ModifiedPeptideSet modifiedPeptideSet1 = new ModifiedPeptideSet(path);
                    modifiedPeptideSet1.Init();
                    return modifiedPeptideSet1;
                } catch (Exception e2) {
                    Debug.WriteLine(e2);
                }

                // Receives the full digestion settings as well as the modification settings along
                // with the path.
                ModifiedPeptideSet modifiedPeptideSet = PeptideUtil.ApplyVariableModifications(
                                                               varMods, multiMods,
                                                               labelMods, path, maxNmods, maxPeptideMass,
                                                               hasAddtlVarMods, addtlVarMods, addtlVarModProteins,
                                                               fixedMods, nCores, searchFolder, infoFolder, fastaFiles, fastaFilesPg,
                                                               decoyStrategy, includeContaminants, enzymes, 
                                                               enzymeMode, independentEnzymes, maxMissedCleavages,
                                                               minPepLenNoEnzyme, maxPepLenNoEnzyme, 
                                                               calculationType, useDotNetCore, profile, variationMode,
                                                               disableMd5);
                modifiedPeptideSet.Write();
                // Statistics are written after the set itself, from the same settings used to
                // build it.
                modifiedPeptideSet.WriteStatistics(varMods, multiMods, labelMods,
                    path, maxNmods, maxPeptideMass, hasAddtlVarMods, addtlVarMods,
                    addtlVarModProteins, fixedMods, nCores, searchFolder, infoFolder, fastaFiles,
                    decoyStrategy, includeContaminants, enzymes, enzymeMode,
                    maxMissedCleavages, minPepLenNoEnzyme, maxPepLenNoEnzyme);
                return modifiedPeptideSet;
            } catch (Exception) {
                throw;
            } finally {
                lk.Release();
            }
        }
        public string GetModPeptidePath(FastaFileInfo[] fastaFiles, FastaFileInfo[] fastaFilesPg,
            DecoyStrategy decoyStrategy, bool includeContaminants,
            string[] enzymes, EnzymeMode enzymeMode,
            bool independentEnzymes, int maxMissedCleavages, string[] fixedMods,
            string[] varMods, string[] multiMods, string[][] labelMods,
            bool hasAddtlVarMods, string[][] addtlVarMods, string[][] addtlVarModProteins,
            double maxPeptideMass, int minPepLenNoEnzyme, int maxPepLenNoEnzyme, 
            VariationMode variationMode, bool disableMd5) {
            return Encode(PeptideUtil.GetModPeptideString(
                                fastaFiles, fastaFilesPg, decoyStrategy, includeContaminants, enzymes,
                                enzymeMode, independentEnzymes, maxMissedCleavages, fixedMods,
                                varMods, multiMods, labelMods,
                                hasAddtlVarMods, addtlVarMods, addtlVarModProteins,
                                maxPeptideMass, minPepLenNoEnzyme, maxPepLenNoEnzyme, variationMode,
                                disableMd5));
        }
        /// <summary>
        /// Forms the path as baseFolder, the directory separator, the letter "a" and the hash of x;
        /// e.g. a hash of -12345 gives baseFolder followed by a separator and "a-12345".
        /// </summary>
        private string Encode(string x) {
            return baseFolder + Path.DirectorySeparatorChar + "a" + HashCode.GetDeterministicHashCode(x);
        }
    }
}
