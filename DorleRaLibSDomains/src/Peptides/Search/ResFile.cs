/*
 * Parses one Andromeda result text into typed query objects. A supplied factory builds each query
 * from its '>' line, and the query then receives its peptide lines.
 */
using BaseLibS.Ms.Data.Protein;
using System.Collections.Generic;
using System.IO;
using MsLib.Search;

namespace DorleRaLibS.Domains.Peptides.Search {
	/// <summary>
	/// The factory decides the concrete query type, so one parser serves every AndromedaQuery
	/// subtype.
	/// </summary>
	public class ResFile<T> where T : AndromedaQuery {
		private readonly IAndromedaQueryFactory<T> _factory;
		
		
		public ResFile(IAndromedaQueryFactory<T> factory) {
			_factory = factory;
		}

		/// <summary>
		/// The first line must exist, or line.Substring throws; the text after its '=' gives
		/// comma-separated field names. Each '&gt;' line closes the current query and starts a new
		/// one with its peptide counter reset to 0. Peptide lines before the first '&gt;' are
		/// dropped by the null-conditional call.
		/// </summary>
		public T[] Parse(TextReader reader, int minPepLen, ProteinSet proteinSet) {
			List<T> parsedQueries = new List<T>();
			string line = reader.ReadLine();
			string fieldString = line.Substring(line.IndexOf('=') + 1).Trim();
			string[] fields = fieldString.Length > 0 ? fieldString.Split(',') : new string[0];

			T query = default(T);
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
					query = _factory.Create(line.Substring(1), fields);
					n = 0;
				} else {
					query?.Add(n++, line, proteinSet, minPepLen);
				}
			}
			if (query != null) {
				parsedQueries.Add(query);
			}
			return parsedQueries.ToArray();
		}
	}
}
