/*
 * Holds one peptide from a sequence database, with the proteins it occurs in, and expands it into
 * modified variants for searching. The constructor and AddProtein record each protein entry in the
 * parallel ProteinIndices and IsMutated lists, while the terminal and proteogenomic flags build up
 * across entries. ApplyVarMods chooses the variable modification set, then
 * ApplyVariableModifications adds label mods, then each variable mod in turn with duplicate
 * filtering, then multi mods, and finally converts the results into database pairs. Read and Write
 * store a peptide in one fixed field order. The help and toBeAdded lists are per-instance scratch
 * buffers shared by the expansion calls, so two expansions running at once on one instance would
 * mix their contents.
 */
using BaseLibS.Mol;
using BaseLibS.Ms;
using BaseLibS.Num;
using MsLib.Data.ModPep;
using MsLib.Search;
using System;
using System.Collections.Generic;
using System.IO;

namespace MsLib.Data.Peptide
{
    public class DatabasePeptide
    {
        /// <summary>
        /// Protein entries for this peptide; entry k here lines up with IsMutated[k] and with key k
        /// in BasePeptides. AddProtein only appends, so the list is sorted only after
        /// SortProteinIndices.
        /// </summary>
        public List<int> ProteinIndices { get; set; }
        /// <summary>
        /// One byte per protein entry; a nonzero value marks that occurrence as mutated, and
        /// AddProtein then keeps its base sequence in BasePeptides.
        /// </summary>
        public List<byte> IsMutated { get; private set; }
        /// <summary>
        /// Stays null until the first mutated entry that comes with a base sequence, which is why
        /// Write and Read carry a presence flag for it.
        /// </summary>
        internal BasePeptides BasePeptides { get; private set; }
        /// <summary>
        /// Set from residue masses at construction and raised by ApplyFixedModifications. Write
        /// stores the value as it stands, and Read takes it back without recomputing.
        /// </summary>
        public double MonoisotopicMass { get; set; }
        public string Sequence { get; private set; }
        /// <summary>
        /// Becomes true once any added entry lies at a protein N-terminus; it gates ProteinNterm
        /// modifications.
        /// </summary>
        internal bool IsProteinNterm { get; private set; }
        /// <summary>
        /// Becomes true once any added entry lies at a protein C-terminus; it gates ProteinCterm
        /// modifications.
        /// </summary>
        internal bool IsProteinCterm { get; private set; }
        /// <summary>
        /// Stays true only while every added entry was proteogenomic; a single false entry clears
        /// it for good.
        /// </summary>
        internal bool Proteogenomic { get; private set; }
        /// <summary>
        /// Cleared at the start of each single-peptide ApplyVariableModification call and returned
        /// by it, so its contents are valid only until the next such call.
        /// </summary>
        private readonly List<ModifiedPeptide> help = new List<ModifiedPeptide>();
        /// <summary>
        /// Copies made in one pass are gathered here and appended afterwards, because help cannot
        /// grow while it is being enumerated.
        /// </summary>
        private readonly List<ModifiedPeptide> toBeAdded = new List<ModifiedPeptide>();

        public DatabasePeptide(string sequence, int proteinIndex, bool isNterm, bool isCterm, byte isMutated, string baseSequence, bool proteogenomic)
        {
            // The flags start at the neutral values of their accumulation (false for the OR-ed
            // terminal flags, true for the AND-ed proteogenomic flag), so the first AddProtein
            // call alone decides them.
            this.IsProteinNterm = false;
            this.IsProteinCterm = false;
            this.Proteogenomic = true;
            this.Sequence = sequence;
            // The mass is computed from Sequence, so Sequence must be set first. Fixed
            // modifications are not included yet.
            this.MonoisotopicMass = CalcMonoIsotopicMass();
            this.ProteinIndices = new List<int>(1);
            this.IsMutated = new List<byte>(1);
            // The first protein entry goes through the same path as later ones, so that flags and
            // base sequences are handled in one place.
            AddProtein(proteinIndex, isNterm, isCterm, isMutated, baseSequence, proteogenomic);
        }

        /// <summary>
        /// Used only by Read, which sets every property itself.
        /// </summary>
        private DatabasePeptide()
        {
        }

