/*
 * Converts between the stored crosslinker list and an editable string table, and builds and
 * applies the parameter panel used to edit its rows. ReadCrosslinkTable turns each CrossLinker
 * into a row, with flags as "+" or empty text and positions as display strings. SaveCrosslinkTable
 * reverses that mapping, writes crosslinks.xml in the config folder and then calls
 * Tables.ClearCrosslinks. CreateCrosslinksParamPanel builds parameters from one row, and
 * UpdateCrosslinkTable copies the edited values onto every selected row; both are keyed by the
 * same column-name constants. CompositionParam is a string parameter whose control shows a
 * composition together with its computed mass.
 */
#nullable enable

using System;

using BaseLibS.Mol;
using BaseLibS.Param;
using BaseLibS.Table;
using BaseLibS.Util;


namespace DorleRaPLib.AndromedaConf
{
	internal static class AndromedaConfigUtilCross
	{
		#region column names

		/// <summary>
		/// Each constant names both a table column and the matching parameter in the edit panel, so
		/// UpdateCrosslinkTable finds values by the names CreateCrosslinksParamPanel gave them;
		/// renaming one side alone breaks that lookup.
		/// </summary>
		internal const string Name = "Name";
		internal const string Description = "Description";
		internal const string LinkedCompostion = "Linked composition";
		internal const string HydrolizedComposition = "Hydrolyzed composition";
		internal const string Specificity1 = "Specificity 1";
		internal const string Position1 = "Position in peptide 1";
		internal const string Nterm1 = "Protein N-term 1";
		internal const string Cterm1 = "Protein C-term 1";
		internal const string Specificity2 = "Specificity 2";
		internal const string Position2 = "Position in peptide 2";
		internal const string Nterm2 = "Protein N-term 2";
		internal const string Cterm2 = "Protein C-term 2";
		internal const string Mscleavable = "MS-Cleavable";
		internal const string LongComposition = "Crosslink Fragment Long Composition";
		internal const string ShortComposition = "Crosslink Fragment Short Composition";
		internal const string CreationDate = "Creation date";
		internal const string LastModified = "Last modified";
		internal const string User = "User";

		#endregion


		/// <summary>
		/// Builds one row per crosslinker in the order the list is returned. Booleans become "+" or
		/// empty text. The long and short fragment compositions are shown only for MS-cleavable
		/// crosslinkers, so a non-cleavable one yields empty strings even if it has compositions
		/// set.
		/// </summary>
		internal static DataTable2 ReadCrosslinkTable()
		{
			CrossLinker[] crossLinkers = Tables.ReadCrossLinkList();
			DataTable2 cTable = new DataTable2("databases");
			cTable.AddColumn(Name, 80, ColumnType.String);
			cTable.AddColumn(Description, 150, ColumnType.String);
			cTable.AddColumn(LinkedCompostion, 80, ColumnType.String);
			cTable.AddColumn(HydrolizedComposition, 80, ColumnType.String);
			cTable.AddColumn(Specificity1, 80, ColumnType.String);
			cTable.AddColumn(Position1, 80, ColumnType.String);
			cTable.AddColumn(Nterm1, 60, ColumnType.String);
			cTable.AddColumn(Cterm1, 60, ColumnType.String);
			cTable.AddColumn(Specificity2, 80, ColumnType.String);
			cTable.AddColumn(Position2, 80, ColumnType.String);
			cTable.AddColumn(Nterm2, 60, ColumnType.String);
			cTable.AddColumn(Cterm2, 60, ColumnType.String);
			cTable.AddColumn(Mscleavable, 90, ColumnType.String);
			cTable.AddColumn(LongComposition, 120, ColumnType.String);
			cTable.AddColumn(ShortComposition, 120, ColumnType.String);
			cTable.AddColumn(CreationDate, 80, ColumnType.DateTime);
			cTable.AddColumn(LastModified, 80, ColumnType.DateTime);
			cTable.AddColumn(User, 60, ColumnType.String);

			foreach (CrossLinker crossLinker in crossLinkers)
			{
				DataRow2 cRow = cTable.NewRow();
				cRow[Name] = crossLinker.Name;
				cRow[Description] = crossLinker.Description;
				cRow[LinkedCompostion] = crossLinker.LinkedComposition;
				cRow[HydrolizedComposition] = crossLinker.HydrolyzedComposition;
				cRow[Specificity1] = crossLinker.Specificity1;
				cRow[Position1] = AndromedaConfigUtil.PositionToString(crossLinker.Position1);
				cRow[Nterm1] = crossLinker.DoesCrosslinkProteinNterm1 ? "+" : "";
				cRow[Cterm1] = crossLinker.DoesCrosslinkProteinCterm1 ? "+" : "";
				cRow[Specificity2] = crossLinker.Specificity2;
				cRow[Position2] = AndromedaConfigUtil.PositionToString(crossLinker.Position2);
				cRow[Nterm2] = crossLinker.DoesCrosslinkProteinNterm2 ? "+" : "";
				cRow[Cterm2] = crossLinker.DoesCrosslinkProteinCterm2 ? "+" : "";
				cRow[Mscleavable] = crossLinker.IsMsCleavableCrosslinker ? "+" : "";
				cRow[LongComposition] = crossLinker.IsMsCleavableCrosslinker ? crossLinker.CrossFragmentLongComposition : "";
				cRow[ShortComposition] = crossLinker.IsMsCleavableCrosslinker ? crossLinker.CrossFragmentShortComposition : "";
				cRow[CreationDate] = crossLinker.CreationDate;
				cRow[LastModified] = crossLinker.ModifiedDate;
				cRow[User] = crossLinker.User;
				cTable.AddRow(cRow);
			}
			return cTable;
		}


