/*
 * Does the same read-then-merge work for crosslink searches, using the crosslink Andromeda folder
 * and the settings of the first crosslink group. When that group's crosslinking type is
 * MS3cleavable, each step runs a second pass over result files with the ms3 apl suffix and writes
 * to ms3-suffixed identification files. The read tasks stride over bins by the raw-file count, and
 * the finish methods merge the numbered partial files that match those bins. A second-peptide
 * variant follows the same pattern.
 */
using System;
using System.IO;
using System.Linq;
using BaseLibS.Num;
using BaseLibS.Ms;
using BaseLibS.Ms.Data;
using BaseLibS.Ms.Data.Protein;
using DorleRaLibS.Data;
using DorleRaLibS.Domains.Peptides.Basic;
using DorleRaLibS.Domains.Peptides.Cross;
using MsLib.Search;
using MsLib.Util;

namespace DorleRaLibS.Domains.Peptides.Search {
	public static class ReadAndromedaResultsCross
	{
		/// <summary>
		/// Bins index, index+F, … are handled, where F is the raw-file count, all sharing one
		/// protein set.
		/// </summary>
		public static void ReadSearchEngineResultsCrossTask(string mqparFile, string combinedFolder, int index) {
			DorleRaParams mqpar = DorleRaParams.Read(mqparFile);
			string path0 = Path.Combine(combinedFolder, CrosslinkUtils.CrosslinkAndromedaFolder);
			string[] resFiles = AndromedaAnalysis.GetResFiles(path0).ToArray();
			string[][] resFilesBins = ArrayUtils.Split(resFiles, ResParser.nsplit);
			int nres = resFilesBins.Length;
			ProteinSet proteinSet = mqpar.GetProteinSet();
			for (int i = index; i < nres; i += mqpar.FilePaths.Length) {
				ReadSearchEngineResultsCross(mqpar, combinedFolder, i, proteinSet);
			}
			proteinSet.Dispose();
		}

		/// <summary>
		/// The minimum length is the smaller of the global and paired crosslink minimums, so 7 and
		/// 6 give 6. The first pass parses the standard result files with the second
		/// AndromedaResultInfo flag off. MS3-cleavable linkers add a pass over the ms3 files with
		/// that flag on.
		/// </summary>
		private static void ReadSearchEngineResultsCross(DorleRaParams mqpar, string combinedFolder, int index, ProteinSet proteinSet) {
			GroupParams[] gps = mqpar.groups;
			GroupParams gp = gps[CrosslinkUtils.GetCrosslinkGroupFirstIndex(gps)];
			int minPeakLen = mqpar.minPepLen < gp.minPairedPepLenXl ? mqpar.minPepLen : gp.minPairedPepLenXl;
			string path0 = Path.Combine(combinedFolder, CrosslinkUtils.CrosslinkAndromedaFolder);
			string[] resFiles = AndromedaAnalysis.GetResFiles(path0).ToArray();
			AndromedaResultInfo info = new AndromedaResultInfo(true, false);
			ResParser.ParseCross(mqpar.FilePaths, resFiles, minPeakLen, proteinSet, index, info);
			CrossLinkingType type = gp.crossLinkingType;
			if (type.Equals(CrossLinkingType.MS3cleavable)) {
				string suffix = Suffix.ms3 + Suffix.aplFiles;
				resFiles = AndromedaAnalysis.GetResFiles(path0, suffix).ToArray();
				info = new AndromedaResultInfo(true, true);
				ResParser.ParseCross(mqpar.FilePaths, resFiles, minPeakLen, proteinSet, index, info);
			}
		}

		/// <summary>
		/// nres is recomputed for the ms3 files because their bin count can differ from the
		/// standard files.
		/// </summary>
		public static void FinishSearchEngineResultsCross(string mqparFile, string combinedFolder, int index) {
			DorleRaParams mqpar = DorleRaParams.Read(mqparFile);
			GroupParams[] gps = mqpar.groups;
			GroupParams gp = gps[CrosslinkUtils.GetCrosslinkGroupFirstIndex(gps)];
			CrossLinkingType type = gp.crossLinkingType;
			string path0 = Path.Combine(combinedFolder, CrosslinkUtils.CrosslinkAndromedaFolder);
			string[] resFiles = AndromedaAnalysis.GetResFiles(path0).ToArray();
			string[][] resFilesBins = ArrayUtils.Split(resFiles, ResParser.nsplit);
			int nres = resFilesBins.Length;
			string rawFile = mqpar.FilePaths[index];
			ProteinSet proteinSet = mqpar.GetProteinSet();
			AndromedaResultInfo info = new AndromedaResultInfo(true, false);
			CollectFiles(rawFile, QueryType.Multiplet, nres, proteinSet, info);
			CollectFiles(rawFile, QueryType.Isotope, nres, proteinSet, info);
			CollectFiles(rawFile, QueryType.Peak, nres, proteinSet, info);
			if (type.Equals(CrossLinkingType.MS3cleavable)) {
				info = new AndromedaResultInfo(true, true);
				string suffix = Suffix.ms3 + Suffix.aplFiles;
				resFiles = AndromedaAnalysis.GetResFiles(path0, suffix).ToArray();
				resFilesBins = ArrayUtils.Split(resFiles, ResParser.nsplit);
				nres = resFilesBins.Length;
				CollectFiles(rawFile, QueryType.Multiplet, nres, proteinSet, info);
				CollectFiles(rawFile, QueryType.Isotope, nres, proteinSet, info);
				CollectFiles(rawFile, QueryType.Peak, nres, proteinSet, info);
			}
		}

