/*
 * Matches peptide library entries against detected peak profiles for one data range, scores each
 * candidate, and stores the ranked matches. FindBestMatches drives the work: FindInitialMatches
 * walks the Order entries, asks a subclass for candidate profiles (CreateMap, MatchFromLibrary1),
 * optionally reclusters them by profile correlation, and filters the result. It then re-ranks,
 * gives each detected profile to a single match, rescores and computes intensity correlations.
 * Matches and Order are always permuted by the same index array, and the three correlation
 * matrices act as a lazily filled distance cache. Write1 and the BinaryReader constructor share
 * one field layout.
 */
using System;
using System.Linq;
using System.IO;
using System.Collections.Generic;
using BaseLibS.Graph;
using BaseLibS.Mol;
using BaseLibS.Ms;
using BaseLibS.Num;
using BaseLibS.Num.Cluster;
using BaseLibS.Param;
using BaseLibS.Num.Matrix;
using DorleRaLibS.Domains.Peptides.Dia.Library;
using DorleRaLibS.Domains.Peptides.Dia.DataSimple;
using DorleRaLibS.Domains.Peptides.Dia.DataTims;

namespace DorleRaLibS.Domains.Peptides.Dia.Data
{
    /// <summary>
    /// Subclasses supply the data-specific parts: profile distances, mass lists, candidate maps,
    /// per-candidate matching and their own serialization.
    /// </summary>
    public abstract class DiaSliceData
    {
        public DiaRangeCombination Range { get; set; }
        /// <summary>
        /// Starts empty from the first constructor and is replaced wholesale by FindInitialMatches,
        /// then reordered and truncated by the later steps of FindBestMatches.
        /// </summary>
        public DiaLibraryMatch[] Matches { get; set; }
        public DiaLibrary[] ProjectedLibraries { get; set; }
        /// <summary>
        /// Parallel lists naming one library entry (sequence, modification, charge, cluster,
        /// library) per index; FindInitialMatches iterates it, so it must be set, e.g. by
        /// InitOrder, before matching.
        /// </summary>
        public DiaLibraryOrder Order { get; set; }


        /// <summary>
        /// Cache of precursor-to-fragment distances, filled on demand by CalcDistanceMatrix; null
        /// when profile correlation is off, so correlation scoring must not be requested then.
        /// </summary>
        public ProfileCorrelationMatrix Prec2FragCorrelations { get; set; }
        public ProfileCorrelationMatrix Frag2PrecCorrelations { get; set; }
        public ProfileCorrelationMatrix Frag2FragCorrelations { get; set; }
        /// <summary>
        /// Computes a distance between two profiles; CalcDistanceMatrix calls these only on a cache
        /// miss and stores the result as float.
        /// </summary>
        public abstract double CalcDistPrecFrag(int profileInd1, int profileInd2);
        public abstract double CalcDistFragFrag(int profileInd1, int profileInd2);



        /// <summary>
        /// Leaves ProjectedLibraries and Order unset, so both must be assigned before Write1 or
        /// FindBestMatches, which dereference them.
        /// </summary>
        protected DiaSliceData(DiaRangeCombination range, int nprec,  int nfrag, bool useProfileCorrelation)
        {
            Range = range;
            Matches = new DiaLibraryMatch[0];
            if (useProfileCorrelation)
            {
                // The precursor-to-fragment matrix is sized by the precursor count; the other two
                // are sized by the fragment count.
                Prec2FragCorrelations = new ProfileCorrelationMatrix(nprec);  
                Frag2PrecCorrelations = new ProfileCorrelationMatrix(nfrag);
                Frag2FragCorrelations = new ProfileCorrelationMatrix(nfrag);
            }
        }

        /// <summary>
        /// Reads fields in exactly the order Write1 writes them, so both must change together.
        /// </summary>
        protected DiaSliceData(BinaryReader reader, bool isTims)
        {
            Range = new DiaRangeCombination(reader);
            var nmatches = reader.ReadInt32();
            Matches = new DiaLibraryMatch[nmatches];

            for (var i = 0; i < nmatches; i++)
            {
                Matches[i] = new DiaLibraryMatch(reader);
            }

            var nlibs = reader.ReadInt32();
            ProjectedLibraries = new DiaLibrary[nlibs];

            for (var i = 0; i < nlibs; i++)
            {
                ProjectedLibraries[i] = new DiaLibrary(reader, isTims);
            }

            Order = new DiaLibraryOrder(reader);
            // Flag written by Write1; when true the three matrices follow in the order Frag2Frag,
            // Frag2Prec, Prec2Frag.
            var isCorrelation = reader.ReadBoolean();
            if (isCorrelation)
            {
                Frag2FragCorrelations = new ProfileCorrelationMatrix(reader);
                Frag2PrecCorrelations = new ProfileCorrelationMatrix(reader);
                Prec2FragCorrelations = new ProfileCorrelationMatrix(reader);
            }
        }

