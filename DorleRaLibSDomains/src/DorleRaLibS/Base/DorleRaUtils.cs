/*
 * Holds shared helpers for result output and setup: column-name constants, a row setter that
 * rounds to significant digits, the merging of numbered partial output files, per-instrument
 * parameter defaults and launching or probing external processes. CollapseFiles is the main file
 * routine: it joins parts "_0" to "_(nfiles-1)" of a text table and its binary companion, shifts
 * each part's stored record positions so they point into the joined binary file, and starts a new
 * numbered text file when the text would grow past a size cap. The private helpers Delete000Files,
 * GetNextFilename, ReadFilePos, AppendBin and the public Append exist to serve that routine.
 */
using BaseLibS.Num;
using BaseLibS.Param;
using BaseLibS.Table;
using BaseLibS.Util;
using System;
using System.IO;
using BaseLibS.Ms;
using MsLib.Instrument;

namespace DorleRaLibS.Base {
	public static partial class DorleRaUtils {
		/// <summary>
		/// Column headers shared by the writers of result tables, so every table spells these
		/// columns the same way.
		/// </summary>
		public const string msmsIds = "MS/MS IDs";
		public const string rawFile = "Raw file";
		public const string scanIndex = "Scan index";
		public const string scanNumber = "Scan number";
		public const int ratioSigDigits = 5;
		public const string retentionTime = "Retention time";
		public const string repIntens = "Reporter intensity";
		public const string repIntensCorreted = "Reporter intensity corrected";
		public const string repIntensCount = "Reporter intensity count";
		public const string repMassDev = "Reporter mass deviation [mDa]";

		/// <summary>
		/// Help text for intensity columns; it is plain text with no formatting.
		/// </summary>
		public const string descIntensity = "Summed up eXtracted Ion Current (XIC) of all isotopic clusters " +
			"associated with the identified AA sequence. In case of a labeled experiment this is the total intensity of all the " +
			"isotopic patterns in the label cluster.";

		/// <summary>
		/// Size cap for one combined text file: 50 × 1024³ bytes. Only the text output is split at
		/// this cap; the binary file is never split.
		/// </summary>
		private const long maxTxtFileSize = 53687091200L;

		/// <summary>
		/// Stores value in the named column after rounding to digits significant digits, not
		/// decimal places; for example 5 digits turns 0.000123456789 into 0.00012346.
		/// </summary>
		public static void SetDouble(DataRow2 row, string name, double value, int digits)
		{
			row[name] = NumUtils.RoundSignificantDigits(value, digits);
		}

