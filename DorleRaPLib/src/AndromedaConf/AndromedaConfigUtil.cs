/*
 * Moves three configuration lists (modifications, proteases and sequence databases) between the
 * objects returned by Tables, editable DataTable2 grids and XML files in the configuration folder.
 * The Read*Table methods build one grid row per object, turning enums and site lists into display
 * strings. New*Row fills defaults for added rows, Create*ParamPanel turns one row into a parameter
 * panel, and Update*Table copies the edited panel values into every selected row and stamps the
 * user and time. The Save*Table methods rebuild objects from the rows, serialize them, then call
 * the matching Tables.Clear* method. Each string/enum converter pair, and SiteToString with
 * StringToSites, must stay inverse so saved text parses back.
 */
namespace DorleRaPLib.AndromedaConf{
	using System;
	using System.Collections.Generic;
	using System.IO;
	using System.Text;

	using BaseLibS.Mol;
	using BaseLibS.Ms.Fasta;
	using BaseLibS.Param;
	using BaseLibS.Table;
	using BaseLibS.Util;
	using BaseLibS.Num;

	using System.Linq;
							
	/// <summary>
	/// Static helpers only; the sole state is the read-only lookup arrays and column names below,
	/// shared by the read, panel, update and save paths.
	/// </summary>
	internal static class AndromedaConfigUtil
	{
		/// <summary>
		/// Used both as a column header and as the row key, so the two names must differ; in public
		/// builds they become "." and "," and ReadDatabaseTable gives these columns width 0.
		/// </summary>
		internal static readonly string varParseRuleName = Utils.BuildType.publicVersion ? "." : "Variation parse rule";
		internal static readonly string modParseRuleName = Utils.BuildType.publicVersion ? "," : "Modification parse rule";
		internal const string fileNameName = "Fasta File name";
		internal const string identifierParseRuleName = "Identifier parse rule";
		internal const string descriptionParseRuleName = "Description parse rule";
		internal const string taxonomyParseRuleName = "Taxonomy parse rule";

		/// <summary>
		/// The order of the display arrays defines the meaning of a choice index:
		/// CreateModificationParamPanel offers them as choice values and UpdateModificationTable
		/// maps the picked index back through the same array, so entries must not be reordered in
		/// only one place.
		/// </summary>
		internal static readonly string[] newTerminusStrings = { "None", "N-term", "C-term" };
		/// <summary>
		/// The alt arrays hold lowercase forms without spaces or hyphens at the same indexes,
		/// matched against the lowercased cell text when the exact display string is not found.
		/// </summary>
		internal static readonly string[] altNewTerminusStrings = { "none", "nterm", "cterm" };
		internal static readonly string[] typeStrings = { "Standard", "Label", "Isobaric label", "NeuCode label", "Substitution", "Glycan", "Cleaved crosslink" };
		/// <summary>
		/// Example: a cell "IsobaricLabel" misses typeStrings, lowercases to "isobariclabel" and
		/// resolves to index 2.
		/// </summary>
		internal static readonly string[] altTypeStrings = { "standard", "label", "isobariclabel", "neucodelabel", "substitution", "glycan", "cleavedcrosslink" };
		internal static readonly string[] positionStrings = { "Anywhere", "Any C-term", "Any N-term", "Protein C-term", "Protein N-term", "Not C-term", "Not N-term", "Not term" };
		internal static readonly string[] altPositionStrings = { "anywhere", "anycterm", "anynterm", "proteincterm", "proteinnterm", "notcterm", "notnterm", "notterm" };

		/// <summary>
		/// Same four entries as the paired alt arrays below, resolved through
		/// GetIndexForPositionInPeptide.
		/// </summary>
		internal static readonly string[] positionInPeptide1Strings = { "Anywhere", "Not C-term", "Not N-term", "Not term" };
		internal static readonly string[] positionInPeptide2Strings = { "Anywhere", "Not C-term", "Not N-term", "Not term" };

		internal static readonly string[] altPositionInPeptide1Strings = { "anywhere", "notcterm", "notnterm", "notterm" };
		internal static readonly string[] altPositionInPeptide2Strings = { "anywhere", "notcterm", "notnterm", "notterm" };