		/// <summary>
		/// Rebuilds the whole crosslinker list from the table and writes it in place of the file's
		/// content rather than merging with it. Text columns are read with ToString, and a flag is
		/// true only when its cell is exactly "+", matching what ReadCrosslinkTable writes; any
		/// other text, such as " +" or "yes", reads as false.
		/// </summary>
		internal static void SaveCrosslinkTable(DataTable2 t)
		{
			CrossLinker[] crosslinkers = new CrossLinker[t.RowCount];
			for (int i = 0; i < t.RowCount; i++)
			{
				DataRow2 row = t.GetRow(i);
				CrossLinker crosslinker = new CrossLinker();
				crosslinker.Name = row[Name].ToString();
				crosslinker.Description = row[Description].ToString();
				crosslinker.LinkedComposition = row[LinkedCompostion].ToString();
				crosslinker.HydrolyzedComposition = row[HydrolizedComposition].ToString();
				crosslinker.Specificity1 = row[Specificity1].ToString();
				crosslinker.Position1 = AndromedaConfigUtil.StringToPosition(row[Position1].ToString());
				crosslinker.DoesCrosslinkProteinNterm1 = row[Nterm1].ToString().Equals("+");
				crosslinker.DoesCrosslinkProteinCterm1 = row[Cterm1].ToString().Equals("+");
				crosslinker.Specificity2 = row[Specificity2].ToString();
				crosslinker.Position2 = AndromedaConfigUtil.StringToPosition(row[Position2].ToString());
				crosslinker.DoesCrosslinkProteinNterm2 = row[Nterm2].ToString().Equals("+");
				crosslinker.DoesCrosslinkProteinCterm2 = row[Cterm2].ToString().Equals("+");
				crosslinker.IsMsCleavableCrosslinker = row[Mscleavable].ToString().Equals("+");
				crosslinker.CrossFragmentLongComposition = row[LongComposition].ToString();
				crosslinker.CrossFragmentShortComposition = row[ShortComposition].ToString();
				// Date cells are cast directly, so these columns must hold DateTime values for
				// every row.
				crosslinker.CreationDate = (DateTime)row[CreationDate];
				crosslinker.ModifiedDate = (DateTime)row[LastModified];
				crosslinker.User = row[User].ToString();
				// Index is the row position narrowed to ushort, so it follows table order; for
				// example, row 3 gets index 3, while row 65536 would wrap to 0.
				crosslinker.Index = (ushort)i;
				crosslinkers[i] = crosslinker;
			}

			CrossLinkerList crosslinkerList = new CrossLinkerList();
			crosslinkerList.Crosslinks = crosslinkers;

			string path = System.IO.Path.Combine(FileUtils.GetConfigPath(), "crosslinks.xml");
			XmlSerialization.SerializeObject(crosslinkerList, path);
			// Runs after the write, so if serialization throws, this call is skipped.
			Tables.ClearCrosslinks();
		}

