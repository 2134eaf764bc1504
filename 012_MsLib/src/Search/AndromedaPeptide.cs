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

        public AndromedaPeptide(AndromedaMonoPeptide peptide1, double mass, int charge, double deltaMass, double pep,
            double score, AndromedaMonoPeptide peptide2, LinkPatternData linkPatternData) {
            Peptide1 = peptide1;
            Mass = mass;
            Charge = charge;
            DeltaMass = deltaMass;
            Pep = pep;
            Score = score;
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

        public void Dispose() {
            Peptide1 = null;
            Peptide2 = null;
        }
    }
}
