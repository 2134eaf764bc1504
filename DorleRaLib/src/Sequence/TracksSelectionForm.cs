/*
 * Lets the user choose which sequence tracks are shown. A two-column table holds a name and a
 * Visible flag for each track. Its first four rows are fixed tracks, and the remaining rows are
 * UniProt feature types. The Add and Remove buttons set the flag for the selected rows and tell
 * the owning sequence model to recompute its layout. GetTracks turns the rows marked visible into
 * DisplayTrack objects in table order, and TrackCount counts the same rows, so both always agree.
 */
using System.ComponentModel;
using System.Windows.Forms;

using System.Collections.Generic;
using BaseLib.Forms;
using BaseLib.Forms.Table;
using BaseLibS.Param;
using BaseLibS.Parse.Uniprot;
using BaseLibS.Table;
using BaseLibS.Util;
using MsLib.Sequence;

namespace DorleRaLib.Sequence
{
    public class TracksSelectionForm : Form
    {
        /// <summary>
        /// Must match the four fixed rows added first in Init and the four positional checks in
        /// GetTracks.
        /// </summary>
        public static int numFixedItems = 4;

        /// <summary>
        /// Must be set before either button is clicked, because both handlers call TracksChanged on
        /// it.
        /// </summary>
        public DorleRaMultiSequenceModel SequenceWindow { get; set; }

        readonly DataTable2 table;

        private IContainer components = null;
        private ToolStrip toolStrip1;
        private ToolStripButton addButton;
        private ToolStripButton removeButton;
        private TableView tableView1;


        public TracksSelectionForm()
        {
            InitializeComponent();
            addButton.Click += AddButton_OnClick;
            removeButton.Click += RemoveButton_OnClick;
            tableView1.ColumnHeaderHeight = 22;
            // This overrides the Sortable value set in InitializeComponent. GetTracks reads rows
            // by position, so the row order must not change.
            tableView1.Sortable = false;
            table = CreateTableModel();
            tableView1.TableModel = table;
        }
        static DataTable2 CreateTableModel()
        {
            var table = new DataTable2("TracksTable", "");
            table.AddColumn("Name", 215, ColumnType.StringReadOnly, "");
            table.AddColumn("Visible", 50, ColumnType.Boolean, "");
            return table;
        }
        protected override void OnClosing(CancelEventArgs e)
        {
            // Closing only hides the form, so the table and its flags survive for the next time it
            // is shown.
            e.Cancel = true;
            Visible = false;
        }

        public TableView TracksTableView1 => tableView1;
        /// <summary>
        /// Counts rows whose Visible column (index 1) is true.
        /// </summary>
        public int TrackCount
        {
            get
            {
                int count = 0;
                for (int i = 0; i < table.RowCount; i++)
                {
                    if ((bool)table.GetEntry(i, 1))
                    {
                        count++;
                    }
                }
                return count;
            }
        }
        /// <summary>
        /// Appends rows to the table. The fixed rows must come first because GetTracks reads them
        /// at positions 0 to 3.
        /// </summary>
        public void Init(FeatureType[] allFeatureTypes1)
        {
            AddRow("Sequence", true);
            AddRow("Known mods", true);
            AddRow("Measured mods", true);
            AddRow("Domains", true);
            foreach (FeatureType featureType in allFeatureTypes1)
            {
                // The "UniProt:" prefix marks feature tracks and is removed again in
                // GetUniprotFeatureInfo.
                AddRow("UniProt:" + featureType.UniprotName, false);
            }
        }
        public void AddRow(string name, bool visible)
        {
            DataRow2 row = table.NewRow();
            row["Name"] = name;
            row["Visible"] = visible;
            table.AddRow(row);
        }
        internal DisplayTrack[] GetTracks()
        {
            var displayTracks = new List<DisplayTrack>();
            if ((bool)table.GetEntry(0, 1))
            {
                // Sequence
                displayTracks.Add(new DisplayTrackSequence());
            }
            if ((bool)table.GetEntry(1, 1))
            {
                // Known mods
                displayTracks.Add(new DisplayTrackKnownMods());
            }
            if ((bool)table.GetEntry(2, 1))
            {
                // Measured mods
                displayTracks.Add(new DisplayTrackMeasuredMods());
            }
            if ((bool)table.GetEntry(3, 1))
            {
                // PFAM domains
                displayTracks.Add(new DisplayTrackPfamDomains());
            }
            // The full row name, including its prefix, becomes the title of the UniProt feature
            // track.
            for (int i = numFixedItems; i < table.RowCount; i++)
            {
                if ((bool)table.GetEntry(i, 1))
                {
                    displayTracks.Add(new DisplayTrackUniprotFeature((string)table.GetEntry(i, 0)));
                }
            }
            return displayTracks.ToArray();
        }

