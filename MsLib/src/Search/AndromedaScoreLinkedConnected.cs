/*
 * Scores a spectrum against a pair of peptide sequences joined by a cross-linker, searching both
 * over link positions and over placements of variable modifications. CalcAndromedaScore marks the
 * residues and termini where each peptide can link, enumerates the link patterns, and for each
 * pattern CalcAndromedaScoreImpl expands the placements of the requested variable-modification
 * counts across both peptides and keeps the best. Each candidate's theoretical fragment masses are
 * built per peptide, with the partner peptide's mass added to fragments that carry the link. Join
 * then merges the two lists and they go to the shared scorer, with the fragmentation type choosing
 * between the CID/HCD, ETD and combined paths. The highest score and the modification states that
 * produced it are returned.
 */
using BaseLibS.Mol;
using BaseLibS.Num;
using BaseLibS.Param;
using MsLib.Analyzer;
using MsLib.Data.Peptide;
using MsLib.Fragment;
using MsLib.Predict.Rank;
using MsLib.Search.Crosslink;
using System;
using System.Collections.Generic;
using System.Linq;

namespace MsLib.Search
{
    /// <summary>
    /// Has no fields: every method works only on its arguments and the buffers passed in, so calls
    /// for different spectra share no state through this class.
    /// </summary>
    public static class AndromedaScoreLinkedConnected
    {
        // scores automatically the best link(s) of a pair of sequences. Same for the optimal variable modifications. 
        internal static double CalcAndromedaScore(ScoreArgs args, RankPredictionModel ipm, double topXWindow, string sequence1, string sequence2, ushort satLinkCount, ushort unsatLinkCount,  MsCleavableSymmetry msCleavableSymmetry, Modification2[] fixedMods, Modification2[] variableMods, int[] modCount, double[] specMasses, int[] specTopx, int charge, out PeptideModificationState outMods1, out PeptideModificationState outMods2, FragmentationType fragType, bool allIonFrag, Dictionary<char, double>[] lmodShifts, double mass, double[] fixedMasses, char[] fixedMassesAas, Modification fixedNtermMod, Modification fixedCtermMod, bool[] bins, double f, CrossLinker crossLinker, bool etdIncludeB, double topxWindow, int[] topIntens, MsmsMassAnalyzer ma)
        {
            // Special modifications are looked up over fixed and variable mods together, keyed by
            // their ushort index, and the same dictionary is handed unchanged to every scoring
            // call below.
            Dictionary<ushort, Modification2> specialMods = AndromedaScore.GetSpecialMods(ArrayUtils.Concat(fixedMods, variableMods));

            // AndromedaScoreConnected
            PeptideModificationInfo fixedModifications1 = new PeptideModificationInfo(fixedMods, sequence1, false, false);
            // Base mass of peptide 1 as residues plus fixed-mod delta; link and variable-mod
            // masses are added later per pattern and per combination, so this value must stay free
            // of them.
            double m1 = AminoAcids.CalcMonoisotopicMass(sequence1) + fixedModifications1.GetDeltaMass();

            // Without a second sequence the second fixed-mod info stays null and its base mass is
            // 0, so it contributes no residue mass to linked fragments of peptide 1.
            PeptideModificationInfo fixedModifications2 = sequence2 != null ? new PeptideModificationInfo(fixedMods, sequence2, false, false) : null;
            double m2 = sequence2 != null ? AminoAcids.CalcMonoisotopicMass(sequence2) + fixedModifications2.GetDeltaMass() : 0;


            // get the neutral losses (for these we need to know whether there are any)
            bool hasNeutralLosses = AndromedaScorePositioning.HasNeutralLosses(variableMods, modCount, out bool hasBaseLosses);

            // AndromedaScoreLinked

            bool[] ntermPossible1 = GetLinkingPattern(sequence1, true, crossLinker);
            // Each pattern has length + 2 entries: index 0 for the protein N-terminus, 1..length
            // for residues, last for the protein C-terminus; a null sequence gives an empty array.
            // Peptide 1 uses the linker's first specificity, peptide 2 its second.
            bool[] ntermPossible2 = GetLinkingPattern(sequence2, false, crossLinker);

            // Treated as a pair only when both sequences are non-empty; an empty first sequence
            // also counts as no second peptide.
            bool hasSequence2 = sequence2 != null && sequence1.Length > 0 && sequence2.Length > 0;
            // Passed as false both to pattern enumeration and to fragmentation so the two stay
            // consistent with each other.
            var degenerateCase = false;
            // Each pattern is one way to place the saturated and unsaturated links over the
            // allowed sites; the symmetry setting and the degenerate flag are passed straight
            // through.
            LinkPatternResult[] patterns = AndromedaScoreLinked.GetAllLinkPatterns(ntermPossible1, ntermPossible2, unsatLinkCount, satLinkCount, hasSequence2, msCleavableSymmetry, degenerateCase);

            // One slot per pattern so that the winning pattern's mod states can be returned after
            // all patterns are scored.
            var outModss1 = new PeptideModificationState[patterns.Length];
            var outModss2 = new PeptideModificationState[patterns.Length];
            var scores = new double[patterns.Length];



            for (int i = 0; i < patterns.Length; i++)
            {
                // Fragment indices, base fragment masses and link-carrying flags must be filled in
                // before scoring, since DetermineFragMasses and the ion-series builders read them
                // from the pattern.
                patterns[i].CalcFragmentation(sequence1.Length, sequence2.Length, crossLinker, degenerateCase);
                // Each pattern is scored independently with its own best variable-mod placement;
                // m1 and m2 are passed by value, so the link delta added inside does not leak into
                // the next pattern.
                scores[i] = CalcAndromedaScoreImpl(args, ipm, sequence1, sequence2, variableMods, modCount, specMasses, specTopx, charge, fragType, mass, fixedMasses, fixedMassesAas, fixedNtermMod, fixedCtermMod, bins, f, fixedModifications1, fixedModifications2, hasNeutralLosses, out outModss1[i], out outModss2[i], patterns[i], m1, m2, crossLinker, specialMods, etdIncludeB, topxWindow, topIntens, ma);
            }
            // The highest-scoring pattern wins; its mod states come from the same index, keeping
            // the returned score and modifications consistent.
            var ps = ArrayUtils.MaxInd(scores);
            if (ps >= 0)
            {
                outMods1 = outModss1[ps];
                outMods2 = outModss2[ps];
                return scores[ps];
            }
            else
            {
                // When MaxInd gives a negative index no pattern was scored, so no modification
                // states are reported and the score is 0.
                outMods1 = null;
                outMods2 = null;
                return 0;
            }
        }