        /// <summary>
        /// Picks the variable modification set for this peptide and forwards it. Without additional
        /// mods, vvMods is used unchanged. With them, the set is rebuilt from vMods plus the extra
        /// mods of every protein group this peptide belongs to.
        /// </summary>
        internal IList<DatabaseModifiedPeptidePair> ApplyVarMods(Modification[] vvMods, bool hasAddtlVarMods, Modification[][] addlVmods, int[][] additionalProteinIndices, Modification[] vMods, Modification[] mMods, Modification2[][] lMods, long index, bool hasDependentMods, Modification2[][][] dependentMods, int maxMods, Dictionary<char, double> fixedMasses, Modification fixedNtermMod, Modification fixedCtermMod)
        {
            var fvMods = vvMods;
            if (hasAddtlVarMods)
            {
                var varMods = new List<Modification>();
                varMods.AddRange(vMods);
                for (var i = 0; i < additionalProteinIndices.Length; i++)
                {
                    // Group i adds addlVmods[i] only when one of this peptide's proteins is in
                    // additionalProteinIndices[i].
                    if (PeptideUtil.ProteinMatch(ProteinIndices, additionalProteinIndices[i]))
                    {
                        varMods.AddRange(addlVmods[i]);
                    }
                }
                fvMods = varMods.ToArray();
                (dependentMods, hasDependentMods) = PepUtils.CreateDependentMods(lMods, ArrayUtils.Concat(fvMods, mMods));
            }
            return ApplyVariableModifications(fvMods, mMods, lMods, hasDependentMods, dependentMods, index, maxMods, fixedMasses, fixedNtermMod, fixedCtermMod);
        }
        /// <summary>
        /// Applies variable mods to the peptides of this group
        /// </summary>
        private IList<DatabaseModifiedPeptidePair> ApplyVariableModifications(IEnumerable<Modification> varMods, Modification[] multiMods, Modification2[][] labelMods, bool hasDependentMods, Modification2[][][] dependentMods, long index, int maxMods, IDictionary<char, double> fixedMasses, Modification fixedNtermMod, Modification fixedCtermMod)
        {
            // Expansion starts from a single unmodified peptide; every later step only adds
            // variants to this list.
            IList<ModifiedPeptide> peptides = new[] { new ModifiedPeptide(this) };
            if (labelMods.Length > 0)
            {
                // Label mods are applied first and deduplicated before any variable modification
                // is placed.
                peptides = AndromedaScore.ApplyLabelModifications(peptides, labelMods, hasDependentMods, dependentMods, this);
                peptides = PeptideUtil.FilterEqualMods(peptides);
            }
            foreach (var variableModification in varMods)
            {
                // Each variable mod expands every peptide produced so far, so combinations across
                // mods build up. Filtering after each step keeps duplicates from multiplying
                // through later steps.
                peptides = ApplyVariableModification(peptides, variableModification, maxMods, fixedMasses, fixedNtermMod, fixedCtermMod);
                peptides = PeptideUtil.FilterEqualMods(peptides);
            }

            // Multi mods come last and add at most one variant per mod to each peptide.
            peptides = ApplyMultiModification(peptides, multiMods, maxMods, fixedMasses, fixedNtermMod, fixedCtermMod);

            return PeptideUtil.ConvertToDatabasePeptides(peptides, index);
        }

        /// <summary>
        /// Gives one slot per protein entry; a slot holds the base sequence only for a mutated
        /// entry that stored one, and is null otherwise.
        /// </summary>
        public string[] BasePeptideArray
        {
            get
            {
                var result = new string[IsMutated.Count];
                for (var i = 0; i < result.Length; i++)
                {
                    if (IsMutated[i] > 0 && BasePeptides != null)
                    {
                        result[i] = BasePeptides[i];
                    }
                }
                return result;
            }
        }

        /// <summary>
        /// Adds a protein
        /// </summary>
        internal void AddProtein(int proteinIndex, bool isNterm, bool isCterm, byte isMutated, string baseSequence, bool proteogenomic)
        {
            // Both lists grow together so that entry indices stay aligned.
            ProteinIndices.Add(proteinIndex);
            IsMutated.Add(isMutated);
            if (baseSequence != null)
            {
                if (isMutated > 0)
                {
                    if (BasePeptides == null)
                    {
                        BasePeptides = new BasePeptides();
                    }
                    // The key is this entry's position. That position is valid only because
                    // IsMutated was appended just above.
                    BasePeptides[IsMutated.Count - 1] = baseSequence;
                }
            }
            // The terminal flags are OR-ed across entries and are never reset to false here.
            if (isNterm) { IsProteinNterm = true; }
            if (isCterm) { IsProteinCterm = true; }
            if (!proteogenomic) { Proteogenomic = false; }
        }

