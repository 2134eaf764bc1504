/*
 * Represents a search-database entry of one peptide, or of two peptides joined by a link, and
 * expands it into every variably modified form that the search should consider. The constructors
 * and Read set the peptides and the link data; Key and MonoisotopicMass add LinkMass to the
 * peptide masses. ApplyVarMods sends unlinked entries to Peptide1 and linked ones through
 * ApplyVarModsLinked. That path applies label mods, then each variable mod in turn, then multi
 * mods, and finally converts the surviving ModifiedPeptidePair objects. The per-mod expansion
 * works inside the shared help and toBeAdded lists, so calls on one instance must not overlap.
 */
using System;
using System.Collections.Generic;
using MsLib.Data.ModPep;
using BaseLibS.Mol;
using BaseLibS.Ms;
using BaseLibS.Num;

namespace MsLib.Data.Peptide
{
    /// <summary>
    /// The code here treats ushort.MaxValue in a modification slot or a terminus field as empty,
    /// meaning no mod is set there.
    /// </summary>
    public class DatabasePeptidePair
    {
        public DatabasePeptide Peptide1 { get; set; }
        public DatabasePeptide Peptide2 { get; set; }
        /// <summary>
        /// ushort.MaxValue here marks an entry without link data: Write then omits the whole link
        /// block, including LinkMass, Msclsym and Peptide2. The two-peptide constructor sets 0
        /// instead, so such pairs are written with the block.
        /// </summary>
        public ushort SaturatedLinkCount { get; set; }
        public ushort UnsaturatedLinkCount { get; set; }
        /// <summary>
        /// Added to the peptide masses in Key and MonoisotopicMass; any nonzero value makes
        /// IsLinked true and routes ApplyVarMods through this class's own expansion.
        /// </summary>
        public double LinkMass { get; set; }
        /// <summary>
        /// Serialized as a ushort code through Util.EnumUtils, and only inside the link block.
        /// </summary>
        public MsCleavableSymmetry Msclsym { get; set; }

        /// <summary>
        /// Working list for one call of the per-form ApplyVariableModification: it is cleared,
        /// seeded with the input form, grown stage by stage and then returned itself. The caller
        /// must copy its contents before the next call, as AddRange in the list overload does.
        /// </summary>
        private readonly List<ModifiedPeptidePair> help = new List<ModifiedPeptidePair>();
        /// <summary>
        /// Collects the copies made in one stage so they can be appended to help after the foreach
        /// over help finishes; adding to a List while enumerating it throws
        /// InvalidOperationException.
        /// </summary>
        private readonly List<ModifiedPeptidePair> toBeAdded = new List<ModifiedPeptidePair>();

        /// <summary>
        /// Used only by Read; it leaves LinkMass at 0, Msclsym at its default and both link counts
        /// at the no-link marker until a link block is read.
        /// </summary>
        private DatabasePeptidePair()
        {
            this.SaturatedLinkCount = ushort.MaxValue;
            this.UnsaturatedLinkCount = ushort.MaxValue;
        }

        /// <summary>
        /// Single-peptide entry with no link block; LinkMass stays 0 unless set later, so
        /// ApplyVarMods delegates to Peptide1.
        /// </summary>
        public DatabasePeptidePair(DatabasePeptide peptide)
        {
            this.Peptide1 = peptide;
            this.SaturatedLinkCount = ushort.MaxValue;
            this.UnsaturatedLinkCount = ushort.MaxValue;
            this.Msclsym = MsCleavableSymmetry.None;
        }

        /// <summary>
        /// Same as the single-peptide constructor but keeps the given symmetry; Write stores
        /// Msclsym only once the link counts have been changed from ushort.MaxValue.
        /// </summary>
        public DatabasePeptidePair(DatabasePeptide peptide, MsCleavableSymmetry msclsym)
        {
            this.Peptide1 = peptide;
            this.SaturatedLinkCount = ushort.MaxValue;
            this.UnsaturatedLinkCount = ushort.MaxValue;
            this.Msclsym = msclsym;
        }

        /// <summary>
        /// Puts the pair in a canonical order, so building it from (A, B) or (B, A) yields the same
        /// Peptide1 and Peptide2 and therefore the same Key. For example, with sequences "PEPK" and
        /// "AEK" Compare returns a positive value, so "AEK" becomes Peptide1; equal sequences keep
        /// the given order.
        /// </summary>
        public DatabasePeptidePair(DatabasePeptide peptide1, DatabasePeptide peptide2)
        {
            if (string.Compare(peptide1.Sequence, peptide2.Sequence, StringComparison.InvariantCulture) > 0)
            {
                this.Peptide1 = peptide2;
                this.Peptide2 = peptide1;
            }
            else
            {
                this.Peptide1 = peptide1;
                this.Peptide2 = peptide2;
            }
            // Zero rather than ushort.MaxValue, so Write emits the link block and Peptide2 is
            // persisted.
            this.SaturatedLinkCount = 0;
            this.UnsaturatedLinkCount = 0;
            this.Msclsym = MsCleavableSymmetry.None;
        }

