/*
 * Builds the isotopic cluster output for a run in two phases. WriteTables creates the text and
 * serialized folders. For each raw file index, it writes a text table and a serialized copy of the
 * clusters that each active deconvolution plugin found for that file, plus a side file of the
 * positions the writer reports. FinishTables then passes the same folders, suffixes and raw file
 * count to DorleRaUtils.CollapseFiles and stores the collected position list in the combined
 * folder.
 */
using System.IO;
using BaseLibS.Num;
using BaseLibS.Table;
using BaseLibS.Util;
using DeconPluginLib;
using DorleRaLibS.Base;
using DorleRaLibS.Domains.TopDown.Basic;
using DorleRaLibS.Domains.TopDown.Data;
using MsLib.Util;

namespace DorleRaLibS.Domains.TopDown.Table
{
	public class TableUtilsTd
	{
		public static void WriteTables(DorleRaTdParameters parameters)
		{
			WriteIsotopicClustersTable(parameters);
		}

		private static void WriteIsotopicClustersTable(DorleRaTdParameters parameters)
		{
			if (!Directory.Exists(parameters.TxtFolder))
				Directory.CreateDirectory(parameters.TxtFolder);
			if (!Directory.Exists(parameters.SerFolder))
				Directory.CreateDirectory(parameters.SerFolder);
			// Index i is the position in RawFileParams, so with two raw files the names end in _0
			// and _1.
			for (int i = 0; i < parameters.RawFileParams.Count; i++)
			{
				string filenameTxt = Path.Combine(parameters.TxtFolder,
					Suffix.isotopicClustersTxt + "_" + i);
				string filenameSer = Path.Combine(parameters.SerFolder,
					Suffix.isotopicClustersSer + "_" + i);
				FillIsotopicClustersTable(filenameTxt, filenameSer, i, parameters);
			}
		}

		private static void FillIsotopicClustersTable(string filenameTxt, string filenameSer, int fileIndex, DorleRaTdParameters parameters)
		{
			DataTableWriterSerializer dataTable = new DataTableWriterSerializer(
				filenameTxt, filenameSer, fileIndex > 0, true, false, false);
			// Columns are created once, before any plugin adds rows, so rows from every active
			// plugin share one table per raw file.
			IsotopicClusterTable.CreateColumns(dataTable);
			DorleRaTdParameters.RawFileParamsTd rawFileParams = parameters.RawFileParams[fileIndex];
            foreach (IDeconvolutionPlugin plugin in rawFileParams.GroupParams.ActiveDeconvolutionPlugins)
            {
                var features = DeconvolutionData.ReadIsotopicFeatures(rawFileParams.FileSubPath, plugin.Name);
                IsotopicClusterTable.FillTable(dataTable, features.ToArray(), rawFileParams.FileName, plugin.Name);
            }

            // Positions are read before Close and saved beside the text table under its name plus
            // Pos, for example name_0Pos.
            long[] isotopicClustersTablePos = dataTable.GetFilePos();
			dataTable.Close();

			string posFilenameTxt = filenameTxt + "Pos";
			BinaryWriter posWriter = FileUtils.GetBinaryWriter(posFilenameTxt);
			FileUtils.Write(isotopicClustersTablePos, posWriter);
			posWriter.Close();
		}

		public static void FinishTables(DorleRaTdParameters parameters)
		{
			int rawFilesCount = parameters.RawFileParams.Count;
			string txtFolder = parameters.TxtFolder;
			string serFolder = parameters.SerFolder;
			string combinedFolder = parameters.CombinedFolder;
			if (!Directory.Exists(combinedFolder))
				Directory.CreateDirectory(combinedFolder);
			// Both the merge and the combined position file are skipped when the table is switched
			// off.
			if (parameters.WriteIsotopicClustersTable)
			{
				// CollapseFiles fills this list, and it is then written unchanged as the combined
				// position file.
				LongList<long> isotopicClustersTableIndices = new LongList<long>();
				DorleRaUtils.CollapseFiles(isotopicClustersTableIndices, txtFolder, serFolder,
					rawFilesCount, Suffix.isotopicClustersTxt, Suffix.isotopicClustersSer);
				WriteIndicesFiles(isotopicClustersTableIndices, combinedFolder, Suffix.isotopicClustersPos);
			}
		}

		private static void WriteIndicesFiles(LongList<long> indices, string combinedFolder, string fileName)
		{
			string posFilename = Path.Combine(combinedFolder, fileName);
			BinaryWriter writer = FileUtils.GetBinaryWriter(posFilename);
			// The layout is a 4-byte count followed by one 8-byte value per index, so three
			// indices take 4 + 24 = 28 bytes.
			writer.Write((int) indices.Count);
			for (int i = 0; i < indices.Count; i++)
				writer.Write(indices[i]);
			writer.Close();
		}
	}
}
