/*
 * Represents a peptide feature that has a mass, a charge and a calibrated retention time but no
 * sequence, matched across raw files. It is built either from a MassList, with evidence added
 * later through AddEvidence, or from a binary stream in the exact field order that Write produces.
 * The intensity, ratio and reporter queries first narrow the evidence to chosen raw files and then
 * pass it to ProteinRatiosAndSignificance. Those queries always pass an empty isotope MS/MS array.
 */
using MsLib.Data.Evidence;
using System.Collections.Generic;
using System.IO;
using BaseLibS.Util;
using MsLib.Data.Protein;
using MsLib.Util;

namespace MsLib.Data.Peptide
{
    public class UnidentifiedPeptide
    {

        /// <summary>
        /// Can be null; Write records whether it is present with a flag.
        /// </summary>
        public MassListPeptideInfo peptideInfo;

        internal List<UnidentifiedMultipletEvidence> Evidence { get; }

        public double Mass { get; }

        public double CalibratedRetentionTime { get; }

        public int Charge { get; }

        internal int Id { get; set; }

        public int[] MultipletIndices { get; }

        public int[] FileIndices { get; }

        /// <summary>
        /// Evidence starts empty. FileIndices and MultipletIndices are parallel arrays with one
        /// entry per element of the mass list, so entry i of each describes the same element.
        /// </summary>
        public UnidentifiedPeptide(MassList ml, int id)
        {
            Evidence = new List<UnidentifiedMultipletEvidence>();
            Mass = ml.AvMass;
            CalibratedRetentionTime = ml.AvCalibTime;
            this.Charge = ml.Charge;
            Id = id;
            FileIndices = new int[ml.Count];
            MultipletIndices = new int[ml.Count];
            for (int i = 0; i < ml.Count; i++)
            {
                FileIndices[i] = ml.GetFileIndex(i);
                MultipletIndices[i] = ml.GetMultipletIndex(i);
            }

            this.peptideInfo = ml.PeptideInfo;
        }

        /// <summary>
        /// Fields must be read in the same order that Write writes them: evidence count and
        /// records, mass, retention time, charge, id, the two index arrays, then the null flag and
        /// the optional peptide info.
        /// </summary>
        public UnidentifiedPeptide(BinaryReader reader)
        {
            int n = reader.ReadInt32();
            Evidence = new List<UnidentifiedMultipletEvidence>();
            for (int i = 0; i < n; i++)
            {
                // The cast throws InvalidCastException if the stream holds a different evidence
                // type at this point.
                Evidence.Add((UnidentifiedMultipletEvidence)AbstractEvidence.Read(reader));
            }
            Mass = reader.ReadDouble();
            CalibratedRetentionTime = reader.ReadDouble();
            this.Charge = reader.ReadInt32();
            Id = reader.ReadInt32();
            MultipletIndices = reader.ReadInt32Array();
            FileIndices = reader.ReadInt32Array();
            // True means that Write found peptideInfo to be null, so no peptide info follows in
            // the stream.
            var isNull = reader.ReadBoolean();
            if (!isNull)
            {
                peptideInfo = new MassListPeptideInfo(reader);
            }
        }

        public void Write(BinaryWriter writer)
        {
            writer.Write(Evidence.Count);
            foreach (var unidentifiedMultipletEvidence in Evidence)
            {
                unidentifiedMultipletEvidence.Write(writer);
            }

            writer.Write(Mass);
            writer.Write(CalibratedRetentionTime);
            writer.Write(Charge);
            writer.Write(Id);
            MultipletIndices.Write(writer);
            FileIndices.Write(writer);
            var isNull = peptideInfo == null;
            writer.Write(isNull);
            if (!isNull)
            {
                peptideInfo.Write(writer);
            }
        }

        /// <summary>
        /// Returns a new ascending array of evidence ids and keeps duplicates. An empty Evidence
        /// list gives an empty array.
        /// </summary>
        internal int[] EvidenceIDs
        {
            get
            {
                var list = Evidence;
                var ids = new int[list.Count];
                for (int i = 0; i < ids.Length; i++)
                {
                    ids[i] = list[i].Id;
                }
                System.Array.Sort(ids);
                return ids;
            }
        }