        #region Event handlers


        /// <summary>
        /// An empty selection only shows a message. Otherwise the selected rows are set visible,
        /// even if they already were, and the layout is recomputed.
        /// </summary>
        void AddButton_OnClick(object sender, System.EventArgs e)
        {
            int[] sel = tableView1.GetSelectedRows();
            if (sel.Length == 0)
            {
                MessageBox.Show(Loc.PleaseSelectSomeRows);
                return;
            }
            foreach (int i in sel)
            {
                table.SetEntry(i, 1, true);
            }
            SequenceWindow.TracksChanged();
        }

        void RemoveButton_OnClick(object sender, System.EventArgs e)
        {
            int[] sel = tableView1.GetSelectedRows();
            if (sel.Length == 0)
            {
                MessageBox.Show(Loc.PleaseSelectSomeRows);
                return;
            }
            foreach (int i in sel)
            {
                table.SetEntry(i, 1, false);
            }
            SequenceWindow.TracksChanged();
        }

        #endregion

        protected override void Dispose(bool disposing)
        {
            if (disposing && components != null)
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Builds the controls. The constructor afterwards sets ColumnHeaderHeight to 22 and
        /// Sortable to false, replacing the values set here.
        /// </summary>
        private void InitializeComponent()
        {
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(TracksSelectionForm));
            toolStrip1 = new ToolStrip();
            addButton = new ToolStripButton();
            removeButton = new ToolStripButton();
            tableView1 = new TableView();
            toolStrip1.SuspendLayout();
            SuspendLayout();
            // 
            // toolStrip1
            // 
            toolStrip1.Items.AddRange(new ToolStripItem[] {
            addButton,
            removeButton});
            toolStrip1.Location = new System.Drawing.Point(0, 0);
            toolStrip1.Name = "toolStrip1";
            toolStrip1.Size = new System.Drawing.Size(299, 25);
            toolStrip1.TabIndex = 0;
            toolStrip1.Text = "toolStrip1";
            // 
            // addButton
            // 
            addButton.DisplayStyle = ToolStripItemDisplayStyle.Image;
            addButton.Image = ((System.Drawing.Image)(resources.GetObject("addButton.Image")));
            addButton.ImageTransparentColor = System.Drawing.Color.Magenta;
            addButton.Name = "addButton";
            addButton.Size = new System.Drawing.Size(23, 22);
            addButton.Text = "addButton";
            addButton.ToolTipText = "Add selection";
            // 
            // removeButton
            // 
            removeButton.DisplayStyle = ToolStripItemDisplayStyle.Image;
            removeButton.Image = ((System.Drawing.Image)(resources.GetObject("removeButton.Image")));
            removeButton.ImageTransparentColor = System.Drawing.Color.Magenta;
            removeButton.Name = "removeButton";
            removeButton.Size = new System.Drawing.Size(23, 22);
            removeButton.Text = "removeButton";
            removeButton.ToolTipText = "Remove selection";
            // 
            // tableView1
            // 
            tableView1.ColumnHeaderHeight = 26;
            tableView1.Dock = DockStyle.Fill;
            tableView1.HasSelectionAgent = false;
            tableView1.Location = new System.Drawing.Point(0, 25);
            tableView1.Margin = new Padding(0);
            tableView1.MultiSelect = true;
            tableView1.Name = "tableView1";
            tableView1.RowHeaderWidth = 70;
            tableView1.Size = new System.Drawing.Size(299, 485);
            tableView1.Sortable = true;
            tableView1.TabIndex = 4;
            tableView1.TableModel = null;
            tableView1.VisibleX = 0;
            tableView1.VisibleY = 0;
            // 
            // TracksSelectionForm
            // 
            AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            AutoScaleMode = AutoScaleMode.Font;
            ClientSize = new System.Drawing.Size(299, 510);
            Controls.Add(tableView1);
            Controls.Add(toolStrip1);
            Name = "TracksSelectionForm";
            Text = "Select tracks";
            toolStrip1.ResumeLayout(false);
            toolStrip1.PerformLayout();
            ResumeLayout(false);
            PerformLayout();

        }
    }
}