		/// <summary>
		/// Part _0 must exist, while higher parts are optional. For ms3 results, "_" plus the ms3
		/// suffix goes before the part number. Correct and half-decoy flags are set from the
		/// protein set after all parts are merged.
		/// </summary>
		private static void CollectFiles(string rawFile, QueryType type, int nfiles, ProteinSet proteinSet, AndromedaResultInfo info) {
			string path = MsUtil.CalcBasePathPos(rawFile);
			string targetPath = path + Suffix.IdenCross(type);
			if (info.IsM3Cleavable) {
				targetPath = path + Suffix.IdenCross(type) + "_" + Suffix.ms3;
			}
			string idenPath = targetPath + "_" + 0;
			if (!File.Exists(idenPath)) {
				throw new FileNotFoundException("File not found", idenPath);
			}
			IdentificationsCross iden = new IdentificationsCross(idenPath);
			iden.Read();
			File.Delete(idenPath);
			for (int i = 1; i < nfiles; i++) {
				idenPath = targetPath + "_" + i;
				if (!File.Exists(idenPath)) {
					continue;
				}
				IdentificationsCross idenOther = new IdentificationsCross(idenPath);
				idenOther.Read();
				iden.Merge(idenOther);
				File.Delete(idenPath);
			}
			iden.SetIsHighestScoringCorrect(proteinSet);
			iden.SetIsHighestScoringHalfDecoy(proteinSet);
			iden.Write(targetPath);
		}

		/// <summary>
		/// Strides over the crosslink second-peptide bins by the raw-file count.
		/// </summary>
		public static void ReadSearchEngineResultsSpCrossTask(string mqparFile, string combinedFolder, int index) {
			DorleRaParams mqpar = DorleRaParams.Read(mqparFile);
			AndromedaAnalysis.ReadSecpepAplFiles(combinedFolder, out var specSecPeps, out var apls, true);
			string[] secPeps = SecondPeptide.ToResFiles(specSecPeps.ToArray());
			string[][] resFilesBins = ArrayUtils.Split(secPeps, ResParser.nsplit);
			int nres = resFilesBins.Length;
			ProteinSet proteinSet = mqpar.GetProteinSet();
			for (int i = index; i < nres; i += mqpar.FilePaths.Length) {
				ReadSearchEngineResultsSpCross(mqpar, combinedFolder, i, proteinSet);
			}
			proteinSet.Dispose();
		}

		/// <summary>
		/// The second-peptide list is re-read for each bin, and the bin index goes to ParseSpCross
		/// together with the full list.
		/// </summary>
		private static void ReadSearchEngineResultsSpCross(DorleRaParams mqpar, string combinedFolder, int index, ProteinSet proteinSet) {
			AndromedaAnalysis.ReadSecpepAplFiles(combinedFolder, out var specSecPeps, out var apls, true);
			string[] secPeps = SecondPeptide.ToResFiles(specSecPeps.ToArray());
			ResParser.ParseSpCross(mqpar.FilePaths, secPeps, mqpar.minPepLen, proteinSet, index);
		}

		public static void FinishSearchEngineResultsSpCross(string mqparFile, string combinedFolder, int index) {
			DorleRaParams mqpar = DorleRaParams.Read(mqparFile);
			string rawFile = mqpar.FilePaths[index];
			AndromedaAnalysis.ReadSecpepAplFiles(combinedFolder, out var specSecPeps, out var apls, true);
			string[] secPeps = SecondPeptide.ToResFiles(specSecPeps.ToArray());
			string[][] resFilesBins = ArrayUtils.Split(secPeps, ResParser.nsplit);
			// The bin count is taken from the second-peptide list, as in the read step.
			int nres = resFilesBins.Length;
			CollectFilesSpCross(rawFile, nres);
		}

		/// <summary>
		/// Every part 0..nfiles-1 is read without an existence check, merged into part 0, deleted,
		/// and written to the unnumbered path.
		/// </summary>
		private static void CollectFilesSpCross(string rawFile, int nfiles) {
			string path = MsUtil.CalcBasePathPos(rawFile);
			string targetPath = path + Suffix.idenSpCross;
			string idenPath = targetPath + "_" + 0;
			IdentificationsSpCross idenSpCross = new IdentificationsSpCross(idenPath);
			idenSpCross.Read();
			File.Delete(idenPath);
			for (int i = 1; i < nfiles; i++) {
				idenPath = targetPath + "_" + i;
				IdentificationsSpCross idenSpOtherCross = new IdentificationsSpCross(idenPath);
				idenSpOtherCross.Read();
				idenSpCross.Merge(idenSpOtherCross);
				File.Delete(idenPath);
			}
			idenSpCross.FilePath = targetPath;
			idenSpCross.Write();
		}

	}
}