		/// <summary>
		/// Preconditions: for each i from 0 to nfiles-1 the files txtFile_i with its txtFile_iPos
		/// and serFile_i exist, and part 0 must exist even when nfiles is 1. Every part and Pos
		/// file is consumed: parts are moved, appended or deleted. allFilePos is added to and never
		/// cleared, and its entries follow part order.
		/// </summary>
		public static void CollapseFiles(LongList<long> allFilePos, string txtFolder, 
			string serFolder, int nfiles, string txtFile, string serFile)
		{
			string bigfileTxt = Path.Combine(txtFolder, txtFile);
			string bigfileSerial = Path.Combine(serFolder, serFile);
			// Any combined files left from an earlier run are deleted first, because part 0 is
			// moved onto these names and later parts are appended to them.
			if (File.Exists(bigfileTxt))
				File.Delete(bigfileTxt);
			if (File.Exists(bigfileSerial))
				File.Delete(bigfileSerial);
			Delete000Files(txtFolder);
			// firstFileTxtLen is not fixed: it tracks the size of the text file currently being
			// filled. firstFileSerialLen tracks the total length of the combined binary file.
			long firstFileTxtLen = new FileInfo(bigfileTxt + "_0").Length;
			File.Move(bigfileTxt + "_0", bigfileTxt);
			long firstFileSerialLen = new FileInfo(bigfileSerial + "_0").Length;
			File.Move(bigfileSerial + "_0", bigfileSerial);
			string thisFileTxt = bigfileTxt + "_0";
			// Part 0's positions need no shift because its binary part becomes the start of the
			// combined binary file.
			long[] thisFilePos = ReadFilePos(thisFileTxt + "Pos");
			allFilePos.AddRange(thisFilePos);
			bool first = true;
			// Parts are always named from the unsplit name. bigfileTxt may be renamed to a
			// numbered name later in the loop, so it cannot be used to find them.
			string curFileTxt = bigfileTxt;
			for (int i = 1; i < nfiles; i++)
			{
				thisFileTxt = curFileTxt + "_" + i;
				long nextFileTxtLen = new FileInfo(thisFileTxt).Length;
				thisFilePos = ReadFilePos(thisFileTxt + "Pos");
				// The shift uses the binary length before part i is appended, and the append comes
				// later in this pass. Example: parts of 100 and 40 bytes give part 2 positions a
				// shift of 140.
				for (int j = 0; j < thisFilePos.Length; j++)
					thisFilePos[j] += firstFileSerialLen;
				allFilePos.AddRange(thisFilePos);
				// Rollover: if the current text file plus this part would pass the cap, this part
				// starts a new file instead of being appended. A single part larger than the cap
				// still becomes one file and is not split.
				if (firstFileTxtLen + nextFileTxtLen > maxTxtFileSize)
				{
					if (first)
					{
						// On the first rollover the file filled so far is renamed with "00000"
						// before the extension, so "peptides.txt" becomes "peptides00000.txt".
						// GetNextFilename then gives "peptides00001.txt" for this part, because
						// bigfileTxt still holds the plain name.
						int lastIdx = bigfileTxt.LastIndexOf('.');
						string bigfileStart = bigfileTxt.Substring(0, lastIdx);
						string bigfileEnd = bigfileTxt.Substring(lastIdx);
						File.Move(bigfileTxt, bigfileStart + "00000" + bigfileEnd);
					}
					bigfileTxt = GetNextFilename(bigfileTxt);
					File.Move(thisFileTxt, bigfileTxt);

					// Reset to zero. The line after the if/else adds this part's length, so the
					// count then equals the size of the new file.
					firstFileTxtLen = 0;
					first = false;
				}
				else
					Append(bigfileTxt, thisFileTxt);
				// The binary part is always appended whether or not the text rolled over. The
				// returned length raises the shift for the next part's positions.
				firstFileSerialLen += AppendBin(bigfileSerial, bigfileSerial + "_" + i);
				firstFileTxtLen += nextFileTxtLen;
			}
		}

		/// <summary>
		/// Deletes every file in the folder whose name has three digits right before its last dot,
		/// such as numbered splits from an earlier run ("peptides00002.txt"). Names without a dot,
		/// or with fewer than three characters before it, are skipped. The check reads only the
		/// file name pattern, so any matching file in the folder is removed.
		/// </summary>
		private static void Delete000Files(string txtFolder)
		{
			foreach(string s in Directory.GetFiles(txtFolder))
			{ 
				int idx = s.LastIndexOf('.');
				if (idx < 0)
					continue;
				if (idx < 3)
					continue;
				string sub = s.Substring(idx - 3, 3);
                if (StringUtils.AreDigits(sub))
					File.Delete(s);
			}
		}

		/// <summary>
		/// Assumes s has an extension. If the character before the dot is not a digit the name
		/// becomes number 00001. Otherwise the last five characters are read as the number and
		/// incremented with zero padding, so "x00001.txt" becomes "x00002.txt". A number above
		/// 99999 comes out wider than five digits.
		/// </summary>
		private static string GetNextFilename(string s)
		{
			int idx = s.LastIndexOf('.');
			string sStart = s.Substring(0, idx);
			string sEnd = s.Substring(idx);
			char sStartEnd = sStart[sStart.Length - 1];
			if (sStartEnd < '0' || sStartEnd > '9')
				return sStart + "00001" + sEnd;
			int iStart = int.Parse(sStart.Substring(sStart.Length - 5));
			return sStart.Substring(0, sStart.Length - 5) + StringUtils.IntToStringLeadingZeroes(iStart + 1, 5) + sEnd;
		}