		/// <summary>
		/// Builds one row per loaded modification; the "File name" cell keeps each modification's
		/// source file, which SaveModificationsTable uses to split rows back into files.
		/// </summary>
		internal static BaseLibS.Table.DataTable2 ReadModificationsTable()
		{
			IList<Modification> modifications = Tables.ReadModificationList();

			DataTable2 modificationsTab = new DataTable2("databases");

			modificationsTab.AddColumn("Name", 80, ColumnType.String);
			modificationsTab.AddColumn("Description", 190, ColumnType.String);
			modificationsTab.AddColumn("Composition", 80, ColumnType.String);
			modificationsTab.AddColumn("Position", 80, ColumnType.String);
			modificationsTab.AddColumn("Type", 80, ColumnType.String);
			modificationsTab.AddColumn("New terminus", 80, ColumnType.String);
			modificationsTab.AddColumn("Specificities", 80, ColumnType.String);
			modificationsTab.AddColumn("Creation date", 80, ColumnType.Date);
			modificationsTab.AddColumn("Last modified", 80, ColumnType.Date);
			modificationsTab.AddColumn("User", 80, ColumnType.String);
			modificationsTab.AddColumn("File name", 100, ColumnType.String);

			foreach (Modification modification in modifications)
			{
				DataRow2 row = modificationsTab.NewRow();

				row["Name"] = modification.Name;
				row["Description"] = modification.Description;
				row["Composition"] = modification.Composition;
				row["Position"] = PositionToString(modification.Position);
				row["Type"] = ModificationTypeToString(modification.ModificationType);
				row["New terminus"] = NewTerminusTypeToString(modification.NewTerminusType);
				row["Specificities"] = SitesToString(modification.Sites);
				row["Creation date"] = modification.CreationDate;
				row["Last modified"] = modification.ModifiedDate;
				row["User"] = modification.User;
				row["File name"] = modification.Filename;

				modificationsTab.AddRow(row);
			}

			return modificationsTab;
		}

		/// <summary>
		/// Joins each site's bracketed form with commas, for example "[K]" and "[S,NL,...]" become
		/// "[K],[S,NL,...]".
		/// </summary>
		private static string SitesToString(IList<ModificationSite> sites)
		{
			string[] st = new string[sites.Count];
			for (int i = 0; i < st.Length; i++)
			{
				st[i] = SiteToString(sites[i]);
			}

			return StringUtils.Concat(",", st);
		}

		/// <summary>
		/// Produces "[" + residue, then ",NL,name,shortname,composition" per neutral loss and
		/// ",DP,name,shortname,composition" per diagnostic peak, then "]". StringToSite splits on
		/// commas, so these fields must not contain commas.
		/// </summary>
		private static string SiteToString(ModificationSite site)
		{
			StringBuilder sb = new StringBuilder();
			sb.Append("[" + site.Aa.ToString());
			if (site.HasNeutralLoss)
			{
				foreach (NeutralLoss nl in site.neutralloss_collection)
				{
					sb.Append(",NL," + nl.Name + "," + nl.ShortName + "," + nl.Composition);
				}
			}
			if (site.HasDiagnosticPeak)
			{
				foreach (DiagnosticPeak dp in site.diagnostic_collection)
				{
					sb.Append(",DP," + dp.Name + "," + dp.ShortName + "," + dp.Composition);
				}
			}
			sb.Append("]");
			return sb.ToString();
		}

		/// <summary>
		/// Specificity arrays are joined with commas here and split on commas again in
		/// SaveProteasesTable.
		/// </summary>
		internal static DataTable2 ReadProteasesTable()
		{
			IList<Enzyme> enzymes = Tables.ReadProteaseList();

			DataTable2 enzymesTab = new DataTable2("databases");

			enzymesTab.AddColumn("Name", 80, ColumnType.String);
			enzymesTab.AddColumn("Description", 190, ColumnType.String);
			enzymesTab.AddColumn("Specificity", 180, ColumnType.String);
			enzymesTab.AddColumn("Creation date", 80, ColumnType.Date);
			enzymesTab.AddColumn("Last modified", 80, ColumnType.Date);
			enzymesTab.AddColumn("User", 80, ColumnType.String);

			foreach (Enzyme enzyme in enzymes)
			{
				DataRow2 row = enzymesTab.NewRow();

				row["Name"] = enzyme.Name;
				row["Description"] = enzyme.Description;
				row["Specificity"] = StringUtils.Concat(",", enzyme.Specificity);
				row["Creation date"] = enzyme.CreationDate;
				row["Last modified"] = enzyme.ModifiedDate;
				row["User"] = enzyme.User;

				enzymesTab.AddRow(row);
			}

			return enzymesTab;
		}

