/*
 * Collects, without duplicates, the protein, unmodified-peptide and modified-peptide set
 * descriptions that a search needs, and turns them into files or paths. The AddPeptideFiles
 * methods read a parameter object and, for each group, call the Add*Set methods with first-search,
 * main-search or library settings. Each Add*Set method wraps its arguments in a wish-list item and
 * stores it only if no equal item exists. Peptide and modified-peptide files are created in one
 * pass by CreateFiles. Protein files go through a separate creator, and each worker's static entry
 * point rebuilds the list from the parameter file.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using BaseLibS.Mol;
using BaseLibS.Ms.Decoy;
using BaseLibS.Ms.Search;
using BaseLibS.Num;
using BaseLibS.Util;
using DorleRaLibS.Domains.Peptides.Basic;
using DorleRaLibS.Domains.Peptides.Work;
using MsLib.Data.Peptide;
using MsLib.Data.Protein;
using MsLib.Search;

namespace DorleRaLibS.Domains.Peptides.Search {

	public class DatabaseWishList {

		/// <summary>
		/// The three sets hold only items that passed the matching IsNew check, so each distinct
		/// parameter combination appears once even when several groups or searches request it.
		/// </summary>
		private readonly HashSet<WishListProtein> proteins = new HashSet<WishListProtein>();
		private readonly HashSet<WishListPeptide> peptides = new HashSet<WishListPeptide>();
		private readonly HashSet<WishListModPeptide> modPeptides = new HashSet<WishListModPeptide>();

		/// <summary>
		/// Adds protein database. Checks if it was already included.
		/// </summary>
		internal void AddProteinSet(FastaFileInfo[] fastaFiles, FastaFileInfo[] fastaFilesPg, DecoyStrategy decoyStrategy, bool includeContamiants, bool disableMd5) {
			WishListProtein wlp = new WishListProtein(fastaFiles, fastaFilesPg, decoyStrategy, includeContamiants, disableMd5);
			if (IsNewProtein(wlp)) {
				proteins.Add(wlp);
			}
		}

		/// <summary>
		/// Adds digested unmodified peptide set. Checks if it was already included.
		/// </summary>
		internal void AddPeptideSet(FastaFileInfo[] fastaFiles, FastaFileInfo[] fastaFilesPg, DecoyStrategy decoyStrategy, bool includeContamiants, string[] enzymes, EnzymeMode enzymeMode, bool independentEnzymes, int maxMissedCleavages, string[] fixedMods, int minPepLenNoEnzyme, int maxPepLenNoEnzyme, VariationMode variationMode, bool disableMd5) {
			WishListPeptide wlp = new WishListPeptide(fastaFiles, fastaFilesPg, decoyStrategy, includeContamiants, enzymes, enzymeMode, independentEnzymes, maxMissedCleavages, fixedMods,
				minPepLenNoEnzyme, maxPepLenNoEnzyme, variationMode, disableMd5);
			if (IsNewPeptide(wlp)) {
				peptides.Add(wlp);
			}
		}

		/// <summary>
		/// Adds modified peptide set. Checks if it was already included.
		/// </summary>
		internal void AddModPeptideSet(FastaFileInfo[] fastaFiles, FastaFileInfo[] fastaFilesPg, DecoyStrategy decoyStrategy, bool includeContamiants, string[] enzymes, EnzymeMode enzymeMode,
			bool independentEnzymes, int maxMissedCleavages, string[] fixedMods, string[] variableMods, string[] multiMods, string[][] labelMods, bool hasAddtlVarMods, string[][] addtlVarMods, string[][] addtlVarModProteins,
			double maxPeptideMass, int maxNmods, int minPepLenNoEnzyme, int maxPepLenNoEnzyme, VariationMode mutationMode, bool disableMd5) {
			WishListModPeptide wlp = new WishListModPeptide(fastaFiles, fastaFilesPg, decoyStrategy, includeContamiants, enzymes, enzymeMode, independentEnzymes, maxMissedCleavages, fixedMods, variableMods,
				multiMods, labelMods, hasAddtlVarMods, addtlVarMods, addtlVarModProteins, maxPeptideMass, maxNmods, minPepLenNoEnzyme, maxPepLenNoEnzyme, mutationMode, disableMd5);
			if (IsNewModPeptide(wlp)) {
				modPeptides.Add(wlp);
			}
		}

		/// <summary>
		/// Compares against every stored item with Equals, so duplicates are caught by the
		/// wish-list item's own equality, at a cost linear in the set size.
		/// </summary>
		private bool IsNewProtein(WishListProtein wlp) {
			foreach (WishListProtein wl in proteins) {
				if (wl.Equals(wlp)) {
					return false;
				}
			}
			return true;
		}

		private bool IsNewPeptide(WishListPeptide wlp) {
			foreach (WishListPeptide w in peptides) {
				if (w.Equals(wlp)) {
					return false;
				}
			}
			return true;
		}

		private bool IsNewModPeptide(WishListModPeptide wlp) {
			foreach (WishListModPeptide w in modPeptides) {
				if (w.Equals(wlp)) {
					return false;
				}
			}
			return true;
		}

		/// <summary>
		/// Only protein files are made here; peptide and modified-peptide files come from
		/// CreateFiles.
		/// </summary>
		public void CreateProteinFiles(string searchFolder, string mqparFile, int nCores, string infoFolder, CalculationType calculationType, bool dotNetCore, bool profile) {
			ProteinFileCreator pfc = new ProteinFileCreator(infoFolder, nCores, searchFolder, mqparFile, calculationType, dotNetCore, profile);
			pfc.Start();
		}

		/// <summary>
		/// Worker entry point: each worker re-reads the parameter file and rebuilds the full list,
		/// adding first-search sets before main-search sets, then handles only its own share of the
		/// protein sets.
		/// </summary>
		public static void CreateProteinFilesImpl(string searchFolder, string mqparFile, int nCores, int index) {
			// Start times are staggered by 100 ms per worker index, so index 3 waits 300 ms.
			Thread.Sleep(100 * index);
			DorleRaParams mqpar = DorleRaParams.Read(mqparFile);
			DatabaseWishList f1d = new DatabaseWishList();
			f1d.AddPeptideFilesFirstSearch(mqpar);
			f1d.AddPeptideFilesMainSearch(mqpar);
			PeptideListController plc = new PeptideListController(searchFolder);
			WishListProtein[] x = f1d.proteins.ToArray();
			// Striding by nCores spreads the protein sets over the workers, for example nCores 3
			// and index 1 handle items 1, 4, 7 and so on.
			for (int i = index; i < x.Length; i += nCores) {
				x[i].CreateFile(plc);
			}
		}

		/// <summary>
		/// Every stored peptide set is handled before any modified-peptide set, and all of them
		/// share one controller for the search folder. Protein sets are not touched here.
		/// </summary>
		public void CreateFiles(string searchFolder, DorleRaParams mqpar, int nCores, string infoFolder) {
			PeptideListController c = new PeptideListController(searchFolder);
			foreach (WishListPeptide pep in peptides) {
				pep.CreateFile(c, nCores, searchFolder, infoFolder, mqpar.useDotNetCore, mqpar.profilePerformance, mqpar.CalculationType);
			}
			foreach (WishListModPeptide pep in modPeptides) {
				pep.CreateFile(c, nCores, searchFolder, infoFolder, mqpar.useDotNetCore, mqpar.profilePerformance, mqpar.CalculationType);
			}
		}

		/// <summary>
		/// Because the result is a set of paths, items that map to the same path are returned once.
		/// The order of the returned array is not defined.
		/// </summary>
		public string[] GetPaths(string searchFolder, DorleRaParams mqpar) {
			PeptideListController c = new PeptideListController(searchFolder);
			HashSet<string> paths = new HashSet<string>();
			foreach (WishListProtein pro in proteins) {
				paths.Add(pro.GetPath(c));
			}
			foreach (WishListPeptide pep in peptides) {
				paths.Add(pep.GetPath(c));
			}
			foreach (WishListModPeptide pep in modPeptides) {
				paths.Add(pep.GetPath(c));
			}
			return paths.ToArray();
		}

		public void AddPeptideFilesMainSearch(DorleRaParams mqpar) {
			// The main-search protein set uses both the main and the proteogenomics FASTA files,
			// with the decoy strategy built from the configured decoy mode.
			AddProteinSet(mqpar.fastaFiles, mqpar.fastaFilesProteogenomics, ProteinUtil.GetDecoyStrategy(mqpar.DecoyMode, mqpar.SpecialAas), mqpar.includeContaminants, mqpar.disableMd5);
			foreach (GroupParams gp in mqpar.groups) {
				// One unmodified peptide set is added per label array, with that label's
				// modifications folded into the fixed modifications.
				foreach (string[] labelMods in gp.GetLabels()) {
					AddPeptideSet(mqpar.fastaFiles, mqpar.fastaFilesProteogenomics, mqpar.GetDecoyStrategy(), mqpar.includeContaminants, gp.enzymes, gp.enzymeMode, mqpar.independentEnzymes, gp.maxMissedCleavages,
					ArrayUtils.Concat(gp.fixedModifications, labelMods), mqpar.minPeptideLengthForUnspecificSearch, mqpar.maxPeptideLengthForUnspecificSearch, mqpar.variationMode, mqpar.disableMd5);
				}
				// For a multiplexed group, one modified set carries all label arrays as label
				// modifications, and one more set per label array treats that label as fixed with
				// no labels. With two label arrays this adds three modified sets before duplicates
				// are dropped.
				if (gp.Multiplicity > 1) {
					AddModPeptideSet(mqpar.fastaFiles, mqpar.fastaFilesProteogenomics, mqpar.GetDecoyStrategy(), mqpar.includeContaminants, gp.enzymes, gp.enzymeMode, mqpar.independentEnzymes, gp.maxMissedCleavages,
						gp.fixedModifications, gp.variableModifications, gp.MultiModifications, gp.GetLabels(), gp.hasAdditionalVariableModifications, gp.additionalVariableModifications, gp.additionalVariableModificationProteins,
					mqpar.maxPeptideMass, gp.maxNmods, mqpar.minPeptideLengthForUnspecificSearch, mqpar.maxPeptideLengthForUnspecificSearch, mqpar.variationMode, mqpar.disableMd5);
					foreach (string[] labelMods in gp.GetLabels()) {
						AddModPeptideSet(mqpar.fastaFiles, mqpar.fastaFilesProteogenomics, mqpar.GetDecoyStrategy(), mqpar.includeContaminants, gp.enzymes, gp.enzymeMode, mqpar.independentEnzymes, gp.maxMissedCleavages,
							ArrayUtils.Concat(gp.fixedModifications, labelMods), gp.variableModifications, gp.MultiModifications, new string[][] { }, gp.hasAdditionalVariableModifications, gp.additionalVariableModifications, gp.additionalVariableModificationProteins,
							mqpar.maxPeptideMass, gp.maxNmods, mqpar.minPeptideLengthForUnspecificSearch, mqpar.maxPeptideLengthForUnspecificSearch, mqpar.variationMode, mqpar.disableMd5);
					}
				} else {
					// A group with multiplicity 1 gets a single modified set with no label
					// modifications, and its labels are not applied here.
					AddModPeptideSet(mqpar.fastaFiles, mqpar.fastaFilesProteogenomics, mqpar.GetDecoyStrategy(), mqpar.includeContaminants, gp.enzymes, gp.enzymeMode, mqpar.independentEnzymes, gp.maxMissedCleavages,
						gp.fixedModifications, gp.variableModifications, gp.MultiModifications, new string[][] { }, gp.hasAdditionalVariableModifications, gp.additionalVariableModifications, gp.additionalVariableModificationProteins,
					mqpar.maxPeptideMass, gp.maxNmods, mqpar.minPeptideLengthForUnspecificSearch, mqpar.maxPeptideLengthForUnspecificSearch, mqpar.variationMode, mqpar.disableMd5);
				}
			}
		}

		public void AddPeptideFilesFirstSearch(DorleRaParams mqpar) {
			// The first search always reverses sequences for decoys and uses only the first-search
			// FASTA files, with no proteogenomics files.
			AddProteinSet(mqpar.FastaFilesFirstSearch, new FastaFileInfo[] { }, ProteinUtil.GetDecoyStrategy(DecoyMode.revert, mqpar.SpecialAas), mqpar.includeContaminants, mqpar.disableMd5);
			foreach (GroupParams gp in mqpar.groups) {
				string[] variableModifications = gp.variableModifications;
				// A non-specific enzyme mode clears the variable modifications. In specific mode
				// the first-search list replaces the group list when enabled.
				if (gp.enzymeMode != EnzymeMode.Specific) {
					variableModifications = new string[] { };
				} else if (gp.useVariableModificationsFirstSearch) {
					variableModifications = gp.variableModificationsFirstSearch;
				}

				string[] enzymes = gp.enzymes;
				EnzymeMode enzymeMode = gp.enzymeMode;
				// When enabled, the first-search enzymes and enzyme mode replace the group's
				// values for both the peptide and modified sets below.
				if (gp.useEnzymeFirstSearch) {
					enzymes = gp.enzymesFirstSearch;
					enzymeMode = gp.enzymeModeFirstSearch;
				}

				foreach (string[] labelMods in gp.GetLabels()) {
					AddPeptideSet(mqpar.FastaFilesFirstSearch, new FastaFileInfo[] { }, ProteinUtil.GetDecoyStrategy(DecoyMode.revert, mqpar.SpecialAas), mqpar.includeContaminants, enzymes, enzymeMode, mqpar.independentEnzymes, gp.maxMissedCleavages,
						ArrayUtils.Concat(gp.fixedModifications, labelMods), mqpar.minPeptideLengthForUnspecificSearch, mqpar.maxPeptideLengthForUnspecificSearch, VariationMode.none, mqpar.disableMd5);
				}
				foreach (string[] labelMods in gp.GetLabels()) {
					// First-search modified sets have no multi, label or additional variable
					// modifications and no variation. Peptide mass is capped at 4000 and the
					// number of modifications at 2, so maxNmods 5 becomes 2 and a maximum mass of
					// 4600 becomes 4000.
					AddModPeptideSet(mqpar.FastaFilesFirstSearch, new FastaFileInfo[] { }, ProteinUtil.GetDecoyStrategy(DecoyMode.revert, mqpar.SpecialAas), mqpar.includeContaminants, enzymes, enzymeMode, mqpar.independentEnzymes, gp.maxMissedCleavages, ArrayUtils.Concat(gp.fixedModifications, labelMods),
						variableModifications, new string[] { }, new string[][] { }, false, new string[][] { }, new string[][] { }, Math.Min(4000, mqpar.maxPeptideMass), Math.Min(gp.maxNmods, 2), mqpar.minPeptideLengthForUnspecificSearch,
						mqpar.maxPeptideLengthForUnspecificSearch, VariationMode.none, mqpar.disableMd5);
				}
			}
		}

		public void AddPeptideFilesLibraryDia(DorleRaParams mqpar) {
			foreach (GroupParams gp in mqpar.groups) {
				string[] enzymes = gp.enzymes;
				EnzymeMode enzymeMode = gp.enzymeMode;
				if (gp.useEnzymeFirstSearch) {
					enzymes = gp.enzymesFirstSearch;
					enzymeMode = gp.enzymeModeFirstSearch;
				}
				// The check does not depend on the group, so with no FASTA files nothing at all is
				// added.
				if (mqpar.fastaFiles.Length == 0) {
					continue;
				}
				// The protein set is the same for every group, so only the first one is kept. Each
				// group then adds one unmodified peptide set with its fixed modifications, without
				// labels or variation.
				AddProteinSet(mqpar.fastaFiles, new FastaFileInfo[] { }, ProteinUtil.GetDecoyStrategy(mqpar.DecoyMode, mqpar.SpecialAas), mqpar.includeContaminants, mqpar.disableMd5);
				AddPeptideSet(mqpar.fastaFiles, new FastaFileInfo[] { }, ProteinUtil.GetDecoyStrategy(mqpar.DecoyMode, mqpar.SpecialAas), mqpar.includeContaminants, enzymes, enzymeMode, mqpar.independentEnzymes, gp.maxMissedCleavages,
					gp.fixedModifications, mqpar.minPeptideLengthForUnspecificSearch, mqpar.maxPeptideLengthForUnspecificSearch, VariationMode.none, mqpar.disableMd5);
			}
		}
	}
}
