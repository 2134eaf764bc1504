/*
 * Holds one observation of a peptide together with the MS/MS hits that identify it, and moves that
 * record to and from a binary stream. The static Read takes the leading integer tag and picks the
 * subclass, whose reading constructor chains to the base one; that constructor consumes fields in
 * exactly the order Write emits them. The sequence, PEP, score, delta score and mass-error getters
 * all pick one hit through the private Best helper and give null or NaN when the hit list is
 * empty. Reporter intensities are handed on to the protein-ratio code with only this evidence and
 * its raw file's channel row.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using MsLib.Data.Evidence.Dia;
using MsLib.Data.Protein;
using MsLib.Data.Psm;

namespace MsLib.Data.Evidence {
    /// <summary>
    /// One observation of a peptide in one raw file at one charge, with the MS/MS hits that
    /// identify it. Subclasses write a type tag before calling Write; Read consumes the tag and
    /// constructs the matching class.
    /// </summary>
    public abstract class AbstractEvidence : IDisposable {
        public int RawFileIndex { get; }
        public double RetentionTime { get; }
        public double RetentionTimeMin { get; }
        public double RetentionTimeMax { get; }
        /// <summary>
        /// Derived on each read; for example, a minimum of 10.2 and a maximum of 10.8 give 0.6.
        /// </summary>
        public double RetentionTimeLength => RetentionTimeMax - RetentionTimeMin;
        public double CalibratedRetentionTime { get; }
        public int Charge { get; }
        public int Id { get; set; }
        public int ModifiedPeptideId { get; set; }
        /// <summary>
        /// This list is the only source for every best-hit getter, for MsmsHitIds and for the
        /// multiplet indices, so adding or clearing hits changes all of them.
        /// </summary>
        public List<MsmsHit> MsmsHits { get; } = new List<MsmsHit>();
        /// <summary>
        /// Builds a new array on each call, in the order the hits were added.
        /// </summary>
        public int[] MsmsHitIds => MsmsHits.Select(h => h.Id).ToArray();
        public abstract double CalibratedMass { get; }
        /// <summary>Short type name as shown in tables, e.g. "MULTI-MSMS".</summary>
        public abstract string Type { get; }

        /// <summary>
        /// Id and ModifiedPeptideId are not set here; they stay 0 until assigned through their
        /// setters.
        /// </summary>
        protected AbstractEvidence(int rawFileIndex, double retentionTime, double retentionTimeMin,
            double retentionTimeMax, double calibratedRetentionTime, int charge) {
            RawFileIndex = rawFileIndex;
            RetentionTime = retentionTime;
            RetentionTimeMin = retentionTimeMin;
            RetentionTimeMax = retentionTimeMax;
            CalibratedRetentionTime = calibratedRetentionTime;
            Charge = charge;
        }

        /// <summary>
        /// Read has already consumed the type tag, so the stream starts at Id here. A hit count of
        /// 0 leaves the list empty.
        /// </summary>
        protected AbstractEvidence(BinaryReader reader) {
            Id = reader.ReadInt32();
            ModifiedPeptideId = reader.ReadInt32();
            RawFileIndex = reader.ReadInt32();
            RetentionTime = reader.ReadDouble();
            RetentionTimeMin = reader.ReadDouble();
            RetentionTimeMax = reader.ReadDouble();
            CalibratedRetentionTime = reader.ReadDouble();
            Charge = reader.ReadInt32();
            int n = reader.ReadInt32();
            for (int i = 0; i < n; i++) {
                MsmsHits.Add(new MsmsHit(reader));
            }
        }

        /// <summary>
        /// The field order must stay identical to the reading constructor, or stored records are
        /// misread field by field.
        /// </summary>
        public virtual void Write(BinaryWriter writer) {
            writer.Write(Id);
            writer.Write(ModifiedPeptideId);
            writer.Write(RawFileIndex);
            writer.Write(RetentionTime);
            writer.Write(RetentionTimeMin);
            writer.Write(RetentionTimeMax);
            writer.Write(CalibratedRetentionTime);
            writer.Write(Charge);
            writer.Write(MsmsHits.Count);
            foreach (MsmsHit hit in MsmsHits) {
                hit.Write(writer);
            }
        }

        /// <summary>Sequence of the best-scoring MS/MS hit, or null without hits.</summary>
        public virtual string GetSequence() {
            return GetBestScoreMsmsHit()?.Sequence;
        }

        public virtual double GetPep() => GetBestPepMsmsHit()?.Pep ?? double.NaN;
        public virtual double GetScore() => GetBestScoreMsmsHit()?.Score ?? double.NaN;
        public double GetDeltaScore() => GetBestDeltaScoreMsmsHit()?.DeltaScore ?? double.NaN;

        /// <summary>Label states (multiplet members) identified by the MS/MS hits, sorted.</summary>
        public virtual int[] GetMultipletIndices() {
            // Duplicates across hits are removed before sorting; for example, hits with indices
            // {0,1} and {1,2} give [0,1,2].
            return MsmsHits.SelectMany(h => h.MultipletIndexArray).Distinct().OrderBy(i => i).ToArray();
        }

        /// <summary>
        /// Only the hit list is emptied; afterwards the getters return null or NaN as for an
        /// evidence without hits.
        /// </summary>
        public virtual void Dispose() {
            MsmsHits.Clear();
        }

        public void AddMsmsHit(MsmsHit hit) {
            MsmsHits.Add(hit);
        }

        /// <summary>Precursor mass error of the best-scoring hit's peptide, in ppm; NaN without hits.</summary>
        public double GetMassErrorPpm() => GetBestScoreMsmsHit()?.BestPeptide?.MassErrorPpm ?? double.NaN;

        /// <summary>Precursor mass error of the best-scoring hit's peptide, in Da; NaN without hits.</summary>
        public double GetMassErrorDa() => GetBestScoreMsmsHit()?.BestPeptide?.DeltaMass ?? double.NaN;

        /// <summary>Number of modification placements scored for the best-scoring hit.</summary>
        public double GetScoreCombinatorics() => GetBestScoreMsmsHit()?.Combinatorics ?? double.NaN;

        /// <summary>
        /// The reporter intensities of this evidence's MS/MS hits, normalized over the common
        /// channels of its raw file; zeros when it holds no MS/MS spectra.
        /// </summary>
        public void GetReporterIntensities(int mult, out double[] intens, out double[] intensNotCorrected, out int[] counts,
            bool filterPif, double reporterPif, double repFracThreshold, double bpfThreshold, bool onMonoisotopeOnly,
            ReporterNormalization normalization, int[][] commonChannels, double isobaricWeightExponent, bool useFillTime) {
            IMsmsEvidence[] evidence = this is IMsmsEvidence me ? new[] { me } : new IMsmsEvidence[0];
            // Only this evidence's raw-file row is taken and wrapped as a one-row array to match
            // the single evidence passed on; commonChannels must have an entry at RawFileIndex.
            int[][] normChannels = commonChannels == null ? null : new[] { commonChannels[RawFileIndex] };
            ProteinRatiosAndSignificance.GetReporterIntensities(filterPif, reporterPif, repFracThreshold, bpfThreshold, mult,
                evidence, normChannels, out intens, out intensNotCorrected, out counts, onMonoisotopeOnly, normalization,
                isobaricWeightExponent, useFillTime);
        }

        /// <summary>
        /// PEP is negated because a lower PEP is better; PEPs 0.01 and 0.001 become -0.01 and
        /// -0.001, so the 0.001 hit wins.
        /// </summary>
        public MsmsHit GetBestPepMsmsHit() => Best(h => -h.Pep);
        public MsmsHit GetBestScoreMsmsHit() => Best(h => h.Score);
        public MsmsHit GetBestDeltaScoreMsmsHit() => Best(h => h.DeltaScore);

        /// <summary>The hit with the largest value; the first one wins ties, NaN values lose.</summary>
        private MsmsHit Best(Func<MsmsHit, double> value) {
            MsmsHit best = null;
            double max = double.NegativeInfinity;
            foreach (MsmsHit hit in MsmsHits) {
                double v = value(hit);
                // The null check makes the first hit the choice even if its value is NaN, and the
                // strict comparison keeps the earlier hit on ties.
                if (best == null || v > max) {
                    best = hit;
                    // NaN is stored as negative infinity so that any later real value beats it;
                    // scores NaN, 50, 50 pick the second hit, while a later NaN never wins because
                    // NaN > max is false.
                    max = double.IsNaN(v) ? double.NegativeInfinity : v;
                }
            }
            return best;
        }

        /// <summary>Reads the type tag and then the evidence of that type.</summary>
        public static AbstractEvidence Read(BinaryReader reader) {
            // Tags without an EvidenceType member are matched as plain numbers. An unknown tag
            // throws with the stream already past the tag.
            int tag = reader.ReadInt32();
            switch (tag) {
                case (int) EvidenceType.MULTIPLET: return new MultipletMsmsEvidence(reader);
                case (int) EvidenceType.PEAK_MSMS_REC: return new PeakMsmsEvidence(reader);
                case (int) EvidenceType.MULTIPLET_MSMS_REC: return new MultipletMatchMsmsEvidence(reader);
                case 3: return new IsotopeMsmsEvidence(reader);
                case (int) EvidenceType.MULTIPLET_MATCH: return new MultipletMatchNoMsmsEvidence(reader);
                case (int) EvidenceType.MULTIPLET_SEC_PEPTIDE: return new MultipletSecpepEvidence(reader);
                case (int) EvidenceType.MULTIPLET_MATCH_MSMS: return new PseudoMultipletMatchMsmsEvidence(reader);
                case 7: return new UnidentifiedMultipletMsmsEvidence(reader);
                case 8: return new UnidentifiedMultipletOnlyEvidence(reader);
                case 9: return new MultipletDependentEvidence(reader);
                case 10: return new IsotopeDependentEvidence(reader);
                case 11: return new TimsMultipletMsmsEvidence(reader);
                case (int) EvidenceType.TIMS_MULTIPLET_MATCH: return new TimsMultipletMatchEvidence(reader);
                case (int) EvidenceType.PSEUDO_PEAK_MSMS: return new PseudoPeakMsmsEvidence(reader);
                case 14: return new LibrarySimpleDiaEvidence(reader);
                case 15: return new LibraryTimsDiaEvidence(reader);
                case 16: return new NoLibrarySimpleDiaEvidence(reader);
                case 17: return new NoLibraryTimsDiaEvidence(reader);
                case (int) EvidenceType.MULTIPLET_SEC_PSM: return new PseudoMultipletMsmsEvidence(reader);
                default: throw new Exception("Unknown evidence type " + tag);
            }
        }

        /// <summary>
        /// Keys use the default case-sensitive string comparison, so a differently cased name such
        /// as "msms" is not found and Name2Enum throws.
        /// </summary>
        private static readonly Dictionary<string, EvidenceEnum> names = new Dictionary<string, EvidenceEnum> {
            {"TIMS-MULTI-MSMS", EvidenceEnum.TimsMultiMsms}, {"TIMS-MULTI-MATCH", EvidenceEnum.TimsMultiMatch},
            {"MSMS", EvidenceEnum.Msms}, {"MULTI-MSMS", EvidenceEnum.MultiMsms}, {"ISO-MSMS", EvidenceEnum.IsoMsms},
            {"MULTI-SECPEP", EvidenceEnum.MultiSecpep}, {"MULTI-MATCH", EvidenceEnum.MultiMatch},
            {"MULTI-MATCH-MSMS", EvidenceEnum.MultiMatchMsms}
        };

        /// <summary>The enum value of a Type name; an unknown name throws.</summary>
        public static EvidenceEnum Name2Enum(string name) {
            if (!names.TryGetValue(name, out EvidenceEnum e)) {
                throw new ArgumentException("Unknown evidence type " + name);
            }
            return e;
        }
    }
}
