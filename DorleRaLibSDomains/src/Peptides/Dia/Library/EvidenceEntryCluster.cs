/*
 * Abstract group of evidence entries: subclasses store the entries and decide membership through
 * Fits and Add. This base derives a consensus calibrated retention time, picks the best-scoring
 * MS/MS entry over all members and can pin the whole cluster to a single retention time. The
 * protected min/max fields are the cluster's retention-time window shared with subclasses.
 */
using System;
using System.IO;
using BaseLibS.Num;
using DorleRaLibS.Domains.Peptides.Dia.Data;

namespace DorleRaLibS.Domains.Peptides.Dia.Library
{
    [Serializable]
    public abstract class EvidenceEntryCluster
    {
        protected float calibratedRetentionTimeMin;
        protected float calibratedRetentionTimeMax;

        public abstract int EvidenceEntryCount { get; }

        public abstract EvidenceEntry GetEvidenceEntryAt(int i);

        public abstract void Write(BinaryWriter writer);

        /// <summary>
        /// A single entry is returned as is, even with zero or NaN intensity. Otherwise entries are
        /// weighted by the square root of intensity: rt 10 with intensity 100 (w 10) and rt 20 with
        /// intensity 400 (w 20) give 500 / 30 ≈ 16.67. Entries with zero or NaN intensity are
        /// skipped.
        /// </summary>
        public double GetCalibratedRetentionTime()
        {
            if (this.EvidenceEntryCount == 1)
                return this.GetEvidenceEntryAt(0).CalibratedRetentionTime;

            double s = 0;
            double sc = 0;
            for (int i = 0; i < this.EvidenceEntryCount; ++i)
            {
                EvidenceEntry e = this.GetEvidenceEntryAt(i);
                if (double.IsNaN(e.Intensity) || e.Intensity == 0)
                    continue;
                double w = Math.Sqrt(e.Intensity);
                s += e.CalibratedRetentionTime * w;
                sc += w;
            }
            if (sc > 0)
                return s / sc;

            // Reached only when no entry had usable intensity; falls back to the plain mean of
            // calibrated times.
            double[] rts = new double[this.EvidenceEntryCount];
            for (int i = 0; i < rts.Length; ++i)
                rts[i] = this.GetEvidenceEntryAt(i).CalibratedRetentionTime;
            return rts.Mean();
        }

        public abstract double GetCalibratedK0Inv();

        /// <summary>
        /// Strict comparison keeps the first entry among equal scores; returns null when no member
        /// carries any MS/MS entry.
        /// </summary>
        public MsmsEntry GetHighestScoringMsmsEntry()
        {
            double maxScore = double.MinValue;
            MsmsEntry maxEntry = null;
            for (int i = 0; i < this.EvidenceEntryCount; ++i)
            {
                EvidenceEntry e = this.GetEvidenceEntryAt(i);
                foreach (MsmsEntry me in e.msmsEntries)
                {
                    if (me.Score > maxScore)
                    {
                        maxEntry = me;
                        maxScore = me.Score;
                    }
                }
            }
            return maxEntry;
        }

        public abstract void Add(EvidenceEntry evidenceEntry);

        public abstract bool Fits(EvidenceEntry evidenceEntry);

        /// <summary>
        /// Sets both the cluster window and every member's times to rt.
        /// </summary>
        public void SetRt(float rt)
        {
            this.calibratedRetentionTimeMin = rt;
            this.calibratedRetentionTimeMax = rt;            
            for (int i = 0; i < this.EvidenceEntryCount; ++i)
            {
                EvidenceEntry ee = this.GetEvidenceEntryAt(i);
                ee.SetRt(rt);
            }
        }
    }
}
