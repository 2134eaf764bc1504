using System.Collections.Generic;
using System.IO;
using BaseLibS.Mol;
using BaseLibS.Util;
using MsLib.Data.Evidence;
using MsLib.Search;

namespace MsLib.Data.Psm {
    /// <summary>
    /// A peptide-spectrum match: one MS/MS scan with its Andromeda hits (best first), scores,
    /// localization probabilities and reporter intensities.
    /// </summary>
    public class MsmsHit {
        public int Id { get; set; }
        public int EvidenceId { get; set; }
        public AndromedaPeptide[] Peptides { get; set; }
        public int RawFileIndex { get; set; }
        public int ScanNumber { get; set; }
        public int ScanEventIndex { get; set; }
        public double RetentionTime { get; set; }
        public double Mz { get; set; }
        public int Charge { get; set; }
        public double Score { get; set; } = double.NaN;
        public double DeltaScore { get; set; } = double.NaN;
        public double Pep { get; set; } = double.NaN;
        public double LocalizationProb { get; set; } = double.NaN;
        /// <summary>Share of the precursor in the isolation window and in the whole MS1 scan, and of the base peak.</summary>
        public double IntensityFractionWindow { get; set; } = double.NaN;
        public double IntensityFractionTotal { get; set; } = double.NaN;
        public double BasePeakFraction { get; set; } = double.NaN;
        /// <summary>Matched peaks: their theoretical masses and the measured minus theoretical mass.</summary>
        public double[] Masses { get; set; } = new double[0];
        public double[] MassDiffs { get; set; } = new double[0];
        /// <summary>Label state (multiplet member) of the identified peptide, one entry per label set.</summary>
        public int[] MultipletIndexArray { get; set; } = { 0 };
        /// <summary>Per modification: the probability of it sitting on each residue.</summary>
        public Dictionary<ushort, double[]> ModProbabilities { get; set; }
        /// <summary>Per modification: best score with it on each residue minus the best score without.</summary>
        public Dictionary<ushort, double[]> ModScoreDiffs { get; set; }
        public ReporterResult ReporterResult { get; set; }
        public IsotopeCalculationResult IsotopeCalculationResult { get; set; }

        public MsmsHit() { }

        public MsmsHit(BinaryReader reader) {
            Id = reader.ReadInt32();
            EvidenceId = reader.ReadInt32();
            Peptides = new AndromedaPeptide[reader.ReadInt32()];
            for (int i = 0; i < Peptides.Length; i++) {
                Peptides[i] = new AndromedaPeptide(reader);
            }
            RawFileIndex = reader.ReadInt32();
            ScanNumber = reader.ReadInt32();
            ScanEventIndex = reader.ReadInt32();
            RetentionTime = reader.ReadDouble();
            Mz = reader.ReadDouble();
            Charge = reader.ReadInt32();
            Score = reader.ReadDouble();
            DeltaScore = reader.ReadDouble();
            Pep = reader.ReadDouble();
            LocalizationProb = reader.ReadDouble();
            IntensityFractionWindow = reader.ReadDouble();
            IntensityFractionTotal = reader.ReadDouble();
            BasePeakFraction = reader.ReadDouble();
            Masses = FileUtils.ReadDoubleArray(reader);
            MassDiffs = FileUtils.ReadDoubleArray(reader);
            MultipletIndexArray = FileUtils.ReadInt32Array(reader);
            ModProbabilities = ReadDict(reader);
            ModScoreDiffs = ReadDict(reader);
            ReporterResult = reader.ReadBoolean() ? new ReporterResult(reader) : null;
            IsotopeCalculationResult = reader.ReadBoolean() ? new IsotopeCalculationResult(reader) : null;
        }

        private static Dictionary<ushort, double[]> ReadDict(BinaryReader reader) {
            int n = reader.ReadInt32();
            var d = new Dictionary<ushort, double[]>();
            for (int i = 0; i < n; i++) {
                d.Add(reader.ReadUInt16(), FileUtils.ReadDoubleArray(reader));
            }
            return d;
        }

        private static void WriteDict(Dictionary<ushort, double[]> d, BinaryWriter writer) {
            writer.Write(d?.Count ?? 0);
            foreach (KeyValuePair<ushort, double[]> kv in d ?? new Dictionary<ushort, double[]>()) {
                writer.Write(kv.Key);
                FileUtils.Write(kv.Value, writer);
            }
        }

        public void Write(BinaryWriter writer) {
            writer.Write(Id);
            writer.Write(EvidenceId);
            writer.Write(Peptides?.Length ?? 0);
            foreach (AndromedaPeptide p in Peptides ?? new AndromedaPeptide[0]) {
                p.Write(writer);
            }
            writer.Write(RawFileIndex);
            writer.Write(ScanNumber);
            writer.Write(ScanEventIndex);
            writer.Write(RetentionTime);
            writer.Write(Mz);
            writer.Write(Charge);
            writer.Write(Score);
            writer.Write(DeltaScore);
            writer.Write(Pep);
            writer.Write(LocalizationProb);
            writer.Write(IntensityFractionWindow);
            writer.Write(IntensityFractionTotal);
            writer.Write(BasePeakFraction);
            FileUtils.Write(Masses, writer);
            FileUtils.Write(MassDiffs, writer);
            FileUtils.Write(MultipletIndexArray, writer);
            WriteDict(ModProbabilities, writer);
            WriteDict(ModScoreDiffs, writer);
            writer.Write(ReporterResult != null);
            ReporterResult?.Write(writer);
            writer.Write(IsotopeCalculationResult != null);
            IsotopeCalculationResult?.Write(writer);
        }

        public AndromedaPeptide BestPeptide => Peptides != null && Peptides.Length > 0 ? Peptides[0] : null;
        public string Sequence => BestPeptide?.Peptide1.Sequence;
        public PeptideModificationState TrueModifications => BestPeptide?.Peptide1.Modifications;
        /// <summary>Neutral mass of the precursor.</summary>
        public double Mass => (Mz - Molecule.massProton) * Charge;

        /// <summary>Probability that modification mod sits on residue pos; 0 if it was not localized.</summary>
        public double GetPositionalProbability(ushort mod, int pos) {
            if (ModProbabilities == null || !ModProbabilities.TryGetValue(mod, out double[] p) || pos >= p.Length) {
                return 0;
            }
            return p[pos];
        }

        /// <summary>Score difference for modification mod on residue pos; NaN if it was not localized.</summary>
        public double GetScoreDiff(ushort mod, int pos) {
            if (ModScoreDiffs == null || !ModScoreDiffs.TryGetValue(mod, out double[] d) || pos >= d.Length) {
                return double.NaN;
            }
            return d[pos];
        }

        /// <summary>How often the named modification occurs on the identified peptide, termini included.</summary>
        public int GetModCount(string modName) {
            PeptideModificationState m = TrueModifications;
            if (m == null || !Tables.Modifications.TryGetValue(modName, out Modification modification)) {
                return 0;
            }
            ushort mod = modification.Index;
            int count = m.NTermModification == mod ? 1 : 0;
            count += m.CTermModification == mod ? 1 : 0;
            for (int i = 0; i < m.Length; i++) {
                count += m.GetModificationAt(i) == mod ? 1 : 0;
            }
            return count;
        }

        public bool HasIsobaricLabels() => ReporterResult != null;

        public ReporterResult[] GetReporterResults() {
            return ReporterResult != null ? new[] { ReporterResult } : new ReporterResult[0];
        }
    }
}
