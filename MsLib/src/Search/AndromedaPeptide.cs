using System;
using System.Globalization;
using System.IO;
using System.Linq;
using BaseLibS.Mol;
using BaseLibS.Ms.Data.Protein;

namespace MsLib.Search {
    /// <summary>
    /// One Andromeda hit for a spectrum: a peptide, or for cross-links a pair of peptides with
    /// their link pattern, with score, theoretical mass and mass deviation.
    /// </summary>
    public class AndromedaPeptide : IDisposable {
        public AndromedaMonoPeptide Peptide1 { get; private set; }
        public AndromedaMonoPeptide Peptide2 { get; private set; }
        public double Score { get; set; }
        public double Mass { get; }
        public double DeltaMass { get; }
        public int Charge { get; }
        public double Pep { get; set; } = double.NaN;
        public LinkPatternData LinkPatternData { get; }

        /// <summary>
        /// For cross-links, the smaller number of matched fragments of the two peptides (of the
        /// one peptide when there is no second); what the minimum-match filter compares.
        /// </summary>
        public int MinCountCross { get; }

        public AndromedaPeptide(AndromedaMonoPeptide peptide1, double mass, int charge, double deltaMass, double pep,
            double score, AndromedaMonoPeptide peptide2, LinkPatternData linkPatternData)
            : this(peptide1, mass, charge, deltaMass, pep, score,
                peptide2 == null ? peptide1.Nmatches : Math.Min(peptide1.Nmatches, peptide2.Nmatches), peptide2,
                linkPatternData) {
        }

        /// <summary>A hit with the match count given rather than taken from the peptides.</summary>
        public AndromedaPeptide(AndromedaMonoPeptide peptide1, double mass, int charge, double deltaMass, double pep,
            double score, int minCountCross, AndromedaMonoPeptide peptide2, LinkPatternData linkPatternData) {
            Peptide1 = peptide1;
            Mass = mass;
            Charge = charge;
            DeltaMass = deltaMass;
            Pep = pep;
            Score = score;
            MinCountCross = minCountCross;
            Peptide2 = peptide2;
            LinkPatternData = linkPatternData;
        }

        public AndromedaPeptide(BinaryReader reader) {
            Peptide1 = new AndromedaMonoPeptide(reader);
            Peptide2 = reader.ReadBoolean() ? new AndromedaMonoPeptide(reader) : null;
            Score = reader.ReadDouble();
            Mass = reader.ReadDouble();
            DeltaMass = reader.ReadDouble();
            Charge = reader.ReadInt32();
            Pep = reader.ReadDouble();
            MinCountCross = reader.ReadInt32();
            if (reader.ReadBoolean()) {
                LinkPatternData = new LinkPatternData(reader.ReadString(), reader.ReadString(), reader.ReadString(),
                    reader.ReadString(), reader.ReadString());
            }
        }

        public void Write(BinaryWriter writer) {
            Peptide1.Write(writer);
            writer.Write(Peptide2 != null);
            Peptide2?.Write(writer);
            writer.Write(Score);
            writer.Write(Mass);
            writer.Write(DeltaMass);
            writer.Write(Charge);
            writer.Write(Pep);
            writer.Write(MinCountCross);
            writer.Write(LinkPatternData != null);
            if (LinkPatternData != null) {
                writer.Write(LinkPatternData.InterLinks);
                writer.Write(LinkPatternData.IntraLinks1);
                writer.Write(LinkPatternData.IntraLinks2);
                writer.Write(LinkPatternData.UnsaturatedLinks1);
                writer.Write(LinkPatternData.UnsaturatedLinks2);
            }
        }

        /// <summary>Highest mutation count over the proteins of the first peptide; 0 if it occurs unmutated anywhere.</summary>
        public byte IsAlwaysMutated => Peptide1.IsMutated.Length == 0 ? (byte) 0 : Peptide1.IsMutated.Min();

        public bool Proteogenomic => Peptide1.Proteogenomic || (Peptide2?.Proteogenomic ?? false);

