/*
 * Turns NeuCode peak data into one intensity per label channel for each multiplet identified with
 * a lysine-containing peptide. Quantify reads the run parameters and a recalibration offset. From
 * the peptide mass, lysine count and charge it computes the expected m/z of each label. It then
 * builds per-scan profiles from the NeuCode peaks linked to each isotope and reduces each profile
 * to one number. Finally it drops isotopes that disagree across labels and sums the rest. Results
 * are collected by multiplet index and written once, after the loop.
 */
using BaseLibS.Mol;
using BaseLibS.Num;
using BaseLibS.Util;
using DorleRaLibS.Data;
using DorleRaLibS.Domains.Peptides.Basic;
using DorleRaLibS.Domains.Peptides.Data;
using DorleRaLibS.Domains.Peptides.Data.PlistData;
using DorleRaLibS.Domains.Peptides.Data.RunTypes;
using DorleRaLibS.Domains.Peptides.Matching;
using MsLib.Search;
using MsLib.Util;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace DorleRaLibS.Domains.Peptides.Neucode
{
    public static partial class NeucodeQuant
    {
        /// <summary>
        /// Does nothing unless the file's group is a NeuCode run. The first line of the
        /// .neucode.recal.txt file next to the run must hold the average ppm offset that is later
        /// subtracted from every measured deviation; if the file is missing, the StreamReader
        /// constructor throws.
        /// </summary>
        public static void Quantify(string mqparFile, int fileIndex)
        {
            DorleRaParams mqpar = DorleRaParams.Read(mqparFile);
            GroupParams groupParams = mqpar.GetGroupParamsForFile(fileIndex);
            if (!groupParams.lcmsRunType.Equals(LcmsRunTypes.neuCode))
            {
                return;
            }
            double maxPpm = groupParams.neucodeMaxPpm;
            RunLayer runLayer = new Run(mqpar.FilePaths[fileIndex]).GetPosLayer();
            PeakListLayerData peakLyaer = runLayer.PeakListLayer;
            int[][] clusters = peakLyaer.NeucodeClusters;
            double[][] dm = GetDm(groupParams);
            NeucodeQuantResult neucodeQuantResult = new NeucodeQuantResult(runLayer.BasePath + Suffix.neuQuant);
            
            string ppmPath = runLayer.BasePath + ".neucode.recal.txt";
            StreamReader file = new StreamReader(ppmPath);
            double averagePpm = Parser.Double(file.ReadLine());
            file.Close();
            
            for (int i = 0; i < peakLyaer.MultipletCount; i++)
            {
                // A multiplet without an identification, or whose best peptide has no K, gets no
                // entry in the result.
                AndromedaPeptide[] peptides = runLayer.GetBestHitForMultiplet(i, out var o, out var pepInd);
                if (peptides == null)
                {
                    continue;
                }
                AndromedaPeptide pep = peptides[0];
                // The lysine count multiplies the label mass shift in Scale, so with zero lysines
                // every label would sit at the same m/z.
                int kcount = CountLys(pep.Peptide1.Sequence);
                if (kcount == 0)
                {
                    continue;
                }

                Modification[] fixedMods = GetFixedModifications(o);
                Molecule peptideComposition = pep.CalcComposition(fixedMods);
                // The monoisotopic mass, including fixed modifications, is the base that the label
                // shifts are added to.
                double baseMass = peptideComposition.MonoIsotopicMass;
                Multiplet multiplet = peakLyaer.GetMultiplet(i);
                int charge = peakLyaer.GetMultipletCharge(i);
                double[,][][] profiles = CalcProfiles(multiplet, peakLyaer, dm, baseMass, charge, clusters, out double[,][][] minMassDevs, maxPpm, kcount, averagePpm);
                double[] intensities = CalcIntensities(profiles, dm, groupParams.neucodeIntensityMode);
                neucodeQuantResult.Add(i, intensities);
            }
            neucodeQuantResult.Write();
        }
        
        /// <summary>
        /// Counts only uppercase 'K'; an empty sequence gives 0.
        /// </summary>
        public static int CountLys(string sequence)
        {
            int r = 0;
            foreach (char c in sequence)
            {
                if (c == 'K') r++;
            }
            return r;
        }

        /// <summary>
        /// Looks up the mass shift of each label name and keeps the nesting of GetNeucodeLabels:
        /// one row per label group, one entry per label.
        /// </summary>
        public static double[][] GetDm(GroupParams param)
        {
            string[][] neucodeLabels = param.GetNeucodeLabels();
            double[][] ret = new double[neucodeLabels.Length][];
            for (int i = 0; i < ret.Length; i++)
            {
                ret[i] = new double[neucodeLabels[i].Length];
                for (int j = 0; j < ret[i].Length; j++)
                {
                    ret[i][j] = Tables.Modifications[neucodeLabels[i][j]].DeltaMass;
                }
            }
            return ret;
        }

        /// <summary>
        /// Fixed modifications arrive either as table indices in a ushort[] or as names in a
        /// string[]. Names not found in Tables.Modifications are dropped.
        /// </summary>
        public static Modification[] GetFixedModifications(object fixedMods)
        {
            if (fixedMods is ushort[])
            {
                return Tables.FromIndices((ushort[])fixedMods);
            }
            List<Modification> ms = new List<Modification>();
            foreach (string mod in (fixedMods as string[]))
            {
                if (Tables.Modifications.ContainsKey(mod))
                {
                    ms.Add(Tables.Modifications[mod]);
                }
            }
            return ms.ToArray();
        }

        /// <summary>
        /// Reduces the profiles to one intensity per label across all groups, in group-then-label
        /// order, by summing over the kept isotopes. Example: two groups of two labels give four
        /// values.
        /// </summary>
        private static double[] CalcIntensities(double[,][][] profiles, double[][] dm, NeucodeIntensityMode mode)
        {
            double[,][] sums = SumProfiles(profiles, mode);
            double[][] intensitiesUnflattened = CalcIntensities(sums, dm, mode);
            double[] intensities = new double[intensitiesUnflattened.Length];
            for (int i = 0; i < intensitiesUnflattened.Length; i++)
            {
                intensities[i] = ArrayUtils.Sum(intensitiesUnflattened[i]);
            }
            return intensities;
        }

        /// <summary>
        /// Builds intensities[group][label][kept isotope], leaving 0 where a group has no sums for
        /// an isotope, then flattens the result to one row per group and label.
        /// </summary>
        private static double[][] CalcIntensities(double[,][] sums, double[][] dm, NeucodeIntensityMode mode)
        {
            int[] countIsotopeNonZero = GetValidIsotopes(sums, dm, mode);
            // The second dimension of sums is the label group, which matches the rows of dm.
            double[][][] intensities = new double[sums.GetLength(1)][][];
            for (int i2 = 0; i2 < intensities.Length; i2++)
            {
                intensities[i2] = new double[dm[i2].Length][];
                for (int j = 0; j < intensities[i2].Length; j++)
                {
                    intensities[i2][j] = new double[countIsotopeNonZero.Length];
                }
            }
            for (int j2 = 0; j2 < intensities.Length; j2++)
            {
                for (int k = 0; k < intensities[j2].Length; k++)
                {
                    for (int i = 0; i < countIsotopeNonZero.Length; i++)
                    {
                        int ii = countIsotopeNonZero[i];
                        if (sums[ii, j2] != null)
                        {
                            intensities[j2][k][i] = sums[ii, j2][k];
                        }
                    }
                }
            }
            return ArrayUtils.Concat(intensities);
        }

        private static int[] GetValidIsotopes(double[,][] sums, double[][] dm, NeucodeIntensityMode mode)
        {
            // MaxElutionMaxIso keeps a single best isotope; every other mode keeps each isotope
            // that is consistent across labels.
            return (mode == NeucodeIntensityMode.MaxElutionMaxIso) ? GetValidIsotopesMax(sums) : GetValidIsotopes(sums, dm);
        }

        /// <summary>
        /// Picks the single isotope with the most positive channel sums. A tie over the count goes
        /// to the isotope with the largest m total.
        /// </summary>
        private static int[] GetValidIsotopesMax(double[,][] sums)
        {
            int[] c = new int[sums.GetLength(0)];
            double[] m = new double[sums.GetLength(0)];
            for (int i = 0; i < c.Length; i++)
            {
                for (int k = 0; k < sums.GetLength(1); k++)
                {
                    if (sums[i, k] == null)
                    {
                        continue;
                    }
                    foreach (double w in sums[i, k])
                    {
                        if (w > 0.0)
                        {
                            c[i]++;
                            m[i] += w;
                        }
                    }
                }
            }
            // MaxInds returns every isotope that shares the top count. Example: c = [3,5,5] with m
            // = [7,10,20] ties isotopes 1 and 2, the m sub-array is [10,20], and isotope 2 wins.
            int[] inds = ArrayUtils.MaxInds(c);
            if (inds.Length == 1)
            {
                return new int[1] { inds[0] };
            }
            m = ArrayUtils.SubArray(m, inds);
            return new int[1] { inds[ArrayUtils.MaxInd(m)] };
        }

        /// <summary>
        /// An isotope is dropped when some label shows positive signal in other isotopes but not in
        /// this one. Example: with three isotopes, a label positive only in isotopes 0 and 1 marks
        /// isotope 2 invalid for all labels, while a label absent from every isotope marks nothing.
        /// </summary>
        private static int[] GetValidIsotopes(double[,][] sums, double[][] dm)
        {
            // for which multiplets are all isotope shifts present?
            HashSet<int> invalidInds = new HashSet<int>();
            for (int kk = 0; kk < sums.GetLength(1); kk++)
            {
                for (int j = 0; j < dm[kk].Length; j++)
                {
                    List<int> presentIsotopes = new List<int>();
                    for (int i = 0; i < sums.GetLength(0); i++)
                    {
                        if (sums[i, kk] != null && sums[i, kk][j] > 0.0)
                        {
                            presentIsotopes.Add(i);
                        }
                    }
                    if (presentIsotopes.Count > 0 && presentIsotopes.Count < sums.GetLength(0))
                    {
                        int[] s = ArrayUtils.Complement(presentIsotopes, sums.GetLength(0));
                        foreach (int ind3 in s)
                        {
                            invalidInds.Add(ind3);
                        }
                    }
                }
            }
            return ArrayUtils.Complement(invalidInds, sums.GetLength(0));
        }

        /// <summary>
        /// Keeps the isotope-by-group shape: null cells stay null, and each label's profile
        /// collapses to a single value.
        /// </summary>
        private static double[,][] SumProfiles(double[,][][] profiles, NeucodeIntensityMode mode)
        {
            double[,][] ret = new double[profiles.GetLength(0), profiles.GetLength(1)][];
            for (int i = 0; i < profiles.GetLength(0); i++)
            {
                for (int j = 0; j < profiles.GetLength(1); j++)
                {
                    if (profiles[i, j] != null)
                    {
                        ret[i, j] = new double[profiles[i, j].Length];
                        for (int k = 0; k < ret[i, j].Length; k++)
                        {
                            ret[i, j][k] = SumProfile(profiles[i, j][k], mode);
                        }
                    }
                }
            }
            return ret;
        }

        /// <summary>
        /// MaxElution and MaxElutionMaxIso both take the profile's highest value and differ only in
        /// isotope selection. TotalSum adds every scan, and any other mode throws.
        /// </summary>
        private static double SumProfile(double[] p, NeucodeIntensityMode mode)
        {
            switch (mode)
            {
                case NeucodeIntensityMode.MaxElutionMaxIso:
                // MaxElution is handled like MaxElutionMaxIso.
                case NeucodeIntensityMode.MaxElution:
                    return ArrayUtils.Max(p);
                case NeucodeIntensityMode.TotalSum:
                    return ArrayUtils.Sum(p);
                default:
                    throw new Exception("Never get here.");
            }
        }

        /// <summary>
        /// Gives the highest isotope position just past the end of any cluster in the multiplet;
        /// for example, start 1 with 3 members gives 4. A multiplet with no clusters gives 0.
        /// </summary>
        private static int GetMaxIso(Multiplet multiplet, PeakListLayerData peakList)
        {
            int r = 0;
            foreach (int indIc in multiplet.IsotopeClusterIndices)
            {
                IsotopeCluster ic = peakList.GetIsotopeCluster(indIc);
                int maxIso = ic.Members.Length + ic.IsotopePatternStart;
                r = Math.Max(maxIso, r);
            }
            return r;
        }

        /// <summary>
        /// For one isotope member, computes the expected m/z of each label and assigns each listed
        /// NeuCode peak to the nearest expected value. It then fills one profile per label over the
        /// shared scan span minInd..maxInd, and a label with no assigned peak gets an all-zero
        /// profile of the same length.
        /// </summary>
        private static double[][] GetProfiles(double baseMass, int isotopeMemberIndex, IsotopeCluster ic, double[] dmx, int charge, int[][] neucodeClusterInds, PeakListLayerData peakList, out int minInd, out double[][] massDevs, double maxPpm, int kcount, double ppmCal)
        {
            // The isotope position is the member index plus the cluster's pattern start; the
            // offset moves the base mass from the monoisotope to that isotope.
            double massOffset = MolUtil.GetAverageDifferenceToMonoisotope(baseMass, isotopeMemberIndex + ic.IsotopePatternStart);
            double[] dm1 = Scale(dmx, baseMass + massOffset, charge, kcount);
            int pepInd2 = ic.Members[isotopeMemberIndex];
            // The member's peak index selects the list of NeuCode peak indices to draw from.
            int[] clusters = neucodeClusterInds[pepInd2];
            Dictionary<int, List<Peak>> map = new Dictionary<int, List<Peak>>();
            foreach (int peakInd in clusters)
            {
                Peak peak = peakList.GetPeakNeucode(peakInd);
                int ind = GetIndex(peak, dm1, ppmCal);
                if (ind >= 0)
                {
                    if (!map.ContainsKey(ind))
                    {
                        map.Add(ind, new List<Peak>());
                    }
                    map[ind].Add(peak);
                }
            }
            // The span covers every assigned peak across all labels, so the profiles of different
            // labels line up scan by scan.
            GetMinMax(map, out minInd, out var maxInd);
            double[][] r = new double[dm1.Length][];
            massDevs = new double[dm1.Length][];
            for (int i = 0; i < r.Length; i++)
            {
                r[i] = FillProfile(minInd, maxInd, map.ContainsKey(i) ? map[i] : new List<Peak>(), out massDevs[i], dm1[i], maxPpm, ppmCal);
            }
            return r;
        }

        /// <summary>
        /// Array positions are scan index minus minInd. massDevs starts as NaN so that scans
        /// without a peak stand out; each observed scan records its recalibrated ppm deviation, but
        /// its intensity is kept only within maxPpm. Example: centroid 500.001, expected 500.000
        /// and ppmCal 1.5 give about 2.0 − 1.5 = 0.5 ppm, which is accepted under maxPpm 5. When
        /// two peaks cover one scan, the later one overwrites.
        /// </summary>
        private static double[] FillProfile(int minInd, int maxInd, List<Peak> p, out double[] massDevs, double dm1, double maxPpm, double ppmCal)
        {
            double[] r = new double[maxInd - minInd + 1];
            massDevs = new double[maxInd - minInd + 1];
            for (int j = 0; j < massDevs.Length; j++)
            {
                massDevs[j] = double.NaN;
            }
            foreach (Peak peak in p)
            {
                for (int i = 0; i < peak.ScanIndices.Length; i++)
                {
                    double delta = (peak.MzCentroid[i] - dm1) / peak.MzCentroid[i] * 1000000.0 - ppmCal;
                    massDevs[peak.ScanIndices[i] - minInd] = delta;
                    if (Math.Abs(delta) < maxPpm)
                    {
                        r[peak.ScanIndices[i] - minInd] = (double)peak.OrigIntensityProfile[i];
                    }
                }
            }
            return r;
        }

        /// <summary>
        /// Scan span of all assigned peaks, from the earliest first scan to the latest last scan.
        /// </summary>
        private static void GetMinMax(Dictionary<int, List<Peak>> map, out int minInd, out int maxInd)
        {
            minInd = int.MaxValue;
            maxInd = int.MinValue;
            foreach (List<Peak> peakList in map.Values)
            {
                foreach (Peak peak in peakList)
                {
                    minInd = Math.Min(minInd, peak.FirstScanIndex);
                    maxInd = Math.Max(maxInd, peak.LastScanIndex);
                }
            }
        }

        /// <summary>
        /// Shifts the peak's average centroid m/z down by ppmCal parts per million of its minimum
        /// m/z, then picks the closest expected label m/z. Example: ppmCal 2 with MzMinMin 500
        /// shifts the value by 0.001.
        /// </summary>
        private static int GetIndex(Peak peak, double[] dm1, double ppmCal)
        {
            double minMedian = peak.MzCentroidAvg - ppmCal / 1000000.0 * peak.MzMinMin;
            return ArrayUtils.ClosestIndex(dm1, minMedian);
        }
        /// <summary>
        /// Returns the first expected m/z lying strictly inside the peak's recalibrated m/z range,
        /// or -1 if none does; both ends are shifted by the same amount, based on MzMinMin.
        /// </summary>
        private static int GetIndexOld(Peak peak, double[] dm1, double ppmCal)
        {
            double minMz = peak.MzMinMin - ppmCal / 1000000.0 * peak.MzMinMin;
            double maxMz = peak.MzMaxMax - ppmCal / 1000000.0 * peak.MzMinMin;
            for (int i = 0; i < dm1.Length; i++)
            {
                if (dm1[i] > minMz && dm1[i] < maxMz)
                {
                    return i;
                }
            }
            return -1;
        }

        /// <summary>
        /// Expected m/z of each label: the shift times the lysine count is added to the mass,
        /// divided by the charge, and one proton mass is added. Example: shift 0.036, 2 lysines,
        /// mass 1000 and charge 2 give 1000.072/2 + proton ≈ 501.0433.
        /// </summary>
        public static double[] Scale(double[] dm, double m1, int charge, int kcount)
        {
            double[] r = new double[dm.Length];
            for (int i = 0; i < r.Length; i++)
            {
                r[i] = (dm[i] * (double)kcount + m1) / (double)charge + Molecule.massProton;
            }
            return r;
        }
    }
}
