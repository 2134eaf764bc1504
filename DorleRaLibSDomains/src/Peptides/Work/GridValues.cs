/*
 * Computes a matrix of intensity values on a regular grid for one raw file and passes it between
 * steps through a temporary binary file. The constructor fixes every grid and layer setting and a
 * temp path; GetArguments passes them as 23 values to Calculation, which parses them back by
 * position and calls GetValuesOnGrid. That method picks a raw-data layer for the requested view,
 * samples it through MsUtil.GetValuesOnGrid and writes the result with WriteMatrix. GetValues then
 * reads the file back and TryClose deletes it, so the calculation must finish before GetValues is
 * called.
 */
using System;
using System.IO;
using BaseLibS.Ms;
using BaseLibS.Util;
using DorleRaLibS.Data;
using DorleRaLibS.Domains.Peptides.Data;
using MsLib.Raw;
using Utils;
using Utils.Util;

namespace DorleRaLibS.Domains.Peptides.Work
{
    public class GridValues : DorleRaWorkDispatcher
    {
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
        private readonly int iresolution;
        private readonly int nresolution;
        private readonly string tmpFileName;
        private readonly bool recalMasses;
        private readonly bool recalTimes;
        private readonly bool readCentroids;
        /// <summary>
        /// imsIndMin and imsIndMax carry ion-mobility bounds; in the MsRt view, both being negative
        /// selects the plain MS1 layer instead of the TIMS window layer.
        /// </summary>
        private readonly double imsIndMin;
        private readonly double imsIndMax;
        private readonly double resolution;
        private readonly bool neucodeInSilicoLowRes;
        private readonly double neucodeResolution;
        private readonly bool neucodeResolutionInMda;
        /// <summary>
        /// Selects which of the DIA MS2 index sets is shown in the MsmsDia view.
        /// </summary>
        private readonly int diaIndex;
        /// <summary>
        /// Open only while GetValues runs; TryClose resets it to null.
        /// </summary>
        private BinaryReader reader;

        public GridValues(string rawFilePath, double minRt, double rtStep, int rtCount, double minMass, double massStep,
            int massCount, int blur, VisibleData visibleData, bool positiveMode, int iresolution,
            int nresolution, bool recalMasses, bool recalTimes, bool readCentroids, Random3 random,
            double imsIndMin, double imsIndMax, double resolution, bool neucodeInSilicoLowRes, 
            double neucodeResolution, bool neucodeResolutionInMda, bool dotNetCore, int diaIndex)
            : base(1, 1, string.Empty, BuildType.calculationType, dotNetCore, false)
        {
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
            this.iresolution = iresolution;
            this.nresolution = nresolution;
            this.recalMasses = recalMasses;
            this.recalTimes = recalTimes;
            this.readCentroids = readCentroids;
            this.imsIndMin = imsIndMin;
            this.imsIndMax = imsIndMax;
            this.resolution = resolution;
            this.neucodeInSilicoLowRes = neucodeInSilicoLowRes;
            this.neucodeResolution = neucodeResolution;
            this.neucodeResolutionInMda = neucodeResolutionInMda;
            this.diaIndex = diaIndex;
            // Builds the file name in the raw file's folder from "gval", the view name and a
            // random integer, so grids computed for the same raw file usually get distinct files.
            tmpFileName = Path.Combine(Path.GetDirectoryName(rawFilePath), "gval" + visibleData.ToString() + random.Next());
        }

        /// <summary>
        /// Leaves every field at its default, so only Calculation, which takes everything from
        /// args, is meaningful on such an instance.
        /// </summary>
        public GridValues()
            : base(1, 1, null, CalculationType.Local, false, false)
        { }

        public double[,] GetValues()
        {
            // Reads the format WriteMatrix produces: two Int32 dimensions, then the values as
            // doubles with the second index varying fastest. A 2 by 3 matrix takes an 8-byte
            // header plus 48 bytes of values.
            reader = FileUtils.GetBinaryReader(tmpFileName);
            var num1 = reader.ReadInt32();
            var num2 = reader.ReadInt32();
            var numArray = new double[num1, num2];
            for (var index1 = 0; index1 < num1; ++index1)
            {
                for (var index2 = 0; index2 < num2; ++index2)
                {
                    numArray[index1, index2] = reader.ReadDouble();
                }
            }
            // Closes the reader and deletes the temp file, so a second GetValues call on the same
            // instance has no file to open.
            TryClose();
            return numArray;
        }