		/// <summary>
		/// Parse-rule columns are keyed by the shared name constants so the panel, update and save
		/// methods address the same cells.
		/// </summary>
		internal static DataTable2 ReadDatabaseTable()
		{
			SequenceDatabase[] sequenceDatabases = Tables.ReadDatabaseList();

			DataTable2 databasesTab = new DataTable2("databases");
			databasesTab.AddColumn(fileNameName, 140, ColumnType.String);
			databasesTab.AddColumn(identifierParseRuleName, 80, ColumnType.String);
			databasesTab.AddColumn(descriptionParseRuleName, 80, ColumnType.String);
			databasesTab.AddColumn(taxonomyParseRuleName, 80, ColumnType.String);
			// Width 0 keeps the variation and modification rule columns in the table but hidden in
			// public builds.
			databasesTab.AddColumn(varParseRuleName, Utils.BuildType.publicVersion ? 0 : 80, ColumnType.String);
			databasesTab.AddColumn(modParseRuleName, Utils.BuildType.publicVersion ? 0 : 80, ColumnType.String);
			databasesTab.AddColumn("Source", 80, ColumnType.String);
			databasesTab.AddColumn("Organism", 80, ColumnType.String);
			databasesTab.AddColumn("Taxonomy ID", 70, ColumnType.Int);
			databasesTab.AddColumn("Creation date", 80, ColumnType.Date);
			databasesTab.AddColumn("Last modified", 80, ColumnType.Date);
			databasesTab.AddColumn("User", 80, ColumnType.String);

			foreach (SequenceDatabase d in sequenceDatabases)
			{
				DataRow2 row = databasesTab.NewRow();

				row[fileNameName] = d.Filename;
				row[descriptionParseRuleName] = d.DescriptionParseRule;
				row[identifierParseRuleName] = d.IdentifierParseRule;
				row[taxonomyParseRuleName] = d.TaxonomyParseRule;
				row[varParseRuleName] = d.VariationParseRule;
				row[modParseRuleName] = d.ModificationParseRule;
				row["Source"] = d.Source;
				row["Organism"] = d.Species;
				// An empty Taxid leaves the integer cell unset; any other text must be numeric
				// because Int32.Parse throws otherwise.
				if (!string.IsNullOrEmpty(d.Taxid))
				{
					row["Taxonomy ID"] = Int32.Parse(d.Taxid);
				}
				row["Creation date"] = d.CreationDate;
				row["Last modified"] = d.ModifiedDate;
				row["User"] = d.User;

				databasesTab.AddRow(row);
			}

			return databasesTab;

		}

		/// <summary>
		/// Writes one XML file per distinct "File name" value, resolved under the configuration
		/// folder. A file whose rows were all removed gets no group and is not written here.
		/// </summary>
		internal static void SaveModificationsTable(BaseLibS.Table.DataTable2 t)
		{
			var allModifications = GetModifications(t);
			foreach (var kv in allModifications)
			{
				ModificationList x = new ModificationList() { Modifications = kv.Value.ToArray() };
				string path = Path.Combine(FileUtils.GetConfigPath(), kv.Key);
				XmlSerialization.SerializeObject(x, path);
			}
			Tables.ClearModifications();
		}

		/// <summary>
		/// Groups rows by file name with the default case-sensitive comparer. Date cells must hold
		/// DateTime values, since the unboxing casts throw otherwise.
		/// </summary>
		private static Dictionary<string, List<Modification>> GetModifications(BaseLibS.Table.DataTable2 t)
		{
			Dictionary<string, List<Modification>> modificationCollection = new Dictionary<string, List<Modification>>();

			for (int i = 0; i < t.RowCount; i++)
			{
				DataRow2 row = t.GetRow(i);
				Modification modification = new Modification()
				{
					Name = row["Name"].ToString(),
					Description = row["Description"].ToString(),
					Composition = row["Composition"].ToString(),
					Position = StringToPosition(row["Position"].ToString()),
					ModificationType = StringToModificationType(row["Type"].ToString()),
					NewTerminusType = StringToNewTerminusType(row["New terminus"].ToString()),
					CreationDate = (DateTime)row["Creation date"],
					ModifiedDate = (DateTime)row["Last modified"],
					User = row["User"].ToString(),
					Sites = StringToSites(row["Specificities"].ToString()),
					Index = (ushort)i,
					Filename = row["File name"].ToString()
				};
				string filename = row["File name"].ToString();
				if (!modificationCollection.ContainsKey(filename))
				{
					modificationCollection.Add(filename, new List<Modification>());
				}
				modificationCollection[filename].Add(modification);
			}
			return modificationCollection;
		}

