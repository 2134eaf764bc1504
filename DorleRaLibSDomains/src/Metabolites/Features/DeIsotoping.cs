/*
 * Groups the peaks of a peak list into isotope patterns by matching each peak's center m/z to a
 * table of known compounds, then stores the patterns and their derived values back on the peak
 * list. FindIsotopeClusters drives the work: GroupPeaks (through FillKnownPeaks) buckets matched
 * peaks by base composition and charge, and ProcessMolecule turns each bucket into IsotopePatternM
 * objects. A bucket with one composition uses ProcessSinglePeak, which makes one single-peak
 * pattern per peak. A bucket with several compositions uses ProcessMultiplePeaks, which links
 * peaks whose scan ranges overlap and whose smoothed intensity profiles correlate, and makes one
 * pattern per cluster. Afterwards the peak-to-pattern index, pattern intensities, charge buckets
 * and intensity-weighted retention times are filled in, in an order where each step reads what the
 * previous one wrote.
 */
using BaseLibS.Data;
using BaseLibS.Mol;
using BaseLibS.Num;
using DorleRaLibS.Data;
using DorleRaLibS.Domains.Metabolites.Data;
using DorleRaLibS.Masses;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace DorleRaLibS.Domains.Metabolites.Features
{
    #region class DeIsotoping

    /// <summary>
    /// Class for finding isotope patterns.
    /// </summary>
    public sealed class DeIsotopingM
    {
        #region public methods

        /// <summary>
        /// Sorts the isotope cluster indices by charge.
        /// </summary>
        /// <param name="minCharge">The minimum charge state.</param>
        /// <param name="maxCharge">The maximum charge state.</param>
        /// <param name="isotopeClusters">The isotope clusters.</param>
        /// <returns>Sorted cluster indices by charge state.</returns>
        public static int[][] SortIsotopeClusterIndicesByCharge(int minCharge, int maxCharge, IsotopePatternM[] isotopeClusters)
        {
            // One bucket per charge from minCharge to maxCharge; for example minCharge 1 and
            // maxCharge 3 give three buckets, and a pattern of charge 2 lands in bucket 1. Every
            // pattern charge must lie in this range, or the indexing below throws.
            int nrCharges = maxCharge - minCharge + 1;
            List<int>[] tmp = new List<int>[nrCharges];
            for (int i = 0; i < nrCharges; i++)
            {
                tmp[i] = new List<int>();
            }
            // Clusters are visited in ascending order, so the indices inside each bucket come out
            // ascending.
            for (int i = 0; i < isotopeClusters.Length; i++)
            {
                IsotopePatternM iso = isotopeClusters[i];
                tmp[iso.Charge - minCharge].Add(i);
            }
            int[][] chargeClusters = new int[nrCharges][];
            for (int i = 0; i < nrCharges; i++)
            {
                chargeClusters[i] = tmp[i].ToArray();
            }
            return chargeClusters;
        }

        /// <summary>
        /// Finds the isotope clusters.
        /// </summary>
        public static void FindIsotopeClusters(byte minCharge, byte maxCharge, double correlationThreshold, PeakListLayerM peakList, String dataPath, ref BinaryReader dataReader, int[] tmpFilePos, double[] tmpTimes, double matchTol, bool matchTolInPpm, double minTime, double maxTime, double isoCorrThresh, bool positiveMode)
        {
            // GroupPeaks reads peakList.CenterMz, so it has to run before CenterMz is cleared
            // further down.
            Dictionary<Tuple<string, byte>, Dictionary<string, List<int>>> dict = GroupPeaks(positiveMode, peakList, matchTol, matchTolInPpm);
            List<IsotopePatternM> isos = new List<IsotopePatternM>();
            foreach (KeyValuePair<Tuple<string, byte>, Dictionary<string, List<int>>> pair in dict)
            {
                ProcessMolecule( pair.Key.Item1, pair.Key.Item2, pair.Value, isos, peakList , correlationThreshold);
            }
            // The reader is closed, and because it is passed by ref the caller's variable is also
            // set to null.
            if (dataReader != null)
            {
                dataReader.Close();
                dataReader = null;
            }
            // -1 marks a peak that belongs to no isotope pattern.
            int[] isoCluster = new int[peakList.PeakCount];
            for (int i = 0; i < peakList.PeakCount; i++)
            {
                isoCluster[i] = -1;
            }
            for (int i = 0; i < isos.Count; i++)
            {
                IsotopePatternM iso = isos[i];
                foreach (int[] members in iso.Members.Values)
                {
                    foreach (int j in members)
                    {
                        // If a peak were a member of more than one pattern, the later pattern in
                        // isos would overwrite the earlier index here.
                        isoCluster[j] = i;
                    }
                }
            }
            peakList.IsotopeClusterIndices = isoCluster;
            // The patterns are stored before SetIntensities and the charge sort run, because both
            // read peakList.IsotopePatterns.
            peakList.IsotopePatterns = isos.ToArray();
            SetIntensities(peakList);
            peakList.IsoClusterIdsByCharge = SortIsotopeClusterIndicesByCharge(minCharge, maxCharge, peakList.IsotopePatterns);
            // CenterMz is dropped only after all m/z matching is finished.
            peakList.CenterMz = null;
            // Forces a garbage collection after the CenterMz reference is dropped and before
            // ReadMinTimes and ReadMaxTimes load further per-peak arrays.
            GC.Collect();
            peakList.ReadMinTimes();
            peakList.ReadMaxTimes();
            // The min and max times must be read first, because CalcIsotopeRetentionTimes indexes
            // them by peak index, as it does tmpTimes.
            CalcIsotopeRetentionTimes(peakList, peakList.MinTimes, peakList.MaxTimes, peakList.Intensities, tmpTimes);
        }

        #endregion

        #region private methods

        #region methods for merging isotope peaks and updating peak list

        /// <summary>
        /// Groups the peaks.
        /// </summary>
        /// <param name="positiveMode">if set to <c>true</c> [positive mode].</param>
        /// <param name="peakList">The peak list.</param>
        /// <param name="matchTol">The match tol.</param>
        /// <param name="matchTolInPpm">if set to <c>true</c> [match tol in PPM].</param>
        /// <returns></returns>
        private static Dictionary<Tuple<string, byte>, Dictionary<string, List<int>>> GroupPeaks(bool positiveMode, PeakListLayerM peakList, double matchTol, bool matchTolInPpm)
        {
            // These three lists run in parallel: entry k holds a matched peak index, the charge of
            // the compound it matched and that compound.
            List<int> valids = new List<int>();
            List<byte> charges = new List<byte>();
            List<SmallMolecule> sms = new List<SmallMolecule>();
            FillKnownPeaks(positiveMode, peakList, matchTol, matchTolInPpm, valids, charges, sms);
            Dictionary<Tuple<string, byte>, Dictionary<string, List<int>>> dict = new Dictionary<Tuple<string, byte>, Dictionary<string, List<int>>>();
            for (int i = 0; i < valids.Count; i++)
            {
                // The outer key is the base molecule's composition together with the charge, so
                // peaks matching different labeled forms of the same base molecule and charge end
                // up in one group.
                SmallMolecule baseVersion = sms[i].GetBaseMolecule();
                Tuple<string, byte> t = new Tuple<string, byte>(baseVersion.Composition, charges[i]);
                if (!dict.ContainsKey(t))
                {
                    dict.Add(t, new Dictionary<string, List<int>>());
                }
                // Inside a group, peaks are separated by the composition of the compound they
                // matched. Each peak is added at most once, so a peak index appears in only one
                // inner list.
                string s = sms[i].Composition;
                if (!dict[t].ContainsKey(s))
                {
                    dict[t].Add(s, new List<int>());
                }
                dict[t][s].Add(valids[i]);
            }
            return dict;
        }

        /// <summary>
        /// Fills the known peaks.
        /// </summary>
        /// <param name="positiveMode">If the mode is positive.</param>
        /// <param name="peakList">The peak list.</param>
        /// <param name="matchTol">The match tolerance.</param>
        /// <param name="matchTolInPpm">If the match tolerance is in ppm.</param>
        /// <param name="valids">The valid peaks.</param>
        /// <param name="charges">The charges.</param>
        /// <param name="sms">The mapped compounds.</param>
        private static void FillKnownPeaks(bool positiveMode, PeakListLayerM peakList, double matchTol, bool matchTolInPpm, ICollection<int> valids, ICollection<byte> charges, ICollection<SmallMolecule> sms)
        {
            // data holds the compound m/z values, and compounds and chargesOfTheCompounds are
            // indexed in parallel with it, so one index ind addresses all three.
            double[] data = SmallMolecules.GetData(positiveMode, out SmallMolecule[] compounds, out byte[] chargesOfTheCompounds, true);
            double[] centerMz = peakList.CenterMz;
            for (int i = 0; i < peakList.PeakCount; i++)
            {
                Peak peak = peakList.GetPeak(i);
                // Only the nearest compound m/z is tested, so each peak can match at most one
                // compound. A negative index, or a flagged peak, is skipped.
                int ind = ArrayUtils.ClosestIndex(data, centerMz[i]);
                if (ind < 0 || peak.Flagged)
                {
                    continue;
                }
                double comparisonMass = data[ind];
                // In ppm mode the error is relative to the peak's m/z: a peak at 200.000 against
                // 200.001 gives 0.001 / 200 * 1e6 = 5 ppm; otherwise it is the absolute m/z
                // difference.
                double difference = matchTolInPpm ? Math.Abs((centerMz[i] - comparisonMass) / centerMz[i] * 1e6) : Math.Abs(centerMz[i] - comparisonMass);
                // The comparison is strict, so a difference exactly equal to matchTol does not
                // match.
                if (difference < matchTol)
                {
                    valids.Add(i);
                    charges.Add(chargesOfTheCompounds[ind]);
                    sms.Add(compounds[ind]);
                }
            }
        }

        /// <summary>
        /// Processes the molecule.
        /// </summary>
        /// <param name="baseFormula">The base formula.</param>
        /// <param name="list">The list.</param>
        /// <param name="isos">The isos.</param>
        /// <param name="peakList">The peak list.</param>
        private static void ProcessMolecule(string baseFormula, byte charge, IDictionary<string, List<int>> list, ICollection<IsotopePatternM> isos, PeakListLayerM peakList, double correlationThreshold)
        {
            SmallMolecule baseMolecule = new SmallMolecule(baseFormula);
            SmallMolecule natVersion = baseMolecule.GetBaseMolecule();
            string[] keys = list.Keys.ToArray();
            int[][] peakInds = new int[keys.Length][];
            IsotopeCombination[] combinations = new IsotopeCombination[keys.Length];
            for (int i = 0; i < keys.Length; i++)
            {
                // Item1 of the composition difference between a group key and the base formula is
                // turned into the IsotopeCombination that identifies that labeled form.
                Molecule labeledBaseMolecule = Molecule.GetDifferences(keys[i], baseFormula).Item1;
                combinations[i] = MassUtil.GetCombination(labeledBaseMolecule);
                peakInds[i] = list[keys[i]].ToArray();
            }
            // With only one composition there is nothing to correlate against. Note the argument
            // order: natVersion fills the baseMolecule parameter and baseMolecule fills
            // naturalVersion.
            if (keys.Length == 1)
            {
                ProcessSinglePeak(peakInds[0], combinations[0], baseFormula, natVersion, baseMolecule, charge, isos);
            }
            else
            {
                ProcessMultiplePeaks(peakInds, combinations, baseFormula, charge, isos, peakList, correlationThreshold);
            }
        }

        /// <summary>
        /// Processes the multiple peaks.
        /// </summary>
        /// <param name="peakInds">The peak indices.</param>
        /// <param name="combinations">The combination.</param>
        /// <param name="baseFormula">The base formula.</param>
        /// <param name="isos">The isotopic patterns.</param>
        /// <param name="peakList">The peaks.</param>
        /// <param name="correlationThreshold">The correlation threshold.</param>
        private static void ProcessMultiplePeaks(IList<int[]> peakInds, IList<IsotopeCombination> combinations, string baseFormula, byte charge, ICollection<IsotopePatternM> isos, PeakListLayerM peakList, double correlationThreshold)
        {
            // GetPeaks uses Dictionary.Add, which would throw on a repeated index; GroupPeaks puts
            // each peak in only one inner list, so no index repeats.
            Dictionary<int, Peak> peaks = GetPeaks(peakInds, peakList);
            NeighbourList neighbors = new NeighbourList();
            // Only peaks from different composition groups are compared, and each pair of groups
            // is visited once (i < j). Two peaks of the same labeled form are never linked
            // directly.
            for (int i = 0; i < peakInds.Count - 1; i++)
            {
                for (int j = i + 1; j < peakInds.Count; j++)
                {
                    ProcessMultiplePeaks(peakInds[i], peakInds[j], neighbors, peaks, correlationThreshold);
                }
            }

            SmallMolecule mol = new SmallMolecule(baseFormula);
            double neutralMass = mol.GetNeutralMass();
            foreach (int[] cluster in neighbors.GetAllClusters())
            {
                // The cluster is sorted because Array.BinarySearch needs ascending input to test
                // membership.
                Array.Sort(cluster);
                // clusterPeaks[i] holds the peaks of composition group i that fell into this
                // cluster; it is empty when none did.
                int[][] clusterPeaks = new int[peakInds.Count][];
                for (int i = 0; i < clusterPeaks.Length; i++)
                {
                    List<int> clusterPeaksList = new List<int>();
                    foreach (int peakInd in peakInds[i])
                    {
                        if (Array.BinarySearch(cluster, peakInd) >= 0)
                        {
                            clusterPeaksList.Add(peakInd);
                        }
                    }
                    clusterPeaks[i] = clusterPeaksList.ToArray();
                }

                Dictionary<IsotopeCombination, int[]> map = new Dictionary<IsotopeCombination, int[]>();
                for (int i = 0; i < clusterPeaks.Length; i++)
                {
                    if (clusterPeaks[i].Length != 0)
                    {
                        // If two compositions map to the same IsotopeCombination, only the first
                        // group's peaks are kept for it.
                        if (!map.ContainsKey(combinations[i]))
                        {
                            map.Add(combinations[i], clusterPeaks[i]);
                        }
                    }
                }
                // The pattern mass is the neutral mass of the base formula. Every cluster in the
                // same group shares the same base formula and charge.
                isos.Add(new IsotopePatternM() { BaseFormula = baseFormula, Charge = charge, Members = map, Mass = neutralMass });
            }
        }

        /// <summary>
        /// Gets the peaks.
        /// </summary>
        /// <param name="peakInds">The peak indices.</param>
        /// <param name="peakList">The peak list.</param>
        /// <returns>The peaks.</returns>
        private static Dictionary<int, Peak> GetPeaks(IEnumerable<int[]> peakInds, PeakListLayerM peakList)
        {
            Dictionary<int, Peak> peaks = new Dictionary<int, Peak>();
            foreach (int[] inds in peakInds)
            {
                foreach (int i in inds)
                {
                    Peak p = peakList.GetPeak(i);
                    peaks.Add(i, p);
                }
            }
            return peaks;
        }

        /// <summary>
        /// Processes the multiple peaks.
        /// </summary>
        /// <param name="peakInds1">The peak inds1.</param>
        /// <param name="peakInds2">The peak inds2.</param>
        /// <param name="neighbors">The neighbors.</param>
        /// <param name="peaks">The peaks.</param>
        /// <param name="correlationThreshold">The correlation threshold.</param>
        private static void ProcessMultiplePeaks(IEnumerable<int> peakInds1, int[] peakInds2, NeighbourList neighbors, IDictionary<int, Peak> peaks, double correlationThreshold)
        {
            // Every peak of the first group is tested against every peak of the second, so the
            // cost is the product of the two group sizes.
            foreach (int i in peakInds1)
            {
                foreach (int j in peakInds2)
                {
                    if (AreNeighbours(i, j, peaks, correlationThreshold))
                    {
                        neighbors.Add(i, j);
                    }
                }
            }
        }

        /// <summary>
        /// Determines whether two peaks are neighbors (= isotopes peaks).
        /// </summary>
        /// <param name="ind1">The index of the first peak.</param>
        /// <param name="ind2">The index of the second peak.</param>
        /// <param name="peaks">The peak dictorary.</param>
        /// <param name="correlationThreshold">The correlation threshold.</param>
        /// <returns>
        ///   <c>true</c> if the two peaks are neighbours; otherwise, <c>false</c>.
        /// </returns>
        private static bool AreNeighbours(int ind1, int ind2, IDictionary<int, Peak> peaks, double correlationThreshold)
        {
            Peak p1 = peaks[ind1];
            Peak p2 = peaks[ind2];
            // Both strict tests together require the scan ranges to overlap by more than one
            // point. For example, scans 10–20 and 20–30 fail because 20 < 20 is false, so two
            // peaks that only touch are not neighbours.
            if (!(p1.FirstScanIndex < p2.LastScanIndex))
            {
                return false;
            }
            if (!(p2.FirstScanIndex < p1.LastScanIndex))
            {
                return false;
            }
            double corr = CalcCorrelation(p1, p2);
            // The cut-off is strict. A NaN correlation, as when one profile is all zeros, also
            // compares false, so such peaks are never neighbours.
            return corr > correlationThreshold;
        }

        /// <summary>
        /// Calculates the correlation between two peaks.
        /// </summary>
        /// <param name="pI">The peak i.</param>
        /// <param name="pJ">The peak j.</param>
        /// <returns>The correlation.</returns>
        private static double CalcCorrelation(Peak pI, Peak pJ)
        {
            int[] indsI = pI.ScanIndices;
            int[] indsJ = pJ.ScanIndices;
            float[] intsI = pI.SmoothIntensities;
            float[] intsJ = pJ.SmoothIntensities;

            // create interpolated intensity arrays
            int indMin = Math.Min(indsI[0], indsJ[0]);
            // indMin and indMax are taken from the first and last entries of ScanIndices, which
            // therefore must be in ascending order. The buffer has one extra slot at each end.
            int indMax = Math.Max(indsI[indsI.Length - 1], indsJ[indsJ.Length - 1]);
            int count = indMax - indMin + 1;
            double[] tmpIntsI = new double[count + 2];
            for (int i = 0; i < indsI.Length; i++)
            {
                tmpIntsI[indsI[i] - indMin + 1] = intsI[i];
            }

            double sumI = 0;
            for (int j = 0; j < indsJ.Length; j++)
            {
                int realInd = indsJ[j] - indMin + 1;
                sumI += tmpIntsI[realInd] * intsJ[j];
            }
            double sumSqI = 0;
            foreach (float valII in intsI)
            {
                sumSqI += valII * valII;
            }
            double sumSqJ = 0;
            foreach (float valIJ in intsJ)
            {
                sumSqJ += valIJ * valIJ;
            }
            // The result is the dot product divided by both Euclidean norms, a cosine similarity
            // with no mean subtraction. For example, I = [1,2,1] at scans 5–7 and J = [2,2,0] at
            // scans 6–8 give 6 / (√6·√8) ≈ 0.866.
            return sumI / Math.Sqrt(sumSqI) / Math.Sqrt(sumSqJ);
        }

        /// <summary>
        /// Processes the single peak.
        /// </summary>
        /// <param name="peakInds">The peak indices.</param>
        /// <param name="combi">The combination.</param>
        /// <param name="baseFormula">The base formula.</param>
        /// <param name="isos">The isotopic patterns.</param>
        private static void ProcessSinglePeak(IEnumerable<int> peakInds, IsotopeCombination combi, string baseFormula, SmallMolecule baseMolecule, SmallMolecule naturalVersion, byte charge, ICollection<IsotopePatternM> isos)
        {
            // For the monoisotopic form each matched peak becomes its own one-member pattern, so n
            // peaks give n patterns.
            if (combi == IsotopeCombination.Monoisotope)
            {
                double neutralMass = new SmallMolecule(baseFormula).GetNeutralMass();
                foreach (int i in peakInds)
                {
                    isos.Add(new IsotopePatternM
                    {
                        BaseFormula = baseFormula,
                        Charge = charge,
                        Members = new Dictionary<IsotopeCombination, int[]> { { IsotopeCombination.Monoisotope, new int[] { i } } },
                        Mass = neutralMass
                    });
                }
            }
            else
            {
                // Compositions containing a minus sign are not looked up, and their peaks produce
                // no pattern.
                if (naturalVersion.Composition.Contains("-"))
                {
                    return;
                }
                if (!LabeledMolecules.map.ContainsKey(new Molecule(naturalVersion.Composition)))
                {
                    return;
                }
                // The labeled variants listed for this composition are searched for the one whose
                // Labeled molecule equals the baseMolecule parameter's composition; if none
                // matches, nothing is added.
                List<LabeledMolecule> lms = LabeledMolecules.map[new Molecule(naturalVersion.Composition)];
                foreach (LabeledMolecule lm in lms)
                {
                    if (new Molecule(baseMolecule.Composition).Equals(lm.Labeled))
                    {
                        // Unlike the monoisotopic branch, this branch uses the MonoIsotopicMass of
                        // the base formula as the pattern mass.
                        double neutralMass = new Molecule(baseFormula).MonoIsotopicMass;
                        foreach (int i in peakInds)
                        {
                            isos.Add(new IsotopePatternM
                            {
                                BaseFormula = baseFormula,
                                Charge = charge,
                                Members = new Dictionary<IsotopeCombination, int[]> { { lm.Combination, new int[] { i } } },
                                Mass = neutralMass
                            });
                        }
                        // Only the first matching labeled variant is used.
                        break;
                    }
                }
            }
        }

        /// <summary>
        /// Sets the intensities.
        /// </summary>
        /// <param name="peakList">The peak list.</param>
        private static void SetIntensities(PeakListLayerM peakList)
        {
            for (int i = 0; i < peakList.IsotopePatterns.Length; i++)
            {
                // The pattern's position i is passed so the peak list can sum the intensity of
                // that cluster's members.
                peakList.IsotopePatterns[i].Intensity = peakList.GetIsotopeClusterIntensity(i, peakList);
            }
        }

        /// <summary>
        /// Calculates the isotope retention times.
        /// </summary>
        /// <param name="peakList">The peak list.</param>
        /// <param name="minTimes">The minimum times.</param>
        /// <param name="maxTimes">The maximum times.</param>
        /// <param name="intensities">The intensities.</param>
        /// <param name="tmpTimes">The times.</param>
        private static void CalcIsotopeRetentionTimes(PeakListLayerM peakList, IList<double> minTimes, IList<double> maxTimes, IList<double> intensities, IList<double> tmpTimes)
        {
            for (int i = 0; i < peakList.IsotopePatternCount; i++)
            {
                IsotopePatternM iso = peakList.GetIsotopePattern(i);
                double retTime = 0, intSum = 0;
                // Double.MinValue is the most negative double, so any member's max time replaces
                // it, just as any min time replaces Double.MaxValue.
                double min = Double.MaxValue, max = Double.MinValue;
                foreach (int j in iso.GetMembers())
                {
                    if (minTimes[j] < min)
                    {
                        min = minTimes[j];
                    }
                    if (maxTimes[j] > max)
                    {
                        max = maxTimes[j];
                    }
                    // The retention time is intensity-weighted. For example, members with
                    // intensities 100 and 300 at times 5.0 and 6.0 give (500 + 1800) / 400 = 5.75.
                    retTime += intensities[j] * tmpTimes[j];
                    intSum += intensities[j];
                }
                // If the member intensities sum to zero the division gives NaN or infinity, and
                // that value is stored unchanged.
                retTime /= intSum;
                iso.RetentionTime = retTime;
                // The min and max span the earliest start and latest end across all member peaks,
                // not just the apex times.
                iso.SetRetentionTimeMinMax(min, max);
            }
        }

        #endregion

        #endregion
    }

    #endregion
}