        /// <summary>
        /// Calculates the monoisotopic mass of this peptide including N-terminal H and C-terminal OH
        /// </summary>
        private double CalcMonoIsotopicMass()
        {
            // Starts with the mass of the terminal H and OH groups, then adds each residue's
            // monoisotopic mass, looked up by its character.
            var result = AminoAcids.massNormalCTerminus + AminoAcids.massNormalNTerminus;
            foreach (var c in Sequence)
            {
                result += AminoAcids.AaMonoMasses[c];
            }

            return result;
        }

        /// <summary>
        /// Reads one peptide in exactly the field order Write uses; any change to one must be made
        /// in the other.
        /// </summary>
        internal static DatabasePeptide Read(BinaryReader reader)
        {
            try
            {
                var sequence = new AaSequence(reader).ToString();
                var monoisotopicMass = reader.ReadDouble();
                var proteinsCount = reader.ReadInt32();
                var nterm = reader.ReadBoolean();
                var cterm = reader.ReadBoolean();
                var proteogenomic = reader.ReadBoolean();
                var result = new DatabasePeptide
                {
                    Sequence = sequence,
                    MonoisotopicMass = monoisotopicMass,
                    ProteinIndices = new List<int>(proteinsCount),
                    IsMutated = new List<byte>(proteinsCount),
                    IsProteinNterm = nterm,
                    IsProteinCterm = cterm,
                    Proteogenomic = proteogenomic
                };
                // Pairs are read interleaved, index and then mutation byte, just as Write emits
                // them.
                for (var i = 0; i < proteinsCount; i++)
                {
                    result.ProteinIndices.Add(reader.ReadInt32());
                    result.IsMutated.Add(reader.ReadByte());
                }

                // This flag tells whether a BasePeptides block follows.
                var notNull = reader.ReadBoolean();
                if (notNull)
                {
                    result.BasePeptides = new BasePeptides(reader);
                }

                return result;
            }
            catch (EndOfStreamException)
            {
                // Running out of data, even partway through a record, yields null instead of an
                // exception; callers see null as the end of input.
                return null;
            }
        }

        /// <summary>
        /// Writes the sequence, the mass, the entry count, the three flags, the interleaved entries
        /// and an optional BasePeptides block.
        /// </summary>
        internal void Write(BinaryWriter writer)
        {
            new AaSequence(Sequence).Write(writer);
            writer.Write(MonoisotopicMass);
            writer.Write(ProteinIndices.Count);
            writer.Write(IsProteinNterm);
            writer.Write(IsProteinCterm);
            writer.Write(Proteogenomic);
            for (int i = 0; i < ProteinIndices.Count; i++)
            {
                writer.Write(ProteinIndices[i]);
                writer.Write(IsMutated[i]);
            }
            var notNull = BasePeptides != null;
            writer.Write(notNull);
            if (notNull)
            {
                BasePeptides.Write(writer);
            }
        }

        /// <summary>
        /// Adds the terminal masses plus the fixed mass of every residue in the given sequence that
        /// has one. For example, nterm 0, cterm 0, masses {C: 57.02} and "ACCK" raise the mass by
        /// 114.04. Residues missing from masses add nothing.
        /// </summary>
        internal void ApplyFixedModifications(double nterm, double cterm, Dictionary<char, double> masses, string sequence)
        {
            var mod = nterm + cterm;
            foreach (var c in sequence)
            {
                if (masses.ContainsKey(c))
                {
                    mod += masses[c];
                }
            }
            MonoisotopicMass += mod;
        }

        /// <summary>
        /// Returns the fixed-modification mass already present on a residue this mod can target, so
        /// that the mod's mass can replace it. Isotopic mods always get 0.
        /// </summary>
        internal static double GetFixedMass(IDictionary<char, double> fixedMasses, Modification mod)
        {
            if (mod.IsIsotopicMod)
            {
                return 0;
            }

            // The first targeted residue found in fixedMasses decides the result. For a mod on S
            // and T where only T is fixed, this returns T's mass.
            for (var site = 0; site < mod.AaCount; site++)
            {
                var amino = mod.GetAaAt(site);
                if (fixedMasses.ContainsKey(amino)) { return fixedMasses[amino]; }
            }
            return 0;
        }

