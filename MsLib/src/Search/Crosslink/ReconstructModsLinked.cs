/*
 * Rebuilds the modified form of a peptide pair, whose second peptide may be absent, by generating
 * candidate modification placements until one matches a stored mass and, optionally, a
 * modification hash. GetModPepPair first searches with the given variable modifications and then,
 * if hasAddVmods is set, with allVmods. GetModifiedPeptide checks the unmodified pair, then
 * label-modified candidates, then hands each candidate to CheckVarMods. CheckVarMods applies the
 * variable modifications one at a time in list order and recurses depth-first.
 * ApplyVariableModification expands a single candidate for one modification over residue sites and
 * termini, and CheckList is the match test used at every stage.
 */
using BaseLibS.Mol;
using System;
using System.Collections.Generic;

using MsLib.Data.ModPep;
using MsLib.Data.Peptide;

namespace MsLib.Search.Crosslink
{
    static class ReconstructModsLinked
    {
        #region global
        /// <summary>
        /// Returns the first matching candidate from the primary search. With hasAddVmods set, it
        /// returns whatever the allVmods search yields, null included.
        /// </summary>
        internal static ModifiedPeptidePair GetModPepPair(DatabaseModifiedPeptidePair dmp, bool useModHash, Modification[] varMods, Modification2[][] labelMods, bool hasDependentMods, Modification2[][][] dependentMods, bool hasAddVmods, Modification[] allVmods, bool hasAllDependentMods, Modification2[][][] allDependentMods, double[] fixedMasses, char[] fixedMassesAas, Modification fixedNtermMod, Modification fixedCtermMod, DatabasePeptidePair p)
        {
            ModifiedPeptidePair mp = GetModifiedPeptide(p, dmp, useModHash, varMods, labelMods, hasDependentMods, dependentMods, fixedMasses, fixedMassesAas, fixedNtermMod, fixedCtermMod);
            if (mp != null)
                return mp;
            if (hasAddVmods)
                return GetModifiedPeptide(p, dmp, useModHash, allVmods, labelMods, hasAllDependentMods, allDependentMods, fixedMasses, fixedMassesAas, fixedNtermMod, fixedCtermMod);

            // Reached only when hasAddVmods is false and the primary search found no match.
            throw new Exception("Modification reconstruction did not prove to be successful from a given ModifiedPeptide and the sequence it was pointing to.");
        }

        /// <summary>
        /// Search order is unmodified pair, then label modifications, then variable modifications
        /// stacked on top. A result found at an earlier stage wins, even if a later one would also
        /// match.
        /// </summary>
        private static ModifiedPeptidePair GetModifiedPeptide(DatabasePeptidePair p, DatabaseModifiedPeptidePair dmp, bool useModHash, IList<Modification> varMods, Modification2[][] labelMods, bool hasDependentMods, Modification2[][][] dependentMods, double[] fixedMasses, char[] fixedMassesAas, Modification fixedNtermMod, Modification fixedCtermMod)
        {
            // A one-element array lets the unmodified pair go through the same CheckList and label
            // code as larger candidate sets.
            ModifiedPeptidePair[] modifiedPeptides = new ModifiedPeptidePair[] { new ModifiedPeptidePair(p) };
            ModifiedPeptidePair mp = CheckList(modifiedPeptides, dmp, useModHash);
            if (mp != null)
                return mp;

            if (labelMods != null && labelMods.Length != 0)
            {
                // modifiedPeptides is replaced by the labeled candidates, so the
                // variable-modification search below starts from them. Without label mods it
                // starts from the unmodified pair alone.
                modifiedPeptides = AndromedaScore.ApplyLabelModifications(modifiedPeptides, labelMods, hasDependentMods, dependentMods, p);
                ModifiedPeptidePair mp2 = CheckList(modifiedPeptides, dmp, useModHash);
                if (mp2 != null)
                    return mp2;
            }

            foreach (ModifiedPeptidePair _mp in modifiedPeptides)
            {
                ModifiedPeptidePair mp3 = CheckVarMods(p, dmp, useModHash, _mp, varMods, 0, fixedMasses, fixedMassesAas, fixedNtermMod, fixedCtermMod);
                if (mp3 != null)
                    return mp3;
            }


            return null;
        }