		/// <summary>
		/// Reads the positions file in full and then deletes it, so each positions file can be read
		/// only once.
		/// </summary>
		private static long[] ReadFilePos(string filename)
		{
			BinaryReader binReader = FileUtils.GetBinaryReader(filename);
			long[] res = FileUtils.ReadInt64Array(binReader);
			binReader.Close();
			File.Delete(filename);
			return res;
		}

		/// <summary>
		/// Copies line by line, so the appended text ends with a line break and its line endings
		/// follow the writer's default. The small file is deleted after both streams are closed.
		/// </summary>
		public static void Append(string bigFile, string smallFile)
		{
			StreamWriter bigWriter = new StreamWriter(bigFile, true);
			StreamReader smallReader = new StreamReader(smallFile);
			string line;
			while ((line = smallReader.ReadLine()) != null)
				bigWriter.WriteLine(line);
			smallReader.Close();
			bigWriter.Close();
			File.Delete(smallFile);
		}

		/// <summary>
		/// The length is read before copying and returned so the caller can shift positions. Bytes
		/// go through a 32 KB buffer into a stream opened in append mode, which creates bigFile if
		/// it is missing. The finally block closes only the writer; the reader and the small file
		/// are handled only after a successful copy.
		/// </summary>
		private static long AppendBin(string bigFile, string smallFile)
		{
			Stream smallReader = new FileStream(smallFile, FileMode.Open, FileAccess.Read);
			long smallFileLen = smallReader.Length;
			byte[] data = new byte[0x8000];
			Stream bigWriter = new FileStream(bigFile, FileMode.Append);
			try
			{
				int numBytesRead;
				while ((numBytesRead = smallReader.Read(data, 0, data.Length)) > 0)
					bigWriter.Write(data, 0, numBytesRead);
			}
			catch (Exception)
			{
				throw;
			}
			finally
			{
				bigWriter.Close();
			}
			smallReader.Close();
			File.Delete(smallFile);
			return smallFileLen;
		}