        /// <summary>
        /// Identity used to group entries: the total mass (the same sum as MonoisotopicMass), both
        /// sequences and both link counts. Because the two-peptide constructor sorts by sequence,
        /// swapped inputs give equal sequence fields.
        /// </summary>
        internal PeptideSetKey Key
        {
            get
            {
                if (this.Peptide2 == null)
                    return new PeptideSetKey(this.Peptide1.MonoisotopicMass + this.LinkMass, this.Peptide1.Sequence, null,
                                             this.SaturatedLinkCount, this.UnsaturatedLinkCount);
                return new PeptideSetKey(this.Peptide1.MonoisotopicMass + this.Peptide2.MonoisotopicMass + this.LinkMass,
                                         this.Peptide1.Sequence, this.Peptide2.Sequence,
                                         this.SaturatedLinkCount, this.UnsaturatedLinkCount);
            }
        }

        /// <summary>
        /// Entry point for variable-mod expansion. Whether a pair counts as linked depends only on
        /// LinkMass, so an entry with a Peptide2 but LinkMass 0 is expanded from Peptide1 alone,
        /// with all arguments passed on unchanged.
        /// </summary>
        public IList<DatabaseModifiedPeptidePair> ApplyVarMods(Modification[] vvMods, bool hasAddtlVarMods, Modification[][] addlVmods, int[][] additionalProteinIndices,
            Modification[] vMods, Modification[] mMods, Modification2[][] lMods, long index, bool hasDependentMods, Modification2[][][] dependentMods, int maxMods,
            Dictionary<char, double> fixedMasses, Modification fixedNtermMod, Modification fixedCtermMod)
        {
            if (this.IsLinked)
                return ApplyVarModsLinked(vvMods, hasAddtlVarMods, addlVmods, additionalProteinIndices, vMods, mMods, lMods, index,
                    hasDependentMods, dependentMods, maxMods, fixedMasses, fixedNtermMod, fixedCtermMod);
            return this.Peptide1.ApplyVarMods(vvMods, hasAddtlVarMods, addlVmods, additionalProteinIndices, vMods, mMods, lMods, index,
                hasDependentMods, dependentMods, maxMods, fixedMasses, fixedNtermMod, fixedCtermMod);
        }

        /// <summary>
        /// Uses an exact comparison with 0, so any nonzero LinkMass, even a negative one, counts as
        /// linked.
        /// </summary>
        internal bool IsLinked
        {
            get { return this.LinkMass != 0; }
        }

        /// <summary>
        /// Peptide1's mass plus LinkMass, plus Peptide2's mass when it is present; Key uses the
        /// same sum.
        /// </summary>
        public double MonoisotopicMass
        {
            get
            {
                double sum = this.Peptide1.MonoisotopicMass + this.LinkMass;
                if (this.Peptide2 != null)
                {
                    sum += this.Peptide2.MonoisotopicMass;
                }
                return sum;
            }
        }

        /// <summary>
        /// Chooses the variable mod list and the dependent mods for the linked expansion. Without
        /// additional mods, vvMods and the given dependent mods are used as passed.
        /// </summary>
        private IList<DatabaseModifiedPeptidePair> ApplyVarModsLinked(Modification[] vvMods, bool hasAddtlVarMods, Modification[][] addlVmods, int[][] additionalProteinIndices,
            Modification[] vMods, Modification[] mMods, Modification2[][] lMods, long index, bool hasDependentMods, Modification2[][][] dependentMods, int maxMods,
            Dictionary<char, double> fixedMasses, Modification fixedNtermMod, Modification fixedCtermMod)
        {
            var varMods = vvMods;
            if (hasAddtlVarMods)
            {
                // With additional mods, the list is rebuilt from vMods, not vvMods, plus every
                // additional group whose protein indices match either peptide. For example, if
                // group 0 matches only Peptide2 and group 1 matches neither, the list is vMods
                // followed by addlVmods[0].
                var tempVarModList = new List<Modification>();
                tempVarModList.AddRange(vMods);
                // additionalProteinIndices[i] and addlVmods[i] are read with the same index, so
                // the two arrays must be parallel and addlVmods must be at least as long.
                for (int i = 0; i < additionalProteinIndices.Length; i++)
                {
                    // Peptide2 is checked only when it is present.
                    if (PeptideUtil.ProteinMatch(this.Peptide1.ProteinIndices, additionalProteinIndices[i]) ||
                        (this.Peptide2 != null && PeptideUtil.ProteinMatch(this.Peptide2.ProteinIndices, additionalProteinIndices[i])))
                    {
                        tempVarModList.AddRange(addlVmods[i]);
                    }
                }
                varMods = tempVarModList.ToArray();
                // Dependent mods are recomputed because the variable mod list changed; the new
                // values replace only the local parameters, not anything the caller holds.
                var (dm, hD) = PepUtils.CreateDependentMods(lMods, ArrayUtils.Concat(varMods, mMods));
                dependentMods = dm;
                hasDependentMods = hD;
            }
            return ApplyVariableModifications(varMods, mMods, lMods, hasDependentMods, dependentMods, index, maxMods, fixedMasses,
                    fixedNtermMod, fixedCtermMod);
        }