        /// <summary>
        /// Depth-first over varMods. Each list returned by ApplyVariableModification begins with
        /// its input unchanged, so a modification can also be skipped. For example, with varMods
        /// [A, B], every A-variant (including "no A") is tried with every B-variant.
        /// </summary>
        private static ModifiedPeptidePair CheckVarMods(DatabasePeptidePair p, DatabaseModifiedPeptidePair dmp, bool useModHash, ModifiedPeptidePair mp, IList<Modification> varMods, int depth, double[] fixedMasses, char[] fixedMassesAas, Modification fixedNtermMod, Modification fixedCtermMod)
        {
            // An empty varMods list, or a depth outside its range, ends the branch with null.
            if (depth < 0 || depth >= varMods.Count)
                return null;

            IEnumerable<ModifiedPeptidePair> mps = ApplyVariableModification(p, mp, varMods[depth], fixedMasses, fixedMassesAas, fixedNtermMod, fixedCtermMod);
            ModifiedPeptidePair mp1 = CheckList(mps, dmp, useModHash);
            if (mp1 != null)
                return mp1;

            // The last modification has been applied, so no deeper level remains to try.
            if (depth == varMods.Count - 1)
                return null;

            foreach (ModifiedPeptidePair _mp in mps)
            {
                ModifiedPeptidePair mp2 = CheckVarMods(p, dmp, useModHash, _mp, varMods, depth + 1, fixedMasses, fixedMassesAas, fixedNtermMod, fixedCtermMod);
                if (mp2 != null)
                    return mp2;
            }

            return null;
        }

        /// <summary>
        /// Returns the first candidate, in enumeration order, whose mass lies within
        /// AndromedaScore.massMatchTol of the stored mass. When useModHash is set, its modification
        /// hash must also equal the stored one.
        /// </summary>
        private static ModifiedPeptidePair CheckList(IEnumerable<ModifiedPeptidePair> mps, DatabaseModifiedPeptidePair dmp, bool useModHash)
        {
            foreach (ModifiedPeptidePair mp in mps)
            {
                if (Math.Abs(mp.mass - dmp.mass) < AndromedaScore.massMatchTol && (!useModHash || mp.ModificationHashCode == dmp.modHash))
                    return mp;
            }
            return null;
        }
        #endregion