        /// <summary>
        /// Marks where a peptide can attach to the linker. Example: specificity "K" and sequence
        /// "AKLK" give a length-6 array with indices 2 and 4 set; index 0 or 5 is set only if the
        /// linker reacts with the protein N- or C-terminus on this peptide's side.
        /// </summary>
        private static bool[] GetLinkingPattern(string sequence, bool isFirstPeptide, CrossLinker linker)
        {
            if (sequence == null)
            {
                return new bool[0];
            }

            // The two extra slots hold the termini, which is why residue i is stored at i + 1.
            bool[] ret = new bool[sequence.Length + 2];

            var specificity = new HashSet<char>(linker.Specificity1.ToCharArray());
            if (!isFirstPeptide)
            {
                specificity = new HashSet<char>(linker.Specificity2.ToCharArray());
            }
            for (int i = 0; i < sequence.Length; i++)
            {
                if (specificity.Contains(sequence[i]))
                {
                    ret[i + 1] = true;
                }
            }
            // && binds tighter than ||, so each side's own protein-terminus flag is the one
            // tested.
            if (isFirstPeptide && linker.DoesCrosslinkProteinNterm1 || !isFirstPeptide && linker.DoesCrosslinkProteinNterm2)
            {
                ret[0] = true;
            }
            if (isFirstPeptide && linker.DoesCrosslinkProteinCterm1 || !isFirstPeptide && linker.DoesCrosslinkProteinCterm2)
            {
                ret[ret.Length - 1] = true;
            }
            return ret;
        }

        /// <summary>
        /// Scores one link pattern: adds the link mass deltas to both base masses, expands the
        /// variable-mod placements and scores each one, keeping the highest. Ties keep the first
        /// placement reached because the comparison is strict.
        /// </summary>
        private static unsafe double CalcAndromedaScoreImpl(ScoreArgs args, RankPredictionModel ipm, string sequence1, string sequence2, IList<Modification2> variableMods, IList<int> modCount, double[] specMasses1, int[] specTopx1, int charge, FragmentationType fragType, double mass, double[] fixedMasses, char[] fixedMassesAas, Modification fixedNtermMod, Modification fixedCtermMod,  bool[] bins, double f, PeptideModificationInfo fixedModifications1, PeptideModificationInfo fixedModifications2, bool hasNeutralLosses, out PeptideModificationState outMods1, out PeptideModificationState outMods2, LinkPatternResult linkPattern, double m1, double m2, CrossLinker crossLinker, Dictionary<ushort, Modification2> specialMods, bool etdIncludeB, double topxWindow, int[] topIntens, MsmsMassAnalyzer ma)
        {
            // The cleavable flag is fixed to false for the first peptide's delta-mass call.
            bool isCleavable = false;


            // Link deltas are added once per pattern; m1 and m2 are local copies, so the caller's
            // base masses are unchanged.
            m1 += linkPattern.GetDeltaMass1(crossLinker, isCleavable);
            m2 += linkPattern.GetDeltaMass2(crossLinker);

            // apply the variable modifications
            var varModsForPeps = ApplyVariableModificationsFixedNumbers(sequence1, sequence2, variableMods, modCount, out bool incompleteVar, args.ncombinations);
            // Starts at MinValue so that any real score, even a negative one, replaces it on the
            // first combination.
            double bestScore = double.MinValue;
            Tuple<PeptideModificationState, PeptideModificationState> bestMods = null;
            int nspec = specMasses1.Length;
            int nbins = bins.Length;
            // One flag per spectrum peak, pinned with the other buffers and handed to every
            // scoring call for this pattern.
            bool[] used = new bool[nspec];




            // Two float scratch buffers, one sized by args.topx and one with a single element;
            // they are passed with their lengths, the single-element one in the n slot with length
            // 1 and the topx-sized one in the k slot.
            float[] n = new float[args.topx];
            float[] k = new float[1];

            // The arrays are pinned for the whole loop because the scorer works on raw pointers;
            // the pointers are valid only inside this block.
            fixed (bool* usedPointer = used)
            fixed (float* massesPointer = n, mods2Pointer = k)
            fixed (double* specMasses = specMasses1)
            fixed (int* specTopx = specTopx1)
            {
                // for each combination of variable mods score and select the best
                foreach (var varModsForPep in varModsForPeps)
                {
                    var mods1 = varModsForPep.Item1;
                    var mods2 = varModsForPep.Item2;


                    // Each combination's own mod deltas are added to the pattern masses here, so
                    // the partner mass used for linked fragments matches this exact modification
                    // state.
                    double score = ScoreSearchEngine(args, ipm, nspec, specMasses, specTopx, usedPointer, mods2Pointer, 1, massesPointer, args.topx, sequence1, sequence2, fixedModifications1, fixedModifications2, charge, mods1, mods2, fragType, hasNeutralLosses, mass, fixedMasses, fixedMassesAas, fixedNtermMod, fixedCtermMod, bins, nbins, f, linkPattern, m1 + mods1.GetDeltaMass(), m2 + mods2.GetDeltaMass(), specialMods, etdIncludeB, topxWindow, topIntens, ma);
                                        
                    if (score > bestScore)
                    {
                        bestScore = score;
                        bestMods = varModsForPep;
                    }
                }
            }

            outMods1 = bestMods.Item1;
            outMods2 = bestMods.Item2;
            return bestScore;
        }

