/*
 * Groups TIMS evidence entries for one library peptide into a cluster whose retention time and
 * inverse mobility bounds cover all its members. Fits tests whether a new entry's ranges overlap
 * those bounds, Add appends an entry and widens them, and Join builds one cluster from the entries
 * of several. The bounds and the entry list are written and read back as four floats, a count and
 * then each entry, in the same order.
 */
using BaseLibS.Num;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace DorleRaLibS.Domains.Peptides.Dia.Library
{
    public class EvidenceEntryClusterTims : EvidenceEntryCluster
    {
        public List<EvidenceEntryTims> evidenceEntries = new List<EvidenceEntryTims>();
        /// <summary>
        /// These bounds span the profile ends of the members. While min exceeds max, no member with
        /// a profile has been added yet.
        /// </summary>
        protected float calibratedK0InvMin;
        protected float calibratedK0InvMax;
        /// <summary>
        /// The bounds start inverted so that the first Add replaces them with that entry's ranges.
        /// </summary>
        public EvidenceEntryClusterTims() {
            this.calibratedRetentionTimeMin = float.MaxValue;
            this.calibratedRetentionTimeMax = float.MinValue;
            this.calibratedK0InvMin = float.MaxValue;
            this.calibratedK0InvMax = float.MinValue;
        }

        public EvidenceEntryClusterTims(EvidenceEntryTims evidenceEntry) {
            this.evidenceEntries.Add(evidenceEntry);
            this.calibratedRetentionTimeMin = evidenceEntry.CalibratedRetentionTimeMin;
            this.calibratedRetentionTimeMax = evidenceEntry.CalibratedRetentionTimeMax;
            // Without a profile the inverse mobility bounds start inverted and are widened by later
            // entries that do carry one.
            if (evidenceEntry.ProfileCalibratedK0Inv != null) {
                // The first profile element is taken as the lower bound and the last as the upper,
                // so the profile must be in ascending order.
                this.calibratedK0InvMin = evidenceEntry.ProfileCalibratedK0Inv[0];
                this.calibratedK0InvMax = evidenceEntry.ProfileCalibratedK0Inv[evidenceEntry.ProfileCalibratedK0Inv.Length - 1];
            } else {
                this.calibratedK0InvMin = float.MaxValue;
                this.calibratedK0InvMax = float.MinValue;
            }
        }

        /// <summary>
        /// Reads the layout that Write produces, so a change to one must be mirrored in the other.
        /// </summary>
        public EvidenceEntryClusterTims(BinaryReader reader) {
            this.calibratedRetentionTimeMin = reader.ReadSingle();
            this.calibratedRetentionTimeMax = reader.ReadSingle();
            this.calibratedK0InvMin = reader.ReadSingle();
            this.calibratedK0InvMax = reader.ReadSingle();
            int evidenceCount = reader.ReadInt32();
            this.evidenceEntries = new List<EvidenceEntryTims>();
            for (int i = 0; i < evidenceCount; i++) {
                this.evidenceEntries.Add(new EvidenceEntryTims(reader));
            }
        }

        public override void Write(BinaryWriter writer) {
            writer.Write(this.calibratedRetentionTimeMin);
            writer.Write(this.calibratedRetentionTimeMax);
            writer.Write(this.calibratedK0InvMin);
            writer.Write(this.calibratedK0InvMax);
            writer.Write(this.evidenceEntries.Count);
            foreach (EvidenceEntryTims evidenceEntry in this.evidenceEntries) {
                evidenceEntry.Write(writer);
            }
        }

        public override int EvidenceEntryCount => this.evidenceEntries.Count;

        public override EvidenceEntry GetEvidenceEntryAt(int i) => this.evidenceEntries[i];

        public override void Add(EvidenceEntry evidenceEntry)
        {
            // Throws InvalidCastException for any entry that is not an EvidenceEntryTims.
            EvidenceEntryTims evidenceEntryTims = (EvidenceEntryTims)evidenceEntry;
            this.evidenceEntries.Add(evidenceEntryTims);
            // Bounds only ever widen: a cluster at [10, 12] given an entry spanning [11, 14]
            // becomes [10, 14].
            this.calibratedRetentionTimeMin = Math.Min(this.calibratedRetentionTimeMin, evidenceEntry.CalibratedRetentionTimeMin);
            this.calibratedRetentionTimeMax = Math.Max(this.calibratedRetentionTimeMax, evidenceEntry.CalibratedRetentionTimeMax);
            if (evidenceEntryTims.ProfileCalibratedK0Inv != null) {
                this.calibratedK0InvMin = Math.Min(this.calibratedK0InvMin, evidenceEntryTims.ProfileCalibratedK0Inv[0]);
                this.calibratedK0InvMax = Math.Max(this.calibratedK0InvMax, evidenceEntryTims.ProfileCalibratedK0Inv[evidenceEntryTims.ProfileCalibratedK0Inv.Length - 1]);
            }
        }

        public override bool Fits(EvidenceEntry evidenceEntry)
        {
            EvidenceEntryTims evidenceEntryTims = (EvidenceEntryTims)evidenceEntry;
            // Ranges are treated as closed intervals: a cluster at [10, 12] accepts [12, 13] but
            // rejects [12.5, 13], because 12 < 12.5.
            if (this.calibratedRetentionTimeMin > evidenceEntry.CalibratedRetentionTimeMax) return false;
            if (this.calibratedRetentionTimeMax < evidenceEntry.CalibratedRetentionTimeMin) return false;
            // The mobility test is skipped when the entry has no profile or when no profiled
            // member has set the bounds yet, so such entries are judged on retention time alone.
            if (evidenceEntryTims.ProfileCalibratedK0Inv != null && this.calibratedK0InvMin <= this.calibratedK0InvMax) {
                if (this.calibratedK0InvMin > evidenceEntryTims.ProfileCalibratedK0Inv[evidenceEntryTims.ProfileCalibratedK0Inv.Length - 1]) return false;
                if (this.calibratedK0InvMax < evidenceEntryTims.ProfileCalibratedK0Inv[0]) return false;
            }
            return true;
        }

        public override double GetCalibratedK0Inv() {
            // A single member's value is returned directly. Otherwise the result is the mean over
            // all members, so 0.9 and 1.1 give 1.0.
            if (this.EvidenceEntryCount == 1) return ((EvidenceEntryTims)this.GetEvidenceEntryAt(0)).CalibratedK0Inv;
            double[] masses = new double[this.EvidenceEntryCount];
            for (int i = 0; i < this.EvidenceEntryCount; i++) {
                masses[i] = ((EvidenceEntryTims)this.GetEvidenceEntryAt(i)).CalibratedK0Inv;
            }

            return masses.Mean();
        }

        /// <summary>
        /// Hides the base Join. Every entry of every given cluster goes through Add, so the
        /// result's bounds are recomputed and all entries must be EvidenceEntryTims.
        /// </summary>
        public new static EvidenceEntryCluster Join(EvidenceEntryCluster[] clusters) {
            EvidenceEntryCluster joint = new EvidenceEntryClusterTims();
            foreach (EvidenceEntryCluster cluster in clusters) {
                for (int i = 0; i < cluster.EvidenceEntryCount; i++) {
                    EvidenceEntry evidenceEntry = cluster.GetEvidenceEntryAt(i);
                    joint.Add(evidenceEntry);
                }
            }
            return joint;
        }
    }
}