		/// <summary>
		/// All rows go into a single enzymes.xml, in table order.
		/// </summary>
		internal static void SaveProteasesTable(BaseLibS.Table.DataTable2 t)
		{
			Enzyme[] enzymes = new Enzyme[t.RowCount];

			for (int i = 0; i < t.RowCount; i++)
			{
				DataRow2 row = t.GetRow(i);
				Enzyme enzyme = new Enzyme()
				{
					Name = row["Name"].ToString(),
					Description = row["Description"].ToString(),
					Specificity = row["Specificity"].ToString().Split(','),
					CreationDate = (DateTime)row["Creation date"],
					ModifiedDate = (DateTime)row["Last modified"],
					User = row["User"].ToString(),
					Index = (ushort)i
				};
				enzymes[i] = enzyme;
			}

			EnzymeList enzymeList = new EnzymeList() { Enzymes = enzymes };
			string path = Path.Combine(FileUtils.GetConfigPath(), "enzymes.xml");
			XmlSerialization.SerializeObject(enzymeList, path);
			Tables.ClearEnzymes();
		}

		/// <summary>
		/// Empty Source, Organism, Taxonomy ID and parse-rule cells become "". A missing User falls
		/// back to the current OS account name. The Taxonomy ID int is stored back as text, which
		/// ReadDatabaseTable parses again.
		/// </summary>
		internal static void SaveDatabaseTable(BaseLibS.Table.DataTable2 t)
		{
			SequenceDatabase[] sequenceDatabases = new SequenceDatabase[t.RowCount];

			for (int i = 0; i < t.RowCount; i++)
			{
				DataRow2 row = t.GetRow(i);
				object source = row["Source"];
				object organism = row["Organism"];
				object taxonomyId = row["Taxonomy ID"];
				object oUser = row["User"];
				SequenceDatabase database = new SequenceDatabase()
				{
					Filename = row[fileNameName].ToString(),
					IdentifierParseRule = GetStringVal(row, identifierParseRuleName),
					DescriptionParseRule = GetStringVal(row, descriptionParseRuleName),
					TaxonomyParseRule = GetStringVal(row, taxonomyParseRuleName),
					VariationParseRule = GetStringVal(row, varParseRuleName),
					ModificationParseRule = GetStringVal(row, modParseRuleName),
					Source = source != null ? source.ToString() : "",
					Species = organism != null ? organism.ToString() : "",
					Taxid = taxonomyId != null ? taxonomyId.ToString() : "",
					CreationDate = (DateTime)row["Creation date"],
					ModifiedDate = (DateTime)row["Last modified"],
					User = oUser != null ? oUser.ToString() : Environment.UserName,
					Index = (ushort)i
				};
				sequenceDatabases[i] = database;
			}

			SequenceDatabaseList sequenceDatabaseList = new SequenceDatabaseList { SequenceDatabases = sequenceDatabases };
			string path = Path.Combine(FileUtils.GetConfigPath(), "databases.xml");
			XmlSerialization.SerializeObject(sequenceDatabaseList, path);
			Tables.ClearDatabases();
		}

		/// <summary>
		/// Returns "" for a null cell, otherwise the cell's ToString.
		/// </summary>
		internal static string GetStringVal(BaseLibS.Table.DataRow2 r, string name)
		{
			object o = r[name];
			string result = "";
			if (o != null)
			{
				result = o.ToString();
			}
			return result;
		}

		/// <summary>
		/// Relies on SpecificityControl.SplitSpecs to hand over one spec per site, in the form
		/// StringToSite expects, with the residue as its first character.
		/// </summary>
		internal static ModificationSite[] StringToSites(string s)
		{
			string[] specs = SpecificityControl.SplitSpecs(s);
			ModificationSite[] sites = new ModificationSite[specs.Length];
			for (int i = 0; i < sites.Length; i++)
			{
				sites[i] = StringToSite(specs[i]);
			}
			return sites;
		}