        /// <summary>
        /// Builds the pairs of modification states that place exactly counts[i] copies of each
        /// variable modification over the two peptides, one modification at a time, starting from a
        /// single unmodified pair. Intermediate growth is capped at max(1.5 * limit, 5000) pairs,
        /// e.g. limit 1000 gives 5000 and limit 10000 gives 15000; the final list is subsampled to
        /// limit. incomplete reports that some placements were dropped.
        /// </summary>
        private static IEnumerable<Tuple<PeptideModificationState, PeptideModificationState>> ApplyVariableModificationsFixedNumbers(string sequence1, string sequence2, IList<Modification2> modifications, IList<int> counts, out  bool incomplete, int limit)
        {
            incomplete = false;

            // The start pair holds one unmodified state per peptide, each sized to its sequence
            // length.
            Tuple<PeptideModificationState, PeptideModificationState>[] pepmods = new[] { new Tuple<PeptideModificationState, PeptideModificationState>(new PeptideModificationState(sequence1.Length), new PeptideModificationState(sequence2.Length)) };

            for (int i = 0; i < modifications.Count; i++)
            {
                // Each round takes the previous pairs as input, so later modifications are placed
                // only on sites still free after the earlier ones.
                pepmods = ApplyVariableModificationFixedNumber(sequence1, sequence2, pepmods, modifications[i], counts[i], out bool inc, Math.Max((int)(1.5 * limit),5000));
                if (inc)
                {
                    incomplete = true;
                }
            }
            if (pepmods.Length > limit)
            {
                // Subsampling keeps limit pairs chosen by AndromedaScore.SubSample rather than
                // simply the first ones, and marks the result incomplete.
                pepmods = pepmods.SubArray(AndromedaScore.SubSample(pepmods.Length, limit));
                incomplete = true;
            }
            return pepmods;
        }

        /// <summary>
        /// Expands every input pair by one modification and concatenates the results. The limit is
        /// checked after each input pair's whole batch is added, so the output can exceed limit by
        /// up to one batch before the loop stops.
        /// </summary>
        private static Tuple<PeptideModificationState, PeptideModificationState>[] ApplyVariableModificationFixedNumber(string sequence1, string sequence2, IEnumerable<Tuple<PeptideModificationState, PeptideModificationState>> mods, Modification2 mod, int n, out bool incomplete, int limit)
        {
            incomplete = false;
            List<Tuple<PeptideModificationState, PeptideModificationState>> ret = new List<Tuple<PeptideModificationState, PeptideModificationState>>();
            foreach (var pm in mods)
            {
                var retNew = ApplyVariableModificationFixedNumber(sequence1, sequence2, pm, mod, n, out bool incompl);
                if (incompl)
                {
                    incomplete = true;
                }
                ret.AddRange(retNew);
                if (ret.Count > limit)
                {
                    incomplete = true;
                    break;
                }
            }
            return ret.ToArray();
        }