		/// <summary>
		/// Builds one Parameters group per instrument. Defaults come from that instrument, and some
		/// also depend on msDataType. The array order is the order GetAllInstruments returns, and
		/// the loop looks the list up again by index, so both lookups must give the same order.
		/// </summary>
		public static Parameters[] CreateInstrumentSubParams(MsDataType msDataType)
		{
			const bool publicVersion = !Utils.BuildType.publicVersion;
			Parameters[] result = new Parameters[MsInstruments.GetAllInstruments(publicVersion).Length];
			for (int i = 0; i < result.Length; i++)
			{
				MsInstrument instrument = MsInstruments.GetAllInstruments(publicVersion)[i];
				// For each "... unit" choice, index 0 means ppm and index 1 means Da, chosen from
				// the instrument's ppm flag. For the enum-backed choices the string order must
				// match the enum's values, since the default index is an enum value cast to int.
				result[i] = new Parameters(new Parameter[] {
					new DoubleParam("First search peptide tolerance", instrument.PrecursorToleranceFirstSearchDefault)
					{
						Help = "This is the mass tolerance that is applied to the peptide masses during the first round Andromeda search which is used " +
							"for the mass and time dependent recalibration of the peptide masses. For 'normal' orbitrap or velos data without " +
							"any severe calibration problems 20 ppm are sufficient. In case of larger mass errors this value should be increased "+
							"appropriately."
					},
					new DoubleParam("Main search peptide tolerance", instrument.PrecursorToleranceMainSearchDefault)
					{
						Help = "The peptide mass tolerance used during the main search. This refers to mass deviations after the time and mass " +
							"dependent peptide mass calibration has been performed. 6 ppm are usually sufficient."
					},
					new SingleChoiceParam("Peptide tolerance unit"){Values = new [] {"ppm", "Da"}, Value = instrument.PrecursorToleranceUnitPpmDefault ? 0:1},
					new BoolParam("Individual peptide mass tolerance", instrument.IndividualPeptideMassTolerancesDefault)
					{
						Help = "If checked peptides will be filtered according to individual peptide mass tolerances. These individual tolerances are calculated as " +
							"described in the DorleRa paper Nat Biotechnol. 2008,26:1367-72."
					},
					new DoubleParam("Isotope match tolerance", instrument.GetIsotopeMatchTolDefault(msDataType)),
					new SingleChoiceParam("Isotope match tolerance unit"){Values = new [] {"ppm", "Da"}, Value = instrument.IsotopeMatchTolInPpmDefault ? 0:1},
					new DoubleParam("Centroid match tolerance", instrument.GetCentroidMatchTolDefault(msDataType)),
					new SingleChoiceParam("Centroid match tolerance unit"){Values = new [] {"ppm", "Da"}, Value = instrument.CentroidMatchTolInPpmDefault ? 0:1},
					new DoubleParam("Centroid half width", instrument.CentroidHalfWidthDefault),
					new SingleChoiceParam("Centroid half width unit"){Values = new [] {"ppm", "Da"}, Value = instrument.CentroidHalfWidthInPpmDefault ? 0:1},
					new DoubleParam("Time valley factor", instrument.GetValleyFactorDefault(msDataType)),
					new DoubleParam("Isotope valley factor", instrument.GetIsotopeValleyFactorDefault(msDataType)),
					new DoubleParam("Isotope time correlation", instrument.IsotopeTimeCorrelationDefault),
					new DoubleParam("Theoretical isotope correlation", instrument.TheorIsotopeCorrelationDefault),
					new SingleChoiceParam("Recalibration unit"){Values = new [] {"ppm", "Da"}, Value = instrument.RecalibrationInPpmDefault ? 0:1},
					new BoolParam("Use MS1 centroids", instrument.UseMs1CentroidsDefault),
					new BoolParam("Use MS2 centroids", instrument.UseMs2CentroidsDefault),
					new BoolParam("Intensity dependent calibration", instrument.IntensityDependentCalibrationDefault),
					new IntParam("Min. peak length", instrument.GetMinPeakLengthDefault(msDataType)) {Help = "Minimum number of MS1 scans for defining a 3D peak."},
					new IntParam("Min. DIA peak length", instrument.GetDiaMinPeakLengthDefault(msDataType))
					{
						Help = "Minimum number of MS1 or MS2 scans for defining a 3D peak in DIA data."
					},
					new IntParam("Max. charge", instrument.GetMaxChargeDefault(msDataType)) {
						Help = "The maximum peptide charge of MS features. The deisotoping algorithm will try to detect MS feature isotope patterns up to this charge "+
							"value. the minimal charge of MS features is 1."
					},
					new DoubleParam("Min score for recalibration", instrument.MinScoreForCalibrationDefault),
					new BoolParam("Cut peaks", instrument.CutPeaksDefault)
					{
						Help="If true then 3D peaks will be cut into pieces if they have significant local intensity minima as a function of retention time."
					},
					new IntParam("Gap scans", instrument.GapScansDefault),
					new BoolParam("Advanced peak splitting", instrument.GetAdvancedPeakSplittingDefault(msDataType)),
					new DoubleParam("Intensity threshold MS1", instrument.IntensityThresholdMs1Default),
					new DoubleParam("Intensity threshold MS2", instrument.IntensityThresholdMs2Default),
					new BoolParam("Check mass deficit", instrument.CheckMassDeficitDefault) {Help=""},
					new SingleChoiceParam("Intensity determination") { Values = new [] {
						"Value at maximum",
						"Total sum",
						"Sum FWHM",
						"Sum FWHM (smooth)"}, Value = (int)instrument.GetIntensityDeterminationDefault(msDataType)},
					new SingleChoiceParam("Centroid Position"){ Values = new [] {
						CentroidPosition.Center.ToString(),
						CentroidPosition.Weight.ToString(),
						CentroidPosition.Mode.ToString(),
					}, Value = (int)instrument.CentroidPosition},
					new DoubleParam("DIA initial precursor mass tolerance [ppm]", instrument.DiaInitialPrecMassTolPpmDefault),
					new DoubleParam("DIA initial fragment mass tolerance [ppm]", instrument.DiaInitialFragMassTolPpmDefault),
					new DoubleParam("DIA corr. threshold for feature clustering", instrument.DiaCorrThresholdFeatureClusteringDefault),
					new DoubleParam("DIA prec. mass tol. for feat. clustering [ppm]", instrument.DiaPrecTolPpmFeatureClusteringDefault),
					new DoubleParam("DIA frag. mass tol. for feat. clustering [ppm]", instrument.DiaFragTolPpmFeatureClusteringDefault),
					new IntParam("DIA score N", instrument.DiaScoreNDefault),
					new DoubleParam("DIA min. score", instrument.DiaMinScoreDefault),
					new SingleChoiceParam("DIA quant method", (int)instrument.DiaQuantMethodDefault) { Values = new [] {
						"Precursor",
						"Top fragments",
						"Top fragments by annotation",
						"Top fragments by annotation, imputation",
						"Top fragments by annotation, LFQ split",
						"Top fragments by annotation, LFQ split, imputation",
						"Mixed",
						"Mixed, LFQ split",
						"Mixed, LFQ split, imputation"} },
					new SingleChoiceParam("DIA feature quant method", (int)instrument.DiaFeatureQuantMethodDefault) { Values = new[] {
						"Scan",
						"Apex",
						"Sum"} },
					new IntParam("DIA top N fragments for quant", instrument.DiaTopNFragmentsForQuantDefault),
					new DoubleParam("DIA top msms intensity quantile for quant", instrument.DiaTopMsmsIntensityQuantileForQuantDefault),
					new DoubleParam("DIA min. msms intensity for quant", instrument.DiaMinMsmsIntensityForQuantDefault),
					new SingleChoiceParam("DIA precursor filter type", (int)instrument.DiaPrecursorFilterTypeDefault) { Values = new[] {
						"None",
						"Or",
						"And"} },
					new IntParam("DIA min. fragment overlap score", instrument.DiaMinFragmentOverlapScoreDefault),
					new DoubleParam("DIA min. precursor score", instrument.DiaMinPrecursorScoreDefault),
					new DoubleParam("DIA min. profile correlation", instrument.DiaMinProfileCorrelationDefault),
					new BoolParam("DIA global ML", instrument.DiaGlobalMlDefault),
					new BoolParam("DIA adaptive mass accuracy", instrument.DiaAdaptiveMassAccuracyDefault),
					new DoubleParam("DIA mass window factor", instrument.DiaMassWindowFactorDefault),
					new BoolParam("DIA background subtraction", instrument.DiaBackgroundSubtractionDefault),
					new DoubleParam("DIA background subtraction quantile", instrument.DiaBackgroundSubtractionQuantileDefault),
					new DoubleParam("DIA background subtraction factor", instrument.DiaBackgroundSubtractionFactorDefault),
					new BoolParam("DIA LFQ weighted median", instrument.DiaLfqWeightedMedianDefault),
					new DoubleParam("DIA XGBoost Base Score", instrument.DiaXgBoostBaseScoreDefault),
					new DoubleParam("DIA XGBoost Sub Sample", instrument.DiaXgBoostSubSampleDefault),
					new SingleChoiceParam("DIA XGBoost learning objective", (int)instrument.DiaXgBoostLearningObjectiveDefault) { Values = new[] {
						"Binary logistic",
						"Binary logistic raw",
						"SoftMax",
						"SoftProb"} },
					new IntParam("DIA XGBoost Min child weight", instrument.DiaXgBoostMinChildWeightDefault),
					new IntParam("DIA XGBoost Maximum Tree Depth", instrument.DiaXgBoostMaximumTreeDepthDefault),
					new IntParam("DIA XGBoost Estimators", instrument.DiaXgBoostEstimatorsDefault),
					new DoubleParam("DIA XGBoost Gamma", instrument.DiaXgBoostGammaDefault),
					new IntParam("DIA XGBoost Max Delta Step", instrument.DiaXgBoostMaxDeltastepDefault),
					new BoolParam("DIA no ML", false),
					new BoolParam("DIA RT prediction", false){Visible = !Utils.BuildType.publicVersion},
					new BoolParam("DIA RT prediction second round", false){Visible = !Utils.BuildType.publicVersion},
					new BoolParam("DIA permute RT", false){Visible = !Utils.BuildType.publicVersion},
					new BoolParam("DIA permute CCS", false){Visible = !Utils.BuildType.publicVersion}
					});
			}
			// The array has no null entries; every slot is filled in the loop.
			return result;
		}

