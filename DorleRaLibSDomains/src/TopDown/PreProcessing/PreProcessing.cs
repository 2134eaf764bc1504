/*
 * Resamples part of a raw run onto a regular grid: a retention-time window is chosen by
 * percentages, an m/z grid is built from the first spectrum, each scan in the window is
 * interpolated onto it by AddSpectrumToBins and summed into its time bin, bins are averaged by
 * scan count, and the result is written as mzXML with one scan per time bin and byte offsets in
 * the footer.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using BaseLibS.Ms;
using BaseLibS.Num;
using DorleRaLibS.Domains.TopDown.Basic;
using DorleRaLibS.Domains.TopDown.Data;
using MsLib.Raw;

namespace DorleRaLibS.Domains.TopDown.PreProcessing {
    /// <summary>
    /// This class includes functions for smoothing raw-files
    /// </summary>
    public static class PreProcessing {
        /// <summary>
        /// Averages and smoothes the raw file.
        /// <br />Writes and xml-file.
        /// </summary>
        /// <param name="fileName"></param>
        /// <param name="outFile"></param>
        /// <param name="settings"></param>
        public static void Binning(string fileName, string outFile, DorleRaTdParameters.GroupParamsTd.PreProcessingSettings settings) {
            var run = new RunTd(fileName);
            var runLayer = run.GetLayer(true);
            var rawFile = new RawLayerMs1(runLayer.RawFileLayer) {
                Buffered = true
            };
            var tInitial = rawFile.GetTime(0);
            var tFinal = rawFile.GetTime(rawFile.Count - 1);
            // Percentages are of the whole run; e.g. times 0 to 60 with 10 and 90 give a window of
            // 6 to 54.
            var tStart = tInitial + settings.StartTimePercent / 100.0 * (tFinal - tInitial);
            var tStop = tInitial + settings.StopTimePercent / 100.0 * (tFinal - tInitial);
            var timeBinSize = settings.TimeBinSize / 60.0;

            var iStart = rawFile.GetIndexFromRt(tStart);
            // A negative index is clamped to the first scan; the time checks in the loop still
            // skip scans outside the window.
            if (iStart < 0)
                iStart = 0;
            var iStop = rawFile.GetIndexFromRt(tStop);

            var s = rawFile.GetSpectrum(0, false);
            var diffs = new double[s.Masses.Length - 1];
            for (var i = 0; i < s.Masses.Length - 1; i++)
                diffs[i] = s.Masses[i + 1] - s.Masses[i];

            // The 0.2 quantile of neighbouring point spacings in the first spectrum sets the grid
            // step, so 80% of its gaps are at least one step wide; that spectrum's first and last
            // masses fix the grid range.
            var mzBinSize = diffs.Quantile(0.2);
            var mzStart = s.Masses.First();
            var mzStop = s.Masses.Last();
            var mzDiff = mzStop - mzStart;

            // e.g. range 300 to 2000 with step 0.01 gives 170001 points, both ends included.
            var mzBins = (int)(mzDiff / mzBinSize + 1);
            var mzData = new double[mzBins];
            for (var i = 0; i < mzBins; i++)
                mzData[i] = i * mzBinSize + mzStart;

            var tDiff = tStop - tStart;
            var tBins = (int)(tDiff / timeBinSize + 1);
            var intData = new double[tBins][];
            var scanNums = new int[tBins];
            for (var i = 0; i < tBins; i++)
                intData[i] = new double[mzBins];

            for (var i = iStart; i <= iStop; i++) {
                var t = rawFile.GetTime(i);
                if (t < tStart)
                    continue;
                if (t > tStop)
                    break;

                // As t lies between tStart and tStop, timeBin stays below tBins.
                var timeBin = (int)((t - tStart) / timeBinSize);
                scanNums[timeBin]++;
                var spectrum = rawFile.GetSpectrum(i, false);
                AddSpectrumToBins(spectrum, mzStart, mzStop, mzBinSize, mzData, intData[timeBin]);
            }

            // Summed bins become means; bins with one scan or none are already final.
            for (var i = 0; i < tBins; i++)
                if (scanNums[i] > 1)
                    for (var j = 0; j < mzBins; j++)
                        intData[i][j] /= scanNums[i];

            var fileStream = File.Open(outFile, FileMode.CreateNew);
            var tw = new StreamWriter(fileStream);
            var offsets = new long[tBins];
            tw.WriteLine(MzXmlWriter.XmlHeader(tStart, tStop));
            tw.Flush();
            for (var i = 0; i < tBins; i++) {
                // Flushing before reading Position makes each offset the byte where that scan's
                // line starts, which the footer index needs.
                offsets[i] = fileStream.Position;
                tw.WriteLine(MzXmlWriter.ToXmlLine(mzData, intData[i], i, tStart + i * timeBinSize, 0));
                tw.Flush();
            }

            tw.WriteLine(MzXmlWriter.XmlFooter(tBins, offsets));
            tw.Close();
            fileStream.Close();
        }

        private static void SubtractBaseline(double[] mz, double[] intens, double lowerMz, double upperMz) {
            var binSizeMz = 50.0;
            // Baseline is the minimum intensity per 50-wide m/z bin; every mz must lie between
            // lowerMz and upperMz to hit a valid bin.
            var len = (int)((upperMz - lowerMz) / binSizeMz) + 1;
            var baseline = new double[len];
            for (var i = 0; i < len; i++)
                baseline[i] = double.MaxValue;

            for (var i = 0; i < mz.Length; i++) {
                var binIndex = (int)((mz[i] - lowerMz) / binSizeMz);
                if (intens[i] < baseline[binIndex])
                    baseline[binIndex] = intens[i];
            }

            for (var i = 0; i < mz.Length; i++) {
                var relBinIndex = (mz[i] - lowerMz) / binSizeMz;
                var binIndex = (int)relBinIndex;
                // Clamping to len - 2 keeps binIndex + 1 in range and needs at least two bins;
                // e.g. lowerMz 300 and mz 375 give relBinIndex 1.5, halfway between the minima of
                // bins 1 and 2.
                if (binIndex >= len - 1)
                    binIndex = len - 2;

                var alpha = relBinIndex - binIndex;
                var a1 = baseline[binIndex] * (1 - alpha);
                var a2 = baseline[binIndex + 1] * alpha;
                var a = a1 + a2;
                intens[i] -= a;
                if (intens[i] < 0)
                    intens[i] = 0;
            }
        }

        /// <summary>
        /// Smooths each column, one m/z position across all rows, in place with Gaussian weights.
        /// </summary>
        private static void SmoothOverBin(double binSize, double[][] data, double sigma) {
            var rows = data.Length;
            if (data.Length == 0)
                return;
            var cols = data[0].Length;
            // e.g. sigma 0.3 and binSize 0.1 give binSigma 3 and weights exp(-j²/18) for offsets 0
            // to 5.
            var binSigma = (int)(sigma / binSize);
            var dws = new double[binSigma * 2];
            for (var i = 0; i < binSigma * 2; i++)
                dws[i] = Math.Exp(-i * i / (2.0 * binSigma * binSigma));
            // Each parallel iteration reads and writes only its own column, so iterations share no
            // cells.
            Parallel.For(0, cols, delegate(int i) {
                var buffer = new double[rows];
                var denominator = new double[rows];

                // Rows k and k + j add each other's value with weight dws[j] and the denominator
                // sums those weights, giving a weighted mean; offset 0 adds a row to itself twice
                // with weight 1.
                for (var j = 0; j < binSigma * 2; j++) {
                    for (var k = 0; k < rows - j; k++) {
                        denominator[k] += dws[j];
                        denominator[k + j] += dws[j];
                        buffer[k] += dws[j] * data[k + j][i];
                        buffer[k + j] += dws[j] * data[k][i];
                    }
                }

                // Writing back only after all sums keeps the smoothing based on unsmoothed values.
                for (var k = 0; k < rows; k++) {
                    data[k][i] = buffer[k] / denominator[k];
                }
            });
        }

        private static void AddSpectrumToBins(Spectrum s, double mzStart, double mzStop, double mzBinSize,
            double[] mzBins, double[] intBins) {
            var masses = s.Masses;
            var intens = s.Intensities;

            var mzDiff = mzStop - mzStart;
            // binCount is one less than the grid length, so the last grid point is not filled.
            var binCount = (int)(mzDiff / mzBinSize);
            var leftIndex = 0;
            var rightIndex = 0;
            for (var i = 0; i < binCount; i++) {
                var mzCurr = mzStart + i * mzBinSize;
                // masses must be ascending; rightIndex only moves forward, finding the first mass
                // at or above each grid point in one pass.
                while (rightIndex < masses.Length && masses[rightIndex] < mzCurr)
                    rightIndex++;

                // Grid points at or before the first mass, or past the last mass, are left
                // unchanged.
                if (rightIndex <= 0 || rightIndex >= masses.Length)
                    continue;
                leftIndex = rightIndex - 1;
                // Linear interpolation between the bracketing points; e.g. masses 100.0 and 100.1
                // with intensities 10 and 20 give 12.5 at 100.025.
                var alpha = (mzCurr - masses[leftIndex]) / (masses[rightIndex] - masses[leftIndex]);
                var intensity = (1 - alpha) * intens[leftIndex];
                intensity += alpha * intens[rightIndex];
                intBins[i] += intensity;
            }
        }
    }
}