        private IList<ModifiedPeptide> ApplyVariableModification(IEnumerable<ModifiedPeptide> peptides, Modification mod, int maxMods, IDictionary<char, double> fixedMasses, Modification fixedNtermMod, Modification fixedCtermMod)
        {
            var fixedMass = GetFixedMass(fixedMasses, mod);
            var result = new List<ModifiedPeptide>();
            foreach (var peptide in peptides)
            {
                // AddRange copies the shared help list before the next call clears it.
                result.AddRange(ApplyVariableModification(peptide, mod, Sequence, maxMods, fixedMass, fixedMasses, fixedNtermMod, fixedCtermMod));
            }
            return result;
        }

        /// <summary>
        /// Returns the input peptide plus all variants produced by placing this mod on internal
        /// sites, then on the N-terminus, then on the C-terminus. Each stage also expands the
        /// variants made by the stages before it.
        /// </summary>
        private IEnumerable<ModifiedPeptide> ApplyVariableModification(ModifiedPeptide peptide, Modification mod, string sequence, int maxMods, double fixedMass1, IDictionary<char, double> fixedMasses, Modification fixedNtermMod, Modification fixedCtermMod)
        {
            var type = mod.Position;
            help.Clear();
            help.Add(peptide);
            // Internal placement on residues, tried before the terminal stages.
            if (mod.IsInternal)
            {
                // ct is extra mass added per placed copy when the mod creates a new terminus. It
                // is the fixed terminal mod's mass, or else the mass of a non-standard mod already
                // on that terminus of the peptide.
                double ct = 0;
                switch (mod.NewTerminusType)
                {
                    case NewTerminusType.Nterm:
                        if (fixedNtermMod != null)
                        {
                            ct = fixedNtermMod.DeltaMass;
                        }
                        else
                        {
                            var n = peptide.modifications.NTermModification;
                            // ushort.MaxValue marks an empty modification slot here and throughout
                            // this class.
                            if (n != ushort.MaxValue)
                            {
                                var m = Tables.ModificationList[n];
                                if (Modification.IsStandardVarMod(m.ModificationType) == false)
                                {
                                    ct = m.DeltaMass;
                                }
                            }
                        }
                        break;
                    case NewTerminusType.Cterm:
                        if (fixedCtermMod != null)
                        {
                            ct = fixedCtermMod.DeltaMass;
                        }
                        else
                        {
                            var c = peptide.modifications.CTermModification;
                            if (c != ushort.MaxValue)
                            {
                                var m = Tables.ModificationList[c];
                                if (Modification.IsStandardVarMod(m.ModificationType) == false)
                                {
                                    ct = m.DeltaMass;
                                }
                            }
                        }
                        break;
                }

                // When no targeted residue has a fixed mass, sites are matched through mod.GetSite
                // in one pass. Otherwise each targeted residue is handled on its own with its own
                // fixed mass.
                var toAdd = fixedMass1 == 0;
                if (toAdd)
                {
                    toBeAdded.Clear();
                    // First, sites that are not tied to particular amino acids.
                    foreach (var mpep in help)
                    {
                        // m counts the mods already on this variant; it limits how many new sites
                        // may be collected.
                        var m = mpep.modifications.Count;
                        var positions = new List<int>();

                        // Find all sites that match this modification in the peptide
                        for (var i = 0; i < sequence.Length; i++)
                        {
                            // NotNterm and NotTerm skip the first residue, while NotCterm and
                            // NotTerm stop before the last one.
                            if ((type == ModificationPosition.NotNterm || type == ModificationPosition.NotTerm) && i == 0) { continue; }
                            // The loop breaks here because the last residue is the final index
                            // anyway.
                            if ((type == ModificationPosition.NotCterm || type == ModificationPosition.NotTerm) && i == sequence.Length - 1) { break; }
                            // Match && unmodified && number of mods not exceeded
                            var site = mod.GetSite(sequence[i]);
                            // A site counts only when free and while positions.Count + m <
                            // maxMods. With m = 2 and maxMods = 3, only one site is collected.
                            if (site != null && mpep.modifications.GetModificationAt(i) == ushort.MaxValue && (positions.Count + m) < maxMods) { positions.Add(i); }
                        }

                        // Variant i puts the mod on the first i collected sites. For "AMSMK" with
                        // a mod on M and no prior mods, the sites are [1, 3], giving variants {1}
                        // and {1, 3}.
                        for (var i = 1; i <= positions.Count; i++)
                        {
                            var c = mpep.Copy();
                            // Each copy adds the mod's delta and ct, minus the residue's fixed
                            // mass, which it takes the place of.
                            c.mass += i * (mod.DeltaMass + ct - fixedMass1);
                            for (var j = 0; j < i; j++)
                            {
                                c.modifications.SetModificationAt(positions[j], mod.Index);
                            }
                            toBeAdded.Add(c);
                        }
                    }

                    foreach (var modifiedPeptide in toBeAdded)
                    {
                        help.Add(modifiedPeptide);
                    }
                }
                else
                {
                    // Residues are processed in the mod's order. Isotopic mods keep deltaMass at
                    // 0, so no fixed mass is taken off.
                    for (var s = 0; s < mod.AaCount; s++)
                    {
                        var amino = mod.GetAaAt(s);
                        double deltaMass = 0;
                        if (!mod.IsIsotopicMod)
                        {
                            if (fixedMasses.ContainsKey(amino))
                            {
                                deltaMass = fixedMasses[amino];
                            }
                        }
                        // Variants made for earlier residues stay in help and are expanded again
                        // here, so a mod on S and T can yield peptides carrying both.
                        toBeAdded.Clear();
                        foreach (var mpep in help)
                        {
                            var m = mpep.modifications.Count;
                            var positions = new List<int>();

                            // Find all sites that match this modification in the peptide
                            for (var i = 0; i < sequence.Length; i++)
                            {
                                if ((type == ModificationPosition.NotNterm || type == ModificationPosition.NotTerm) && i == 0) { continue; }
                                if ((type == ModificationPosition.NotCterm || type == ModificationPosition.NotTerm) && i == sequence.Length - 1) { break; }
                                // Match && unmodified && number of mods not exceeded
                                if (sequence[i] == amino && mpep.modifications.GetModificationAt(i) == ushort.MaxValue && (positions.Count + m) < maxMods) { positions.Add(i); }
                            }

                            for (var i = 1; i <= positions.Count; i++)
                            {
                                var c = mpep.Copy();
                                // The same arithmetic as the single-pass branch, but using the
                                // fixed mass of this residue only.
                                c.mass += i * (mod.DeltaMass + ct - deltaMass);
                                for (var j = 0; j < i; j++)
                                {
                                    c.modifications.SetModificationAt(positions[j], mod.Index);
                                }
                                toBeAdded.Add(c);
                            }
                        }

                        foreach (var modifiedPeptide in toBeAdded)
                        {
                            help.Add(modifiedPeptide);
                        }
                    }
                }
            }

            // Then, sites tied to N-term
            if (type == ModificationPosition.AnyNterm ||
                (type == ModificationPosition.ProteinNterm && IsProteinNterm))
            {
                // The N-terminal stage covers every peptide in help, including the internal
                // variants made above.
                toBeAdded.Clear();
                foreach (var mpep in help)
                {
                    var mpeptideModifications = mpep.modifications;
                    // FitsTerm is told whether the first residue already carries a mod; peptides
                    // whose N-terminus is taken are skipped.
                    if ((mpeptideModifications.NTermModification == ushort.MaxValue) &&
                        PeptideUtil.FitsTerm(mod, sequence[0], (mpeptideModifications.Modifications[0] != ushort.MaxValue)))
                    {
                        var c = mpep.Copy();
                        c.mass += mod.DeltaMass;
                        if (fixedNtermMod != null)
                        {
                            // A fixed N-terminal mod's mass is taken off, so the variable terminal
                            // mod counts in its place.
                            c.mass -= fixedNtermMod.DeltaMass;
                        }
                        c.modifications.NTermModification = mod.Index;
                        toBeAdded.Add(c);
                    }
                }
                foreach (var modifiedPeptide in toBeAdded)
                {
                    help.Add(modifiedPeptide);
                }
            }
            // Then, sites tied to C-term
            if (type == ModificationPosition.AnyCterm ||
                (type == ModificationPosition.ProteinCterm && IsProteinCterm))
            {
                // Mirrors the N-terminal stage for the last residue and the C-terminal slot.
                toBeAdded.Clear();
                foreach (var mpep in help)
                {
                    var mpeptideModifications = mpep.modifications;
                    if ((mpeptideModifications.CTermModification == ushort.MaxValue) &&
                        PeptideUtil.FitsTerm(mod, sequence[sequence.Length - 1], (mpeptideModifications.Modifications[mpeptideModifications.Modifications.Length - 1] != ushort.MaxValue)))
                    {
                        var c = mpep.Copy();
                        c.mass += mod.DeltaMass;
                        if (fixedCtermMod != null)
                        {
                            c.mass -= fixedCtermMod.DeltaMass;
                        }
                        c.modifications.CTermModification = mod.Index;
                        toBeAdded.Add(c);
                    }
                }
                foreach (var modifiedPeptide in toBeAdded)
                {
                    help.Add(modifiedPeptide);
                }
            }
            // The shared buffer is returned as is. Its contents are valid only until the next
            // call.
            return help;
        }