		/// <summary>
		/// Splits on commas and takes the first character of the first part as the residue. An
		/// empty spec throws IndexOutOfRangeException at aa[0].
		/// </summary>
		internal static ModificationSite StringToSite(string spec)
		{
			ModificationSite site = new ModificationSite();

			string[] parts = spec.Split(',');

			string aa = parts[0];
			site.Aa = aa[0];

			List<DiagnosticPeak> diagnostic_collection = new List<DiagnosticPeak>();
			List<NeutralLoss> neutralloss_collection = new List<NeutralLoss>();

			if (parts.Length > 1)
			{
				// GetBlocks groups the remaining parts into blocks whose b[0] is the tag and
				// b[1..3] the three fields written by SiteToString; any tag other than NL or DP
				// throws.
				var blocks = SpecificityControl.GetBlocks(parts);
				foreach (var b in blocks)
				{

					switch (b[0])
					{
						case "NL":
							neutralloss_collection.Add(new NeutralLoss(b[2], b[1]) { Composition = b[3] });
							break;
						case "DP":
							// The peak mass is computed from the composition text rather than
							// stored, so a composition ChemElements cannot read fails here.
							diagnostic_collection.Add(new DiagnosticPeak(b[1], b[2], b[3], ChemElements.GetMassFromComposition(b[3])));
							break;
						default:
							throw new Exception("Never get here");
					}
				}
			}

			// Both collections are always assigned, as empty arrays when the spec has no blocks.
			site.diagnostic_collection = diagnostic_collection.ToArray();
			site.neutralloss_collection = neutralloss_collection.ToArray();

			return site;
		}

		/// <summary>
		/// Exact, case-sensitive match on the display strings; any other text, including the
		/// lowercase alt forms, throws.
		/// </summary>
		internal static NewTerminusType StringToNewTerminusType(string s)
		{
			switch (s)
			{
				case "None":
					return NewTerminusType.None;
				case "N-term":
					return NewTerminusType.NTerm;
				case "C-term":
					return NewTerminusType.CTerm;
				default:
					throw new Exception("Never get here.");
			}
		}

		/// <summary>
		/// Inverse of StringToNewTerminusType; enum values without a case throw.
		/// </summary>
		internal static string NewTerminusTypeToString(NewTerminusType type)
		{
			switch (type)
			{
				case (NewTerminusType.None):
					return "None";
				case (NewTerminusType.NTerm):
					return "N-term";
				case (NewTerminusType.CTerm):
					return "C-term";
				default:
					throw new Exception("Never get here.");
			}
		}

		/// <summary>
		/// Accepts only the exact typeStrings entries; the lowercase fallback exists only in the
		/// panel code.
		/// </summary>
		internal static ModificationType StringToModificationType(string s)
		{
			switch (s)
			{
				case "Standard":
					return ModificationType.Standard;
				case "Label":
					return ModificationType.Label;
				case "Isobaric label":
					return ModificationType.IsobaricLabel;
				case "NeuCode label":
					return ModificationType.NeuCodeLabel;
				case "Substitution":
					return ModificationType.Substitution;
				case "Glycan":
					return ModificationType.Glycan;
				case "Cleaved crosslink":
					return ModificationType.CleavedCrosslink;
				default:
					throw new Exception("Never get here.");
			}
		}

		/// <summary>
		/// Must return exactly the strings StringToModificationType accepts, or saved rows fail to
		/// parse.
		/// </summary>
		internal static string ModificationTypeToString(ModificationType type)
		{
			switch (type)
			{
				case ModificationType.Standard:
					return "Standard";
				case ModificationType.Label:
					return "Label";
				case ModificationType.IsobaricLabel:
					return "Isobaric label";
				case ModificationType.NeuCodeLabel:
					return "NeuCode label";
				case ModificationType.Substitution:
					return "Substitution";
				case ModificationType.Glycan:
					return "Glycan";
				case ModificationType.CleavedCrosslink:
					return "Cleaved crosslink";
				default:
					throw new Exception("Never get here.");
			}
		}

		/// <summary>
		/// "Any N-term" and "Any C-term" map to the plain NTerm and CTerm values, while the protein
		/// variants have their own members.
		/// </summary>
		internal static ModificationPosition StringToPosition(string s)
		{
			switch (s)
			{
				case "Anywhere":
					return ModificationPosition.Anywhere;
				case "Protein N-term":
					return ModificationPosition.ProteinNTerm;
				case "Any N-term":
					return ModificationPosition.NTerm;
				case "Protein C-term":
					return ModificationPosition.ProteinCTerm;
				case "Any C-term":
					return ModificationPosition.CTerm;
				case "Not N-term":
					return ModificationPosition.NotNTerm;
				case "Not C-term":
					return ModificationPosition.NotCTerm;
				case "Not term":
					return ModificationPosition.NotTerm;
				default:
					throw new Exception("Never get here.");
			}
		}

