using System;
using System.Linq;
using System.Windows.Forms;
using BaseLib.Forms;
using BaseLib.Forms.Table;
using BaseLib.Param;
using BaseLibS.Param;
using BaseLibS.Table;

namespace DorleRaPLib.AndromedaConf
{
	/// <summary>
	/// The configuration of the peptide search engine: one of its tables (modifications, sequence databases,
	/// proteases, crosslinks) with the fields of the selected rows beside it. Its three ribbon groups pick the
	/// table, add, remove and move rows, and apply the fields to the selected rows or save the table to the
	/// configuration folder.
	/// </summary>
	public class AndromedaConfigControl : UserControl
	{
		public readonly CommandSectionControl dataTypeRibbonGroup = new CommandSectionControl {Text = "Data type"};
		public readonly CommandSectionControl tableActionsRibbonGroup = new CommandSectionControl {Text = "Table"};
		public readonly CommandSectionControl actionsRibbonGroup = new CommandSectionControl {Text = "Actions"};

		private readonly TableView tableView = new TableView {Dock = DockStyle.Fill, MultiSelect = true, Sortable = false};
		private readonly ParameterPanel parameterPanel = new ParameterPanel {Dock = DockStyle.Fill};
		private readonly ConfigTable[] configTables;
		private ConfigTable current;
		private DataTable2 table;
		private Parameters parameters;

		/// <summary>How one configuration table is read, saved, filled and edited.</summary>
		private class ConfigTable
		{
			public string Name;
			public Func<DataTable2> Read;
			public Action<DataTable2> Save;
			public Action<DataRow2> NewRow;
			public Func<DataRow2, Parameters> CreateParameters;
			public Action<Parameters, DataRow2[]> Update;
			public ToolStripButton Button;
		}

		public AndromedaConfigControl()
		{
			configTables = new[]
			{
				new ConfigTable
				{
					Name = "Modifications", Read = AndromedaConfigUtil.ReadModificationsTable, Save = AndromedaConfigUtil.SaveModificationsTable,
					NewRow = AndromedaConfigUtil.NewModificationRow, CreateParameters = AndromedaConfigUtil.CreateModificationParamPanel,
					Update = AndromedaConfigUtil.UpdateModificationTable
				},
				new ConfigTable
				{
					Name = "Sequences", Read = AndromedaConfigUtil.ReadDatabaseTable, Save = AndromedaConfigUtil.SaveDatabaseTable,
					NewRow = AndromedaConfigUtil.NewDatabaseRow, CreateParameters = AndromedaConfigUtil.CreateDatabasesParamPanel,
					Update = AndromedaConfigUtil.UpdateDatabaseTable
				},
				new ConfigTable
				{
					Name = "Proteases", Read = AndromedaConfigUtil.ReadProteasesTable, Save = AndromedaConfigUtil.SaveProteasesTable,
					NewRow = AndromedaConfigUtil.NewProteaseRow, CreateParameters = AndromedaConfigUtil.CreateProteaseParamPanel,
					Update = AndromedaConfigUtil.UpdateProteaseTable
				},
				new ConfigTable
				{
					Name = "Crosslinks", Read = AndromedaConfigUtilCross.ReadCrosslinkTable, Save = AndromedaConfigUtilCross.SaveCrosslinkTable,
					NewRow = AndromedaConfigUtilCross.NewCrosslinkRow, CreateParameters = AndromedaConfigUtilCross.CreateCrosslinksParamPanel,
					Update = AndromedaConfigUtilCross.UpdateCrosslinkTable
				}
			};
			foreach (ConfigTable t in configTables)
			{
				ConfigTable t1 = t;
				t.Button = new ToolStripButton {Text = t.Name};
				t.Button.Click += (s, e) => ShowTable(t1);
				dataTypeRibbonGroup.Buttons.Add(t.Button);
			}
			tableActionsRibbonGroup.Buttons.Add(Button("Add", AddRow));
			tableActionsRibbonGroup.Buttons.Add(Button("Remove", RemoveRows));
			tableActionsRibbonGroup.Buttons.Add(Button("Up", MoveUp));
			tableActionsRibbonGroup.Buttons.Add(Button("Down", MoveDown));
			actionsRibbonGroup.Buttons.Add(Button("Apply", Apply));
			actionsRibbonGroup.Buttons.Add(Button("Save", Save));
			var split = new SplitContainer {Dock = DockStyle.Fill, SplitterDistance = 500};
			split.Panel1.Controls.Add(tableView);
			split.Panel2.Controls.Add(parameterPanel);
			Controls.Add(split);
			tableView.SelectionChanged += (s, e) => ShowSelected();
			ShowTable(configTables[0]);
		}

