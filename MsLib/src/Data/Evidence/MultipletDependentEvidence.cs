/*
 * Multiplet evidence with its own list of dependent MS/MS hits, serialized after the
 * MultipletEvidence fields behind a type tag of 9. Reporter results are one per dependent hit with
 * isobaric labels, followed by every value in AddtlReporterResults.
 */
using MsLib.Data.Psm;
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;

namespace MsLib.Data.Evidence
{
    public class MultipletDependentEvidence : MultipletEvidence, IMsmsEvidence
    {
        private List<MsmsHitDependent> DependentMsmsHits { get; }

        public MultipletDependentEvidence(BinaryReader reader) : base(reader)
        {
            // The hit list is read after all MultipletEvidence fields, matching Write's count
            // followed by each hit.
            this.DependentMsmsHits = new List<MsmsHitDependent>();
            var n = reader.ReadInt32();
            for (int i = 0; i < n; i++)
            {
                DependentMsmsHits.Add(new MsmsHitDependent(reader));
            }
        }

        public override void Write(BinaryWriter writer)
        {
            writer.Write(9);
            base.Write(writer);
            writer.Write(DependentMsmsHits.Count);
            foreach (var dependentMsmsHit in DependentMsmsHits)
            {
                dependentMsmsHit.Write(writer);
            }
        }

        public override string Type => "MULTI-DEPENDENT";

        public ReporterResult[] GetReporterResults()
        {
            var resultList = new List<ReporterResult>();
            for (int i = 0; i < DependentMsmsHits.Count; i++)
            {
                if (DependentMsmsHits[i].HasIsobaricLabels())
                {
                    resultList.Add(DependentMsmsHits[i].GetReporterResult());
                }
            }
            // Additional results come after the hit results; their order follows Dictionary
            // enumeration, not key order.
            foreach (var reporterResult in AddtlReporterResults.Values)
            {
                resultList.Add(reporterResult);
            }
            return resultList.ToArray();
        }
    }
}