        /// <summary>
        /// Builds the modified forms in a fixed order: label mods first, then each variable mod
        /// over all forms made so far, then multi mods. A later step can therefore add to forms
        /// that an earlier step produced. index is used only in the final conversion.
        /// </summary>
        private IList<DatabaseModifiedPeptidePair> ApplyVariableModifications(IEnumerable<Modification> varMods, Modification[] multiMods, Modification2[][] labelMods, bool hasDependentMods,
            Modification2[][][] dependentMods, long index, int maxMods, IDictionary<char, double> fixedMasses, Modification fixedNtermMod, Modification fixedCtermMod)
        {
            // Seed: one unmodified form of this pair, from which every result descends.
            IList<ModifiedPeptidePair> pairs = new[] { new ModifiedPeptidePair(this) };
            if (labelMods.Length > 0)
            {
                pairs = Search.AndromedaScore.ApplyLabelModifications(pairs, labelMods, hasDependentMods, dependentMods, this);
                // The result of each step is passed through PeptideUtil.FilterEqualMods before the
                // next step uses it, both here and after each variable mod.
                pairs = PeptideUtil.FilterEqualMods(pairs);
            }
            // The order of varMods matters: each mod sees the forms produced by the mods before
            // it, and maxMods counts the mods those already placed.
            foreach (Modification t in varMods)
            {
                pairs = ApplyVariableModification(pairs, t, maxMods, fixedMasses, fixedNtermMod, fixedCtermMod);
                pairs = PeptideUtil.FilterEqualMods(pairs);
            }
            // Multi mods run last and only once over the current forms; each form is kept, and
            // each multi mod adds at most one copy of it.
            pairs = ApplyMultiModification(pairs, multiMods, maxMods, fixedMasses, fixedNtermMod, fixedCtermMod);
            return PeptideUtil.ConvertToDatabasePeptides(pairs, index);
        }

        /// <summary>
        /// Applies every multi mod to each input form separately; the result holds each input
        /// followed by its copies, in input order.
        /// </summary>
        private IList<ModifiedPeptidePair> ApplyMultiModification(IEnumerable<ModifiedPeptidePair> peptides, Modification[] mods, int maxMods,
            IDictionary<char, double> fixedMasses, Modification fixedNtermMod, Modification fixedCtermMod)
        {
            var result = new List<ModifiedPeptidePair>();
            foreach (var peptide in peptides)
                result.AddRange(ApplyMultiModification(peptide, mods, this.Peptide1.Sequence, this.Peptide2 == null ? null : this.Peptide2.Sequence, maxMods,
                    fixedMasses, fixedNtermMod, fixedCtermMod));
            return result;
        }

        /// <summary>
        /// The result holds the input peptide once, and each mod adds at most one modified copy.
        /// </summary>
        private IEnumerable<ModifiedPeptidePair> ApplyMultiModification(ModifiedPeptidePair peptide, IEnumerable<Modification> mods, string sequence1, string sequence2, int maxMods,
            IDictionary<char, double> fixedMasses, Modification fixedNtermMod, Modification fixedCtermMod)
        {
            // The unmodified input comes first, and the copies follow in the order of mods.
            var result = new List<ModifiedPeptidePair> { peptide };
            foreach (var mod in mods)
            {
                var modifiedPeptide = ApplyMultiModification(peptide, mod, sequence1, sequence2, maxMods, fixedMasses, fixedNtermMod, fixedCtermMod);
                if (modifiedPeptide != null)
                    result.Add(modifiedPeptide);
            }
            return result;
        }

