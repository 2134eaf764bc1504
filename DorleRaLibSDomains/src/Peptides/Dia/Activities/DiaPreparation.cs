/*
 * Estimates per-window isolation m/z ranges for non-TIMS DIA runs from their MS2 peak features and
 * writes them next to each raw file, builds the spectral libraries (with decoys) for a parameter
 * group into one shared binary file, and for each task turns one DIA window of one run into a data
 * slice using those libraries. Window estimation bins feature intensity along m/z for each window,
 * fits a step-shaped model to that profile, smooths the results across neighbouring windows and
 * widens them by a margin. GenerateLibraries must have written a group's library file before
 * Process reads it for any file in that group.
 */
namespace DorleRaLibS.Domains.Peptides.Dia.Activities
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using BaseLibS.Mol;
    using BaseLibS.Num;
    using BaseLibS.Util;
    using DorleRaLibS.Domains.Peptides.Basic;
    using DorleRaLibS.Domains.Peptides.Data;
    using DorleRaLibS.Domains.Peptides.Data.Pdetect;
    using DorleRaLibS.Domains.Peptides.Data.PlistData;
    using DorleRaLibS.Domains.Peptides.Dia.Data;
    using DorleRaLibS.Domains.Peptides.Dia.DataSimple;
    using DorleRaLibS.Domains.Peptides.Dia.DataTims;
    using DorleRaLibS.Domains.Peptides.Dia.Library;

    using System.IO;

    public static class DiaPreparation
    {
        /// <summary>
        /// Returns without writing anything for TIMS groups, for groups with no files, or when the
        /// group's first raw file reports that it needs no isolation windows. Only that first file
        /// is checked. Otherwise files are grouped by window count, and each group gets its own
        /// windows.
        /// </summary>
        internal static void DetermineIsolationWindows(string mqparFile, int groupIndex)
        {
            var mqpar = DorleRaParams.Read(mqparFile);
            var bp = mqpar.groups[groupIndex];
            if (bp.lcmsRunType.IsTims)
            {
                return;
            }
            var fileIndices = mqpar.GetFileIndicesForGroup(groupIndex);
            if (fileIndices.Length == 0)
            {
                return;
            }
            var run = new Run(mqpar.RawFilePath(fileIndices[0]));
            if (!run.RawFile.NeedsIsolationWindow)
            {
                return;
            }
            var globalInds = SplitByNumRanges(fileIndices, mqpar);
            foreach (var order in globalInds)
            {
                DetermineIsolationWindows(mqpar, order);
            }
        }

        /// <summary>
        /// Estimates windows from the first file of the set only and writes the same result to
        /// every file in the set. This relies on all files in the set having the same number of
        /// windows.
        /// </summary>
        private static void DetermineIsolationWindows(DorleRaParams mqpar, int[] fileInds)
        {
            var (mzMin, mzMax, mzEdge) = DetermineIsolationWindows(mqpar, fileInds[0]);
            foreach (var fileInd in fileInds)
            {
                var rawFile = mqpar.RawFilePath(fileInd);
                var dataPath = DorleRaTasks.GetPosLayerBasePath(rawFile);
                WriteWindows(dataPath + ".windows", mzMin, mzMax, mzEdge);
            }
        }

        /// <summary>
        /// The format is a count line, then one tab-separated line per window holding min, max and
        /// edge, which is the layout ReadWindows expects.
        /// </summary>
        private static void WriteWindows(string path, double[] mzMin, double[] mzMax, double[] mzEdge)
        {
            var sw = new StreamWriter(path);
            sw.WriteLine(mzMin.Length.ToString());
            for (int i = 0; i < mzMin.Length; i++)
            {
                sw.WriteLine(mzMin[i] + "\t" + mzMax[i] + "\t" + mzEdge[i]);
            }
            sw.Close();
        }

        /// <summary>
        /// Reads the file written by WriteWindows and ignores the third (edge) column. The first
        /// line must hold the row count, and each following line needs at least two tab-separated
        /// numbers.
        /// </summary>
        public static (double[] mzMin, double[] mzMax) ReadWindows(string path)
        {
            var sr = new StreamReader(path);
            int n = int.Parse(sr.ReadLine());
            var mzMin = new double[n];
            var mzMax = new double[n];
            for (int i=0; i<n; i++)
            {
                var line = sr.ReadLine();
                var entries = line.Split('\t');
                mzMin[i] = double.Parse(entries[0]);
                mzMax[i] = double.Parse(entries[1]);
            }
            sr.Close();
            return (mzMin, mzMax);
        }

        private static (double[] mzMin, double[] mzMax, double[] mzEdge) DetermineIsolationWindows(DorleRaParams mqpar, int fileInd)
        {
            var file = mqpar.RawFilePath(fileInd);
            var run = new Run(file);
            var layer = run.GetLayer(true);
            var pld = layer.PeakListLayer;
            var rlayer = layer.RawFileLayer;
            // The bin range starts 20 below the MS1 lower mass and ends at the MS2 upper mass.
            double mzMin = rlayer.Ms1MassMin - 20;
            double mzMax = rlayer.Ms2MassMax;
            double binSize = 1;
            // The bin count is rounded and the bin size is then recomputed so that exactly nbins
            // bins span the range. For example, 380 to 1250.4 gives 870 bins of about 1.00046
            // each.
            int nbins = (int)Math.Round((mzMax - mzMin) / binSize);
            binSize = (mzMax - mzMin) / nbins;
            int n = DiaRangeCombination.GetCount(run);
            double[] mzsMin = new double[n];
            double[] mzsMax = new double[n];
            double[] mzsEdge = new double[n];

            var profiles = new double[n][];
            for (int i = 0; i < n; i++)
            {
                profiles[i] = CalcProfile(pld, nbins, binSize, mzMin, i);
            }
            for (int i = 0; i < n; i++)
            {
                mzsEdge[i] = DetermineEdge(profiles[i], binSize, mzMin);
            }

            // Finds the first window whose edge lies above 80% of mzMax. It stays -1 when there is
            // none.
            int indMzCutoff = -1;
            for (int i = 0; i < mzsEdge.Length; i++)
            {
                if (mzsEdge[i] > mzMax * 0.8)
                {
                    indMzCutoff = i;
                    break;
                }
            }
            // A line is fitted against window index over only the edges before the cutoff, so the
            // fit uses at least five points. The line then overwrites every edge, including those
            // at and after the cutoff. For example, with slope 10, intercept 500 and i 3, the
            // result is 530/0.73/2 - 100 ≈ 263.0.
            if (indMzCutoff > 4)
            {
                // fix outliers in the high mass range
                var mzs = mzsEdge.SubArray(indMzCutoff);
                NumUtils.LinearFit(ArrayUtils.ToDoubles(ArrayUtils.ConsecutiveInts(indMzCutoff)),
                    mzs, false, false, out double slope, out double width);
                for (int i = 0; i < mzsEdge.Length; i++)
                {
                    mzsEdge[i] = ((slope * i + width) / 0.73/2 - 100);
                }
            }
            // From the cutoff onward, windows get NaN instead of an edge, so Fit searches them
            // without bounds. When indMzCutoff is -1, i >= -1 holds for every window, so every
            // window is searched unbounded.
            for (int i = 0; i < n; i++)
            {
                (mzsMin[i], mzsMax[i]) = DetermineIsolationWindow(profiles[i], binSize, mzMin, i >= indMzCutoff ? double.NaN : mzsEdge[i]);
            }
            // A 5-point median first suppresses single-window outliers, and a 5-point mean then
            // smooths what remains. Both operate across neighbouring windows, not across m/z bins.
            mzsMin = WindowMedian(mzsMin);
            mzsMax = WindowMedian(mzsMax);
            mzsMin = WindowMean(mzsMin);
            mzsMax = WindowMean(mzsMax);
            // add some safety margins
            for (int i=0; i<mzsMin.Length; i++) { mzsMin[i] -= 2; mzsMax[i] += 2; }
            return (mzsMin, mzsMax, mzsEdge);
        }

        /// <summary>
        /// Each value becomes the mean of the values from i-2 to i+2, clipped at the ends. At i 0,
        /// only indices 0 to 2 are averaged.
        /// </summary>
        private static double[] WindowMean(double[] vals)
        {
            var wvals = new double[vals.Length];
            for (int i = 0; i < vals.Length; i++)
            {
                wvals[i] = ArrayUtils.Mean(ArrayUtils.SubArray(vals, Math.Max(0, i - 2), Math.Min(vals.Length, i + 2 + 1)));
            }
            return wvals;
        }

        /// <summary>
        /// Uses the same clipped five-wide neighbourhood as WindowMean, but takes the median.
        /// </summary>
        private static double[] WindowMedian(double[] vals)
        {
            var wvals = new double[vals.Length];
            for (int i = 0; i < vals.Length; i++)
            {
                wvals[i] = ArrayUtils.Median(ArrayUtils.SubArray(vals, Math.Max(0, i - 2), Math.Min(vals.Length, i + 2 + 1)));
            }
            return wvals;
        }

        /// <summary>
        /// Uses only features whose MinTimes lies at or below the midpoint of their min and max
        /// times, which is roughly the first half of the run's time span.
        /// </summary>
        private static double[] CalcProfile(PeakListLayerData pld, int nbins, double binSize, double mzMin, int i)
        {
            var pr = new PeakDetection3DResultMs2Dia(pld, i);
            var mzs = pr.CenterMz;
            var intensities = pr.Intensities;
            var times = pr.MinTimes;
            ArrayUtils.MinMax(times, out double tmin, out double tmax);
            double timeLimit = 0.5 * (tmin + tmax);
            return CalcProfile(nbins, binSize, mzMin, mzs, intensities, times, timeLimit);
        }

        /// <summary>
        /// Converts the split bin from FitCharge2Edge into m/z at that bin's lower boundary. If no
        /// split is accepted, the index is -1 and the edge is mzMin - binSize.
        /// </summary>
        private static double DetermineEdge(double[] profile, double binSize, double mzMin)
        {
            int ind = FitCharge2Edge(profile);
            return mzMin + binSize * ind;
        }

        /// <summary>
        /// The fitted plateau covers bins ind1 to ind2-1. It is widened by one bin on each side.
        /// With mzMin 380, binSize 1 and a fit of (220, 245), the window is 599 to 626. A failed
        /// fit of (-1, -1) gives mzMin - 2·binSize to mzMin.
        /// </summary>
        private static (double mzMin, double mzMax) DetermineIsolationWindow(double[] profile, double binSize, double mzMin, double mzEdge)
        {
            var (ind1, ind2) = Fit(profile, mzMin, mzEdge, binSize);
            ind1--;
            ind2++;
            return (mzMin + binSize * ind1, mzMin + binSize * ind2);
        }

        /// <summary>
        /// Brute-force search over a plateau start i1 and a plateau end i2, with the plateau at
        /// most 49 bins long. Returns (-1, -1) when every candidate is rejected.
        /// </summary>
        private static (int, int) Fit(double[] profile, double mzMin, double mzEdge, double binSize)
        {
            int n = profile.Length;
            double bestError = double.MaxValue;
            int bestInd1 = -1;
            int bestInd2 = -1;
            int lb1 = 1;
            int ub1 = n - 1;
            // With a known edge, i1 is limited to the range from 50 bins below to 25 bins above
            // the edge bin. For example, mzMin 380, binSize 1 and edge 600 give an edge bin of
            // 220, so i1 runs from 170 to 244.
            if (!double.IsNaN(mzEdge))
            {
                int expectedInd2 = (int)((mzEdge - mzMin) / binSize);
                lb1 = Math.Max(lb1, expectedInd2 - 50);
                ub1 = Math.Min(ub1, expectedInd2 + 25);
            }
            for(int i1=lb1; i1<ub1; i1++)
            {
                for(int i2=i1+1; i2<Math.Min(i1+50, n); i2++)
                {
                    // The third segment ends at 2·i2 - 130, but never before i2 and never past the
                    // profile. For example, i2 = 200 gives i3 = 270, while i2 = 100 gives i3 =
                    // 100, which leaves the third segment empty.
                    int i3 = Math.Min(Math.Max(2 * i2 - 130, i2), n);
                    double err = CalcErr(profile, i1, i2, i3);
                    if (err < bestError)
                    {
                        bestError = err;
                        bestInd1 = i1;
                        bestInd2 = i2;
                    }
                }
            }
            return (bestInd1, bestInd2);
        }

        /// <summary>
        /// Tries every single split point from 1 to n-2 and keeps the one with the lowest
        /// two-segment error. Returns -1 when every split is rejected.
        /// </summary>
        private static int FitCharge2Edge(double[] profile)
        {
            int n = profile.Length;
            double bestError = double.MaxValue;
            int bestInd = -1;
            for (int i1 = 1; i1 < n - 1; i1++)
            {
                double err = CalcErr(profile, i1);
                if (err < bestError)
                {
                    bestError = err;
                    bestInd = i1;
                }
            }
            return bestInd;
        }

        /// <summary>
        /// Models the profile as a level block followed by zero. A split is rejected unless the
        /// mean before it exceeds the mean after it. The error is the squared deviation of the
        /// first part from its mean plus the squared size of the second part.
        /// </summary>
        private static double CalcErr(double[] profile, int ind1)
        {
            var a1 = profile.SubArray(0, ind1);
            var a2 = profile.SubArray(ind1, profile.Length);
            double mean1 = ArrayUtils.Mean(a1);
            double mean2 = ArrayUtils.Mean(a2);
            if (mean2 >= mean1) { return double.MaxValue; }
            double err = 0;
            err += CalcErr(a1, mean1);
            err += CalcErr(a2, 0);
            return err;
        }

        /// <summary>
        /// Four-segment model: background, plateau, shoulder, then zero. A fit is accepted only if
        /// the plateau mean exceeds both the background mean and the shoulder mean, and the
        /// shoulder mean exceeds twice the tail mean. Rejected fits score double.MaxValue, so they
        /// never win.
        /// </summary>
        private static double CalcErr(double[] profile, int ind1, int ind2, int ind3)
        {
            var a1 = profile.SubArray(0, ind1);
            var a2 = profile.SubArray(ind1, ind2);
            var a3 = profile.SubArray(ind2, ind3);
            var a4 = profile.SubArray(ind3, profile.Length);
            double mean1 = ArrayUtils.Mean(a1);
            double mean2 = ArrayUtils.Mean(a2);
            double mean3 = ArrayUtils.Mean(a3);
            double mean4 = ArrayUtils.Mean(a4);
            if (mean2 <= mean1) { return double.MaxValue; }
            if (mean2 <= mean3) { return double.MaxValue; }
            if (mean3 <= 2 * mean4) { return double.MaxValue; }
            double err = 0;
            err += CalcErr(a1, mean1);
            err += CalcErr(a2, mean2);
            err += CalcErr(a3, mean3);
            err += CalcErr(a4, 0);
            return err;
        }

        /// <summary>
        /// Sum of squared deviations from the given mean. An empty array gives 0.
        /// </summary>
        private static double CalcErr(double[] profile, double mean)
        {
            double err = 0;
            foreach (var val in profile)
            {
                double diff = val - mean;
                err += diff * diff;
            }
            return err;
        }

        /// <summary>
        /// Sums intensities into floor-based m/z bins. Features later than timeLimit, and bins
        /// outside 0 to nbins-1, are skipped.
        /// </summary>
        private static double[] CalcProfile(int nbins, double binSize, double mzMin, double[] mzs, double[] intensities, double[] times, double timeLimit)
        {
            double[] profile = new double[nbins];
            for (int i = 0; i < mzs.Length; i++)
            {
                double mz = mzs[i];
                double intensity = intensities[i];
                double time = times[i];
                if (time > timeLimit) { continue; }
                int mzBin = (int)Math.Floor((mz - mzMin) / binSize);
                if (mzBin >= 0 && mzBin < profile.Length)
                {
                    profile[mzBin] += intensity;
                }
            }
            return profile;
        }

        /// <summary>
        /// Groups files by the number of DIA windows in their run, so that one window estimate is
        /// shared only among runs with the same window count. The order of the groups follows the
        /// dictionary's enumeration.
        /// </summary>
        private static int[][] SplitByNumRanges(int[] fileInds, DorleRaParams mqpar)
        {
            var ranges2files = new Dictionary<int, List<int>>();
            foreach (var fileInd in fileInds)
            {
                var rawFile = mqpar.RawFilePath(fileInd);
                var run = new Run(rawFile);
                int n = DiaRangeCombination.GetCount(run);
                if (!ranges2files.ContainsKey(n))
                {
                    ranges2files.Add(n, new List<int>());
                }
                ranges2files[n].Add(fileInd);
            }
            var res = new int[ranges2files.Count][];
            var keyValuePairs = ranges2files.Values.ToArray();
            for (int i = 0; i < res.Length; i++)
            {
                res[i] = keyValuePairs[i].ToArray();
            }
            return res;
        }

        /// <summary>
        /// The file holds a count followed by each library's own serialization. ReadLibs reads it
        /// back in the same order.
        /// </summary>
        internal static void GenerateLibraries(string mqparFile, int groupIndex)
        {
            var mqpar = DorleRaParams.Read(mqparFile);
            var gp = mqpar.groups[groupIndex];
            var libs = GetLibs(mqpar, gp);

            string libsFile = Path.Combine(mqpar.CombinedFolder, "lib" + groupIndex);
            var bw = FileUtils.GetBinaryWriter(libsFile);
            bw.Write(libs.Length);
            foreach (var lib in libs)
            {
                lib.Write(bw);
            }
            bw.Close();
        }

        /// <summary>
        /// The task index is mapped to one (file, DIA window) pair through the run info. The
        /// libraries are read from the file that GenerateLibraries wrote for the file's parameter
        /// group.
        /// </summary>
        internal static void Process(string mqparFile, int taskIndex)
        {
            var mqpar = DorleRaParams.Read(mqparFile);
            var runData = WorkflowModel.ReadRunInfo(mqpar);
            var (fileIndex, diaIndex) = runData.GetIndicesRtPrediction(taskIndex);
            var gp = mqpar.GetGroupParamsForFile(fileIndex);
            int groupIndex = mqpar.ParamGroupIndices[fileIndex];
            var libs = ReadLibs(mqpar, groupIndex, gp.lcmsRunType.IsTims);
            ProcessImpl(mqpar, gp, libs, fileIndex, diaIndex);
        }

        /// <summary>
        /// Must use the same TIMS flag the libraries were built with, because that flag is passed
        /// to each library's constructor.
        /// </summary>
        private static DiaLibrary[] ReadLibs(DorleRaParams mqpar, int groupIndex, bool isTims)
        {
            string libsFile = Path.Combine(mqpar.CombinedFolder, "lib" + groupIndex);
            var br = FileUtils.GetBinaryReader(libsFile);
            int n = br.ReadInt32();
            var libs = new DiaLibrary[n];
            for(int i=0; i<n; i++)
            {
                libs[i] = new DiaLibrary(br, isTims);
            }
            return libs;
        }

        private static void ProcessImpl(DorleRaParams mqpar, GroupParams gp, DiaLibrary[] libs, int fileIndex, int diaIndex)
        {
            // Only the task handling window 0 writes the file's modification list, so the list is
            // not rewritten once for every window.
            if (diaIndex == 0)
            {
                WriteMods(mqpar, libs, fileIndex);
            }
            var rawFile = mqpar.RawFilePath(fileIndex);
            var dataPath = DorleRaTasks.GetPosLayerBasePath(rawFile);
            bool isTims = gp.lcmsRunType.IsTims;
            var run = isTims ? (GenericRun) new TimsRun(rawFile) : new Run(rawFile);
            // The window ranges come from the run, and diaIndex selects which one this task
            // slices. Each slice is written under the "_tmp" base path, keyed by diaIndex.
            var ranges = DiaRangeCombination.Get(run);
            if (isTims)
            {
                var trun = new TimsRun(rawFile);
                var pld = trun.GetLayer(true).PeakListLayer;
                var slice = DiaDataFactoryTims.Create(diaIndex, gp, pld, ranges[diaIndex], libs);
                DiaDataFactory.Write(slice, dataPath + "_tmp", diaIndex);
            }
            else
            {
                var run2 = new Run(rawFile);
                var pld = run2.GetLayer(true).PeakListLayer;
                var slice = DiaDataFactorySimple.Create(diaIndex, gp, pld, ranges[diaIndex], libs);
                DiaDataFactory.Write(slice, dataPath + "_tmp", diaIndex);
            }
        }

        /// <summary>
        /// Collects the union of modification ids across all libraries. The output order follows
        /// the HashSet enumeration.
        /// </summary>
        private static void WriteMods(DorleRaParams mqpar, DiaLibrary[] libs, int fileIndex)
        {
            var mods = new HashSet<ushort>();
            foreach (var lib in libs)
            {
                foreach (ushort mod in lib.mods)
                {
                    mods.Add(mod);
                }
            }
            var rawFile = mqpar.RawFilePath(fileIndex);
            var dataPath = DorleRaTasks.GetPosLayerBasePath(rawFile);
            WriteModifications(dataPath + ".mods", mods.ToArray());
        }

        /// <summary>
        /// Library type 0 is parsed from the peptide, evidence and MS/MS paths. Any other type
        /// loads external library files, each of which must exist. TIMS is rejected on the external
        /// branch. Any parser warning aborts with an exception.
        /// </summary>
        private static DiaLibrary[] GetLibs(DorleRaParams mqpar, GroupParams gp)
        {
            DiaLibrary[] libs;
            if (gp.diaLibraryType == 0)
            {
                libs = DiaLibrary.ParseLibraries(gp.diaPeptidePaths, gp.diaEvidencePaths, gp.diaMsmsPaths, out string warning,
                    gp.diaPermuteRt, gp.diaPermuteCcs, gp.lcmsRunType.IsTims);
                if (warning != null) { throw new Exception(warning); }
            }
            else
            {
                var paths = gp.diaLibraryPaths;
                if (paths.Length == 0) { throw new ArgumentException("You did not specify a DIA library file."); }
                foreach (string path in paths)
                {
                    if (!File.Exists(path))
                    {
                        throw new FileNotFoundException("Could not find DIA library at location: " + path);
                    }
                }

                if (gp.lcmsRunType.IsTims) { throw new ArgumentException("Not supported."); }
                libs = new DiaLibrary[paths.Length];
                for (int i = 0; i < libs.Length; i++)
                {
                    libs[i] = DiaLibrary.LibraryFromExternalParser(paths[i], out string warning);
                    if (warning != null) { throw new Exception(warning); }
                }
            }
            // The protein check runs before decoys are added. It also skips entries flagged as
            // decoys.
            CheckProteinIdentifiers(libs, mqpar);

            foreach (var lib in libs)
            {
                lib.SetModifications();
            }
            var decoyStrategy = new DecoyStrategyKeepCterm();
            var fixedMods = Modification.FromStrings(gp.fixedModifications);
            // Pools the target entries of all libraries, so that every library's decoys draw from
            // one shared value distribution.
            var entriesMassSorted = new List<LibraryEntry>();
            foreach (var lib in libs)
            {
                entriesMassSorted.AddRange(lib.map.Values.ToArray());
            }
            var valueDistribution = new ValueDistribution(entriesMassSorted.ToArray(), fixedMods);
            foreach (var lib in libs)
            {
                // Each library gets a fresh generator with seed 7, so decoy generation repeats
                // identically for the same inputs.
                lib.AddDecoys(decoyStrategy, new Random2(7), fixedMods, valueDistribution, gp.lcmsRunType.IsTims);
            }
            return libs;
        }

        /// <summary>
        /// Counts protein references, not distinct proteins, across all target entries. It throws
        /// when more than 10% are missing from the FASTA protein set. For example, 120 missing out
        /// of 1000 gives 12%.
        /// </summary>
        private static void CheckProteinIdentifiers(DiaLibrary[] libs, DorleRaParams mqpar)
        {
            var prset = mqpar.GetProteinSet();
            int n = 0;
            int n1 = 0;
            string nonExistingProt = "";
            foreach (var lib in libs)
            {
                foreach (var entry in lib.map.Values)
                {
                    if (entry.IsDecoy) { continue; }
                    foreach (string protein in entry.Proteins)
                    {
                        if (!prset.Exists(protein))
                        {
                            n1++;
                            nonExistingProt = protein;
                        }
                        n++;
                    }
                }
            }
            double perc = (double)n1 / n * 100;
            if (perc > 10) { throw new Exception(perc + "% of library protein identifiers do not exist in the fasta file."); }
            // When protein groups are split by taxonomy, even one missing identifier is fatal. The
            // message names the last missing identifier seen.
            if (mqpar.splitProteinGroupsByTaxonomy && n1 > 0)
            {
                throw new Exception(nonExistingProt + " is in the library but does not exist in the fasta file.");
            }
        }

        /// <summary>
        /// The format is a count line followed by one modification id per line.
        /// </summary>
        private static void WriteModifications(string path, ushort[] mods)
        {
            var sw = new StreamWriter(path);
            sw.WriteLine(mods.Length.ToString());
            foreach (ushort mod in mods)
            {
                sw.WriteLine(mod.ToString());
            }
            sw.Close();
        }
    }
}
