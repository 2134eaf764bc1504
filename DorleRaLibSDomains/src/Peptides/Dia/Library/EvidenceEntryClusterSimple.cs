/*
 * Cluster that keeps EvidenceEntrySimple members in a list and widens a calibrated retention-time
 * window [min, max] as entries join. Fits is an overlap test against that window, Add extends it,
 * and the binary format stores the window, the count, then each entry. Join merges several
 * clusters into a new one through Add.
 */
using System.Collections.Generic;
using System.IO;
using System;
using DorleRaLibS.Domains.Peptides.Dia.Data;

namespace DorleRaLibS.Domains.Peptides.Dia.Library
{
    public class EvidenceEntryClusterSimple : EvidenceEntryCluster
    {
        public List<EvidenceEntrySimple> evidenceEntries = new List<EvidenceEntrySimple>();

        /// <summary>
        /// The window starts inverted (min at float.MaxValue, max at float.MinValue) so the first
        /// Add takes the entry's bounds. Until then Fits rejects entries with finite bounds,
        /// because min exceeds their max.
        /// </summary>
        public EvidenceEntryClusterSimple()
        {
            this.calibratedRetentionTimeMin = float.MaxValue;
            this.calibratedRetentionTimeMax = float.MinValue;
        }

        public EvidenceEntryClusterSimple(EvidenceEntrySimple evidenceEntry)
        {
            this.evidenceEntries.Add(evidenceEntry);
            this.calibratedRetentionTimeMin = evidenceEntry.CalibratedRetentionTimeMin;
            this.calibratedRetentionTimeMax = evidenceEntry.CalibratedRetentionTimeMax;
        }

        /// <summary>
        /// Reads min, max, entry count, then each entry, matching Write.
        /// </summary>
        public EvidenceEntryClusterSimple(BinaryReader reader) 
        {
            this.calibratedRetentionTimeMin = reader.ReadSingle();
            this.calibratedRetentionTimeMax = reader.ReadSingle();
            int evidenceCount = reader.ReadInt32();
            this.evidenceEntries = new List<EvidenceEntrySimple>();
            for (int i = 0; i < evidenceCount; ++i)
            {
                this.evidenceEntries.Add(new EvidenceEntrySimple(reader));
            }
        }

        public override void Write(BinaryWriter writer)
        {
            writer.Write(this.calibratedRetentionTimeMin);
            writer.Write(this.calibratedRetentionTimeMax);
            writer.Write(this.evidenceEntries.Count);
            foreach (var e in this.evidenceEntries)
            {
                e.Write(writer);
            }
        }

        public override int EvidenceEntryCount
        {
            get
            {
                return this.evidenceEntries.Count;
            }
        }

        public override EvidenceEntry GetEvidenceEntryAt(int i)
        {
            return this.evidenceEntries[i];
        }

        public override void Add(EvidenceEntry evidenceEntry)
        {
            // The cast throws if an entry of another EvidenceEntry subclass is passed.
            this.evidenceEntries.Add((EvidenceEntrySimple)evidenceEntry);
            this.calibratedRetentionTimeMin = Math.Min(this.calibratedRetentionTimeMin, evidenceEntry.CalibratedRetentionTimeMin);
            this.calibratedRetentionTimeMax = Math.Max(this.calibratedRetentionTimeMax, evidenceEntry.CalibratedRetentionTimeMax);
        }

        /// <summary>
        /// Inclusive overlap: window [5, 8] accepts an entry spanning [8, 10] because the ends
        /// touch, but rejects [8.1, 10].
        /// </summary>
        public override bool Fits(EvidenceEntry evidenceEntry)
        {
            if (this.calibratedRetentionTimeMin > evidenceEntry.CalibratedRetentionTimeMax) 
                return false;
            if (this.calibratedRetentionTimeMax < evidenceEntry.CalibratedRetentionTimeMin)
                return false;
            return true;
        }

        /// <summary>
        /// This cluster type has no ion mobility value and always reports 0.
        /// </summary>
        public override double GetCalibratedK0Inv()
        {
            return 0;
        }

        /// <summary>
        /// Entries are added by reference, not cloned, and the resulting window is the union of the
        /// members' windows. Every entry must be an EvidenceEntrySimple because of the cast in Add.
        /// An empty array yields an empty cluster with the inverted window.
        /// </summary>
        public static EvidenceEntryCluster Join(EvidenceEntryCluster[] clusters)
        {
            EvidenceEntryCluster jc = new EvidenceEntryClusterSimple();
            foreach (var c in clusters)
            {
                for (int i = 0; i < c.EvidenceEntryCount; ++i)
                {
                    EvidenceEntry ee = c.GetEvidenceEntryAt(i);
                    jc.Add(ee);
                }
            }
            return jc;
        }
    }
}