        /// <summary>
        /// Writes only the base-class state; GetBytes goes through the abstract Write instead.
        /// </summary>
        public void Write1(BinaryWriter writer)
        {
            Range.Write(writer);
            writer.Write(Matches.Length);
            foreach (var match in Matches)
            {
                match.Write(writer);
            }
            
            writer.Write(ProjectedLibraries.Length);
            foreach (var lib in ProjectedLibraries)
            {
                lib.Write(writer);
            }
            Order.Write(writer);
            // Only Frag2FragCorrelations is tested; the other two are written with it, which works
            // because both constructors create all three together.
            var isCorrelation = Frag2FragCorrelations != null;
            writer.Write(isCorrelation);
            if (isCorrelation)
            {
                Frag2FragCorrelations.Write(writer);
                Frag2PrecCorrelations.Write(writer);
                Prec2FragCorrelations.Write(writer);
            }
        }

        /// <summary>
        /// The order of steps matters: ranking first lets SecondMatching hand contested profiles to
        /// higher-ranked matches, and rescoring afterwards reflects the profiles each match lost.
        /// </summary>
        public void FindBestMatches(IDiaMzRecalibrationData precMzRecalData, IDiaMzRecalibrationData fragMzRecalData,
            double deltaMzPpmPrec, double deltaMzPpmFrag, LinearRecalibration[] rtRecalData, double[] deltaRt,
            RecalRegion[] rtRegion, LinearRecalibration[] imsRecalData, double[] deltaK0Inv, RecalRegion[] imsRegion,
            double minScore, double[] rts, Func<int, double> ind2K0Inv, IDiaScoringMethod scoringMethod,
            Modification[] fixedMods, PrecursorFilterType precursorFilterType, int minOverlap, double minPrecursorScore,
            bool useProfileCorrelation, double minProfileCorrelation, bool lastRound, LinearInterpolator precMassAccuracy,
            LinearInterpolator fragMassAccuracy, DiaFeatureQuantMethod featureQuantMethod)
        {
            Matches = FindInitialMatches(precMzRecalData, fragMzRecalData, deltaMzPpmPrec, deltaMzPpmFrag, rtRecalData,
                deltaRt, rtRegion, imsRecalData, deltaK0Inv, imsRegion, minScore, rts, scoringMethod, fixedMods,
                precursorFilterType, minOverlap, minPrecursorScore, ind2K0Inv, useProfileCorrelation,
                minProfileCorrelation, lastRound, precMassAccuracy, fragMassAccuracy);
            SortByScores();
            SecondMatching();
            CalcSecondScore(scoringMethod);
            CalcIntensityCorrelation(featureQuantMethod);
        }
        
        /// <summary>
        /// Ranks matches by score minus a tiny modification penalty, so the penalty only breaks
        /// near ties. Example: Count 2 plus one deamidation gives (2+1)*0.000001 = 3e-6 subtracted.
        /// </summary>
        internal void SortByScores()
        {
            var scores = new double[Matches.Length];
            for (var i = 0; i < scores.Length; i++)
            {
                scores[i] = Matches[i].Score - GetModPenalty(Matches[i].Modifications);
            } 
            var order = scores.Order<double>();
            // Reversing the index permutation puts the highest adjusted score first.
            Array.Reverse(order);
            
            Matches = Matches.SubArray(order);
            // Order receives the same permutation, so the two stay in step.
            Order.ApplyOrder(order);
        }

        private static double GetModPenalty(PeptideModificationState m)
        {
            return (m.Count + m.GetCount(DiaLibrary.deamidationMods)) * 0.000001;
        }


        /// <summary>
        /// Greedy exclusive assignment that relies on Matches being sorted best first: the first
        /// match to use a profile keeps it, and later ones lose it (index -1, score 0). Precursor
        /// and fragment indices are tracked in separate sets. Example: A has precursor 5 and
        /// fragments [7,9]; B has precursor 5 and fragments [9,3]; B ends with precursor -1 and
        /// fragments [-1,3].
        /// </summary>
        internal void SecondMatching()
        {
            var seenPrecs = new HashSet<int>();
            var seenFrags = new HashSet<int>();
            foreach (var match in Matches)
            {
                if (match.PrecMatchProfileInd >= 0)
                {
                    if (seenPrecs.Contains(match.PrecMatchProfileInd))
                    {
                        match.PrecMatchProfileInd = -1;
                        match.PrecMatchScore = 0;
                    }
                    else
                    {
                        seenPrecs.Add(match.PrecMatchProfileInd);
                    }
                }

                for (int i = 0; i < match.FragMatchProfileInds.Length; i++)
                {
                    if (match.FragMatchProfileInds[i] >= 0)
                    {
                        if (seenFrags.Contains(match.FragMatchProfileInds[i]))
                        {
                            match.FragMatchProfileInds[i] = -1;
                            match.FragMatchScores[i] = 0;
                        }
                        else
                        {
                            seenFrags.Add(match.FragMatchProfileInds[i]);
                        }
                    }
                }
            }
        }
        
