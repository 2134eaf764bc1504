/*
 * Computes a grid of intensity values over retention time and mass for one ion mode layer of a raw
 * file, as a queued thread task. The caller creates the worker with the grid parameters and runs
 * it; only then may it call GetValues. The task writes the grid to a temporary binary file beside
 * the raw file, and GetValues reads it back and deletes it. GetArguments and Calculation pass the
 * parameters as an ordered list, so both must keep the same order.
 */
using System;
using System.IO;
using BaseLibS.Util;
using DorleRaLibS.Data;
using DorleRaLibS.Domains.Metabolites.Data;
using Utils.Util;

namespace DorleRaLibS.Domains.Metabolites.Work {
    public class GridValuesM : DorleRaMWorkDispatcher {
        private readonly string rawFilePath;
        private readonly double minRt;
        private readonly double rtStep;
        private readonly int rtCount;
        private readonly double minMass;
        private readonly double massStep;
        private readonly int massCount;
        private readonly int blur;
        private readonly VisibleData visibleData;
        private readonly bool positiveMode;
        private readonly string tmpFileName;
        private readonly bool recalMasses;
        private readonly bool recalTimes;
        private readonly bool readCentroids;
        private readonly double imsIndMin;
        private readonly double imsIndMax;
        private readonly double resolution;

        protected override int Id => 9;

        protected override string MessagePrefix => "Calculate grid values";

        public GridValuesM(string rawFilePath, double minRt, double rtStep, int rtCount, double minMass, double massStep, int massCount, int blur, VisibleData visibleData, bool positiveMode, bool recalMasses, bool recalTimes, bool readCentroids, Random3 random, int fileIndex, double imsIndMin, double imsIndMax, double resolution, bool dotNetCore) : base(1, 1, null, CalculationType.Thread, dotNetCore, false) {
            this.rawFilePath = rawFilePath;
            this.minRt = minRt;
            this.rtStep = rtStep;
            this.rtCount = rtCount;
            this.minMass = minMass;
            this.massStep = massStep;
            this.massCount = massCount;
            this.blur = blur;
            this.visibleData = visibleData;
            this.positiveMode = positiveMode;
            this.recalMasses = recalMasses;
            this.recalTimes = recalTimes;
            this.readCentroids = readCentroids;
            this.imsIndMin = imsIndMin;
            this.imsIndMax = imsIndMax;
            this.resolution = resolution;
            // The name joins the file index with a random number, so grids of several files or
            // calls in one folder get separate files.
            this.tmpFileName = Path.Combine(Path.GetDirectoryName(rawFilePath), "gval" + fileIndex + random.Next());
        }

        /// <summary>
        /// GetWorker uses this form to rebuild the task from Id 9; the fields stay unset, and
        /// Calculation takes everything from its argument strings.
        /// </summary>
        public GridValuesM() : base(1, 1, null, CalculationType.Thread, false, false) {}

        public double[,] GetValues() {
            BinaryReader reader = FileUtils.GetBinaryReader(tmpFileName);
            // The file starts with the two grid dimensions as Int32 values, followed by the
            // doubles row by row, in the order GetValuesOnGrid writes them.
            int n = reader.ReadInt32();
            int m = reader.ReadInt32();
            double[,] ret = new double[n, m];
            for (int i = 0; i < n; i++) {
                for (int j = 0; j < m; j++) {
                    ret[i, j] = reader.ReadDouble();
                }
            }
            reader.Close();
            // A failed delete is ignored and the file stays in place, but the values are still
            // returned.
            try {
                File.Delete(tmpFileName);
            } catch (Exception) { }
            return ret;
        }

        public override void Calculation(string[] args, Responder responder) {
            // The indices follow GetArguments: 0 is the raw file, 1 to 3 the time axis, 4 to 6 the
            // mass axis, 7 the blur, 8 the VisibleData name and 9 the ion mode. 10 is the
            // temporary file, 11 to 13 are the recalibration and centroid flags, and 14 to 16 the
            // mobility window and resolution.
            GetValuesOnGrid(args[0], Parser.Double(args[1]), Parser.Double(args[2]), Int32.Parse(args[3]), Parser.Double(args[4]), Parser.Double(args[5]), Int32.Parse(args[6]), Int32.Parse(args[7]), 
                (VisibleData)Enum.Parse(typeof(VisibleData), args[8]), Boolean.Parse(args[9]), args[10], Boolean.Parse(args[11]), Boolean.Parse(args[12]), Boolean.Parse(args[13]), Parser.Double(args[14]), Parser.Double(args[15]), 
                Parser.Double(args[16]));
        }

        private static void GetValuesOnGrid(string rawFilePath, double minRt, double rtStep, int rtCount, double minMass, double massStep, int massCount, int blur, VisibleData visibleData, bool positiveMode, string tmpFileName, bool recalMasses, bool recalTimes, bool readCentroids, double imsIndMin, double imsIndMax, double resolution) {
            RunM run = new RunM(rawFilePath);
            RunLayerM layer = run.GetLayer(positiveMode);
            MsLib.Raw.RawLayer raw;
            // MsRt reads MS1 data; any other VisibleData reads MS2.
            if (visibleData == VisibleData.MsRt) {
                // When both mobility indices are negative there is no window, so plain MS1 data is
                // used. Otherwise frames in the rounded index window are summed over the grid's
                // mass range; minMass 100 with 5000 steps of 0.01 gives 100 to 150.
                if (imsIndMin < 0 && imsIndMax < 0) {
                    raw = new MsLib.Raw.RawLayerMs1(layer.RawFileLayer);
                } else {
                    raw = new MsLib.Raw.RawLayerMs1TimsWindowSummedFrames(layer.RawFileLayer, (int)Math.Round(imsIndMin), (int)Math.Round(imsIndMax), resolution, minMass, minMass + massStep * massCount);
                }
            } else {
                raw = new MsLib.Raw.RawLayerMs2(layer.RawFileLayer, null);
            }
            double[,] vals = MsUtil.GetValuesOnGrid(raw, layer.PeakListLayer, minRt, rtStep, rtCount, minMass, massStep, massCount, blur, recalMasses, recalTimes, readCentroids);
            BinaryWriter writer = FileUtils.GetBinaryWriter(tmpFileName);
            writer.Write(vals.GetLength(0));
            writer.Write(vals.GetLength(1));
            for (int i = 0; i < vals.GetLength(0); i++) {
                for (int j = 0; j < vals.GetLength(1); j++) {
                    writer.Write(vals[i, j]);
                }
            }
            writer.Close();
            // The grid has already been written out, so the layer can be released here.
            layer.Dispose();
        }

        protected override object[] GetArguments(int taskIndex) {
            return new object[] { rawFilePath, minRt, rtStep, rtCount, minMass, massStep, massCount, blur, visibleData, positiveMode, tmpFileName, recalMasses, recalTimes, readCentroids, imsIndMin, imsIndMax, resolution };
        }
    }
}