        /// <summary>
        /// Places one instance of a multi mod, or returns null when it fits nowhere. Internal
        /// placement is tried first, residue by residue. Then the termini are tried in the order
        /// Peptide1 N-term, Peptide2 N-term, Peptide1 C-term, Peptide2 C-term. The first position
        /// that fits wins, and the rest are not tried.
        /// </summary>
        private ModifiedPeptidePair ApplyMultiModification(ModifiedPeptidePair peptide, Modification mod, string sequence1, string sequence2, int maxMods,
            IDictionary<char, double> fixedMasses, Modification fixedNtermMod, Modification fixedCtermMod)
        {
            var targetSite = mod.Position;
            if (mod.IsInternal)
            {
                // Extra mass for mods that create a new terminus. It is the fixed terminal mod's
                // delta when one is given, otherwise the delta of a terminal mod already on the
                // form if that mod is not a standard variable mod. Both branches read
                // modifications1, Peptide1's record, including for C-terminal mods.
                var fnmd = 0.0;
                switch (mod.NewTerminusType)
                {
                    case NewTerminusType.Nterm:
                        if (fixedNtermMod != null)
                        {
                            fnmd = fixedNtermMod.DeltaMass;
                        }
                        else
                        {
                            var mi = peptide.modifications1.NTermModification;
                            if (mi != ushort.MaxValue)
                            {
                                var tMod = Tables.ModificationList[mi];
                                if (!Modification.IsStandardVarMod(tMod.ModificationType))
                                {
                                    fnmd = tMod.DeltaMass;
                                }
                            }
                        }
                        break;
                    case NewTerminusType.Cterm:
                        if (fixedCtermMod != null)
                        {
                            fnmd = fixedCtermMod.DeltaMass;
                        }
                        else
                        {
                            var mi = peptide.modifications1.CTermModification;
                            if (mi != ushort.MaxValue)
                            {
                                var tMod = Tables.ModificationList[mi];
                                if (!Modification.IsStandardVarMod(tMod.ModificationType))
                                {
                                    fnmd = tMod.DeltaMass;
                                }
                            }
                        }
                        break;
                }
                // Residues are tried in the mod's own order; the first residue with any free site
                // produces the result, so later residues are not considered.
                for (int i = 0; i < mod.AaCount; i++)
                {
                    var aa = mod.GetAaAt(i);
                    var fixedMass = 0.0;
                    // fixedMass is subtracted in the mass change below; residues without an entry
                    // in fixedMasses subtract 0.
                    if (fixedMasses.ContainsKey(aa))
                        fixedMass = fixedMasses[aa];
                    var pep = peptide;
                    // Pair mod count
                    var pmc = pep.ModificationCount;
                    var sites = new List<int>();
                    for (int j = 0; j < sequence1.Length; j++)
                    {
                        // NotNterm and NotTerm skip the first residue, and NotCterm and NotTerm
                        // skip the last; each peptide of the pair is checked against its own
                        // termini.
                        if ((targetSite == ModificationPosition.NotNterm || targetSite == ModificationPosition.NotTerm) && j == 0)
                           continue;
                        if ((targetSite == ModificationPosition.NotCterm || targetSite == ModificationPosition.NotTerm) && j == sequence1.Length - 1)
                            continue;
                        // A site must hold the mod's residue and carry no mod yet.
                        if (sequence1[j] == aa && pep.modifications1.GetModificationAt(j) == ushort.MaxValue && (sites.Count + pmc) < maxMods)
                            sites.Add(j);
                    }
                    if (sequence2 != null)
                    {
                        for (int j = 0; j < sequence2.Length; j++)
                        {
                            if ((targetSite == ModificationPosition.NotNterm || targetSite == ModificationPosition.NotTerm) && j == 0)
                                continue;
                            if ((targetSite == ModificationPosition.NotCterm || targetSite == ModificationPosition.NotTerm) && j == sequence2.Length - 1)
                                continue;
                            // Peptide2 sites go into the same list, offset by sequence1.Length.
                            // For a Peptide1 of length 8, Peptide2 position 3 is stored as 11 and
                            // decoded below by subtracting 8.
                            if (sequence2[j] == aa && pep.modifications2.GetModificationAt(j) == ushort.MaxValue && (sites.Count + pmc) < maxMods)
                                sites.Add(sequence1.Length + j);
                        }
                    }
                    // Only sites[0], the earliest free site with Peptide1 positions before
                    // Peptide2 ones, receives the mod, so one call adds at most one instance.
                    if (sites.Count > 0)
                    {
                        var result = pep.Copy();
                        result.mass += mod.DeltaMass + fnmd - fixedMass;
                        var j = sites[0];
                        if (j < sequence1.Length)
                        {
                            result.modifications1.SetModificationAt(j, mod.Index);
                        }
                        else
                        {
                            result.modifications2.SetModificationAt(j - sequence1.Length, mod.Index);
                        }
                        return result;
                    }
                }
            }
            // Terminal placement, reached when the mod is not internal or no internal site was
            // found. ProteinNterm applies only when the peptide begins a protein, while AnyNterm
            // always applies.
            if (targetSite == ModificationPosition.AnyNterm || (targetSite == ModificationPosition.ProteinNterm && this.Peptide1.IsProteinNterm))
            {
                var pep = peptide;
                // The N-term slot must be empty and PeptideUtil.FitsTerm must accept the mod for
                // the first residue; its last argument tells whether that residue already carries
                // a mod.
                if (pep.modifications1.NTermModification == ushort.MaxValue && PeptideUtil.FitsTerm(mod, sequence1[0], pep.modifications1.Modifications[0] != ushort.MaxValue))
                {
                    var result = pep.Copy();
                    // Unlike the variable-mod path, no fixed terminal mod mass is subtracted here.
                    result.mass += mod.DeltaMass;
                    result.modifications1.NTermModification = mod.Index;
                    return result;
                }
            }
            // sequence2 is null exactly when Peptide2 is, because both list overloads derive it
            // from Peptide2.
            if (this.Peptide2 != null)
            {
                if (targetSite == ModificationPosition.AnyNterm || (targetSite == ModificationPosition.ProteinNterm && this.Peptide2.IsProteinNterm))
                {
                    var pep = peptide;
                    if (pep.modifications2.NTermModification == ushort.MaxValue && PeptideUtil.FitsTerm(mod, sequence2[0], pep.modifications2.Modifications[0] != ushort.MaxValue))
                    {
                        var result = pep.Copy();
                        result.mass += mod.DeltaMass;
                        result.modifications2.NTermModification = mod.Index;
                        return result;
                    }
                }
            }
            if (targetSite == ModificationPosition.AnyCterm || (targetSite == ModificationPosition.ProteinCterm && this.Peptide1.IsProteinCterm))
            {
                var pep = peptide;
                if (pep.modifications1.CTermModification == ushort.MaxValue && PeptideUtil.FitsTerm(mod, sequence1[sequence1.Length - 1],
                    pep.modifications1.Modifications[pep.modifications1.Modifications.Length - 1] != ushort.MaxValue))
                {
                    var result = pep.Copy();
                    result.mass += mod.DeltaMass;
                    result.modifications1.CTermModification = mod.Index;
                    return result;
                }
            }
            if (this.Peptide2 != null)
            {
                if (targetSite == ModificationPosition.AnyCterm || (targetSite == ModificationPosition.ProteinCterm && this.Peptide2.IsProteinCterm))
                {
                    var pep = peptide;
                    if (pep.modifications2.CTermModification == ushort.MaxValue && PeptideUtil.FitsTerm(mod, sequence2[sequence2.Length - 1],
                        pep.modifications2.Modifications[pep.modifications2.Modifications.Length - 1] != ushort.MaxValue))
                    {
                        var result = pep.Copy();
                        result.mass += mod.DeltaMass;
                        result.modifications2.CTermModification = mod.Index;
                        return result;
                    }
                }
            }
            // Neither internal nor terminal placement fit, so this mod adds no copy of the form.
            return null;
        }