        #region private
        /// <summary>
        /// The returned array starts with the input peptide, followed by internal-site placements,
        /// then peptide-1 N-term, peptide-2 N-term, peptide-1 C-term and peptide-2 C-term variants.
        /// Each terminal stage works on all candidates gathered so far, so terminal and internal
        /// placements combine.
        /// </summary>
        private static IEnumerable<ModifiedPeptidePair> ApplyVariableModification(DatabasePeptidePair p, ModifiedPeptidePair peptide, Modification mod, double[] fixedMasses, char[] fixedMassesAas, Modification fixedNtermMod, Modification fixedCtermMod)
        {
            string sequence = p.Peptide1.Sequence;
            bool nterm = p.Peptide1.IsProteinNterm;
            bool cterm = p.Peptide1.IsProteinCterm;
            // sequence2 is null when there is no second peptide, and every peptide-2 step below is
            // then skipped.
            string sequence2 = p.Peptide2?.Sequence;

            ModificationPosition position = mod.Position;

            List<ModifiedPeptidePair> modifications = new List<ModifiedPeptidePair>() { peptide };

            if (mod.IsInternal)
            {
                // Extra mass for modifications that create a new terminus. It comes from the fixed
                // terminal modification or, failing that, from a non-standard-variable terminal
                // modification already on peptide 1. The name nterm2 is also used for the C-term
                // case.
                double nterm2 = 0;
                switch (mod.NewTerminusType)
                {
                    case NewTerminusType.Nterm:
                        if (fixedNtermMod != null)
                            nterm2 = fixedNtermMod.DeltaMass;
                        else
                        {
                            ushort nterm_mod = peptide.modifications1.NTermModification;
                            // 65535 marks an empty slot here, as in every site and terminus check
                            // below.
                            if (nterm_mod != 65535)
                            {
                                Modification m = Tables.ModificationList[nterm_mod];
                                if (!Modification.IsStandardVarMod(m.ModificationType))
                                    nterm2 = m.DeltaMass;
                            }
                        }
                        break;
                    case NewTerminusType.Cterm:
                        if (fixedCtermMod != null)
                            nterm2 = fixedCtermMod.DeltaMass;
                        else
                        {
                            ushort cterm_mod = peptide.modifications1.CTermModification;
                            if (cterm_mod != 65535)
                            {
                                Modification m = Tables.ModificationList[cterm_mod];
                                if (!Modification.IsStandardVarMod(m.ModificationType))
                                    nterm2 = m.DeltaMass;
                            }
                        }
                        break;
                }

                // One pass per target amino acid. Each pass appends its results to modifications,
                // so later residues are placed on top of candidates carrying earlier ones.
                for (int index = 0; index < mod.AaCount; index++)
                {
                    char aa = mod.GetAaAt(index);

                    double fixedMass = 0;
                    // Isotopic modifications keep fixedMass at 0. For other modifications, each
                    // placed site shifts mass by DeltaMass + nterm2 - fixedMass.
                    // Array.BinarySearch assumes fixedMassesAas is sorted.
                    if (!mod.IsIsotopicMod)
                    {
                        // use fixed modifications as replacement amino acid masses, so that they won't be counted twice
                        int i = Array.BinarySearch(fixedMassesAas, aa);
                        if (i >= 0)
                            fixedMass = fixedMasses[i];
                    }

                    // mp1 and mp2 hold the single-peptide placements for the current base
                    // candidate. They are cleared for each base so the cross step pairs only
                    // placements derived from the same base.
                    HashSet<ModifiedPeptidePair> mp1 = new HashSet<ModifiedPeptidePair>();
                    HashSet<ModifiedPeptidePair> mp2 = new HashSet<ModifiedPeptidePair>();

                    HashSet<ModifiedPeptidePair> newmp = new HashSet<ModifiedPeptidePair>();

                    foreach (var mp in modifications)
                    {
                        mp1.Clear();
                        mp2.Clear();
                        List<int> pos1 = new List<int>();
                        List<int> pos2 = new List<int>();
                        // Collects free positions holding aa, leaving out the first residue for
                        // NotNterm/NotTerm and the last residue for NotCterm/NotTerm.
                        for (int i = 0; i < sequence.Length; i++)
                        {
                            if ((position == ModificationPosition.NotNterm || position == ModificationPosition.NotTerm) && i == 0)
                                continue;
                            if ((position == ModificationPosition.NotCterm || position == ModificationPosition.NotTerm) && i == sequence.Length - 1)
                                continue;
                            if (sequence[i] == aa && mp.modifications1.GetModificationAt(i) == 65535)
                                pos1.Add(i);
                        }

                        if (sequence2 != null)
                        {
                            for (int i = 0; i < sequence2.Length; i++)
                            {
                                if ((position == ModificationPosition.NotNterm || position == ModificationPosition.NotTerm) && i == 0)
                                    continue;
                                if ((position == ModificationPosition.NotCterm || position == ModificationPosition.NotTerm) && i == sequence2.Length - 1)
                                    continue;
                                if (sequence2[i] == aa && mp.modifications2.GetModificationAt(i) == 65535)
                                    pos2.Add(sequence.Length + i);
                            }
                        }

                        // Only prefixes of pos1 are placed, not every subset. For pos1 = [2, 5, 7]
                        // this gives three candidates: {2}, {2, 5} and {2, 5, 7}, with mass shifts
                        // of 1, 2 and 3 times the per-site shift.
                        for (int i = 1; i <= pos1.Count; i++)
                        {
                            ModifiedPeptidePair m = mp.Copy();
                            m.mass += i * (mod.DeltaMass + nterm2 - fixedMass);
                            for (int j = 0; j < i; j++)
                            {
                                int j2 = pos1[j];
                                m.modifications1.SetModificationAt(j2, mod.Index);
                            }

                            newmp.Add(m);
                            mp1.Add(m);
                        }
                        for (int i = 1; i <= pos2.Count; i++)
                        {
                            ModifiedPeptidePair m = mp.Copy();
                            m.mass += i * (mod.DeltaMass + nterm2 - fixedMass);
                            for (int j = 0; j < i; j++)
                            {
                                int j2 = pos2[j];
                                m.modifications2.SetModificationAt(j2 - sequence.Length, mod.Index);
                            }
                            newmp.Add(m);
                            mp2.Add(m);
                        }

                        // Pairs every peptide-1 placement with every peptide-2 placement to cover
                        // both peptides carrying the modification at once. The mass is rebuilt
                        // from the base candidate using the two placements' ModificationCount.
                        foreach (var m1 in mp1)
                        {
                            foreach (var m2 in mp2)
                            {
                                ModifiedPeptidePair m = mp.Copy();
                                m.modifications1 = m1.modifications1;
                                m.modifications2 = m2.modifications2;
                                m.mass += (m1.ModificationCount + m2.ModificationCount) * (mod.DeltaMass + nterm2 - fixedMass);

                                newmp.Add(m);
                            }
                        }
                    }


                    // New candidates are appended only after the loop over modifications, which
                    // must not change while it is being enumerated.
                    foreach (var mp in newmp)
                        modifications.Add(mp);

                }
            }

            // && binds tighter than ||: this applies to AnyNterm, or to ProteinNterm when peptide
            // 1 is at the protein N-terminus.
            if (position == ModificationPosition.AnyNterm || position == ModificationPosition.ProteinNterm && nterm)
            {
                List<ModifiedPeptidePair> newmp = new List<ModifiedPeptidePair>();
                foreach (var mp in modifications)
                {
                    // Only candidates with no N-term modification yet, and whose first residue
                    // fits a site of the modification, get a terminal variant.
                    if (mp.modifications1.NTermModification == 65535 && FitsTerm(mod, sequence[0]))
                    {
                        ModifiedPeptidePair m = mp.Copy();
                        m.mass += mod.DeltaMass;
                        if (fixedNtermMod != null)
                            m.mass -= fixedNtermMod.DeltaMass;
                        m.modifications1.NTermModification = mod.Index;
                        newmp.Add(m);
                    }
                }
                foreach (var mp in newmp)
                    modifications.Add(mp);
            }

            if (sequence2 != null)
            {
                // Same as the peptide-1 N-term step, but uses peptide 2's own protein-terminus
                // flag.
                if (position == ModificationPosition.AnyNterm || position == ModificationPosition.ProteinNterm && p.Peptide2.IsProteinNterm)
                {
                    List<ModifiedPeptidePair> newmp = new List<ModifiedPeptidePair>();
                    foreach (var mp in modifications)
                    {
                        if (mp.modifications2.NTermModification == 65535 && FitsTerm(mod, sequence2[0]))
                        {
                            ModifiedPeptidePair m = mp.Copy();
                            m.mass += mod.DeltaMass;
                            if (fixedNtermMod != null)
                                m.mass -= fixedNtermMod.DeltaMass;
                            m.modifications2.NTermModification = mod.Index;
                            newmp.Add(m);
                        }
                    }
                    foreach (var mp in newmp)
                        modifications.Add(mp);
                }
            }

            // ProteinCterm only applies when peptide 1 ends at the protein C-terminus; the last
            // residue must fit a site of the modification.
            if (position == ModificationPosition.AnyCterm || position == ModificationPosition.ProteinCterm && cterm)
            {
                List<ModifiedPeptidePair> newmp = new List<ModifiedPeptidePair>();
                foreach (var mp in modifications)
                {
                    if (mp.modifications1.CTermModification == 65535 && FitsTerm(mod, sequence[sequence.Length - 1]))
                    {
                        ModifiedPeptidePair m = mp.Copy();
                        m.mass += mod.DeltaMass;
                        if (fixedCtermMod != null)
                            m.mass -= fixedCtermMod.DeltaMass;
                        m.modifications1.CTermModification = mod.Index;
                        newmp.Add(m);
                    }
                }
                foreach (var mp in newmp)
                    modifications.Add(mp);
            }

            if (sequence2 != null)
            {
                // C-term step for peptide 2, which also builds on the peptide-2 N-term variants
                // added above.
                if (position == ModificationPosition.AnyCterm || position == ModificationPosition.ProteinCterm && p.Peptide2.IsProteinCterm)
                {
                    List<ModifiedPeptidePair> newmp = new List<ModifiedPeptidePair>();
                    foreach (var mp in modifications)
                    {
                        if (mp.modifications2.CTermModification == 65535 && FitsTerm(mod, sequence2[sequence2.Length - 1]))
                        {
                            ModifiedPeptidePair m = mp.Copy();
                            m.mass += mod.DeltaMass;
                            if (fixedCtermMod != null)
                                m.mass -= fixedCtermMod.DeltaMass;
                            m.modifications2.CTermModification = mod.Index;
                            newmp.Add(m);
                        }
                    }
                    foreach (var mp in newmp)
                        modifications.Add(mp);
                }
            }

            // Materialized as an array, since CheckVarMods enumerates the result twice.
            return modifications.ToArray();
        }

        /// <summary>
        /// A site whose Aa is '-' matches any residue; otherwise the residue must equal one of the
        /// site amino acids.
        /// </summary>
        private static bool FitsTerm(Modification modification, char c)
        {
            foreach (var site in modification.Sites)
            {
                if (site.Aa == '-' || site.Aa == c)
                    return true;
            }

            return false;
        }
        #endregion
    }
}
