/*
 * Extracts intensity traces over retention time for a list of masses from one ion mode layer of a
 * raw file, as a queued local task. The task writes a two-dimensional array to a temporary file
 * beside the raw file. After the task has run, the caller reads and deletes that file with
 * GetValues. The masses travel between processes as one semicolon-joined string, and all other
 * parameters as an ordered argument list.
 */
using System;
using System.IO;
using BaseLibS.Num;
using BaseLibS.Param;
using BaseLibS.Util;
using DorleRaLibS.Data;
using DorleRaLibS.Domains.Metabolites.Data;
using MsLib.Raw;
using QueueingSystem;
using Utils.Util;

// ReSharper disable CoVariantArrayConversion
namespace DorleRaLibS.Domains.Metabolites.Work
{
    public class MassTraceValuesM : DorleRaMWorkDispatcher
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

		public MassTraceValuesM(string rawFilePath, double minRt, double rtStep, int rtCount, double[] masses, int blur,
			VisibleData visibleData, bool positiveMode, bool recalTimes, bool readCentroids, Random3 random, double imsIndMin, double imsIndMax, double resolution, bool dotNetCore)
			: base(1, 1, null, CalculationType.Local, dotNetCore, false)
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
			// A random number in the name keeps separate trace files in one folder apart.
			tmpFileName = Path.Combine(Path.GetDirectoryName(rawFilePath), "mtval" + random.Next());
		}

		/// <summary>
		/// GetWorker uses this form for Id 11; the fields stay unset, and Calculation works from
		/// its argument strings alone.
		/// </summary>
		public MassTraceValuesM()
			: base(1, 1, null, CalculationType.Local, false, false)
		{
		}

		public double[,] GetValues()
		{
			BinaryReader reader = FileUtils.GetBinaryReader(tmpFileName);
			// The layout is two Int32 dimensions followed by the doubles row by row, matching what
			// GetMassTraces writes.
			int length1 = reader.ReadInt32(), length2 = reader.ReadInt32();
			double[,] values = new double[length1, length2];
			for (int i = 0; i < length1; i++)
				for (int j = 0; j < length2; j++)
					values[i, j] = reader.ReadDouble();
			reader.Close();
			// The delete is not wrapped here, so a failed delete throws to the caller after the
			// values have been read.
			File.Delete(tmpFileName);
			return values;
		}

		public override void Calculation(string[] args, Responder responder)
		{
			GetMassTraces(args[0], Parser.Double(args[1]), Parser.Double(args[2]), int.Parse(args[3]), args[4], int.Parse(args[5]), (VisibleData) Enum.Parse(typeof(VisibleData), args[6]), bool.Parse(args[7]), bool.Parse(args[8]), bool.Parse(args[9]), args[10], Parser.Double(args[11]), Parser.Double(args[12]), Parser.Double(args[13]));
		}

		private static void GetMassTraces(string rawFileName, double minRt, double rtStep, int rtCount, string m, int blur, VisibleData visibleData, bool positiveMode, bool recalTimes, bool readCentroids, string tmpFileName, double imsIndMin, double imsIndMax, double resolution)
		{
			// An empty string gives zero masses rather than the single empty entry that Split
			// would return.
			string[] mStrings = m.Length > 0 ? m.Split(';') : new string[0];
			double[] masses = new double[mStrings.Length];
			for (int i = 0; i < masses.Length; i++)
				masses[i] = Parser.Double(mStrings[i]);
			RunLayerM runLayer = new RunM(rawFileName).GetLayer(positiveMode);
            // MsRt with both mobility indices negative reads plain MS1 data. With a window, it
            // reads summed MS1 frames limited to the first and last entries of masses. Any other
            // VisibleData reads MS2.
            MsLib.Raw.RawLayer rawFileLayer = visibleData == VisibleData.MsRt ? (imsIndMin < 0 && imsIndMax < 0 ? (MsLib.Raw.RawLayer)new RawLayerMs1(runLayer.RawFileLayer) : new MsLib.Raw.RawLayerMs1TimsWindowSummedFrames(runLayer.RawFileLayer, (int) Math.Round(imsIndMin), (int) Math.Round(imsIndMax), resolution, masses[0], masses[masses.Length - 1])) : (MsLib.Raw.RawLayer)new RawLayerMs2(runLayer.RawFileLayer, null);
            double[,] values = MsUtil.GetMassTraces(rawFileLayer, runLayer.PeakListLayer, minRt, rtStep, rtCount, masses, blur, visibleData, recalTimes, readCentroids);
			BinaryWriter writer = FileUtils.GetBinaryWriter(tmpFileName);
			writer.Write(values.GetLength(0));
			writer.Write(values.GetLength(1));
			for (int i = 0; i < values.GetLength(0); i++)
				for (int j = 0; j < values.GetLength(1); j++)
					writer.Write(values[i, j]);
			writer.Close();
			runLayer.Dispose();
		}

		protected override object[] GetArguments(int taskIndex)
		{
			// The masses are joined with ';' here and split again in GetMassTraces; every position
			// in this list must match the index that Calculation reads it from.
			return new object[]{rawFilePath, minRt, rtStep, rtCount, StringUtils.Concat(";", masses), blur, visibleData, positiveMode, recalTimes, readCentroids, tmpFileName, imsIndMin, imsIndMax, resolution};
		}

		protected override int Id
		{
			get { return 11; }
		}

		protected override string MessagePrefix
		{
			get { return "Get mass traces"; }
		}
	}
}