		/// <summary>
		/// Starts the server and returns at once, without waiting or keeping the process handle.
		/// Off Unix the executable is started by its bare name, so where it is found depends on how
		/// the process is launched, not on the full path computed for the Unix case.
		/// </summary>
		public static void StartServerProcess(int portNumber, bool hasShell)
		{
			// The port number is the server's only command-line argument. Under mono the server runs
			// through mono, from the program's folder.
			bool onMono = Environment.OSVersion.Platform == PlatformID.Unix;
			string server = Path.Combine(Path.GetDirectoryName(typeof(DorleRaUtils).Assembly.Location), "DorleRaServer.exe");
			var startInfo = new System.Diagnostics.ProcessStartInfo(onMono ? "mono" : "DorleRaServer.exe", (onMono ? "\"" + server + "\" " : "") + portNumber) {
				WindowStyle = hasShell ? System.Diagnostics.ProcessWindowStyle.Normal : System.Diagnostics.ProcessWindowStyle.Hidden};
			var newProcess = new System.Diagnostics.Process()
			{
				StartInfo = startInfo
			};
			// These properties are set after startInfo is given to the process, which still works
			// because the process holds the same object and reads it only at Start. With a shell
			// the process gets a normal window; without one it gets none.
			startInfo.CreateNoWindow = !hasShell;
			startInfo.UseShellExecute = hasShell;
			newProcess.Start();
		}

