/*
 * Prepares and runs a crosslink search driven by one parameter file, for the single parameter
 * group whose crosslinking type is not None. Preparation builds a monomer peptide set under a
 * "clsearch" folder inside the combined folder. Non-cleavable linkers get crosslink pair and
 * single-link entries added according to the group's crosslink mode; cleavable linkers get
 * single-link entries per monomer. Each preparation then expands that set with variable
 * modifications into the "modpep" subfolder. Search only resolves the same group and dispatches on
 * its crosslinking type. Several dipeptide builders walk a peptide stream in nested passes, saving
 * and restoring its cursor so the outer loop resumes where it left off.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using DorleRaLibS.Domains.Peptides.Basic;
using DorleRaLibS.Domains.Peptides.Data;
using BaseLibS.Mol;
using BaseLibS.Ms;
using BaseLibS.Ms.Data.Protein;
using BaseLibS.Ms.Decoy;
using BaseLibS.Ms.Search;
using MsLib.Data.ModPep;
using MsLib.Data.Peptide;
using MsLib.Data.Protein;
using BaseLibS.Num;
using MsLib.Search;
using MsLib.Search.Crosslink;
using BaseLibS.Util;
using MsLib.Util;
using static BaseLibS.Mol.Tables;

namespace DorleRaLibS.Domains.Peptides.Cross {
    internal static class CrosslinkUtils {
        /// <summary>
        /// Re-reads the parameter file on every call and picks the group through
        /// GetCrosslinkGroupFirstIndex, so it throws exactly when preparation would. NotCleavable
        /// receives only the folders and job slicing; the two cleavable types also receive the
        /// parsed parameters and the type itself. A type value matched by no case does nothing.
        /// </summary>
        internal static void Search(string searchFolder, string combinedFolder, int jobIndex, int jobCount, int delay, CalculationType calculationType, string mqparFile) {
            var mqpar = DorleRaParams.Read(mqparFile);
            var combinedData = new CombinedData(combinedFolder);
            var gps = mqpar.groups;
            var gp = gps[GetCrosslinkGroupFirstIndex(gps)];
            var xlt = gp.crossLinkingType;
            switch (xlt) {
                case CrossLinkingType.NotCleavable:
                    NoncleavableSearchCross.SearchFileCrosslink(searchFolder, combinedFolder, jobIndex, jobCount, delay, calculationType);
                    break;
                case CrossLinkingType.MS2cleavable:
                case CrossLinkingType.MS3cleavable:
                    MsCleavableSearchCross.SearchFileCrosslink(searchFolder, combinedFolder, jobIndex, jobCount, delay, mqpar, xlt);
                    break;
            }
        }

        /// <summary>
        /// Entry point for building the search space before Search runs. Both branches share the
        /// same helpers and differ only in the isCleavable flag passed on to GetPeptideSet. A
        /// crosslinking type matched by no case returns without creating any folders.
        /// </summary>
        internal static void PrepareSearch(string mqparFile, string combinedFolder, int nCores, string infoFolder, string searchFolder) {
            var mqpar = DorleRaParams.Read(mqparFile);

            var combinedData = new CombinedData(combinedFolder);
            var gps = mqpar.groups;
            var gp = gps[GetCrosslinkGroupFirstIndex(gps)];
            var crosslinkingType = gp.crossLinkingType;
            switch (crosslinkingType) {
		        case CrossLinkingType.NotCleavable:
                    PrepareNoncleavableSearch(combinedFolder, nCores, infoFolder, searchFolder, gp, combinedData, mqpar);
                    break;
		        case CrossLinkingType.MS2cleavable:
		        case CrossLinkingType.MS3cleavable:
                    PrepareCleavableSearch(combinedFolder, nCores, infoFolder, searchFolder, gp, combinedData, mqpar);
                    break;
            }
        }

        /// <summary>
        /// Collects every group whose type is not None and requires exactly one. For example, types
        /// [None, NotCleavable, None] give indices [1] and return 1. Types [MS2cleavable,
        /// NotCleavable] give two indices and throw, as does a list with no crosslink group. So
        /// despite the name, the result is always the only qualifying index.
        /// </summary>
        public static int GetCrosslinkGroupFirstIndex(GroupParams[] gps) {
            int crosslinkGroupIndex = 0;
            var inds = GetCrosslinkSearchGroupInds(gps);
            if (inds.Length == 0) {
                throw new Exception("There must be at least one crosslink parameter group.");
            }
            if (inds.Length != 1) {
                throw new Exception("Currently only a single parameter group with cross link search is supported.");
            }
            crosslinkGroupIndex = inds[0];
            return crosslinkGroupIndex;
        }

        /// <summary>
        /// GetModPeps runs before GetPeptideSet, so a mod-based mode with no crosslink
        /// modifications throws before FillMonomerPeptidesForCleavable deletes and recreates the
        /// clsearch folder. The cleavable branch of GetPeptideSet does not read modPeps.
        /// </summary>
        private static void PrepareCleavableSearch(string combinedFolder, int nCores, string infoFolder, string searchFolder, GroupParams gp, CombinedData combinedData, DorleRaParams mqpar) {
            var modPeps = GetModPeps(gp, combinedData, mqpar, nCores, infoFolder);
			var peptideSet = GetPeptideSet(gp.CrosslinkMode, mqpar, combinedData, combinedFolder, modPeps, nCores, infoFolder, searchFolder, gp, true);

            ApplyVariableModificationsCross(mqpar, gp, GetModPeptideSetFolder(combinedFolder), peptideSet, nCores, infoFolder);
        }

        /// <summary>
        /// Same order as the cleavable path: the modified-peptide list is resolved first and handed
        /// to the mode-specific dipeptide builders, then the finished peptide set is expanded with
        /// variable modifications into modpep.
        /// </summary>
        private static void PrepareNoncleavableSearch(string combinedFolder, int nCores, string infoFolder, string searchFolder, GroupParams gp, CombinedData combinedData, DorleRaParams mqpar) {
            var modPeps = GetModPeps(gp, combinedData, mqpar, nCores, infoFolder);
			var peptideSet = GetPeptideSet(gp.CrosslinkMode, mqpar, combinedData, combinedFolder, modPeps, nCores, infoFolder, searchFolder, gp, false);

            ApplyVariableModificationsCross(mqpar, gp, GetModPeptideSetFolder(combinedFolder), peptideSet, nCores, infoFolder);
        }

        /// <summary>
        /// Root of all crosslink preparation output. The fill methods delete it if present and
        /// recreate it, so each preparation starts from an empty tree.
        /// </summary>
        private static string GetCrosslinkFolder(string combinedFolder) {
            return System.IO.Path.Combine(combinedFolder, "clsearch");
        }

        /// <summary>
        /// Public, static and settable, so an assignment anywhere changes the folder name seen by
        /// every later reader.
        /// </summary>
        public static string CrosslinkAndromedaFolder = "andromeda2";

        /// <summary>
        /// Holds the unmodified peptide set that GetPeptideSet finishes and writes.
        /// </summary>
        internal static string GetPeptideSetFolder(string combinedFolder) {
            return System.IO.Path.Combine(GetCrosslinkFolder(combinedFolder), "pep");
        }

        /// <summary>
        /// Unlike pep and modpep, this subfolder is not created by the fill methods in this class.
        /// </summary>
        internal static string GetFilteredPeptideSetFolder(string combinedFolder) {
            return System.IO.Path.Combine(GetCrosslinkFolder(combinedFolder), "filteredpep");
        }

        /// <summary>
        /// Target of ApplyVariableModificationsCross; the fill methods create it right after
        /// recreating clsearch.
        /// </summary>
        internal static string GetModPeptideSetFolder(string combinedFolder) {
            return System.IO.Path.Combine(GetCrosslinkFolder(combinedFolder), "modpep");
        }

        /// <summary>
        /// Streams every entry of the written peptide set, expands each with the group's fixed,
        /// variable, multi, label and dependent modifications, and collects the results in a
        /// modified peptide set in folder. The loop counter i goes to ApplyVarMods, so entries must
        /// be read in order, one per index.
        /// </summary>
        private static void ApplyVariableModificationsCross(DorleRaParams mqpar, GroupParams gp, string folder, PeptideSet peptideSet, int nCores, string infoFolder) {
            GetParametersModPepSet(mqpar, gp, out var vvMods, out var hasAddtlVarMods, out var addlVmods, out var additionalProteinIndices, out var vMods, out var mMods, out var lMods, out var hasDependentMods, out var dependentMods, out var maxMods, out var fixedMasses, out var fixedNtermMod, out var fixedCtermMod, out var maxPepMass);

    
            // Collects modified entries into temporary files in folder, prefixed "tmpModPeptides",
            // until Finish is called.
            ModifiedPeptideSetCreator modifiedPeptideSetCreator = new MsLib.Data.ModPep.ModifiedPeptideSetCreator(folder, "tmpModPeptides");
            // Rewinds the reader. The loop reads exactly Count records back to back from
            // dataReader, so starting anywhere but the first record would misalign every read.
            peptideSet.PositionAt(0);
            for (long i = 0; i < peptideSet.Count; i++)
            {
                var databasePeptidePair = DatabasePeptidePair.Read(peptideSet.dataReader);

                var dbmodPepPairs = databasePeptidePair.ApplyVarMods(vvMods, hasAddtlVarMods, addlVmods, additionalProteinIndices, vMods, mMods, lMods, i, hasDependentMods, dependentMods, maxMods, fixedMasses, fixedNtermMod, fixedCtermMod);
                // Keeps modified forms up to twice the single-peptide mass limit, so a pair of two
                // peptides that each sit near the limit can still pass. For example,
                // maxPeptideMass 4600 gives a cutoff of 9200.
                foreach (var dbmodPepPair in dbmodPepPairs.Where(m => m.mass <= 2 * maxPepMass))
                {
                    modifiedPeptideSetCreator.Add(dbmodPepPair);
                }
            }

            // The creator is finished before its file names are written and its temporary bins are
            // reduced, so the reduction sees complete files.
            modifiedPeptideSetCreator.Finish();
            ModPepUtil.WriteFileNames(folder, 0, modifiedPeptideSetCreator);
            // Job index 1 of 1 treats the whole folder as a single job, and the returned file list
            // feeds the final ModifiedPeptideSet.Finish.
            var finishFiles = ModPepUtil.ReduceTmpFilesBins(1, 1, infoFolder, mqpar.CalculationType, mqpar.useDotNetCore, mqpar.profilePerformance, folder);

            // Opens the set over the same folder, merges the reduced files using nCores, and
            // writes the result.
            var modifiedPeptideSet = new ModifiedPeptideSet(folder);
            modifiedPeptideSet.Finish(nCores, infoFolder, finishFiles);
            modifiedPeptideSet.Write();
        }



        /// <summary>
        /// Resolves every modification setting of the group into the objects ApplyVarMods expects.
        /// Unknown variable or multi modification names throw with the offending name. The protein
        /// database is loaded only when additional variable modifications are enabled.
        /// </summary>
        private static void GetParametersModPepSet(DorleRaParams mqpar, GroupParams gp, out Modification[] vvMods, out bool hasAddtlVarMods, out Modification[][] addlVmods,
            out int[][] additionalProteinIndices, out Modification[] vMods, out Modification[] mMods, out Modification2[][] lMods,
            out bool hasDependentMods, out Modification2[][][] dependentMods, out int maxMods, out Dictionary<char, double> fixedMasses,
            out Modification fixedNtermMod, out Modification fixedCtermMod, out double maxPepMass)
        {
            var varMods = gp.variableModifications;
            var multiMods = gp.multiModifications;
            var labels = gp.GetLabels();
            maxMods = gp.maxNmods;
            maxPepMass = mqpar.maxPeptideMass;
            hasAddtlVarMods = gp.hasAdditionalVariableModifications;
            var specifAddtlVarMods = gp.additionalVariableModifications;
            var uniprotAddtlVarMods = gp.additionalVariableModificationProteins;
            var fixedMods = gp.fixedModifications;
            var searchFolder = mqpar.GetSearchFolder();
            var fastaFiles = mqpar.fastaFiles;
            var decoyMode = mqpar.DecoyMode;
            var specAas = mqpar.SpecialAas;
            var includeContaminants = mqpar.includeContaminants;
            bool disableMd5 = mqpar.disableMd5;


            // Residue-keyed masses and the N- and C-terminal fixed modifications are both derived
            // from the same fixed modification names.
            fixedMasses = MolUtil.GetConflictingModMasses(fixedMods);
            MolUtil.GetTerminalModifications(fixedMods, out fixedNtermMod, out fixedCtermMod);

            // Both additional-modification outputs stay null unless hasAddtlVarMods is set.
            additionalProteinIndices = null;

            vMods = new Modification[varMods.Length];
            for (int i = 0; i < vMods.Length; i++) {
                // The explicit key check produces a message naming the missing modification
                // instead of a bare dictionary lookup failure.
                if (!Tables.Modifications.ContainsKey(varMods[i])) {
                    throw new Exception("Cannot find the variable modification: " + varMods[i]);
                }
                vMods[i] = Tables.Modifications[varMods[i]];
            }

            mMods = new Modification[multiMods.Length];
            for (int i = 0; i < mMods.Length; i++) {
                // The multi-modification check reuses the same message text as the
                // variable-modification check.
                if (!Tables.Modifications.ContainsKey(multiMods[i])) {
                    throw new Exception("Cannot find the variable modification: " + multiMods[i]);
                }
                mMods[i] = Tables.Modifications[multiMods[i]];
            }

            addlVmods = null;
            var peptideListController = new PeptideListController(searchFolder);
            ProteinSet proteins;
            if (hasAddtlVarMods) {
                proteins = peptideListController.GetProteinSet(fastaFiles, new FastaFileInfo[] { }, ProteinUtil.GetDecoyStrategy(decoyMode, specAas), includeContaminants, disableMd5);
                // The protein index arrays and the additional modification arrays share the index
                // i, but each is sized from its own parameter array.
                additionalProteinIndices = new int[uniprotAddtlVarMods.Length][];
                for (int i = 0; i < additionalProteinIndices.Length; i++) {
                    additionalProteinIndices[i] = ModPepUtil.GetProteinIndices(uniprotAddtlVarMods[i], proteins);
                }

                addlVmods = new Modification[specifAddtlVarMods.Length][];
                for (int i = 0; i < addlVmods.Length; i++) {
                    addlVmods[i] = new Modification[specifAddtlVarMods[i].Length];
                    for (int j = 0; j < specifAddtlVarMods[i].Length; j++) {
                        // This lookup has no key check, so an unknown name surfaces as the
                        // dictionary's KeyNotFoundException.
                        addlVmods[i][j] = Tables.Modifications[specifAddtlVarMods[i][j]];
                    }
                }
            }

            // Null labels give an empty array, so the loop below is skipped and no label
            // modifications are produced.
            lMods = labels == null ? new Modification2[0][] : new Modification2[labels.Length][];
            for (int i = 0; i < lMods.Length; i++) {
                lMods[i] = new Modification2[labels[i].Length];
                for (int j = 0; j < lMods[i].Length; j++) {
                    lMods[i][j] = new Modification2(labels[i][j]);
                }
            }

            // Order matters for indexing: variable modifications come first and multi
            // modifications follow at offset vMods.Length. For example, 3 variable and 2 multi
            // modifications put the multi ones at indices 3 and 4.
            vvMods = ArrayUtils.Concat(vMods, mMods);

            (dependentMods, hasDependentMods) = PepUtils.CreateDependentMods(lMods, vvMods);
        }

		/// <summary>
		/// Only for the five modes listed below: gathers the distinct sequences of non-contaminant
		/// modification-specific peptides that carry at least one configured crosslink
		/// modification, then looks them up in the digested database. Every other mode returns
		/// null. The non-cleavable modes that read modPeps are all among these five, so they never
		/// receive null.
		/// </summary>
		private static DatabasePeptide[] GetModPeps(GroupParams gp, CombinedData combinedData, DorleRaParams mqpar, int nCores, string infoFolder) {
			switch (gp.CrosslinkMode) {
				case CrosslinkMode.AllProteinsXPeptidesWithMod:
				case CrosslinkMode.IdentifiedProteinsXPeptidesWithMod:
				case CrosslinkMode.PeptidesWithModXPeptidesWithMod:
				case CrosslinkMode.CleavableCrosslinkerCrosslinkAndDiUnsaturatedProteinPairs:
				case CrosslinkMode.CleavableCrosslinkerCrosslinkAndDiSaturated:
					var cleaveableLinkerMods = gp.crosslinkModifications;
					if (cleaveableLinkerMods.Length == 0) {
						throw new Exception("No cleaved linker modifications are specified.");
					}
					ushort[] umods = new ushort[cleaveableLinkerMods.Length];
					for (int i = 0; i < umods.Length; i++) {
                        // Modifications here is Tables.Modifications through the static import, so
                        // an unknown name throws from the indexer.
                        umods[i] = Modifications[cleaveableLinkerMods[i]].Index;
					}
					var sequences = new HashSet<string>();
					// GetModifiedPeptideAt also returns the identified peptide, which supplies the
					// contaminant flag and the plain sequence used for the database lookup.
					for (int index = 0; index < combinedData.ModSpecificPeptideCount; index++) {
                        var modPeptide = combinedData.GetModifiedPeptideAt(index, out var identifiedPeptide);
						// A peptide qualifies if any one of the crosslink modifications occurs at
						// least once.
						if (!ContainsMod(modPeptide, umods)) {
							continue;
						}
						if (identifiedPeptide.Contaminant) {
							continue;
						}
						if (!sequences.Contains(identifiedPeptide.Sequence)) {
							sequences.Add(identifiedPeptide.Sequence);
						}
					}
					return GetPeptidesWithMod(sequences, mqpar, gp, nCores, infoFolder);
			}
			return null;
		}

		/// <summary>
		/// Builds the unmodified peptide set, adds crosslink candidates, and finishes and writes
		/// it. The identified-protein set is loaded only for the modes listed below and stays null
		/// otherwise. Callers pass only-identified flags as true only in those same modes, so
		/// Contains never sees a null set.
		/// </summary>
		private static PeptideSet GetPeptideSet(CrosslinkMode mode, DorleRaParams mqpar, CombinedData combinedData, string combinedFolder, IList<DatabasePeptide> modPeps, int nCores, string infoFolder, string searchFolder, GroupParams gp, bool isCleavable) {
            bool onlyIdentifiedProteins = mode == CrosslinkMode.AllProteinsXIdentifiedProteins ||
                                       mode == CrosslinkMode.IdentifiedProteinsXIdentifiedProteins ||
                                       mode == CrosslinkMode.IdentifiedProteinsXPeptidesWithMod ||
                                       mode == CrosslinkMode.SingleProteinCrosslinkAndDiSaturated ||
                                       mode == CrosslinkMode.IdentifiedProteinsXSpecificSites;

            HashSet<int> identifiedProteinIndices = null;
            if (onlyIdentifiedProteins) {
                identifiedProteinIndices = GetIdentifiedProteins(combinedData, mqpar);
            }

            // Uses the smaller of the general and paired minimum lengths, so short peptides
            // allowed as crosslink partners are still enumerated. For example, minPepLen 7 and
            // minPairedPepLenXl 6 give 6.
            var lengthMin = mqpar.minPepLen < gp.minPairedPepLenXl ? mqpar.minPepLen : gp.minPairedPepLenXl;
            PeptideSet peptideSet = null;
            // Non-cleavable: monomers first, then mode-specific dipeptide and single-link entries.
            // The default case throws only after FillMonomerPeptides has already recreated the
            // clsearch folder.
            if (!isCleavable) {
                peptideSet = FillMonomerPeptides(combinedFolder, searchFolder, mqpar.fastaFiles, mqpar.GetDecoyStrategy(), mqpar.includeContaminants, gp.enzymes, gp.enzymeMode, mqpar.independentEnzymes, gp.maxMissedCleavages, gp.fixedModifications,
                    lengthMin, mqpar.maxPeptideLengthForUnspecificSearch, nCores, infoFolder, mqpar.CalculationType, mqpar.useDotNetCore, mqpar.profilePerformance, mqpar.variationMode, mqpar.variationParseRule, mqpar.disableMd5);
                switch (mode) {
                    case CrosslinkMode.AllProteinsXAllProteins:
                        AddDipeptidesAllVsAll(mqpar, gp, peptideSet, identifiedProteinIndices, false, false, nCores, infoFolder);
                        break;
                    case CrosslinkMode.AllProteinsXIdentifiedProteins:
                        // The two flags restrict the first and second peptide of a pair,
                        // respectively. All-versus-identified restricts only the outer peptide,
                        // while identified-versus-identified restricts both.
                        AddDipeptidesAllVsAll(mqpar, gp, peptideSet, identifiedProteinIndices, true, false, nCores, infoFolder);
                        break;
                    case CrosslinkMode.AllProteinsXPeptidesWithMod:
                        AddDipeptidesModPepsVsAll(peptideSet, modPeps, identifiedProteinIndices, false, mqpar, gp, nCores, infoFolder);
                        break;
                    case CrosslinkMode.AllProteinsXSpecificSites:
                        AddDipeptidesAllVsSpecificSites(mqpar, gp, peptideSet, identifiedProteinIndices, false, nCores, infoFolder);
                        break;
                    case CrosslinkMode.IdentifiedProteinsXIdentifiedProteins:
                        AddDipeptidesAllVsAll(mqpar, gp, peptideSet, identifiedProteinIndices, true, true, nCores, infoFolder);
                        break;
                    case CrosslinkMode.IdentifiedProteinsXPeptidesWithMod:
                        AddDipeptidesModPepsVsAll(peptideSet, modPeps, identifiedProteinIndices, true, mqpar, gp, nCores, infoFolder);
                        break;
                    case CrosslinkMode.IdentifiedProteinsXSpecificSites:
                        AddDipeptidesAllVsSpecificSites(mqpar, gp, peptideSet, identifiedProteinIndices, true, nCores, infoFolder);
                        break;
                    case CrosslinkMode.PeptidesWithModXPeptidesWithMod:
                        AddDipeptidesModPepsVsModPeps(peptideSet, modPeps, gp);
                        break;
                    default:
                        throw new Exception("Mode not implemented.");
                }
            } else {
                // Cleavable linkers take a separate fill that adds single-link entries per monomer
                // and no pair entries. The mode switch is skipped, so modPeps is not used here.
                peptideSet = FillMonomerPeptidesForCleavable(combinedFolder, searchFolder, mqpar.fastaFiles, mqpar.GetDecoyStrategy(), mqpar.includeContaminants, gp.enzymes, gp.enzymeMode, mqpar.independentEnzymes, gp.maxMissedCleavages, gp.fixedModifications,
                    lengthMin, mqpar.maxPeptideLengthForUnspecificSearch, nCores, infoFolder, mqpar.CalculationType, mqpar.useDotNetCore, mqpar.profilePerformance, mqpar.variationMode, mqpar.variationParseRule, mqpar.disableMd5, gp);
            }
            // Finish runs after all additions, including any Finish2 inside the builders. The set
            // is then written with statistics, and the returned object is read back from position
            // 0 by ApplyVariableModificationsCross.
            peptideSet.Finish(nCores, infoFolder, mqpar.CalculationType, mqpar.useDotNetCore, mqpar.profilePerformance);
            peptideSet.Write();
            peptideSet.WriteStatistics();
            return peptideSet;
        }

        // FillMonomerPeptides
        private static PeptideSet FillMonomerPeptides(string combinedFolder, string searchFolder, FastaFileInfo[] fastaFiles, DecoyStrategy decoyStrategy, bool includeContaminants, string[] enzymes, EnzymeMode enzymeMode, bool independentEnzymes, int maxMissedCleavages, string[] fixedMods, int minPepLenXl, int maxPepLenNoEnzyme, int nCores, string infoFolder, CalculationType calculationType, bool useDotNetCore, bool profile, VariationMode variationMode, string variationParseRule, bool disableMd5) {
            var peptideListController = new PeptideListController(searchFolder);
            // minPepLenXl receives the reduced lengthMin from GetPeptideSet, not the general
            // minimum peptide length.
            var ps = peptideListController.GetPeptideSetXl(searchFolder, fastaFiles, new FastaFileInfo[] { }, decoyStrategy, includeContaminants, enzymes, enzymeMode, independentEnzymes, maxMissedCleavages, fixedMods, minPepLenXl, maxPepLenNoEnzyme, nCores, infoFolder, calculationType, useDotNetCore, profile, variationMode, variationParseRule, disableMd5);
            ps.Reset();
            var csFolder = GetCrosslinkFolder(combinedFolder);
            if (Directory.Exists(csFolder)) {
                FileUtils.Rmdir(csFolder);
            }
            Directory.CreateDirectory(csFolder);
            Directory.CreateDirectory(GetPeptideSetFolder(combinedFolder));
            Directory.CreateDirectory(GetModPeptideSetFolder(combinedFolder));
            var peptideSet = new PeptideSet(GetPeptideSetFolder(combinedFolder));
            while (ps.HasNext()) {
                var dbpp = ps.Next();
                peptideSet.Add(dbpp.Peptide1);
            }
            // The stream is disposed once fully consumed. The new set is left unfinished for the
            // caller to extend.
            ps.Dispose();
            return peptideSet;
        }

		/// <summary>
		/// Same stream and folder setup as FillMonomerPeptides, but each monomer also gets
		/// cleavable single-link entries. These cover specificity1 and, when the specificity
		/// strings differ, specificity2, followed by a plain single-link entry for specificity1
		/// only.
		/// </summary>
		private static PeptideSet FillMonomerPeptidesForCleavable(string combinedFolder, string searchFolder, FastaFileInfo[] fastaFiles, DecoyStrategy decoyStrategy, bool includeContaminants, string[] enzymes, EnzymeMode enzymeMode, bool independentEnzymes, int maxMissedCleavages, string[] fixedMods, int minPepLenXl, int maxPepLenNoEnzyme, int nCores, string infoFolder, CalculationType calculationType, bool useDotNetCore, bool profile, VariationMode variationMode, string variationParseRule, bool disableMd5, GroupParams gp) {
			var peptideListController = new PeptideListController(searchFolder);
			var ps = peptideListController.GetPeptideSetXl(searchFolder, fastaFiles, new FastaFileInfo[] { }, decoyStrategy, includeContaminants, enzymes, enzymeMode, independentEnzymes, maxMissedCleavages, fixedMods, minPepLenXl, maxPepLenNoEnzyme, nCores, infoFolder, calculationType, useDotNetCore, profile, variationMode, variationParseRule, disableMd5);
			ps.Reset();
			var csFolder = GetCrosslinkFolder(combinedFolder);
			if (Directory.Exists(csFolder)) {
				FileUtils.Rmdir(csFolder);
			}
			Directory.CreateDirectory(csFolder);
			Directory.CreateDirectory(GetPeptideSetFolder(combinedFolder));
			Directory.CreateDirectory(GetModPeptideSetFolder(combinedFolder));
			var peptideSet = new PeptideSet(GetPeptideSetFolder(combinedFolder));
            var linker = CrossLinkers[gp.crossLinker];
            var specificity1 = new HashSet<char>(linker.Specificity1.ToCharArray());
            var specificity2 = new HashSet<char>(linker.Specificity2.ToCharArray());
            int maxUnsaturated = gp.crosslinkMaxDiUnsaturated > gp.crosslinkMaxMonoUnsaturated ? gp.crosslinkMaxDiUnsaturated : gp.crosslinkMaxMonoUnsaturated;
            // Takes the larger of the di- and mono-saturated limits. For example, 2 and 1 give 2,
            // and this value caps the type-2 single entries.
            int maxSaturated = gp.crosslinkMaxDiSaturated > gp.crosslinkMaxMonoSaturated ? gp.crosslinkMaxDiSaturated : gp.crosslinkMaxMonoSaturated;
            while (ps.HasNext()) {
                var dbpp = ps.Next();
                var dp = dbpp.Peptide1;
                peptideSet.Add(dbpp.Peptide1);
                peptideSet.AddCrosslinkSingleCleavableType2(dp, linker, maxSaturated, specificity1, linker.DoesCrosslinkProteinNterm1, linker.DoesCrosslinkProteinCterm1);
                // Compares the raw specificity strings, so the same residues listed in a different
                // order still count as different and trigger the second call.
                if (!linker.Specificity1.Equals(linker.Specificity2)) {
                	peptideSet.AddCrosslinkSingleCleavableType2(dp, linker, maxSaturated, specificity2, linker.DoesCrosslinkProteinNterm2, linker.DoesCrosslinkProteinCterm2);
                }
                peptideSet.AddCrosslinkSingle(dbpp.Peptide1, linker, gp.crosslinkMaxMonoUnsaturated, gp.crosslinkMaxMonoSaturated, specificity1, linker.DoesCrosslinkProteinNterm1, linker.DoesCrosslinkProteinCterm1);
            }
            ps.Dispose();
            // Finish2 closes the crosslink additions before GetPeptideSet calls Finish on the same
            // set.
            peptideSet.Finish2();
			return peptideSet;
		}

        /// <summary>
        /// Loads the protein database and maps every protein id of each non-contaminant protein
        /// group to its database index. Ids shared by several groups collapse into one entry in the
        /// set.
        /// </summary>
        public static HashSet<int> GetIdentifiedProteins(CombinedData cdata, DorleRaParams mqpar) {
            var searchFolder = mqpar.GetSearchFolder();
            var peptideListController = new PeptideListController(searchFolder);
            var proteinSet = peptideListController.GetProteinSet(mqpar.fastaFiles, new FastaFileInfo[] { }, ProteinUtil.GetDecoyStrategy(mqpar.DecoyMode, mqpar.SpecialAas), mqpar.includeContaminants, mqpar.disableMd5);

            var result = new HashSet<int>();
            for (int index1 = 0; index1 < cdata.ProteinGroupCount; index1++) {
                ProteinGroup pg = cdata.GetProteinGroupAt(index1);
                if (!pg.IsContaminant) {
                    string[] proteinIds = pg.ProteinIds;
                    foreach (string proteinId in proteinIds) {
                        int index2 = proteinSet.GetIndex(proteinId);
                        result.Add(index2);
                    }
                }
            }
            return result;
        }

        /// <summary>
        /// Runs a full digestion with the unspecific-search length bounds and keeps the first
        /// peptide of each entry whose sequence is in peptides. A modified sequence outside those
        /// bounds therefore yields no database peptide. Duplicate database entries with the same
        /// sequence are all kept.
        /// </summary>
        private static DatabasePeptide[] GetPeptidesWithMod(ICollection<string> peptides, DorleRaParams mqpar, GroupParams gp, int nCores, string infoFolder) {
            var searchFolder = mqpar.GetSearchFolder();
            var peptideListController = new PeptideListController(searchFolder);
            var ps = peptideListController.GetPeptideSet(searchFolder, mqpar.fastaFiles, new FastaFileInfo[] { }, mqpar.GetDecoyStrategy(), mqpar.includeContaminants, gp.enzymes, gp.enzymeMode, mqpar.independentEnzymes, gp.maxMissedCleavages, gp.fixedModifications,
                mqpar.minPeptideLengthForUnspecificSearch, mqpar.maxPeptideLengthForUnspecificSearch, nCores, infoFolder, mqpar.CalculationType, mqpar.useDotNetCore, mqpar.profilePerformance, mqpar.variationMode, mqpar.disableMd5);
            ps.Reset();
            var result = new List<DatabasePeptide>();
            while (ps.HasNext()) {
                var dbpp = ps.Next();
                var dbp = dbpp.Peptide1;
                if (peptides.Contains(dbp.Sequence)) {
                    result.Add(dbp);
                }
            }
            ps.Dispose();
            return result.ToArray();
        }

        /// <summary>
        /// Pairs every modified peptide with itself and every earlier one. With index2 &lt;=
        /// index1, each unordered pair is added once, in specificity order 1/2 only. For example,
        /// three peptides give pairs (0,0), (1,0), (1,1), (2,0), (2,1) and (2,2), six in all.
        /// Single-link entries use specificity2 as well when the strings differ.
        /// </summary>
        private static void AddDipeptidesModPepsVsModPeps(PeptideSet ps, IList<DatabasePeptide> peptides, GroupParams gp) {
            var linker = CrossLinkers[gp.crossLinker];
            HashSet<char> specificity1 = new HashSet<char>(linker.Specificity1.ToCharArray());
            HashSet<char> specificity2 = new HashSet<char>(linker.Specificity2.ToCharArray());

            for (int index1 = 0; index1 < peptides.Count; index1++) {
                var p1 = peptides[index1];
                ps.AddCrosslinkSingle(p1, linker, gp.crosslinkMaxMonoUnsaturated, gp.crosslinkMaxMonoSaturated, specificity1, linker.DoesCrosslinkProteinNterm1, linker.DoesCrosslinkProteinCterm1);
                if (!linker.Specificity1.Equals(linker.Specificity2)) {
                    ps.AddCrosslinkSingle(p1, linker, gp.crosslinkMaxMonoUnsaturated, gp.crosslinkMaxMonoSaturated, specificity2, linker.DoesCrosslinkProteinNterm2, linker.DoesCrosslinkProteinCterm2);
                }
                for (int index2 = 0; index2 <= index1; index2++) {
                    var p2 = peptides[index2];
                    // With the intra-protein option, a pair is kept only if the two peptides share
                    // at least one protein index.
                    if (gp.crosslinkOnlyIntraProtein && !SameProtein(p1, p2)) {
                        continue;
                    }
                    ps.AddCrosslinkPair(p1, p2, linker, gp.crosslinkMaxDiUnsaturated, gp.crosslinkMaxDiSaturated, specificity1, specificity2);
                }
            }
            ps.Finish2();
        }

        /// <summary>
        /// True on the first shared protein index. An empty index list on p1 always gives false.
        /// </summary>
        private static bool SameProtein(DatabasePeptide p1, DatabasePeptide p2) {
            foreach (int index in p1.ProteinIndices) {
                if (p2.ContainsProteinIndex(index)) {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Site-restricted all-versus-all: only peptides covering at least one configured site are
        /// outer peptides. Specificity1 is reduced to the single residue returned by CreateSites,
        /// and each outer peptide gets a self pair and pairs with the rest of the stream through
        /// AddAllAll. No single-link entries are added, and onlyIdentified restricts only the
        /// partner peptide.
        /// </summary>
        private static void AddDipeptidesAllVsSpecificSites(DorleRaParams mqpar, GroupParams gp, PeptideSet ps, HashSet<int> identifiedProteinIndices, bool onlyIdentified, int nCores, string infoFolder) {
            var searchFolder = mqpar.GetSearchFolder();
            var lenminXl = mqpar.minPepLen < gp.minPairedPepLenXl ? mqpar.minPepLen : gp.minPairedPepLenXl;
            var peptideListControlXl = new PeptideListController(searchFolder);
            var proteinSetXl = peptideListControlXl.GetProteinSet(mqpar.fastaFiles, new FastaFileInfo[] { }, mqpar.GetDecoyStrategy(), mqpar.includeContaminants, mqpar.disableMd5);
            char aaTmp;
            // aaTmp is the residue of the last site parsed. It stays a space when
            // gp.crosslinkSites is empty, and then sites is empty too, so no peptide passes the
            // site check.
            var sites = CreateSites(proteinSetXl, gp, out aaTmp);
            var filteredPeptideSet = peptideListControlXl.GetPeptideSetXl(searchFolder, mqpar.fastaFiles, new FastaFileInfo[] { }, mqpar.GetDecoyStrategy(), mqpar.includeContaminants, gp.enzymes, gp.enzymeMode, mqpar.independentEnzymes, gp.maxMissedCleavages, gp.fixedModifications,
                lenminXl, mqpar.maxPeptideLengthForUnspecificSearch, nCores, infoFolder, mqpar.CalculationType, mqpar.useDotNetCore, mqpar.profilePerformance,mqpar.variationMode, mqpar.variationParseRule, mqpar.disableMd5);
            filteredPeptideSet.Reset();
            var linker = CrossLinkers[gp.crossLinker];
            var specificity1 = new HashSet<char>();
            specificity1.Add(aaTmp);
            var specificity2 = new HashSet<char>(linker.Specificity2.ToCharArray());
            while (filteredPeptideSet.HasNext()) {
                var dbpp = filteredPeptideSet.Next();
                var dp = dbpp.Peptide1;
                bool containsContaminant = false;
                // A peptide mapped to any contaminant protein is dropped, even if its other
                // proteins are not contaminants.
                foreach (int index in dp.ProteinIndices) {
                    if (proteinSetXl.Get(index).Contaminant) {
                        containsContaminant = true;
                    }
                }
                if (containsContaminant) {
                    continue;
                }

                var peptideSites = ContainedSites(dp, sites, proteinSetXl);
                if (peptideSites.Length == 0) {
                    continue;
                }

                // The self pair needs only the reduced minimum length, since both sides are the
                // same peptide.
                if (dp.Sequence.Length >= lenminXl) {
                    ps.AddCrosslinkPair(dp, dp, linker, gp.crosslinkMaxDiUnsaturated, gp.crosslinkMaxDiSaturated, specificity1, specificity2);
                }
                // Passes the stream being iterated. AddAllAll scans the rest of it and restores
                // the cursor, so this loop then continues with the next peptide.
                AddAllAll(filteredPeptideSet, ps, proteinSetXl, dp, linker, gp, specificity1, specificity2, onlyIdentified, identifiedProteinIndices, lenminXl);
            }
            filteredPeptideSet.Dispose();
            ps.Finish2();
        }

        /// <summary>
        /// Converts each configured protein site to an offset within the peptide, for every site
        /// protein the peptide maps to. The peptide is located by the first occurrence of its
        /// sequence in that protein, and only offsets inside the peptide are kept. For example, a
        /// peptide of length 8 found at index 10 turns site 14 into offset 4, while site 20 gives
        /// 10 and is dropped.
        /// </summary>
        private static Tuple<int, int> [] ContainedSites(DatabasePeptide dp, Dictionary<int, List<int>> sites, ProteinSet ps) {
            var result = new List<Tuple<int, int>>();
            foreach (var kvp in sites) {
                if (dp.ContainsProteinIndex(kvp.Key)) {
                    var p = ps.Get(kvp.Key);
                    string ps1 = p.AaSequence;
                    int index = ps1.IndexOf(dp.Sequence, StringComparison.InvariantCulture);
                    foreach (int pos in kvp.Value) {
                        int np = pos - index;
                        if (np >= 0 && np < dp.Sequence.Length) {
                            result.Add(new Tuple<int, int>(kvp.Key, np));
                        }
                    }
                }
            }
            return result.ToArray();
        }

        /// <summary>
        /// Merges the sites of every entry into one map from protein index to 0-based positions.
        /// Each AddSites call resets aaTmp, so the result reflects only the last entry's last site.
        /// </summary>
        private static Dictionary<int, List<int>> CreateSites(ProteinSet ps, GroupParams gp, out char aaTmp) {
            aaTmp = ' ';
            var result = new Dictionary<int, List<int>>();
            foreach (string s in gp.crosslinkSites) {
                AddSites(result, s, ps, out aaTmp);
            }
            return result;
        }

        /// <summary>
        /// Expects an accession followed by residue-position tokens separated by semicolons, such
        /// as "ACC;K5;K17". Each token is parsed, checked against the protein sequence and appended
        /// under the protein's index. Fewer than two parts throw, and repeated positions are
        /// appended again.
        /// </summary>
        private static void AddSites(Dictionary<int, List<int>> result, string s, ProteinSet ps, out char aaTmp) {
            var parts = s.Split(';');
            if (parts.Length < 2) {
                throw new Exception("Wrong format.");
            }
            aaTmp = ' ';
            var ac = parts[0];
            var ind1 = ps.GetIndex(ac);
            var p = ps.Get(ind1);
            var aai = p.AaSequence;
            for (int i = 1; i < parts.Length; i++) {
                Parse(parts[i], out var aa, out var pos);
                // A position past the end of the sequence throws an index error before the residue
                // comparison can fail.
                if (aai[pos] != aa) {
                    throw new Exception("Wrong amino acid.");
                }
                if (!result.ContainsKey(ind1)) {
                    result.Add(ind1, new List<int>());
                }
                result[ind1].Add(pos);
                aaTmp = aa;
            }
        }

        /// <summary>
        /// The first character must be a standard one-letter amino acid and the rest a 1-based
        /// integer. "K5" gives K at 0-based position 4. A non-numeric remainder throws from
        /// int.Parse, and "K0" gives -1.
        /// </summary>
        private static void Parse(string s, out char aa, out int pos) {
            if (string.IsNullOrEmpty(s)) {
                throw new Exception("Wrong format.");
            }
            aa = s[0];
            if (!AminoAcids.StandardSingleLetterAas.Contains(aa)) {
                throw new Exception("Wrong format.");
            }
            s = s.Substring(1);
            pos = int.Parse(s) - 1;
        }

        /// <summary>
        /// Quadratic all-versus-all over a second digestion stream. Each surviving peptide gets
        /// single-link entries, a self pair if it is long enough, and pairs with every later
        /// peptide in the stream through AddAllAll. Contaminant peptides are skipped as outer
        /// peptides and as partners. Finish2 runs once after the outer loop.
        /// </summary>
        private static void AddDipeptidesAllVsAll(DorleRaParams mqpar, GroupParams gp, PeptideSet ps, HashSet<int> identifiedProteinIndices, bool onlyIdentified1, bool onlyIdentified2, int nCores, string infoFolder) {
            var searchFolder = mqpar.GetSearchFolder();
            var lenminXl = mqpar.minPepLen < gp.minPairedPepLenXl ? mqpar.minPepLen : gp.minPairedPepLenXl;
            var peptideListControlXl = new PeptideListController(searchFolder);
            var proteinSetXl = peptideListControlXl.GetProteinSet(mqpar.fastaFiles, new FastaFileInfo[] { }, mqpar.GetDecoyStrategy(), mqpar.includeContaminants, mqpar.disableMd5);
            var filteredPeptideSet = peptideListControlXl.GetPeptideSetXl(searchFolder, mqpar.fastaFiles, new FastaFileInfo[] { }, mqpar.GetDecoyStrategy(), mqpar.includeContaminants, gp.enzymes, gp.enzymeMode, mqpar.independentEnzymes, gp.maxMissedCleavages, gp.fixedModifications,
                lenminXl, mqpar.maxPeptideLengthForUnspecificSearch, nCores, infoFolder, mqpar.CalculationType, mqpar.useDotNetCore, mqpar.profilePerformance,mqpar.variationMode, mqpar.variationParseRule, mqpar.disableMd5);
            filteredPeptideSet.Reset();
            var linker = CrossLinkers[gp.crossLinker];
            var specificity1 = new HashSet<char>(linker.Specificity1.ToCharArray());
            var specificity2 = new HashSet<char>(linker.Specificity2.ToCharArray());
            while (filteredPeptideSet.HasNext()) {
                var dbpp = filteredPeptideSet.Next();
                var dp = dbpp.Peptide1;
                bool containsContaminant = false;
                foreach (int index in dp.ProteinIndices) {
                    if (proteinSetXl.Get(index).Contaminant) {
                        containsContaminant = true;
                    }
                }
                if (containsContaminant) {
                    continue;
                }
                if (onlyIdentified1 && !Contains(dp.ProteinIndices, identifiedProteinIndices)) {
                    continue;
                }

                ps.AddCrosslinkSingle(dp, linker, gp.crosslinkMaxMonoUnsaturated, gp.crosslinkMaxMonoSaturated, specificity1, linker.DoesCrosslinkProteinNterm1, linker.DoesCrosslinkProteinCterm1);

                // Uses set equality here, so specificity strings with the same residues in a
                // different order add only one single-link entry.
                if (!specificity2.SetEquals(specificity1)) {
                    ps.AddCrosslinkSingle(dp, linker, gp.crosslinkMaxMonoUnsaturated, gp.crosslinkMaxMonoSaturated, specificity2, linker.DoesCrosslinkProteinNterm2, linker.DoesCrosslinkProteinCterm2);
                }
                if (dp.Sequence.Length >= lenminXl) {
                    ps.AddCrosslinkPair(dp, dp, linker, gp.crosslinkMaxDiUnsaturated, gp.crosslinkMaxDiSaturated, specificity1, specificity2);
                }
                AddAllAll(filteredPeptideSet, ps, proteinSetXl, dp, linker, gp, specificity1, specificity2, onlyIdentified2, identifiedProteinIndices, lenminXl);
            }
            filteredPeptideSet.Dispose();
            ps.Finish2();
        }

        /// <summary>
        /// Pairs dp1 with each entry after it in the stream the caller is iterating, so each
        /// unordered pair is visited once. Both cursor fields are saved and restored, because
        /// without this the caller's HasNext would already be exhausted after its first peptide.
        /// Partners pass the contaminant, identified and intra-protein filters before the length
        /// rule is checked.
        /// </summary>
        private static void AddAllAll(PeptideSet peptideSet, PeptideSet ps, ProteinSet proteinSet, DatabasePeptide dp1, CrossLinker linker, GroupParams gp, HashSet<char> specificity1, HashSet<char> specificity2, bool onlyIdentified2, HashSet<int> identifiedProteinIndices, int minPeplen) {
            long position = peptideSet.Position;
            long binPosition = peptideSet.position;
            while (peptideSet.HasNext()) {
                var dbpp = peptideSet.Next();
                var dp2 = dbpp.Peptide1;
                bool containsContaminant = false;
                foreach (int index in dp2.ProteinIndices) {
                    if (proteinSet.Get(index).Contaminant) {
                        containsContaminant = true;
                    }
                }
                if (containsContaminant) {
                    continue;
                }
                if (onlyIdentified2 && !Contains(dp2.ProteinIndices, identifiedProteinIndices)) {
                    continue;
                }
                if (gp.crosslinkOnlyIntraProtein && !SameProtein(dp1, dp2)) {
                    continue;
                }
    
                // One peptide must reach minPeplen and the other minPairedPepLenXl. For example,
                // with minPeplen 4 and minPairedPepLenXl 6, lengths 5 and 7 pass because 5 >= 4
                // and 7 >= 6, while lengths 5 and 5 fail.
                if ((dp1.Sequence.Length >= minPeplen && dp2.Sequence.Length >= gp.minPairedPepLenXl) ||
                    (dp2.Sequence.Length >= minPeplen && dp1.Sequence.Length >= gp.minPairedPepLenXl)) {
                    ps.AddCrosslinkPair(dp1, dp2, linker, gp.crosslinkMaxDiUnsaturated, gp.crosslinkMaxDiSaturated, specificity1, specificity2);
                    // With different specificity sets, the pair is added again with the sets
                    // swapped, so either peptide can carry either linker end.
                    if (!specificity1.SetEquals(specificity2)) {
                        ps.AddCrosslinkPair(dp1, dp2, linker, gp.crosslinkMaxDiUnsaturated, gp.crosslinkMaxDiSaturated, specificity2, specificity1);
                    }
                }
            }
            peptideSet.Position = position;
            peptideSet.position = binPosition;
        }

        /// <summary>
        /// First links the modified peptides among themselves, as single entries with specificity1
        /// and pairs with index2 &lt;= index1. It then runs a full digestion and pairs each
        /// non-contaminant peptide, optionally only from identified proteins, with every modified
        /// peptide through AddAll. That peptide also gets a specificity2 single entry. Database
        /// peptides sharing a sequence with a modified peptide are skipped, because their pairs
        /// were already added in the first loop.
        /// </summary>
        private static void AddDipeptidesModPepsVsAll(PeptideSet ps, IList<DatabasePeptide> peptides, HashSet<int> identifiedProteinIndices, bool onlyIdentified, DorleRaParams mqpar, GroupParams gp, int nCores, string infoFolder) {
            var searchFolder = mqpar.GetSearchFolder();
            var linker = CrossLinkers[gp.crossLinker];
            HashSet<char> specificity1 = new HashSet<char>(linker.Specificity1.ToCharArray());
            HashSet<char> specificity2 = new HashSet<char>(linker.Specificity2.ToCharArray());

            for (int index1 = 0; index1 < peptides.Count; index1++) {
                var p1 = peptides[index1];
                    ps.AddCrosslinkSingle(p1, linker, gp.crosslinkMaxMonoUnsaturated, gp.crosslinkMaxMonoSaturated, specificity1, linker.DoesCrosslinkProteinNterm1, linker.DoesCrosslinkProteinCterm1);
                for (int index2 = 0; index2 <= index1; index2++) {
                    var p2 = peptides[index2];
                    if (gp.crosslinkOnlyIntraProtein && !SameProtein(p1, p2)) {
                        continue;
                    }
                    ps.AddCrosslinkPair(p1, p2, linker, gp.crosslinkMaxDiUnsaturated, gp.crosslinkMaxDiSaturated, specificity1, specificity2);
                }
            }

            var peptideListControl = new PeptideListController(searchFolder);
            var proteinSetXl = peptideListControl.GetProteinSet(mqpar.fastaFiles, new FastaFileInfo[] { }, mqpar.GetDecoyStrategy(), mqpar.includeContaminants, mqpar.disableMd5);
            // Uses the unspecific-search length bounds, the same as GetPeptidesWithMod, rather
            // than the reduced crosslink minimum length.
            var peptideSet = peptideListControl.GetPeptideSet(searchFolder, mqpar.fastaFiles, new FastaFileInfo[] { }, mqpar.GetDecoyStrategy(), mqpar.includeContaminants, gp.enzymes, gp.enzymeMode, mqpar.independentEnzymes, gp.maxMissedCleavages, gp.fixedModifications,
                mqpar.minPeptideLengthForUnspecificSearch, mqpar.maxPeptideLengthForUnspecificSearch, nCores, infoFolder, mqpar.CalculationType, mqpar.useDotNetCore, mqpar.profilePerformance,mqpar.variationMode ,mqpar.disableMd5);
            peptideSet.Reset();

            var allSequences = GetAllSequences(peptides);
            while (peptideSet.HasNext()) {

                var dbpp = peptideSet.Next();
                var dp2 = dbpp.Peptide1;
                bool containsContaminant = false;
                foreach (int index in dp2.ProteinIndices) {
                    if (proteinSetXl.Get(index).Contaminant) {
                        containsContaminant = true;
                    }
                }
                if (containsContaminant) {
                    continue;
                }
                // Sequence equality is enough to skip, so a database peptide from another protein
                // with the same sequence is skipped as well.
                if (allSequences.Contains(dp2.Sequence)) {
                    continue;
                }
                if (onlyIdentified && !Contains(dp2.ProteinIndices, identifiedProteinIndices)) {
                    continue;
                }
                ps.AddCrosslinkSingle(dp2, linker, gp.crosslinkMaxMonoUnsaturated, gp.crosslinkMaxMonoSaturated, specificity2, linker.DoesCrosslinkProteinNterm2, linker.DoesCrosslinkProteinCterm2);

                AddAll(ps, dp2, peptides, linker, gp, specificity1, specificity2);
            }
            peptideSet.Dispose();
            ps.Finish2();
        }

        private static HashSet<string> GetAllSequences(IEnumerable<DatabasePeptide> peptides) {
            var result = new HashSet<string>();
            foreach (var dp in peptides) {
                result.Add(dp.Sequence);
            }
            return result;
        }

        /// <summary>
        /// Each pair is added once, and again with the specificities swapped when they differ.
        /// </summary>
        private static void AddAll(PeptideSet ps, DatabasePeptide dp, IEnumerable<DatabasePeptide> peptides, CrossLinker linker, GroupParams gp, HashSet<char> specificity1, HashSet<char> specificity2) {
            // No length condition is applied here, unlike AddAllAll. Every partner in peptides is
            // tried, subject only to the intra-protein filter.
            foreach (var p2 in peptides) {
                if (gp.crosslinkOnlyIntraProtein && !SameProtein(dp, p2)) {
                    continue;
                }
                ps.AddCrosslinkPair(dp, p2, linker, gp.crosslinkMaxDiUnsaturated, gp.crosslinkMaxDiSaturated, specificity1, specificity2);
                if (!specificity1.SetEquals(specificity2)) {
                    ps.AddCrosslinkPair(dp, p2, linker, gp.crosslinkMaxDiUnsaturated, gp.crosslinkMaxDiSaturated, specificity2, specificity1);
                }
            }
        }

        /// <summary>
        /// True on the first protein index found in the identified set. An empty index list gives
        /// false. Callers pass a non-null set only in modes where GetPeptideSet loaded it.
        /// </summary>
        private static bool Contains(IEnumerable<int> proteinIndices, HashSet<int> identifiedProteinIndices) {
            foreach (int index in proteinIndices) {
                if (identifiedProteinIndices.Contains(index)) {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// True as soon as any listed modification occurs at least once in the peptide. An empty
        /// list gives false.
        /// </summary>
        private static bool ContainsMod(ModificationSpecificPeptide modPeptide, IEnumerable<ushort> umods) {
            foreach (ushort umod in umods) {
                if (modPeptide.GetModCount(umod) > 0) {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Returns, in ascending order, the indices of all groups whose crosslinking type is
        /// anything other than None.
        /// </summary>
        private static int[] GetCrosslinkSearchGroupInds(IList<GroupParams> gp) {
            var result = new List<int>();
            for (int index = 0; index < gp.Count; index++) {
                if (gp[index].crossLinkingType != CrossLinkingType.None) {
                    result.Add(index);
                }
            }
            return result.ToArray();
        }
    }
}