        private IList<ModifiedPeptide> ApplyMultiModification(IEnumerable<ModifiedPeptide> peptides, Modification[] mods, int maxMods, IDictionary<char, double> fixedMasses, Modification fixedNtermMod, Modification fixedCtermMod)
        {
            var help = new List<ModifiedPeptide>();
            foreach (var peptide in peptides)
            {
                // Every input peptide is kept, followed by its multi-mod variants.
                help.AddRange(ApplyMultiModification(peptide, mods, Sequence, maxMods, fixedMasses, fixedNtermMod, fixedCtermMod));
            }
            return help;
        }

        /// <summary>
        /// Each mod is applied to the original peptide alone, so the variants carry one multi mod
        /// each and multi mods are never combined.
        /// </summary>
        private IEnumerable<ModifiedPeptide> ApplyMultiModification(ModifiedPeptide peptide, IEnumerable<Modification> mods, string sequence, int maxMods, IDictionary<char, double> fixedMasses, Modification fixedNtermMod, Modification fixedCtermMod)
        {
            var help = new List<ModifiedPeptide>() { peptide };
            foreach (var mod in mods)
            {
                var appliedMod = ApplyMultiModification(peptide, mod, sequence, maxMods, fixedMasses, fixedNtermMod, fixedCtermMod);
                if (appliedMod != null)
                {
                    help.Add(appliedMod);
                }
            }
            return help;
        }

