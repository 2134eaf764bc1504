/*
 * Aligns runs across raw files, either by ion mobility or by retention time, and writes each run's
 * calibration back to its peak list. Both public entry points read the parameter file, build one
 * run factory per file, derive a reduction factor from the total multiplet count, extract per-run
 * data in parallel and pass it to an aligner. The aligner returns an array indexed like the
 * factories, so result i is written to run i. Runs are opened through their factories separately
 * for counting and for writing.
 */
using System;
using System.Collections.Generic;
using BaseLibS.Util;
using DorleRaLibS.Domains.Peptides.Basic;
using DorleRaLibS.Domains.Peptides.Data;
using DorleRaLibS.Domains.Peptides.Data.PlistData;

namespace DorleRaLibS.Domains.Peptides.Matching
{
    public static class Alignment
    {
        /// <summary>
        /// Cap on the summed multiplet count before a reduction factor applies: 4,194,304 plus
        /// 1,048,576, which is 5,242,880.
        /// </summary>
        private const long maxCount = (1 << 22) + (1 << 20);

        private static List<RunFactoryBase> GetRunFactories(DorleRaParams mqpar, int numRawFiles)
        {
            var result = new List<RunFactoryBase>();
            for (int i = 0; i < numRawFiles; i++)
            {
                // One factory per file index, built from that file's group run type and raw path,
                // so list order matches file order.
                result.Add(RunUtil.GetFactory(mqpar.GetGroupParamsForFile(i).lcmsRunType, mqpar.RawFilePath(i)));
            }
            return result;
        }

        public static void IonMobilityAlign(string mqparFile, int nThreads)
        {
            var mqpar = DorleRaParams.Read(mqparFile);
            var rawFilePaths = mqpar.FilePaths;
            var runFactories = GetRunFactories(mqpar, rawFilePaths.Length);
            double timeWindow = mqpar.alignmentTimeWindow;
            double ionMobilityWindow = mqpar.alignmentIonMobilityWindow;
            var dataExtractor = new DataExtractor(true, GetNReduce(runFactories));
            // This path uses doubleGridCalibration false, while RtAlign passes true.
            Aligner aligner = new IonMobilityAligner(timeWindow, ionMobilityWindow, nThreads, doubleGridCalibration: false);
            var results = AlignImpl(nThreads, runFactories, dataExtractor, aligner);
            WriteAligmnentResults(results, runFactories, (pl, result) =>
            {
                // Stores the uncalibrated and calibrated ion mobility pairs on the peak list, then
                // persists them.
                pl.SetIonMobilityCalibration(result.uncalibratedValues, result.calibratedValues);
                pl.WriteMzIonMobilityCalibration();
            });
        }

        public static void RtAlign(string mqparFile, int nThreads)
        {
            var mqpar = DorleRaParams.Read(mqparFile);
            var rawFilePaths = mqpar.FilePaths;
            var runFactories = GetRunFactories(mqpar, rawFilePaths.Length);
            double timeWindow = mqpar.alignmentTimeWindow;
            double ionMobilityWindow = mqpar.alignmentIonMobilityWindow;
            var dataExtractor = new DataExtractor(false, GetNReduce(runFactories));
            Aligner aligner = new RetentionTimeAligner(timeWindow, ionMobilityWindow, nThreads, doubleGridCalibration: true);
            var results = AlignImpl(nThreads, runFactories, dataExtractor, aligner);
            WriteAligmnentResults(results, runFactories, (pl, result) =>
            {
                // Only the calibrated values are stored for retention time.
                pl.SetCalibratedRt(result.calibratedValues);
                pl.WriteMzrtInfo();
            });
        }

        private static void WriteAligmnentResults(AlignmentResult[] results, List<RunFactoryBase> runFactories, Action<GenericPeakListLayerData, AlignmentResult> writeResult)
        {
            // Reads results[i] for each factory, so results must be at least as long as
            // runFactories and in the same order.
            for (int i = 0; i < runFactories.Count; i++)
            {
                var run = runFactories[i].CreateRun();
                var runLayer = run.GetPosLayerGeneric();
                var pl = runLayer.GenericPeakListLayer;
                writeResult(pl, results[i]);
                // Each layer is disposed before the next run is opened.
                runLayer.Dispose();
            }
        }

        private static AlignmentResult[] AlignImpl(int nThreads, List<RunFactoryBase> runFactories, DataExtractor dataExtractor, Aligner aligner)
        {
            var data = ExtractData(runFactories, dataExtractor, nThreads);
            return aligner.Align(data);
        }

        private static int GetNReduce(List<RunFactoryBase> runFactories)
        {
            int nReduce = 1;
            int n = runFactories.Count;
            long numOfFeat = 0;
            for (int i = 0; i < n; i++)
            {
                var layer = runFactories[i].CreateRun().GetPosLayerGeneric();
                var pl = layer.GenericPeakListLayer;
                // A long total keeps sums over many large files from overflowing.
                numOfFeat += pl.MultipletCount;
                layer.Dispose();
            }

            if (numOfFeat > maxCount)
            {
                // Example: 12,000,000 multiplets gives 12,000,000 / 5,242,880 ≈ 2.29, rounded up
                // to 3. At or below the cap, nReduce stays 1.
                nReduce = (int)Math.Ceiling(numOfFeat / (double)maxCount);
            }

            return nReduce;
        }

        internal static ExtractedData[] ExtractData(IList<RunFactoryBase> runFactories, DataExtractor dataExtractor, int nThreads)
        {
            int n = runFactories.Count;
            var aligmentDatas = new ExtractedData[n];
            var dist = new ThreadDistributor(nThreads, n, i =>
            {
                // Each work item writes only its own slot i, so the threads never write to the
                // same array entry.
                aligmentDatas[i] = dataExtractor.ExtractData(runFactories[i]);
            });
            dist.Start();
            return aligmentDatas;
        }
    }
}
