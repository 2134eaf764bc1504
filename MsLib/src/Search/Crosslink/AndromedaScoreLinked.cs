/*
 * Scores an MS/MS spectrum against cross-linked peptide pairs and against single peptides, using
 * Andromeda-style fragment matching. LoopPpmCleavable reads spectra from an APL file, derives
 * alpha and beta peptide masses from signature peaks, picks modified peptides in a ppm window from
 * ModifiedPeptideSet, pairs them through PeptideSet.AddCrosslinkPair, and ranks every candidate
 * with GetBestN before writing text lines to a buffer. For one linked pair, CalcAndromedaScore
 * enumerates link patterns from the linkable sites and variable modification placements, scores
 * each with an HCD-like, ETD or EThcD path, and keeps the maximum. Join merges the two peptides'
 * query masses so that peaks at the same mass are not counted twice. Link patterns and intra-link
 * pairings are cached in static dictionaries that share one lock.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BaseLibS.Data;
using BaseLibS.Ms.Data.Protein;
using BaseLibS.Num;
using BaseLibS.Param;
using BaseLibS.Util;
using MsLib.Analyzer;
using MsLib.Data.Peptide;
using MsLib.Fragment;
using MsLib.Predict.Rank;
using BaseLibS.Mol;
using MsLib.Annot;
using MsLib.Search.Score;
using MsLib.Data.ModPep;

namespace MsLib.Search.Crosslink {
	/// <summary>
	/// Score for linked peptides
	/// </summary>
	public static class AndromedaScoreLinked {
		// calculate score for both peptides that are linked
		internal static double CalcAndromedaScore(
			ScoreArgs args,
			RankPredictionModel ipm,
			ICachedAndromedaScore cachedAndromedaScore,
			CrosslinkInfo iAlpha, CrosslinkInfo iBeta,
			out LinkPatternResult linkPattern,
			ushort satLinkCount,
			ushort unsatLinkCount,
			Modification2[]	fixedMods, 
			Modification2[]	variableMods,
			int[] modCount, double[] specMasses, int[] specTopx, 
			int charge, out PeptideModificationState outMods1, out PeptideModificationState outMods2, 
			FragmentationType fragType, double mass, 
			double[] fixedMasses, char[] fixedMassesAas, Modification fixedNtermMod, Modification fixedCtermMod, bool[] bins, double f, 
			CrossLinker crossLinker, bool etdIncludeB, 
			int[] topIntens, 
			out double score1, out double score2, out int count1, out int count2, out int fragOverlap1, out int fragOverlap2, MsmsMassAnalyzer ma) {

            // The MS3-cleavable flag changes three things later on: which link-pattern enumeration
            // is used, how each pattern is mapped back to sequence positions, and whether the beta
            // delta mass is added in CalcAndromedaScoreImpl.
            bool isMs3Cleavable = args.isMs3Cleavable;

			// Special modifications are collected from the fixed and variable lists together. The
			// same dictionary is passed to every fragment query for every pattern and every
			// modification placement.
			Dictionary<ushort, Modification2> specialMods = AndromedaScore.GetSpecialMods(
				ArrayUtils.Concat(fixedMods, variableMods));
			
			// The fixed modifications are applied to alpha's sequence, and alpha's base mass is
			// its monoisotopic residue mass plus the fixed-modification delta. Beta gets the same
			// treatment only when it has a sequence. For a single peptide, fixedModifications2
			// stays null and peptideMass2 is 0.
			PeptideModificationInfo fixedModifications1 = new PeptideModificationInfo(
				fixedMods, 
				iAlpha.Sequence, false, false);
			double peptideMass1 = AminoAcids.CalcMonoisotopicMass(iAlpha.Sequence) + fixedModifications1.GetDeltaMass();
			PeptideModificationInfo fixedModifications2 = iBeta.Sequence != null ? new PeptideModificationInfo(
				fixedMods, 
				iBeta.Sequence, false, false) : null;
			double peptideMass2 = iBeta.Sequence != null ? AminoAcids.CalcMonoisotopicMass(iBeta.Sequence) + fixedModifications2.GetDeltaMass() : 0;
			// When there are no neutral losses, ScoreSearchEngineRemaining returns after scoring
			// the first set of query masses. When there are neutral losses, it also scores two
			// neutral-loss variants.
			bool hasNeutralLosses = AndromedaScorePositioning.HasNeutralLosses(variableMods, modCount, out bool neutralLossFlag);

			// Each array has length sequence length + 2. Index 0 is the N-terminal slot, i+1 is
			// residue i, and the last index is the C-terminal slot. A null beta sequence gives an
			// empty array, which GetAllLinkPatterns counts as zero sites.
			bool[] linkableResidues1 = GetLinkableResidues(iAlpha, crossLinker);
			bool[] linkableResidues2 = GetLinkableResidues(iBeta, crossLinker);
			// This is true only when both peptides exist and are non-empty. It is passed on as
			// isDipeptide, where it decides whether the loop over inter-link counts may start at
			// zero.
			bool isIntra = iBeta.Sequence != null && (iAlpha.Sequence.Length > 0 && iBeta.Sequence.Length > 0);
			// These patterns use alpha's MsCleavableSymmetries.
			LinkPatternResult[] linkPatterns = GetAllLinkPatterns(linkableResidues1, linkableResidues2, unsatLinkCount, satLinkCount, isIntra, iAlpha.MsCleavableSymmetries, isMs3Cleavable);
			// When the linker ends have different specificities, a second pattern set is
			// enumerated with beta's MsCleavableSymmetries. The two sets are concatenated with the
			// new set first, so every pattern from both sets is scored below.
			if (!crossLinker.Specificity1.Equals(crossLinker.Specificity2)) {
				linkableResidues1 = GetLinkableResidues(iAlpha, crossLinker);
				linkableResidues2 = GetLinkableResidues(iBeta, crossLinker);
				var linkPatterns2 = GetAllLinkPatterns(linkableResidues1, linkableResidues2, unsatLinkCount, satLinkCount, isIntra, iBeta.MsCleavableSymmetries, isMs3Cleavable);
				var combined = new LinkPatternResult[linkPatterns.Length + linkPatterns2.Length];
				for (int j = 0; j < linkPatterns2.Length; j++)
				{
					var o = linkPatterns2[j];
					combined.SetValue(o, j);
				}
				for (int j = 0; j < linkPatterns.Length; j++)
				{
					var o = linkPatterns[j];
					combined.SetValue(o, j + linkPatterns2.Length);
				}
				linkPatterns = combined;
			}

			// These per-pattern result arrays share linkPatterns' indexing, so all outputs of the
			// winning pattern can be read at a single index.
			var outMods1_ = new PeptideModificationState[linkPatterns.Length];
			var outMods2_ = new PeptideModificationState[linkPatterns.Length];
			var scores_ = new double[linkPatterns.Length];
			var score1_ = new double[linkPatterns.Length];
			var score2_ = new double[linkPatterns.Length];
			var fragOverlap1_ = new int[linkPatterns.Length];
			var fragOverlap2_ = new int[linkPatterns.Length];
			var count1_ = new int[linkPatterns.Length];
			var count2_ = new int[linkPatterns.Length];
			for (int i = 0; i < linkPatterns.Length; i++) {
				// Each pattern is prepared with the peptide lengths before it is scored (0 stands
				// for a missing beta). CalcAndromedaScoreImpl and DetermineFragMasses then read
				// the pattern's fragment index, mass and flag arrays.
				linkPatterns[i].CalcFragmentation(iAlpha.Sequence.Length, iBeta.Sequence?.Length ?? 0, crossLinker, isMs3Cleavable);
				scores_[i] = CalcAndromedaScoreImpl(args, ipm, iAlpha.Sequence, iBeta.Sequence, iAlpha.HasProteinNterm, iBeta.HasProteinNterm, iAlpha.HasProteinCterm, iBeta.HasProteinCterm, variableMods, modCount, specMasses, specTopx,
										  charge, fragType, mass, fixedMasses, fixedMassesAas, fixedNtermMod, fixedCtermMod, bins, f, fixedModifications1, fixedModifications2, 
										  hasNeutralLosses, neutralLossFlag,
										  out outMods1_[i], out outMods2_[i], linkPatterns[i], peptideMass1, peptideMass2, crossLinker, 
										  specialMods, 
										  etdIncludeB,
										  cachedAndromedaScore, topIntens,
										  out score1_[i], out score2_[i], out count1_[i], out count2_[i], out fragOverlap1_[i], out fragOverlap2_[i], ma, isMs3Cleavable);
			}
			// The winning pattern is the one with the highest combined score, and all its outputs
			// are copied. A negative index, which is what an empty pattern list gives, leads to
			// the empty outcome below.
			int ind = scores_.MaxInd();

			if (ind >= 0) {
				outMods1 = outMods1_[ind];
				outMods2 = outMods2_[ind];
				linkPattern = linkPatterns[ind];
				score1 = score1_[ind];
				score2 = score2_[ind];
				count1 = count1_[ind];
				count2 = count2_[ind];
				fragOverlap1 = fragOverlap1_[ind];
				fragOverlap2 = fragOverlap2_[ind];
				return scores_[ind];
			} else {
				// In the empty outcome the modifications and the link pattern are null and all
				// scores and counts are zero. Callers therefore need to accept a null linkPattern
				// alongside a zero score.
				outMods1 = null;
				outMods2 = null;
				linkPattern = null;
				score1 = 0;
				score2 = 0;
				count1 = 0;
				count2 = 0;
				fragOverlap1 = 0;
				fragOverlap2 = 0;
				return 0;
			}

		}

		/// <summary>
		/// Calculate the positions (Option if postions are resitricted) that can be crosslinked
		/// 
		/// </summary>
		public static bool[] GetLinkableResidues(CrosslinkInfo cinfo, CrossLinker linker) {

			// The alpha peptide uses Specificity1 and the terminus flags ending in 1. Any other
			// peptide uses Specificity2 and the flags ending in 2. The array layout is the same
			// for both: the N-terminal slot, then one slot per residue, then the C-terminal slot.
			string sequence = cinfo.Sequence; bool isFirstPeptide = cinfo.IsFirstPeptide_Alpha; bool hasProteinNterm = cinfo.HasProteinNterm; bool hasProteinCterm = cinfo.HasProteinCterm;

			// A null sequence returns an empty array rather than a site array, so a missing beta
			// offers zero linkable sites.
			if (sequence == null) {
				return new bool[0];
			}

			var x = new bool[sequence.Length + 2];
			var spec = new HashSet<char>(linker.Specificity1.ToCharArray());
			bool protNterm = linker.DoesCrosslinkProteinNterm1;
			bool protCterm = linker.DoesCrosslinkProteinCterm1;


			if (!isFirstPeptide) {
				spec = new HashSet<char>(linker.Specificity2.ToCharArray());
				protNterm = linker.DoesCrosslinkProteinNterm2;
				protCterm = linker.DoesCrosslinkProteinCterm2;
			}

			// In the C-terminus-only case, every residue in the specificity set is marked. If the
			// last residue does not match and the peptide sits at the protein C-terminus, the
			// C-terminal slot is marked instead. Example with specificity {K} and "AKR" at the
			// protein C-terminus: x[2] is set for K and x[4] for the terminus, giving [F,F,T,F,T].
			if (protCterm && !protNterm) {
				for (int i = 0; i < sequence.Length; i++) {
					if (spec.Contains(sequence[i])) {
						x[i + 1] = true;
					} else if (i == sequence.Length - 1 & hasProteinCterm) {
						x[i + 2] = true;
					}
				}
			} else if (!protCterm & protNterm) {
				if (hasProteinNterm) {
					x[0] = true;
				}
				for (int i = 0; i < sequence.Length; i++) {
					char c = sequence.ElementAt(i);
					if (spec.Contains(c) && !(i == sequence.Length - 1)) {
						x[i + 1] = true;
					}
				}
			} else {
				for (int i = 0; i < sequence.Length; i++) {
					if (spec.Contains(sequence[i])) {
						x[i + 1] = true;
					}
				}
			}
			return x;
		}

		/// <summary>
		/// Calculate the positions (Option if postions are resitricted) that can be crosslinked
		/// sequence are either the alpha or beta peptide 
		/// with hasXTerms the corresponding termini modifications
		/// false is assumed for termini modification if sequence (and hasXTerm) is null
		/// </summary>
		public static bool[] GetLinkableResidues(string sequence, bool isFromPeptide1, CrossLinker linker, bool hasProteinNterm, bool hasProteinCterm) {
			// This overload repeats the layout rules of the CrosslinkInfo overload, with the
			// peptide role and termini passed in directly. A change to one rule has to be made in
			// both overloads for callers to get matching site arrays.
			if (sequence == null) {
				return new bool[0];
			}

			var x = new bool[sequence.Length + 2];

			// isFromPeptide1 selects between the Specificity1/terminus-1 settings and the
			// Specificity2/terminus-2 settings, as the first peptide flag does in the other
			// overload.
			var spec = new HashSet<char>(linker.Specificity1.ToCharArray());
			bool protNterm = linker.DoesCrosslinkProteinNterm1;
			bool protCterm = linker.DoesCrosslinkProteinCterm1;

			if (!isFromPeptide1) {
				spec = new HashSet<char>(linker.Specificity2.ToCharArray());
				protNterm = linker.DoesCrosslinkProteinNterm2;
				protCterm = linker.DoesCrosslinkProteinCterm2;
			}

			// The C-terminus-only rule: a matching residue is marked, otherwise the C-terminal
			// slot is marked when the last residue is at the protein C-terminus.
			if (protCterm && !protNterm) {
				for (int i = 0; i < sequence.Length; i++) {
					if (spec.Contains(sequence[i])) {
						x[i + 1] = true;
					} else if (i == sequence.Length - 1 & hasProteinCterm) {
						x[i + 2] = true;
					}
				}
			} else if (!protCterm & protNterm) {
				if (hasProteinNterm) {
					x[0] = true;
				}
				for (int i = 0; i < sequence.Length; i++) {
					char c = sequence.ElementAt(i);
					if (spec.Contains(c) && !(i == sequence.Length - 1)) {
						x[i + 1] = true;
					}
				}
			} else {
				for (int i = 0; i < sequence.Length; i++) {
					if (spec.Contains(sequence[i])) {
						x[i + 1] = true;
					}
				}
			}
			return x;
		}

		/// <summary>
		/// Loops over the entries of an APL-File
		/// Special calculation needed for a tuple of scores
		/// score1 and score2 are the individual scores of each spectrum
		/// </summary>
		public static void LoopPpmCleavable(RankPredictionModel ipm, AplParser aplParser, PeptideSet peptideSet, PeptideSet peptideSetToScore,
			string name, bool firstSearch, ModifiedPeptideSet modifiedPeptideSet, 
			AndromedaParams sp, ProteinSet proteinSet, Modification2[][] lMods, Modification[] vmods, bool hasDependentMods, Modification2[][][] dependentMods, bool hasAddVmods, Modification[] allVmods, bool hasAllDependentMods, Modification2[][][] allDependentMods,
			ICache<long, DatabasePeptidePair> peptideCache, ICache<MassListKey, MassListValue> massListCache,
			char[] fixedMassesAas, double[] fixedMasses, Modification fixedNtermMod, Modification fixedCtermMod, int nthreads,
			List<string> buffer, TextWriter writer, int maxLen,
			CrossLinker crossLinker, int[] topIntens,
			double signaturePeakMassTolerance, int crosslinkMaxDiUnsaturated, int crosslinkMaxDiSaturated, bool isMs3Cleavable, int minPeplen, int minPairedPepLenXl, bool crosslinkOnlyIntraProtein,
			HashSet<int> identifiedProteinIndices, CrosslinkMode mode, Modification2[][] labelMods, CalculationType ct, bool useDotNet, bool profilePerformance, string combinedFolder, string infoFolder) {
			// AllProteinsXIdentifiedProteins requires the alpha peptide to come from an identified
			// protein. IdentifiedProteinsXIdentifiedProteins requires this of both peptides. Any
			// other mode leaves both checks off.
			bool considerIntraInReferPeps = false;
			bool considerInterInReferPeps = false;

			double precursorMassTolerance = sp.PeptideMassTol;
			double maxPeptideMass = sp.MaxPeptideMass;

			switch (mode) {
				case CrosslinkMode.AllProteinsXIdentifiedProteins:
					considerIntraInReferPeps = true;
					break;
				case CrosslinkMode.IdentifiedProteinsXIdentifiedProteins:
					considerIntraInReferPeps = true;
					considerInterInReferPeps = true;
					break;
			}

			// The whole APL file is read once before the main loop to build sorted mass ranges.
			// These arrays are passed unchanged to every CalculateIndividualScore call.
			GetMassRangesMsClevable(
				sp, name, 
				out double[] minMasses, out double[] maxMasses,
				crossLinker.LinkedMass, crossLinker.CrossFragmentLongMass, crossLinker.CrossFragmentShortMass,
				signaturePeakMassTolerance, precursorMassTolerance);

			// One score cache is created per call and shared by all spectra and all candidate
			// lists in this loop.
			var cachedAndromedaScore = new CachedAndromedaScore(sp.Topx, sp.TopxWindow, 500, false);

			// The two clsearch output folders are deleted with their contents and recreated at the
			// start of every call, so results from an earlier run are lost.
			string outAccFilteredMods = Path.Combine(Path.Combine(combinedFolder, "clsearch"), "filteredmodpep");
			if (Directory.Exists(outAccFilteredMods)) {
				Directory.Delete(outAccFilteredMods, true);
			}
			Directory.CreateDirectory(outAccFilteredMods);

			outAccFilteredMods = Path.Combine(Path.Combine(combinedFolder, "clsearch"), "filteredpep");
			if (Directory.Exists(outAccFilteredMods)) {
				Directory.Delete(outAccFilteredMods, true);
			}
			Directory.CreateDirectory(outAccFilteredMods);
			
			// Spectra are processed one at a time. Each signature-peak set gives a list of linked
			// candidates, the precursor mass gives single-peptide candidates, and all of them are
			// ranked and written together under the spectrum's title.
			while (aplParser.HasNext()) {
				var currentAplEntry = aplParser.Next(); // spectrum

				double precursorMass = currentAplEntry.PrecursorMass;

				// Each returned SignaturePeaks object holds the short signature masses for alpha
				// and beta. A peptide mass is the short signature mass minus the linker's short
				// fragment mass and one proton. For example, 1000.5 − 50.0 − 1.00728 gives
				// 949.49272.
				var peptideMasses = AndromedaAnalysisCrossUtil.IsMs2SpectrumTargetDeltMassBased(
					currentAplEntry.Masses, currentAplEntry.PrecursorMass, 
					crossLinker.LinkedMass, crossLinker.CrossFragmentLongMass, crossLinker.CrossFragmentShortMass, 
					signaturePeakMassTolerance, precursorMassTolerance);
				// These candidates match the precursor mass itself. They are scored after the
				// signature-peak loop as peptides without a linker.
				var statisticDecoys = GetSelectedModifiedPeptides(modifiedPeptideSet, maxPeptideMass, precursorMass, precursorMassTolerance);
				var allResults = new List<AndromedaAnalysisScoreInfo>();
				
				foreach (SignaturePeaks signaturePeaks in peptideMasses) {
					peptideSetToScore.CleanX();
					double peptideMassAlpha = signaturePeaks.AlphaShort - crossLinker.CrossFragmentShortMass - Molecule.massProton;
					double peptideMassBeta = signaturePeaks.BetaShort - crossLinker.CrossFragmentShortMass - Molecule.massProton;

					// The two specificities are kept as sets so they can be passed to
					// AddCrosslinkPair in either order and compared for equality below.
					HashSet<char> spec1ToRemove = new HashSet<char>(crossLinker.Specificity1.ToCharArray());
					HashSet<char> spec2ToRemove = new HashSet<char>(crossLinker.Specificity2.ToCharArray());

					var actualResultsAlpha = GetSelectedModifiedPeptides(modifiedPeptideSet, maxPeptideMass, peptideMassAlpha, precursorMassTolerance);
					var actualResultsBeta = GetSelectedModifiedPeptides(modifiedPeptideSet, maxPeptideMass, peptideMassBeta, precursorMassTolerance);

					var peptidesToScore = new LinkedList<DatabaseModifiedPeptidePair>();
					var peptidesToScorePairIndex = new LinkedList<DatabasePeptidePair>();
					// qq numbers each accepted candidate. Every accepted candidate appends to both
					// linked lists at the same time, so position i in peptidesToScore always
					// belongs to position i in peptidesToScorePairIndex, which GetBestN relies on.
					int qq = 0;

					foreach (var currentModPep in actualResultsAlpha) {

						bool areLinkagesPossible1 = true;

						var currentPeptide = peptideSet.GetPeptide(currentModPep.peptideIndex);

						var peptideA = currentPeptide.Peptide1;

						// Only entries with a zero MsCleavableSymmetry and both link counts equal
						// to ushort.MaxValue are used as alpha. Every other entry is skipped.
						if (currentPeptide.Msclsym != 0) { continue; }

						if (currentPeptide.SaturatedLinkCount != ushort.MaxValue || currentPeptide.UnsaturatedLinkCount != ushort.MaxValue) {
							continue;
						}

						// The modification state is rebuilt here because its modifications are
						// later combined with beta's into the pair's modification hash.
						var modpepAlpha = ReconstructMods.GetModPep(currentModPep, areLinkagesPossible1, vmods, 
							labelMods, hasDependentMods, dependentMods, hasAddVmods, allVmods, hasAllDependentMods, allDependentMods, 
							fixedMasses, fixedMassesAas, fixedNtermMod, fixedCtermMod, peptideA);
						
						// A peptide counts as a contaminant as soon as any one of its proteins is
						// flagged.
						if (IsContaminant(proteinSet, peptideA)) {
							continue;
						}

						// The alpha peptide passes if at least one of its protein indices is in
						// the identified set.
						if (considerIntraInReferPeps && !Contains(peptideA.ProteinIndices, identifiedProteinIndices)) {
							continue;
						}

						foreach (var currentModPepBeta in actualResultsBeta) {

							var currentPeptideBeta = peptideSet.GetPeptide(currentModPepBeta.peptideIndex);

							if (currentPeptideBeta.Msclsym != 0) { continue; }

							// Beta candidates must meet the same symmetry and link-count
							// conditions as alpha.
							if (currentPeptideBeta.SaturatedLinkCount != ushort.MaxValue || currentPeptideBeta.UnsaturatedLinkCount != ushort.MaxValue) {
								continue;
							}

							var peptideB = currentPeptideBeta.Peptide1;

							var modpepBeta = ReconstructMods.GetModPep(currentModPepBeta, areLinkagesPossible1, vmods,
								labelMods, hasDependentMods, dependentMods, hasAddVmods, allVmods, hasAllDependentMods, allDependentMods,
								fixedMasses, fixedMassesAas, fixedNtermMod, fixedCtermMod, peptideB);
							if (IsContaminant(proteinSet, peptideB)) {
								continue;
							}
							if (considerInterInReferPeps && !Contains(peptideB.ProteinIndices, identifiedProteinIndices))
								continue;

							// When only intra-protein links are allowed, the two peptides must
							// share at least one protein index.
							if (crosslinkOnlyIntraProtein && !SameProtein(peptideA, peptideB)) {
								continue;
							}

							// One peptide must reach minPeplen and the other minPairedPepLenXl, in
							// either order. With minPeplen 7 and minPairedPepLenXl 5, lengths 8
							// and 5 pass, while lengths 6 and 6 fail.
							if ((peptideA.Sequence.Length >= minPeplen && peptideB.Sequence.Length >= minPairedPepLenXl) ||
								(peptideB.Sequence.Length >= minPeplen && peptideA.Sequence.Length >= minPairedPepLenXl)) {

								// AddCrosslinkPair returns the candidate pairs and a modified
								// mass. A mass of zero or less means the pair was rejected, and
								// nothing is added.
								Dictionary<PeptideSetKey, DatabasePeptidePair> results = peptideSetToScore.AddCrosslinkPair(peptideA, peptideB, 
									currentModPep, currentModPepBeta, crossLinker, 
									crosslinkMaxDiUnsaturated, crosslinkMaxDiSaturated, 
									spec1ToRemove, spec2ToRemove, out double modifiedPeptideMass);

								// proceed only if this is a valid linking pair
								if (modifiedPeptideMass > 0) {
									// The two modification states are ordered by comparing the
									// sequences under the invariant culture. The same two
									// sequences therefore give the same tuple order whichever one
									// was found as alpha.
									var modiPairBalphaA = new Tuple<PeptideModificationState, PeptideModificationState>(modpepAlpha.modifications, modpepBeta.modifications);
									if (string.Compare(peptideA.Sequence, peptideB.Sequence, StringComparison.InvariantCulture) > 0) {
										modiPairBalphaA = new Tuple<PeptideModificationState, PeptideModificationState>(modpepBeta.modifications, modpepAlpha.modifications);
									}
									int modificationHashCode = (modiPairBalphaA).GetHashCode();

									// Each returned pair gets its own sequential index and is
									// appended to both lists together, which keeps the lists
									// aligned.
									foreach (DatabasePeptidePair seq2 in results.Values) {
										double lowerPeptMassLimit = seq2.MonoisotopicMass - precursorMassTolerance * seq2.MonoisotopicMass * 1e-6;
										double higherPeptMassLimit = seq2.MonoisotopicMass + precursorMassTolerance * seq2.MonoisotopicMass * 1e-6;

										if (seq2.MonoisotopicMass >= lowerPeptMassLimit && seq2.MonoisotopicMass <= higherPeptMassLimit) {
											var dmp = new DatabaseModifiedPeptidePair(qq, modifiedPeptideMass, modificationHashCode);
											peptidesToScorePairIndex.AddLast(seq2);
											peptidesToScore.AddLast(dmp);
											qq++;

											peptideSetToScore.CleanX();
										}
									}

									// for cross linkers with different specificities
									if (!spec1ToRemove.SetEquals(spec2ToRemove)) {
										// amino acids were exchanged
										Dictionary<PeptideSetKey, DatabasePeptidePair> results2 = peptideSetToScore.AddCrosslinkPair(peptideA, peptideB, 
											currentModPep, currentModPepBeta, crossLinker, 
											crosslinkMaxDiUnsaturated, crosslinkMaxDiSaturated, 
											spec2ToRemove, spec1ToRemove, out modifiedPeptideMass);
										if (modifiedPeptideMass > 0) {
											foreach (DatabasePeptidePair seq2 in results2.Values) {
												var dmp = new DatabaseModifiedPeptidePair(qq, modifiedPeptideMass, modificationHashCode);
												peptidesToScorePairIndex.AddLast(seq2);
												peptidesToScore.AddLast(dmp);
												qq++;

												peptideSetToScore.CleanX();
											}
										}
									}

								}
							}
						}
					}

					// The signature peaks are removed, within the fragment tolerance, before
					// linked candidates are scored. They come from the linker, not from peptide
					// fragments.
					double[] signalMassRem = AndromedaAnalysisCrossUtil.RemoveSignaturePeaks(currentAplEntry.Masses, signaturePeaks, sp.FragmentIonTol);

					// This scores only the candidates from this signature-peak set, against the
					// reduced mass list, and adds them to the spectrum's combined results.
					var individualResults = CalculateIndividualScore(ipm, peptidesToScorePairIndex, peptidesToScore, sp, proteinSet, lMods, vmods, 
						hasDependentMods, dependentMods, hasAddVmods, allVmods, hasAllDependentMods, allDependentMods,
						peptideCache, massListCache, fixedMassesAas, currentAplEntry,
						signalMassRem, minMasses, maxMasses, fixedMasses, cachedAndromedaScore, 
						fixedNtermMod, fixedCtermMod, nthreads, crossLinker, topIntens, isMs3Cleavable);
					allResults.AddRange(individualResults);
				}

				// peptides without linker at the precursor mass
				var peptidesToScorePairIndex_ = new LinkedList<DatabasePeptidePair>();
				var peptidesToScore_ = new LinkedList<DatabaseModifiedPeptidePair>();
				// Only precursor-mass candidates whose peptide has MsCleavableSymmetry.None are
				// kept, and they are scored against the full, unreduced mass list.
				foreach (DatabaseModifiedPeptidePair currentPep in statisticDecoys) {
					var currentPeptide = peptideSet.GetPeptide(currentPep.peptideIndex);
					MsCleavableSymmetry numberOfLinkers = currentPeptide.Msclsym;

					if (numberOfLinkers == MsCleavableSymmetry.None) {
						peptidesToScorePairIndex_.AddLast(currentPeptide);
						peptidesToScore_.AddLast(currentPep);
					}
				}

				var individualResults2 = CalculateIndividualScore(ipm, peptidesToScorePairIndex_, peptidesToScore_, sp, proteinSet, 
					lMods, vmods, hasDependentMods, dependentMods, hasAddVmods, allVmods, hasAllDependentMods, allDependentMods,
					peptideCache, massListCache, fixedMassesAas, currentAplEntry,
					currentAplEntry.Masses, minMasses, maxMasses, fixedMasses, cachedAndromedaScore, 
					fixedNtermMod, fixedCtermMod, nthreads, crossLinker, topIntens, isMs3Cleavable);
				allResults.AddRange(individualResults2);

				// sort by score
				var sortedScores = allResults.OrderBy(o => -o.Score).ToList();

				// A header line starting with '>' is written for every spectrum, even one with no
				// results.
				var id = ">" + currentAplEntry.Title;
				buffer.Add(id);

				if (sortedScores.Count > 0) {
					foreach (AndromedaAnalysisScoreInfo element in sortedScores) {
						IEnumerable<string> sres2 = AndromedaAnalysisResults.ResultsToStrings(currentAplEntry, element);
						buffer.AddRange(sres2);
					}
				}

				// The buffer is flushed only once it reaches maxLen. Lines still in the buffer
				// when the loop ends are left for the caller to write.
				if (buffer.Count >= maxLen) {
					AndromedaAnalysis.WriteBufferAndClear(writer, buffer);
				}

			}
		}

		/// <summary>
		/// The search stops at the first contaminant protein. A peptide with no proteins is not a
		/// contaminant.
		/// </summary>
		private static bool IsContaminant(ProteinSet proteinSet, DatabasePeptide peptideA) {
			bool contaminant = false;
			foreach (var x in peptideA.ProteinIndices) {
				if (proteinSet.Get(x).Contaminant) {
					contaminant = true;
					break;
				}
			}

			return contaminant;
		}

		/// <summary>
		/// only used for filtering with Cross-Linked-Search
		/// </summary>
		private static void GetMassRangesMsClevable(AndromedaParams sp, string name, out double[] min, out double[] max,
			double type2MassCrosslink, double longMassCrosslink, double shortMassCrosslink, double delta, double precTol) {
			// Each spectrum adds mass ranges. If it has a signature-peak hit, it adds two ranges,
			// one around each short signature mass minus shortMassCrosslink. Otherwise it adds one
			// range around the precursor mass. The half-width of each range comes from
			// GetPeptideDeltaM for the entry's charge.
			var parser = new AplParser();
			var minL = new List<double>();
			var maxL = new List<double>();
			// f and f2 are the list objects the handler fills. Assigning new lists to minL and
			// maxL after parsing does not change what the handler wrote.
			var f = minL;
			var f2 = maxL;

			parser.HandleEntry = entry => {
				double precursorMass = entry.PrecursorMass;
				var l = AndromedaAnalysisCrossUtil.IsMs2SpectrumTargetDeltMassBased(entry.Masses, entry.PrecursorMass, type2MassCrosslink,
					longMassCrosslink, shortMassCrosslink, delta, precTol);
				if (l.Count > 0) {
					// Only the first signature-peak set of an entry is used for its ranges.
					var signaturePeaks = (SignaturePeaks)l[0];
					// alpha peptide
					double sum = signaturePeaks.AlphaShort;
					double x = sum - shortMassCrosslink;
					double y = sp.GetPeptideDeltaM(x, entry.PrecursorCharge);
					f.Add(x - y);
					f2.Add(x + y);
					// beta peptide
					double sum1 = signaturePeaks.BetaShort;
					double x1 = sum1 - shortMassCrosslink;
					double y1 = sp.GetPeptideDeltaM(x1, entry.PrecursorCharge);
					f.Add(x1 - y1);
					f2.Add(x1 + y1);
				} else {
					double y = sp.GetPeptideDeltaM(precursorMass, entry.PrecursorCharge);
					f.Add(precursorMass - y);
					f2.Add(precursorMass + y);
				}
			};

			// Parse calls the handler for the entries it reads, so both lists are filled before
			// the sort below.
			var reader = new StreamReader(name);
			parser.Parse(reader);

			reader.Close();

			// The lower bounds are sorted, and the upper bounds are reordered with the same
			// permutation so each range stays intact.
			int[] order = ArrayUtils.Order(minL);
			minL = ArrayUtils.SubList<double>(minL, order);
			maxL = ArrayUtils.SubList<double>(maxL, order);

			// make some consistency check
			if (maxL.Count > 0) {
				double prevMax = maxL[0];

				for (int i = 1; i < maxL.Count; i++) {
					if (maxL[i] < prevMax) {
						maxL[i] = prevMax;
					}
					prevMax = maxL[i];
				}
			}

			// The reduced ranges are sorted once more by lower bound, and the upper bounds keep
			// their pairing, before they are returned.
			AndromedaAnalysis.ReduceMinMax(minL, maxL, out List<double> min2, out List<double> max2);
			min = min2.ToArray();
			max = max2.ToArray();
			int[] ord = ArrayUtils.Order(min);

			min = ArrayUtils.SubArray<double>(min, ord);
			max = ArrayUtils.SubArray<double>(max, ord);
		}

		/// <summary>
		/// Returns true as soon as one protein index is in the identified set. An empty index list
		/// gives false.
		/// </summary>
		private static bool Contains(IEnumerable<int> proteinIndices, HashSet<int> identifiedProteinIndices) {
			foreach (int x in proteinIndices) {
				if (identifiedProteinIndices.Contains(x)) {
					return true;
				}
			}
			return false;
		}

		/// <summary>
		/// Returns true when the two peptides share at least one protein index.
		/// </summary>
		private static bool SameProtein(DatabasePeptide p1, DatabasePeptide p2) {
			foreach (int x in p1.ProteinIndices) {
				if (p2.ContainsProteinIndex(x)) {
					return true;
				}
			}
			return false;
		}

		/// <summary>
		/// Reads a part of the modified peptide set based on the mass of the peptide
		/// </summary>
		private static LinkedList<DatabaseModifiedPeptidePair> GetSelectedModifiedPeptides(
			ModifiedPeptideSet modifiedPeptideSet, double maxPeptideMass, double peptideMass, double tolerance) {
			// The window half-width is in ppm: delta = tolerance × mass × 1e-6. For example, 10
			// ppm at 2000 Da gives 0.02, so the window is 1999.98 to 2000.02. Reset is called
			// first because the set holds a cursor shared by all calls.
			LinkedList<DatabaseModifiedPeptidePair> results = new LinkedList<DatabaseModifiedPeptidePair>();
			modifiedPeptideSet.Reset();
			double delta = tolerance * peptideMass * 1e-6;
			double low = peptideMass - delta;
			modifiedPeptideSet.MoveToMass(low);
			// Reading forward from MoveToMass assumes the entries arrive in ascending mass. Null
			// entries are skipped. Reading stops at the first mass above maxPeptideMass, before
			// that entry is added.
			while (modifiedPeptideSet.HasNext()) {
				DatabaseModifiedPeptidePair i = modifiedPeptideSet.Next();
				if (i == null) {
				} else {
					if (i.mass < peptideMass - delta) {
						continue;
					} else if (i.mass > maxPeptideMass) {
						break;
					}
					if (i.mass >= peptideMass - delta) {
						results.AddLast(i);
					}

					// The first mass above the window ends the search. Entries outside the window
					// are trimmed from both ends, which also removes the entry that was just
					// added.
					if (i.mass > peptideMass + delta) {
						while (results.Count > 0 && results.First.Value.mass < peptideMass - delta) {
							results.RemoveFirst();
						}
						while (results.Count > 0 && results.Last.Value.mass > peptideMass + delta) {
							results.RemoveLast();
						}
						break;
					}
				}
			}
			return results;
		}

		private static List<AndromedaAnalysisScoreInfo> CalculateIndividualScore(RankPredictionModel ipm,
			LinkedList<DatabasePeptidePair> peptides, LinkedList<DatabaseModifiedPeptidePair> modifiedPeptides,
			AndromedaParams sp, ProteinSet proteinSet, Modification2[][] lMods, Modification[] vmods, 
			bool hasDependentMods, Modification2[][][] dependentMods, bool hasAddVmods, Modification[] allVmods, bool hasAllDependentMods, Modification2[][][] allDependentMods,
			ICache<long, DatabasePeptidePair> peptideCache, ICache<MassListKey, MassListValue> massListCache,
			char[] fixedMassesAas, AplEntry currentAplEntry, 
			double[] massesWithoutSignaturePeaks, double[] minMasses, double[] maxMasses, double[] fixedMasses, CachedAndromedaScore cachedAndromedaScore,
			Modification fixedNtermMod, Modification fixedCtermMod, int nthreads, CrossLinker crossLinker, 
			int[] topIntens, bool isMs3Cleavable) {

			// The spectrum's amino-acid counts and the candidate lists are passed to GetBestN. It
			// is told to keep sp.NumberOfCandidates results and is given no limit on modification
			// count.
			List<AndromedaAnalysisScoreInfo> individualScoreInformation = new List<AndromedaAnalysisScoreInfo>(); // result

			char[] aa = AndromedaAnalysis.ToCounts(currentAplEntry.Aacount, out int[] aac);

			GetBestN(ipm, modifiedPeptides.ToArray(), peptides.ToArray(), 
				proteinSet, sp, currentAplEntry.PrecursorMass, massesWithoutSignaturePeaks, currentAplEntry.Intensities, currentAplEntry.PrecursorCharge,
                out double[] bestScores, out double[] bestScores1, out double[] bestScores2, out int[] bestCounts1, out int[] bestCounts2, out int[] bestFragOverlaps1, out int[] bestFragOverlaps2, out string[] bestPeptidesAlpha, out string[] bestPeptidesBeta,
				out bool[] proteogenomic1, out bool[] proteogenomic2, out ushort[] satLinkCount, out ushort[] unsatLinkCount,
				out double[] theorMasses, out PeptideModificationState[] mods1, out PeptideModificationState[] mods2,
				out LinkPatternResult[] linkPatternResults, out string[][] protNames1, out string[][] protNames2, 
				out byte[][] isMutated1, out byte[][] isMutated2, out string[][] basePeptides, out string[][] basePeptides2, sp.NumberOfCandidates, 
				lMods, hasDependentMods, dependentMods, vmods, aa, aac, peptideCache, massListCache, Int32.MaxValue, 
				out int[] bestInd, hasAddVmods, allVmods, hasAllDependentMods, allDependentMods,
				minMasses, maxMasses, fixedMasses, fixedMassesAas, fixedNtermMod, fixedCtermMod, nthreads, crossLinker, sp.Connected, (float)sp.ConnectedScore0,
				(float)sp.ConnectedScore1, (float)sp.ConnectedScore2, sp.CacheBinInds, sp.EtdIncludeB, 
				topIntens,
				cachedAndromedaScore, sp.InternalFragments, (float)sp.InternalFragmentWeight, new HashSet<char>(sp.InternalFragmentAas), isMs3Cleavable);

			for (int j = 0; j < bestScores.Length; j++) {
				AndromedaAnalysisScoreInfo rasi = null;

				// The link-pattern array exists only when at least one candidate was linked, and a
				// single peptide in a mixed list has a null entry. The null-conditional covers
				// both cases and selects the single-peptide constructor.
				if (linkPatternResults?[j] != null) {
					rasi = new AndromedaAnalysisScoreInfo(bestScores[j], bestScores1[j], bestScores2[j], bestCounts1[j], bestCounts2[j], 
						bestFragOverlaps1[j], bestFragOverlaps2[j], bestPeptidesAlpha[j], bestPeptidesBeta[j],
						proteogenomic1[j], proteogenomic2[j],
						theorMasses[j], mods1[j], mods2[j],
						linkPatternResults[j], protNames1[j], protNames2[j],
						isMutated1[j], isMutated2[j], basePeptides[j], basePeptides2[j]);
				} else {
					rasi = new AndromedaAnalysisScoreInfo(bestScores[j],
						bestPeptidesAlpha[j], proteogenomic1[j],
						theorMasses[j], mods1[j],
						protNames1[j],
						isMutated1[j], basePeptides[j]);
				}

				individualScoreInformation.Add(rasi);
			}

			return individualScoreInformation;
		}

		internal static void GetBestN(RankPredictionModel ipm, IList<DatabaseModifiedPeptidePair> modPeptidesToScore, IList<DatabasePeptidePair> peptidesToScore, 
            ProteinSet proteinSet, AndromedaParams sp, double precursorMass, double[] fragMasses, float[] fragIntensities, int charge,
            out double[] scores, out double[] scores1, out double[] scores2, out int[] counts1, out int[] counts2, out int[] fragOverlaps1, out int[] fragOverlaps2, out string[] sequences1, out string[] sequences2,
			out bool[] proteogenomic1, out bool[] proteogenomic2, out ushort[] satLinkCount, out ushort[] unsatLinkCount,
			out double[] theorMasses, out PeptideModificationState[] mods1, out PeptideModificationState[] mods2,
			out LinkPatternResult[] linkPatternResults, out string[][] protNames1, out string[][] protNames2, 
			out byte[][] isMutated1, out byte[][] isMutated2, out string[][] basePeptides1, out string[][] basePeptides2, int n, Modification2[][] labelMods,
			bool hasDependentMods, Modification2[][][] dependentMods, Modification[] vmods, char[] aa, int[] aac, ICache<long, DatabasePeptidePair> peptideCache, ICache<MassListKey, MassListValue> massListCache,
			int maxMods, out int[] bestInd, bool hasAddVmods, Modification[] allVmods, bool hasAllDependentMods, Modification2[][][] allDependentMods,
			double[] minMasses, double[] maxMasses, double[] fixedMasses, char[] fixedMassesAas, Modification fixedNtermMod, Modification fixedCtermMod,
			int nthreads, CrossLinker crossLinker, bool connected, float connectedScore0, float connectedScore1, float connectedScore2, bool cacheBinInds,
			bool etdIncludeB,
			int[] topIntens,
			ICachedAndromedaScore cachedAndromedaScore, bool internalFragments, float internalFragmentWeight, HashSet<char> internalFragmentAas, bool isMs3Cleavable) {
			// Ranks all candidates of one spectrum. It fills per-candidate data, scores the valid
			// ones through AndromedaScore.CalcScores, orders them by score, closeness to the
			// precursor mass and sequence, keeps the top n, drops -1 scores, resolves protein
			// names, and re-sorts after applying the mutation penalty.
			int n2 = modPeptidesToScore.Count;
			scores = new double[n2]; // obtained score
			sequences1 = new string[n2];
			// Arrays that only linked candidates need start out null and are created on the first
			// linked candidate. Callers have to expect null for any of them when every candidate
			// is a single peptide.
			sequences2 = null;

			bool[] proteogenomic1_ = new bool[n2];
			bool[] proteogenomic2_ = null;
			bool[] peptideFlags1 = new bool[n2];
			bool[] peptideFlags2 = null;
			MsCleavableSymmetry[] msCleavableSymmetries = null;

			proteogenomic1 = new bool[n2];
			proteogenomic2 = null;
			satLinkCount = null;
			unsatLinkCount = null;
			
			theorMasses = new double[n2];
			mods1 = new PeptideModificationState[n2];
			mods2 = null;
			linkPatternResults = null;
			protNames2 = null;
			scores1 = null;
			scores2 = null;
			counts1 = null;
			counts2 = null;
			fragOverlaps1 = null;
			fragOverlaps2 = null;

			long[] unmodpi_ = new long[n2];

			FragmentationType fragType = FragmentationType.FromName(sp.FragType);
			MsmsMassAnalyzer ma = MsmsMassAnalyzer.FromName(sp.MassAnalyzer);
			Modification2[] fixedModifications = AndromedaScore.FixedModifications(sp);

			double fragmentIonToleranceUsed = sp.FragmentIonTol;
			// Any unit other than "da", compared case-insensitively, is treated as ppm.
			bool ppmToleranceForMatchedCurrentPeaks = !sp.FragmentIonTolUnit.ToLower().Equals("da");

			// The top-x ranks and the mass bins depend only on the spectrum, so they are computed
			// once and shared by every candidate.
			int[] specTopx = AndromedaScorePositioning.CalcSpecTopx(fragMasses, fragIntensities, cachedAndromedaScore.TopxWindow);

			(bool[] bins, double binFactor) = AndromedaScorePositioning.CalcBins(fragMasses, fragmentIonToleranceUsed, ppmToleranceForMatchedCurrentPeaks);

			// localVariableModifications, tcounts and valids are handed to the per-candidate
			// processors and then to CalcScores, so all of them are indexed by candidate position
			// i.
			List<int> valids = new List<int>(10000);
			var localVariableModifications = new Modification2[modPeptidesToScore.Count][];
			var tcounts = new int[modPeptidesToScore.Count][];
			var linked = new bool[modPeptidesToScore.Count];
			var modPeptideIndices = new long[modPeptidesToScore.Count];
			for (int i = 0; i < n2; i++) {
				var modPepToScore = modPeptidesToScore[i];

				// The first and last candidates, and those whose neighbours have the same mass,
				// use the modification hash when their modifications are reconstructed.
				bool useModHash = (i == 0) || (i == n2 - 1) || AndromedaScore.AdjacentPeptidesHaveSameMass(modPeptidesToScore, i, modPepToScore);

				// peptidesToScore[i] has to describe the same candidate as modPeptidesToScore[i].
				// The lists are read in parallel.
				var peptidesToScore1 = peptidesToScore[i];

				linked[i] = peptidesToScore1.IsLinked;

				modPeptideIndices[i] = modPepToScore.peptideIndex;

				// The linked-only arrays are sized for the whole candidate list, so a linked
				// candidate at any position i can be written directly.
				if (peptidesToScore1.IsLinked) {
					// initialize
					if (sequences2 == null) {
						sequences2 = new string[modPeptidesToScore.Count];
						proteogenomic2_ = new bool[modPeptidesToScore.Count];
						peptideFlags2 = new bool[modPeptidesToScore.Count];
						satLinkCount = new ushort[modPeptidesToScore.Count];
						unsatLinkCount = new ushort[modPeptidesToScore.Count];
						proteogenomic2 = new bool[modPeptidesToScore.Count];
						mods2 = new PeptideModificationState[modPeptidesToScore.Count];
						linkPatternResults = new LinkPatternResult[modPeptidesToScore.Count];
						msCleavableSymmetries = new MsCleavableSymmetry[modPeptidesToScore.Count];
						scores1 = new double[modPeptidesToScore.Count];
						scores2 = new double[modPeptidesToScore.Count];
						counts1 = new int[modPeptidesToScore.Count];
						counts2 = new int[modPeptidesToScore.Count];
						fragOverlaps1 = new int[modPeptidesToScore.Count];
						fragOverlaps2 = new int[modPeptidesToScore.Count];
					}

					AndromedaScore.ProcessPeptidePair(modPepToScore, scores, scores1, scores2, sequences1, sequences2, proteogenomic1_, peptideFlags1, proteogenomic2_, peptideFlags2,
						msCleavableSymmetries, satLinkCount, unsatLinkCount,
						theorMasses, labelMods, hasDependentMods, dependentMods, vmods, aa,
						aac, maxMods, hasAddVmods, allVmods, hasAllDependentMods, allDependentMods, fixedMasses, fixedMassesAas, fixedNtermMod, fixedCtermMod, useModHash, unmodpi_, peptidesToScore1, i,
						localVariableModifications, tcounts, valids);
				} else {
					AndromedaScore.ProcessSinglePeptide(modPepToScore, scores, sequences1, proteogenomic1_, peptideFlags1,
						theorMasses, labelMods, 
						hasDependentMods, dependentMods, vmods, aa, aac, maxMods,
						hasAddVmods, allVmods, hasAllDependentMods, allDependentMods, fixedMasses, fixedMassesAas, fixedNtermMod, fixedCtermMod, useModHash,
						unmodpi_, peptidesToScore1.Peptide1, i, localVariableModifications, tcounts, valids);
				}
			}

			var scoreArgs = new ScoreArgs(
				fragmentIonToleranceUsed, 
				ppmToleranceForMatchedCurrentPeaks,
				sp.HigherCharges, 
				sp.IncludeWater, sp.IncludeAmmonia, 
				sp.DependentLosses, sp.MaxCombinations, 
				sp.Topx, connected, connectedScore0, connectedScore1, connectedScore2, isMs3Cleavable);

			AndromedaScore.CalcScores(scoreArgs,
				ipm, nthreads,
				valids, scores, scores1, scores2,
				counts1, counts2, fragOverlaps1, fragOverlaps2,
				sequences1, sequences2,
				proteogenomic1_, peptideFlags1, proteogenomic2_, peptideFlags2,
				msCleavableSymmetries,
				modPeptideIndices,
				satLinkCount, unsatLinkCount,
				fixedModifications, localVariableModifications, tcounts, fragMasses, specTopx,
				charge, mods1, mods2, linkPatternResults,
				massListCache, precursorMass, fixedMasses, fixedMassesAas, fixedNtermMod, fixedCtermMod,
				fragType, bins, binFactor, linked, crossLinker,
				cacheBinInds, etdIncludeB, topIntens,
				cachedAndromedaScore, internalFragments, internalFragmentWeight, internalFragmentAas, ma);

			// The deviation is stored negated so that a larger value means closer to the precursor
			// mass. For example, deviations of 0.002 and 0.01 become −0.002 and −0.01.
			var tempMasses = new double[n2]; // negative deviation from the precursor mass
			for (int i = 0; i < n2; i++) {
				tempMasses[i] = -Math.Abs(theorMasses[i] - precursorMass); 
			}

			// The indices are ordered by score, then by the negated deviation, then by sequence,
			// and then reversed into descending order. Of two candidates scoring 50, the one 0.002
			// away ranks ahead of the one 0.01 away. bestInd keeps the full ordering because
			// Array.Resize allocates a new array.
			var xd = ArrayUtils.Order(scores, tempMasses, sequences1);
			ArrayUtils.Revert(xd);
			bestInd = xd;

			if (xd.Length > n) {
				Array.Resize(ref xd, n);
			}

			// When the last kept entry scores −1, the list is cut at the first −1 in the order.
			// For example, scores [80, 30, −1, −1] cut at position 2 and keep two entries.
			if (xd.Length > 0 && scores[xd[xd.Length - 1]] == -1) {
				int g = -1;
				for (int i = 0; i < xd.Length; i++) {
					if (scores[xd[i]] == -1) {
						g = i;
						break;
					}
				}
				Array.Resize(ref xd, g);
			}

			// after sort
			scores = ArrayUtils.SubArray(scores, xd);
			sequences1 = ArrayUtils.SubArray(sequences1, xd);
			if (sequences2 != null) {
				sequences2 = ArrayUtils.SubArray(sequences2, xd);

				satLinkCount = ArrayUtils.SubArray(satLinkCount, xd);
				unsatLinkCount = ArrayUtils.SubArray(unsatLinkCount, xd);

				mods2 = ArrayUtils.SubArray(mods2, xd);
				linkPatternResults = ArrayUtils.SubArray(linkPatternResults, xd);

				scores1 = ArrayUtils.SubArray(scores1, xd);
				scores2 = ArrayUtils.SubArray(scores2, xd);
				counts1 = ArrayUtils.SubArray(counts1, xd);
				counts2 = ArrayUtils.SubArray(counts2, xd);
				fragOverlaps1 = ArrayUtils.SubArray(fragOverlaps1, xd);
				fragOverlaps2 = ArrayUtils.SubArray(fragOverlaps2, xd);
			}

			theorMasses = ArrayUtils.SubArray(theorMasses, xd);
			mods1 = ArrayUtils.SubArray(mods1, xd);
			unmodpi_ = ArrayUtils.SubArray(unmodpi_, xd);

			int[][] bestProteins = new int[xd.Length][];
			isMutated1 = new byte[xd.Length][];
			isMutated2 = null;

			basePeptides1 = new string[xd.Length][];
			int[][] bestProteins2 = null;
			basePeptides2 = null;
			if (sequences2 != null) {
				bestProteins2 = new int[xd.Length][];
				isMutated2 = new byte[xd.Length][];
				basePeptides2 = new string[xd.Length][];
			}
			// In a mixed list a single peptide has no Peptide2, so its beta proteins, mutation
			// flags and base peptides stay null. The name lookup below skips those null rows.
			for (int i = 0; i < xd.Length; i++) {
				DatabasePeptidePair pep2 = peptidesToScore[xd[i]];
				bestProteins[i] = pep2.Peptide1.ProteinIndices.ToArray();
				isMutated1[i] = pep2.Peptide1.IsMutated.ToArray();
				basePeptides1[i] = pep2.Peptide1.BasePeptideArray;

				if (pep2.Peptide2 != null) {
					bestProteins2[i] = pep2.Peptide2.ProteinIndices.ToArray();
					isMutated2[i] = pep2.Peptide2.IsMutated.ToArray();
					basePeptides2[i] = pep2.Peptide2.BasePeptideArray;
				}
			}

			// swap protein index with name
			protNames1 = new string[bestProteins.Length][];
			for (int i = 0; i < protNames1.Length; i++) {
				protNames1[i] = new string[bestProteins[i].Length];
				for (int j = 0; j < protNames1[i].Length; j++) {
					protNames1[i][j] = proteinSet.GetName(bestProteins[i][j]);
				}
			}

			// swap protein index with name2
			if (bestProteins2 != null) {
				protNames2 = new string[bestProteins2.Length][];
				for (int i = 0; i < protNames2.Length; i++) {
					if (bestProteins2[i] != null) {
						protNames2[i] = new string[bestProteins2[i].Length];
						for (int j = 0; j < protNames2[i].Length; j++) {
							protNames2[i][j] = proteinSet.GetName(bestProteins2[i][j]);
						}
					}
				}
			}

			// A peptide counts as mutated when AndromedaScore.And returns true for its flag array.
			// A pair counts as mutated if either peptide does.
			bool[] mut1 = new bool[isMutated1.Length];
			bool[] mut2 = null;
			if (isMutated2 != null) {
				mut2 = new bool[isMutated2.Length];
			}
			bool anyMut = false;
			for (int i = 0; i < mut1.Length; i++) {
				bool mut1b = AndromedaScore.And(isMutated1[i]);
				mut1[i] = mut1b;
				bool mut2b = false;
				if (isMutated2 != null) {
					if (isMutated2[i] != null) {
						mut2b = AndromedaScore.And(isMutated2[i]);
					}
					mut2[i] = mut2b;
				}
				if (mut1b || mut2b) {
					anyMut = true;
				}
			}

			// penalize mutated peptides and sort again
			if (anyMut) {
				for (int i = 0; i < scores.Length; i++) {
					if (mut1[i] || (isMutated2 != null && mut2[i])) {
						scores[i] -= AndromedaScore.GetDeltaScoreMut();
					}
				}

				int[] x = ArrayUtils.Order(scores);
				ArrayUtils.Revert(x);

				scores = ArrayUtils.SubArray(scores, x);

				sequences1 = ArrayUtils.SubArray(sequences1, x);
				if (sequences2 != null) {
					sequences2 = ArrayUtils.SubArray(sequences2, x);

					satLinkCount = ArrayUtils.SubArray(satLinkCount, x);
					unsatLinkCount = ArrayUtils.SubArray(unsatLinkCount, x);

					mods2 = ArrayUtils.SubArray(mods2, x);
					linkPatternResults = ArrayUtils.SubArray(linkPatternResults, x);

					protNames2 = ArrayUtils.SubArray(protNames2, x);
					isMutated2 = ArrayUtils.SubArray(isMutated2, x);
					basePeptides2 = ArrayUtils.SubArray(basePeptides2, x);

					scores1 = ArrayUtils.SubArray(scores1, x);
					scores2 = ArrayUtils.SubArray(scores2, x);
					counts1 = ArrayUtils.SubArray(counts1, x);
					counts2 = ArrayUtils.SubArray(counts2, x);
					fragOverlaps1 = ArrayUtils.SubArray(fragOverlaps1, x);
					fragOverlaps2 = ArrayUtils.SubArray(fragOverlaps2, x);
				}

				theorMasses = ArrayUtils.SubArray(theorMasses, x);
				mods1 = ArrayUtils.SubArray(mods1, x);
				protNames1 = ArrayUtils.SubArray(protNames1, x);
				isMutated1 = ArrayUtils.SubArray(isMutated1, x);
				basePeptides1 = ArrayUtils.SubArray(basePeptides1, x);
			}
		}

		private static unsafe double CalcAndromedaScoreImpl(ScoreArgs args,
			RankPredictionModel ipm, string sequence1, string sequence2,
		    bool seq1IsProteinNterm, bool seq2IsProteinNterm, bool seq1IsProteinCterm, bool seq2IsProteinCterm,
			IList<Modification2> variableMods, IList<int> modCount,
			double[] specMassesx, int[] specTopxx, int charge, FragmentationType fragType, double mass, double[] fixedMasses, char[] fixedMassesAas, Modification fixedNtermMod, Modification fixedCtermMod, bool[] bins,
			double f, PeptideModificationInfo fixedModifications1, PeptideModificationInfo fixedModifications2, 
			bool hasNeutralLosses, bool neutralLossFlag,
			out PeptideModificationState outMods1, out PeptideModificationState outMods2, 
			LinkPatternResult linkPattern, double m1, double m2, CrossLinker crossLinker, 
			Dictionary<ushort, Modification2> specialMods, bool etdIncludeB,
			ICachedAndromedaScore cachedAndromedaScore,
			int[] topIntens, out double maxScore1, out double maxScore2, out int count1, out int count2, out int fragOverlap1, out int fragOverlap2, MsmsMassAnalyzer ma, bool isMs3Cleavable
			) {
			// m1 gets the pattern's alpha delta mass. m2 gets the beta delta only for linkers that
			// are not MS3-cleavable. These base masses are what the partner's cross-linked
			// fragments receive.
			m1 += linkPattern.GetDeltaMass1(crossLinker, isMs3Cleavable);
			m2 += isMs3Cleavable ? 0 : linkPattern.GetDeltaMass2(crossLinker);

			// Variable modifications are placed with their exact counts on both peptides. The
			// number of placements is limited by args.ncombinations, and the completeness flag is
			// discarded.
			var variableModsApplied = ApplyVariableModificationsFixedNumbers(sequence1, sequence2, 
				seq1IsProteinNterm, seq2IsProteinNterm, seq1IsProteinCterm, seq2IsProteinCterm, 
				variableMods, modCount, out bool _, args.ncombinations);

			// The best score starts at double.MinValue, so the first placement always replaces it.
			// The fragment overlaps start at int.MinValue and keep that value when no winning path
			// computes them.
			double c = double.MinValue;
			maxScore1 = double.MinValue;
			maxScore2 = double.MinValue;
			count1 = 0;
			count2 = 0;
			fragOverlap1 = int.MinValue;
			fragOverlap2 = int.MinValue;
			Tuple<PeptideModificationState, PeptideModificationState> maxMods = null;
			int n = specMassesx.Length;
			int nbins = bins.Length;
			// These scratch buffers are created once, sized by args.topx, and pinned with fixed
			// for the whole placement loop. Their raw pointers are reused for every scoring call
			// instead of being reallocated.
			var used = new bool[n];
			var massposSpec = new float[args.topx];
			var massSpecLen = new float[1];
			var intensitiesSpec = new float[args.topx];
			var scoreSpecLen = new float[1];
			var cleavageSpec = new float[args.topx];
			var cleavageSpecLen = new float[1];
			fixed (bool* usedPtr = used) {
				fixed (float* massposSpecPtr = massposSpec, massSpecLenPtr = massSpecLen,
					intensitiesSpecPtr = intensitiesSpec, scoreSpecLenPtr = scoreSpecLen,
					cleavageSpecPtr = cleavageSpec, cleavageSpecLenPtr = cleavageSpecLen) {
					fixed (double* specMassesPtr = specMassesx) {
						fixed (int* specTopxPtrx = specTopxx) {
							foreach (Tuple<PeptideModificationState, PeptideModificationState> pair in variableModsApplied) {

								PeptideModificationState variableMods1 = pair.Item1;
								PeptideModificationState variableMods2 = pair.Item2;

								// Each peptide's full mass, base plus the variable-modification
								// delta of this placement, is passed to scoring.
								// DetermineFragMasses adds it to the partner's fragments that
								// carry the link.
								double score = ScoreSearchEngine(args, ipm, n, specMassesPtr, specTopxPtrx, usedPtr,
									massSpecLenPtr, 1, massposSpecPtr, args.topx,
									scoreSpecLenPtr, 1, intensitiesSpecPtr, args.topx,
									cleavageSpecLenPtr, 1, cleavageSpecPtr, args.topx,
									sequence1, sequence2, fixedModifications1, fixedModifications2,
									charge, variableMods1, variableMods2, fragType, hasNeutralLosses,
									mass, fixedMasses, fixedMassesAas, fixedNtermMod, fixedCtermMod, bins, nbins, f, linkPattern,
									m1 + variableMods1.GetDeltaMass(),
									m2 + variableMods2.GetDeltaMass(),
									specialMods,
									etdIncludeB,
									cachedAndromedaScore,
									topIntens,
									out double maxScore1_, out double maxScore2_, out int count1_, out int count2_, out int fragOverlap1_, out int fragOverlap2_, ma
								);

								// The comparison is strict, so among placements with equal scores
								// the first one enumerated is kept.
								if (score > c) {
									c = score;
									maxMods = pair;
									maxScore1 = maxScore1_;
									maxScore2 = maxScore2_;
									count1 = count1_;
									count2 = count2_;
									fragOverlap1 = fragOverlap1_;
									fragOverlap2 = fragOverlap2_;
								}
							} // end of iterating over variable mods
						}
					}
				}
			}
			outMods1 = maxMods.Item1;
			outMods2 = maxMods.Item2;
			return c;
		}

		/// <summary>
		/// Creates all variable modification patterns with a fixed number of variable modifications
		/// Notes that this enumeration is not random
		/// </summary>
		private static IEnumerable<Tuple<PeptideModificationState, PeptideModificationState>>
			ApplyVariableModificationsFixedNumbers(string sequence1, string sequence2,
		    bool seq1IsProteinNterm, bool seq2IsProteinNterm, bool seq1IsProteinCterm, bool seq2IsProteinCterm, 
			IList<Modification2> modifications, IList<int> counts, out bool incomplete, int limit) {

			// Enumeration starts from one unmodified pair, with length 0 for a missing beta. Each
			// modification type is applied in turn with its exact count. Every pass is capped at
			// the larger of 1.5 × limit and 5000, so a limit of 100 caps at 5000 and a limit of
			// 4000 caps at 6000.
			incomplete = false;
			Tuple<PeptideModificationState, PeptideModificationState>[] mods = {
				new Tuple<PeptideModificationState, PeptideModificationState>(
					new PeptideModificationState(sequence1.Length), new PeptideModificationState(sequence2?.Length ?? 0))
			};
			for (int j = 0; j < modifications.Count; j++) {
				mods = ApplyVariableModificationFixedNumber(
					sequence1, sequence2 ?? "",
					seq1IsProteinNterm, seq2IsProteinNterm, seq1IsProteinCterm, seq2IsProteinCterm, 
					mods, modifications[j], counts[j],
					out bool incomplete_, Math.Max((int)(1.5 * limit), 5000));

				if (incomplete_) {
					incomplete = true;
				}
			}

			// If more placements than the limit remain, AndromedaScore.SubSample selects limit of
			// them and the result is marked incomplete.
			if (mods.Length > limit) {
				mods = mods.SubArray(AndromedaScore.SubSample(mods.Length, limit));
				incomplete = true;
			}

			return mods;
		}

		
		/// <summary>
		/// Modifies the given peptides with variable modifications
		/// </summary>
		private static Tuple<PeptideModificationState, PeptideModificationState>[]
			ApplyVariableModificationFixedNumber(string sequence1, string sequence2,
			bool seq1IsProteinNterm, bool seq2IsProteinNterm, bool seq1IsProteinCterm, bool seq2IsProteinCterm,
			IEnumerable<Tuple<PeptideModificationState, PeptideModificationState>> mods, Modification2 mod, int n, out bool incomplete, int limit) {

			// Every existing pair is expanded by the given modification and count. Expansion stops
			// once the list exceeds limit, so it can overshoot by the size of the last batch.
			var modMods = new List<Tuple<PeptideModificationState, PeptideModificationState>>();

			incomplete = false;

			foreach (Tuple<PeptideModificationState, PeptideModificationState> pms in mods) {

				var pmsApplied = ApplyVariableModificationFixedNumber(sequence1, sequence2, 
					seq1IsProteinNterm, seq2IsProteinNterm, seq1IsProteinCterm, seq2IsProteinCterm,
					pms, mod, n, out bool incomplete_);
				if (incomplete_) {
					incomplete = true;
				}
				modMods.AddRange(pmsApplied);
				if (modMods.Count > limit) {
					incomplete = true;
					break;
				}
			}

			return modMods.ToArray();
		}

		private static IEnumerable<Tuple<PeptideModificationState, PeptideModificationState>>
			ApplyVariableModificationFixedNumber(string sequence1, string sequence2,
			bool seq1IsProteinNterm, bool seq2IsProteinNterm, bool seq1IsProteinCterm, bool seq2IsProteinCterm,
			Tuple<PeptideModificationState, PeptideModificationState> pms, Modification2 mod, int n, out bool incomplete) {
			// For one pair, returns every way to add exactly n copies of the modification. n = 0
			// returns the pair unchanged. Terminal positions and residue positions are handled
			// separately below. Each returned pair is built from clones, so the input pair is
			// never changed.
			var position = mod.Position;
			incomplete = false;
			if (n == 0) {
				return new[] { pms };
			}

			PeptideModificationState peptide1 = pms.Item1;
			PeptideModificationState peptide2 = pms.Item2;

			// N-term
			if (position == ModificationPosition.AnyNterm ||
				position == ModificationPosition.ProteinNterm) {
				// For two N-terminal copies, both N-termini must be free (ushort.MaxValue), and
				// both receive the modification in a single pair.
				if (n == 2 && peptide1.NTermModification == ushort.MaxValue && peptide2.NTermModification == ushort.MaxValue) {
					PeptideModificationState peptide1Copy = peptide1.Clone();
					PeptideModificationState peptide2Copy = peptide2.Clone();
					peptide1Copy.NTermModification = mod.Index;
					peptide2Copy.NTermModification = mod.Index;
					return new[] { new Tuple<PeptideModificationState, PeptideModificationState>(peptide1Copy, peptide2Copy) };
				} else if (n == 1) {
					var pmss = new List<Tuple<PeptideModificationState, PeptideModificationState>>();

					if (peptide1.NTermModification == ushort.MaxValue) {
						if (!(position == ModificationPosition.ProteinNterm) || seq1IsProteinNterm) {

							PeptideModificationState peptide1Copy = peptide1.Clone();
							peptide1Copy.NTermModification = mod.Index;
							pmss.Add(new Tuple<PeptideModificationState, PeptideModificationState>(peptide1Copy, peptide2.Clone()));
						}
					}

					if (peptide2.NTermModification == ushort.MaxValue) {
						if (!(position == ModificationPosition.ProteinNterm) || seq2IsProteinNterm) {

							PeptideModificationState peptide2Copy = peptide2.Clone();
							peptide2Copy.NTermModification = mod.Index;
							pmss.Add(new Tuple<PeptideModificationState, PeptideModificationState>(peptide1.Clone(), peptide2Copy));
						}
					}

					return pmss.ToArray();
				}
			}

			// C-term
			if (position == ModificationPosition.AnyCterm ||
				position == ModificationPosition.ProteinCterm) {
				// The C-terminal handling mirrors the N-terminal one: two copies need both
				// C-termini free, one copy tries each free C-terminus, and ProteinCterm needs the
				// protein C-terminal flag.
				if (n == 2 && peptide1.CTermModification == ushort.MaxValue && peptide2.CTermModification == ushort.MaxValue) {
					PeptideModificationState peptide1Copy = peptide1.Clone();
					PeptideModificationState peptide2Copy = peptide2.Clone();
					peptide1Copy.CTermModification = mod.Index;
					peptide2Copy.CTermModification = mod.Index;
					return new[] { new Tuple<PeptideModificationState, PeptideModificationState>(peptide1Copy, peptide2Copy) };
				} else if (n == 1) {
					var pmss = new List<Tuple<PeptideModificationState, PeptideModificationState>>();

					if (peptide1.CTermModification == ushort.MaxValue) {
						if (!(position == ModificationPosition.ProteinCterm) || seq1IsProteinCterm) {

							PeptideModificationState peptide1Copy = peptide1.Clone();
							peptide1Copy.CTermModification = mod.Index;
							pmss.Add(new Tuple<PeptideModificationState, PeptideModificationState>(peptide1Copy, peptide2.Clone()));
						}
					}

					if (peptide2.CTermModification == ushort.MaxValue) {
						if (!(position == ModificationPosition.ProteinCterm) || seq2IsProteinCterm) {

							PeptideModificationState peptide2Copy = peptide2.Clone();
							peptide2Copy.CTermModification = mod.Index;
							pmss.Add(new Tuple<PeptideModificationState, PeptideModificationState>(peptide1.Clone(), peptide2Copy));
						}
					}

					return pmss.ToArray();
				}
				// A C-terminal modification with any other count has no valid placement and
				// returns an empty array, which removes this branch.
				return new Tuple<PeptideModificationState, PeptideModificationState>[0];
			}

			// Other modifications
			int[] ntermIndices = GetIndices(position, mod, sequence1, peptide1);
			int[] ctermIndices = GetIndices(position, mod, sequence2 ?? "", peptide2);

			// With fewer free sites than requested copies there is no placement, so this branch of
			// the enumeration is dropped.
			if (ntermIndices.Length + ctermIndices.Length < n) {
				return new Tuple<PeptideModificationState, PeptideModificationState>[0];
			}

			var mions = new List<Tuple<PeptideModificationState, PeptideModificationState>>();
			// The code chooses n of the a + b combined sites, capped at 10000 combinations. For
			// example, with a = 2 (sites 3 and 5), b = 1 (site 1) and n = 2, the combinations
			// {0,1}, {0,2}, {1,2} give ({3,5},{}), ({3},{1}) and ({5},{1}).
			int[][] combinations = NumUtils.GetCombinations(ntermIndices.Length + ctermIndices.Length, n, 10000, out bool incompleteCombinations);
			if (incompleteCombinations) {
				incomplete = true;
			}

			foreach (int[] combination in combinations) {

				Split(combination, out int[] nterm, out int[] cterm, ntermIndices.Length);

				int[] ntermModIndices = ArrayUtils.SubArray(ntermIndices, nterm);
				int[] ctermModIndices = ArrayUtils.SubArray(ctermIndices, cterm);
				PeptideModificationState modifiedPeptide1 = peptide1.Clone();
				foreach (int j in ntermModIndices) {
					modifiedPeptide1.SetModificationAt(j, mod.Index);
				}

				PeptideModificationState modifiedPeptide2 = peptide2.Clone();
				foreach (int j in ctermModIndices) {
					modifiedPeptide2.SetModificationAt(j, mod.Index);
				}
				mions.Add(new Tuple<PeptideModificationState, PeptideModificationState>(modifiedPeptide1, modifiedPeptide2));
			}

			return mions.ToArray();
		}

		/// <summary>
		/// Combined indices below len1 belong to the first list. The rest are shifted down by len1.
		/// For example, [1, 4] with len1 3 gives t1 [1] and t2 [1].
		/// </summary>
		private static void Split(IEnumerable<int> ints, out int[] t1, out int[] t2, int len1) {
			var t1s = new List<int>();
			var t2s = new List<int>();

			foreach (int x in ints) {
				if (x < len1) {
					t1s.Add(x);
				} else {
					t2s.Add(x - len1);
				}
			}

			t1 = t1s.ToArray();
			t2 = t2s.ToArray();
		}

		/// <summary>
		/// Indices with valid amino acids for the modification
		/// </summary>
		private static int[] GetIndices(ModificationPosition pos, Modification2 mod, string sequence,
			PeptideModificationState peptide) {
			// A position qualifies when its residue is one of the modification's amino acids and
			// it is still unmodified (ushort.MaxValue). NotNterm and NotTerm skip index 0, and
			// NotCterm and NotTerm stop before the last index. The set keeps each position only
			// once.
			var temp = new HashSet<int>();

			int i = 0;
			while (i < sequence.Length) {
				if ((pos == ModificationPosition.NotNterm || pos == ModificationPosition.NotTerm) && i == 0) {
				} else {
					if ((pos == ModificationPosition.NotCterm || pos == ModificationPosition.NotTerm) &&
						i == sequence.Length - 1) {
						break;
					}
					for (int j = 0; j < mod.AaCount; j++) {
						if (sequence[i] == mod.GetAaAt(j) && peptide.GetModificationAt(i) == ushort.MaxValue) {
							temp.Add(i);
						}
					}
				}
				i++;
			}

			return temp.ToArray();
		}

		private static unsafe double ScoreSearchEngine(ScoreArgs args, RankPredictionModel ipm,
			int nspec, double* specMasses, int* specTopx, bool* used,
			float* n, int nlen, float* k, int klen,
			float* n1, int nlen1, float* k1, int klen1,
			float* n2, int nlen2, float* k2, int klen2,
			string sequence1, string sequence2, PeptideModificationInfo fixedMods1, PeptideModificationInfo fixedMods2, int charge,
			PeptideModificationState varMods1, PeptideModificationState varMods2,
			FragmentationType fragType, bool hasNeutralLosses, double mass, double[] fixedMasses, char[] fixedMassesAas, Modification fixedNtermMod, Modification fixedCtermMod,
			bool[] bins, int nbins, double f, 
			LinkPatternResult linkPattern, double m1, double m2, 
			Dictionary<ushort, Modification2> specialMods,
			bool etdIncludeB, ICachedAndromedaScore cachedAndromedaScore, int[] topIntens, out double scoreP1, out double scoreP2, out int countP1, out int countP2, out int fragOverlap1, out int fragOverlap2, MsmsMassAnalyzer ma
			) {
			
			// The partner masses are added to the fragment masses first. Then the fragmentation
			// type selects the path: ETD tries every ETD series, EThcD and EtciD take the better
			// of the HCD-like and ETD scores, and all other types use the remaining path. Only the
			// remaining path can set fragment overlaps.
			DetermineFragMasses(linkPattern, m1, m2, out double[] ntermFragMass1, out double[] ctermFragMass1, 
				out double[] ntermFragMass2, out double[] ctermFragMass2);

			fragOverlap1 = int.MinValue;
			fragOverlap2 = int.MinValue;
			if (fragType is FragmentationTypeEtd) {
				return ScoreSearchEngineEtd(args, ipm, nspec, specMasses, specTopx, used, n, nlen, k, klen, n1,
					nlen1, k1, klen1, n2, nlen2, k2, klen2, sequence1, sequence2, fixedMods1, fixedMods2, charge, varMods1,
					varMods2, mass, fixedMasses, fixedMassesAas, fixedNtermMod, fixedCtermMod, bins, nbins, f, linkPattern.ntermFragInds1, linkPattern.ctermFragInds1,
					linkPattern.ntermFragInds2, linkPattern.ctermFragInds2, ntermFragMass1, ctermFragMass1, ntermFragMass2, ctermFragMass2, specialMods, etdIncludeB, cachedAndromedaScore,
					topIntens, out scoreP1, out scoreP2, out countP1, out countP2, ma);
			}
			else
			if (fragType is FragmentationTypeEthcd || fragType is FragmentationTypeEtcid) {
				return ScoreSearchEngineEthcd(args, ipm, nspec, specMasses, specTopx, used, n, nlen, k, klen, n1,
					nlen1, k1, klen1, n2, nlen2, k2, klen2, sequence1, sequence2, fixedMods1, fixedMods2, charge,
					varMods1, varMods2, hasNeutralLosses, mass, fixedMasses, fixedMassesAas, fixedNtermMod, fixedCtermMod, bins, nbins, f,
					linkPattern.ntermFragInds1, linkPattern.ctermFragInds1,
					linkPattern.ntermFragInds2, linkPattern.ctermFragInds2,
					ntermFragMass1, ctermFragMass1, ntermFragMass2, ctermFragMass2,  
					specialMods,
					etdIncludeB,
					cachedAndromedaScore,
					topIntens,
					out scoreP1, out scoreP2, out countP1, out countP2, ma);
			}
			return ScoreSearchEngineRemaining(args, ipm, nspec, specMasses, specTopx, used, n,
				nlen, k, klen, n1,
				nlen1, k1, klen1, n2, nlen2, k2, klen2, sequence1, sequence2, fixedMods1, fixedMods2, charge, 
				varMods1,
				varMods2, fragType, hasNeutralLosses, mass, fixedMasses, fixedMassesAas, fixedNtermMod, fixedCtermMod, bins, nbins, 
				f,
				linkPattern.ntermFragInds1,
				linkPattern.ctermFragInds1,
				linkPattern.ntermFragInds2,
				linkPattern.ctermFragInds2,
				ntermFragMass1, ctermFragMass1, ntermFragMass2, ctermFragMass2,
				specialMods, 
				cachedAndromedaScore, topIntens,
				out scoreP1, out scoreP2, out countP1, out countP2, out fragOverlap1, out fragOverlap2, ma);
		}

		public static void DetermineFragMasses(LinkPatternResult linkPattern, double m1, double m2, out double[] ntermFragMass1, out double[] ctermFragMass1, 
			out double[] ntermFragMass2, out double[] ctermFragMass2) {
			// The pattern's mass arrays are cloned because the same pattern is scored for many
			// modification placements with different partner masses. Adding in place would add the
			// masses up from one placement to the next. Missing beta arrays become empty arrays.
			ntermFragMass1 = (double[])linkPattern.ntermFragMass1.Clone();
			ctermFragMass1 = (double[])linkPattern.ctermFragMass1.Clone();
			ntermFragMass2 = linkPattern.ntermFragMass2 != null ? (double[])linkPattern.ntermFragMass2.Clone() : new double[0];
			ctermFragMass2 = linkPattern.ctermFragMass2 != null ? (double[])linkPattern.ctermFragMass2.Clone() : new double[0];

			// Fragments flagged in the P1 arrays carry the link, so they gain the partner's mass.
			// For example, ntermFragMass1 [100, 200] with flags [false, true] and m2 = 1500 become
			// [100, 1700].
			for (int i = 0; i < linkPattern.ntermFragP1.Length; i++) {
				if (linkPattern.ntermFragP1[i]) {
					ntermFragMass1[i] += m2;
				}
			}
			for (int i = 0; i < linkPattern.ctermFragP1.Length; i++) {
				if (linkPattern.ctermFragP1[i]) {
					ctermFragMass1[i] += m2;
				}
			}

			// Beta fragments flagged in the P2 arrays gain alpha's mass. The null checks let a
			// single-peptide pattern pass through unchanged.
			for (int i = 0; i < linkPattern.ntermFragP2?.Length; i++) {
				if (linkPattern.ntermFragP2 != null && linkPattern.ntermFragP2[i]) {
					ntermFragMass2[i] += m1;
				}
			}
			for (int i = 0; i < linkPattern.ctermFragP2?.Length; i++) {
				if (linkPattern.ctermFragP2 != null && linkPattern.ctermFragP2[i]) {
					ctermFragMass2[i] += m1;
				}
			}
		}

		private static unsafe double ScoreSearchEngineRemaining(ScoreArgs args, RankPredictionModel ipm, int nspec, double* specMasses, int* specTopx, bool* used,
			float* n, int nlen, float* k, int klen, float* n1,
			int nlen1, float* k1, int klen1, float* n2, int nlen2, float* k2, int klen2, string sequence1, string sequence2,
			PeptideModificationInfo fixedMods1, PeptideModificationInfo fixedMods2, int charge, PeptideModificationState varMods1, PeptideModificationState varMods2, FragmentationType fragType, bool hasNeutralLosses, double mass, double[] fixedMasses, char[] fixedMassesAas, Modification fixedNtermMod, Modification fixedCtermMod, bool[] bins, int nbins, double f,
			int[] ntermFragInds1, int[] ctermFragInds1, int[] ntermFragInds2, int[] ctermFragInds2, double[] ntermFragMass1, double[] ctermFragMass1, double[] ntermFragMass2, double[] ctermFragMass2,
			Dictionary<ushort, Modification2> specialMods, ICachedAndromedaScore cachedAndromedaScore, int[] topIntens, out double scoreP1, out double scoreP2, out int countP1, out int countP2, out int fragOverlap1, out int fragOverlap2, MsmsMassAnalyzer ma
			) {
			fragOverlap1 = int.MinValue;
			fragOverlap2 = int.MinValue;
			// For a pair, each peptide's query masses are scored separately with annotations,
			// which gives the per-peptide scores and counts. The merged list from Join gives the
			// combined score that is returned.
			if (sequence2 != null) {
				double[] querym1 = fragType.GetQueryMasses(args, ipm, sequence1, ntermFragInds1,
					ctermFragInds1, ntermFragMass1, ctermFragMass1, fixedMods1,
					varMods1, fragType, charge, false, false, false, fixedMasses, fixedMassesAas, fixedNtermMod, fixedCtermMod, specialMods, out PeakAnnotation[] annot_, out short[] dep1_, out short[] ranks1_, out _, out _, ma);
				double[] querym2 = fragType.GetQueryMasses(args, ipm, sequence2, ntermFragInds2,
					ctermFragInds2, ntermFragMass2, ctermFragMass2, fixedMods2,
					varMods2, fragType, charge, false, false, false, fixedMasses, fixedMassesAas, fixedNtermMod, fixedCtermMod, specialMods, out PeakAnnotation[] annot2_, out short[] dep2_, out short[] ranks2_, out _, out _, ma);

				int[] binIndsCross1 = MassListValue.CalcBinInds(args, querym1, querym1.Length, f);
				int[] binIndsCross2 = MassListValue.CalcBinInds(args, querym2, querym2.Length, f);

				var annotations1 = new HashSet<AndromedaAnnotation>();
				var annotations2 = new HashSet<AndromedaAnnotation>();
				double score1 = AndromedaScore.ScoreQSearchEngineMCross(args, querym1.Length, querym1, dep1_, ranks1_, nspec, specMasses, specTopx, used,
					n1, nlen1, k1, klen1, mass, bins, nbins, binIndsCross1, cachedAndromedaScore, topIntens, out int count1, annot_, annotations1);
				double score2 = AndromedaScore.ScoreQSearchEngineMCross(args, querym2.Length, querym2, dep2_, ranks2_, nspec, specMasses, specTopx, used, n2,
					nlen2, k2, klen2, mass, bins, nbins, binIndsCross2, cachedAndromedaScore, topIntens, out int count2, annot2_, annotations2);

				int massesLen = Join(
					querym1, dep1_, ranks1_, querym1.Length,
					querym2, dep2_, ranks2_, querym2.Length,
					out double[] masses3, out short[] dependent, out short[] ranks);
				int[] binsInds =
					MassListValue.CalcBinInds(args, masses3, massesLen, f);
				double score = AndromedaScore.ScoreQSearchEngineM(args, massesLen, masses3, dependent, ranks, nspec, specMasses, specTopx,
					used, n, nlen, k, klen, mass, bins, nbins, binsInds, cachedAndromedaScore, topIntens, out int countP);
				// Without neutral losses, the first scores are final, and the fragment overlaps
				// are computed from the annotations gathered while scoring.
				if (!hasNeutralLosses) {
					scoreP1 = score1;
					scoreP2 = score2;
					countP1 = count1;
					countP2 = count2;
					fragOverlap1 = CalcFragmentOverlap(annotations1, sequence1.Length);
					fragOverlap2 = CalcFragmentOverlap(annotations2, sequence2.Length);
					return score;
				}
				// With neutral losses, two more query variants are built from the flags (false,
				// true, false) and (false, true, true). Each variant is joined and scored like the
				// first.
				int massesLen1 = fragType.GetQueryMassesNoAnnot(args, ipm, sequence1, ntermFragInds1, ctermFragInds1, ntermFragMass1, ctermFragMass1,
															 fixedMods1, varMods1, fragType, charge, false, true, false, fixedMasses,
															 fixedMassesAas, fixedNtermMod, fixedCtermMod, specialMods, out querym1, out dep1_, out ranks1_, out _, out _, ma);
				int massesLen2 = fragType.GetQueryMassesNoAnnot(args, ipm, sequence2, ntermFragInds2, ctermFragInds2, ntermFragMass2, ctermFragMass2,
															 fixedMods2, varMods2, fragType, charge, false, true, false, fixedMasses,
															 fixedMassesAas, fixedNtermMod, fixedCtermMod, specialMods, out querym2, out dep2_, out ranks2_, out _, out _, ma);

				massesLen = Join(
					querym1, dep1_, ranks1_, massesLen1,
					querym2, dep2_, ranks2_, massesLen2,
					out masses3, out dependent, out ranks);
				binsInds = MassListValue.CalcBinInds(args, masses3, massesLen, f);
				int[] binsInds1 =
					MassListValue.CalcBinInds(args, querym1, massesLen1, f);
				int[] binsInds2 =
					MassListValue.CalcBinInds(args, querym2, massesLen2, f);
				double score1r = AndromedaScore.ScoreQSearchEngineM(args, massesLen1, querym1, dep1_, ranks1_, nspec, specMasses, specTopx, used,
					n1, nlen1, k1, klen1, mass, bins, nbins, binsInds1, cachedAndromedaScore, topIntens, out int countN1);
				double score2r = AndromedaScore.ScoreQSearchEngineM(args, massesLen2, querym2, dep2_, ranks2_, nspec, specMasses, specTopx, used, n2,
					nlen2, k2, klen2, mass, bins, nbins, binsInds2, cachedAndromedaScore, topIntens, out int countN2);
				double score_ = AndromedaScore.ScoreQSearchEngineM(args, massesLen, masses3, dependent, ranks, nspec, specMasses, specTopx, used, n,
					nlen, k, klen, mass, bins, nbins, binsInds, cachedAndromedaScore, topIntens, out _);

				massesLen1 = fragType.GetQueryMassesNoAnnot(args, ipm, sequence1, ntermFragInds1, ctermFragInds1, ntermFragMass1, ctermFragMass1, fixedMods1, varMods1, fragType, charge, false, true, true, fixedMasses,
															 fixedMassesAas, fixedNtermMod, fixedCtermMod, specialMods, out querym1, out dep1_, out ranks1_, out _, out _, ma);
				massesLen2 = fragType.GetQueryMassesNoAnnot(args, ipm, sequence2, ntermFragInds2, ctermFragInds2, ntermFragMass2, ctermFragMass2, fixedMods2, varMods2, fragType, charge, false, true, true, fixedMasses,
															 fixedMassesAas, fixedNtermMod, fixedCtermMod, specialMods, out querym2, out dep2_, out ranks2_, out _, out _, ma);

				massesLen = Join(
					querym1, dep1_, ranks1_, massesLen1,
					querym2, dep2_, ranks2_, massesLen2,
					out masses3, out dependent, out ranks);
				binsInds = MassListValue.CalcBinInds(args, masses3, massesLen, f);
				binsInds1 =
					MassListValue.CalcBinInds(args, querym1, massesLen1, f);
				binsInds2 =
					MassListValue.CalcBinInds(args, querym2, massesLen2, f);
				double score1r2 = AndromedaScore.ScoreQSearchEngineM(args, massesLen1, querym1, dep1_, ranks1_, nspec, specMasses, specTopx, used,
					n1, nlen1, k1, klen1, mass, bins, nbins, binsInds1, cachedAndromedaScore, topIntens, out int countNN1);
				double score2r2 = AndromedaScore.ScoreQSearchEngineM(args, massesLen2, querym2, dep2_, ranks2_, nspec, specMasses, specTopx, used, n2,
					nlen2, k2, klen2, mass, bins, nbins, binsInds2, cachedAndromedaScore, topIntens, out int countNN2);
				double scoreR = AndromedaScore.ScoreQSearchEngineM(args, massesLen, masses3, dependent, ranks, nspec, specMasses, specTopx, used, n,
					nlen, k, klen, mass, bins, nbins, binsInds, cachedAndromedaScore, topIntens, out _);

				// The variant with the highest combined score supplies the per-peptide scores and
				// counts. Ties are settled in the order first, then second, then third. Overlaps
				// are not computed on this path and stay at int.MinValue.
				if (score >= score_ && score >= scoreR) {
					scoreP1 = score1;
					scoreP2 = score2;
					countP1 = count1;
					countP2 = count2;
					return score;
				}
				if (score_ >= scoreR && score_ >= score) {
					scoreP1 = score1r;
					scoreP2 = score2r;
					countP1 = countN1;
					countP2 = countN2;
					return score_;
				}
				scoreP1 = score1r2;
				scoreP2 = score2r2;
				countP1 = countNN1;
				countP2 = countNN2;
				return scoreR;
			}
			// For a single peptide only the first peptide's masses are scored. NaN per-peptide
			// scores and a count of −1 for the second peptide mark that there is no pair split.
			double[] querym = fragType.GetQueryMasses(args, ipm, sequence1, ntermFragInds1, ctermFragInds1, ntermFragMass1, ctermFragMass1, fixedMods1, varMods1, fragType, charge, false, false, false,
					fixedMasses, fixedMassesAas, fixedNtermMod, fixedCtermMod, specialMods, out PeakAnnotation[] annot, out short[] dep1, out short[] ranks1, out _, out _, ma);
			int[] binInds = MassListValue.CalcBinInds(args, querym, querym.Length, f);

			var annotations = new HashSet<AndromedaAnnotation>();
			double scorex = AndromedaScore.ScoreQSearchEngineMCross(args, querym.Length, querym, dep1, ranks1, nspec, specMasses, specTopx, used, n1, nlen1, k1, klen1,
				mass, bins, nbins, binInds, cachedAndromedaScore, topIntens, out int count, annot, annotations);

			if (!hasNeutralLosses) {
				scoreP1 = double.NaN;
				scoreP2 = double.NaN;
				countP1 = count;
				countP2 = -1;
				fragOverlap1 = CalcFragmentOverlap(annotations, sequence1.Length);
				return scorex;
			}

			// The same two neutral-loss variants are tried for a single peptide, and the best of
			// the three scores is returned with its count.
			int massesLen_ = fragType.GetQueryMassesNoAnnot(args, ipm, sequence1, ntermFragInds1, ctermFragInds1, ntermFragMass1, ctermFragMass1, fixedMods1, varMods1, fragType, charge, false, true, false, fixedMasses, fixedMassesAas, fixedNtermMod, fixedCtermMod, specialMods, out querym, out dep1, out ranks1, out _, out _, ma);
			binInds = MassListValue.CalcBinInds(args, querym, massesLen_, f);

			double scoreX4 = AndromedaScore.ScoreQSearchEngineM(args, massesLen_, querym,
				dep1, ranks1, nspec, specMasses, specTopx, used, n1, nlen1, k1, klen1,
				mass, bins, nbins, binInds, cachedAndromedaScore, topIntens, out int countN);

			massesLen_ = fragType.GetQueryMassesNoAnnot(args, ipm, sequence1, ntermFragInds1, ctermFragInds1, ntermFragMass1, ctermFragMass1, fixedMods1, varMods1, fragType, charge, false, true, true, fixedMasses, fixedMassesAas, fixedNtermMod, fixedCtermMod, specialMods, out querym, out dep1, out ranks1, out _, out _, ma);
			binInds = MassListValue.CalcBinInds(args, querym, massesLen_, f);
			double scoreXX = AndromedaScore.ScoreQSearchEngineM(args, massesLen_, querym, dep1, ranks1, nspec, specMasses, specTopx, used, n1,
				nlen1, k1, klen1, mass, bins, nbins, binInds, cachedAndromedaScore, topIntens, out int countNN);
			if (scorex >= scoreX4 && scorex >= scoreXX) {
				scoreP1 = double.NaN;
				scoreP2 = double.NaN;
				countP1 = count;
				countP2 = -1;
				return scorex;
			}
			if (scoreX4 >= scoreXX && scoreX4 >= scorex) {
				scoreP1 = double.NaN;
				scoreP2 = double.NaN;
				countP1 = countN;
				countP2 = -1;
				return scoreX4;
			}
			scoreP1 = double.NaN;
			scoreP2 = double.NaN;
			countP1 = countNN;
			countP2 = -1;
			return scoreXX;
		}

		/// <summary>
		/// Marks each cleavage site covered by an a or b ion (N-terminal) and by a y ion
		/// (C-terminal), with annotation index k stored at k − 1. An empty annotation set returns 0
		/// before any arrays are allocated.
		/// </summary>
		internal static int CalcFragmentOverlap(ISet<AndromedaAnnotation> annotations, int len) {
			int count = 0;
			if (annotations.Count == 0) {
				return count;
			}
			var iona = new bool[len - 1];
			var ionc = new bool[len - 1];
			foreach (AndromedaAnnotation annot in annotations) {
				var type = annot.Type;
				switch (type) {
					case AndromedaAnnotationType.B:
					case AndromedaAnnotationType.A:
						iona[annot.Index - 1] = true;
						break;
					case AndromedaAnnotationType.Y:
						ionc[annot.Index - 1] = true;
						break;
					default:
						continue;
				}
			}

			// For each N-terminal site i, every C-terminal site from len − i − 2 onward is
			// counted. Example with len 5: b2 marks iona[1], and y3 and y4 mark ionc[2] and
			// ionc[3]. For i = 1 the scan starts at 2, so the count is 2.
			for (int i = 0; i < iona.Length; i++) {
				if (iona[i]) {
					for (int j = len - i - 2; j < iona.Length; j++) {
						if (ionc[j]) {
							count++;
						}
					}
				}
			}

			return count;
		}

		private static int Join(
			double[] masses1, short[] dependent1, short[] ranks1, int massesLen1,
			double[] masses2, short[] dependent2, short[] ranks2, int massesLen2,
			out double[] masses, out short[] dependent, out short[] ranks) {
			// The ranks output is always null. Both mass and dependent arrays are first trimmed to
			// their stated lengths. Masses of peptide 2 that lie within tolerance of a peptide-1
			// mass are then resolved so that each shared peak is kept only once.
			ranks = null;
			masses1 = masses1.SubArray(massesLen1);
			dependent1 = dependent1.SubArray(massesLen1);
			masses2 = masses2.SubArray(massesLen2);
			dependent2 = dependent2.SubArray(massesLen2);

			GetMatches(masses1, masses2, out int[] m1_, out int[] m2_);

			// With no shared masses, the lists are simply concatenated. Peptide 2's dependent
			// indices are not shifted on this path.
			if (m1_.Length == 0) {
				masses = ArrayUtils.Concat(masses1, masses2);
				dependent = ArrayUtils.Concat(dependent1, dependent2);
				return masses.Length;
			}

			// Matches are split into pairs where both ions are independent and pairs where at
			// least one is a dependent ion. A dependent value of 0 or more is the index of the ion
			// it depends on.
			SplitType(m1_, m2_, dependent1, dependent2, out int[] onlyIndependent, out int[] others);
			Dictionary<short, HashSet<short>> joined1 = CreateDependentMap(dependent1);
			Dictionary<short, HashSet<short>> joined2 = CreateDependentMap(dependent2);

			var indWeDo1 = new HashSet<int>();
			var indWeDo2 = new HashSet<int>();
			// For two independent matching ions, peptide 2's copy is dropped unless only peptide
			// 2's ion has dependents, in which case peptide 1's copy is dropped. When both have
			// dependents, peptide 2's ion and all of its dependents are dropped.
			foreach (int j in onlyIndependent) {
				short ind1 = (short)m1_[j];
				short ind2 = (short)m2_[j];
				bool a = joined1.ContainsKey(ind1);
				bool b = joined2.ContainsKey(ind2);
				if (a & b) {
					indWeDo2.Add(ind2);
					foreach (short deps in joined2[ind2]) {
						indWeDo2.Add(deps);
					}
				} else if (a) {
                    indWeDo2.Add(ind2);
				} else if (b) {
					indWeDo1.Add(ind1);
				} else {
					indWeDo2.Add(ind2);		// same mass
				}
			}

			// Matches involving dependent ions are skipped if either side is already dropped. When
			// both are dependent or only peptide 2's is, peptide 2's copy is dropped. When only
			// peptide 1's is dependent, peptide 1's copy is dropped.
			foreach (int j in others) {
				short ind1 = (short)m1_[j];
				short ind2 = (short)m2_[j];
				if (indWeDo1.Contains(ind1) || indWeDo2.Contains(ind2)) {
					continue;
				}
				bool a = dependent1[ind1] >= 0;
				bool b = dependent2[ind2] >= 0;
				if (a & b) {
					indWeDo2.Add(ind2);
				} else if (a) {
					indWeDo1.Add(ind1);
				} else if (b) {
					indWeDo2.Add(ind2);
				}
			}


			if (indWeDo1.Count == 0 && indWeDo2.Count == 0) {
				masses = ArrayUtils.Concat(masses1, masses2);
				dependent = ArrayUtils.Concat(dependent1, dependent2);
				return masses.Length;
			}

			// Dropped indices are removed, and the surviving dependent pointers are renumbered
			// through an inverse map. For example, with five masses and index 2 dropped, the kept
			// indices are [0,1,3,4], so a pointer to 3 becomes 2.
			if (indWeDo1.Count > 0) {
				int[] inds1 = indWeDo1.Complement(masses1.Length);
				Dictionary<int, int> inverse1 = inds1.InverseMap();
				masses1 = masses1.SubArray(inds1);
				dependent1 = dependent1.SubArray(inds1);
				for (int i = 0; i < dependent1.Length; i++) {
					if (dependent1[i] >= 0) {
						dependent1[i] = (short)inverse1[dependent1[i]];
					}
				}
			}
			if (indWeDo2.Count > 0) {
				int[] inds2 = indWeDo2.Complement(masses2.Length);
				Dictionary<int, int> inverse2 = inds2.InverseMap();
				masses2 = masses2.SubArray(inds2);
				dependent2 = dependent2.SubArray(inds2);
				for (int i = 0; i < dependent2.Length; i++) {
					if (dependent2[i] >= 0) {
						dependent2[i] = (short)inverse2[dependent2[i]];
					}
				}
			}



			// After concatenation peptide 2's entries sit behind peptide 1's, so its dependent
			// pointers are shifted by peptide 1's length. With 10 peptide-1 entries, a pointer to
			// 3 becomes 13.
			for (int i = 0; i < dependent2.Length; i++) {
				if (dependent2[i] >= 0) {
					dependent2[i] += (short)dependent1.Length;
				}
			}

			masses = ArrayUtils.Concat(masses1, masses2);
			dependent = ArrayUtils.Concat(dependent1, dependent2);
			return masses.Length;
		}

		internal static Dictionary<short, HashSet<short>> CreateDependentMap(short[] dependent) {
			// Maps each parent index to the set of indices that depend on it. For example,
			// dependent [−1, 0, 0, −1, 3] gives {0: {1, 2}, 3: {4}}.
			var joined = new Dictionary<short, HashSet<short>>();
			for (short i = 0; i < dependent.Length; i++) {
				if (dependent[i] >= 0) {
					if (!joined.ContainsKey(dependent[i])) {
						joined.Add(dependent[i], new HashSet<short>());
					}
					joined[dependent[i]].Add(i);
				}
			}

			return joined;
		}

		/// <summary>
		/// The returned indices refer to positions in the match arrays, not to mass indices. A
		/// match counts as independent only when both ions have negative dependent values.
		/// </summary>
		internal static void SplitType(int[] m1, int[] m2, short[] dependent1, short[] dependent2, out int[] onlyIndependent, out int[] others) {
			var onlyIndepList = new List<int>();
			var othersList = new List<int>();
			for (int i = 0; i < m1.Length; i++) {
				short d1 = dependent1[m1[i]];
				short d2 = dependent2[m2[i]];
				if (d1 < 0 && d2 < 0) {
					onlyIndepList.Add(i);
				} else {
					othersList.Add(i);
				}
			}

			onlyIndependent = onlyIndepList.ToArray();
			others = othersList.ToArray();
		}

		public static void GetMatches(IList<double> masses1, IList<double> masses2, out int[] matchedInd1, out int[] matchedInd2) {
			// masses2 is sorted once so that ClosestIndex can find the nearest candidate for each
			// peptide-1 mass. The matched index is then mapped back to masses2's original order.
			// One peptide-2 mass may match several peptide-1 masses.
			int[] ord2 = ArrayUtils.Order(masses2);
			double[] masses2_ = ArrayUtils.SubArray(masses2, ord2);
			var indices1 = new List<int>();
			var indices2 = new List<int>();
			for (int i = 0; i < masses1.Count; i++) {
				double mass1 = masses1[i];
				// A negative closest index, which an empty list gives, means no candidate, and
				// that mass is skipped.
				int matchedIndex = masses2_.ClosestIndex(mass1);
				if (matchedIndex < 0) {
					continue;
				}

				double mass2 = masses2_[matchedIndex];
				if (Match(mass1, mass2)) {
					indices1.Add(i);
					indices2.Add(ord2[matchedIndex]);
				}
			}

			if (indices1.Count == 0) {
				matchedInd1 = new int[0];
				matchedInd2 = new int[0];
				return;
			}

			matchedInd1 = indices1.ToArray();
			matchedInd2 = indices2.ToArray();
		}
		

		/// <summary>
		/// Two masses match when their absolute difference is strictly below 0.001, in the lists'
		/// own mass unit.
		/// </summary>
		private static bool Match(double m1, double m2) {
			return Math.Abs(m1 - m2) < 0.001;
		}

		internal static int[] GetValids2(IList<double> masses1, IList<short> dependent1, int massesLen1,
			IList<double> masses2, IList<short> dependent2, int massesLen2) {
			// indepMasses collects the masses of list-1 entries whose dependent value is
			// non-negative. Independent list-2 entries whose mass is not in that set by exact
			// equality are kept. List-2 dependents are then kept when their parent was kept, and
			// the kept indices are returned sorted.
			var indepMasses = new HashSet<double>();
			for (int i = 0; i < massesLen1; i++) {
				if (dependent1[i] >= 0) {
					indepMasses.Add(masses1[i]);
				}
			}

			var indices = new HashSet<int>();
			for (int i = 0; i < massesLen2; i++) {
				if (dependent2[i] < 0) {
					if (!indepMasses.Contains(masses2[i])) {
						indices.Add(i);
					}
				}
			}

			for (int i = 0; i < massesLen2; i++) {
				if (dependent2[i] >= 0) {
					if (indices.Contains(dependent2[i])) {
						indices.Add(i);
					}
				}
			}

			int[] arr = indices.ToArray();
			Array.Sort(arr);
			return arr;
		}

		private static unsafe double ScoreSearchEngineEtd(ScoreArgs args, RankPredictionModel ipm, 
			int nspec, double* specMasses, int* specTopx, bool* used, 
			float* n, int nlen, float* k, int klen,
			float* n1, int nlen1, float* k1, int klen1,
			float* n2, int nlen2, float* k2, int klen2, string sequence1, string sequence2,
			PeptideModificationInfo fixedMods1, PeptideModificationInfo fixedMods2, int charge, PeptideModificationState varMods1, PeptideModificationState varMods2, double mass, double[] fixedMasses,
			char[] fixedMassesAas, Modification fixedNtermMod, Modification fixedCtermMod, bool[] bins, int nbins, double f,
			int[] ntermFragInds1, int[] ctermFragInds1, int[] ntermFragInds2,
			int[] ctermFragInds2, double[] ntermFragMass1, double[] ctermFragMass1, double[] ntermFragMass2, double[] ctermFragMass2,
			Dictionary<ushort, Modification2> specialMods, bool etdIncludeB, ICachedAndromedaScore cachedAndromedaScore, int[] topIntens, out double scoreP1, out double scoreP2, 
			out int countP1, out int countP2, MsmsMassAnalyzer ma
			) {
			// One score is computed for each ETD series type, and the number of types depends on
			// etdIncludeB. The series with the highest combined score supplies the per-peptide
			// scores and counts.
			var scores = new double[AndromedaScore.GetEtdSeriesTypeCount(etdIncludeB)];
			var scoresP1 = new double[AndromedaScore.GetEtdSeriesTypeCount(etdIncludeB)];
			var scoresP2 = new double[AndromedaScore.GetEtdSeriesTypeCount(etdIncludeB)];

			var countP1s = new int[AndromedaScore.GetEtdSeriesTypeCount(etdIncludeB)];
			var countP2s = new int[AndromedaScore.GetEtdSeriesTypeCount(etdIncludeB)];
			for (int i = 0; i < scores.Length; i++) {
				scores[i] = ScoreSearchEngineEtd(args, ipm, nspec, specMasses, specTopx, used, n, nlen, k, klen, n1,
					nlen1, k1, klen1, n2, nlen2, k2, klen2, sequence1, sequence2, fixedMods1, fixedMods2, charge, varMods1,
					varMods2, mass, fixedMasses, fixedMassesAas, fixedNtermMod, fixedCtermMod, bins, nbins, f, 
					AndromedaScore.GetEtdSeriesTypeAt(etdIncludeB, i), ntermFragInds1, ctermFragInds1, ntermFragInds2,
					ctermFragInds2, ntermFragMass1, ctermFragMass1, ntermFragMass2, ctermFragMass2, specialMods, cachedAndromedaScore, topIntens,
					out scoresP1[i], out scoresP2[i], out countP1s[i], out countP2s[i], ma);
			}

			int ind = scores.MaxInd();
			scoreP1 = scoresP1[ind];
			scoreP2 = scoresP2[ind];
			countP1 = countP1s[ind];
			countP2 = countP2s[ind];
			return scores[ind];
		}

		private static unsafe double ScoreSearchEngineEtd(ScoreArgs args, RankPredictionModel ipm, int nspec, double* specMasses, int* specTopx, bool* used,
			float* n, int nlen, float* k, int klen, float* n1,
			int nlen1, float* k1, int klen1, float* n2, int nlen2, float* k2, int klen2, string sequence1, string sequence2,
			PeptideModificationInfo fixedMods1, PeptideModificationInfo fixedMods2, int charge, PeptideModificationState varMods1,
			PeptideModificationState varMods2, double mass, double[] fixedMasses, char[] fixedMassesAas, Modification fixedNtermMod, Modification fixedCtermMod, bool[] bins, int nbins,
			double f, EtdSeriesType type, int[] ntermFragInds1, int[] ctermFragInds1,
			int[] ntermFragInds2, int[] ctermFragInds2, double[] ntermFragMass1, double[] ctermFragMass1, double[] ntermFragMass2,
			double[] ctermFragMass2, Dictionary<ushort, Modification2> specialMods, ICachedAndromedaScore cachedAndromedaScore, int[] topIntens
			, out double scoreP1, out double scoreP2, out int count1, out int count2, MsmsMassAnalyzer ma
			) {


			// For one series, each peptide's ETD query masses are built and scored separately,
			// then merged through Join and scored together. Only the merged score is returned,
			// while the separate scores go out as per-peptide values.
			int massesLen1 = MsLib.Fragment.FragmentationTypeEtd.GetQueryMassesNoAnnot(args, ipm, sequence1, ntermFragInds1, ctermFragInds1, ntermFragMass1, ctermFragMass1, fixedMods1,
						varMods1, FragmentationType.etd, charge, out double[] querym1, out short[] dep1_, out short[] ranks1_, false, out short[] ranks_, out _,
						false, false, fixedMasses, fixedMassesAas, fixedNtermMod, fixedCtermMod, type, specialMods, ma);
			int massesLen2 = MsLib.Fragment.FragmentationTypeEtd.GetQueryMassesNoAnnot(args, ipm, sequence2, ntermFragInds2, ctermFragInds2, ntermFragMass2, ctermFragMass2, fixedMods2,
						varMods2, FragmentationType.etd, charge, out double[] querym2, out short[] dep2_, out short[] ranks2_, false, out _, out _,
						false, false, fixedMasses, fixedMassesAas, fixedNtermMod, fixedCtermMod, type, specialMods, ma);

			int massesLen = Join(querym1, dep1_, ranks1_, massesLen1, querym2, dep2_, ranks2_, massesLen2, out double[] masses, out short[] dependent, out short[] ranks);
			int[] binsInds = MassListValue.CalcBinInds(args, masses, massesLen, f);
			int[] binsInds1 = MassListValue.CalcBinInds(args, querym1, massesLen1, f);
			int[] binsInds2 = MassListValue.CalcBinInds(args, querym2, massesLen2, f);

			double score1 = AndromedaScore.ScoreQSearchEngineM(args, massesLen1, querym1, dep1_, ranks1_, nspec, specMasses, specTopx, used,
				n1, nlen1, k1, klen1, mass, bins, nbins, binsInds1, cachedAndromedaScore, topIntens, out count1);
			double score2 = AndromedaScore.ScoreQSearchEngineM(args, massesLen2, querym2, dep2_, ranks2_, nspec, specMasses, specTopx, used, n2, nlen2,
				k2, klen2, mass, bins, nbins, binsInds2, cachedAndromedaScore, topIntens, out count2);
			scoreP1 = score1;
			scoreP2 = score2;
			double score = AndromedaScore.ScoreQSearchEngineM(args, massesLen, masses, dependent, ranks, nspec, specMasses, specTopx, used,
				n, nlen, k, klen, mass, bins, nbins, binsInds, cachedAndromedaScore, topIntens, out _);
			return score;
		}

		private static unsafe double ScoreSearchEngineEthcd(ScoreArgs args, RankPredictionModel ipm, int nspec, double* specMasses, int* specTopx, bool* used,
			float* n, int nlen, float* k, int klen, float* n1,
			int nlen1, float* k1, int klen1, float* n2, int nlen2, float* k2, int klen2, string sequence1, string sequence2,
			PeptideModificationInfo fixedMods1, PeptideModificationInfo fixedMods2, int charge, PeptideModificationState varMods1, PeptideModificationState varMods2, bool hasNeutralLosses,  double mass,
			double[] fixedMasses, char[] fixedMassesAas, Modification fixedNtermMod, Modification fixedCtermMod, bool[] bins, int nbins, double f,
			int[] ntermFragInds1, int[] ctermFragInds1,
			int[] ntermFragInds2, int[] ctermFragInds2, double[] ntermFragMass1, double[] ctermFragMass1, double[] ntermFragMass2, double[] ctermFragMass2,
			Dictionary<ushort, Modification2> specialMods,
			bool etdIncludeB,
			ICachedAndromedaScore cachedAndromedaScore,
			int[] topIntens,
			out double scoreP1, out double scoreP2, out int countP1, out int countP2, MsmsMassAnalyzer ma) {

			// The HCD-like path runs with FragmentationType.hcd and writes its per-peptide values
			// straight into the outputs. The ETD path writes into temporaries. The ETD values
			// replace the outputs only when the HCD-like score is not strictly higher, so a tie
			// goes to ETD.
			double e1 = ScoreSearchEngineRemaining(args, ipm, nspec, specMasses, specTopx, used, n, nlen, k, klen, n1,
				nlen1, k1, klen1, n2, nlen2, k2, klen2, sequence1, sequence2, fixedMods1, fixedMods2, charge,
				varMods1, varMods2, FragmentationType.hcd, hasNeutralLosses, mass,
				fixedMasses, fixedMassesAas, fixedNtermMod, fixedCtermMod, bins, nbins, f, ntermFragInds1, ctermFragInds1,
				ntermFragInds2, ctermFragInds2, ntermFragMass1, ctermFragMass1, ntermFragMass2, ctermFragMass2, specialMods, cachedAndromedaScore, topIntens,
				out scoreP1, out scoreP2, out countP1, out countP2, out _, out _, ma);
			double scoreP1x, scoreP2x;
			int countP1x, countP2x;
			double e2 = ScoreSearchEngineEtd(args, ipm, nspec, specMasses, specTopx, used, n, nlen, k, klen, n1,
				nlen1, k1, klen1, n2, nlen2, k2, klen2, sequence1, sequence2, fixedMods1, fixedMods2, charge,
				varMods1, varMods2, mass, fixedMasses, fixedMassesAas, fixedNtermMod, fixedCtermMod, bins, nbins, f, ntermFragInds1, ctermFragInds1,
				ntermFragInds2, ctermFragInds2, ntermFragMass1, ctermFragMass1, ntermFragMass2, ctermFragMass2, specialMods, etdIncludeB, cachedAndromedaScore, topIntens,
				out scoreP1x, out scoreP2x, out countP1x, out countP2x, ma);

			if (e1 > e2) {
				return e1;
			}
			scoreP1 = scoreP1x;
			scoreP2 = scoreP2x;
			countP1 = countP1x;
			countP2 = countP2x;
			return e2;
		}

		/// <summary>
		/// Calculates the possible link patterns, 
		/// independent of mass and sequence.
		/// 
		/// Don't include protein N and C terminus
		/// as link patterns
		/// </summary>
		public static LinkPatternResult[] GetAllLinkPatterns(IList<bool> seq1, IList<bool> seq2, int unsatCount, int satCount, bool isDipeptide, MsCleavableSymmetry mscls, bool isMs3Cleavable) {
			// Link patterns are enumerated over compact site numbers 0..k−1, which depend only on
			// the site counts and can therefore be cached. They are then mapped back to real
			// positions. For example, sites [F,T,F,T,F] give inds1 [1, 3], so compact site 1
			// stands for position 3.
			var inds1 = seq1.IndicesOf(true); // cacheable
			var inds2 = seq2.IndicesOf(true); // cacheable
			LinkPatternResult[] res = GetAllLinkPatterns(inds1.Length, inds2.Length, unsatCount, satCount, isDipeptide, mscls, isMs3Cleavable);
			if (isMs3Cleavable) {
				return TransformBackMs3Cleavable(res, inds1, mscls);
			} else {
				return TransformBack(res, inds1, inds2, mscls);
			}
		}


		/// <summary>
		/// Each cached pattern is mapped to real positions through both peptides' site lists. The
		/// MS3-cleavable variant below uses only peptide 1's list.
		/// </summary>
		private static LinkPatternResult[] TransformBack(IList<LinkPatternResult> x, int[] inds1, int[] inds2, MsCleavableSymmetry mscls) {
			var result = new LinkPatternResult[x.Count];
			for (int i = 0; i < result.Length; i++) {
				result[i] = x[i].TransformBack(inds1, inds2, mscls);
			}

			return result;
		}

		private static LinkPatternResult[] TransformBackMs3Cleavable(IList<LinkPatternResult> x, int[] inds1, MsCleavableSymmetry mscls) {
			var result = new LinkPatternResult[x.Count];
			for (int i = 0; i < result.Length; i++) {
				result[i] = x[i].TransformBackMs3Cleavable(inds1, mscls);
			}

			return result;
		}

		private static LinkPatternResult[] GetAllLinkPatterns(int sum1, int sum2, int unsatCount, int satCount, bool isDipeptide, MsCleavableSymmetry mscls, bool isMs3Cleavable) {
			// Patterns depend only on the key's values, so results are computed once and
			// shared between threads. The lock covers both the lookup and the insert, because
			// Dictionary is not safe for concurrent writers.
			lock (locker) {
				// The key holds sum1, sum2, unsatCount, satCount, isDipeptide, mscls and
				// isMs3Cleavable. Callers with equal values for these receive the same cached array.
				var t = new Tuple<int, int, int, int, bool, MsCleavableSymmetry, bool>(sum1, sum2, unsatCount, satCount, isDipeptide, mscls, isMs3Cleavable);
				if (!linkPatternCache.ContainsKey(t)) {
					var x = GetAllLinkPatternsImpl(sum1, sum2, unsatCount, satCount, isDipeptide, mscls, isMs3Cleavable);
					linkPatternCache.Add(t, x);
					return x;
				}
				return linkPatternCache[t];
			}
		}
		public static LinkPatternResult[] GetAllLinkPatternsImpl(int sum1, int sum2, int unsatCount, int satCount, bool isDipeptide , MsCleavableSymmetry mscls, bool isMs3Cleavable) {

			// Every pattern places exactly satCount two-ended links, inter plus intra, and exactly
			// unsatCount one-ended links. Splits that do not fit the available sites are skipped.
			// An intra link uses two free sites on one peptide, and an inter link uses one site on
			// each peptide.
			int min = Math.Min(Math.Min(sum1, sum2), satCount);

			var res = new List<LinkPatternResult>();

			int maxLen = isDipeptide ? Math.Max(sum1, sum2) : sum2;
			// Without sites and without links, the result is empty.
			if (sum1 == 0 && sum2 == 0 && unsatCount == 0 && satCount == 0) {
				return res.ToArray();
			}

			// The MS3-cleavable case with sites only on peptide 1 and a non-zero symmetry is
			// enumerated separately with single-site inter links.
			if (sum1 != 0 && sum2 == 0 && mscls != 0 && isMs3Cleavable) {
				res = AllLinkPatternsImplMs3ClevableCross(sum1, unsatCount, satCount, mscls);
				return res.ToArray();
			}

			// i is the number of inter links, and at least one is required whenever maxLen is
			// non-zero. Example: sum1 2, sum2 1, satCount 1, unsatCount 0 as a dipeptide gives i =
			// 1, two inter-link choices (0,0) and (1,0), and two patterns.
			for (int i = maxLen == 0 ? 0 : 1; i <= min; i++) {
				Tuple<int, int>[][] interLinks = GetInterLinks(sum1, sum2, i);
				int rem1 = sum1 - i;
				int rem2 = sum2 - i;
				int rem3 = satCount - i;
				int maxIntra1 = Math.Min(rem1 / 2, rem3);
				int maxIntra2 = Math.Min(rem2 / 2, rem3);
				// The saturated links left after the inter links are split as j intra links on
				// peptide 1 and rem3 − j on peptide 2. Each side needs two free sites per intra
				// link.
				for (int j = 0; j <= rem3; j++) {
					int inds = rem3 - j;
					if (j > maxIntra1 || inds > maxIntra2) {
						continue;
					}
					Tuple<int, int>[][] intraLinks1 = GetPairs(j, rem1);
					Tuple<int, int>[][] intraLinks2 = GetPairs(inds, rem2);

					int restCommon1 = rem1 - 2 * j;
					int restCommon2 = rem2 - 2 * inds;

					int remMax1 = Math.Min(restCommon1, unsatCount);
					int remMax2 = Math.Min(restCommon2, unsatCount);

					// The one-ended links are split as k on peptide 1 and the rest on peptide 2.
					// Each side needs enough sites left after its intra links. Site combinations
					// are capped at 10000, and the cap flag is ignored.
					for (int k = 0; k <= unsatCount; k++) {
						int cinds = unsatCount - k;
						if (k > remMax1 || cinds > remMax2) {
							continue;
						}
						int[][] remComb1 = BaseLibS.Num.NumUtils.GetCombinations(restCommon1, k, 10000, out bool dummy);
						int[][] remComb2 = BaseLibS.Num.NumUtils.GetCombinations(restCommon2, cinds, 10000, out dummy);


						// For each inter-link choice, the intra pairs are expressed on the sites
						// still free and translated into site numbers. The sites left after them
						// are then chosen from for one-ended links, and every combination across
						// both peptides becomes one pattern.
						foreach (Tuple<int, int>[] interLinkss in interLinks) {
							GetRemainingInds(interLinkss, sum1, sum2, out var remInds1, out var remInds2);
							Tuple<int, int>[][] remIntraLinks1T = Transform(intraLinks1, remInds1);
							int[][] remIndsXx = GetRemainingIndsXx(remInds1, remIntraLinks1T);

							Tuple<int, int>[][] remIntraLinks2T = Transform(intraLinks2, remInds2);

							int[][] remIndsXx2 = GetRemainingIndsXx(remInds2, remIntraLinks2T);
							for (int l = 0; l < remIntraLinks1T.Length; l++) {
								Tuple<int, int>[] intraLinksPairList = remIntraLinks1T[l];
								int[] remInds1X = remIndsXx[l];
								foreach (int[] comb1 in remComb1) {

									int[] remInds3 = remInds1X.SubArray(comb1);
									for (int m = 0; m < remIntraLinks2T.Length; m++) {
										Tuple<int, int>[] intraLinksPairList2 = remIntraLinks2T[m];
										int[] remInds4 = remIndsXx2[m];
										foreach (int[] comb2 in remComb2) {
											int[] remInds2X = remInds4.SubArray(comb2);


											res.Add(new LinkPatternResult(interLinkss, intraLinksPairList, intraLinksPairList2,
												remInds3, remInds2X, mscls));
										}
									}
								}
							}
						}
					}
				}
			}

			return res.ToArray();
		}

		public static List<LinkPatternResult> AllLinkPatternsImplMs3ClevableCross(int sum1, int unsatCount, int satCount, MsCleavableSymmetry mscls) {
			var res = new List<LinkPatternResult>();
			// For a single MS3-cleavable peptide, i sites carry the cleavable links, starting from
			// zero. Intra pairs and one-ended links fill the remaining sites as in the general
			// enumeration. A pattern with nothing linked at all is skipped.
			int min = Math.Min(sum1, satCount);
			for (int i = 0; i <= min; i++) {
				int[][] interLinks = GetInterLinksMs3Cleavable(sum1, i);
				int rem1 = sum1 - i;
				int rem3 = satCount - i;
				int maxIntra1 = Math.Min(rem1 / 2, rem3);

				for (int j = 0; j <= rem3; j++) {
					if (j > maxIntra1) {
						continue;
					}
					Tuple<int, int>[][] intraLinks1 = GetPairs(j, rem1);

					int restCommon1 = rem1 - 2 * j;

					int remMax1 = Math.Min(restCommon1, unsatCount);

					for (int k = 0; k <= unsatCount; k++) {
						if (k > remMax1) {
							continue;
						}
						int[][] remComb1 = BaseLibS.Num.NumUtils.GetCombinations(restCommon1, k, 10000, out bool dummy);

						foreach (int[] interLinkss in interLinks) {
							GetRemainingInds(interLinkss, sum1, out var remInds1);
							Tuple<int, int>[][] remIntraLinks1T = Transform(intraLinks1, remInds1);
							int[][] remIndsXx = GetRemainingIndsXx(remInds1, remIntraLinks1T);

							for (int l = 0; l < remIntraLinks1T.Length; l++) {
								Tuple<int, int>[] intraLinksPairList = remIntraLinks1T[l];
								int[] remInds1X = remIndsXx[l];
								foreach (int[] comb1 in remComb1) {

									int[] remInds3 = remInds1X.SubArray(comb1);
									if ((interLinkss.Length == 0) && (intraLinksPairList.Length == 0) && (remInds3.Length == 0)) {
										continue;
									}
									res.Add(new LinkPatternResult(interLinkss, intraLinksPairList,
										remInds3, mscls));

								}
							}
						}

					}
				}
			}

			return res;
		}

		/// <summary>
		/// For each intra-pair list, returns the sites that remain free once that list's endpoints
		/// are removed.
		/// </summary>
		private static int[][] GetRemainingIndsXx(int[] remInds1, IList<Tuple<int, int>[]> p1T) {
			var indices = new int[p1T.Count][];
			for (int i = 0; i < p1T.Count; i++) {
				indices[i] = GetRemainingIndsX(remInds1, p1T[i]);
			}

			return indices;
		}

		/// <summary>
		/// The result is sorted, so a combination index chosen over it maps to sites in ascending
		/// order.
		/// </summary>
		private static int[] GetRemainingIndsX(IEnumerable<int> remInds1, IEnumerable<Tuple<int, int>> intraLinks1) {
			var remSet = new HashSet<int>();
			foreach (int i in remInds1) {
				remSet.Add(i);
			}

			foreach (Tuple<int, int> link in intraLinks1) {
				remSet.Remove(link.Item1);
				remSet.Remove(link.Item2);
			}

			int[] res = remSet.ToArray();

			Array.Sort(res);

			return res;
		}

		/// <summary>
		/// Converts each pair list from positions in co to the values stored at those positions.
		/// </summary>
		private static Tuple<int, int>[][] Transform(IList<Tuple<int, int>[]> pairs, int[] co) {
			var res = new Tuple<int, int>[pairs.Count][];
			for (int i = 0; i < res.Length; i++) {
				res[i] = Transform(pairs[i], co);
			}

			return res;
		}

		/// <summary>
		/// Chooses 2 × npairs of n sites and applies every perfect pairing of them. For example,
		/// npairs 1 and n 3 give {0,1}, {0,2} and {1,2}. Zero pairs give one empty list, so callers
		/// always have at least one option.
		/// </summary>
		private static Tuple<int, int>[][] GetPairs(int npairs, int n) {
			if (npairs == 0) {
				return new[] { new Tuple<int, int>[0] };
			}
			var x = GetPairs(npairs);
			int[][] inds = NumUtils.GetCombinations(n, 2 * npairs, 10000, out bool _);
			var result = new List<Tuple<int, int>[]>();
			foreach (int[] t in inds) {
				foreach (var t1 in x) {
					result.Add(Transform(t1, t));
				}
			}

			return result.ToArray();
		}

		/// <summary>
		/// Builds the same lists as GetPairs(npairs, n): combinations of 2 × npairs sites, each
		/// combined with every cached pairing.
		/// </summary>
		private static Tuple<int, int>[][] GetPairsMs3Cleavable(int npairs, int n) {
			if (npairs == 0) {
				return new[] { new Tuple<int, int>[0] };
			}
			var x = GetPairs(npairs);
			int[][] inds = NumUtils.GetCombinations(n, 2*npairs, 10000, out bool _);
			var result = new List<Tuple<int, int>[]>();
			foreach (int[] t in inds) {
				foreach (var t1 in x) {
					result.Add(Transform(t1, t));
				}
			}

			return result.ToArray();
		}

		/// <summary>
		/// Each index in a pair is replaced by co at that index. For example, (0, 2) with co [1, 4,
		/// 6] becomes (1, 6).
		/// </summary>
		private static Tuple<int, int>[] Transform(IList<Tuple<int, int>> pairs, IList<int> co) {
			var x = new Tuple<int, int>[pairs.Count];
			for (int i = 0; i < x.Length; i++) {
				x[i] = new Tuple<int, int>(co[pairs[i].Item1], co[pairs[i].Item2]);
			}

			return x;
		}

		/// <summary>
		/// Removes inter-link sites from the full ranges, using Item1 for peptide 1 and Item2 for
		/// peptide 2, and returns the remaining sites sorted.
		/// </summary>
		private static void GetRemainingInds(IEnumerable<Tuple<int, int>> interLinkss, int sum1, int sum2, out int[] remInds1, out int[] remInds2) {
			HashSet<int> set1 = new HashSet<int>();
			for (int i = 0; i < sum1; i++) {
				set1.Add(i);
			}
			HashSet<int> set2 = new HashSet<int>();
			for (int i = 0; i < sum2; i++) {
				set2.Add(i);
			}
			foreach (Tuple<int, int> tuple in interLinkss) {
				set1.Remove(tuple.Item1);
				set2.Remove(tuple.Item2);
			}

			remInds1 = set1.ToArray();
			remInds2 = set2.ToArray();

			Array.Sort(remInds1);
			Array.Sort(remInds2);
		}

		/// <summary>
		/// The single-peptide variant removes the chosen cleavable-link sites from 0..sum1−1 and
		/// returns the rest sorted.
		/// </summary>
		private static void GetRemainingInds(int[] interLinkss, int sum1, out int[] remInds1) {
			HashSet<int> set1 = new HashSet<int>();
			for (int i = 0; i < sum1; i++) {
				set1.Add(i);
			}
			foreach (int tuple in interLinkss) {
				set1.Remove(tuple);
			}

			remInds1 = set1.ToArray();
			Array.Sort(remInds1);
		}

		/// <summary>
		/// Combines each choice of interCount sites on peptide 1 with each choice on peptide 2 and
		/// with each permutation that matches them. Sum1 2, sum2 2 and one link give 2 × 2 × 1 = 4
		/// link sets. The permutation sequence is lazy and is rebuilt on every enumeration.
		/// </summary>
		public static Tuple<int, int>[][] GetInterLinks(int sum1, int sum2, int interCount) {
			int[][] comb1 = NumUtils.GetCombinations(sum1, interCount, 10000, out bool _);
			int[][] comb2 = NumUtils.GetCombinations(sum2, interCount, 10000, out bool _);
			IEnumerable<int[]> pairs = Permutations<int>.AllFor(ArrayUtils.ConsecutiveInts(interCount));
			var res = new List<Tuple<int, int>[]>();

			foreach (int[] t in comb1) {
				foreach (int[] t1 in comb2) {
					foreach (int[] perm in pairs) {
						Tuple<int, int>[] pair = GetInterLinks(t, t1, perm);
						res.Add(pair);
					}
				}
			}
			return res.ToArray();
		}

		/// <summary>
		/// Returns each combination of interCount sites out of sum1 as an int array. Combinations
		/// are capped at 10000, and the cap flag is ignored.
		/// </summary>
		private static int[][] GetInterLinksMs3Cleavable(int sum1, int interCount) {
			var comb1 = NumUtils.GetCombinations(sum1, interCount, 10000, out bool _);
			var colHash = new HashSet<int[]>();

			foreach (int[] t in comb1) {
					colHash.Add(t);
			}

			var result = colHash.ToArray();

			return result;
		}

		/// <summary>
		/// One lock guards both caches. GetAllLinkPatterns holds it while GetAllLinkPatternsImpl
		/// calls GetPairs, which locks again. C# lock is re-entrant for the same thread, so this
		/// nested locking does not block.
		/// </summary>
		private static readonly object locker = new object();
		/// <summary>
		/// Entries are added for each new key and never removed, so the cache grows with the number
		/// of distinct site-count and link-count combinations.
		/// </summary>
		private static readonly Dictionary<Tuple<int, int, int, int, bool, MsCleavableSymmetry, bool>, LinkPatternResult[]> linkPatternCache = new Dictionary<Tuple<int, int, int, int, bool, MsCleavableSymmetry, bool>, LinkPatternResult[]>();

		// specific positions, sum1 might be different, remains unresolved
		private static Tuple<int, int>[] GetInterLinks(int[] c1, int[] c2, int[] perm) {
			// Site c1[i] is linked to c2[perm[i]]. For example, c1 [0, 2], c2 [1, 3] and perm [1,
			// 0] give (0, 3) and (2, 1).
			var comb = new Tuple<int, int>[c1.Length];
			for (int i = 0; i < comb.Length; i++) {
				comb[i] = new Tuple<int, int>(c1[i], c2[perm[i]]);
			}

			return comb;
		}

		/// <summary>
		/// Pairings depend only on npairs, so each count is built once under the shared lock and
		/// the same array is returned afterwards.
		/// </summary>
		private static Tuple<int, int>[][] GetPairs(int npairs) {
			lock(locker) {
				if (!pairList.ContainsKey(npairs)) {
					var x = GetPairsImpl(npairs);
					pairList.Add(npairs, x);
					return x;
				}
				return pairList[npairs];
			}
		}

		private static readonly Dictionary<int, Tuple<int, int>[][]> pairList = new Dictionary<int, Tuple<int, int>[][]>();


		/// <summary>
		///  returns all combinations of size 2 for a int-array of size 2*npairs
		/// </summary>
		private static Tuple<int, int>[][] GetPairsImpl(int npairs) {
			// Slots are labelled 1..npairs in a pattern of 2 × npairs slots, and each step pairs
			// the first empty slot with each later empty slot. This yields every perfect pairing.
			// For npairs 2 that is [1,1,2,2], [1,2,1,2] and [1,2,2,1], giving {(0,1),(2,3)},
			// {(0,2),(1,3)} and {(0,3),(1,2)}.
			int len = 2 * npairs;
			var p0 = new List<ushort[]>();
			p0.Add(new ushort[len]);
			List<ushort[]> p = p0;

			for (ushort i = 1; i <= npairs; i++) {
				p = AddPatterns(p, i);
			}

			var res = new Tuple<int, int>[p.Count][];
			for (int i = 0; i < res.Length; i++) {
				res[i] = ConvertPattern(p[i], npairs);
			}
			return res;
		}

		/// <summary>
		/// The two slots holding label i form pair i − 1, with the lower slot as Item1 because
		/// IndicesOf scans from the start.
		/// </summary>
		private static Tuple<int, int>[] ConvertPattern(IList<ushort> pattern, int npairs) {
			var x = new Tuple<int, int>[npairs];
			for (ushort i = 1; i <= npairs; i++) {
				int[] inds2 = pattern.IndicesOf(i);
				x[i - 1] = new Tuple<int, int>(inds2[0], inds2[1]);
			}

			return x;
		}

		private static List<ushort[]> AddPatterns(IEnumerable<ushort[]> patterns, ushort i) {
			var res = new List<ushort[]>();
			foreach (ushort[] t in patterns) {
				res.AddRange(CreateNewPatterns(t, i));
			}

			return res;
		}

		/// <summary>
		/// Always filling the first empty slot means each pairing is produced exactly once,
		/// whatever order its pairs were listed in.
		/// </summary>
		private static IEnumerable<ushort[]> CreateNewPatterns(ushort[] pattern, ushort i) {
			int ind = -1;
			for (int j = 0; j < pattern.Length; j++) {
				if (pattern[j] == 0) {
					ind = j;
					break;
				}
			}

			var p = new List<ushort[]>();
			for (int j = ind + 1; j < pattern.Length; j++) {
				if (pattern[j] == 0) {
					var np = (ushort[])pattern.Clone();
					np[ind] = i;
					np[j] = i;
					p.Add(np);
				}
			}

			return p;
		}

		/// <summary>
		/// Yields every ordering of an array by choosing each element in turn to go first and
		/// permuting the rest recursively. For example, [0, 1, 2] yields six arrays, starting
		/// [0,1,2], [0,2,1], [1,0,2]. A null or empty array yields one empty array.
		/// </summary>
		public class Permutations<T> {
			public static IEnumerable<T[]> AllFor(T[] array) {
				if (array == null || array.Length == 0) {
					yield return new T[0];
				} else {
					for (int pick = 0; pick < array.Length; pick++) {
						T item = array[pick];
						int i = -1;
						// The counter i is captured by the lambda and counts elements, so FindAll
						// drops exactly the element at position pick, even when the array has
						// duplicate values.
						T[] rest = Array.FindAll(array, p => {
							bool ret = !(++i == pick);
							return ret;
						});

						foreach (T[] restPermuted in AllFor(rest)) {
							// The captured counter has to be reset before each ConvertAll because
							// it is shared with the FindAll lambda. Position 0 then takes the
							// picked item and later positions take the permuted rest.
							i = -1;
							yield return Array.ConvertAll(array, p => {
								T ret = ++i == 0 ? item : restPermuted[i - 1];
									return ret;
							});
						}
					}
				}
			}
		}
	}
}
