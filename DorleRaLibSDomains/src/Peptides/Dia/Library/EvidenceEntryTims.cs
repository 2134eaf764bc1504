/*
 * Evidence entry for TIMS data. It adds a calibrated inverse mobility and an optional mobility
 * profile, made of paired mobility and intensity arrays, to the common evidence fields. The value
 * constructor reverses the profile arrays, while the reading constructor and Clone take them as
 * they are. Write stores the common fields and the MS/MS list, then a flag, and the two profile
 * arrays only when a profile exists.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace DorleRaLibS.Domains.Peptides.Dia.Library
{
    public class EvidenceEntryTims : EvidenceEntry
    {
        public float CalibratedK0Inv { get; set; }
        /// <summary>
        /// Cluster bounds read the first element as the lowest mobility and the last as the
        /// highest.
        /// </summary>
        public float[] ProfileCalibratedK0Inv { get; set; }
        public float[] ProfileIntensities { get; set; }

        public EvidenceEntryTims(float retentionTime, float calibratedRetentionTime, float calibratedRetentionTimeMin,
            float calibratedRetentionTimeMax, float calibratedK0Inv, float intensity, MsLib.Data.Evidence.EvidenceEnum evidenceType, 
            float[] profileCalibratedK0Inv, float[] profileIntensities) {
            this.CalibratedRetentionTime = calibratedRetentionTime;
            this.CalibratedRetentionTimeMin = calibratedRetentionTimeMin;
            this.CalibratedRetentionTimeMax = calibratedRetentionTimeMax;
            this.CalibratedK0Inv = calibratedK0Inv;
            this.RetentionTime = retentionTime;
            this.Intensity = intensity;
            this.EvidenceType = evidenceType;
            ProfileCalibratedK0Inv = profileCalibratedK0Inv;
            ProfileIntensities = profileIntensities;
            // Reverses the caller's arrays in place. Both arrays must be given together; they are
            // flipped in step so that index i still pairs a mobility with its intensity.
            if (ProfileCalibratedK0Inv != null) {
                Array.Reverse(ProfileCalibratedK0Inv);
                Array.Reverse(ProfileIntensities);
            }
        }

        public EvidenceEntryTims(BinaryReader reader) {
            this.RetentionTime = reader.ReadSingle();
            this.EvidenceType = (MsLib.Data.Evidence.EvidenceEnum)reader.ReadInt32();
            this.CalibratedRetentionTimeMin = reader.ReadSingle();
            this.CalibratedRetentionTimeMax = reader.ReadSingle();
            this.Intensity = reader.ReadSingle();
            this.CalibratedRetentionTime = reader.ReadSingle();
            this.CalibratedK0Inv = reader.ReadSingle();
            int numMsMs = reader.ReadInt32();
            this.msmsEntries = new List<MsmsEntry>();
            for (int i = 0; i < numMsMs; i++) {
                this.msmsEntries.Add(new MsmsEntry(reader));
            }
            // The flag tells whether the two profile arrays follow. When it is false, both
            // properties stay null.
            bool containsProfile = reader.ReadBoolean();
            if (containsProfile) {
                this.ProfileCalibratedK0Inv = BaseLibS.Util.FileUtils.ReadSingleArray(reader);
                this.ProfileIntensities = BaseLibS.Util.FileUtils.ReadSingleArray(reader);
            }
        }

        public override EvidenceEntry Clone() {
            // Passes null profiles so the constructor does not reverse them again, then shares the
            // same array references rather than copying them. MS/MS entries are cloned.
            EvidenceEntryTims clone = new EvidenceEntryTims(this.RetentionTime, this.CalibratedRetentionTime, this.CalibratedRetentionTimeMin, this.CalibratedRetentionTimeMax, this.CalibratedK0Inv, this.Intensity, this.EvidenceType, null, null);
            clone.ProfileCalibratedK0Inv = this.ProfileCalibratedK0Inv;
            clone.ProfileIntensities = this.ProfileIntensities;
            foreach (MsmsEntry msmsEntry in msmsEntries) {
                clone.msmsEntries.Add(msmsEntry.Clone());
            }

            return clone;
        }

        public override void Write(BinaryWriter writer) {
            writer.Write(this.RetentionTime);
            writer.Write((int)this.EvidenceType);
            writer.Write(this.CalibratedRetentionTimeMin);
            writer.Write(this.CalibratedRetentionTimeMax);
            writer.Write(this.Intensity);
            writer.Write(this.CalibratedRetentionTime);
            writer.Write(this.CalibratedK0Inv);
            writer.Write(this.msmsEntries.Count);
            foreach (MsmsEntry msmsEntry in msmsEntries) {
                msmsEntry.Write(writer);
            }
            // Only the mobility array decides the flag. The intensity array is written right after
            // it and read back in the same order.
            bool containsProfile = ProfileCalibratedK0Inv != null;
            writer.Write(containsProfile);
            if (containsProfile) {
                BaseLibS.Util.FileUtils.Write(this.ProfileCalibratedK0Inv, writer);
                BaseLibS.Util.FileUtils.Write(this.ProfileIntensities, writer);
            }
        }
    }
}
