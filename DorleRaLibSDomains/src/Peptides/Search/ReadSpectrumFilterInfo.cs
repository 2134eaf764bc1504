/*
 * Loads a tab-separated spectrum list into a five-column DataTable on first request and caches it.
 * ReadAndromedaResults uses it to pick which scans' peptides to export.
 */
using System;
using System.Data;
using System.IO;
using BaseLibS.Util;

namespace DorleRaLibS.Domains.Peptides.Search
{
	public class ReadSpectrumFilterInfo
	{
		/// <summary>
		/// Stays null until the first GetModellingInfo call fills it.
		/// </summary>
		private DataTable tbl_relevantSpectra;
		private string filePath { get; }

		public ReadSpectrumFilterInfo(string filePath)
		{ 
			this.filePath = filePath;
		}

		/// <summary>
		/// The first call reads the file, and later calls return the same table without reading
		/// again. A missing file throws FileNotFoundException.
		/// </summary>
		public DataTable GetModellingInfo()
		{
			if (tbl_relevantSpectra == null)
			{
				readSpectrumInfo(filePath);
			}
			return tbl_relevantSpectra;
		}

		private void readSpectrumInfo(string filePath)
		{
			tbl_relevantSpectra = new DataTable("PSMS");
			tbl_relevantSpectra.Columns.Add(new DataColumn("rawFile", typeof(string)));
			tbl_relevantSpectra.Columns.Add(new DataColumn("scanNr", typeof(int)));
			tbl_relevantSpectra.Columns.Add(new DataColumn("mz", typeof(double)));
			tbl_relevantSpectra.Columns.Add(new DataColumn("fragmentation", typeof(string)));
			tbl_relevantSpectra.Columns.Add(new DataColumn("massAnalyzer", typeof(string)));
			if (!File.Exists(filePath))
			{
				throw new FileNotFoundException("Attempt to read non-existent Identifications file", filePath);
			}
			using (StreamReader reader = new StreamReader(filePath))
			{
				// The first line is read and discarded as a header.
				string line = reader.ReadLine();
				while ((line = reader.ReadLine()) != null)
				{
					// Only fields 3, 4, 8, 11 and 12 are used. A row with fewer than 13 fields, or
					// a non-integer scan field, throws.
					string[] str = line.Split('\t');
					tbl_relevantSpectra.Rows.Add(
						str[3], int.Parse(str[4]), Parser.Double(str[8]), str[11], str[12]
						);
				}
			}
		}
	}
}
