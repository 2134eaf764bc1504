/*
 * Isotope evidence linked to MS/MS hits, adding only its type string and reporter-result
 * collection. Write emits a type tag of 3 before the base fields. The reader constructor reads
 * nothing beyond IsotopeEvidence, so the caller must already have consumed that tag.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using MsLib.Data.Psm;

namespace MsLib.Data.Evidence
{
    public class IsotopeMsmsEvidence : IsotopeEvidence, IMsmsEvidence
    {
        public IsotopeMsmsEvidence(BinaryReader reader) : base(reader)
        {
        }

        public IsotopeMsmsEvidence(int isotopeId, int fileIndex, double intensity, double intensityCorrection, double calibRt, double retentionTime, double retentionTimeMin, double retentionTimeMax, int charge, double[] ratios, int[] shifts, double[] normalizedRatios, double[] intensities) : base(isotopeId, fileIndex, intensity, intensityCorrection, calibRt, retentionTime, retentionTimeMin, retentionTimeMax, charge, ratios, shifts, normalizedRatios, intensities)
        {
        }

        public override double CalibratedMass => double.NaN;

        public override string Type => "ISO-MSMS";

        public override void Write(BinaryWriter writer)
        {
            writer.Write(3);
            base.Write(writer);
        }

        public ReporterResult[] GetReporterResults()
        {
            var resultList = new List<ReporterResult>();
            // Each labelled hit may add several results through GetReporterResults, appended in
            // hit order; unlabelled hits add none.
            foreach (var msmsHit in MsmsHits)
            {
                if (msmsHit.HasIsobaricLabels())
                {
                    resultList.AddRange(msmsHit.GetReporterResults());
                }
            }
            return resultList.ToArray();
        }
    }
}
