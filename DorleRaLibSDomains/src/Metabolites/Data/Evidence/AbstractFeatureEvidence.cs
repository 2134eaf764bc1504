using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using MsLib.Data.Psm;

namespace DorleRaLibS.Domains.Metabolites.Data.Evidence {
    /// <summary>
    /// One observation of a feature in one raw file, with the MS/MS hits that identify it. Each
    /// subclass writes a type tag first; Read takes the tag and builds that subclass.
    /// </summary>
    public abstract class AbstractFeatureEvidence {
        public int Id { get; set; }
        public int RawFileIndex { get; }
        public double RetentionTime { get; }
        public double RetentionTimeMin { get; }
        public double RetentionTimeMax { get; }
        public double CalibratedRetentionTime { get; }
        public int Charge { get; }
        public List<MsmsHit> MsmsHits { get; } = new List<MsmsHit>();
        public int[] MsmsHitIds => MsmsHits.Select(h => h.Id).ToArray();
        /// <summary>Short type name as shown in tables, e.g. "MS1-NOMSMS".</summary>
        public abstract string Type { get; }

        protected AbstractFeatureEvidence(int rawFileIndex, double retentionTime, double retentionTimeMin,
            double retentionTimeMax, double calibratedRetentionTime, int charge) {
            RawFileIndex = rawFileIndex;
            RetentionTime = retentionTime;
            RetentionTimeMin = retentionTimeMin;
            RetentionTimeMax = retentionTimeMax;
            CalibratedRetentionTime = calibratedRetentionTime;
            Charge = charge;
        }

        protected AbstractFeatureEvidence(BinaryReader reader) {
            Id = reader.ReadInt32();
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

        public virtual void Write(BinaryWriter writer) {
            writer.Write(Id);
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

        /// <summary>The hit with the lowest PEP, or null without hits; the first one wins ties.</summary>
        public MsmsHit GetBestPepMsmsHit() {
            MsmsHit best = null;
            foreach (MsmsHit hit in MsmsHits) {
                if (best == null || hit.Pep < best.Pep) {
                    best = hit;
                }
            }
            return best;
        }

        /// <summary>Reads the type tag and then the evidence of that type.</summary>
        public static AbstractFeatureEvidence Read(BinaryReader reader) {
            int tag = reader.ReadInt32();
            switch (tag) {
                case 0: return new Ms1FeatureNoMsmsEvidence(reader);
                default: throw new Exception("Unknown feature evidence type " + tag);
            }
        }
    }
}