        /// <summary>
        /// Places exactly n copies of one modification over a single pair. Terminal modifications
        /// go on peptide termini: n = 2 needs both termini free and yields one pair, n = 1 yields
        /// up to two pairs, one per free terminus. Residue modifications are spread jointly over
        /// the free matching sites of both peptides, giving one pair per choice of n sites. An
        /// empty result means this pair has no placement.
        /// </summary>
        private static Tuple<PeptideModificationState, PeptideModificationState>[] ApplyVariableModificationFixedNumber(string sequence1, string sequence2, Tuple<PeptideModificationState, PeptideModificationState> pms, Modification2 mod, int n, out bool incomplete)
        {
            var position = mod.Position;
            incomplete = false;
            // A count of zero passes the input pair through unchanged.
            if (n == 0)
            {
                return new Tuple<PeptideModificationState, PeptideModificationState>[] { pms };
            }
            PeptideModificationState peptide1 = pms.Item1;
            PeptideModificationState peptide2 = pms.Item2;

            if (position == ModificationPosition.AnyNterm || position == ModificationPosition.ProteinNterm)
            {
                // ushort.MaxValue marks an unmodified terminus or site throughout this placement
                // code.
                if (n == 2 && peptide1.NTermModification == ushort.MaxValue && peptide2.NTermModification == ushort.MaxValue)
                {
                    // Clones keep the input pair untouched, since it may also be expanded by other
                    // branches or returned elsewhere.
                    var pepnew = peptide1.Clone();
                    var pepnew2 = peptide2.Clone();
                    pepnew.NTermModification = mod.Index;
                    pepnew2.NTermModification = mod.Index;

                    return new Tuple<PeptideModificationState, PeptideModificationState>[] { new Tuple<PeptideModificationState, PeptideModificationState>(pepnew, pepnew2) };
                }
                else if (n == 1)
                {
                    // At most two alternatives: the modification on peptide 1's N-terminus or on
                    // peptide 2's; an occupied terminus contributes none.
                    var ret = new List<Tuple<PeptideModificationState, PeptideModificationState>>();
                    if (peptide1.NTermModification == ushort.MaxValue)
                    {
                        var pepnew = peptide1.Clone();
                        pepnew.NTermModification = mod.Index;
                        ret.Add(new Tuple<PeptideModificationState, PeptideModificationState>(pepnew, peptide2.Clone()));
                    }
                    if (peptide2.NTermModification == ushort.MaxValue)
                    {
                        var pepnew = peptide2.Clone();
                        pepnew.NTermModification = mod.Index;
                        ret.Add(new Tuple<PeptideModificationState, PeptideModificationState>(peptide1.Clone(), pepnew));
                    }
                    return ret.ToArray();
                }
            }
            if (position == ModificationPosition.AnyCterm || position == ModificationPosition.ProteinCterm)
            {

                // C-terminal modifications with any other count, or with n = 2 when a terminus is
                // already taken, yield no pairs.
                if (n == 2 && peptide1.CTermModification == ushort.MaxValue && peptide2.CTermModification == ushort.MaxValue)
                {
                    var pepnew = peptide1.Clone();
                    var pepnew2 = peptide2.Clone();
                    pepnew.CTermModification = mod.Index;
                    pepnew2.CTermModification = mod.Index;

                    return new Tuple<PeptideModificationState, PeptideModificationState>[] { new Tuple<PeptideModificationState, PeptideModificationState>(pepnew, pepnew2) };
                }
                else if (n == 1)
                {
                    var ret = new List<Tuple<PeptideModificationState, PeptideModificationState>>();

                    if (peptide1.CTermModification == ushort.MaxValue)
                    {
                        var pepnew = peptide1.Clone();
                        pepnew.CTermModification = mod.Index;
                        ret.Add(new Tuple<PeptideModificationState, PeptideModificationState>(pepnew, peptide2.Clone()));
                    }
                    if (peptide2.CTermModification == ushort.MaxValue)
                    {
                        var pepnew = peptide2.Clone();
                        pepnew.CTermModification = mod.Index;
                        ret.Add(new Tuple<PeptideModificationState, PeptideModificationState>(peptide1.Clone(), pepnew));
                    }
                    return ret.ToArray();
                }
                else return new Tuple<PeptideModificationState, PeptideModificationState>[] { };
            }
            // Candidate sites for each peptide: positions holding a target residue that are not
            // yet modified.
            var ina1 = GetIndices(position, mod, sequence1, peptide1);
            var ina2 = GetIndices(position, mod, sequence2, peptide2);
            // Fewer free sites than copies to place means no valid placement, e.g. 3 copies over 1
            // + 1 sites.
            if (ina1.Length + ina2.Length < n)
            {
                return new Tuple<PeptideModificationState, PeptideModificationState>[] { };
            }
            var ret2 = new List<Tuple<PeptideModificationState, PeptideModificationState>>();
            // Choices are made over one combined index space, peptide 1's sites first and then
            // peptide 2's, capped at 10000 combinations; hitting the cap flags the result
            // incomplete.
            int[][] combinations = NumUtils.GetCombinations(ina1.Length + ina2.Length, n, 10000, out bool tooManyCombinations);
            if (tooManyCombinations)
            {
                incomplete = true;
            }
            foreach (var ind in combinations)
            {
                // Example: ina1 = {2, 5}, ina2 = {0, 3, 7}, n = 2; combination {1, 3} splits into
                // {1} and {1}, which SubArray below maps to residue 5 of peptide 1 and residue 3
                // of peptide 2.
                Split(ind, out int[] ind11, out int[] ind21, ina1.Length);

                int[] ind1 = ina1.SubArray(ind11);
                int[] ind2 = ina2.SubArray(ind21);


                // Each combination gets fresh clones, so placements from one combination never
                // show up in another.
                var peptideNew = peptide1.Clone();
                foreach (var inn in ind1)
                {
                    peptideNew.SetModificationAt(inn, mod.Index);
                }
                var peptideNew2 = peptide2.Clone();
                foreach (var inn in ind2)
                {
                    peptideNew2.SetModificationAt(inn, mod.Index);
                }

                ret2.Add(new Tuple<PeptideModificationState, PeptideModificationState>(peptideNew, peptideNew2));

            }
            return ret2.ToArray();
        }

        /// <summary>
        /// Splits combined indices at len1: values below it go to the first list unchanged, the
        /// rest to the second after subtracting len1, e.g. len1 = 2 sends 3 to the second list as
        /// 1.
        /// </summary>
        private static void Split(IEnumerable<int> ints, out int[] t1, out int[] t2, int len1)
        {
            List<int> i1 = new List<int>();
            List<int> i2 = new List<int>();
            foreach (int i in ints)
            {
                if (i < len1)
                {
                    i1.Add(i);
                }
                else
                {
                    i2.Add(i - len1);
                }
            }
            t1 = i1.ToArray();
            t2 = i2.ToArray();
        }

        /// <summary>
        /// Collects zero-based residue positions where the modification can go: the residue matches
        /// one of the modification's amino acids and carries no modification yet. The HashSet keeps
        /// a position once even if its amino acid is listed more than once.
        /// </summary>
        private static int[] GetIndices(ModificationPosition pos, Modification2 mod, string sequence, PeptideModificationState peptide)
        {
            HashSet<int> ret = new HashSet<int>();
            for (int i = 0; i < sequence.Length; i++)
            {
                // NotNterm and NotTerm exclude the first residue, NotCterm and NotTerm the last,
                // so a one-residue peptide under NotTerm has no sites.
                if ((pos == ModificationPosition.NotNterm || pos == ModificationPosition.NotTerm) && i == 0)
                {
                    continue;
                }
                if ((pos == ModificationPosition.NotCterm || pos == ModificationPosition.NotTerm) && i == sequence.Length - 1)
                {
                    continue;
                }
                for (int k = 0; k < mod.AaCount; k++)
                {
                    if (sequence[i] == mod.GetAaAt(k) && peptide.GetModificationAt(i) == ushort.MaxValue)
                    {
                        ret.Add(i);
                    }
                }
            }
            return ret.ToArray();
        }