        /// <summary>
        /// Array covariance lets the UnidentifiedMultipletEvidence[] be returned as
        /// MultipletEvidence[]. Storing another MultipletEvidence subtype into the returned array
        /// throws ArrayTypeMismatchException.
        /// </summary>
        internal MultipletEvidence[] GetMultipletEvidenceRestricted()
        {
            MultipletEvidence[] ev = Evidence.ToArray();
            return ev;
        }

        /// <summary>
        /// Keeps evidence whose raw file index is in fileIndices, in their original order. An empty
        /// collection gives an empty array.
        /// </summary>
        internal MultipletEvidence[] GetMultipletEvidenceRestricted(ICollection<int> fileIndices)
        {
            var ev = new List<MultipletEvidence>();
            foreach (var evidence in Evidence)
            {
                if (fileIndices.Contains(evidence.RawFileIndex))
                {
                    ev.Add(evidence);
                }
            }

            return ev.ToArray();
        }


        /// <summary>
        /// A null fileIndices keeps all MS/MS evidence. commonChannels is indexed by raw file
        /// index. When it is given, normChannels has one row for each returned evidence item, in
        /// the same order; when it is null, normChannels is empty.
        /// </summary>
        internal IMsmsEvidence[] GetMsmsEvidenceRestricted(ICollection<int> fileIndices, int[][] commonChannels,
            out int[][] normChannels)
        {
            var ev = new List<IMsmsEvidence>();
            var chan = new List<int[]>();
            foreach (var evidence in Evidence)
            {
                // Only evidence that implements IMsmsEvidence is kept; other multiplet evidence is
                // skipped.
                if (evidence as IMsmsEvidence != null)
                {
                    //If fileInds is selected we need to check for containment
                    if (fileIndices == null || fileIndices.Contains(evidence.RawFileIndex))
                    {
                        ev.Add((IMsmsEvidence)evidence);
                        if (commonChannels != null)
                        {
                            chan.Add(commonChannels[evidence.RawFileIndex]);
                        }
                    }
                }
            }

            normChannels = chan.ToArray();
            return ev.ToArray();
        }

        public void AddEvidence(UnidentifiedMultipletEvidence evidence)
        {
            Evidence.Add(evidence);
        }

        /// <summary>
        /// Combines the MS/MS hit ids of all evidence into one ascending array. An id that appears
        /// under several evidence items is listed once for each.
        /// </summary>
        internal int[] MsmsIDs
        {
            get
            {
                var list = new List<int>();
                foreach (var evidence in Evidence)
                {
                    list.AddRange(evidence.MsmsHitIds);
                }

                list.Sort();
                return list.ToArray();
            }
        }

        /// <summary>
        /// Contains exactly one element, because the peptide has a single charge.
        /// </summary>
        internal int[] Charges => new[] { Charge };

        /// <summary>
        /// The which argument is passed through unchanged to select the intensity that the shared
        /// routine computes.
        /// </summary>
        public double GetIntensity(int which)
        {
            var ev = GetMultipletEvidenceRestricted();
            return ProteinRatiosAndSignificance.GetIntensity(ev, new IsotopeMsmsEvidence[0], which);
        }

        public double GetIntensity()
        {
            return ProteinRatiosAndSignificance.GetIntensity(GetMultipletEvidenceRestricted(), new IsotopeMsmsEvidence[0]);
        }

        public double GetIntensity(HashSet<int> rawFileIndices, int which)
        {
            var ev = GetMultipletEvidenceRestricted(rawFileIndices);
            return ProteinRatiosAndSignificance.GetIntensity(ev, new IsotopeMsmsEvidence[0], which);
        }

        public double GetIntensity(HashSet<int> rawFileIndices)
        {
            return ProteinRatiosAndSignificance.GetIntensity(GetMultipletEvidenceRestricted(rawFileIndices), new IsotopeMsmsEvidence[0]);
        }