		private static ToolStripButton Button(string text, Action action)
		{
			var b = new ToolStripButton {Text = text};
			b.Click += (s, e) => action();
			return b;
		}

		/// <summary>The table shown and edited.</summary>
		public DataTable2 Table => table;

		/// <summary>The fields of the selected rows, as Apply writes them back.</summary>
		public Parameters Parameters => parameters;

		/// <summary>Shows the named configuration table ("Modifications", "Sequences", "Proteases" or "Crosslinks").</summary>
		public void ShowTable(string name)
		{
			ShowTable(configTables.First(t => t.Name == name));
		}

		private void ShowTable(ConfigTable t)
		{
			current = t;
			foreach (ConfigTable c in configTables)
			{
				c.Button.Checked = c == t;
			}
			table = t.Read();
			tableView.TableModel = table;
			ShowSelected();
		}

		private DataRow2[] SelectedRows => tableView.GetSelectedRows().Select(i => table.GetRow(i)).ToArray();

		private void ShowSelected()
		{
			DataRow2[] rows = SelectedRows;
			parameters = rows.Length == 0 ? null : current.CreateParameters(rows[0]);
			parameterPanel.Init(parameters ?? new Parameters());
		}

		/// <summary>Writes the fields into every selected row.</summary>
		public void Apply()
		{
			DataRow2[] rows = SelectedRows;
			if (parameters == null || rows.Length == 0)
			{
				return;
			}
			current.Update(parameters, rows);
			tableView.Invalidate(true);
		}

		/// <summary>Writes the table into its file in the configuration folder.</summary>
		public void Save()
		{
			current.Save(table);
		}

		/// <summary>Adds a row with the table's defaults, dated now, and selects it.</summary>
		public void AddRow()
		{
			DataRow2 row = table.NewRow();
			current.NewRow(row);
			row["Creation date"] = DateTime.Now;
			AndromedaConfigUtil.UpdateUser(new[] {row});
			table.AddRow(row);
			tableView.SetCounts();
			tableView.SetSelectedRowsAndMove(new[] {(int) table.RowCount - 1});
		}

		private void RemoveRows()
		{
			table.RemoveRows(tableView.GetSelectedRows());
			tableView.SetCounts();
			ShowSelected();
		}

		/// <summary>Moves the first run of consecutive selected rows one place down.</summary>
		private void MoveDown()
		{
			int[] run = AndromedaConfigUtil.ToBeMovedDown(tableView.GetSelectedRows());
			if (run.Length == 0 || run[run.Length - 1] >= table.RowCount - 1)
			{
				return;
			}
			DataRow2 below = table.Rows[run[run.Length - 1] + 1];
			table.Rows.RemoveAt(run[run.Length - 1] + 1);
			table.Rows.Insert(run[0], below);
			tableView.SetSelectedRows(run.Select(i => i + 1).ToArray());
			tableView.Invalidate(true);
		}

		/// <summary>Moves the last run of consecutive selected rows one place up.</summary>
		private void MoveUp()
		{
			int[] run = AndromedaConfigUtil.ToBeMovedUp(tableView.GetSelectedRows());
			if (run.Length == 0 || run[0] == 0)
			{
				return;
			}
			DataRow2 above = table.Rows[run[0] - 1];
			table.Rows.RemoveAt(run[0] - 1);
			table.Rows.Insert(run[run.Length - 1], above);
			tableView.SetSelectedRows(run.Select(i => i - 1).ToArray());
			tableView.Invalidate(true);
		}
	}
}