        /// <summary>
        /// Builds the linked fragment masses for one modification state and routes them to the
        /// scorer for the fragmentation type; the fragment indices come straight from the link
        /// pattern.
        /// </summary>
        private static unsafe double ScoreSearchEngine(ScoreArgs args, RankPredictionModel ipm, int nspec, double* specMasses, int* specTopx, bool* used, float* n, int nlen, float* k, int klen, string sequence1, string sequence2, PeptideModificationInfo fixedMods1, PeptideModificationInfo fixedMods2, int charge, PeptideModificationState varMods1, PeptideModificationState varMods2, FragmentationType fragType, bool hasNeutralLosses, double mass, double[] fixedMasses, char[] fixedMassesAas, Modification fixedNtermMod, Modification fixedCtermMod, bool[] bins, int nbins, double f, LinkPatternResult linkPattern, double m1, double m2, Dictionary<ushort, Modification2> specialMods, bool etdIncludeB, double topxWindow, int[] topIntens, MsmsMassAnalyzer ma)
        {
            DetermineFragMasses(linkPattern, m1, m2, out double[] ntermFragMass1, out double[] ctermFragMass1, out double[] ntermFragMass2, out double[] ctermFragMass2);

            // EThcD and EtciD share one path combining HCD-type and ETD scoring; every other type,
            // such as CID or HCD, uses the remaining path with that type's own ion series.
            if (fragType is FragmentationTypeEtd) // etd
            {
                return ScoreSearchEngineEtd(args, ipm, nspec, specMasses, specTopx, used, n, nlen, k, klen, sequence1, sequence2, fixedMods1, fixedMods2, charge, varMods1, varMods2, mass, fixedMasses, fixedMassesAas, fixedNtermMod, fixedCtermMod, bins, nbins, f, linkPattern.ntermFragInds1, linkPattern.ctermFragInds1, linkPattern.ntermFragInds2, linkPattern.ctermFragInds2, ntermFragMass1, ctermFragMass1, ntermFragMass2, ctermFragMass2, specialMods, etdIncludeB, topxWindow, topIntens, ma);

            }
            else if (fragType is FragmentationTypeEthcd || fragType is FragmentationTypeEtcid) // ethcd or etcid
            {
                return ScoreSearchEngineEthcd(args, ipm, nspec, specMasses, specTopx, used, n, nlen, k, klen, sequence1, sequence2, fixedMods1, fixedMods2, charge, varMods1, varMods2, hasNeutralLosses, mass, fixedMasses, fixedMassesAas, fixedNtermMod, fixedCtermMod, bins, nbins, f, linkPattern.ntermFragInds1, linkPattern.ctermFragInds1, linkPattern.ntermFragInds2, linkPattern.ctermFragInds2, ntermFragMass1, ctermFragMass1, ntermFragMass2, ctermFragMass2, specialMods, etdIncludeB, topxWindow, topIntens, ma);

            }
            else // cid, hcd
            {
                return ScoreSearchEngineRemaining(args, ipm, nspec, specMasses, specTopx, used, n, nlen, k, klen, sequence1, sequence2, fixedMods1, fixedMods2, charge, varMods1, varMods2, fragType, hasNeutralLosses, mass, fixedMasses, fixedMassesAas, fixedNtermMod, fixedCtermMod, bins, nbins, f, linkPattern.ntermFragInds1, linkPattern.ctermFragInds1, linkPattern.ntermFragInds2, linkPattern.ctermFragInds2, ntermFragMass1, ctermFragMass1, ntermFragMass2, ctermFragMass2, specialMods, topxWindow, topIntens, ma);
            }

        }

        /// <summary>
        /// Turns a pattern's per-peptide fragment masses into cross-linked ones: each fragment
        /// flagged as carrying the link gains the full mass of the partner peptide. Example: with
        /// m2 = 1000.5, a flagged N-terminal fragment of peptide 1 at 300.2 becomes 1300.7. m1 and
        /// m2 should already include the link and variable-mod deltas.
        /// </summary>
        public static void DetermineFragMasses(LinkPatternResult linkPattern, double m1, double m2, out double[] ntermFragMass1, out double[] ctermFragMass1, out double[] ntermFragMass2, out double[] ctermFragMass2)
        {
            //obtain ion series for both individually and for the crosslink

            ntermFragMass1 = (double[])linkPattern.ntermFragMass1.Clone();
            // All four arrays are cloned because the same pattern is reused for every modification
            // combination; adding into its own arrays would pile partner masses up across calls.
            ctermFragMass1 = (double[])linkPattern.ctermFragMass1.Clone();
            ntermFragMass2 = (double[])linkPattern.ntermFragMass2.Clone();
            ctermFragMass2 = (double[])linkPattern.ctermFragMass2.Clone();


            // Peptide 1 fragments that carry the link gain peptide 2's mass.
            for (int i = 0; i < linkPattern.ntermFragP1.Length; i++)
            {
                if (linkPattern.ntermFragP1[i])
                {
                    ntermFragMass1[i] += m2;
                }
            }
            for (int i = 0; i < linkPattern.ctermFragP1.Length; i++)
            {
                if (linkPattern.ctermFragP1[i])
                {
                    ctermFragMass1[i] += m2;
                }
            }
            // Mirror of the above: peptide 2 fragments that carry the link gain peptide 1's mass.
            for (int i = 0; i < linkPattern.ntermFragP2.Length; i++)
            {
                if (linkPattern.ntermFragP2[i])
                {
                    ntermFragMass2[i] += m1;
                }
            }
            for (int i = 0; i < linkPattern.ctermFragP2.Length; i++)
            {
                if (linkPattern.ctermFragP2[i])
                {
                    ctermFragMass2[i] += m1;
                }
            }
        }