        /// <summary>
        /// Rescores every match after SecondMatching has zeroed contested profiles, then sorts by
        /// that score, highest first, and shortens the list at the low end.
        /// </summary>
        internal void CalcSecondScore(IDiaScoringMethod scoringMethod)
        {
            foreach (var match in Matches)
            {
                match.SecondScore = (float) scoringMethod.CalcScore(match.PrecMatchScore, match.PrecMatchBefore,
                        match.FragMatchScores, match.FragMatchBefore);
            }
            var scores = Matches.Select(x => x.SecondScore).ToArray();
            var order = scores.Order();
            Array.Reverse(order);
            var n = order.Length;
            var newN = n;
            for (var i = 0; i < n; i++)
            {
                // newN counts the sorted matches up to and including the first one whose second
                // score is below 0.001; when none is below, every match is kept.
                if (scores[order[i]] < 0.001)
                {
                    newN = i+1;
                    break;
                }
            }

            if (newN < n)
            {
                order = order.SubArray(newN);  
            }
            
            Matches = Matches.SubArray(order);
            Order.ApplyOrder(order);
        }

        /// <summary>
        /// Rebuilds Order from the current ProjectedLibraries, discarding any earlier ranking.
        /// </summary>
        internal void InitOrder()
        {
            Order = CreateArbitraryOrder(ProjectedLibraries);
        }
        /// <summary>
        /// Flattens all libraries into parallel lists with one entry per cluster of each (sequence,
        /// modification, charge) key. Example: library 1 with a key holding 3 clusters adds three
        /// entries with cluster indices 0, 1, 2 and library index 1. Entries follow the enumeration
        /// order of each map.
        /// </summary>
        public static DiaLibraryOrder CreateArbitraryOrder(DiaLibrary[] libraries)
        {
            var sequences = new List<string>();
            var modifications = new List<string>();
            var charges = new List<int>();
            var clusterInds = new List<int>();
            var libraryInds = new List<int>();
            for (var i = 0; i < libraries.Length; i++)
            {
                foreach (var keyPair in libraries[i].map)
                {
                    var clusterCount = keyPair.Value.clusters.Count;
                    for (int j = 0; j < clusterCount; j++)
                    {
                        sequences.Add(keyPair.Key.Item1);
                        modifications.Add(keyPair.Key.Item2);
                        charges.Add(keyPair.Key.Item3);
                        clusterInds.Add(j);
                        libraryInds.Add(i);
                    }
                }
            }

            return new DiaLibraryOrder(sequences, modifications, charges, clusterInds, libraryInds);
        }
        
        /// <summary>
        /// Parses each annotation string into a FragmentType; the returned masses line up with
        /// msmsMatches by index.
        /// </summary>
        internal static double[] GetMsmsMasses(string[] msmsMatches, string sequence, string modSequence, Modification[] fixedMods)
        {
            var fts = new FragmentType[msmsMatches.Length];
            for (var j = 0; j < fts.Length; j++)
            {
                fts[j] = new FragmentType(msmsMatches[j]);
            }
            return GetMsmsMasses(fts, sequence, modSequence, fixedMods);
        }
        