        /// <summary>
        /// Returns a copy carrying a single placement of the mod, or null if it fits nowhere.
        /// Internal sites are tried first, then the N-terminus, then the C-terminus, and the first
        /// success returns at once.
        /// </summary>
        private ModifiedPeptide ApplyMultiModification(ModifiedPeptide peptide, Modification mod, string sequence, int maxMods, IDictionary<char, double> fixedMasses, Modification fixedNtermMod, Modification fixedCtermMod)
        {
            var type = mod.Position;
            // First, sites that are not tied to particular amino acids.
            if (mod.IsInternal)
            {
                double ct = 0;
                switch (mod.NewTerminusType)
                {
                    case NewTerminusType.Nterm:
                        if (fixedNtermMod != null)
                        {
                            ct = fixedNtermMod.DeltaMass;
                        }
                        else
                        {
                            var n = peptide.modifications.NTermModification;
                            if (n != ushort.MaxValue)
                            {
                                var m = Tables.ModificationList[n];
                                if (Modification.IsStandardVarMod(m.ModificationType) == false)
                                {
                                    ct = m.DeltaMass;
                                }
                            }
                        }
                        break;
                    case NewTerminusType.Cterm:
                        if (fixedCtermMod != null)
                        {
                            ct = fixedCtermMod.DeltaMass;
                        }
                        else
                        {
                            var c = peptide.modifications.CTermModification;
                            if (c != ushort.MaxValue)
                            {
                                var m = Tables.ModificationList[c];
                                if (Modification.IsStandardVarMod(m.ModificationType) == false)
                                {
                                    ct = m.DeltaMass;
                                }
                            }
                        }
                        break;
                }

                // Residues are tried in the mod's order; the first residue with a free site wins.
                for (var s = 0; s < mod.AaCount; s++)
                {
                    var amino = mod.GetAaAt(s);
                    double deltaMass = 0;
                    if (fixedMasses.ContainsKey(amino))
                    {
                        deltaMass = fixedMasses[amino];
                    }
                    var mpep = peptide;
                    var m = mpep.modifications.Count;
                    var positions = new List<int>();

                    // Find all sites that match this modification in the peptide
                    for (var i = 0; i < sequence.Length; i++)
                    {
                        if ((type == ModificationPosition.NotNterm || type == ModificationPosition.NotTerm) && i == 0) { continue; }
                        if ((type == ModificationPosition.NotCterm || type == ModificationPosition.NotTerm) && i == sequence.Length - 1) { break; }
                        // Sites are gathered as in the variable case, though only the first one is
                        // used below.
                        if (sequence[i] == amino && mpep.modifications.GetModificationAt(i) == ushort.MaxValue && (positions.Count + m) < maxMods) { positions.Add(i); }
                    }

                    if (positions.Count > 0)
                    {
                        var c = mpep.Copy();
                        c.mass += mod.DeltaMass + ct - deltaMass;
                        // Only the first free site receives the mod. For "AMSMK" with a mod on M,
                        // that is index 1.
                        c.modifications.SetModificationAt(positions[0], mod.Index);
                        return c;
                    }
                }
            }

            // Then, sites tied to N-term
            if (type == ModificationPosition.AnyNterm ||
                (type == ModificationPosition.ProteinNterm && IsProteinNterm))
            {
                // This stage is reached only when no internal site was used.
                var c = peptide;
                var mpeptideModifications = c.modifications;
                if ((mpeptideModifications.NTermModification == ushort.MaxValue) &&
                    PeptideUtil.FitsTerm(mod, sequence[0], (mpeptideModifications.Modifications[0] != ushort.MaxValue)))
                {
                    var c2 = c.Copy();
                    // The mod's delta is added directly; unlike the variable-mod path, no fixed
                    // terminal mass is taken off here.
                    c2.mass += mod.DeltaMass;
                    c2.modifications.NTermModification = mod.Index;
                    return c2;
                }
            }
            // Then, sites tied to C-term
            if (type == ModificationPosition.AnyCterm ||
                (type == ModificationPosition.ProteinCterm && IsProteinCterm))
            {
                var c = peptide;
                var mpeptideModifications = c.modifications;
                if ((mpeptideModifications.CTermModification == ushort.MaxValue) &&
                    PeptideUtil.FitsTerm(mod, sequence[sequence.Length - 1], (mpeptideModifications.Modifications[mpeptideModifications.Modifications.Length - 1] != ushort.MaxValue)))
                {
                    var c2 = c.Copy();
                    c2.mass += mod.DeltaMass;
                    c2.modifications.CTermModification = mod.Index;
                    return c2;
                }
            }
            // Null means this mod fit nowhere, and the caller then skips it.
            return null;
        }