		/// <summary>
		/// Fills a fresh row with defaults: empty text and flags off, "Anywhere" for both
		/// positions, and "H(2) O" for both compositions. The date and user columns are left
		/// unchanged.
		/// </summary>
		internal static void NewCrosslinkRow(DataRow2 r)
		{
			r[Name] = "New crosslink";
			r[Description] = "";
			r[LinkedCompostion] = "H(2) O";
			r[HydrolizedComposition] = "H(2) O";
			r[Specificity1] = "";
			r[Position1] = "Anywhere";
			r[Nterm1] = "";
			r[Cterm1] = "";
			r[Specificity2] = "";
			r[Position2] = "Anywhere";
			r[Nterm2] = "";
			r[Cterm2] = "";
			r[Mscleavable] = "";
			r[LongComposition] = "";
			r[ShortComposition] = "";
		}

		/// <summary>
		/// Applies the whole panel to every selected row, so editing several rows at once gives
		/// them all the same values for every field, not only for fields that changed. Position
		/// parameters hold an index into the display-string arrays. For example, a choice of 0
		/// stores positionInPeptide1Strings[0] as text, which SaveCrosslinkTable later converts
		/// back with StringToPosition.
		/// </summary>
		internal static void UpdateCrosslinkTable(Parameters parameters, DataRow2[] selectedRows)
		{
			// The cast to CompositionParam relies on CreateCrosslinksParamPanel having created
			// these parameters as that type; a panel built another way would fail the cast.
			string hydrolizedComposition = ((CompositionParam)parameters.GetParam(HydrolizedComposition)).Value2;
			foreach (DataRow2 cRow in selectedRows)
				cRow[HydrolizedComposition] = hydrolizedComposition;
			string linkedComposition = ((CompositionParam)parameters.GetParam(LinkedCompostion)).Value2;
			foreach (DataRow2 cRow in selectedRows)
				cRow[LinkedCompostion] = linkedComposition;

			AndromedaConfigUtil.UpdateStringParameter(Specificity1, parameters, selectedRows);
			int position1 = parameters.GetParam<int>(Position1).Value2;
			foreach (DataRow2 cRow in selectedRows)
				cRow[Position1] = AndromedaConfigUtil.positionInPeptide1Strings[position1];

			bool nterm1 = parameters.GetParam<bool>(Nterm1).Value2;
			foreach (DataRow2 cRow in selectedRows)
				cRow[Nterm1] = nterm1 ? "+" : "";

			bool cterm1 = parameters.GetParam<bool>(Cterm1).Value2;
			foreach (DataRow2 cRow in selectedRows)
				cRow[Cterm1] = cterm1 ? "+" : "";

			AndromedaConfigUtil.UpdateStringParameter(Specificity2, parameters, selectedRows);
			int position2 = parameters.GetParam<int>(Position2).Value2;
			foreach (DataRow2 cRow in selectedRows)
				cRow[Position2] = AndromedaConfigUtil.positionInPeptide2Strings[position2];

			bool nterm2 = parameters.GetParam<bool>(Nterm2).Value2;
			foreach (DataRow2 cRow in selectedRows)
				cRow[Nterm2] = nterm2 ? "+" : "";

			bool cterm2 = parameters.GetParam<bool>(Cterm2).Value2;
			foreach (DataRow2 cRow in selectedRows)
				cRow[Cterm2] = cterm2 ? "+" : "";

			bool mscleavable = parameters.GetParam<bool>(Mscleavable).Value2;
			foreach (DataRow2 cRow in selectedRows)
				cRow[Mscleavable] = mscleavable ? "+" : "";

			string longComp = ((CompositionParam)parameters.GetParam(LongComposition)).Value2;
			foreach (DataRow2 cRow in selectedRows)
				cRow[LongComposition] = longComp;

			string shortComp = ((CompositionParam)parameters.GetParam(ShortComposition)).Value2;
			foreach (DataRow2 cRow in selectedRows)
				cRow[ShortComposition] = shortComp;

			AndromedaConfigUtil.UpdateStringParameter(Name, parameters, selectedRows);
			AndromedaConfigUtil.UpdateStringParameter(Description, parameters, selectedRows);
			AndromedaConfigUtil.UpdateUser(selectedRows);
		}