        private static double[] GetMsmsMasses(FragmentType[] fts, string sequence, string modSequence, Modification[] fixedMods)
        {
            // Only the modification state part of the parsed tuple is needed by the mass
            // calculator.
            var mod = PeptideModificationState.FromString(modSequence).Item2;
            var calc = new FragmentMassCalculator(sequence, mod, fixedMods);
            var masses = new double[fts.Length];
            for (var j = 0; j < masses.Length; j++)
            {
                masses[j] = calc.CalcFragMasses(fts[j]);
            }

            return masses;
        }
        /// <summary>
        /// Finds profile indices whose mass lies within a ppm window of the target, then optionally
        /// filters them by retention time and, for TIMS data, by ion mobility.
        /// </summary>
        internal static int[] GetMassMatches(LinearRecalibration rtRecalData, PeakProfile[] profiles, double mass,
            double rt, double k0Inv, double deltaMzPpm, double deltaRt, RecalRegion rtRegion, LinearRecalibration imsRecalData,
            double deltaK0Inv, RecalRegion imsRegion, double[] rts, Func<int, double> ind2K0Inv, double[] profileMasses,
            double[] profileLogIntensities, bool isTims, bool lastRound, LinearInterpolator movingMassAccuracy)
        {
            // Example: mass 1000 at 10 ppm gives deltaMass 0.01, so the window is 999.99 to
            // 1000.01.
            var deltaMass = deltaMzPpm * mass * 0.000001;
            var icmin = profileMasses.CeilIndex(mass - deltaMass);
            var icmax = profileMasses.FloorIndex(mass + deltaMass);

            if (icmin < 0 || icmax < 0 || icmin > icmax)
            {
                return new int[0];
            }

            // Candidates form one contiguous index range, so profileMasses is expected in
            // ascending order.
            var inds = ArrayUtils.ConsecutiveInts(icmin, icmax + 1);

            // The intensity-dependent tolerance can only narrow the fixed ppm window, since it
            // filters indices already inside it.
            if (movingMassAccuracy != null)
            {
                inds = FilterMasses(mass, inds, movingMassAccuracy, profileMasses, profileLogIntensities);
            }
            
            // An unbounded RT tolerance skips both the RT and the ion mobility checks, even for
            // TIMS data.
            if (deltaRt == double.MaxValue || double.IsNaN(deltaRt) || double.IsPositiveInfinity(deltaRt))
                return inds;


            var acceptedInds = new List<int>();
            foreach (var ind in inds)
            {
                var p = profiles[ind];
                var sampleRt = p.GetRt(rtRecalData, rts);
                var rTimeFits = FitsRt(rtRegion, sampleRt, rt, deltaRt, lastRound);
                if (rTimeFits)
                {
                    var imsFits = true;
                    if (isTims)
                    {
                        // The double cast is needed because PeakProfile is converted to the TIMS
                        // subtype only on this path; profiles must be that type whenever isTims is
                        // true.
                        var sampleK0Inv = ((PeakProfileTims)(object)p).GetK0Inv(imsRecalData, ind2K0Inv);
                        imsFits = FitsIms(imsRegion, sampleK0Inv, k0Inv, deltaK0Inv, lastRound);
                    }

                    if (imsFits)
                    {
                        acceptedInds.Add(ind);
                    }
                }
            }

            return acceptedInds.ToArray();
        }

        /// <summary>
        /// Keeps a profile when its ppm error is within the tolerance looked up at its log
        /// intensity. Example: target 500 and sample 500.002 give 4 ppm; it is kept if the
        /// interpolator returns at least 4 at that intensity.
        /// </summary>
        private static int[] FilterMasses(double mass, int[] inds, LinearInterpolator movingMassAccuracy, double[] profileMasses, double[] logIntensities)
        {
            var filteredInds = new List<int>();
            foreach (var ind in inds)
            {
                var sampleMass = profileMasses[ind];
                var deltaMzPpm = Math.Abs(sampleMass - mass)/mass * 1e6;
                var logInts = logIntensities[ind];
                var maxDeltaMz = movingMassAccuracy.Get(logInts);
                if (deltaMzPpm <= maxDeltaMz)
                {
                    filteredInds.Add(ind);
                }
            }
            return filteredInds.ToArray();
        }

        /// <summary>
        /// A NaN tolerance disables the check, and in the last round so does a cleared
        /// hardCcsFilter. A recalibration region takes precedence over the fixed tolerance; delta
        /// is library value minus sample value.
        /// </summary>
        private static bool FitsIms(RecalRegion imsRegion, double sampleK0Inv, double k0Inv, double deltaK0Inv, bool lastRound)
        {
            if (double.IsNaN(deltaK0Inv))
            {
                return true;
            }

            if (lastRound && !LibraryDia.hardCcsFilter)
            {
                return true;
            }
            
            var delta = k0Inv - sampleK0Inv;
            if (imsRegion != null)
            {
                return imsRegion.Fits(sampleK0Inv, delta);
            }

            return Math.Abs(delta) <= deltaK0Inv;
        }
        
        /// <summary>
        /// There is no NaN test here because GetMassMatches returns early for NaN and unbounded RT
        /// tolerances before calling this.
        /// </summary>
        private static bool FitsRt(RecalRegion rtRegion, double sampleRt, double rt, double deltaRt, bool lastRound)
        {
            if (lastRound && !LibraryDia.hardRtFilter)
            {
                return true;
            }
            var delta = rt - sampleRt;
            if (rtRegion != null)
            {
                return rtRegion.Fits(sampleRt, delta);
            }
                
            return Math.Abs(delta) <= deltaRt;
        }
        
