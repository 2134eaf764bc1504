/*
 * Holds one modified form of a peptide together with the evidence records that support it, and
 * derives its identification status, retention time, charges, scores and quantities from that
 * evidence. The binary constructor and Write must keep the same field order so that saved data
 * reads back. Most queries first pick out the evidence of one runtime type, and some then keep
 * only entries from chosen raw files, charge or requantified state, always in list order. The
 * filtered arrays go to ProteinRatiosAndSignificance or ProteinGroup for ratio, intensity,
 * reporter and MS/MS-count work. The evidence list and the modification counts are shared by every
 * query, and Dispose releases both.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BaseLibS.Mol;
using BaseLibS.Num;
using MsLib.Data.Evidence;
using MsLib.Data.Evidence.Dia;
using MsLib.Data.Protein;
using MsLib.Data.Psm;

namespace MsLib.Data.ModPep
{
    /// <summary>
    /// Each evidence list entry is tested by runtime type, so an entry that implements several
    /// evidence types is returned by each matching query. Each query builds a new array on every
    /// call.
    /// </summary>
    public class ModificationSpecificPeptide
    {
        /// <summary>
        /// Not read or changed by any query here; it is stored and reloaded in the binary record
        /// after Counts.
        /// </summary>
        public int Id { get; set; }
        /// <summary>
        /// Like Id, this is only carried through Write and the binary constructor.
        /// </summary>
        public int PeptideId { get; set; }

        /// <summary>
        /// Holds the modification counts and delta mass behind HasModification, GetModCount,
        /// DeltaMass and ToString; set once by a constructor.
        /// </summary>
        public PeptideModificationCounts Counts { get; }

        /// <summary>
        /// The evidence list is the single source for every derived value below; callers add to it
        /// in place because it has no setter.
        /// </summary>
        public List<AbstractEvidence> Evidence { get; }

        /// <summary>
        /// Stored last in the binary record; no query in this class reads it.
        /// </summary>
        public bool Reverse { get; set; }
        /// <summary>
        /// Reads fields in exactly the order Write emits them: evidence count, each evidence,
        /// counts, Id, PeptideId, Reverse. Reordering either method without the other corrupts
        /// every later field.
        /// </summary>
        internal ModificationSpecificPeptide(BinaryReader reader)
        {
            // The leading count tells how many AbstractEvidence.Read calls follow; a count of zero
            // leaves an empty list.
            int c = reader.ReadInt32();
            Evidence = new List<AbstractEvidence>();
            for (int i = 0; i < c; i++)
            {
                Evidence.Add(AbstractEvidence.Read(reader));
            }

            Counts = new PeptideModificationCounts(reader);
            Id = reader.ReadInt32();
            PeptideId = reader.ReadInt32();
            Reverse = reader.ReadBoolean();
        }

        /// <summary>
        /// Mirror of the binary constructor; any field added here must be read back at the same
        /// position there.
        /// </summary>
        internal void Write(BinaryWriter writer)
        {
            writer.Write(Evidence.Count);
            foreach (AbstractEvidence ev in Evidence)
            {
                ev.Write(writer);
            }

            Counts.Write(writer);
            writer.Write(Id);
            writer.Write(PeptideId);
            writer.Write(Reverse);
        }

        #region Simple getters

        public double DeltaMass => Counts.DeltaMass;

        /// <summary>
        /// Passes null channels, so the out normChannels comes back empty and is ignored; only the
        /// file-filtered MS/MS evidence reaches ProteinGroup.GetMsmsCount. A null rawFileIndices
        /// means all files.
        /// </summary>
        public int GetMsmsCount(HashSet<int> rawFileIndices)
        {
            int[][] normChannels;
            IMsmsEvidence[] allMsmsEvidence = GetMsmsEvidenceRestricted(rawFileIndices, null, out normChannels);
            return ProteinGroup.GetMsmsCount(allMsmsEvidence);
        }

        /// <summary>
        /// Starts with an empty evidence list and default Id, PeptideId and Reverse; evidence is
        /// added later through the Evidence list.
        /// </summary>
        public ModificationSpecificPeptide(PeptideModificationCounts counts)
        {
            Evidence = new List<AbstractEvidence>();
            Counts = counts;
        }

        /// <summary>
        /// True when at least one MS/MS evidence or multiplet secpep evidence comes from the given
        /// files. A null set counts all files.
        /// </summary>
        public bool IsIdentifiedByMsms(HashSet<int> rawFileIndices)
        {
            AbstractEvidence[] evidence = GetMsmsAndSecpepEvidence(rawFileIndices);
            return evidence.Length > 0;
        }

        /// <summary>
        /// The order of checks sets the result: no evidence in the files gives NotIdentified, then
        /// any MS/MS or secpep evidence gives ByMsms, and only evidence without either gives
        /// ByMatching. A null set means all files.
        /// </summary>
        public IdentificationType GetIdentificationType(HashSet<int> rawFileIndices)
        {
            AbstractEvidence[] evidence = GetEvidence(rawFileIndices);
            if (evidence.Length == 0)
            {
                return IdentificationType.NotIdentified;
            }

            if (IsIdentifiedByMsms(rawFileIndices))
            {
                return IdentificationType.ByMsms;
            }

            return IdentificationType.ByMatching;
        }

        /// <summary>
        /// Gives the same result as GetMultipletEvidence(); both scan the full list.
        /// </summary>
        public MultipletEvidence[] MultipletEvidence
        {
            get
            {
                List<MultipletEvidence> me = new List<MultipletEvidence>();
                foreach (AbstractEvidence ev in Evidence)
                {
                    if (ev is MultipletEvidence multipletEvidence)
                    {
                        me.Add(multipletEvidence);
                    }
                }
                return me.ToArray();
            }
        }

        public ILfqEvidence[] LfqEvidence
        {
            get
            {
                List<ILfqEvidence> me = new List<ILfqEvidence>();
                foreach (AbstractEvidence ev in Evidence)
                {
                    if (ev is ILfqEvidence lfqEvidence)
                    {
                        me.Add(lfqEvidence);
                    }
                }
                return me.ToArray();
            }
        }

        public MultipletMsmsEvidence[] MultipletMsmsEvidence
        {
            get
            {
                List<MultipletMsmsEvidence> me = new List<MultipletMsmsEvidence>();
                foreach (AbstractEvidence ev in Evidence)
                {
                    if (ev is MultipletMsmsEvidence multipletMsmsEvidence)
                    {
                        me.Add(multipletMsmsEvidence);
                    }
                }
                return me.ToArray();
            }
        }

        internal MultipletSecpepEvidence[] MultipletSecpepEvidence
        {
            get
            {
                List<MultipletSecpepEvidence> me = new List<MultipletSecpepEvidence>();
                foreach (AbstractEvidence ev in Evidence)
                {
                    if (ev is MultipletSecpepEvidence multipletSecpepEvidence)
                    {
                        me.Add(multipletSecpepEvidence);
                    }
                }
                return me.ToArray();
            }
        }

        public IMsmsEvidence[] MsmsEvidence
        {
            get
            {
                List<IMsmsEvidence> me = new List<IMsmsEvidence>();
                foreach (AbstractEvidence ev in Evidence)
                {
                    if (ev is IMsmsEvidence msmsEvidence)
                    {
                        me.Add(msmsEvidence);
                    }
                }
                return me.ToArray();
            }
        }

        public IsotopeMsmsEvidence[] IsotopeMsmsEvidence
        {
            get
            {
                List<IsotopeMsmsEvidence> me = new List<IsotopeMsmsEvidence>();
                foreach (AbstractEvidence ev in Evidence)
                {
                    if (ev is IsotopeMsmsEvidence msmsEvidence)
                    {
                        me.Add(msmsEvidence);
                    }
                }
                return me.ToArray();
            }
        }

        internal PeakMsmsEvidence[] PeakMsmsEvidence
        {
            get
            {
                List<PeakMsmsEvidence> me = new List<PeakMsmsEvidence>();
                foreach (AbstractEvidence ev in Evidence)
                {
                    if (ev is PeakMsmsEvidence msmsEvidence)
                    {
                        me.Add(msmsEvidence);
                    }
                }
                return me.ToArray();
            }
        }


        internal ILibraryDiaEvidence[] LibraryDiaEvidence
        {
            get
            {
                List<ILibraryDiaEvidence> me = new List<ILibraryDiaEvidence>();
                foreach (AbstractEvidence ev in Evidence)
                {
                    if (ev is ILibraryDiaEvidence dia)
                    {
                        me.Add(dia);
                    }
                }
                return me.ToArray();
            }
        }

        /// <summary>
        /// Ids stay in the same order as the evidence list and are neither sorted nor
        /// de-duplicated.
        /// </summary>
        public int[] EvidenceIds
        {
            get
            {
                List<AbstractEvidence> mei = Evidence;
                int[] ret = new int[mei.Count];
                for (int i = 0; i < ret.Length; i++)
                {
                    ret[i] = mei[i].Id;
                }

                return ret;
            }
        }

        /// <summary>
        /// Concatenates the hits of every evidence in list order; a hit reachable from two evidence
        /// entries appears twice.
        /// </summary>
        public MsmsHit[] MsmsHits
        {
            get
            {
                List<MsmsHit> h = new List<MsmsHit>();
                foreach (AbstractEvidence ev in Evidence)
                {
                    foreach (MsmsHit hit in ev.MsmsHits)
                    {
                        h.Add(hit);
                    }
                }

                return h.ToArray();
            }
        }

        /// <summary>
        /// Distinct library indices sorted ascending; empty when there is no library DIA evidence.
        /// </summary>
        public int[] LibraryIndices
        {
            get
            {
                HashSet<int> indices = new HashSet<int>();
                foreach (ILibraryDiaEvidence lib in LibraryDiaEvidence)
                {
                    indices.Add(lib.LibraryIndex);
                }

                int[] retVal = indices.ToArray();
                Array.Sort(retVal);
                return retVal;
            }
        }

        /// <summary>
        /// Returns -1 when no library DIA evidence exists, and the single index when only one
        /// distinct index occurs. Otherwise it hands ArrayUtils.MostFrequentValue one entry per
        /// evidence, not per distinct index. With evidence indices 2, 2, 5, the array passed is {2,
        /// 2, 5}.
        /// </summary>
        public int MajorityLibraryIndex
        {
            get
            {
                int[] libraryIndices = LibraryIndices;
                if (libraryIndices.Length == 0)
                {
                    return -1;
                }

                if (libraryIndices.Length == 1)
                {
                    return libraryIndices[0];
                }

                return ArrayUtils.MostFrequentValue(LibraryDiaEvidence.Select(lib => lib.LibraryIndex).ToArray());
            }
        }

        /// <summary>
        /// Averages over all evidence except PeakMsmsEvidence, and uses PeakMsmsEvidence only when
        /// nothing else exists. Example: non-peak times 10 and 12 plus a peak time of 30 give 11.
        /// An empty evidence list leaves n at 0, and 0.0 / 0 yields NaN.
        /// </summary>
        public double RetentionTime
        {
            get
            {
                double rtimeSum = 0.0;
                int n = 0;
                foreach (AbstractEvidence e in Evidence.Where(ev => !(ev is PeakMsmsEvidence)))
                {
                    rtimeSum += e.RetentionTime;
                    n++;
                }

                if (n == 0)
                {
                    foreach (PeakMsmsEvidence e in PeakMsmsEvidence)
                    {
                        rtimeSum += e.RetentionTime;
                        n++;
                    }
                }

                double retVal = rtimeSum / n;
                return retVal;
            }
        }

        /// <summary>
        /// Same fallback rule as RetentionTime, applied to calibrated times; with no evidence the
        /// result is NaN.
        /// </summary>
        public double CalibratedRetentionTime
        {
            get
            {
                double rtimeSum = 0.0;
                int n = 0;
                foreach (AbstractEvidence e in Evidence.Where(ev => !(ev is PeakMsmsEvidence)))
                {
                    rtimeSum += e.CalibratedRetentionTime;
                    n++;
                }

                if (n == 0)
                {
                    foreach (PeakMsmsEvidence e in PeakMsmsEvidence)
                    {
                        rtimeSum += e.CalibratedRetentionTime;
                        n++;
                    }
                }

                double retVal = rtimeSum / n;
                return retVal;
            }
        }

        /// <summary>
        /// Distinct charges over all evidence, sorted ascending.
        /// </summary>
        public int[] Charges
        {
            get
            {
                HashSet<int> indexes = new HashSet<int>();
                foreach (AbstractEvidence e in Evidence)
                {
                    indexes.Add(e.Charge);
                }

                int[] retVal = indexes.ToArray();
                Array.Sort(retVal);
                return retVal;
            }
        }

        /// <summary>
        /// Sorted ascending, but duplicate ids from repeated hits are kept because MsmsHits does
        /// not de-duplicate.
        /// </summary>
        public int[] MsmsIds
        {
            get
            {
                MsmsHit[] a = MsmsHits;
                int[] retVal = new int[a.Length];
                for (int i = 0; i < retVal.Length; i++)
                {
                    retVal[i] = a[i].Id;
                }
                Array.Sort(retVal);
                return retVal;
            }
        }
        public MultipletEvidence[] GetMultipletEvidence()
        {
            List<MultipletEvidence> me = new List<MultipletEvidence>();
            foreach (AbstractEvidence ev in Evidence)
            {
                if (ev is MultipletEvidence evidence)
                {
                    me.Add(evidence);
                }
            }

            return me.ToArray();
        }

        public ILfqEvidence[] GetLfqEvidence()
        {
            List<ILfqEvidence> me = new List<ILfqEvidence>();
            foreach (AbstractEvidence ev in Evidence)
            {
                if (ev is ILfqEvidence evidence)
                {
                    me.Add(evidence);
                }
            }

            return me.ToArray();
        }

        /// <summary>
        /// fileIndices must be non-null here because Contains is called on it directly, unlike the
        /// charge overloads. Matching positions are gathered first and then cut out with SubArray,
        /// which keeps the original order.
        /// </summary>
        internal MultipletEvidence[] GetMultipletEvidence(HashSet<int> fileIndices)
        {
            List<int> indices = new List<int>();
            MultipletEvidence[] me = GetMultipletEvidence();
            for (int i = 0; i < me.Length; i++)
            {
                MultipletEvidence evidence = me[i];
                if (fileIndices.Contains(evidence.RawFileIndex))
                {
                    indices.Add(i);
                }
            }
            int[] inds = indices.ToArray();
            return ArrayUtils.SubArray(me, inds);
        }

        /// <summary>
        /// Same pattern as the multiplet filter; GetIntensity0/1/2 with a file set pass it straight
        /// in, so that set must be non-null too.
        /// </summary>
        internal ILfqEvidence[] GetLfqEvidence(HashSet<int> fileIndices)
        {
            List<int> indices = new List<int>();
            ILfqEvidence[] me = GetLfqEvidence();
            for (int i = 0; i < me.Length; i++)
            {
                ILfqEvidence evidence = me[i];
                if (fileIndices.Contains(evidence.RawFileIndex))
                {
                    indices.Add(i);
                }
            }
            int[] inds = indices.ToArray();
            return ArrayUtils.SubArray(me, inds);
        }

        /// <summary>
        /// A null fileIndices disables the file test, so only the charge must match. Example:
        /// charge 2 with null keeps every LFQ evidence of charge 2 from any file.
        /// </summary>
        internal ILfqEvidence[] GetLfqEvidence(HashSet<int> fileIndices, int charge)
        {
            List<int> indices = new List<int>();
            ILfqEvidence[] me = GetLfqEvidence();
            for (int i = 0; i < me.Length; i++)
            {
                ILfqEvidence evidence = me[i];
                if ((fileIndices == null || fileIndices.Contains(evidence.RawFileIndex)) && evidence.Charge == charge)
                {
                    indices.Add(i);
                }
            }
            int[] inds = indices.ToArray();
            return ArrayUtils.SubArray(me, inds);
        }

        /// <summary>
        /// Used by the file-restricted intensity getters and by GetQuantifiedIsotopeMsmsEvidence; a
        /// null collection is not handled here.
        /// </summary>
        private IsotopeMsmsEvidence[] GetIsotopeMsmsEvidence(ICollection<int> fileIndices)
        {
            List<int> indices = new List<int>();
            IsotopeMsmsEvidence[] me = GetIsotopeMsmsEvidence();
            for (int i = 0; i < me.Length; i++)
            {
                IsotopeMsmsEvidence evidence = me[i];
                if (fileIndices.Contains(evidence.RawFileIndex))
                {
                    indices.Add(i);
                }
            }
            int[] inds = indices.ToArray();
            return ArrayUtils.SubArray(me, inds);
        }

        /// <summary>
        /// Like the LFQ charge overload, null means all files and the charge must match exactly.
        /// </summary>
        private IsotopeMsmsEvidence[] GetIsotopeMsmsEvidence(ICollection<int> fileIndices, int charge)
        {
            List<int> indices = new List<int>();
            IsotopeMsmsEvidence[] me = GetIsotopeMsmsEvidence();
            for (int i = 0; i < me.Length; i++)
            {
                IsotopeMsmsEvidence evidence = me[i];
                if ((fileIndices == null || fileIndices.Contains(evidence.RawFileIndex)) && evidence.Charge == charge)
                {
                    indices.Add(i);
                }
            }
            int[] inds = indices.ToArray();
            return ArrayUtils.SubArray(me, inds);
        }

        /// <summary>
        /// Filters by file first and then keeps only evidence with IsRequantified set; this is the
        /// isotope input for the file-restricted GetRatio.
        /// </summary>
        private IsotopeMsmsEvidence[] GetQuantifiedIsotopeMsmsEvidence(ICollection<int> fileIndices)
        {
            List<int> indices = new List<int>();
            IsotopeMsmsEvidence[] me = GetIsotopeMsmsEvidence(fileIndices);
            for (int i = 0; i < me.Length; i++)
            {
                IsotopeMsmsEvidence evidence = me[i];
                if (evidence.IsRequantified)
                {
                    indices.Add(i);
                }
            }
            int[] inds = indices.ToArray();
            return ArrayUtils.SubArray(me, inds);
        }

        internal IsotopeMsmsEvidence[] GetIsotopeMsmsEvidence()
        {
            List<IsotopeMsmsEvidence> me = new List<IsotopeMsmsEvidence>();
            foreach (AbstractEvidence ev in Evidence)
            {
                if (ev is IsotopeMsmsEvidence evidence)
                {
                    me.Add(evidence);
                }
            }

            return me.ToArray();
        }

        /// <summary>
        /// The all-files counterpart of the requantified filter, feeding the unrestricted GetRatio.
        /// </summary>
        internal IsotopeMsmsEvidence[] GetQuantifiedIsotopeMsmsEvidence()
        {
            List<int> indices = new List<int>();
            IsotopeMsmsEvidence[] me = GetIsotopeMsmsEvidence();
            for (int i = 0; i < me.Length; i++)
            {
                IsotopeMsmsEvidence evidence = me[i];
                if (evidence.IsRequantified)
                {
                    indices.Add(i);
                }
            }
            int[] inds = indices.ToArray();
            return ArrayUtils.SubArray(me, inds);
        }

        /// <summary>
        /// Takes the smallest PEP over all evidence. Example: values 0.02 and 0.005 give 0.005.
        /// With no evidence the MaxValue sentinel is left unchanged and 1.0 is returned instead.
        /// </summary>
        public double GetPep()
        {
            double result = double.MaxValue;
            foreach (AbstractEvidence ev in Evidence)
            {
                double pep = ev.GetPep();
                if (pep < result)
                {
                    result = pep;
                }
            }

            return result == double.MaxValue ? 1.0 : result;
        }

        /// <summary>
        /// The largest evidence score; with no evidence the result stays double.MinValue, with no
        /// substitute value as GetPep has.
        /// </summary>
        internal double GetBestScore()
        {
            double result = double.MinValue;
            foreach (AbstractEvidence ev in Evidence)
            {
                double score = ev.GetScore();
                if (score > result)
                {
                    result = score;
                }
            }

            return result;
        }

        /// <summary>
        /// For each evidence it takes the hit that the evidence reports as best by score, then
        /// keeps the one with the lowest Pep. The strict comparison keeps the earlier hit on equal
        /// Pep. Returns null when no evidence yields a hit.
        /// </summary>
        public MsmsHit GetBestPeptideHit()
        {
            double bestPep = double.MaxValue;
            MsmsHit ret = null;
            foreach (AbstractEvidence ev in Evidence)
            {
                MsmsHit mh = ev.GetBestScoreMsmsHit();
                if (mh != null && mh.Pep < bestPep)
                {
                    bestPep = mh.Pep;
                    ret = mh;
                }
            }

            return ret;
        }

        #endregion
        /// <summary>
        /// Uses every multiplet evidence regardless of raw file; the overload below restricts by
        /// file first.
        /// </summary>
        public double[] GetNeucodeIntensities(int len, int minRatioCount)
        {
                return ProteinRatiosAndSignificance.GetNeucodeIntensities(GetMultipletEvidence(), len, minRatioCount);
        }

        public double[] GetNeucodeIntensities(HashSet<int> rawFileIndices, int len, int minRatioCount)
        {
            return ProteinRatiosAndSignificance.GetNeucodeIntensities(GetMultipletEvidence(rawFileIndices), len, minRatioCount);
        }

        /// <summary>
        /// The three unrestricted intensity getters differ only in the index 0, 1 or 2 handed to
        /// GetIntensity along with all LFQ and isotope MS/MS evidence.
        /// </summary>
        public double GetIntensity0()
        {
            return ProteinRatiosAndSignificance.GetIntensity(GetLfqEvidence(), GetIsotopeMsmsEvidence(), 0);
        }

        public double GetIntensity1()
        {
            return ProteinRatiosAndSignificance.GetIntensity(GetLfqEvidence(), GetIsotopeMsmsEvidence(), 1);
        }

        public double GetIntensity2()
        {
            return ProteinRatiosAndSignificance.GetIntensity(GetLfqEvidence(), GetIsotopeMsmsEvidence(), 2);
        }

        /// <summary>
        /// The file-restricted versions filter both evidence kinds by the same set before
        /// delegating; the set must be non-null.
        /// </summary>
        public double GetIntensity0(HashSet<int> rawFileIndices)
        {
            return ProteinRatiosAndSignificance.GetIntensity(GetLfqEvidence(rawFileIndices), GetIsotopeMsmsEvidence(rawFileIndices), 0);
        }

        public double GetIntensity1(HashSet<int> rawFileIndices)
        {
            return ProteinRatiosAndSignificance.GetIntensity(GetLfqEvidence(rawFileIndices), GetIsotopeMsmsEvidence(rawFileIndices), 1);
        }

        public double GetIntensity2(HashSet<int> rawFileIndices)
        {
            return ProteinRatiosAndSignificance.GetIntensity(GetLfqEvidence(rawFileIndices), GetIsotopeMsmsEvidence(rawFileIndices), 2);
        }

        /// <summary>
        /// Restricts by charge as well; here a null set is allowed and means all files.
        /// </summary>
        public double GetIntensity0(HashSet<int> rawFileIndices, int charge)
        {
            return ProteinRatiosAndSignificance.GetIntensity(GetLfqEvidence(rawFileIndices, charge), GetIsotopeMsmsEvidence(rawFileIndices, charge), 0);
        }

        /// <summary>
        /// Only requantified isotope evidence is passed on, while multiplet evidence is taken
        /// unfiltered; all outputs come from ProteinRatiosAndSignificance.GetRatio.
        /// </summary>
        public void GetRatio(out double ratio, out double normalizedRatio, out int count, out int isoCount, out double dev, int ind1, int ind2, bool advancedRatios, double pvalThres, out RatioEstimation ratioEstimation)
        {
            MultipletEvidence[] multipletEvidence = GetMultipletEvidence();
            IsotopeMsmsEvidence[] isotopeMsmsEvidence = GetQuantifiedIsotopeMsmsEvidence();
            ProteinRatiosAndSignificance.GetRatio(ind1, ind2, multipletEvidence, isotopeMsmsEvidence, 1, 
                out ratio, out normalizedRatio, out count, out isoCount, out dev, advancedRatios, pvalThres, out ratioEstimation);
        }

        /// <summary>
        /// Same as the overload above, except that both evidence arrays are first limited to
        /// rawFileIndices.
        /// </summary>
        public void GetRatio(out double ratio, out double normalizedRatio, out int count, out int isoCount, out double dev, HashSet<int> rawFileIndices, int ind1, int ind2, bool advancedRatios, double pvalThres, out RatioEstimation ratioEstimation)
        {
            MultipletEvidence[] multipletEvidence = GetMultipletEvidence(rawFileIndices);
            IsotopeMsmsEvidence[] isotopeMsmsEvidence = GetQuantifiedIsotopeMsmsEvidence(rawFileIndices);
            ProteinRatiosAndSignificance.GetRatio(ind1, ind2, multipletEvidence, isotopeMsmsEvidence, 1, 
                out ratio, out normalizedRatio, out count, out isoCount, out dev, advancedRatios, pvalThres, out ratioEstimation);
        }

        public override string ToString()
        {
            return Counts.ToString();
        }

        /// <summary>
        /// NaN when GetBestPeptideHit finds no hit, so callers can tell a missing score from a
        /// zero.
        /// </summary>
        public double GetAndromedaScore()
        {
            MsmsHit bestPeptideHit = GetBestPeptideHit();
            return bestPeptideHit?.Score ?? double.NaN;
        }

        /// <summary>
        /// Uses the same lowest-PEP hit as GetAndromedaScore and returns NaN without one.
        /// </summary>
        public double GetAndromedaDelta()
        {
            MsmsHit bestPeptideHit = GetBestPeptideHit();
            return bestPeptideHit?.DeltaScore ?? double.NaN;
        }

        /// <summary>
        /// True for any count above zero of the given modification type.
        /// </summary>
        public bool HasModification(ushort type)
        {
            return Counts.GetModificationCount(type) > 0;
        }

        public int GetModCount(ushort us)
        {
            return Counts.GetModificationCount(us);
        }

        /// <summary>
        /// Union of every evidence's multiplet indices, with duplicates removed and the result
        /// sorted ascending.
        /// </summary>
        internal int[] GetMultipletIndices()
        {
            HashSet<int> s = new HashSet<int>();
            foreach (int[] ar in Evidence.Select(e => e.GetMultipletIndices()))
            {
                s.UnionWith(ar);
            }
            int[] a = s.ToArray();
            Array.Sort(a);
            return a;
        }
        /// <summary>
        /// Disposes the counts and each evidence but leaves the list filled, so the object should
        /// not be queried afterwards.
        /// </summary>
        internal void Dispose()
        {
            // The null-conditional and null checks let Dispose run on an object whose constructor
            // did not finish assigning these members.
            Counts?.Dispose();
            if (Evidence != null)
            {
                foreach (AbstractEvidence e in Evidence)
                {
                    e.Dispose();
                }
            }
        }
        /// <summary>
        /// Null fileIndices keeps all MS/MS evidence. When commonChannels is given, it is indexed
        /// by raw file index and normChannels lines up entry for entry with the returned array.
        /// Example: evidence from files 3 and 0 yields {commonChannels[3], commonChannels[0]}.
        /// Without commonChannels, normChannels is empty rather than parallel.
        /// </summary>
        internal IMsmsEvidence[] GetMsmsEvidenceRestricted(ICollection<int> fileIndices, int[][] commonChannels,
                out int[][] normChannels)
        {
            List<IMsmsEvidence> me = new List<IMsmsEvidence>();
            List<int[]> ncs = new List<int[]>();
            foreach (IMsmsEvidence ev in MsmsEvidence)
            {
                if (fileIndices == null || fileIndices.Contains(ev.RawFileIndex))
                {
                    me.Add(ev);
                    if (commonChannels != null)
                    {
                        ncs.Add(commonChannels[ev.RawFileIndex]);
                    }
                }
            }
            normChannels = ncs.ToArray();
            return me.ToArray();
        }

        /// <summary>
        /// MS/MS evidence is listed before multiplet secpep evidence; IsIdentifiedByMsms only
        /// checks whether the result is empty.
        /// </summary>
        private AbstractEvidence[] GetMsmsAndSecpepEvidence(ICollection<int> fileIndices)
        {
            List<AbstractEvidence> me = new List<AbstractEvidence>();
            foreach (AbstractEvidence ev in MsmsEvidence)
            {
                if (fileIndices == null || fileIndices.Contains(ev.RawFileIndex))
                {
                    me.Add(ev);
                }
            }

            foreach (var ev in MultipletSecpepEvidence)
            {
                if (fileIndices == null || fileIndices.Contains(ev.RawFileIndex))
                {
                    me.Add(ev);
                }
            }

            return me.ToArray();
        }
        /// <summary>
        /// Filters the whole evidence list by raw file, with null meaning all files;
        /// GetIdentificationType uses it to tell NotIdentified from the other outcomes.
        /// </summary>
        private AbstractEvidence[] GetEvidence(ICollection<int> fileIndices)
        {
            List<AbstractEvidence> me = new List<AbstractEvidence>();
            foreach (AbstractEvidence ev in Evidence)
            {
                if (fileIndices == null || fileIndices.Contains(ev.RawFileIndex))
                {
                    me.Add(ev);
                }
            }

            return me.ToArray();
        }
        /// <summary>
        /// Restricts MS/MS evidence to rawFileIndices and pairs each one with its file's common
        /// channels before the reporter calculation; all thresholds and options pass through
        /// unchanged.
        /// </summary>
        public void GetReporterIntensities(int mult, HashSet<int> rawFileIndices, out double[] intens, out double[] intensNotCorrected, out int[] counts, bool filterPif, double reporterPif, double repFracThreshold, double bpfThreshold, bool onMonoisotopeOnly, ReporterNormalization normalization, int[][] commonChannels, double isobaricWeightExponent, bool useFillTime)
        {
            int[][] normChannels;
            IMsmsEvidence[] allMsmsEvidence = GetMsmsEvidenceRestricted(rawFileIndices, commonChannels, out normChannels);
            ProteinRatiosAndSignificance.GetReporterIntensities(filterPif, reporterPif, repFracThreshold, bpfThreshold, mult, allMsmsEvidence, normChannels, out intens, out intensNotCorrected, out counts, onMonoisotopeOnly, normalization, isobaricWeightExponent, useFillTime);
        }

        /// <summary>
        /// Same as the file-restricted overload, but passes null so MS/MS evidence from every file
        /// is included.
        /// </summary>
        public void GetReporterIntensities(int mult, out double[] intens, out double[] intensNotCorrected, out int[] counts, bool filterPif, double reporterPif, double repFracThreshold, double bpfThreshold, bool onMonoisotopeOnly, ReporterNormalization normalization, int[][] commonChannels, double isobaricWeightExponent, bool useFillTime)
        {
            int[][] normChannels;
            IMsmsEvidence[] allMsmsEvidence = GetMsmsEvidenceRestricted(null, commonChannels, out normChannels);
            ProteinRatiosAndSignificance.GetReporterIntensities(filterPif, reporterPif, repFracThreshold, bpfThreshold, mult, allMsmsEvidence, normChannels, out intens, out intensNotCorrected, out counts, onMonoisotopeOnly, normalization, isobaricWeightExponent, useFillTime);
        }

        /// <summary>
        /// Among hits that carry an isotope calculation result, it takes the result of the
        /// highest-scoring hit; on equal scores the first one wins. Hits without a result are
        /// skipped even when they score higher.
        /// </summary>
        public void GetDeuteriumFraction(out double dfMass, out double dfRatio)
        {
            IsotopeCalculationResult icr = null;
            double bestScore = double.MinValue;
            foreach (MsmsHit hit in MsmsHits)
            {
                IsotopeCalculationResult h = hit.IsotopeCalculationResult;
                if (h == null)
                {
                    continue;
                }

                if (hit.Score > bestScore)
                {
                    bestScore = hit.Score;
                    icr = h;
                }
            }
            // When no hit has a result, both outputs are NaN, so that a missing value is not read
            // as a real fraction.
            if (icr == null)
            {
                dfMass = double.NaN;
                dfRatio = double.NaN;
            }
            else
            {
                dfMass = icr.DeutMass;
                dfRatio = icr.DeutRatio;
            }
        }
    }
}
