/*
 * Estimates, for one run, an error rate for each between-runs match and writes them to a per-run
 * file. It returns early when the file's group uses NoMatching or MatchFrom. For every stored mass
 * list, identified or unidentified, that holds this file, it collects three features: the run's
 * calibrated time offset from the list's average time, the log summed intensity, and the
 * calibrated time. It standardizes them and turns them into local -log10 scores with Log10Pep. A
 * one-neighbour regression on those scores then predicts a value for each identified match, and
 * the values and their running averages are written sorted by multiplet index.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BaseLibS.Api;
using BaseLibS.Num;
using BaseLibS.Num.Vector;
using BaseLibS.Param;
using BaseLibS.Util;
using DorleRaLibS.Base;
using DorleRaLibS.Data;
using DorleRaLibS.Domains.Peptides.Basic;
using DorleRaLibS.Domains.Peptides.Data;
using MsLib.Util;
using NumPluginBase.Regression;
using NumPluginSvm;
using Suffix = MsLib.Util.Suffix;

namespace DorleRaLibS.Domains.Peptides.Matching
{
    public static class BetweenRunsMatchingFdr
    {
        public static void Calculate(string combinedFolder, string mqparFile, int fileIndex)
        {
            DorleRaParams param = DorleRaParams.Read(mqparFile);
            MatchType type = param.GetGroupParamsForFile(fileIndex).GetMatchType();
            if (type == MatchType.NoMatching || type == MatchType.MatchFrom) return;
            Run run = new Run(param.FilePaths[fileIndex]);
            RunLayer runLayer = run.GetPosLayer();
            // LOAD TRAINING DATA
            BinaryReader reader = FileUtils.GetBinaryReader(Path.Combine(combinedFolder, Suffix.matchesFilePos));
            // Each entry is a byte offset of one serialized MassList in the mass lists file, used
            // with Seek below.
            long[] positions = FileUtils.ReadInt64Array(reader);
            reader.Close();
            BinaryReader massListsReader =
                FileUtils.GetBinaryReader(Path.Combine(combinedFolder, Suffix.tmpMassLists));
            // LOAD DELTA-T-RT AND INTENSITIES (TRAINING)
            List<double> lnisList = new List<double>();
            List<double> dtList = new List<double>();
            List<double> tList = new List<double>();
            foreach (long position in positions)
            {
                massListsReader.BaseStream.Seek(position, SeekOrigin.Begin);
                MassList massList = new MassList(massListsReader);
                // Training uses the Fdr membership and index calls, while the scoring loop further
                // down uses ContainsFileIndex and GetIndexFromFileIndex, so the two loops can
                // visit different lists.
                if (!massList.ContainsFileIndexFdr(fileIndex)) continue;
                int multInd = massList.GetMultipletIndexFromFileIndexFdr(fileIndex);
                Multiplet mult = runLayer.PeakListLayer.GetMultiplet(multInd);
                double rt = runLayer.PeakListLayer.GetCalibratedRtFromRt(mult.RetentionTime);
                double intensity = ArrayUtils.Sum(mult.Intensities);
                double lni = Math.Log(intensity);
                double dt = rt - massList.AvCalibTime;
                // Only offsets of at least 1e-9 are kept, so the training set holds only lists
                // whose time in this run lies after their average time.
                if (dt < 1e-9) continue;
                lnisList.Add(lni);
                dtList.Add(dt);
                tList.Add(rt);
            }
            // UNIDENTIFIED
            reader = FileUtils.GetBinaryReader(combinedFolder + Path.DirectorySeparatorChar + "matchesFilePosU");
            long[] positionsU = FileUtils.ReadInt64Array(reader);
            reader.Close();
            BinaryReader reader2 = FileUtils.GetBinaryReader(Path.Combine(combinedFolder, Suffix.tmpMassLists+"_unidentified"));
            foreach (long position in positionsU)
            {
                reader2.BaseStream.Seek(position, SeekOrigin.Begin);
                MassList massList = new MassList(reader2);
                if (!massList.ContainsFileIndexFdr(fileIndex)) continue;
                int multInd = massList.GetMultipletIndexFromFileIndexFdr(fileIndex);
                Multiplet mult = runLayer.PeakListLayer.GetMultiplet(multInd);
                double rt = runLayer.PeakListLayer.GetCalibratedRtFromRt(mult.RetentionTime);
                double intensity = ArrayUtils.Sum(mult.Intensities);
                double lni = Math.Log(intensity);
                double dt = rt - massList.AvCalibTime;
                if (dt < 1e-9) continue;
                lnisList.Add(lni);
                dtList.Add(dt);
                tList.Add(rt);
            }
            // These means and deviations are reused in the scoring loop, so predicted points are
            // standardized exactly like the training points.
            double tMean = ArrayUtils.MeanAndStddev(tList, out double tDev);
            double dtMean = ArrayUtils.MeanAndStddev(dtList, out double dtDev);
            double lnisMean = ArrayUtils.MeanAndStddev(lnisList, out double lnisDev);
            for (int i = 0; i < dtList.Count; i++)
            {
                dtList[i] = (dtList[i] - dtMean) / dtDev;
                lnisList[i] = (lnisList[i] - lnisMean) / lnisDev;
                tList[i] = (tList[i] - tMean) / tDev;
            }

            int n = dtList.Count;
            // Caps the per-bin sample count at the number of training points; Log10Pep gets 8
            // neighbours on each side for its density spans.
            int bin = 1500;
            if (bin > n) bin = n;
            double[] ps = Log10Pep(dtList, lnisList, tList, 8, bin);
                
            int psL = ps.Length;
            // Feature vectors are built for the first ps.Length entries, which is all of them
            // because Log10Pep returns one score per point.
            var perf = new BaseVector[psL];
            for (int i = 0; i < perf.Length; i++) perf[i] = new DoubleArrayVector(new[] {dtList[i], lnisList[i], tList[i]});
            RegressionMethod model = GetKnnRegressionModel(out Parameters parms);
            // Above 100000 points, a random subset of 100000 is drawn with fixed seed 7, so runs
            // are repeatable; the same index array subsets features and scores, keeping them
            // paired.
            if (perf.Length > 100000)
            {
                Random2 rand = new Random2(7);
                int[] subInds = ArrayUtils.SubArray(rand.NextPermutation(perf.Length), 100000);
                perf = ArrayUtils.SubArray(perf, subInds);
                ps = ArrayUtils.SubArray(ps, subInds);
            }
            RegressionModel regressionModel = model.Train(perf, ps, parms, 1);
            List<int> multiplets = new List<int>();
            List<double> qvals = new List<double>();
            foreach (var position in positions)
            {
                massListsReader.BaseStream.Seek(position, SeekOrigin.Begin);
                MassList massList = new MassList(massListsReader);
                if (!massList.ContainsFileIndex(fileIndex)) continue;
                int multInd = massList.GetMultipletIndex(massList.GetIndexFromFileIndex(fileIndex));
                Multiplet mult = runLayer.PeakListLayer.GetMultiplet(multInd);
                double rt = runLayer.PeakListLayer.GetCalibratedRtFromRt(mult.RetentionTime);
                double intensity = ArrayUtils.Sum(mult.Intensities);
                double lni = Math.Log(intensity);
                double dt = rt - massList.AvCalibTime;
                double t = rt;
                dt = (dt - dtMean) / dtDev;
                lni = (lni - lnisMean) / lnisDev;
                t = (t - tMean) / tDev;
                double logp = regressionModel.Predict(new DoubleArrayVector(new[] {dt, lni, t}));
                multiplets.Add(multInd); // WICHTIG: NICHT DIE INDEX IM TEMP FILE; SONDERN MULTIPLET-INDEX IN PEAKLISTLAYER NEHMEN
                // The model predicts -log10 values, so 10^-logp converts back, e.g. logp 2 gives
                // 0.01.
                qvals.Add(Math.Pow(10, -logp));
            }
            int[] multipletsArr = multiplets.ToArray();
            double[] qvalsArr = qvals.ToArray();
            // Running mean over values in ascending order, stored at each original position; e.g.
            // 0.01, 0.03, 0.02 gives 0.01, 0.02 (mean of 0.01, 0.02, 0.03) and 0.015.
            var newOrder = ArrayUtils.Order(qvalsArr);
            double[] cumulativeFdrData = new double[qvalsArr.Length];
            double sum = 0;
            double count = 0;
            foreach (int k in newOrder)
            {
                count++;
                sum += qvalsArr[k];
                cumulativeFdrData[k] = sum / count;
            }
            // All three arrays are permuted by the same order so each position still describes one
            // multiplet.
            newOrder = ArrayUtils.Order(multipletsArr);
            multipletsArr = ArrayUtils.SubArray(multipletsArr, newOrder);
            qvalsArr = ArrayUtils.SubArray(qvalsArr, newOrder);
            cumulativeFdrData = ArrayUtils.SubArray(cumulativeFdrData, newOrder);
            // The file holds three arrays in this order: multiplet indices, per-match values,
            // running averages.
            BinaryWriter writer = FileUtils.GetBinaryWriter(runLayer.BasePath + Suffix.mbrFdr);
            FileUtils.Write(multipletsArr, writer);
            FileUtils.Write(qvalsArr, writer);
            FileUtils.Write(cumulativeFdrData, writer);
            writer.Close();
        }
        /// <summary>
        /// With one neighbour, a prediction is the training score of the nearest standardized
        /// point.
        /// </summary>
        private static RegressionMethod GetKnnRegressionModel(out Parameters p)
        {
            RegressionMethod knnRegressionModel = new KnnRegression();
            p = knnRegressionModel.Parameters;
            p.GetParam<int>("Number of neighbours").Value = 1;
            return knnRegressionModel;
        }
        /// <summary>
        /// Builds an SVM regression with C 10 and gamma 0.1 on the kernel choice 2.
        /// </summary>
        private static RegressionMethod GetSvmRegressionModel(out Parameters p)
        {
            RegressionMethod svmModel = new SvmRegression();
            p = svmModel.Parameters;
            p.GetParam<double>("C").Value = 10;
            ParameterWithSubParams<int> p2 = p.GetParamWithSubParams<int>("Kernel");
            p2.Value = 2; // RBF-Kernel
            p2.GetSubParameters().GetParam<double>("Gamma").Value = 0.1;
            return svmModel;
        }
        // -log10 for each dt, lni and t
        // returns log10pep
        private static double[] Log10Pep(IList<double> dts, IList<double> lnis, IList<double> ts, int bin, int binSize) // bin-how many sample before and after for density computation, binSize = how many samples per bin
        {
            int n = dts.Count;
            int[] tOrder = ArrayUtils.Order(ts);
            int[] lniOrder = ArrayUtils.Order(lnis);
            List<double>[] logPs = new List<double>[n];
            for (int i = 0; i < n; i++) logPs[i] = new List<double>();
            // Window width in rank units and step; e.g. n 10000 and binSize 1500 give 3872 points
            // per window and a step of 387, while n 1500 gives one window covering everything.
            int numBins = Math.Max((int)Math.Sqrt(n * binSize), 1);
            int lag = Math.Max(numBins / 10, 1);
            for (int t = 0; t < n; t += lag)
            {
                // Clamps the last window to the end of the ranking; the break conditions below
                // stop the loop after that window.
                if (t > n - numBins) t = n - numBins;
                double refT0 = ts[tOrder[t]];
                double refT1 = ts[tOrder[t + numBins - 1]];
                // True when the window's centre rank lies in the lower half of the time ranking;
                // it picks which end of the sorted offsets sets the reference density.
                bool isLeftT = t + numBins / 2 < tOrder.Length / 2;
                for (int lni = 0; lni < n; lni += lag)
                {
                    if (lni > n - numBins) lni = n - numBins;
                    double refLni0 = lnis[lniOrder[lni]];
                    double refLni1 = lnis[lniOrder[lni + numBins - 1]];
                    List<int> indices = new List<int>();
                    for (int i = 0; i < n; i++)
                    {
                        double curT = ts[i];
                        double curLni = lnis[i];
                        if (curT >= refT0 && curT <= refT1 && curLni >= refLni0 && curLni <= refLni1)
                            indices.Add(i);
                    }

                    // Windows with fewer than binSize/2.5 points add nothing for their points.
                    if (indices.Count >= binSize / 2.5)
                    {
                        double[] dtSub = ArrayUtils.SubArray(dts, indices);
                        var order = ArrayUtils.Order(dtSub);
                        dtSub = ArrayUtils.SubArray(dtSub, order);
                        double[] logPBin = new double[dtSub.Length];
                        double slope;
                        // The reference slope is points per unit offset over up to 2*bin+1 of the
                        // largest offsets for early windows and the smallest for late ones.
                        if (isLeftT)
                        {
                            int lowIndex = Math.Max(0, logPBin.Length - 1 - 2 * bin);
                            int highIndex = logPBin.Length - 1;
                            slope = (highIndex - lowIndex) / (dtSub[highIndex] - dtSub[lowIndex]);
                        }
                        else
                        {
                            int lowIndex = 0;
                            int highIndex = Math.Min(logPBin.Length - 1, 2 * bin);
                            slope = (highIndex - lowIndex) / (dtSub[highIndex] - dtSub[lowIndex]);
                        }

                        for (int j = 0; j < logPBin.Length; j++)
                        {
                            int lowIndex = Math.Max(0, j - bin);
                            int highIndex = Math.Min(logPBin.Length - 1, j + bin);
                            // Takes -log10 of reference density over local density, where local
                            // density is points per unit offset across up to bin neighbours on
                            // each side; denser than the reference gives a positive score.
                            logPBin[j] = -Math.Log10(slope / (highIndex - lowIndex) *
                                                     (dtSub[highIndex] - dtSub[lowIndex]));
                        }
                        double[] logPBin2 = new double[dtSub.Length];
                        // order maps sorted positions back to positions in indices, so each score
                        // lands on its own point.
                        for (int i = 0; i < dtSub.Length; i++)
                            logPBin2[order[i]] = logPBin[i];
                        for (int i = 0; i < logPBin2.Length; i++)
                            logPs[indices[i]].Add(logPBin2[i]);
                    }

                    if (lni == n - numBins) break;
                }

                if (t == n - numBins) break;
            }

            double[] logPsRet = new double[n];
            for (int i = 0; i < n; i++)
            {
                // Each point takes the median of every window score it got, floored at 0;
                // non-finite medians become 1.
                logPsRet[i] = Math.Max(ArrayUtils.Median(logPs[i]), 0);
                if (double.IsNaN(logPsRet[i]) || double.IsInfinity(logPsRet[i])) logPsRet[i] = 1;
            }

            return logPsRet;
        }
    }
}