        /// <summary>
        /// For each Order entry, this builds candidate profile sets and scores each one. Only the
        /// best candidate is kept, and only if it clears minScore and the overlap and precursor
        /// filters. Per-library settings come from arrays indexed by libraryInd, and the
        /// recalibration and region arrays may be null.
        /// </summary>
        internal DiaLibraryMatch[] FindInitialMatches(IDiaMzRecalibrationData precMzRecalData, IDiaMzRecalibrationData fragMzRecalData,
            double deltaMzPpmPrec, double deltaMzPpmFrag, LinearRecalibration[] rtRecalData, double[] deltaRt,
            RecalRegion[] rtRegion, LinearRecalibration[] imsRecalData, double[] deltaK0Inv, RecalRegion[] imsRegion,
            double minScore, double[] rts, IDiaScoringMethod scoringMethod, Modification[] fixedMods, PrecursorFilterType precursorFilterType,
            int minOverlap, double minPrecursorScore, Func<int, double> ind2K0Inv, bool useProfileCorrelation, double minProfileCorrelation, bool lastRound,
            LinearInterpolator precMassAccuracy, LinearInterpolator fragMassAccuracy)
        {
            var (precMasses, precLogIntensities) = GetPrecMasses(precMzRecalData);
            var (fragMasses, fragLogIntensities) = GetFragMasses(fragMzRecalData);
            
            var matches = new List<DiaLibraryMatch>();
           
            // Order's lists are parallel, so the charge count is the number of entries.
            for (var i = 0; i < Order.Charges.Length; i++)
            {
                var sequence = Order.Sequences[i];
                var modification = Order.Modifications[i];
                var charge = Order.Charges[i];
                var libraryInd = Order.LibraryInds[i];
                var library = ProjectedLibraries[libraryInd].map[new Tuple<string, string, int>(sequence, modification, charge)];
                var theoMass = library.GetMass(fixedMods);
                var cluster = library.clusters[Order.ClusterInds[i]];
                // Only the highest-scoring MS/MS entry of the cluster supplies fragment
                // annotations, masses and library intensities.
                var bestMsms = cluster.GetHighestScoringMsmsEntry();
                var sampleRt = cluster.GetCalibratedRetentionTime();
                var sampleK0Inv = cluster.GetCalibratedK0Inv();
                
                var msmsMatches = bestMsms.Matches;
                var msmsMasses = GetMsmsMasses(msmsMatches, sequence, modification, fixedMods);
                
                // The map holds, per candidate, an RT index, an IMS index and a pair of fragment
                // indices and profile indices.
                var map = CreateMap(rtRecalData != null ? rtRecalData[libraryInd] : null, deltaRt[libraryInd],
                    rtRegion != null ? rtRegion[libraryInd] : null, imsRecalData != null ? imsRecalData[libraryInd] : null, deltaK0Inv[libraryInd],
                    imsRegion != null ? imsRegion[libraryInd] : null, deltaMzPpmPrec,
                    deltaMzPpmFrag, rts, ind2K0Inv, theoMass, sampleRt, sampleK0Inv, msmsMasses, precMasses, precLogIntensities, fragMasses, fragLogIntensities, lastRound, precMassAccuracy, fragMassAccuracy);

                var best = new BestValues();
                for (var matchInd = 0; matchInd < map.Count; matchInd++)
                {
                    var rtInd = map.GetRtIndAt(matchInd);
                    var imsInd = map.GetImsIndAt(matchInd);
                    var (score, fragMatchScores, fragMatchBefore, precMatchScore, precMatchBefore, clusterInds) = CalcScore(rtInd, imsInd, map.GetValueAt(matchInd),
                        msmsMasses, theoMass, precMzRecalData, fragMzRecalData, scoringMethod, useProfileCorrelation, minProfileCorrelation);
                    // The strict comparison keeps the earliest candidate on equal scores.
                    if (score > best.maxScore)
                    {
                        best.Update(matchInd, score, rtInd, imsInd, fragMatchScores, fragMatchBefore, precMatchScore,
                            precMatchBefore, clusterInds);
                    }
                }

                // The map is released here because this entry is abandoned.
                if (best.maxScore <= Math.Max(double.MinValue, minScore))
                {
                    map.Dispose();
                    continue;
                }

                var identifiedFragments = new List<string>();
                for (var k = 0; k < best.fragMatchScores.Length; k++)
                {
                    // Fragments scoring above 0.5 count as identified and are the only ones used
                    // for the overlap.
                    if (best.fragMatchScores[k] > 0.5f)
                    {
                        identifiedFragments.Add(msmsMatches[k]);
                    }
                }
                var overlap = CalcFragmentOverlap(identifiedFragments, sequence.Length);

                // Or rejects only when both the overlap and the precursor score fall short; And
                // rejects when either does. Example: minOverlap 1, minPrecursorScore 0.5, overlap
                // 0, precursor score 0.8: Or keeps it, And drops it.
                if (precursorFilterType == PrecursorFilterType.Or && overlap < minOverlap &&
                    best.precMatchScore < minPrecursorScore)
                {
                    continue;
                }

                if (precursorFilterType == PrecursorFilterType.And && (overlap < minOverlap || best.precMatchScore < minPrecursorScore))
                {
                    continue;
                }

                var (fitV, vrV) = map.GetValueAt(best.mapInd);
                int[] fit;
                int[] vr;
                // When correlation clustering chose a cluster, the stored fragment and profile
                // arrays are cut to that cluster's data indices.
                if (best.clusterInds != null)
                {
                    fit = fitV.SubArray(best.clusterInds);
                    vr = vrV.SubArray(best.clusterInds);
                }
                else
                {
                    fit = fitV;
                    vr = vrV;
                }

                // Two overlaps are recorded: one from all annotations of the library spectrum and
                // one from the fragments identified here.
                matches.Add(new DiaLibraryMatch(best, this, library, bestMsms.Intensities, msmsMatches, 
                    sampleRt, ind2K0Inv, cluster.GetCalibratedK0Inv(), theoMass, msmsMasses, sequence, modification, charge, libraryInd,
                    bestMsms.Score, CalcFragmentOverlap(bestMsms.Matches, sequence.Length), overlap, fit, vr, precMzRecalData, fragMzRecalData, rts));
                map.Dispose();
            }

            return matches.ToArray();
        }

