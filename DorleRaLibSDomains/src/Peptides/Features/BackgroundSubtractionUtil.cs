/*
 * Estimates a per-m/z background intensity for one DIA MS2 window of a raw file and writes it to a
 * binary file beside the run's layer data. The entry point resolves the file and window from a
 * task index. It returns early when the group settings, a TIMS run type or the raw file itself say
 * no subtraction is needed, and otherwise hands the chosen polarity layer to Subtract. Subtract
 * loads all spectra and takes a quantile of intensities at every third distinct m/z in parallel.
 * It then fills and smooths the remaining points and saves the m/z grid with its background
 * values.
 */
using BaseLibS.Ms;
using BaseLibS.Num;
using BaseLibS.Util;
using DorleRaLibS.Domains.Peptides.Basic;
using DorleRaLibS.Domains.Peptides.Data;
using DorleRaLibS.Domains.Peptides.Data.RunTypes;
using MsLib.Raw;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace DorleRaLibS.Domains.Peptides.Features
{
    public static class BackgroundSubtractionUtil
    {
        internal static void SubtractBackground(string mqparFile, int taskIndex, bool positiveMode)
        {
            DorleRaParams mqpar = DorleRaParams.Read(mqparFile);
            var workflow = WorkflowModel.ReadRunInfo(mqpar);
            (int fileIndex, int diaIndex) = workflow.GetIndicesClusterFeatures(taskIndex);

            GroupParams param = mqpar.GetGroupParamsForFile(fileIndex);
            if (!param.diaBackgroundSubtraction)
                return;
            LcmsRunType type = param.lcmsRunType;
            if (type.IsTims)
                return;

            Run run = new Run(mqpar.RawFilePath(fileIndex));
            var rawFile = run.RawFile;
            if (!rawFile.NeedsBackgroundSubtraction)
                return;
            var runLayer = run.GetLayer(positiveMode);
            RawFileLayer rawFileLayer = runLayer.RawFileLayer;

            SubtractBackground(rawFileLayer, runLayer.BasePath, param, diaIndex);
        }

        private static void SubtractBackground(RawFileLayer rawFile, string basePath, GroupParams param, int diaIndex)
        {
            // A diaIndex of 0 or less writes nothing; otherwise it is one-based, so diaIndex 3
            // reads window 2 and writes basePath + ".bg.dia2".
            if (diaIndex > 0)
            {
                int[][] diaIndices = rawFile.GetDiaMs2Indices();
                RawLayerMs2 layer = new RawLayerMs2(rawFile, diaIndices[diaIndex - 1]) { Buffered = true };
                Subtract(param, layer, basePath + ".bg.dia" + (diaIndex - 1));
            }
        }

        public static void Subtract(GroupParams param, RawLayer rawFile, string bgPath)
        {
            float quantile = (float)param.diaBackgroundSubtractionQuantile;
            const int nskip = 2;
            bool centroided = param.UseMs1Centroids;
            int numSpectra = rawFile.Count;

            // All spectra stay in memory because each sampled m/z is looked up across every scan.
            Spectrum[] spectra = new Spectrum[numSpectra];
            HashSet<double> allMzSet = new HashSet<double>();
            for (int scanIndex = 0; scanIndex < numSpectra; scanIndex++)
            {
                Spectrum spec = rawFile.GetSpectrum(scanIndex, centroided);
                foreach (double d in spec.Masses)
                    allMzSet.Add(d);
                spectra[scanIndex] = spec;
            }

            // The grid is the sorted union of every exact m/z seen, so the exact-match lookups in
            // GetValuesAtMz hit values taken from these same spectra.
            double[] allMz = allMzSet.ToArray();
            Array.Sort(allMz);

            double[] bg = new double[allMz.Length];

            // Only every third grid point (index 3i) is computed, and each callback writes only
            // its own slot of bg. A point gets the quantile only if fewer than quantile times the
            // spectrum count are zero there; with quantile 0.5, 100 spectra and 60 zeros, 60 < 50
            // fails and the point stays 0.
            ThreadDistributor dist = new ThreadDistributor(2, allMz.Length / (nskip + 1), i =>
            {
                var tup = GetValuesAtMz(spectra, allMz[(nskip + 1) * i]);
                float[] intensities = tup.Item1;
                int zeroCount = tup.Item2;

                if (zeroCount < quantile * spectra.Length)
                    bg[(nskip + 1) * i] = intensities.Length == 0 ? 0 : ArrayUtils.Quantile(intensities, quantile);
            });
            dist.Start();

            // fill in skipped values
            if (nskip > 0)
            {
                // Points 3i+1 and 3i+2 get the mean of sampled neighbours 3i and 3i+3; with 10
                // grid points (sampled at 0, 3, 6) this fills 1, 2, 4 and 5, while 7 to 9 keep 0.
                for (int i = 0; i < allMz.Length / (nskip + 1) - 1; i++)
                {
                    for (int j = 0; j < nskip; j++)
                    {
                        bg[(nskip + 1) * i + j + 1] = 0.5 * (bg[(nskip + 1) * i] + bg[(nskip + 1) * i + nskip + 1]);
                    }
                }
            }

            bg = ArrayUtils.SmoothMean(bg, nskip + 1);

            // The file holds the m/z array followed by the background array, both of the grid's
            // length.
            BinaryWriter bw = FileUtils.GetBinaryWriter(bgPath);
            FileUtils.Write(allMz, bw);
            FileUtils.Write(bg, bw);
            bw.Close();
        }

        /// <summary>
        /// Returns one intensity per spectrum, with 0 where the exact m/z is absent, plus how many
        /// of them are zero; the binary search assumes each spectrum's masses are sorted ascending.
        /// </summary>
        private static (float[], int) GetValuesAtMz(Spectrum[] spectra, double d)
        {
            List<float> intensities = new List<float>();
            int countZeros = 0;

            foreach (Spectrum spec in spectra)
            {
                int mzInd = Array.BinarySearch(spec.Masses, d);
                if (mzInd >= 0)
                {
                    float intens = spec.Intensities[mzInd];
                    intensities.Add(intens);
                    if (intens == 0)
                        countZeros++;
                }
                else
                {
                    intensities.Add(0);
                    countZeros++;
                }
            }

            return (intensities.ToArray(), countZeros);
        }
    }
}