        /// <summary>
        /// Ensures that the indices are sorted.
        /// </summary>
        public void SortProteinIndices()
        {
            // The same permutation is applied to both lists, so index and mutation byte stay
            // paired.
            var order = ArrayUtils.Order(ProteinIndices);
            ProteinIndices = ArrayUtils.SubList(ProteinIndices, order);
            IsMutated = ArrayUtils.SubList(IsMutated, order);
        }

        /// <summary>
        /// Equality rests on Sequence alone; protein entries, mass and flags are ignored.
        /// </summary>
        internal bool Equals(DatabasePeptide other)
        {
            if (other == null)
            {
                return false;
            }

            if (ReferenceEquals(this, other))
            {
                return true;
            }

            return Equals(other.Sequence, Sequence);
        }

        public override bool Equals(object obj)
        {
            if (obj == null)
            {
                return false;
            }

            if (ReferenceEquals(this, obj))
            {
                return true;
            }

            // The exact type must match, so an instance of a derived type never equals a
            // DatabasePeptide.
            return obj.GetType() == typeof(DatabasePeptide) && Equals((DatabasePeptide)obj);
        }

        public override int GetHashCode()
        {
            // The hash uses Sequence, in line with Equals, and a null sequence hashes to 0.
            return Sequence?.GetHashCode() ?? 0;
        }

        /// <summary>
        /// Returns a value indicating if the specified entry exists.
        /// </summary>
        /// <param name="proteinIndex">The protein index to look for.</param>
        public bool ContainsProteinIndex(int proteinIndex)
        {
            // BinarySearch is correct only when ProteinIndices is sorted ascending, for example
            // after SortProteinIndices. On an unsorted list it can miss an entry that is present.
            return ProteinIndices.BinarySearch(proteinIndex) >= 0;
        }
    }
}