        /// <summary>
        /// Returns score, fragment scores, fragment "before" flags, precursor score, precursor flag
        /// and the chosen cluster's data indices (null without clustering). Fragment scores are
        /// changed in place when clustering applies.
        /// </summary>
        private (double, float[], bool[], double, bool, int[]) CalcScore(int rtInd, int imsInd, (int[], int[]) m, double[] msmsMasses,
            double precMass, IDiaMzRecalibrationData precRecal, IDiaMzRecalibrationData fragRecal, IDiaScoringMethod scoringMethod, 
            bool useProfileCorrelation, double minProfileCorrelation)
        {
            var (fragMatchScores, fragMatchBefore, precMatchScore, precMatchBefore) = MatchFromLibrary1(rtInd, imsInd, m, msmsMasses, precMass, precRecal, fragRecal);
            
            double score;
            if (useProfileCorrelation)
            {
                var (corrScore, useCorr, fragClusterInds, inds2) =  CalcPeakCorrelation(m, scoringMethod, fragMatchScores, fragMatchBefore, precMatchScore, precMatchBefore, minProfileCorrelation);

                // A null result means clustering found at most one cluster, so the plain score
                // below is used instead.
                if (fragClusterInds != null)
                {
                    for (var i = 0; i < fragMatchScores.Length; i++)
                    {
                        // Fragments outside the best cluster are zeroed; BinarySearch is valid
                        // because GetBestScore sorts each cluster's fragment indices.
                        if (Array.BinarySearch(fragClusterInds, i) < 0)
                        {
                            fragMatchScores[i] = 0;
                        }
                    }
                    // The precursor score counts only when the precursor profile fell into the
                    // chosen cluster.
                    return (corrScore, fragMatchScores, fragMatchBefore, useCorr ? precMatchScore : 0, precMatchBefore, inds2);
                }
            }

            score = scoringMethod.CalcScore(precMatchScore, precMatchBefore, fragMatchScores, fragMatchBefore);
            return (score, fragMatchScores, fragMatchBefore, precMatchScore, precMatchBefore, null);

        }

        /// <summary>
        /// Clusters the candidate profiles by average linkage on pairwise distances and cuts the
        /// tree at 1 - minProfileCorrelation. Example: 0.8 gives a cut at distance 0.2.
        /// </summary>
        private (double, bool, int[], int[]) CalcPeakCorrelation((int[], int[]) m,
            IDiaScoringMethod scoringMethod, float[] fragMatchScores, bool[] fragMatchBefore, double precMatchScore, bool precMatchBefore, double minProfileCorrelation)
        {
            var dists = CalcDistanceMatrix(m);
            var clusters = HierarchicalClustering.TreeCluster(new DoubleMatrixIndexer(dists),
                HierarchicalClusterLinkage.Average);
            var cr = new HierarchicalClusterData(clusters, new int[0][], new Dictionary<string, Color2>());
            cr.DefineClusters(1 - minProfileCorrelation);
            // With at most one cluster, the result is reported as unusable so the caller scores
            // without clustering.
            if (cr.clusters.Length <= 1)
            {
                return (0, false, null, null);
            }

            return GetBestScore(cr.clusters, cr, m.Item1, scoringMethod, fragMatchScores, fragMatchBefore, precMatchScore, precMatchBefore);
        }
        
