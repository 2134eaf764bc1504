/*
 * Turns Andromeda result files into per-raw-file identification files, then merges their numbered
 * partial outputs and also writes mass-error lists for recalibration. PrepareReverse stores one
 * decoy flag per protein in tmpIsDecoy under the combined folder, and
 * FinishSearchEngineResultsNormal reads those flags back, so it must run after PrepareReverse. The
 * read tasks split the result-file bins across workers by a stride equal to the raw-file count.
 * The finish methods expect numbered partial files at a path derived from the raw file. They merge
 * them in index order, delete each part once read and write the combined result without the
 * number. ReadResultsForCalibration is independent of the rest: it parses every result file itself
 * and writes a recalibration table per raw file.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using BaseLibS.Mol;
using BaseLibS.Num;
using BaseLibS.Ms;
using BaseLibS.Ms.Data;
using BaseLibS.Ms.Data.Protein;
using BaseLibS.Util;
using DorleRaLibS.Data;
using DorleRaLibS.Domains.Peptides.Basic;
using DorleRaLibS.Domains.Peptides.Cross;
using MsLib.Search;
using MsLib.Util;
using Parser = BaseLibS.Util.Parser;

namespace DorleRaLibS.Domains.Peptides.Search {
	public static class ReadAndromedaResults {
		/// <summary>
		/// nres is the number of bins ArrayUtils.Split yields, the same count the read task strides
		/// over, so the merge looks for partial files _0 to _nres-1. Each query type is merged on
		/// its own, and a non-empty writePeptidesForSpectrumFile switches to the variant that also
		/// exports peptides for selected spectra.
		/// </summary>
		public static void FinishSearchEngineResultsNormal(string mqparFile, string combinedFolder, int index) {
			DorleRaParams mqpar = DorleRaParams.Read(mqparFile);
			string path0 = Path.Combine(combinedFolder, "andromeda");
			string[] resFiles = AndromedaAnalysis.GetResFiles(path0).ToArray();
			string[][] resFilesBins = ArrayUtils.Split(resFiles, ResParser.nsplit);
			int nres = resFilesBins.Length;
			string rawFile = mqpar.FilePaths[index];
			bool[] isDecoy = ReadIsDecoy(combinedFolder);
			string writePeptidesForSpectrumFile = mqpar.writePeptidesForSpectrumFile;
			if (string.IsNullOrEmpty(writePeptidesForSpectrumFile)) {
				CollectFiles(rawFile, QueryType.Multiplet, nres, isDecoy);
				CollectFiles(rawFile, QueryType.Isotope, nres, isDecoy);
				CollectFiles(rawFile, QueryType.Peak, nres, isDecoy);
			} else {
				CollectFiles_WriteFilteredPeptides(rawFile, QueryType.Multiplet, nres, isDecoy, writePeptidesForSpectrumFile, combinedFolder);
				CollectFiles_WriteFilteredPeptides(rawFile, QueryType.Isotope, nres, isDecoy, writePeptidesForSpectrumFile, combinedFolder);
				CollectFiles_WriteFilteredPeptides(rawFile, QueryType.Peak, nres, isDecoy, writePeptidesForSpectrumFile, combinedFolder);
			}

		}

		/// <summary>
		/// Reads the layout PrepareReverse writes: an Int64 count, then one Boolean per protein, so
		/// array position equals protein index in the ProteinSet.
		/// </summary>
		private static bool[] ReadIsDecoy(string combinedFolder)
		{
			BinaryReader r = FileUtils.GetBinaryReader(Path.Combine(combinedFolder, "tmpIsDecoy"));
			long n = r.ReadInt64();
			bool[] isDecoy = new bool[n];
			for (long i = 0; i < n; i++)
			{
				isDecoy[i] = r.ReadBoolean();
			}
			r.Close();
			return isDecoy;
		}

		/// <summary>
		/// Here the bin count is the raw number of second-peptide entries, not the number of split
		/// bins.
		/// </summary>
		public static void FinishSearchEngineResultsSp(string mqparFile, string combinedFolder, int index)
		{
			DorleRaParams mqpar = DorleRaParams.Read(mqparFile);
			List<string> specSecPeps, apls;
			AndromedaAnalysis.ReadSecpepAplFiles(combinedFolder, out specSecPeps, out apls, false);
			int nres = specSecPeps.Count;
			string rawFile = mqpar.FilePaths[index];
			CollectFilesSp(rawFile, nres);
		}

		/// <summary>
		/// Part _0 becomes the accumulator and parts 1..nfiles-1 are merged into it in order. No
		/// part is checked for existence first. Resetting FilePath makes Write target the
		/// unnumbered path.
		/// </summary>
		private static void CollectFilesSp(string rawFile, int nfiles) {
			string path = MsUtil.CalcBasePathPos(rawFile);
			string targetPath = path + Suffix.idenSp;
			string idenPath = targetPath + "_" + 0;
			IdentificationsSp idenSp = new IdentificationsSp(idenPath);
			idenSp.Read();
			File.Delete(idenPath);
			for (int i = 1; i < nfiles; i++) {
				idenPath = targetPath + "_" + i;
				IdentificationsSp idenSpOther = new IdentificationsSp(idenPath);
				idenSpOther.Read();
				idenSp.Merge(idenSpOther);
				File.Delete(idenPath);
			}
			idenSp.FilePath = targetPath;
			idenSp.Write();
		}

		/// <summary>
		/// Part _0 is required and throws FileNotFoundException if absent, while higher parts are
		/// skipped when missing. Example with nfiles = 3 and suffix X: it reads X_0, X_1 and X_2,
		/// deletes them and writes X.
		/// </summary>
		private static void CollectFiles(string rawFile, QueryType type, int nfiles, bool[] isDecoy) {

			string path = MsUtil.CalcBasePathPos(rawFile);
			string targetPath = path + Suffix.Iden(type);
			string idenPath = targetPath + "_" + 0;
			if (!File.Exists(idenPath)) {
				throw new FileNotFoundException("File not found", idenPath);
			}
			Identifications iden = new Identifications(idenPath);
			iden.Read();
			File.Delete(idenPath);
			for (int i = 1; i < nfiles; i++) {
				idenPath = targetPath + "_" + i;
				if (!File.Exists(idenPath)) {
					continue;
				}
				Identifications idenOther = new Identifications(idenPath);
				idenOther.Read();
				iden.Merge(idenOther);
				File.Delete(idenPath);
			}
			// The decoy flags are applied once, to the fully merged set, so the best hit per
			// spectrum is judged over all bins together.
			iden.SetIsHighestScoringCorrect(isDecoy);
			iden.Write(targetPath);
		}

		/// <summary>
		/// Merges exactly as CollectFiles does. It then appends a tab-separated peptide table for
		/// the spectra listed in the filter file to combined/peptidesForSpectra/&lt;raw file name
		/// without extension&gt;&lt;iden suffix&gt;.
		/// </summary>
		private static void CollectFiles_WriteFilteredPeptides(string rawFile, QueryType type, int nfiles, bool[] isDecoy,
			string writePeptidesForSpectrumFile, string combinedFolder) {

			string path = MsUtil.CalcBasePathPos(rawFile);
			string targetPath = path + Suffix.Iden(type);
			string idenPath = targetPath + "_" + 0;
			if (!File.Exists(idenPath)) {
				throw new FileNotFoundException("File not found", idenPath);
			}
			Identifications iden = new Identifications(idenPath);
			iden.Read();
			File.Delete(idenPath);
			for (int i = 1; i < nfiles; i++) {
				idenPath = targetPath + "_" + i;
				if (!File.Exists(idenPath)) {
					continue;
				}
				Identifications idenOther = new Identifications(idenPath);
				idenOther.Read();
				iden.Merge(idenOther);
				File.Delete(idenPath);
			}
			iden.SetIsHighestScoringCorrect(isDecoy);
			iden.Write(targetPath);

			string resultFolder = Path.GetFileNameWithoutExtension(rawFile);
			string combinedSubFolder = Path.Combine(combinedFolder, "peptidesForSpectra");
			Directory.CreateDirectory(combinedSubFolder);
			string peptidesForSpectrumFileOut = Path.Combine(combinedSubFolder, resultFolder + Suffix.Iden(type));
			ReadSpectrumFilterInfo readPeptidesForSpectrumFile = new ReadSpectrumFilterInfo(writePeptidesForSpectrumFile);
			DataTable dt = readPeptidesForSpectrumFile.GetModellingInfo();
			// The writer opens in append mode, so each call adds another header line followed by
			// its rows.
			using (StreamWriter writer = new StreamWriter(peptidesForSpectrumFileOut, true)) {
				writer.WriteLine("RawFile\tType\tScannr\tSequence\tScore\tCharge\tFragmentation\tMassAnalyzer");

				// Single quotes are doubled to satisfy DataTable.Select expression syntax; a
				// folder named a'b becomes the literal 'a''b'.
				string query = "rawFile = '" + resultFolder.Replace("'", "''") + "'";
				DataRow[] dataRows = dt.Select(query);

				int[] scanNumbers = iden.ScanNumbers;
				foreach (DataRow drow in dataRows) {
					// Columns 1, 3 and 4 follow the column order built by ReadSpectrumFilterInfo:
					// scanNr, fragmentation and massAnalyzer.
					int k = int.Parse(drow[1].ToString());
					string frag = drow[3].ToString();
					string analyzer = drow[4].ToString();
					// Every identification index is scanned for each filter row. If a scan number
					// occurs at several indices, that scan's peptides are written once per
					// occurrence.
					for (int n = 0; n < iden.Count; n++) {
						int scanNumber = scanNumbers[n];
						if (k != scanNumber)
							continue;
						AndromedaPeptide[] peptides = iden.GetPeptidesByScanNumber(scanNumber);
						foreach (AndromedaPeptide peptide in peptides) {
							string sequence = MsUtil.GetModifiedSequence(peptide.Peptide1.Sequence, peptide.Peptide1.Modifications.GetTrueModifications());
							// Every underscore is stripped from the modified sequence before it is
							// written.
							sequence = sequence.Replace("_", "");
							string line = resultFolder + "\t" + type + "\t" + scanNumber + "\t" + sequence + "\t" + peptide.Score + "\t" + peptide.Charge + "\t" + frag + "\t" + analyzer;
							writer.WriteLine(line);
						}
					}
				}
			}
		}


		/// <summary>
		/// Handles bins index, index+F, index+2F and so on, where F is the raw-file count. For
		/// example, with 3 raw files and 7 bins, index 1 handles bins 1 and 4. One protein set is
		/// shared across those bins and disposed at the end.
		/// </summary>
		public static void ReadSearchEngineResultsNormalTask(string mqparFile, string combinedFolder, int index) {
			DorleRaParams mqpar = DorleRaParams.Read(mqparFile);
			string path0 = Path.Combine(combinedFolder, "andromeda");
			string[] resFiles = AndromedaAnalysis.GetResFiles(path0).ToArray();
			string[][] resFilesBins = ArrayUtils.Split(resFiles, ResParser.nsplit);
			int nres = resFilesBins.Length;
			ProteinSet proteinSet = mqpar.GetProteinSet();
			for (int i = index; i < nres; i += mqpar.FilePaths.Length) {
				ReadSearchEngineResultsNormal(mqpar, combinedFolder, i, proteinSet);
			}
			proteinSet.Dispose();
		}

		/// <summary>
		/// Writes the count as a long followed by one bool per protein. This is the exact layout
		/// ReadIsDecoy expects, so this must run before FinishSearchEngineResultsNormal.
		/// </summary>
		public static void PrepareReverse(string mqparFile, string combinedFolder)
		{
			DorleRaParams mqpar = DorleRaParams.Read(mqparFile);
			BinaryWriter w = FileUtils.GetBinaryWriter(Path.Combine(combinedFolder, "tmpIsDecoy"));
			ProteinSet proteinSet = mqpar.GetProteinSet();
			long proteinCounter = proteinSet.Count;
			w.Write(proteinCounter);
			for (int i = 0; i < proteinSet.Count; i++)
			{
				bool isDecoy = proteinSet.GetIsDecoy(i);
				w.Write(isDecoy);
			}
			w.Close();
			proteinSet.Dispose();
		}

		/// <summary>
		/// Uses the same stride as the normal task, but over the bins of the second-peptide result
		/// files.
		/// </summary>
		public static void ReadSearchEngineResultsSpTask(string mqparFile, string combinedFolder, int index) {
			DorleRaParams mqpar = DorleRaParams.Read(mqparFile);
			List<string> specSecPeps, apls;
			AndromedaAnalysis.ReadSecpepAplFiles(combinedFolder, out specSecPeps, out apls, false);
			string[] secPeps = SecondPeptide.ToResFiles(specSecPeps.ToArray());
			string[][] resFilesBins = ArrayUtils.Split(secPeps, ResParser.nsplit);
			int nres = resFilesBins.Length;
			ProteinSet proteinSet = mqpar.GetProteinSet();
			for (int i = index; i < nres; i += mqpar.FilePaths.Length) {
				ReadSearchEngineResultsSp(mqpar, combinedFolder, i, proteinSet);
			}
			proteinSet.Dispose();
		}

		/// <summary>
		/// The second-peptide list is re-read for each bin. The bin index goes to ResParser.ParseSp
		/// together with the full list.
		/// </summary>
		private static void ReadSearchEngineResultsSp(DorleRaParams mqpar, string combinedFolder, int index, ProteinSet proteinSet) {
			List<string> specSecPeps, apls;
			AndromedaAnalysis.ReadSecpepAplFiles(combinedFolder, out specSecPeps, out apls, false);
			string[] specSecPepsStr = SecondPeptide.ToResFiles(specSecPeps.ToArray());
			ResParser.ParseSp(mqpar.FilePaths, specSecPepsStr, mqpar.minPepLen, proteinSet, index);
		}

		/// <summary>
		/// Passes the full result-file list and the bin index on to ResParser.Parse.
		/// </summary>
		private static void ReadSearchEngineResultsNormal(DorleRaParams mqpar, string combinedFolder, int index, ProteinSet proteinSet) {
			string path0 = Path.Combine(combinedFolder, "andromeda");
			string[] resFiles = AndromedaAnalysis.GetResFiles(path0).ToArray();
			ResParser.Parse(mqpar.FilePaths, resFiles, mqpar.minPepLen, proteinSet, index);
		}

		/// <summary>
		/// Raw file i belongs to this task when i % ntasks == taskIndex. For example, with 5 files
		/// and 2 tasks, task 1 handles files 1 and 3. Each selected file gets a writer under
		/// &lt;raw path without extension&gt;/p0, keyed by base name, so two raw files with the
		/// same base name in one task make Dictionary.Add throw.
		/// </summary>
		public static void ReadResultsForCalibration(string combined, string mqparFile, int taskIndex, int ntasks) {
			DorleRaParams mqpar = DorleRaParams.Read(mqparFile);
			string[] rawFiles = mqpar.FilePaths;
			if (taskIndex >= rawFiles.Length) {
				return;
			}
			string resPath0 = Path.Combine(combined, "andromeda");
			string[] resFiles = AndromedaAnalysis.GetResFiles(resPath0).ToArray();
			Dictionary<string, StreamWriter> fnames2Writers = new Dictionary<string, StreamWriter>();
			Dictionary<string, bool> isPpm = new Dictionary<string, bool>();
			Dictionary<string, double> minScore = new Dictionary<string, double>();
			for (int i = 0; i < rawFiles.Length; i++) {
				if (i % ntasks != taskIndex) {
					continue;
				}
				string rawFilePath = rawFiles[i];
				string fname = GetBaseName(rawFilePath);
				// Assumes the raw path has an extension; with no dot, LastIndexOf returns -1 and
				// Substring throws.
				string path = rawFilePath.Substring(0, rawFilePath.LastIndexOf('.'));
				string dir = path + Path.DirectorySeparatorChar + "p0";
				GroupParams gpar = mqpar.GetGroupParamsForFile(i);
				StreamWriter completeWriter = new StreamWriter(Path.Combine(dir, Suffix.recal));
				isPpm.Add(fname, gpar.recalibrationInPpm);
				minScore.Add(fname, gpar.minScoreForCalibration);
				fnames2Writers.Add(fname, completeWriter);
			}
			// Up to 100000 lines are buffered across all files before they are written out.
			ParseForRecalibration(fnames2Writers, resFiles, mqpar.minPepLen, minScore, 100000, isPpm);
			foreach (StreamWriter writer in fnames2Writers.Values) {
				writer.Close();
			}
			fnames2Writers.Clear();
		}

		/// <summary>
		/// Returns the text between the last directory separator and the last dot, so
		/// /data/run1.raw on Unix gives run1. With no separator, posBegin is -1 and the name starts
		/// at index 0.
		/// </summary>
		private static string GetBaseName(string filePath) {
			string s = filePath;
			int posBegin = s.LastIndexOf(Path.DirectorySeparatorChar.ToString(), StringComparison.InvariantCulture);
			int posEnd = filePath.LastIndexOf(".", StringComparison.InvariantCulture);
			return filePath.Substring(posBegin + 1, posEnd - posBegin - 1);
		}

		/// <summary>
		/// Keeps only Multiplet and Isotope queries that have at least one peptide, belong to a raw
		/// file of this task and whose best peptide reaches that file's minimum score. The ppm
		/// error is kept as is or converted to an absolute m/z error.
		/// </summary>
		private static void ParseForRecalibration(IDictionary<string, StreamWriter> fnames2Writers, IEnumerable<string> resFiles,
				int minPepLen, IDictionary<string, double> minScore, int capacity, IDictionary<string, bool> isPpm) {
			Dictionary<string, List<string>> cache = new Dictionary<string, List<string>>();
			int counter = 0;
			foreach (string resFile in resFiles) {
				IEnumerable<AndromedaQueryStandard> queries = ParseRes(resFile, minPepLen);
				foreach (AndromedaQueryStandard query in queries) {
					if (query.Count <= 0 || (query.QueryType != QueryType.Multiplet && query.QueryType != QueryType.Isotope)) {
						continue;
					}
					AndromedaPeptide best = query.GetBestPeptide();
					string fname = query.RawFile;
					if (!fnames2Writers.ContainsKey(fname)) {
						continue;
					}
					if (best.Score < minScore[fname]) {
						continue;
					}
					bool ppm = isPpm[fname];
					double massError = best.MassErrorPpm;
					if (!ppm) {
						// mz = M/z + proton mass, and the absolute error is mz × ppm / 1e6. For M
						// = 1000 and z = 2, mz ≈ 501.007, and 2 ppm becomes ≈ 0.001002.
						double mz = best.Mass / best.Charge + Molecule.massProton;
						massError = mz * best.MassErrorPpm / 1e6;
					}
					// Each output row holds three tab-separated fields: mass error, peptide mass
					// and scan number.
					string line = Parser.ToString(massError) + "\t" + Parser.ToString(best.Mass) + "\t" + Parser.ToString(query.ScanNum);
					if (!cache.ContainsKey(fname)) {
						cache.Add(fname, new List<string>());
					}
					cache[fname].Add(line);
					counter++;
					if (counter < capacity) {
						continue;
					}
					// The counter counts lines across all files, so a flush writes every file's
					// pending lines, not just the current one.
					Flush(cache, fnames2Writers);
					counter = 0;
				}
			}
			Flush(cache, fnames2Writers);
		}

		/// <summary>
		/// Every cache key has a writer, because lines are cached only after the ContainsKey check
		/// on the writers. Clearing the cache lets it refill until the next flush.
		/// </summary>
		private static void Flush(Dictionary<string, List<string>> cache, IDictionary<string, StreamWriter> fnames2Writers) {
			foreach (string key in cache.Keys) {
				StreamWriter writer = fnames2Writers[key];
				foreach (string line in cache[key]) {
					writer.WriteLine(line);
				}
			}
			cache.Clear();
		}

		/// <summary>
		/// The header line's text after its first '=' is split on commas into field names, and an
		/// empty remainder gives no fields. A line starting with '&gt;' starts a new query, and the
		/// non-empty lines after it are peptide lines numbered from 0 within that query. Lines
		/// before the first '&gt;' are ignored. The whole file is parsed into memory, with no
		/// protein set passed to Add.
		/// </summary>
		private static IEnumerable<AndromedaQueryStandard> ParseRes(string resFile, int minPepLen) {
			StreamReader reader = new StreamReader(new FileStream(resFile, FileMode.Open, FileAccess.Read, FileShare.ReadWrite));
			List<AndromedaQueryStandard> parsedQueries = new List<AndromedaQueryStandard>();
			string line = reader.ReadLine();
			if (line != null) {
				string fieldString = line.Substring(line.IndexOf('=') + 1).Trim();
				string[] fields = fieldString.Length > 0 ? fieldString.Split(',') : new string[0];
				AndromedaQueryStandard query = null;
				int n = 0;
				while ((line = reader.ReadLine()) != null) {
					line = line.Trim();
					if (line.Length == 0) {
						continue;
					}
					if (line.StartsWith(">")) {
						if (query != null) {
							parsedQueries.Add(query);
						}
						query = AndromedaQueryStandard.FromString(line.Substring(1), fields);

						n = 0;
					} else {
						if (query == null) {
							continue;
						}
						query.Add(n++, line, null, minPepLen);
					}
				}
				// Adds the last query, which no following '>' line would otherwise close.
				if (query != null) {
					parsedQueries.Add(query);
				}
			}
			reader.Close();
			return parsedQueries.ToArray();
		}


	}
}