        /// <summary>
        /// Scores with the given type's ion series: each peptide's theoretical masses are built
        /// separately, merged with Join, binned and scored. When neutral losses are possible two
        /// more passes run with later boolean options of GetQueryMassesNoAnnot switched on, first
        /// the second and then also the third, and the highest of the up to three scores is
        /// returned.
        /// </summary>
        private static unsafe double ScoreSearchEngineRemaining(ScoreArgs args, RankPredictionModel ipm, int nspec, double* specMasses, int* specTopx, bool* used, float* n, int nlen, float* k, int klen, string sequence1, string sequence2, PeptideModificationInfo fixedMods1, PeptideModificationInfo fixedMods2, int charge, PeptideModificationState varMods1, PeptideModificationState varMods2, FragmentationType fragType, bool hasNeutralLosses, double mass, double[] fixedMasses, char[] fixedMassesAas, Modification fixedNtermMod, Modification fixedCtermMod, bool[] bins, int nbins, double f, int[] ntermFragInds1, int[] ctermFragInds1, int[] ntermFragInds2, int[] ctermFragInds2, double[] ntermFragMass1, double[] ctermFragMass1, double[] ntermFragMass2, double[] ctermFragMass2, Dictionary<ushort, Modification2> specialMods, double topxWindow, int[] topIntens, MsmsMassAnalyzer ma)
        {
            // calc for first peptide
            int length1 = fragType.GetQueryMassesNoAnnot(args, ipm, sequence1, ntermFragInds1, ctermFragInds1, ntermFragMass1, ctermFragMass1, fixedMods1, varMods1, fragType, charge, true, false, false, fixedMasses, fixedMassesAas, fixedNtermMod, fixedCtermMod, specialMods, out double[] masses1, out short[] dependent1, out short[] ranks1, out short[] left1, out short[] right1, ma);

            // calc for second peptide
            int length2 = fragType.GetQueryMassesNoAnnot(args, ipm, sequence2, ntermFragInds2, ctermFragInds2, ntermFragMass2, ctermFragMass2, fixedMods2, varMods2, fragType, charge, true, false, false, fixedMasses, fixedMassesAas, fixedNtermMod, fixedCtermMod, specialMods, out double[] masses2, out short[] dependent2, out short[] ranks2, out short[] left2, out short[] right2, ma);

            // join the two spectra
            int massesLen = Join(masses1, dependent1, ranks1, left1, right1, length1, masses2, dependent2, ranks2, left2, right2, length2, out double[] masses, out short[] dependent, out short[] ranks, out short[] left, out short[] right);
            // Bin indices are recomputed for each merged list because the list changes with every
            // pass.
            int[] binInds = MassListValue.CalcBinInds(args, masses, massesLen, f);

            // The used buffer and scratch arrays are the same pinned memory for every pass and
            // every combination.
            double scorenoNLhcdetc = AndromedaScoreConnected.ScoreQSearchEngineM(args, massesLen, masses, dependent, ranks, left, right, nspec, specMasses, specTopx, used, n, nlen, k, klen, mass, bins, nbins, binInds, topxWindow, topIntens);

            // Without neutral-loss mods only the plain pass runs, sparing two full rebuilds of
            // both peptides' masses.
            if (!hasNeutralLosses)
            {
                return scorenoNLhcdetc;
            }
            else
            {
                // calc for first peptide
                length1 = fragType.GetQueryMassesNoAnnot(args, ipm, sequence1, ntermFragInds1, ctermFragInds1, ntermFragMass1, ctermFragMass1, fixedMods1, varMods1, fragType, charge, true, true, false, fixedMasses, fixedMassesAas, fixedNtermMod, fixedCtermMod, specialMods, out masses1, out dependent1, out ranks1, out left1, out right1, ma);

                // calc for second peptide
                length2 = fragType.GetQueryMassesNoAnnot(args, ipm, sequence2, ntermFragInds2, ctermFragInds2, ntermFragMass2, ctermFragMass2, fixedMods2, varMods2, fragType, charge, true, true, false, fixedMasses, fixedMassesAas, fixedNtermMod, fixedCtermMod, specialMods, out masses2, out dependent2, out ranks2, out left2, out right2, ma);

                // join the two spectra
                massesLen = Join(masses1, dependent1, ranks1, left1, right1, length1, masses2, dependent2, ranks2, left2, right2, length2, out masses, out dependent, out ranks, out left, out right);
                binInds = MassListValue.CalcBinInds(args, masses, massesLen, f);
                double scoreNLhcdetc = AndromedaScoreConnected.ScoreQSearchEngineM(args, massesLen, masses, dependent, ranks, left, right, nspec, specMasses, specTopx, used, n, nlen, k, klen, mass, bins, nbins, binInds, topxWindow, topIntens);

                // calc for first peptide
                length1 = fragType.GetQueryMassesNoAnnot(args, ipm, sequence1, ntermFragInds1, ctermFragInds1, ntermFragMass1, ctermFragMass1, fixedMods1, varMods1, fragType, charge, true, true, true, fixedMasses, fixedMassesAas, fixedNtermMod, fixedCtermMod, specialMods, out masses1, out dependent1, out ranks1, out left1, out right1, ma);

                // calc for second peptide
                length2 = fragType.GetQueryMassesNoAnnot(args, ipm, sequence2, ntermFragInds2, ctermFragInds2, ntermFragMass2, ctermFragMass2, fixedMods2, varMods2, fragType, charge, true, true, true, fixedMasses, fixedMassesAas, fixedNtermMod, fixedCtermMod, specialMods, out masses2, out dependent2, out ranks2, out left2, out right2, ma);

                // join the two spectra
                massesLen = Join(masses1, dependent1, ranks1, left1, right1, length1, masses2, dependent2, ranks2, left2, right2, length2, out masses, out dependent, out ranks, out left, out right);
                binInds = MassListValue.CalcBinInds(args, masses, massesLen, f);
                double scoreNLhcdetc2 = AndromedaScoreConnected.ScoreQSearchEngineM(args, massesLen, masses, dependent, ranks, left, right, nspec, specMasses, specTopx, used, n, nlen, k, klen, mass, bins, nbins, binInds, topxWindow, topIntens);


                // Ties favour the earlier pass: the plain one first, then the first neutral-loss
                // pass.
                if (scorenoNLhcdetc >= scoreNLhcdetc && scorenoNLhcdetc >= scoreNLhcdetc2)
                {
                    return scorenoNLhcdetc;
                }
                else if (scoreNLhcdetc >= scorenoNLhcdetc && scoreNLhcdetc >= scoreNLhcdetc2)
                {
                    return scoreNLhcdetc;
                }
                else return scoreNLhcdetc2;
            }
        }