        /// <summary>
        /// Scores each cluster on its own fragments and returns the best score, whether the
        /// precursor belongs to that cluster, its sorted fragment indices and its data indices.
        /// </summary>
        private static (double, bool, int[], int[]) GetBestScore(int[][] clusters, HierarchicalClusterData cr, int[] fragInds,
            IDiaScoringMethod scoringMethod, float[] fragMatchScores, bool[] fragMatchBefore, double precMatchScore, bool precMatchBefore)
        {
            var scores = new double[clusters.Length];
            var useCorr = new bool[clusters.Length];
            var clusterFragInds = new int[clusters.Length][];
            var clusterInds = new int[clusters.Length][];
            for (var i = 0; i < clusters.Length; i++)
            {
                clusterInds[i] = cr.DataIndicesFromCluster(clusters[i]);
                clusterFragInds[i] = fragInds.SubArray(clusterInds[i]);
                // After sorting, a precursor entry (-1) is first. Example: fragInds [-1,4,1,0] and
                // cluster data indices [0,2,3] give [-1,0,1]; the precursor is stripped and
                // flagged, leaving fragments [0,1].
                Array.Sort(clusterFragInds[i]);
                useCorr[i] = false;
                // Each cluster is expected to contain at least one index, since the first element
                // is read.
                if (clusterFragInds[i][0] == -1)
                {
                    clusterFragInds[i] = clusterFragInds[i].SubArray(1, clusterFragInds[i].Length);
                    useCorr[i] = true;    
                }
                
                scores[i] = scoringMethod.CalcScore(useCorr[i] ? precMatchScore : 0, precMatchBefore,
                    fragMatchScores.SubArray(clusterFragInds[i]), fragMatchBefore.SubArray(clusterFragInds[i]));
            }
            var bestInd = scores.MaxInd();
            return (scores[bestInd], useCorr[bestInd], clusterFragInds[bestInd], clusterInds[bestInd]);
        }

        /// <summary>
        /// Builds a symmetric distance matrix over the candidates with a zero diagonal. Item1 holds
        /// fragment indices (-1 for the precursor) and Item2 profile indices. The cache is chosen
        /// by entry i: the precursor-to-fragment matrix when i is the precursor, otherwise the
        /// fragment-to-fragment one.
        /// </summary>
        public double[,] CalcDistanceMatrix((int[], int[]) m)
        {
            var n = m.Item1.Length;
            var dists = new double[n, n];
            for (var i = 0; i < n; i++)
            {
                var fragInd = m.Item1[i];
                var precInd = m.Item2[i];
                for (var j = i+1; j < n; j++)
                {
                    var sampleFragInd = m.Item2[j];
                    double dist;
                    if (fragInd == -1)
                    {
                        var hasCorr = Prec2FragCorrelations.HasValueAt(precInd, sampleFragInd);
                        if (hasCorr)
                        {
                            dist = Prec2FragCorrelations.GetValueAt(precInd, sampleFragInd);
                        }
                        else
                        {
                            // On a cache miss the distance is computed once and stored as float,
                            // so later lookups return the float-rounded value.
                            dist = CalcDistPrecFrag(precInd, sampleFragInd);
                            Prec2FragCorrelations.SetValueAt(precInd, sampleFragInd, (float) dist);
                        }
                    }
                    else
                    {
                        var hasCorr = Frag2FragCorrelations.HasValueAt(precInd, sampleFragInd);
                        if (hasCorr)
                        {
                            dist = Frag2FragCorrelations.GetValueAt(precInd, sampleFragInd);
                        }
                        else
                        {
                            dist = CalcDistFragFrag(precInd, sampleFragInd);
                            Frag2FragCorrelations.SetValueAt(precInd, sampleFragInd, (float) dist);
                        }
                    }
                    dists[i, j] = dist;
                    dists[j, i] = dist;
                }
            }

            return dists;
        }

        /// <summary>
        /// Counts pairs of an N-terminal fragment with index a and a C-terminal fragment with index
        /// b where a + b &gt;= len, i.e. complementary or overlapping pairs. Example: len 5, b2 and
        /// y3 count (2+3=5), b2 and y2 do not. Indices must lie in 1..len-1, and repeats count
        /// once.
        /// </summary>
        public static int CalcFragmentOverlap(IList<string> annots, int len)
        {
            var nterms = new bool[len - 1];
            var cterms = new bool[len - 1];
            foreach (var annot in annots)
            {
                var ft = new FragmentType(annot);
                if (ft.IsNterminal)
                {
                    nterms[ft.Index - 1] = true;
                }
                else
                {
                    // Every annotation that is not N-terminal is treated as C-terminal.
                    cterms[ft.Index - 1] = true;
                }
            }

            var overlap = 0;
            for (var i = 0; i < nterms.Length; i++)
            {
                if (nterms[i])
                {
                    // Starting j at len - i - 2 restricts to C-terminal indices j+1 >= len -
                    // (i+1).
                    for (var j = len - i - 2; j < nterms.Length; j++)
                    {
                        if (cterms[j])
                        {
                            overlap++;
                        }
                    }
                }
            }

            return overlap;
        }
        
        
        /// <summary>
        /// For each match, computes the cosine between measured and library fragment intensities
        /// and a Spearman coefficient as the Pearson correlation of their ranks.
        /// </summary>
        public void CalcIntensityCorrelation(DiaFeatureQuantMethod featureQuantMethod)
        {
            foreach (var match in Matches)
            {
                match.IntensityCorr =
                    ArrayUtils.Cosine(match.GetFragIntensitiesForQuant(featureQuantMethod), match.LibFragIntensities);
                match.SpearmanIntensityCorr = (float)ArrayUtils.Correlation(ArrayUtils.Rank(match.GetFragIntensitiesForQuant(featureQuantMethod)),
                    ArrayUtils.Rank(match.LibFragIntensities));
            }
        }
        