		/// <summary>
		/// Message shown to the user when the runtime check below fails.
		/// </summary>
		public static string GetDotNetCoreMessage()
		{
			return ".NET Core 2.1 needs to be installed. Please visit https://dotnet.microsoft.com/download/dotnet-core/2.1";
		}

		/// <summary>
		/// Runs "dotnet --info" and reports whether any output line, once trimmed, starts with
		/// "2.1". Any exception, such as the command not being found, counts as not installed.
		/// </summary>
		public static bool DotNetCore21Installed()
		{
			try
			{
				var startInfo = new System.Diagnostics.ProcessStartInfo("dotnet", "--info");
				// Passes this process's id to the child as the PPID environment variable.
				startInfo.EnvironmentVariables["PPID"] = System.Diagnostics.Process.GetCurrentProcess().Id.ToString();
				startInfo.WindowStyle = System.Diagnostics.ProcessWindowStyle.Hidden;
				startInfo.CreateNoWindow = true;
				startInfo.UseShellExecute = false;
				startInfo.RedirectStandardError = true;
				startInfo.RedirectStandardOutput = true;

				var newProcess = new System.Diagnostics.Process()
				{
					StartInfo = startInfo
				};
				newProcess.Start();
				// Standard error is read in the background while standard output is read to the
				// end. That way neither pipe can fill up and block the child before it exits.
				newProcess.BeginErrorReadLine();
				var output = newProcess.StandardOutput.ReadToEnd();
				newProcess.WaitForExit();
				int exitCode = newProcess.ExitCode;
				// A non-zero exit counts as not installed, whatever the output.
				if (exitCode != 0)
					return false;
				newProcess.Close();
				// Splits on the platform's newline and drops empty lines, so blank lines cannot
				// match.
				var lines = output.Split(new[] { System.Environment.NewLine }, StringSplitOptions.RemoveEmptyEntries);
				foreach (var line in lines)
					if (line.Trim().StartsWith("2.1"))
						return true;
				return false;
			}
			catch (Exception)
			{
				return false;
			}
		}

		public static bool XgboostDllRunsFine()
		{
			return true;
		}

		/// <summary>
		/// Message shown to the user when the native XGBoost library cannot be used.
		/// </summary>
		public static string GetXgboostMessage()
		{
			return "Visual C++ Redistributable needs to be installed. Please visit https://support.microsoft.com/en-us/help/2977003/the-latest-supported-visual-c-downloads and install vc_redist.x64.exe";
		}
	}
}