		/// <summary>
		/// Builds the edit panel for one row, with parameters in the order the panel shows them.
		/// Position cells are mapped back to a choice index through GetIndexForPositionInPeptide,
		/// which gets both the main and the alternative string arrays so either form of stored text
		/// can select an entry. Null composition and flag cells fall back to empty text or false.
		/// </summary>
		internal static Parameters CreateCrosslinksParamPanel(DataRow2 r)
		{
			int position1 = AndromedaConfigUtil.GetIndexForPositionInPeptide(r, Position1, AndromedaConfigUtil.positionInPeptide1Strings,
				AndromedaConfigUtil.altPositionInPeptide1Strings);
			int position2 = AndromedaConfigUtil.GetIndexForPositionInPeptide(r, Position2, AndromedaConfigUtil.positionInPeptide2Strings,
				AndromedaConfigUtil.altPositionInPeptide2Strings);
			object linkedComposition = r[LinkedCompostion];
			object hydrolyzedComposition = r[HydrolizedComposition];
			object nterm1 = r[Nterm1];
			object cterm1 = r[Cterm1];
			object nterm2 = r[Nterm2];
			object cterm2 = r[Cterm2];
			object mscleavable = r[Mscleavable];
			bool nterm1Bool = nterm1 != null && nterm1.ToString().Equals("+");
			bool cterm1Bool = cterm1 != null && cterm1.ToString().Equals("+");
			bool nterm2Bool = nterm2 != null && nterm2.ToString().Equals("+");
			bool cterm2Bool = cterm2 != null && cterm2.ToString().Equals("+");
			bool mscleavableBool = mscleavable != null && mscleavable.ToString().Equals("+");
			object longf = r[LongComposition];
			object shortf = r[ShortComposition];
			return new Parameters(new StringParam(Name, r[Name].ToString()), new StringParam(Description, r[Description].ToString()),
				new CompositionParam(LinkedCompostion, linkedComposition != null ? linkedComposition.ToString() : ""),
				new CompositionParam(HydrolizedComposition, hydrolyzedComposition != null ? hydrolyzedComposition.ToString() : ""),
				new StringParam(Specificity1, r[Specificity1].ToString()), new SingleChoiceParam(Position1) {Values = AndromedaConfigUtil.positionInPeptide1Strings, Value = position1},
				new BoolParam(Nterm1, nterm1Bool), new BoolParam(Cterm1, cterm1Bool), new StringParam(Specificity2, r[Specificity2].ToString()),
				new SingleChoiceParam(Position2) {Values = AndromedaConfigUtil.positionInPeptide2Strings, Value = position2},
				new BoolParam(Nterm2, nterm2Bool), new BoolParam(Cterm2, cterm2Bool),
				new BoolParam(Mscleavable, mscleavableBool),
				new CompositionParam(LongComposition, longf != null ? longf.ToString() : ""),
				new CompositionParam(ShortComposition, shortf != null ? shortf.ToString() : ""));
		}
	}

	/// <summary>
	/// Serializable string parameter holding a chemical composition; the control field is excluded
	/// from serialization, so a serialized parameter does not carry its UI control.
	/// </summary>
	[Serializable]
	public class CompositionParam : Parameter<string>
	{
		[NonSerialized()]
		private CompositionControl control;

		public CompositionParam(string name)
			: this(name, "")
		{
		}

		/// <summary>
		/// The initial value also becomes the default.
		/// </summary>
		public CompositionParam(string name, string value)
			: base(name)
		{
			Value = value;
			Default = value;
		}

		public override string StringValue
		{
			get { return Value; }
			set { Value = value; }
		}

		/// <summary>
		/// Reads from the control made by CreateControl, so CreateControl must run first. A null
		/// default is replaced with empty text.
		/// </summary>
		public override void SetValueFromControl()
		{
			Value = control.Composition;
			if (Default == null)
				Default = "";
		}

		public override void UpdateControlFromValue()
		{
			// The mass label is recomputed from the same composition text, so the composition and
			// its mass stay in step whenever the value is pushed to the control.
			control.Composition = Value;
			control.MassLabel = Parser.ToString(ChemElements.GetMassFromComposition(Value));
		}

		/// <summary>
		/// Resets the value to empty text but keeps an existing default; only a null default is
		/// replaced with empty text.
		/// </summary>
		public override void Clear()
		{
			Value = "";
			if (Default == null)
				Default = "";
		}

		/// <summary>
		/// Stores the new control so that SetValueFromControl and UpdateControlFromValue act on it;
		/// each call replaces any control stored earlier.
		/// </summary>
		public override object CreateControl()
		{
			return control = new CompositionControl {Composition = Value};
		}
	}
}