		/// <summary>
		/// Inverse of StringToPosition; both must change together when a display string changes.
		/// </summary>
		internal static string PositionToString(ModificationPosition pos)
		{
			switch (pos)
			{
				case (ModificationPosition.Anywhere):
					return "Anywhere";
				case (ModificationPosition.ProteinNTerm):
					return "Protein N-term";
				case (ModificationPosition.NTerm):
					return "Any N-term";
				case (ModificationPosition.ProteinCTerm):
					return "Protein C-term";
				case (ModificationPosition.CTerm):
					return "Any C-term";
				case (ModificationPosition.NotNTerm):
					return "Not N-term";
				case (ModificationPosition.NotCTerm):
					return "Not C-term";
				case (ModificationPosition.NotTerm):
					return "Not term";
				default:
					throw new Exception("Never get here.");
			}
		}

		/// <summary>
		/// Expects indexes sorted ascending and returns the leading run of consecutive ones.
		/// Example: {2,3,5} stops at i = 1 and returns SubArray(sel, 0, 2) = {2,3}, while {4,5,6}
		/// is returned unchanged.
		/// </summary>
		internal static int[] ToBeMovedDown(int[] sel)
		{

			if (sel.Length < 2)
			{
				return sel;
			}

			int i = 0;
			while ((i < sel.Length - 1) && (sel[i + 1] == sel[i] + 1))
			{
				i++;
			}

			// SubArray takes an exclusive end index here, so i + 1 keeps elements 0 through i.
			return i == (sel.Length - 1) ? sel : ArrayUtils.SubArray(sel, 0, i + 1);
		}

		/// <summary>
		/// Mirror of ToBeMovedDown that returns the trailing run. Example: {1,3,4} stops at i = 1
		/// and returns {3,4}.
		/// </summary>
		internal static int[] ToBeMovedUp(int[] sel)
		{

			if (sel.Length < 2)
			{
				return sel;
			}

			int i = sel.Length - 1;
			while ((i > 0) && (sel[i - 1] == sel[i] - 1))
			{
				i--;
			}

			return i == 0 ? sel : ArrayUtils.SubArray(sel, i, sel.Length);
		}


		/// <summary>
		/// The identifier rule captures the FASTA header text after '&gt;' up to the first space,
		/// e.g. "&gt;ab|cd desc" gives "ab|cd". Organism and Taxonomy ID default as a pair, which
		/// UpdateDatabaseTable keeps in step by looking the name up from the ID.
		/// </summary>
		internal static void NewDatabaseRow(BaseLibS.Table.DataRow2 r)
		{
			r[fileNameName] = "";
			r[identifierParseRuleName] = ">([^ ]*)";
			r[descriptionParseRuleName] = "";
			r[taxonomyParseRuleName] = "";
			r[varParseRuleName] = "";
			r[modParseRuleName] = "";
			r["Source"] = "";
			r["Organism"] = "Homo sapiens";
			r["Taxonomy ID"] = 9606;
		}

		internal static void NewProteaseRow(BaseLibS.Table.DataRow2 r)
		{
			r["Name"] = "New protease";
			r["Description"] = "";
			r["Specificity"] = "";
		}

		/// <summary>
		/// The defaults are strings the StringTo* converters accept, so an unedited new row still
		/// saves. Its rows are grouped into modifications.local.xml.
		/// </summary>
		internal static void NewModificationRow(BaseLibS.Table.DataRow2 r)
		{
			r["Name"] = "New modification";
			r["Description"] = "New modification";
			r["Composition"] = "H(2) O";
			r["Position"] = "Anywhere";
			r["Type"] = "Standard";
			r["New terminus"] = "None";
			r["Specificities"] = "[K]";
			r["File name"] = "modifications.local.xml";
		}



		/// <summary>
		/// Tries an exact match, then the lowercase alt array, then falls back to index 0. Example:
		/// "NotTerm" lowercases to "notterm" and gives 3.
		/// </summary>
		internal static int GetIndexForPositionInPeptide(BaseLibS.Table.DataRow2 row, string colName, string[] positionInPeptideStrArr, string[] altPositionInPeptideStrArr)
		{
			string s = row[colName].ToString();
			int index = Array.IndexOf(positionInPeptideStrArr, s);
			if (index < 0)
			{
				index = Array.IndexOf(altPositionInPeptideStrArr, s.ToLower());
			}
			if (index < 0)
			{
				index = 0;
			}
			return index;
		}

