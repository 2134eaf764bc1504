/*
 * Isotope evidence that carries its own list of dependent MS/MS hits, stored after the
 * IsotopeEvidence fields. Write emits a type tag of 10, then the base fields, then the hit count
 * and each hit. The BinaryReader constructor starts with the base fields, so the caller must
 * already have consumed the tag. The hit with the lowest Pep decides which channel gets the whole
 * Intensity when UpdateIntensities rebuilds missing or zero intensities. Reporter results are
 * gathered from the hits that carry isobaric labels.
 */
using MsLib.Data.Psm;
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;

namespace MsLib.Data.Evidence
{
    public class IsotopeDependentEvidence : IsotopeEvidence, IMsmsEvidence
    {
        private List<MsmsHitDependent> DependentMsmsHits { get; }

        /// <summary>
        /// Hits are read after all base fields, matching Write's order of count first and then each
        /// hit.
        /// </summary>
        public IsotopeDependentEvidence(BinaryReader reader) : base(reader)
        {
            this.DependentMsmsHits = new List<MsmsHitDependent>();
            var n = reader.ReadInt32();
            for (int i = 0; i < n; i++)
            {
                DependentMsmsHits.Add(new MsmsHitDependent(reader));
            }
        }

        public override double CalibratedMass => double.NaN;

        public override string Type => "ISO-DEPENDENT";

        public override void Write(BinaryWriter writer)
        {
            writer.Write(10);
            base.Write(writer);
            writer.Write(DependentMsmsHits.Count);
            foreach (var dependentMsmsHit in DependentMsmsHits)
            {
                dependentMsmsHit.Write(writer);
            }
        }

        /// <summary>
        /// Linear scan for the lowest Pep; on ties the earlier hit wins. If no Pep is below
        /// double.MaxValue (for example all NaN, since NaN comparisons are false), it falls back to
        /// the first hit. An empty list gives null.
        /// </summary>
        public MsmsHitDependent GetBestPepDependentMsmsHit()
        {
            int ind = -1;
            double minPep = double.MaxValue;
            for (int i = 0; i < DependentMsmsHits.Count; i++)
            {
                double pep = DependentMsmsHits[i].Pep;
                if (pep < minPep)
                {
                    minPep = pep;
                    ind = i;
                }
            }
            return ind == -1 ? DependentMsmsHits.Count > 0 ? DependentMsmsHits[0] : null : DependentMsmsHits[ind];
        }

        public override void UpdateIntensities(byte multiplicity)
        {
            if (multiplicity == 1)
            {
                return;
            }

            if (multiplicity == 2)
            {
                // Rebuilds two-channel intensities when they are absent, NaN, or any channel is
                // zero. For example, {0, 500} with the best hit at MultipletIndex 1 becomes {0,
                // Intensity}.
                if (intensities == null || double.IsNaN(intensities[0]) || double.IsNaN(intensities[1]) || intensities[0] == 0 || intensities[1] == 0)
                {
                    intensities = new double[2];
                    // MultipletIndex picks the single channel that receives the full Intensity;
                    // the other channel stays 0, and an index outside 0..1 leaves both at 0.
                    var mult = GetBestPepDependentMsmsHit().MultipletIndex;
                    if (mult == 0)
                    {
                        intensities[0] = Intensity;
                    }
                    if (mult == 1)
                    {
                        intensities[1] = Intensity;
                    }
                }
            }
            if (multiplicity == 3)
            {
                // For three channels the test uses pairwise sums, so only two or more zero
                // channels trigger a rebuild: {0, 4, 6} is kept, {0, 0, 6} is rebuilt.
                if (intensities == null || double.IsNaN(intensities[0]) || double.IsNaN(intensities[1]) || double.IsNaN(intensities[2]) || (intensities[0] + intensities[1]) == 0 || (intensities[0] + intensities[2]) == 0 || (intensities[1] + intensities[2]) == 0)
                {
                    intensities = new double[3];
                    var mult = GetBestPepDependentMsmsHit().MultipletIndex;
                    if (mult == 0)
                    {
                        intensities[0] = Intensity;
                    }
                    if (mult == 1)
                    {
                        intensities[1] = Intensity;
                    }
                    if (mult == 2)
                    {
                        intensities[2] = Intensity;
                    }
                }
            }
        }

        /// <summary>
        /// Adds one reporter result per dependent hit with isobaric labels, in list order, and
        /// returns an empty array when none have them.
        /// </summary>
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
            return resultList.ToArray();
        }
    }
}