        /// <summary>
        /// Supplies the per-fragment scores, fragment flags, precursor score and precursor flag
        /// that CalcScore combines with the scoring method.
        /// </summary>
        public abstract (float[], bool[], double, bool) MatchFromLibrary1(int rtInd, int imsInd, (int[] fragInds, int[] profileInds) m, double[] msmsMasses,
            double precMass, IDiaMzRecalibrationData precRecal, IDiaMzRecalibrationData fragRecal);

        public abstract (int[], double[], float[], float[], float[], double[], double[], (int[], bool[], int, double, double, double, int,
            (float, float, float, bool))) MatchFromLibrary2(int rtInd, int imsInd, int[] fragInds, int[] profileInds, double[] msmsMasses,
            double precMass, IDiaMzRecalibrationData precRecal, IDiaMzRecalibrationData fragRecal);

        /// <summary>
        /// Returns m/z values and log intensities aligned by profile index; FindInitialMatches
        /// computes them once and passes them to CreateMap for every entry.
        /// </summary>
        public abstract (double[] mzs, double[] logInts) GetPrecMasses(IDiaMzRecalibrationData precRecal);
        public abstract (double[] mzs, double[] logInts) GetFragMasses(IDiaMzRecalibrationData fragRecal);
        
        
        /// <summary>
        /// The returned map is read through Count, GetRtIndAt, GetImsIndAt and GetValueAt and is
        /// disposed by FindInitialMatches.
        /// </summary>
        public abstract IMap CreateMap(LinearRecalibration rtRecalData, double deltaRt,
            RecalRegion rtRegion, LinearRecalibration imsRecalData, double deltaK0Inv, RecalRegion imsRegion, double deltaMzPpmPrec,
            double deltaMzPpmFrag,
            double[] rts, Func<int, double> ind2K0Inv, double precursorMass, double calRt,  double calK0Inv, double[] msmsMz, double[] precMasses, double[] precLogIntensities,
            double[] fragMasses, double[] fragLogIntensities, bool lastRound, LinearInterpolator precMassAccuracy,
            LinearInterpolator fragMassAccuracy);


        public abstract void ResetRt();

        public abstract void ResetMz();
        
        public abstract void ResetIm();

        public abstract void Write(BinaryWriter writer);
        
        /// <summary>
        /// Drops references so the arrays can be collected; the object is not usable for matching
        /// afterwards.
        /// </summary>
        public virtual void Dispose()
        {
            Range = null;
            Matches = null;
            ProjectedLibraries = null;
            Order = null;
        }
        
        /// <summary>
        /// Serializes through the subclass Write, so the bytes hold whatever layout the subclass
        /// chooses.
        /// </summary>
        public byte[] GetBytes()
        {
            using (var ms = new MemoryStream())
            {
                using (var writer = new BinaryWriter(ms))
                {
                    Write(writer);
                    writer.Flush();
                    ms.Flush();
                    var bytes = ms.ToArray();
                    ms.Close();

                    return bytes;
                }
            }
        }
        
        /// <summary>
        /// Reads a 32-bit length prefix followed by that many bytes; BinaryReader.ReadBytes returns
        /// fewer bytes if the stream ends early.
        /// </summary>
        protected static byte[] ReadByteArray1(BinaryReader reader)
        {
            var count = reader.ReadInt32();
            return reader.ReadBytes(count);
        }
    }

    /// <summary>
    /// Serializable holder of precursor, single MS/MS peak and tag profiles, with the m/z bounds
    /// copied from the range so the range object itself is not stored.
    /// </summary>
    [Serializable]
    public class DirectDiaData
    {
        public PeakProfileSimple[] precursors;
        public PeakProfileSimple[] singleMsmsPeaks;
        public TagProfile[] tags;
        public double mzMin;
        public double mzMax;

        public DirectDiaData(PeakProfileSimple[] precursors, PeakProfileSimple[] singleMsmsPeaks, TagProfile[] tags,
            DiaRangeCombination range)
        {
            this.precursors = precursors;
            this.singleMsmsPeaks = singleMsmsPeaks;
            this.tags = tags;
            this.mzMin = range.MzMin;
            this.mzMax = range.MzMax;
        }
    }
}