		/// <summary>
		/// An unset Taxonomy ID becomes -1; otherwise the cell must hold a boxed int. The five
		/// parse rules are passed in the order identifier, description, taxonomy, variation,
		/// modification, which UpdateDatabaseTable reads back as ru[0..4].
		/// </summary>
		internal static BaseLibS.Param.Parameters CreateDatabasesParamPanel(BaseLibS.Table.DataRow2 r)
		{
			object o = r["Taxonomy ID"];
			int taxonomyId = o == null ? -1 : (int)o;
			return new BaseLibS.Param.Parameters(
				new Parameter[] {
					new FileParam(fileNameName, GetStringVal(r, fileNameName))
					{
						// ProcessFileName keeps only the file name part of a chosen path, matching
						// how the file name is stored in the row.
						Filter = FileUtils.fastaFilter, ProcessFileName=s=>Path.GetFileName(s)
					},
					new BaseLibS.Param.StringParam("Source",GetStringVal(r, "Source")),
					new TaxonomyParam("Taxonomy", taxonomyId),
					new ParseRulesParam("Parse rules", new string[]{
						GetStringVal(r, identifierParseRuleName),
						GetStringVal(r, descriptionParseRuleName),
						GetStringVal(r, taxonomyParseRuleName),
						GetStringVal(r, varParseRuleName),
						GetStringVal(r, modParseRuleName)
					}),
				}
				);
		}

		internal static BaseLibS.Param.Parameters CreateProteaseParamPanel(BaseLibS.Table.DataRow2 r)
		{
			string spec = r["Specificity"].ToString();
			// The length check yields an empty array for an empty cell, instead of the one-element
			// [""] that Split would give.
			string[] specCol = spec.Length > 0 ? spec.Split(',') : new string[0];
			return new BaseLibS.Param.Parameters(
				new Parameter[] {
					new BaseLibS.Param.StringParam("Name",r["Name"].ToString()),
					new BaseLibS.Param.StringParam("Description",r["Description"].ToString()),
					new EnzymeParam("Specificity",specCol),
				}
			);
		}
		/// <summary>
		/// Each choice is resolved the same way as in GetIndexForPositionInPeptide: exact match,
		/// then lowercase alt, then 0. Text that matches neither shows as the first option, and
		/// that option is saved if the panel is applied.
		/// </summary>
		internal static BaseLibS.Param.Parameters CreateModificationParamPanel(BaseLibS.Table.DataRow2 r)
		{
			string s = r["Position"].ToString();
			int posIndex = Array.IndexOf(positionStrings, s);
			if (posIndex < 0)
			{
				posIndex = Array.IndexOf(altPositionStrings, s.ToLower());
			}
			if (posIndex < 0)
			{
				posIndex = 0;
			}

			s = r["Type"].ToString();
			int typeIndex = Array.IndexOf(typeStrings, s);
			if (typeIndex < 0)
			{
				typeIndex = Array.IndexOf(altTypeStrings, s.ToLower());
			}
			if (typeIndex < 0)
			{
				typeIndex = 0;
			}

			s = r["New terminus"].ToString();
			int newTerminusIndex = Array.IndexOf(newTerminusStrings, s);
			if (newTerminusIndex < 0)
			{
				newTerminusIndex = Array.IndexOf(altNewTerminusStrings, s.ToLower());
			}
			if (newTerminusIndex < 0)
			{
				newTerminusIndex = 0;
			}

			string aa = r["Composition"].ToString();
			return new BaseLibS.Param.Parameters(
					new Parameter[] {
						new BaseLibS.Param.StringParam("Name",r["Name"].ToString()),
						new BaseLibS.Param.StringParam("Description",r["Description"].ToString()),
						new CompositionParam("Composition",aa),
						new BaseLibS.Param.SingleChoiceParam("Position"){Values=positionStrings, Value=posIndex},
						new BaseLibS.Param.SingleChoiceParam("Type"){Values=typeStrings, Value=typeIndex},
						new BaseLibS.Param.SingleChoiceParam("New terminus"){Values=newTerminusStrings, Value=newTerminusIndex},
						new SpecificityParam("Specificities",r["Specificities"].ToString()),
						new BaseLibS.Param.StringParam("File name",r["File name"].ToString()),
					}
				);
		}