        /// <summary>
        /// Parses a result line as AndromedaAnalysisResults writes it: sequence, score,
        /// theoretical mass, mass deviation, modifications, proteins, charge, proteogenomic flag;
        /// for cross-links then the second peptide (sequence, modifications, proteins, flag; "-"
        /// if absent), the five link-pattern columns, the two partial scores, match counts and
        /// fragment overlaps.
        /// </summary>
        public static AndromedaPeptide FromString(string line, ProteinSet proteinSet) {
            string[] w = line.Split('\t');
            var p1 = Mono(w[0], w[4], w[5], w[7], proteinSet);
            AndromedaMonoPeptide p2 = null;
            LinkPatternData link = null;
            if (w.Length > 8 && w[8] != "-") {
                p2 = Mono(w[8], w[9], w[10], w[11], proteinSet);
            }
            if (w.Length > 12) {
                link = new LinkPatternData(w[12], w[13], w[14], w[15], w[16]);
                p1.PartialScore = D(w[17]);
                p1.Nmatches = int.Parse(w[19]);
                p1.FragOverlap = int.Parse(w[21]);
                if (p2 != null) {
                    p2.PartialScore = D(w[18]);
                    p2.Nmatches = int.Parse(w[20]);
                    p2.FragOverlap = int.Parse(w[22]);
                }
            }
            return new AndromedaPeptide(p1, D(w[2]), int.Parse(w[6]), D(w[3]), double.NaN, D(w[1]), p2, link);
        }

        /// <summary>DIA queries keep their hits in the same line format.</summary>
        public static AndromedaPeptide FromStringDia(string line, ProteinSet proteinSet) {
            return FromString(line, proteinSet);
        }

        private static AndromedaMonoPeptide Mono(string sequence, string mods, string proteins, string proteogenomic,
            ProteinSet proteinSet) {
            var p = new AndromedaMonoPeptide(sequence, mods.Length == 0 ? null : PeptideModificationState.Parse(mods)) {
                Proteogenomic = bool.Parse(proteogenomic)
            };
            p.ParseProteins(proteins, proteinSet);
            return p;
        }

        private static double D(string s) {
            return double.TryParse(s, NumberStyles.Float, CultureInfo.CurrentCulture, out double d)
                ? d : double.Parse(s, CultureInfo.InvariantCulture);
        }

        /// <summary>Two peptides of one spectrum joined by a link pattern.</summary>
        public bool IsDipeptide => Peptide2 != null && LinkPatternData != null;

        /// <summary>Two peptides, linked or not.</summary>
        public bool IsDipeptide2 => Peptide2 != null;

        /// <summary>A link with one free end ("a;" entries in the unsaturated columns).</summary>
        public bool IsMonolinkedPeptide => LinkPatternData != null &&
            (HasLinks(LinkPatternData.UnsaturatedLinks1) || HasLinks(LinkPatternData.UnsaturatedLinks2));

        /// <summary>A link within one peptide ("a:b;" entries in the intra columns).</summary>
        public bool IsLooplinkedPeptide => LinkPatternData != null &&
            (HasLinks(LinkPatternData.IntraLinks1) || HasLinks(LinkPatternData.IntraLinks2));

        private static bool HasLinks(string links) => links != null && links.Contains(';');

        /// <summary>Mass deviation relative to the theoretical mass, in ppm.</summary>
        public double MassErrorPpm => DeltaMass / Mass * 1e6;

        /// <summary>
        /// The second input of the PEP model besides the score: the log of the peptide length,
        /// summed over both peptides of a pair.
        /// </summary>
        public double GetSecondDimension() {
            return Math.Log(Peptide1.Sequence.Length + (Peptide2?.Sequence.Length ?? 0));
        }

        /// <summary>True if every peptide occurs in at least one protein that is not a decoy.</summary>
        public bool IsForward(ProteinSet proteinSet) {
            return IsForward(Peptide1, proteinSet) && (Peptide2 == null || IsForward(Peptide2, proteinSet));
        }

        /// <summary>A pair of which one peptide is forward and the other a decoy.</summary>
        public bool IsHalfDecoy(ProteinSet proteinSet) {
            return Peptide2 != null && IsForward(Peptide1, proteinSet) != IsForward(Peptide2, proteinSet);
        }

        private static bool IsForward(AndromedaMonoPeptide peptide, ProteinSet proteinSet) {
            return peptide.ProteinIndices.Any(i => i >= 0 && !proteinSet.GetIsDecoy(i));
        }

