/*
 * Evidence entry carrying a retention time, a calibrated retention time with its range, an
 * intensity, an evidence type and a list of MS/MS entries, with binary read and write and a copy.
 * The reading constructor and Write share one field order, which differs from the parameter order
 * of the value constructor.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace DorleRaLibS.Domains.Peptides.Dia.Library
{
    public class EvidenceEntrySimple : EvidenceEntry
    {
        public EvidenceEntrySimple(float retentionTime, float calibratedRetentionTime, float calibratedRetentionTimeMin, float calibratedRetentionTimeMax, float intensity, MsLib.Data.Evidence.EvidenceEnum evidenceType) {
            this.CalibratedRetentionTime = calibratedRetentionTime;
            this.CalibratedRetentionTimeMin = calibratedRetentionTimeMin;
            this.CalibratedRetentionTimeMax = calibratedRetentionTimeMax;
            this.RetentionTime = retentionTime;
            this.Intensity = intensity;
            this.EvidenceType = evidenceType;
        }

        /// <summary>
        /// Reads the retention time, type, range, intensity and calibrated time, then a
        /// count-prefixed list of MS/MS entries, in Write's order.
        /// </summary>
        public EvidenceEntrySimple(BinaryReader reader) {
            this.RetentionTime = reader.ReadSingle();
            this.EvidenceType = (MsLib.Data.Evidence.EvidenceEnum)reader.ReadInt32();
            this.CalibratedRetentionTimeMin = reader.ReadSingle();
            this.CalibratedRetentionTimeMax = reader.ReadSingle();
            this.Intensity = reader.ReadSingle();
            this.CalibratedRetentionTime = reader.ReadSingle();
            int numMsMs = reader.ReadInt32();
            this.msmsEntries = new List<MsmsEntry>();
            for (int i = 0; i < numMsMs; i++) {
                this.msmsEntries.Add(new MsmsEntry(reader));
            }
        }

        public override void Write(BinaryWriter writer) {
            writer.Write(this.RetentionTime);
            // The evidence type is stored as its integer value and cast back on read.
            writer.Write((int)this.EvidenceType);
            writer.Write(this.CalibratedRetentionTimeMin);
            writer.Write(this.CalibratedRetentionTimeMax);
            writer.Write(this.Intensity);
            writer.Write(this.CalibratedRetentionTime);
            writer.Write(this.msmsEntries.Count);
            foreach (MsmsEntry msmsEntry in msmsEntries) {
                msmsEntry.Write(writer);
            }
        }

        /// <summary>
        /// Copies the scalar fields and clones each MS/MS entry, so the copy holds new MS/MS
        /// objects rather than the same ones.
        /// </summary>
        public override EvidenceEntry Clone() {
            EvidenceEntry clone = new EvidenceEntrySimple(this.RetentionTime, this.CalibratedRetentionTime, this.CalibratedRetentionTimeMin, this.CalibratedRetentionTimeMax, this.Intensity, this.EvidenceType);
            foreach (MsmsEntry msmsEntry in msmsEntries) {
                clone.msmsEntries.Add(msmsEntry.Clone());
            }

            return clone;
        }
    }
}