		/// <summary>
		/// Writes the same values into every selected row, so a panel applied to several rows makes
		/// their name, description and specificity identical.
		/// </summary>
		internal static void UpdateProteaseTable(BaseLibS.Param.Parameters parameters, BaseLibS.Table.DataRow2[] selectedRows)
		{
			string[] specCol = ((EnzymeParam)parameters.GetParam("Specificity")).Value2;
			string stringValue = StringUtils.Concat(",", specCol);
			foreach (DataRow2 row in selectedRows)
			{
				row["Specificity"] = stringValue;
			}
			UpdateStringParameter("Name", parameters, selectedRows);
			UpdateStringParameter("Description", parameters, selectedRows);
			UpdateUser(selectedRows);
		}

		/// <summary>
		/// Choice indexes are mapped back through the same arrays the panel offered as values. All
		/// edited fields are copied to every selected row, and UpdateUser runs last.
		/// </summary>
		internal static void UpdateModificationTable(BaseLibS.Param.Parameters parameters, BaseLibS.Table.DataRow2[] selectedRows)
		{
			string spec = ((SpecificityParam)parameters.GetParam("Specificities")).Value2;
			foreach (DataRow2 row in selectedRows)
			{
				row["Specificities"] = spec;
			}
			int intValue = parameters.GetParam<int>("New terminus").Value2;
			foreach (DataRow2 row in selectedRows)
			{
				row["New terminus"] = newTerminusStrings[intValue];
			}
			intValue = parameters.GetParam<int>("Type").Value2;
			foreach (DataRow2 row in selectedRows)
			{
				row["Type"] = typeStrings[intValue];
			}
			string stringValue = ((CompositionParam)parameters.GetParam("Composition")).Value2;
			foreach (DataRow2 row in selectedRows)
			{
				row["Composition"] = stringValue;
			}
			intValue = parameters.GetParam<int>("Position").Value2;
			foreach (DataRow2 row in selectedRows)
			{
				row["Position"] = positionStrings[intValue];
			}
			string filename = parameters.GetParam<string>("File name").Value2;
			foreach (DataRow2 row in selectedRows)
			{
				row["File name"] = filename;
			}
			UpdateStringParameter("Name", parameters, selectedRows);
			UpdateStringParameter("Description", parameters, selectedRows);
			UpdateUser(selectedRows);
		}


		/// <summary>
		/// The file name is written before the taxonomy check. If the chosen taxonomy ID is
		/// unknown, the method returns early, leaving the parse rules, source, user and date
		/// unchanged.
		/// </summary>
		internal static void UpdateDatabaseTable(BaseLibS.Param.Parameters parameters, BaseLibS.Table.DataRow2[] selectedRows)
		{
			string fi = parameters.GetParam<string>(fileNameName).Value2;
			foreach (DataRow2 row in selectedRows)
			{
				row[fileNameName] = fi;
			}
			int tax = ((TaxonomyParam)parameters.GetParam("Taxonomy")).Value2;
			TaxonomyItems items = TaxonomyItems.GetTaxonomyItems();
			if (!items.taxId2Item.ContainsKey(tax))
			{
				return;
			}
			// The organism name is looked up from the ID, so the two cells always change together.
			string specie = items.taxId2Item[tax].GetScientificName();
			foreach (DataRow2 row in selectedRows)
			{
				row["Taxonomy ID"] = tax;
				row["Organism"] = specie;
			}
			// Reads the rules in the order CreateDatabasesParamPanel built them.
			string[] ru = parameters.GetParam<string[]>("Parse rules").Value2;
			foreach (DataRow2 row in selectedRows)
			{
				row[identifierParseRuleName] = ru[0];
				row[descriptionParseRuleName] = ru[1];
				row[taxonomyParseRuleName] = ru[2];
				row[varParseRuleName] = ru[3];
				row[modParseRuleName] = ru[4];
			}
			UpdateStringParameter("Source", parameters, selectedRows);
			UpdateUser(selectedRows);
		}

		/// <summary>
		/// Stamps local time and the OS account name on each row; the Save methods store these
		/// values as-is.
		/// </summary>
		internal static void UpdateUser(BaseLibS.Table.DataRow2[] selectedRows)
		{
			foreach (DataRow2 row in selectedRows)
			{
				row["Last modified"] = DateTime.Now;
				row["User"] = Environment.UserName;
			}
		}

		/// <summary>
		/// The parameter name doubles as the column name, so the panel parameter and the column
		/// must share the same text.
		/// </summary>
		internal static void UpdateStringParameter(string paramName, BaseLibS.Param.Parameters parameters, BaseLibS.Table.DataRow2[] selectedRows)
		{
			string value = parameters.GetParam<string>(paramName).Value2;
			foreach (DataRow2 row in selectedRows)
			{
				row[paramName] = value;
			}
		}
	}
}
