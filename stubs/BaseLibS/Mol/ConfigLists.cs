// Stand-in for the outside library's configuration tables as the configuration folder keeps them: XML files of
// modifications (modifications*.xml), proteases (enzymes.xml), sequence databases (databases.xml) and cross-linkers
// (crosslinks.xml). Tables reads them, falling back to its built-in tables where a file is absent.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BaseLibS.Util;

namespace BaseLibS.Mol {
	public class ModificationList {
		public Modification[] Modifications { get; set; } = new Modification[0];
	}

	public class EnzymeList {
		public Enzyme[] Enzymes { get; set; } = new Enzyme[0];
	}

	public class SequenceDatabaseList {
		public SequenceDatabase[] SequenceDatabases { get; set; } = new SequenceDatabase[0];
	}

	public class CrossLinkerList {
		public CrossLinker[] Crosslinks { get; set; } = new CrossLinker[0];
	}

	/// <summary>A FASTA file with the rules that parse its headers and what it holds.</summary>
	public class SequenceDatabase {
		public string Filename { get; set; }
		public string IdentifierParseRule { get; set; }
		public string DescriptionParseRule { get; set; }
		public string TaxonomyParseRule { get; set; }
		public string VariationParseRule { get; set; }
		public string ModificationParseRule { get; set; }
		public string Source { get; set; }
		public string Species { get; set; }
		public string Taxid { get; set; }
		public DateTime CreationDate { get; set; }
		public DateTime ModifiedDate { get; set; }
		public string User { get; set; }
		public ushort Index { get; set; }
	}

	public static partial class Tables {
		private static IList<Modification> configModifications;
		private static IList<Enzyme> configEnzymes;
		private static SequenceDatabase[] configDatabases;
		private static CrossLinker[] configCrossLinkers;

		private static T ReadConfig<T>(string fileName) where T : class {
			string path = Path.Combine(FileUtils.GetConfigPath(), fileName);
			return File.Exists(path) ? XmlSerialization.DeserializeObject<T>(path) : null;
		}

		/// <summary>
		/// The modifications of every modifications*.xml in the configuration folder, each with the name of its file;
		/// the built-in ones (as modifications.xml) when there is none. Kept until ClearModifications.
		/// </summary>
		public static IList<Modification> ReadModificationList() {
			if (configModifications != null) {
				return configModifications;
			}
			string folder = FileUtils.GetConfigPath();
			string[] files = Directory.Exists(folder) ? Directory.GetFiles(folder, "modifications*.xml").OrderBy(f => f).ToArray() : new string[0];
			var result = new List<Modification>();
			foreach (string file in files) {
				foreach (Modification m in XmlSerialization.DeserializeObject<ModificationList>(file).Modifications) {
					m.Filename = Path.GetFileName(file);
					result.Add(m);
				}
			}
			if (files.Length == 0) {
				foreach (Modification m in ModificationList) {
					m.Filename = "modifications.xml";
					result.Add(m);
				}
			}
			return configModifications = result;
		}

		/// <summary>The proteases of enzymes.xml in the configuration folder, else the built-in ones.</summary>
		public static IList<Enzyme> ReadProteaseList() {
			return configEnzymes ?? (configEnzymes = ReadConfig<EnzymeList>("enzymes.xml")?.Enzymes ?? Enzymes.Values.ToArray());
		}

		/// <summary>The sequence databases of databases.xml in the configuration folder; none without it.</summary>
		public static SequenceDatabase[] ReadDatabaseList() {
			return configDatabases ?? (configDatabases = ReadConfig<SequenceDatabaseList>("databases.xml")?.SequenceDatabases ?? new SequenceDatabase[0]);
		}

		/// <summary>The cross-linkers of crosslinks.xml in the configuration folder, else the built-in ones.</summary>
		public static CrossLinker[] ReadCrossLinkList() {
			return configCrossLinkers ?? (configCrossLinkers = ReadConfig<CrossLinkerList>("crosslinks.xml")?.Crosslinks ?? CrossLinkers.Values.ToArray());
		}

		public static void ClearModifications() => configModifications = null;
		public static void ClearEnzymes() => configEnzymes = null;
		public static void ClearDatabases() => configDatabases = null;
		public static void ClearCrosslinks() => configCrossLinkers = null;
	}
}