        /// <summary>Accessions of the proteins the (first) peptide occurs in.</summary>
        public string[] GetProteinIds(ProteinSet proteinSet) {
            return Peptide1.ProteinIndices.Where(i => i >= 0).Select(proteinSet.GetName).ToArray();
        }

        /// <summary>True if any of the peptides occurs in a protein that is not a decoy.</summary>
        public bool HasAForwardHit(ProteinSet proteinSet) {
            return IsForward(Peptide1, proteinSet) || (Peptide2 != null && IsForward(Peptide2, proteinSet));
        }

        /// <summary>The modifications of the (first) peptide without its labels.</summary>
        public PeptideModificationState GetTrueModifications() {
            return Peptide1.Modifications?.GetTrueModifications() ?? new PeptideModificationState(Peptide1.Sequence.Length);
        }

        /// <summary>
        /// Whether every placed modification fits where it sits: a known modification, on a
        /// residue it names (a terminal one also on the residue at its end), and the terminal
        /// places holding terminal modifications of that end.
        /// </summary>
        public bool ValidModifications() {
            return ValidModifications(Peptide1) && (Peptide2 == null || ValidModifications(Peptide2));
        }

        private static bool ValidModifications(AndromedaMonoPeptide peptide) {
            PeptideModificationState mods = peptide.Modifications;
            if (mods == null) {
                return true;
            }
            string sequence = peptide.Sequence;
            for (int i = 0; i < mods.Length; i++) {
                ushort m = mods.GetModificationAt(i);
                // Indices past the table are the special labels the search places (NeuCode, GroupParams.GetSpecialMods).
                if (m == PeptideModificationState.unmodifiedIndex || m >= Tables.ModificationList.Length && i < sequence.Length) {
                    continue;
                }
                if (i >= sequence.Length) {
                    return false;
                }
                Modification mod = Tables.ModificationList[m];
                bool atEnd = mod.IsNterminal && i == 0 || mod.IsCterminal && i == sequence.Length - 1;
                if (!mod.IsInternal && !atEnd) {
                    return false;
                }
                if (mod.AaCount > 0 && !mod.HasAa(sequence[i])) {
                    return false;
                }
            }
            return ValidTerminal(mods.NTermModification, true) && ValidTerminal(mods.CTermModification, false);
        }

        private static bool ValidTerminal(ushort m, bool nterm) {
            if (m == PeptideModificationState.unmodifiedIndex) {
                return true;
            }
            if (m >= Tables.ModificationList.Length) {
                return false;
            }
            Modification mod = Tables.ModificationList[m];
            return nterm ? mod.IsNterminal : mod.IsCterminal;
        }