        public void TryClose()
        {
            if (reader != null)
            {
                reader.Close();
                reader = null;
            }
            // A failed delete is swallowed, and the file may then stay behind in the raw file's
            // folder.
            try
            {
                File.Delete(tmpFileName);
            }
            catch (Exception) { }
        }

        public override void Calculation(string[] args, Responder responder)
        {
            // Argument positions follow GetArguments exactly, with args[12] as the temp file name,
            // and the view is recovered from its enum name with Enum.Parse. An OverflowException
            // is swallowed and Calculation returns normally, possibly without having written the
            // matrix file.
            try
            {
                GetValuesOnGrid(args[0], Parser.Double(args[1]), Parser.Double(args[2]), int.Parse(args[3]),
                    Parser.Double(args[4]), Parser.Double(args[5]), int.Parse(args[6]), int.Parse(args[7]),
                    (VisibleData)Enum.Parse(typeof(VisibleData), args[8]), bool.Parse(args[9]), int.Parse(args[10])
                    , int.Parse(args[11]), args[12], bool.Parse(args[13]), bool.Parse(args[14]), bool.Parse(args[15]),
                    Parser.Double(args[16]), Parser.Double(args[17]), Parser.Double(args[18]), bool.Parse(args[19]),
                    Parser.Double(args[20]), bool.Parse(args[21]), int.Parse(args[22]));
            }
            catch (OverflowException) { }
        }
        private static void GetValuesOnGrid(string rawFilePath, double minRt, double rtStep, int rtCount, double minMass,
            double massStep, int massCount, int blur, VisibleData visibleData, bool positiveMode, 
            int iresolution, int nresolution, string tmpFileName, bool recalMasses, bool recalTimes,
            bool readCentroids, double imsIndMin, double imsIndMax, double resolution, bool neucodeInSilicoLowRes, 
            double neucodeResolution, bool neucodeResolutionInMda, int diaIndex)
        {
            // Opens the raw file and takes the layer for the requested polarity; it is disposed
            // only after the matrix has been written.
            Run run = new Run(rawFilePath);
            var runlayer = run.GetLayer(positiveMode);
            RawLayer rawFileLayer;
            switch (visibleData)
            {
                case VisibleData.MsRt:
                    // Negative values for both mobility bounds mean no mobility window, so
                    // GetRawFileLayer picks the MS1 layer with isBoxCar false. Otherwise the
                    // bounds are rounded to integers and passed to
                    // RawLayerMs1TimsWindowSummedFrames.
                    if (imsIndMin < 0 && imsIndMax < 0)
                    {
                        rawFileLayer = GetRawFileLayer(runlayer.RawFileLayer, iresolution, nresolution, false, neucodeInSilicoLowRes, neucodeResolution, neucodeResolutionInMda);
                    }
                    else
                    {
                        // The mass range for the mobility-aware layers ends at minMass + massStep
                        // * massCount; for minMass 400, massStep 0.5 and massCount 1000 that is
                        // 400 to 900.
                        rawFileLayer = new RawLayerMs1TimsWindowSummedFrames(runlayer.RawFileLayer, (int)Math.Round(imsIndMin), (int)Math.Round(imsIndMax), resolution, minMass, minMass + massStep * massCount);
                    }
                    break;
                case VisibleData.MsIm:
                    rawFileLayer = new RawLayerMs1Im(runlayer.RawFileLayer, imsIndMin, resolution, minMass, minMass + massStep * massCount);
                    break;
                case VisibleData.MsmsIm:
                    rawFileLayer = new RawLayerMs2Im(runlayer.RawFileLayer, (int)Math.Round(imsIndMin), (int)Math.Round(imsIndMax), resolution, minMass, minMass + massStep * massCount);
                    break;
                case VisibleData.RtIm:
                    rawFileLayer = new RawLayerRtIm(runlayer.RawFileLayer, resolution, minMass, minMass + massStep * massCount, imsIndMin);
                    break;
                case VisibleData.MsmsDia:
                    // GetDiaMs2Indices returns an array of index arrays, and diaIndex selects one
                    // of them; a value outside that array raises IndexOutOfRangeException here.
                    int[][] diaCycle = runlayer.RawFileLayer.GetDiaMs2Indices();
                    rawFileLayer = new RawLayerMs2(runlayer.RawFileLayer, diaCycle[diaIndex]);
                    break;
                default:
                    // Reached only for a VisibleData value not handled above.
                    throw new Exception("Never get here.");
            }
            // Every view uses the same grid bounds and counts; only the layer differs.
            var gridValues = MsUtil.GetValuesOnGrid(rawFileLayer, runlayer.PeakListLayer, minRt,
                rtStep, rtCount, minMass, massStep, massCount, blur, recalMasses, recalTimes, readCentroids);
            WriteMatrix(tmpFileName, gridValues);
            runlayer.Dispose();
        }
        private static void WriteMatrix(string tmpFileName, double[,] x)
        {
            BinaryWriter writer = FileUtils.GetBinaryWriter(tmpFileName);
            writer.Write(x.GetLength(0));
            writer.Write(x.GetLength(1));
            for (int i = 0; i < x.GetLength(0); i++)
            {
                for (int j = 0; j < x.GetLength(1); j++)
                {
                    writer.Write(x[i, j]);
                }
            }
            writer.Close();
        }