        /// <summary>
        /// Merges two theoretical peak lists into one. The first massesLen1 entries of the first
        /// list are copied in place, and only the second list's entries chosen by GetValids2 are
        /// appended after them. The dependent, left and right fields are indices into the list, so
        /// appended entries are rewritten to their new positions. Returns the merged length.
        /// </summary>
        private static int Join(IList<double> masses1, IList<short> dependent1, IList<short> ranks1, IList<short> left1, IList<short> right1, int massesLen1, IList<double> masses2, IList<short> dependent2, IList<short> ranks2, IList<short> left2, IList<short> right2, int massesLen2, out double[] masses, out short[] dependent, out short[] ranks, out short[] left, out short[] right)
        {
            int[] valids = AndromedaScoreLinked.GetValids2(masses1, dependent1, massesLen1, masses2, dependent2, massesLen2);
            // Maps an original index in the second list to its position among the kept entries.
            var ind = valids.InverseMap();

            // Sized to exactly the kept entries, so anything in the first list beyond massesLen1
            // is left out.
            masses = new double[massesLen1 + valids.Length];
            dependent = new short[massesLen1 + valids.Length];
            left = new short[massesLen1 + valids.Length];
            right = new short[massesLen1 + valids.Length];
            for (int i = 0; i < massesLen1; i++)
            {
                masses[i] = masses1[i];
                dependent[i] = dependent1[i];
                left[i] = left1[i];
                right[i] = right1[i];
            }
            for (int i = 0; i < valids.Length; i++)
            {
                masses[i + massesLen1] = masses2[valids[i]];
                short depnt = dependent2[valids[i]];
                // Example: with massesLen1 = 10 and valids = {0, 2, 5}, an appended entry pointing
                // to original index 5 now points to 12; -1 stays -1, meaning no reference.
                dependent[i + massesLen1] = depnt == -1 ? (short)-1 : (short)(ind[depnt] + massesLen1);
                short lft = left2[valids[i]];
                // Left and right neighbours that were not kept become -1 instead of pointing to an
                // entry that was left out.
                left[i + massesLen1] = lft == -1 ? (short)-1 : ind.ContainsKey(lft) ? (short)(ind[lft] + massesLen1) : (short)-1;
                short rgt = right2[valids[i]];
                right[i + massesLen1] = rgt == -1 ? (short)-1 : ind.ContainsKey(rgt) ? (short)(ind[rgt] + massesLen1) : (short)-1;
            }
            // No ranks are produced for the merged list; the inputs' ranks are not read, and
            // callers pass the null on to the scorer.
            ranks = null;
            return masses.Length;
        }

        /// <summary>
        /// Scores ETD once per series type supplied by AndromedaScore, with the set depending on
        /// etdIncludeB, and returns the best; no neutral-loss passes run here.
        /// </summary>
        private static unsafe double ScoreSearchEngineEtd(ScoreArgs args, RankPredictionModel ipm, int nspec, double* specMasses, int* specTopx, bool* used, float* n, int nlen, float* k, int klen, string sequence1, string sequence2, PeptideModificationInfo fixedMods1, PeptideModificationInfo fixedMods2, int charge, PeptideModificationState varMods1, PeptideModificationState varMods2, double mass, double[] fixedMasses, char[] fixedMassesAas, Modification fixedNtermMod, Modification fixedCtermMod, bool[] bins, int nbins, double f, int[] ntermFragInds1, int[] ctermFragInds1, int[] ntermFragInds2, int[] ctermFragInds2, double[] ntermFragMass1, double[] ctermFragMass1, double[] ntermFragMass2, double[] ctermFragMass2, Dictionary<ushort, Modification2> specialMods, bool etdIncludeB, double topxWindow, int[] topIntens, MsmsMassAnalyzer ma)
        {
            double[] scores = new double[AndromedaScore.GetEtdSeriesTypeCount(etdIncludeB)];
            for (int i = 0; i < scores.Length; i++)
            {
                var type = AndromedaScore.GetEtdSeriesTypeAt(etdIncludeB, i);
                scores[i] = ScoreSearchEngineEtd(args, ipm, nspec, specMasses, specTopx, used, n, nlen, k, klen, sequence1, sequence2, fixedMods1, fixedMods2, charge, varMods1, varMods2, mass, fixedMasses, fixedMassesAas, fixedNtermMod, fixedCtermMod, bins, nbins, f, type, ntermFragInds1, ctermFragInds1, ntermFragInds2, ctermFragInds2, ntermFragMass1, ctermFragMass1, ntermFragMass2, ctermFragMass2, specialMods, topxWindow, topIntens, ma);
            }
            return scores.Max();
        }