        /// <summary>
        /// Expands every input form by one variable mod and concatenates the results. The fixed
        /// mass is looked up once here and decides which internal branch the per-form overload
        /// takes.
        /// </summary>
        internal IList<ModifiedPeptidePair> ApplyVariableModification(IEnumerable<ModifiedPeptidePair> peptides, Modification mod, int maxMods,
            IDictionary<char, double> fixedMasses, Modification fixedNtermMod, Modification fixedCtermMod)
        {
            var fixedMass1 = DatabasePeptide.GetFixedMass(fixedMasses, mod);
            var result = new List<ModifiedPeptidePair>();
            // AddRange copies the contents of the shared help list at once; keeping the returned
            // list instead would leave it to be cleared by the next iteration.
            foreach (var peptide in peptides)
                result.AddRange(ApplyVariableModification(peptide, mod, this.Peptide1.Sequence, this.Peptide2 == null ? null : this.Peptide2.Sequence, maxMods, fixedMass1,
                    fixedMasses, fixedNtermMod, fixedCtermMod));
            return result;
        }

        /// <summary>
        /// Returns the input form plus every form made by adding this mod. The stages run in order:
        /// internal sites, Peptide1 N-term, Peptide2 N-term, Peptide1 C-term, Peptide2 C-term. Each
        /// stage extends every form in help, including those made by earlier stages, so internal
        /// and terminal instances combine.
        /// </summary>
        private IEnumerable<ModifiedPeptidePair> ApplyVariableModification(ModifiedPeptidePair peptide, Modification mod, string sequence1, string sequence2, int maxMods, double fixedMass1,
            IDictionary<char, double> fixedMasses, Modification fixedNtermMod, Modification fixedCtermMod)
        {
            var targetSite = mod.Position;

            // Resets the shared list; the caller must already have copied the previous call's
            // contents.
            help.Clear();
            help.Add(peptide);

            if (mod.IsInternal)
            {
                // Computed the same way as in the multi-mod path, from the input form only and
                // before any copies are made.
                var fnmd = 0.0;
                switch (mod.NewTerminusType)
                {
                    case NewTerminusType.Nterm:
                        if (fixedNtermMod != null)
                        {
                            fnmd = fixedNtermMod.DeltaMass;
                        }
                        else
                        {
                            var mi = peptide.modifications1.NTermModification;
                            if (mi != ushort.MaxValue)
                            {
                                var tMod = Tables.ModificationList[mi];
                                if (!Modification.IsStandardVarMod(tMod.ModificationType))
                                {
                                    fnmd = tMod.DeltaMass;
                                }
                            }
                        }
                        break;
                    case NewTerminusType.Cterm:
                        if (fixedCtermMod != null)
                        {
                            fnmd = fixedCtermMod.DeltaMass;
                        }
                        else
                        {
                            var mi = peptide.modifications1.CTermModification;
                            if (mi != ushort.MaxValue)
                            {
                                var tMod = Tables.ModificationList[mi];
                                if (!Modification.IsStandardVarMod(tMod.ModificationType))
                                {
                                    fnmd = tMod.DeltaMass;
                                }
                            }
                        }
                        break;
                }
                // When GetFixedMass gives exactly 0.0, the mod's residues are matched through
                // GetSite in one pass with fixedMass1 as the subtracted mass. Otherwise each
                // residue of the mod gets its own pass with its own fixed mass.
                var pepMode = fixedMass1 == 0.0;
                if (pepMode)
                {
                    // Cleared for each stage, so only that stage's copies are appended.
                    this.toBeAdded.Clear();
                    foreach (var pair in help)
                    {
                        var pmc = pair.ModificationCount;
                        var sites = new List<int>();
                        for (var j = 0; j < sequence1.Length; j++)
                        {
                            if ((targetSite == ModificationPosition.NotNterm || targetSite == ModificationPosition.NotTerm) && j == 0)
                                continue;
                            if ((targetSite == ModificationPosition.NotCterm || targetSite == ModificationPosition.NotTerm) && j == sequence1.Length - 1)
                                continue;
                            if (mod.GetSite(sequence1[j]) != null && pair.modifications1.GetModificationAt(j) == ushort.MaxValue && (sites.Count + pmc) < maxMods)
                                sites.Add(j);
                        }
                        if (sequence2 != null)
                        {
                            for (var j = 0; j < sequence2.Length; j++)
                            {
                                if ((targetSite == ModificationPosition.NotNterm || targetSite == ModificationPosition.NotTerm) && j == 0)
                                    continue;
                                if ((targetSite == ModificationPosition.NotCterm || targetSite == ModificationPosition.NotTerm) && j == sequence2.Length - 1)
                                    continue;
                                if (mod.GetSite(sequence2[j]) != null && pair.modifications2.GetModificationAt(j) == ushort.MaxValue && (sites.Count + pmc) < maxMods)
                                    sites.Add(sequence1.Length + j);
                            }
                        }
                        // Copies carry the mod on the first i sites, for i from 1 to sites.Count,
                        // so only prefixes of the site list are made, not every subset. For sites
                        // [2, 5, 9] this yields {2}, {2, 5} and {2, 5, 9}, with the mass changed
                        // by 1, 2 and 3 times the per-site change.
                        for (var i = 1; i <= sites.Count; i++)
                        {
                            var result = pair.Copy();
                            // Per-site change: the mod delta plus the new-terminus mass fnmd minus
                            // the fixed mass, multiplied by the number of placed instances.
                            result.mass += i * (mod.DeltaMass + fnmd - fixedMass1);
                            for (int j = 0; j < i; j++)
                            {
                                int ix = sites[j];
                                if (ix < sequence1.Length)
                                {
                                    result.modifications1.SetModificationAt(ix, mod.Index);
                                }
                                else
                                {
                                    result.modifications2.SetModificationAt(ix - sequence1.Length, mod.Index);
                                }
                            }
                            this.toBeAdded.Add(result);
                        }
                    }
                    // Appended only after the loop, because help is being enumerated.
                    foreach (var pair in this.toBeAdded)
                    {
                        help.Add(pair);
                    }
                }
                else
                {
                    // Each residue pass runs over help, including the forms from earlier passes,
                    // so instances on different residues combine. For a mod on S and T, the S pass
                    // adds S-modified forms, and the T pass then extends both the input and those
                    // forms.
                    for (int n = 0; n < mod.AaCount; n++)
                    {
                        var aa = mod.GetAaAt(n);
                        var fixedMass = 0.0;
                        // Isotopic mods subtract no fixed residue mass.
                        if (!mod.IsIsotopicMod)
                        {
                            if (fixedMasses.ContainsKey(aa))
                                fixedMass = fixedMasses[aa];
                        }
                        this.toBeAdded.Clear();
                        foreach (var pair in help)
                        {
                            var pmc = pair.ModificationCount;
                            var sites = new List<int>();
                            for (int j = 0; j < sequence1.Length; j++)
                            {
                                if ((targetSite == ModificationPosition.NotNterm || targetSite == ModificationPosition.NotTerm) && j == 0)
                                    continue;
                                if ((targetSite == ModificationPosition.NotCterm || targetSite == ModificationPosition.NotTerm) && j == sequence1.Length - 1)
                                    continue;
                                if (sequence1[j] == aa && pair.modifications1.GetModificationAt(j) == ushort.MaxValue && (sites.Count + pmc) < maxMods)
                                    sites.Add(j);
                            }
                            if (sequence2 != null)
                            {
                                for (int j = 0; j < sequence2.Length; j++)
                                {
                                    if ((targetSite == ModificationPosition.NotNterm || targetSite == ModificationPosition.NotTerm) && j == 0)
                                        continue;
                                    if ((targetSite == ModificationPosition.NotCterm || targetSite == ModificationPosition.NotTerm) && j == sequence2.Length - 1)
                                        continue;
                                    if (sequence2[j] == aa && pair.modifications2.GetModificationAt(j) == ushort.MaxValue && (sites.Count + pmc) < maxMods)
                                        sites.Add(sequence1.Length + j);
                                }
                            }
                            for (int i = 1; i <= sites.Count; i++)
                            {
                                var result = pair.Copy();
                                result.mass += i * (mod.DeltaMass + fnmd - fixedMass);
                                for (int j = 0; j < i; j++)
                                {
                                    int ix = sites[j];
                                    if (ix < sequence1.Length)
                                    {
                                        result.modifications1.SetModificationAt(ix, mod.Index);
                                    }
                                    else
                                    {
                                        result.modifications2.SetModificationAt(ix - sequence1.Length, mod.Index);
                                    }
                                }
                                this.toBeAdded.Add(result);
                            }
                        }
                        foreach (var pair in this.toBeAdded)
                        {
                            help.Add(pair);
                        }
                    }
                }
            }

            // Every form in help that has a free N-term slot and fits gets one copy with the mod
            // placed there.
            if (targetSite == ModificationPosition.AnyNterm || (targetSite == ModificationPosition.ProteinNterm && this.Peptide1.IsProteinNterm))
            {
                this.toBeAdded.Clear();
                foreach (var pair in help)
                {
                    if (pair.modifications1.NTermModification == ushort.MaxValue && PeptideUtil.FitsTerm(mod, sequence1[0], pair.modifications1.Modifications[0] != ushort.MaxValue))
                    {
                        var result = pair.Copy();
                        result.mass += mod.DeltaMass;
                        // A given fixed N-term mod is replaced, so its delta is taken off the
                        // copy's mass.
                        if (fixedNtermMod != null)
                        {
                            result.mass -= fixedNtermMod.DeltaMass;
                        }
                        result.modifications1.NTermModification = mod.Index;
                        this.toBeAdded.Add(result);
                    }
                }
                foreach (var pair in this.toBeAdded)
                {
                    help.Add(pair);
                }
            }
            // Peptide2's N-terminus gets its own stage, so successive stages can put the mod on
            // both N-termini of one form.
            if (this.Peptide2 != null)
            {
                if (targetSite == ModificationPosition.AnyNterm || (targetSite == ModificationPosition.ProteinNterm && this.Peptide2.IsProteinNterm))
                {
                    this.toBeAdded.Clear();
                    foreach (var pair in help)
                    {
                        if (pair.modifications2.NTermModification == ushort.MaxValue && PeptideUtil.FitsTerm(mod, sequence2[0], pair.modifications2.Modifications[0] != ushort.MaxValue))
                        {
                            var result = pair.Copy();
                            result.mass += mod.DeltaMass;
                            if (fixedNtermMod != null)
                            {
                                result.mass -= fixedNtermMod.DeltaMass;
                            }
                            result.modifications2.NTermModification = mod.Index;
                            this.toBeAdded.Add(result);
                        }
                    }
                    foreach (var pair in this.toBeAdded)
                    {
                        help.Add(pair);
                    }
                }
            }
            // The C-terminal stages mirror the N-terminal ones and subtract a given fixed C-term
            // mod in the same way.
            if (targetSite == ModificationPosition.AnyCterm || (targetSite == ModificationPosition.ProteinCterm && this.Peptide1.IsProteinCterm))
            {
                this.toBeAdded.Clear();
                foreach (var pair in help)
                {
                    if (pair.modifications1.CTermModification == ushort.MaxValue && PeptideUtil.FitsTerm(mod, sequence1[sequence1.Length - 1],
                        pair.modifications1.Modifications[pair.modifications1.Modifications.Length - 1] != ushort.MaxValue))
                    {
                        var result = pair.Copy();
                        result.mass += mod.DeltaMass;
                        if (fixedCtermMod != null)
                        {
                            result.mass -= fixedCtermMod.DeltaMass;
                        }
                        result.modifications1.CTermModification = mod.Index;
                        this.toBeAdded.Add(result);
                    }
                }
                foreach (var pair in this.toBeAdded)
                {
                    help.Add(pair);
                }
            }
            if (this.Peptide2 != null)
            {
                if (targetSite == ModificationPosition.AnyCterm || (targetSite == ModificationPosition.ProteinCterm && this.Peptide2.IsProteinCterm))
                {
                    this.toBeAdded.Clear();
                    foreach (var pair in help)
                    {
                        if (pair.modifications2.CTermModification == ushort.MaxValue && PeptideUtil.FitsTerm(mod, sequence2[sequence2.Length - 1],
                            pair.modifications2.Modifications[pair.modifications2.Modifications.Length - 1] != ushort.MaxValue))
                        {
                            var result = pair.Copy();
                            result.mass += mod.DeltaMass;
                            if (fixedCtermMod != null)
                            {
                                result.mass -= fixedCtermMod.DeltaMass;
                            }
                            result.modifications2.CTermModification = mod.Index;
                            this.toBeAdded.Add(result);
                        }
                    }
                    foreach (var pair in this.toBeAdded)
                    {
                        help.Add(pair);
                    }
                }
            }
            // The shared field itself is returned, not a copy.
            return help;
        }

