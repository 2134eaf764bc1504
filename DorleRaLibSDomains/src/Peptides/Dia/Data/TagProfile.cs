/*
 * Sums several peak profiles into one intensity trace over absolute retention-time index. Each
 * input is shifted by its MinRtInd and added into a dictionary keyed by absolute index. The result
 * is then laid out as a dense array from the smallest to the largest index, with unfilled
 * positions left at zero. Mass, retention-time and isotope queries are not supported and throw.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BaseLibS.Graph;
using BaseLibS.Num;
using BaseLibS.Param;
using DorleRaLibS.Domains.Peptides.Dia.DataSimple;

namespace DorleRaLibS.Domains.Peptides.Dia.Data
{
    [Serializable]
    public class TagProfile : AbstractPeakProfileSimple
    {
        /// <summary>
        /// Getter-only and set in the constructor to the smallest retention-time index covered by
        /// any input profile.
        /// </summary>
        public override int MinRtInd { get; }

        public override bool HasIso()
        {
            throw new NotSupportedException();
        }

        internal override double GetMassInternal(IDiaMzRecalibrationData recalData, int preferredCharge)
        {
            throw new NotSupportedException();
        }

        internal override double GetRtInternal(LinearRecalibration recalData, double[] rtVals)
        {
            throw new NotSupportedException();
        }

        public override float[] GetProfile()
        {
            return Profile;
        }

        public float[] Profile { get; }

        public string Sequence { get; }

        public PeakProfileSimple[] PeakProfiles { get; }

        public TagProfile(PeakProfileSimple[] peakProfiles, string sequence)
        {
            Sequence = sequence;
            // Keys are absolute retention-time indices, so overlapping inputs add up at shared
            // positions. Sums are kept in double and cast to float at the end.
            var dict = new Dictionary<int, double>();
            foreach (var profile in peakProfiles)
            {
                for (var i = 0; i < profile.GetProfile().Length; i++)
                {
                    var key = profile.MinRtInd + i;
                    if (!dict.ContainsKey(key))
                    {
                        dict.Add(key, 0);
                    }

                    dict[key] += profile.GetProfile()[i];
                }
            }

            // Example: profile A at MinRtInd 5 with [1,2] and profile B at MinRtInd 6 with [3,4]
            // give keys 5:1, 6:5 and 7:4. The result is MinRtInd 5 and Profile [1,5,4].
            ArrayUtils.MinMax(dict.Keys.ToArray(), out var minInd, out var maxInd);
            MinRtInd = minInd;
            // The length spans the whole index range, so gaps between inputs that never received a
            // key stay 0.
            Profile = new float[maxInd - minInd + 1];
            foreach (var pair in dict)
            {
                Profile[pair.Key - minInd] = (float) pair.Value;
            }

            // The input profiles are kept as passed, alongside the summed trace.
            PeakProfiles = peakProfiles;
        }
    }
}