        /// <summary>
        /// Uses all evidence, whatever its raw file. ind1 and ind2 are passed through as the two
        /// indices whose ratio is estimated.
        /// </summary>
        public void GetRatio(out double ratio, out double normalizedRatio, out int count, out int isoCount,
            out double dev, int ind1, int ind2, out RatioEstimation ratioEstimation, bool advancedRatio, double pvalThres)
        {
            var ev = GetMultipletEvidenceRestricted();
            ProteinRatiosAndSignificance.GetRatio(ind1, ind2, ev, new IsotopeMsmsEvidence[0], 1,
                out ratio, out normalizedRatio, out count, out isoCount, out dev, advancedRatio, pvalThres, out ratioEstimation);
        }

        /// <summary>
        /// Same as the overload above, but uses only evidence from the given raw files.
        /// </summary>
        public void GetRatio(out double ratio, out double normalizedRatio, out int count, out int isoCount,
            out double dev, HashSet<int> rawFileIndices, int ind1, int ind2, out RatioEstimation ratioEstimation, 
            bool advancedRatio, double pvalThres)
        {
            var ev = GetMultipletEvidenceRestricted(rawFileIndices);
            ProteinRatiosAndSignificance.GetRatio(ind1, ind2, ev, new IsotopeMsmsEvidence[0], 1,
                out ratio, out normalizedRatio, out count, out isoCount, out dev, advancedRatio, pvalThres, out ratioEstimation);
        }

        /// <summary>
        /// Returns true at the first evidence from one of the given files. With no evidence, or no
        /// match, it returns false.
        /// </summary>
        internal bool OccursInFiles(HashSet<int> rawFileIndices)
        {
            foreach (var evidence in Evidence)
            {
                if (rawFileIndices.Contains(evidence.RawFileIndex))
                {
                    return true;
                }
            }

            return false;
        }

        public void Dispose()
        {
        }

        /// <summary>
        /// corInts holds the reference-channel rows of the chosen raw files, one per MS/MS evidence
        /// item in ev, in the same order.
        /// </summary>
        public void GetReporterIntensities(int mult, HashSet<int> rawFileIndices, out double[] intens, 
            out double[] intensNotCorrected, out int[] counts, int[][] referenceChannels, 
            bool useFillTimesForRatioNormalization, bool filterPif, double pifThreshold, double repFracThreshold, 
            double bpfThreshold, bool onMonoisotopeOnly,
            ReporterNormalization normalization, double isobaricWeightExponent)
        {
            var ev = GetMsmsEvidenceRestricted(rawFileIndices, referenceChannels, out var corInts);
            ProteinRatiosAndSignificance.GetReporterIntensities(filterPif, pifThreshold, repFracThreshold, bpfThreshold, mult, ev,
                corInts, out intens, out intensNotCorrected, out counts, onMonoisotopeOnly, normalization, isobaricWeightExponent, 
                useFillTimesForRatioNormalization);
        }

        /// <summary>
        /// Passing null for the file set uses MS/MS evidence from every raw file.
        /// </summary>
        public void GetReporterIntensities(int mult, out double[] intens,
            out double[] intensNotCorrected, out int[] counts, int[][] referenceChannels, 
            bool useFillTimesForRatioNormalization, bool filterPif, double pifThreshold, double repFracThreshold, 
            double bpfThreshold, bool onMonoisotopeOnly,
            ReporterNormalization normalization, double isobaricWeightExponent)
        {
            var ev = GetMsmsEvidenceRestricted(null, referenceChannels, out var corInts);
            ProteinRatiosAndSignificance.GetReporterIntensities(filterPif, pifThreshold, repFracThreshold, bpfThreshold, mult, ev,
                corInts, out intens, out intensNotCorrected, out counts, onMonoisotopeOnly, normalization, isobaricWeightExponent,
                useFillTimesForRatioNormalization);
        }
    }
}