        /// <summary>
        /// Reads one record written by Write: Peptide1 and a link flag, then, if the flag is set,
        /// the two link counts, LinkMass, the symmetry code, a Peptide2 flag and Peptide2. Returns
        /// null when the stream ends anywhere in the record, so a cut-off record is dropped and a
        /// reading loop can stop at end of stream.
        /// </summary>
        public static DatabasePeptidePair Read(System.IO.BinaryReader reader)
        {
            try
            {
                var result = new DatabasePeptidePair
                {
                    Peptide1 = DatabasePeptide.Read(reader),
                };
                // Without the flag, the counts stay ushort.MaxValue, LinkMass 0 and Peptide2 null,
                // so Write again omits the block.
                var links = reader.ReadBoolean();
                if (links)
                {
                    result.SaturatedLinkCount = reader.ReadUInt16();
                    result.UnsaturatedLinkCount = reader.ReadUInt16();
                    result.LinkMass = reader.ReadDouble();
                    result.Msclsym = Util.EnumUtils.ToMsCleavableSym(reader.ReadUInt16());
                    var pep2Exists = reader.ReadBoolean();
                    if (pep2Exists)
                    {
                        result.Peptide2 = DatabasePeptide.Read(reader);
                    }
                }
                return result;
            }
            catch (System.IO.EndOfStreamException)
            {
                return null;
            }
        }