        /// <summary>
        /// One ETD series type: both peptides use the FragmentationType.etd ion series, which are
        /// then merged, binned and scored like on the other paths.
        /// </summary>
        private static unsafe double ScoreSearchEngineEtd(ScoreArgs args, RankPredictionModel ipm, int nspec, double* specMasses, int* specTopx, bool* used, float* n, int nlen, float* k, int klen, string sequence1, string sequence2, PeptideModificationInfo fixedMods1, PeptideModificationInfo fixedMods2, int charge, PeptideModificationState varMods1, PeptideModificationState varMods2, double mass, double[] fixedMasses, char[] fixedMassesAas, Modification fixedNtermMod, Modification fixedCtermMod, bool[] bins, int nbins, double f, EtdSeriesType type, int[] ntermFragInds1, int[] ctermFragInds1, int[] ntermFragInds2, int[] ctermFragInds2, double[] ntermFragMass1, double[] ctermFragMass1, double[] ntermFragMass2, double[] ctermFragMass2, Dictionary<ushort, Modification2> specialMods, double topxWindow, int[] topIntens, MsmsMassAnalyzer ma)
        {
            // calc for first peptide
            int length1 = FragmentationTypeEtd.GetQueryMassesNoAnnot(args, ipm, sequence1, ntermFragInds1, ctermFragInds1, ntermFragMass1, ctermFragMass1, fixedMods1, varMods1, FragmentationType.etd, charge, out double[] masses1, out short[] dependent1, out short[] ranks1, true, out short[] left1, out short[] right1, false, false, fixedMasses, fixedMassesAas, fixedNtermMod, fixedCtermMod, type, specialMods, ma);

            // calc for second peptide
            int length2 = FragmentationTypeEtd.GetQueryMassesNoAnnot(args, ipm, sequence2, ntermFragInds2, ctermFragInds2, ntermFragMass2, ctermFragMass2, fixedMods2, varMods2, FragmentationType.etd, charge, out double[] masses2, out short[] dependent2, out short[] ranks2, true, out short[] left2, out short[] right2, false, false, fixedMasses, fixedMassesAas, fixedNtermMod, fixedCtermMod, type, specialMods, ma);

            // join the two spectra
            int massesLen = Join(masses1, dependent1, ranks1, left1, right1, length1, masses2, dependent2, ranks2, left2, right2, length2, out double[] masses, out short[] dependent, out short[] ranks, out short[] left, out short[] right);

            int[] binInds = MassListValue.CalcBinInds(args, masses, massesLen, f);
            double score = AndromedaScoreConnected.ScoreQSearchEngineM(args, massesLen, masses, dependent, ranks, left, right, nspec, specMasses, specTopx, used, n, nlen, k, klen, mass, bins, nbins, binInds, topxWindow, topIntens);
            return score;
        }

        /// <summary>
        /// Used for EThcD and EtciD: returns the larger of an HCD-type score, including
        /// neutral-loss passes when applicable, and the best ETD series score.
        /// </summary>
        private static unsafe double ScoreSearchEngineEthcd(ScoreArgs args, RankPredictionModel ipm, int nspec, double* specMasses, int* specTopx, bool* used, float* n, int nlen, float* k, int klen, string sequence1, string sequence2, PeptideModificationInfo fixedMods1, PeptideModificationInfo fixedMods2, int charge, PeptideModificationState varMods1, PeptideModificationState varMods2, bool hasNeutralLosses, double mass, double[] fixedMasses, char[] fixedMassesAas, Modification fixedNtermMod, Modification fixedCtermMod, bool[] bins, int nbins, double f, int[] ntermFragInds1, int[] ctermFragInds1, int[] ntermFragInds2, int[] ctermFragInds2, double[] ntermFragMass1, double[] ctermFragMass1, double[] ntermFragMass2, double[] ctermFragMass2, Dictionary<ushort, Modification2> specialMods, bool etdIncludeB, double topxWindow, int[] topIntens, MsmsMassAnalyzer ma)
        {
            return Math.Max(
                ScoreSearchEngineRemaining(args, ipm, nspec, specMasses, specTopx, used, n, nlen, k, klen, sequence1, sequence2, fixedMods1, fixedMods2, charge, varMods1, varMods2, FragmentationType.hcd, hasNeutralLosses, mass, fixedMasses, fixedMassesAas, fixedNtermMod, fixedCtermMod, bins, nbins, f, ntermFragInds1, ctermFragInds1, ntermFragInds2, ctermFragInds2, ntermFragMass1, ctermFragMass1, ntermFragMass2, ctermFragMass2, specialMods, topxWindow, topIntens, ma),
                ScoreSearchEngineEtd(args, ipm, nspec, specMasses, specTopx, used, n, nlen, k, klen, sequence1, sequence2, fixedMods1, fixedMods2, charge, varMods1, varMods2, mass, fixedMasses, fixedMassesAas, fixedNtermMod, fixedCtermMod, bins, nbins, f, ntermFragInds1, ctermFragInds1, ntermFragInds2, ctermFragInds2, ntermFragMass1, ctermFragMass1, ntermFragMass2, ctermFragMass2, specialMods, etdIncludeB, topxWindow, topIntens, ma)
                );
        }
    }
}