        /// <summary>
        /// Chooses the MS1 layer. Box-car data sums consecutive SIM scans; with nresolution at most
        /// 1 the whole MS1 layer is used; otherwise iresolution, and whether the file lists more
        /// than one MS1 resolution value, decide which scans are taken. Only the isBoxCar branch
        /// and the iresolution 0 branches set Buffered.
        /// </summary>
        public static RawLayer GetRawFileLayer(RawFileLayer layer, int iresolution, int nresolution, bool isBoxCar,
          bool neucodeInSilicoLowRes, double neucodeResolution, bool neucodeResolutionInMda)
        {
            if (isBoxCar)
            {
                var rawFileLayer = new RawLayerMs1SummedScans(layer, layer.GetConsecutiveSimScans());
                rawFileLayer.Buffered = true;
                return rawFileLayer;
            }
            if (nresolution <= 1)
            {
                return new RawLayerMs1(layer);
            }
            var hasAlternativeResolution = layer.Ms1ResolutionValues.Length > 1;
            // Example: with nresolution 2, iresolution 0 and two resolution values, the scans of
            // resolution index 0 are used, or those of index 1 with the neucode resolution
            // settings when neucodeInSilicoLowRes is set. With one resolution value, the whole
            // layer gets those settings.
            if (iresolution == 0)
            {
                if (hasAlternativeResolution)
                {
                    if (neucodeInSilicoLowRes)
                    {
                        var rawFileLayer = new RawLayerMs1(layer, layer.GetMs1IndsForResolution(1), neucodeResolution, neucodeResolutionInMda);
                        rawFileLayer.Buffered = true;
                        return rawFileLayer;
                    }
                    else
                    {
                        var rawFileLayer = new RawLayerMs1(layer, layer.GetMs1IndsForResolution(0));
                        rawFileLayer.Buffered = true;
                        return rawFileLayer;
                    }
                }
                else
                {
                    var rawFileLayer = new RawLayerMs1(layer, neucodeResolution, neucodeResolutionInMda);
                    rawFileLayer.Buffered = true;
                    return rawFileLayer;
                }
            }
            // Any iresolution other than 0 takes the scans of resolution index 1 when there are
            // several resolution values, and the whole MS1 layer otherwise, both unbuffered.
            return hasAlternativeResolution ? new RawLayerMs1(layer, layer.GetMs1IndsForResolution(1)) : new RawLayerMs1(layer);
        }

        protected override object[] GetArguments(int taskIndex)
        {
            // The order and count (23 values) must match the indices parsed in Calculation;
            // doubles come back through Parser.Double and bools through bool.Parse.
            return new object[] { rawFilePath, minRt, rtStep, rtCount, minMass, massStep, massCount, blur, visibleData,
                positiveMode, iresolution, nresolution, tmpFileName, recalMasses, recalTimes, readCentroids,
                imsIndMin, imsIndMax, resolution, neucodeInSilicoLowRes , neucodeResolution, neucodeResolutionInMda,
                diaIndex};
        }
        protected override int Id => taskGridValues;
        protected override string MessagePrefix => "Calculate grid values";
    }
}