        /// <summary>
        /// Sorts each peptide's protein indices, skipping Peptide2 when it is absent.
        /// </summary>
        public void SortProteinIndices()
        {
            this.Peptide1.SortProteinIndices();
            if (this.Peptide2 != null)
            {
                this.Peptide2.SortProteinIndices();
            }
        }

        /// <summary>
        /// The layout must match Read field for field; changing the order or the types here breaks
        /// reading of stored data.
        /// </summary>
        internal void Write(System.IO.BinaryWriter writer)
        {
            Peptide1.Write(writer);
            // The link block depends on SaturatedLinkCount alone, and Peptide2 is written only
            // inside it, so a Peptide2 on an entry whose count is ushort.MaxValue is not stored.
            var links = this.SaturatedLinkCount != ushort.MaxValue;
            writer.Write(links);
            if (links)
            {
                writer.Write(this.SaturatedLinkCount);
                writer.Write(this.UnsaturatedLinkCount);
                writer.Write(this.LinkMass);
                // Written as the ushort code that Read turns back with ToMsCleavableSym.
                writer.Write(Util.EnumUtils.FromMsCleavableSym(this.Msclsym));
                var pep2Exists = this.Peptide2 != null;
                writer.Write(pep2Exists);
                if (pep2Exists)
                {
                    this.Peptide2.Write(writer);
                }
            }
        }
    }
}
