/*
 * Builds the data for one DIA slice from a peak-list layer. MS1 isotope clusters and leftover
 * single peaks inside the slice's precursor range become precursor profiles, and the slice's MS2
 * clusters and single peaks become fragment profiles. On each side, groups of profiles are folded
 * together by JoinIsos and UnionIsos: each incoming profile is paired with its best match by ppm
 * tolerance and profile correlation, matched pairs are merged with CombineWith, and unmatched
 * profiles are appended. MS2 profiles chosen as the best match of some MS1 profile are then
 * dropped by Except before the slice object is assembled. Read instead loads a slice from disk.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using BaseLibS.Mol;
using BaseLibS.Num;
using BaseLibS.Util;
using DorleRaLibS.Data;
using DorleRaLibS.Domains.Peptides.Basic;
using DorleRaLibS.Domains.Peptides.Data.Pdetect;
using DorleRaLibS.Domains.Peptides.Data.PlistData;
using DorleRaLibS.Domains.Peptides.Dia.Data;
using DorleRaLibS.Domains.Peptides.Dia.Library;

namespace DorleRaLibS.Domains.Peptides.Dia.DataSimple
{
    public static class DiaDataFactorySimple
    {
        /// <summary>
        /// Precursor profiles are compared at charge 2 and fragment profiles at charge 1. InitOrder
        /// is called last, on the fully populated object, after ProjectedLibraries has been set.
        /// </summary>
        public static DiaSliceDataSimple Create(int slice, GroupParams gp, PeakListLayerData pll, DiaRangeCombination range, DiaLibrary[] libs)
        {
            var rand = new Random2(slice);
            // Waits between 0 and 500 ms, drawn from a generator seeded with the slice index, so
            // calls for different slices usually start at different moments.
            Thread.Sleep((int) Math.Round(500 * rand.NextDouble()));
            var fixedModifications = Modification.FromStrings(gp.fixedModifications);
            var precursorProfiles1 = GetPrecursorProfiles(range, 1, gp.maxCharge, new PeakDetection3DResultMs1(pll, false), gp).ToArray();
            var precsAll = GetFragmentProfiles(1, gp.maxCharge, new PeakDetection3DResultMs2Dia(pll, slice), gp).ToArray();
            // These names are swapped relative to their sources: 'precursors' holds the MS2
            // profiles at charge 1 and 'fragments' holds the MS1 profiles at charge 2. Except
            // below therefore returns indices into the MS2 profiles.
            var precursors = precsAll.Select(profile => (profile.GetMass(null, 1), profile.MinRtInd, profile.GetProfile())).ToArray();
            var fragments = precursorProfiles1.Select(profile => (profile.GetMass(null, 2), profile.MinRtInd, profile.GetProfile())).ToArray();
            // Each MS1 profile marks at most one MS2 profile, and the unmarked ones are kept.
            // Example: with 5 MS2 profiles and MS1 matches at 1 and 3, the result is 0, 2 and 4.
            var uniqueInds = Except(precursors, fragments, gp.diaFragTolPpmFeatureClustering, gp.diaCorrThresholdFeatureClustering);
            // The surviving subset is re-sorted by charge-1 mass, so Fragments stays ordered like
            // the full list.
            var restricted = precsAll.SubList(uniqueInds).OrderBy(peak => peak.GetMass(null, 1)).ToArray();
            // Profile correlation is switched on only when diaMinProfileCorrelation is positive.
            var data = new DiaSliceDataSimple(precursorProfiles1, restricted, range, gp.diaMinProfileCorrelation > 0)
                   {ProjectedLibraries = Old.Util.Utils.FilterPrecursors(libs, range, fixedModifications)};
            data.InitOrder();
            return data;
        }

        /// <summary>
        /// Returns the indices of profiles that no entry of others picked as its best match.
        /// Several others picking the same profile count once because the mask is a set, and an
        /// empty others keeps every index.
        /// </summary>
        internal static int[] Except((double, int, float[])[] profiles, (double, int, float[])[] others, double tolPpm, double corrThreshold)
        {
            var mask = new HashSet<int>();
            foreach (var tuple in others)
            {
                var ind = PeakProfileUtilsSimple.BestMatch(profiles, tuple, tolPpm, corrThreshold, out _);
                // A negative index from BestMatch means no profile was within tolerance and
                // correlation.
                if (ind < 0) continue;
                mask.Add(ind);
            }
            return mask.Complement(profiles.Length);
        }

        private static PeakProfileSimple[] GetPrecursorProfiles(DiaRangeCombination range, int minCharge, int maxCharge,
            PeakDetection3DResultMs1 peakListLayerMs1, GroupParams groupParams)
        {
            // isoCp holds one mass-sorted list per charge. precIsos holds the peak indices that
            // belong to clusters that passed the range test.
            var (isoCp, precIsos) = GetIsoClusterProfilesByCharge(range, minCharge, maxCharge, peakListLayerMs1);

            var isosAll1 = JoinIsos(isoCp, 2, groupParams.diaPrecTolPpmFeatureClustering, groupParams).ToList();
            // Peaks of clusters rejected by the range test are not in precIsos, so they can come
            // back here as single peaks if their own centroid lies in range.
            var sps1 = GetSinglePeakProfiles(peakListLayerMs1, precIsos, range);
            UnionIsos(isosAll1, sps1, 2, groupParams.diaPrecTolPpmFeatureClustering, groupParams);
            var isosCharge2 = isosAll1.OrderBy(profile => profile.GetMass(null, 2)).ToArray();
            return isosCharge2;
        }

        private static PeakProfileSimple[] GetSinglePeakProfiles(PeakDetection3DResultMs1 peakListLayerMs1, HashSet<int> peakIndsTaken, DiaRangeCombination range)
        {
            var sps = new List<PeakProfileSimple>();
            for (var i = 0; i < peakListLayerMs1.Count; i++)
            {
                if (peakIndsTaken.Contains(i)) continue;

                var peak = peakListLayerMs1.GetPeak(i);
                var profile = new PeakProfileSimple(peak, i);
                if (!range.ContainsPrecursorPeak(peak.MzCentroidAvg)) continue;
                sps.Add(profile);
            }
            sps.Sort((profile, other) => profile.GetMass(null, 2).CompareTo(other.GetMass(null, 2)));
            return sps.ToArray();
        }

        /// <summary>
        /// For each charge group from minCharge to maxCharge, keeps the isotope clusters whose m/z
        /// lies in the slice's precursor range and sorts them by charge-2 mass.
        /// </summary>
        private static (List<PeakProfileSimple>[], HashSet<int>) GetIsoClusterProfilesByCharge(DiaRangeCombination range, int minCharge, int maxCharge,
            PeakDetection3DResultMs1 peakListLayerMs1)
        {
            var precInds = new HashSet<int>();
            var isoCps = new List<List<PeakProfileSimple>>();
            var isoClusterIdsByCharge = peakListLayerMs1.GetIsoClusterIdsByCharge(minCharge, maxCharge);
            foreach (var isoClusterIds in isoClusterIdsByCharge)
            {
                var isoCp = new List<PeakProfileSimple>();
                foreach (var isoClusterId in isoClusterIds)
                {
                    var isotopeCluster = peakListLayerMs1.GetIsotopeCluster(isoClusterId);
                    var profile = new PeakProfileSimple(isotopeCluster, isoClusterId, peakListLayerMs1);
                    // Converts the neutral mass estimate to m/z. Example: mass 1000 at charge 2
                    // gives 500 plus the proton mass, about 501.007.
                    if (!range.ContainsPrecursorIso(peakListLayerMs1.GetIsotopeClusterMassEstimate(isoClusterId) / isotopeCluster.Charge + Molecule.massProton)) continue;
                    isoCp.Add(profile);
                    // Only members of kept clusters are marked, which is what lets
                    // GetSinglePeakProfiles skip them.
                    foreach (var id in isotopeCluster.Members) precInds.Add(id);
                }
                isoCp.Sort((profile, other) => profile.GetMass(null, 2).CompareTo(other.GetMass(null, 2)));
                isoCps.Add(isoCp);
            }
            return (isoCps.ToArray(), precInds);
        }

        /// <summary>
        /// Mirrors the precursor path with two differences: no range filter is applied, and masses
        /// are taken at charge 1. Every cluster member is marked before single peaks are collected.
        /// </summary>
        private static PeakProfileSimple[] GetFragmentProfiles(int minCharge, int maxCharge, PeakDetection3DResultMs2Dia peakListLayerMs2Dia, GroupParams groupParams)
        {
            var fragInds = new HashSet<int>();
            var isoCps = new List<List<PeakProfileSimple>>();
            var isoClusterIdsByCharge = peakListLayerMs2Dia.GetIsoClusterIdsByCharge(minCharge, maxCharge);
            foreach (var isoClusterIds in isoClusterIdsByCharge)
            {
                var profiles = new List<PeakProfileSimple>();
                foreach (var isoClusterId in isoClusterIds)
                {
                    var isotopeCluster = peakListLayerMs2Dia.GetIsotopeCluster(isoClusterId);
                    foreach (var id in isotopeCluster.Members) fragInds.Add(id);
                    profiles.Add(new PeakProfileSimple(isotopeCluster, isoClusterId, peakListLayerMs2Dia));
                }
                profiles.Sort((profile, other) => profile.GetMass(null, 1).CompareTo(other.GetMass(null, 1)));
                isoCps.Add(profiles);
            }

            var allIsosCharge1 = JoinIsos(isoCps, 1, groupParams.diaFragTolPpmFeatureClustering, groupParams).ToList();
            var sps1 = new List<PeakProfileSimple>();
            for (var i = 0; i < peakListLayerMs2Dia.Count; i++)
            {
                // A peak belonging to any isotope cluster is already represented by that cluster's
                // profile.
                if (fragInds.Contains(i)) continue;

                var peak = peakListLayerMs2Dia.GetPeak(i);
                var profile = new PeakProfileSimple(peak, i);
                sps1.Add(profile);
            }
            sps1.Sort((profile, other) => profile.GetMass(null, 1).CompareTo(other.GetMass(null, 1)));
            UnionIsos(allIsosCharge1, sps1, 1, groupParams.diaFragTolPpmFeatureClustering, groupParams);
            var isosCharge1 = allIsosCharge1.OrderBy(profile => profile.GetMass(null, 1)).ToArray();
            return isosCharge1;
        }

        /// <summary>
        /// Folds each later group into the first one. In the first round px[0] itself receives the
        /// appended profiles, and matched profiles are changed in place by CombineWith. No groups
        /// gives an empty array, and a single group gives a copy of it.
        /// </summary>
        private static PeakProfileSimple[] JoinIsos(IList<List<PeakProfileSimple>> px, int preferredCharge, double tolPpmFeatureClustering, GroupParams groupParams)
        {
            if (px.Count == 0) return new PeakProfileSimple[0];
            if (px.Count == 1) return px[0].ToArray();
            var rs = px[0];
            for (var i = 1; i < px.Count; i++)
            {
                UnionIsos(rs, px[i], preferredCharge, tolPpmFeatureClustering, groupParams);
                // Unmatched profiles are appended at the end, so the list is re-sorted by mass
                // before the next group is merged.
                rs = rs.OrderBy(profile => profile.GetMass(null, preferredCharge)).ToList();
            }
            return rs.ToArray();
        }

        /// <summary>
        /// Matching uses tuples taken before any merge, so a profile picked by several others is
        /// compared against its original mass and shape each time and is combined with each of them
        /// in turn. Unmatched others are appended only after all merges, so the profInd values from
        /// Union stay valid.
        /// </summary>
        private static void UnionIsos(List<PeakProfileSimple> profiles, IList<PeakProfileSimple> others, int preferredCharge, double tolPpmFeatureClustering, GroupParams groupParams)
        {
            var profs = profiles.Select(profile => (profile.GetMass(null, preferredCharge), profile.MinRtInd, profile.GetProfile())).ToArray();
            var other = others.Select(profile => (profile.GetMass(null, preferredCharge), profile.MinRtInd, profile.GetProfile())).ToArray();
            var (union, restInds) = Union(profs, other, tolPpmFeatureClustering, groupParams.diaCorrThresholdFeatureClustering);
            foreach (var (profInd, otherInd) in union)
            {
                profiles[profInd].CombineWith(others[otherInd]);
            }
            foreach (var ind in restInds) profiles.Add(others[ind]);
        }

        /// <summary>
        /// Every index of others ends up in exactly one output: paired with its best profile index
        /// in the first list, or listed as unmatched in the second.
        /// </summary>
        private static (List<(int, int)>, List<int>) Union((double, int, float[])[] profiles,
            (double, int, float[])[] others, double tolPpm, double corrThreshold)
        {
            var result = new List<(int, int)>();
            var rest = new List<int>();
            for (var index = 0; index < others.Length; index++)
            {
                var tuple = others[index];
                var ind = PeakProfileUtilsSimple.BestMatch(profiles, tuple, tolPpm, corrThreshold, out _);
                if (ind < 0)
                {
                    rest.Add(index);
                    continue;
                }
                result.Add((ind, index));
            }
            return (result, rest);
        }


        public static DiaSliceDataSimple Read(string posLayerBasePath, int ind)
        {
            var path = DiaDataFactory.DataPath(posLayerBasePath, ind);
            var reader = FileUtils.GetBinaryReader(path);
            // DiaDataFactory.compress decides whether the file is read as one compressed block or
            // as a plain layout, and it has to agree with how the file was written.
            var data = DiaDataFactory.compress ? DiaSliceDataSimple.ReadCompressed(reader) : new DiaSliceDataSimple(reader);
            reader.Close();
            return data;
        }
    }
}
