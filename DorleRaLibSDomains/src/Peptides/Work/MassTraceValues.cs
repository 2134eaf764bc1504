/*
 * Computes a matrix of mass trace intensities from one raw file as a single dispatched task and
 * hands the result back through a temporary binary file. The constructor stores the settings and
 * picks the temp file name. GetArguments flattens them into fifteen positions, and Calculation
 * parses them back and calls GetMassTraces. GetMassTraces writes the matrix as two Int32
 * dimensions followed by the values row by row. After the task has run, the caller must call
 * GetValues exactly once; it reads the same layout and deletes the file.
 */
using DorleRaLibS.Data;
using DorleRaLibS.Domains.Peptides.Data;
using MsLib.Raw;
using System.IO;

namespace DorleRaLibS.Domains.Peptides.Work
{
    public class MassTraceValues : DorleRaWorkDispatcher
    {
        private readonly string rawFilePath;
        private readonly double minRt;
        private readonly double rtStep;
        private readonly int rtCount;
        private readonly double[] masses;
        private readonly int blur;
        private readonly VisibleData visibleData;
        private readonly bool recalTimes;
        private readonly bool positiveMode;
        private readonly bool readCentroids;
        private readonly string tmpFileName;
        private readonly double imsIndMin;
        private readonly double imsIndMax;
        private readonly double resolution;
        private int diaWindowIndex;

        public MassTraceValues(string rawFilePath, double minRt, double rtStep, int rtCount, double[] masses, int blur,
            VisibleData visibleData, bool positiveMode, bool recalTimes, bool readCentroids,
            Utils.Util.Random3 random, double imsIndMin, double imsIndMax, double resolution, int diaWindowIndex,
            bool dotNetCore)
            : base(1, 1, null, Utils.BuildType.calculationType, dotNetCore, false)
        {
            this.rawFilePath = rawFilePath;
            this.minRt = minRt;
            this.rtStep = rtStep;
            this.rtCount = rtCount;
            this.masses = masses;
            this.blur = blur;
            this.visibleData = visibleData;
            this.recalTimes = recalTimes;
            this.positiveMode = positiveMode;
            this.readCentroids = readCentroids;
            this.imsIndMin = imsIndMin;
            this.imsIndMax = imsIndMax;
            this.resolution = resolution;
            this.diaWindowIndex = diaWindowIndex;

            // The temp file sits next to the raw file, named "mtval" followed by a random integer,
            // so concurrent requests on one raw file use different names unless the random numbers
            // collide.
            tmpFileName = Path.Combine(Path.GetDirectoryName(rawFilePath), "mtval" + random.Next());
        }

        /// <summary>
        /// Leaves every field at its default and only allows Calculation, which works from args
        /// alone.
        /// </summary>
        public MassTraceValues()
            : base(1, 1, null, Utils.BuildType.calculationType, false, false)
        {
        }

        public double[,] GetValues()
        {
            var reader = BaseLibS.Util.FileUtils.GetBinaryReader(tmpFileName);
            int d1 = reader.ReadInt32();
            int d2 = reader.ReadInt32();
            double[,] result = new double[d1, d2];
            for (int i = 0; i < d1; i++)
                for (int j = 0; j < d2; j++)
                    result[i, j] = reader.ReadDouble();
            reader.Close();
            // The reader is closed first so the file is no longer held open when it is deleted; a
            // second call would find no file.
            File.Delete(tmpFileName);
            return result;
        }

        public override void Calculation(string[] args, BaseLibS.Util.Responder responder)
        {
            // Positions 1, 2, 11, 12 and 13 are parsed as doubles through Parser.Double, and
            // position 6 by enum name. Position 4 is the semicolon-joined mass list.
            GetMassTraces(args[0], BaseLibS.Util.Parser.Double(args[1]), BaseLibS.Util.Parser.Double(args[2]), int.Parse(args[3]), args[4],
                int.Parse(args[5]), (VisibleData)System.Enum.Parse(typeof(VisibleData), args[6]), bool.Parse(args[7]), bool.Parse(args[8]),
                bool.Parse(args[9]), args[10], BaseLibS.Util.Parser.Double(args[11]), BaseLibS.Util.Parser.Double(args[12]), BaseLibS.Util.Parser.Double(args[13]), 
                BaseLibS.Util.Parser.Int(args[14]));
        }

        private static void GetMassTraces(string rawFileName, double minRt, double rtStep, int rtCount, string m, int blur,
            VisibleData visibleData, bool positiveMode, bool recalTimes, bool readCentroids, string tmpFileName, double imsIndMin, double imsIndMax,
            double resolution, int diaWindowIndex)
        {
            Run run = new Run(rawFileName);
            RunLayer layer = run.GetLayer(positiveMode);
            // An empty mass string gives an empty array rather than one unparsable entry.
            string[] numbers = m.Length > 0 ? m.Split(';') : new string[0];
            double[] masses = new double[numbers.Length];
            for (int i = 0; i < masses.Length; i++)
                masses[i] = BaseLibS.Util.Parser.Double(numbers[i]);
            RawLayer data = null;

            if (visibleData == VisibleData.MsRt)
            {
                // Both bounds negative means no ion mobility window and plain MS1 data. Otherwise
                // the bounds are rounded to ints, so 12.6 becomes 13, and the first and last
                // masses bound the range, which requires at least one mass.
                if (imsIndMin < 0 && imsIndMax < 0)
                    data = new RawLayerMs1(layer.RawFileLayer);
                else
                    data = new RawLayerMs1TimsWindowSummedFrames(layer.RawFileLayer, (int)System.Math.Round(imsIndMin), (int)System.Math.Round(imsIndMax),
                        resolution, masses[0], masses[masses.Length - 1]);
            }
            else
            {
                // Any view other than MsRt reads MS2 data of the DIA window at diaWindowIndex,
                // which must be a valid index into GetDiaMs2Indices.
                var indicesArray = layer.RawFileLayer.GetDiaMs2Indices();
                data = new RawLayerMs2(layer.RawFileLayer, indicesArray[diaWindowIndex]);
            }
            var result = MsUtil.GetMassTraces(data, layer.PeakListLayer, minRt,
                rtStep, rtCount, masses, blur, visibleData, recalTimes, readCentroids);
            var writer = BaseLibS.Util.FileUtils.GetBinaryWriter(tmpFileName);
            // Dimensions are written before the values so GetValues can size the array before
            // reading.
            writer.Write(result.GetLength(0));
            writer.Write(result.GetLength(1));
            for (int i = 0; i < result.GetLength(0); i++)
                for (int j = 0; j < result.GetLength(1); j++)
                    writer.Write(result[i, j]);
            writer.Close();
            // The layer is disposed only after the file is written and closed.
            layer.Dispose();
        }

        protected override object[] GetArguments(int taskIndex)
        {
            // Doubles and the enum are converted to text by the dispatcher side; the positions
            // here must match the indices parsed in Calculation one for one.
            return new object[] { rawFilePath, minRt, rtStep, rtCount,
                            BaseLibS.Util.StringUtils.Concat(";", masses), blur, visibleData, positiveMode, recalTimes, readCentroids, 
                            tmpFileName, imsIndMin, imsIndMax, resolution, diaWindowIndex};
        }

        protected override int Id => taskMassTraces;
        protected override string MessagePrefix => "Get mass traces";
    }
}
