/*
 * Builds one DIA slice for TIMS data. Precursor profiles come from MS1 isotope clusters inside the
 * slice's range, plus leftover single peaks. Fragment profiles come from MS2 isotope clusters
 * merged across charges, plus single peaks merged in. Fragment profiles that best-match a
 * precursor profile are then dropped, and the rest are wrapped with the precursors and the
 * filtered libraries into DiaSliceDataTims. All matching goes through
 * PeakProfileUtilsTims.BestMatch on (mass, MinRtInd, MinImsInd, profile) tuples, with a ppm
 * tolerance and a correlation threshold. Read loads a stored slice instead.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using BaseLibS.Mol;
using BaseLibS.Num;
using DorleRaLibS.Domains.Peptides.Basic;
using DorleRaLibS.Domains.Peptides.Data;
using DorleRaLibS.Domains.Peptides.Data.Pdetect;
using DorleRaLibS.Domains.Peptides.Data.PlistData;
using DorleRaLibS.Domains.Peptides.Dia.Data;
using DorleRaLibS.Domains.Peptides.Dia.Library;
using DorleRaLibS.Domains.Peptides.Dia.Old.Util;
using DorleRaLibS.Domains.Peptides.Features;

namespace DorleRaLibS.Domains.Peptides.Dia.DataTims
{
    public static class DiaDataFactoryTims
    {
        public static DiaSliceDataTims Create(int slice, GroupParams gp, PeakListLayerDataTims pll,
            DiaRangeCombination range, DiaLibrary[] libs)
        {
            // Seeded with the slice number, so the delay of up to 500 ms, scaled by NextDouble, is
            // the same each run for a given slice.
            var rand = new Random2(slice);
            Thread.Sleep((int) Math.Round(500 * rand.NextDouble()));
            var fixedMods = Modification.FromStrings(gp.fixedModifications);
            // Precursor masses are computed with preferred charge 2 and fragment masses with
            // charge 1, and every later sort and match keeps those charges.
            var peaksPrecursor =
                GetPrecursorProfiles(range, 1, gp.maxCharge, new PeakDetection4DResultMs1(pll), gp.timsStep);
            var peaksFragments =
                GetFragmentProfiles(1, gp.maxCharge, new PeakDetection4DResultMs2Dia(pll, slice), gp);
            var profilesF = (from profile in peaksFragments
                    select (profile.GetMass(null, 1), profile.MinRtInd, profile.MinImsInd, profile.GetProfile()))
                .ToArray();
            var profilesP = (from profile in peaksPrecursor
                    select (profile.GetMass(null, 2), profile.MinRtInd, profile.MinImsInd, profile.GetProfile()))
                .ToArray();
            // Each precursor removes at most its single best-matching fragment. The returned
            // indices are the fragments that no precursor claimed.
            var taken = Except(profilesF, profilesP, gp.diaFragTolPpmFeatureClustering,
                gp.diaCorrThresholdFeatureClustering);
            var peaksFragmentsClean2 = (from peak in ArrayUtils.SubList(peaksFragments, taken)
                orderby peak.GetMass(null, 1)
                select peak).ToArray();
            // Profile correlation is switched on only when diaMinProfileCorrelation is positive.
            var data = new DiaSliceDataTims(peaksPrecursor, peaksFragmentsClean2, range,
                gp.diaMinProfileCorrelation > 0)
            {
                ProjectedLibraries =
                    DorleRaLibS.Domains.Peptides.Dia.Old.Util.Utils.FilterPrecursors(libs, range, fixedMods)
            };
            // Called on the fully populated object, after ProjectedLibraries has been set.
            data.InitOrder();
            return data;
        }

        private static int[] Except((double, int, int, float[,])[] profiles, (double, int, int, float[,])[] others,
            double tolPpm, double corrThreshold)
        {
            // A set is used so that a fragment that is the best match of several precursors is
            // counted once.
            var taken = new HashSet<int>();
            foreach (var other in others)
            {
                // A negative index means no profile met the tolerance and the correlation
                // threshold.
                var ind = PeakProfileUtilsTims.BestMatch(profiles, other, tolPpm, corrThreshold, out var x);
                if (ind >= 0)
                {
                    taken.Add(ind);
                }
            }

            return ArrayUtils.Complement(taken, profiles.Length);
        }

        private static PeakProfileTims[] GetPrecursorProfiles(DiaRangeCombination range, int minCharge, int maxCharge,
            PeakDetection4DResultMs1 peakListLayerMs1, int timsStep)
        {
            // Returns the accepted cluster profiles, one list per charge group, plus the MS1 peak
            // indices used by those clusters.
            var (peaksPrecursorIso, peakIndsIso) =
                GetIsoClusterProfilesByCharge(range, minCharge, maxCharge, peakListLayerMs1, timsStep);
            var combinedProfilesIso = CombineProfiles(peaksPrecursorIso, 2);
            // Peaks already used by accepted clusters are excluded, so no peak appears both inside
            // a cluster profile and as a single.
            var peaksPrecursorSingle = GetSinglePeakProfiles(peakListLayerMs1, peakIndsIso, range, timsStep);
            // A plain merge and mass sort. Unlike UnionIsos, it does no matching or combining, so
            // overlapping profiles both remain.
            combinedProfilesIso = CombineProfiles(combinedProfilesIso, peaksPrecursorSingle, 2);
            return (from profile in combinedProfilesIso
                orderby profile.GetMass(null, 2)
                select profile).ToArray();
        }

        private static PeakProfileTims[] CombineProfiles(PeakProfileTims[] px, PeakProfileTims[] py,
            int preferredCharge)
        {
            var list = new List<PeakProfileTims>();
            foreach (var pro in px)
            {
                list.Add(pro);
            }

            foreach (var pro in py)
            {
                list.Add(pro);
            }

            // Ordered by mass at the caller's preferred charge, so the result has no duplicates
            // removed.
            list = (from profile in list
                orderby profile.GetMass(null, preferredCharge)
                select profile).ToList();
            return list.ToArray();
        }

        private static PeakProfileTims[] CombineProfiles(IList<List<PeakProfileTims>> px, int preferredCharge)
        {
            // combine profiles
            var list = new List<PeakProfileTims>();
            foreach (var L in px)
            {
                list.AddRange(L);
            }

            // Flattens all charge groups into one list before sorting by mass.
            list = (from profile in list
                orderby profile.GetMass(null, preferredCharge)
                select profile).ToList();

            return list.ToArray();
        }

        private static PeakProfileTims[] GetSinglePeakProfiles(PeakDetection4DResultMs1 peakListLayerMs1,
            HashSet<int> peakIndsTaken, DiaRangeCombination range, int timsStep)
        {
            var result = new List<PeakProfileTims>();

            for (var index = 0; index < peakListLayerMs1.Count; index++)
            {
                // Peaks of clusters rejected by the range check were never marked, so they can
                // still enter here as singles.
                if (peakIndsTaken.Contains(index))
                {
                    continue;
                }

                var peak = peakListLayerMs1.GetPeak(index);
                var profile = new PeakProfileTims(peak, index);
                // Only peaks inside the slice's precursor range are kept.
                if (range.ContainsPrecursorPeak(peak.GetMz(), profile, timsStep))
                {
                    result.Add(profile);
                }
            }

            // sort by mass
            result.Sort(
                (profile, other) => profile.GetMass(null, 2).CompareTo(other.GetMass(null, 2)));
            return result.ToArray();
        }

        private static (List<PeakProfileTims>[] peaksPrecursorIso, HashSet<int> peakIndsTaken)
            GetIsoClusterProfilesByCharge(DiaRangeCombination range, int minCharge, int maxCharge,
                PeakDetection4DResultMs1 peakListLayerMs1, int timsStep)
        {
            var peakIndsTaken = new HashSet<int>();

            var peaksPrecursorIso = new List<List<PeakProfileTims>>();
            // Each group holds the cluster ids of one charge, and each group becomes its own
            // mass-sorted list.
            foreach (var ids in peakListLayerMs1.GetIsoClusterIdsByCharge(minCharge, maxCharge))
            {
                var peaksPrecursor = new List<PeakProfileTims>();
                foreach (var ind in ids)
                {
                    var cluster = peakListLayerMs1.GetIsotopeCluster(ind);
                    var profile = new PeakProfileTims(cluster, ind, peakListLayerMs1);
                    // m/z is taken from the neutral mass: for example, Mass 1000 at charge 2 gives
                    // 500 plus one proton mass.
                    if (range.ContainsPrecursorIso(cluster.Mass / cluster.Charge + Molecule.massProton, profile,
                        timsStep))
                    {
                        peaksPrecursor.Add(profile);
                        // Only members of clusters that passed the range check are marked as
                        // taken.
                        foreach (var member in cluster.Members)
                        {
                            peakIndsTaken.Add(member);
                        }
                    }
                }

                // sort by mass
                peaksPrecursor.Sort(
                    (profile, other) => profile.GetMass(null, 2).CompareTo(other.GetMass(null, 2)));

                peaksPrecursorIso.Add(peaksPrecursor);
            }

            return (peaksPrecursorIso.ToArray(), peakIndsTaken);
        }

        private static PeakProfileTims[] GetFragmentProfiles(int minCharge, int maxCharge,
            PeakDetection4DResultMs2Dia peakListLayerMs2Dia, GroupParams groupParams)
        {
            // Unlike precursors, fragment clusters are not range-filtered, so every member peak of
            // every cluster is marked.
            var peakIndsTaken = new HashSet<int>();
            var peaksFragmentsIso = new List<List<PeakProfileTims>>();
            foreach (var ids in peakListLayerMs2Dia.GetIsoClusterIdsByCharge(minCharge, maxCharge))
            {
                var peaksFragments = new List<PeakProfileTims>();
                foreach (var id in ids)
                {
                    var cluster = peakListLayerMs2Dia.GetIsotopeCluster(id);
                    foreach (var ind in cluster.Members)
                    {
                        peakIndsTaken.Add(ind);
                    }

                    peaksFragments.Add(new PeakProfileTims(cluster, id, peakListLayerMs2Dia));
                }

                // sort by mass
                peaksFragments.Sort(
                    (profile, other) => profile.GetMass(null, 1).CompareTo(other.GetMass(null, 1)));


                peaksFragmentsIso.Add(peaksFragments);
            }

            // Merges the per-charge cluster lists into one list, combining profiles that match
            // across charges.
            var peaksFragmentsClean =
                JoinIsos(peaksFragmentsIso, 1, groupParams.diaFragTolPpmFeatureClustering, groupParams).ToList();

            var peaksFragmentsCleanSingle = new List<PeakProfileTims>();
            // Adds every MS2 peak that belongs to no isotope cluster.
            for (var index = 0; index < peakListLayerMs2Dia.Count; index++)
            {
                if (peakIndsTaken.Contains(index))
                {
                    continue;
                }

                peaksFragmentsCleanSingle.Add(new PeakProfileTims(peakListLayerMs2Dia.GetPeak(index), index));
            }

            // sort all by mass
            peaksFragmentsCleanSingle.Sort(
                (profile, other) => profile.GetMass(null, 1).CompareTo(other.GetMass(null, 1)));
            // Singles that match an existing profile are combined into it, and the rest are
            // appended unsorted.
            UnionIsos(peaksFragmentsClean, peaksFragmentsCleanSingle, 1, groupParams.diaFragTolPpmFeatureClustering,
                groupParams);
            // Re-sorts because UnionIsos appended at the end.
            return (from peak in peaksFragmentsClean
                orderby peak.GetMass(null, 1)
                select peak).ToArray();
        }

        private static PeakProfileTims[] JoinIsos(IList<List<PeakProfileTims>> px, int preferredCharge,
            double tolPpmFeatureClustering, GroupParams groupParams)
        {
            // No charge groups gives an empty result, and one group is returned as an array
            // without merging.
            if (px.Count == 0)
            {
                return new PeakProfileTims[0];
            }

            if (px.Count == 1)
            {
                return px[0].ToArray();
            }


            // This is the first group's own list object, so UnionIsos modifies px[0] in place
            // before it is replaced by the sorted copy.
            var profiles = px[0];
            for (var i = 1; i < px.Count; i++)
            {
                // Each later charge group is merged into the running list, which is then re-sorted
                // by mass.
                UnionIsos(profiles, px[i], preferredCharge, tolPpmFeatureClustering, groupParams);
                profiles = (from profile in profiles
                    orderby profile.GetMass(null, preferredCharge)
                    select profile).ToList();
            }

            return profiles.ToArray();
        }

        private static void UnionIsos(List<PeakProfileTims> profiles, IList<PeakProfileTims> others,
            int preferredCharge, double tolPpmFeatureClustering, GroupParams groupParams)
        {
            // Tuples are taken once, before any CombineWith call, so all matching in this call
            // uses the pre-merge masses and profiles.
            var profilesMzProfileInd = (from profile in profiles
                select (profile.GetMass(null, preferredCharge), profile.MinRtInd, profile.MinImsInd,
                    profile.GetProfile())).ToArray();
            var others2 = (from other in others
                select (other.GetMass(null, preferredCharge), other.MinRtInd, other.MinImsInd,
                    other.GetProfile())).ToArray();
            var visd = Union(profilesMzProfileInd, others2, tolPpmFeatureClustering, groupParams.diaCorrThresholdFeatureClustering);
            var indsProfileProfile = visd.Item1;
            var indsOtherOther = visd.Item2;
            foreach (var valueTuple in indsProfileProfile)
            {
                int ind1 = valueTuple.Item1, ind2 = valueTuple.Item2;
                // Several others can match the same profile, in which case that profile is
                // combined with each of them in turn.
                profiles[ind1].CombineWith(others[ind2]);
            }

            foreach (var ind in indsOtherOther)
            {
                // Unmatched others are appended at the end, so the list is no longer mass-sorted.
                profiles.Add(others[ind]);
            }
        }

        internal static (List<(int, int)> indsProfileOther, List<int> indsOtherOnly) Union(
            (double, int, int, float[,])[] profiles, (double, int, int, float[,])[] others, double tolPpm, double corrThreshold)
        {
            var indsProfileOther = new List<(int, int)>();
            var indsOtherOnly = new List<int>();
            for (var ind2 = 0; ind2 < others.Length; ind2++)
            {
                var other = others[ind2];
                // Each other is matched independently against the same profiles. Matching does not
                // use up a profile, and others are never matched against each other.
                var ind1 = PeakProfileUtilsTims.BestMatch(profiles, other, tolPpm, corrThreshold, out _);
                if (ind1 >= 0)
                {
                    indsProfileOther.Add((ind1, ind2));
                }
                else
                {
                    indsOtherOnly.Add(ind2);
                }
            }

            return (indsProfileOther, indsOtherOnly);
        }

        public static DiaSliceDataTims Read(string posLayerBasePath, int ind)
        {
            var path = DiaDataFactory.DataPath(posLayerBasePath, ind);
            var reader = BaseLibS.Util.FileUtils.GetBinaryReader(path);
            // The DiaDataFactory.compress flag chooses the format, so it must match the one used
            // when the slice was written.
            var result = DiaDataFactory.compress
                ? DiaSliceDataTims.ReadCompressed(reader)
                : new DiaSliceDataTims(reader);
            reader.Close();
            return result;
        }
    }
}