        /// <summary>
        /// Whether the peptide's counts of the labelled residues (aas, together over both
        /// peptides of a pair) equal the counts the multiplet's label spacing implies. Residues
        /// in conflictingAas, targeted by more than one label, are not compared; nor are any
        /// when the multiplet has no counts or only zeros (an unpartnered feature whose counts
        /// are unknown).
        /// </summary>
        public bool FitsAaCounts(char[] aas, int[] counts, char[] conflictingAas) {
            if (aas == null || counts == null || counts.All(c => c == 0)) {
                return true;
            }
            string sequence = Peptide1.Sequence + (Peptide2?.Sequence ?? "");
            for (int k = 0; k < aas.Length && k < counts.Length; k++) {
                if (conflictingAas != null && Array.IndexOf(conflictingAas, aas[k]) >= 0) {
                    continue;
                }
                if (sequence.Count(c => c == aas[k]) != counts[k]) {
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Elemental composition of the peptide (of both peptides of a pair, without a
        /// cross-linker): the free residues, the placed modifications, and the given fixed
        /// modifications on the residues and termini those leave unmodified.
        /// </summary>
        public Molecule CalcComposition(Modification[] fixedMods) {
            Molecule result = CalcComposition(Peptide1, fixedMods);
            return Peptide2 == null ? result : Molecule.Sum(result, CalcComposition(Peptide2, fixedMods));
        }

        private static Molecule CalcComposition(AndromedaMonoPeptide peptide, Modification[] fixedMods) {
            string sequence = peptide.Sequence;
            Molecule result = AminoAcids.GetPeptideMolecule(sequence);
            PeptideModificationState mods = peptide.Modifications;
            bool[] taken = new bool[sequence.Length];
            bool ntermTaken = false, ctermTaken = false;
            if (mods != null) {
                for (int i = 0; i < mods.Length && i < sequence.Length; i++) {
                    ushort m = mods.GetModificationAt(i);
                    // A special label (index past the table) leaves the composition unlabelled.
                    if (m == PeptideModificationState.unmodifiedIndex || m >= Tables.ModificationList.Length) {
                        continue;
                    }
                    result = Molecule.Sum(result, new Molecule(Tables.ModificationList[m].Composition));
                    taken[i] = true;
                }
                if (mods.NTermModification != PeptideModificationState.unmodifiedIndex) {
                    result = Molecule.Sum(result, new Molecule(Tables.ModificationList[mods.NTermModification].Composition));
                    ntermTaken = true;
                }
                if (mods.CTermModification != PeptideModificationState.unmodifiedIndex) {
                    result = Molecule.Sum(result, new Molecule(Tables.ModificationList[mods.CTermModification].Composition));
                    ctermTaken = true;
                }
            }
            foreach (Modification mod in fixedMods ?? new Modification[0]) {
                if (mod.IsInternal) {
                    for (int i = 0; i < sequence.Length; i++) {
                        if (!taken[i] && mod.HasAa(sequence[i])) {
                            result = Molecule.Sum(result, new Molecule(mod.Composition));
                            taken[i] = true;
                        }
                    }
                } else if (mod.IsNterminal ? !ntermTaken : !ctermTaken) {
                    int end = mod.IsNterminal ? 0 : sequence.Length - 1;
                    if (mod.AaCount > 0 && (sequence.Length == 0 || !mod.HasAa(sequence[end]))) {
                        continue;
                    }
                    result = Molecule.Sum(result, new Molecule(mod.Composition));
                    if (mod.IsNterminal) {
                        ntermTaken = true;
                    } else {
                        ctermTaken = true;
                    }
                }
            }
            return result;
        }

        /// <summary>
        /// The label state (0 to multiplicity - 1) the peptide's labelled residues (aas) carry:
        /// the one state whose labels (by name, per state) account for the modification on each
        /// such residue, a residue without a label of the state staying unmodified. -1 when no
        /// state or more than one fits (as for a peptide without labelled residues). Other
        /// modifications on a labelled residue count as no label.
        /// </summary>
        public int CalcLabelIndex(char[] aas, byte multiplicity, string[][] labels) {
            int found = -1;
            for (int state = 0; state < multiplicity && state < labels.Length; state++) {
                if (!FitsLabelState(aas, labels[state])) {
                    continue;
                }
                if (found >= 0) {
                    return -1;
                }
                found = state;
            }
            return found;
        }

        private bool FitsLabelState(char[] aas, string[] labels) {
            var labelMods = (labels ?? new string[0]).Where(Tables.Modifications.ContainsKey)
                .Select(l => Tables.Modifications[l]).Where(m => m.IsInternal).ToArray();
            foreach (AndromedaMonoPeptide peptide in new[] { Peptide1, Peptide2 }) {
                if (peptide == null) {
                    continue;
                }
                for (int i = 0; i < peptide.Sequence.Length; i++) {
                    char aa = peptide.Sequence[i];
                    if (Array.IndexOf(aas, aa) < 0) {
                        continue;
                    }
                    Modification label = labelMods.FirstOrDefault(m => m.HasAa(aa));
                    ushort expected = label?.Index ?? PeptideModificationState.unmodifiedIndex;
                    ushort actual = peptide.Modifications == null || i >= peptide.Modifications.Length
                        ? PeptideModificationState.unmodifiedIndex
                        : peptide.Modifications.GetModificationAt(i);
                    bool actualIsLabel = actual != PeptideModificationState.unmodifiedIndex &&
                        actual < Tables.ModificationList.Length && Tables.ModificationList[actual].IsIsotopicMod;
                    if ((actualIsLabel ? actual : PeptideModificationState.unmodifiedIndex) != expected) {
                        return false;
                    }
                }
            }
            return true;
        }

        public void Dispose() {
            Peptide1 = null;
            Peptide2 = null;
        }
    }
}
