/*
 * Wraps a simple peak profile or a tag profile as a node holding the start RT index, an intensity
 * profile and a list of fragment peaks. Each fragment peak is its mass at charge 1 paired with the
 * sum of its profile intensities. The isotope, mass and RT members throw NotSupportedException, so
 * callers must not use them on this type.
 */
using System;
using System.Linq;
using BaseLibS.Num;
using DorleRaLibS.Domains.Peptides.Dia.DataSimple;
using DorleRaLibS.Domains.Peptides.Dia.DataTims;

namespace DorleRaLibS.Domains.Peptides.Dia.Data
{
    public class DiaNode : IDiaNode
    {
        private readonly float[] profile;

        public override int MinRtInd { get; }

        public override bool HasIso()
        {
            throw new NotSupportedException();
        }

        internal override double GetMassInternal(
            IDiaMzRecalibrationData recalData, int preferredCharge)
        {
            throw new NotSupportedException();
        }

        internal override double GetRtInternal(LinearRecalibration recalData, double[] rtVals)
        {
            throw new NotSupportedException();
        }

        public override float[] GetProfile()
        {
            return profile;
        }

        public override (double, float)[] FragmentPeaks { get; }

        public DiaNode(PeakProfileSimple profile, IDiaMzRecalibrationData recalData)
        {
            MinRtInd = profile.MinRtInd;
            this.profile = profile.GetProfile();
            // A simple profile gives a single fragment peak: its charge-1 mass and total
            // intensity.
            FragmentPeaks = new (double, float)[]
            {
                (profile.GetMass(recalData, 1), profile.GetProfile().Sum())
            };
        }

        public DiaNode(TagProfile profile, IDiaMzRecalibrationData recalData)
        {
            MinRtInd = profile.MinRtInd;
            this.profile = profile.Profile;
            // A tag gives one fragment peak per peak profile it holds, in the same order.
            FragmentPeaks = profile.PeakProfiles
                .Select(peak => (peak.GetMass(recalData, 1), peak.GetProfile().Sum()))
                .ToArray();
        }
    }
}
