/*
 * Presents the serialized result tables of a combined output folder as nested tabs and ties them
 * together: scans, identifications, features and metadata, plus one sites tab per internal
 * modification. The constructor builds every fixed view, tab and tool strip. SetResultTables then
 * loads, on the UI thread, whichever table files exist, and AddModButtons adds per-modification
 * buttons afterwards. Selection handlers turn selected rows into raw file names with scan indices
 * and write them to the shared settings object, whose changes come back through SelectMs2. Toolbar
 * buttons copy ID columns from one table's selection into another table's selection, and export or
 * copy peak lists read from raw files.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using BaseLib.Forms.Table;
using BaseLibS.Mol;
using BaseLibS.Num;
using BaseLibS.Table;
using DorleRaLib.Sequence;
using DorleRaLibS.Base;
using DorleRaLibS.Data;
using DorleRaLibS.Domains.Peptides.Basic;
using DorleRaLibS.Domains.Peptides.Data;
using DorleRaLibS.Domains.Peptides.Table;
using MsLib.Data.Evidence;
using MsLib.Data.Protein;
using UtilsWf.Msa;
using BaseLibS.Ms;
using BaseLibS.Ms.Data.Protein;
using MsLib.Search;

namespace DorleRaLib.Forms
{
    public partial class TableControlShotgun : Control
    {
        /// <summary>
        /// Factory set by SetResultTables. Each call opens a new ProteinSet on the "ps" path inside
        /// the combined folder. It is handed to the sequence model on every sequence update instead
        /// of being opened up front.
        /// </summary>
        private Func<ProteinSet> createProteinSet;
        /// <summary>
        /// Indexed in the order returned by GetInternalModifications: entry i is the sites table
        /// for modification i, and siteViews[i] is its view. Both arrays are created by
        /// AddSiteTabPages and filled by SetSiteTables. The per-modification buttons address
        /// siteViews by the same index.
        /// </summary>
        private VirtualDataTable[] siteTables;
        private TableView[] siteViews;
        /// <summary>
        /// These models are kept in fields after loading. Each stays null when its file is missing
        /// or when building it throws.
        /// </summary>
        private VirtualDataTable msmsTable;
        private VirtualDataTable crosslinkMsmsTable;
        VirtualDataTable fragmentTable;
        VirtualDataTable msmsScansTable;
        VirtualDataTable proteinGroupTable;
        /// <summary>
        /// Assigned inside the UI-thread callback of SetResultTables. ExportPeakList reads its
        /// MS/MS precursor shift, and ShowEvidenceInMap1 uses it to turn a raw file index into a
        /// file name.
        /// </summary>
        DorleRaParams mqpar;

        /// <summary>
        /// Both must be assigned before results are set: UpdateSequenceWindow fills
        /// MultiSequenceModel and then resets SequenceWindow, and SetResultTables calls
        /// MultiSequenceModel.Init.
        /// </summary>
        public UtilsWf.Msa.MultiSequenceControl SequenceWindow { get; set; }
        public DorleRaMultiSequenceModel MultiSequenceModel { get; set; }

        /// <summary>
        /// Mirrors a spectrum selection into the MS/MS scans table. A row is selected and scrolled
        /// to when its Raw file equals fileName (exact, case-sensitive comparison) and its Scan
        /// index is in inds. For example, fileName "runA" with inds {10, 12} selects only the runA
        /// rows with Scan index 10 or 12. It is reached through the settings' PropertyChanged
        /// handler attached in SetMsMsScansTable.
        /// </summary>
        public void SelectMs2(string fileName, int[] inds)
        {
            // A set flag means the change came from the dictionary overload below. The flag is
            // consumed and the table selection is left alone, so a selection started in this
            // control is not echoed back into the scans table.
            if (this.ms2SelectionChangedByMe)
            {
                this.ms2SelectionChangedByMe = false;
                return;
            }
            // The hash set gives constant-time membership tests while every row of the model is
            // scanned.
            HashSet<int> selInds = new HashSet<int>(inds);
            List<int> rowsToSel = new List<int>();
            TableView tableView = msmsScansTableView;
            ITableModel gridModel = tableView.TableModel;
            if (gridModel == null) return;
            object o;
            int rowCount = gridModel.RowCount;
            for (int i = 0; i < rowCount; i++)
            {
                o = gridModel.GetEntry(i, "Scan index");
                if (o == null) continue;
                // Entries whose text is "nan" in any case are skipped before conversion, because
                // Convert.ToInt32 would throw on them.
                if (o.ToString().ToLower().Equals("nan")) continue;
                int ind = Convert.ToInt32(o);
                o = gridModel.GetEntry(i, "Raw file");
                if (o == null) continue;
                string rn = Convert.ToString(o);
                if (!fileName.Equals(rn)) continue;
                if (selInds.Contains(ind)) rowsToSel.Add(i);
            }
            msmsScansTableView.SetSelectedRowsAndMove(rowsToSel);
        }

        /// <summary>
        /// Publishes a selection to the shared settings, forwarding only one raw file. That is the
        /// currently selected file if the dictionary holds it; otherwise it is the first key the
        /// dictionary yields, which then becomes the selected file. For {"runA":[3,5], "runB":[7]}
        /// with runB already selected, only [7] is published.
        /// </summary>
        internal void SelectMs2(Dictionary<string, List<int>> toSelect)
        {
            if (this.ms2SelectionChangedByMe)
            {
                this.ms2SelectionChangedByMe = false;
                return;
            }
            // A null or empty selection leaves the settings untouched, so deselecting all rows
            // keeps the last spectrum shown.
            if (toSelect == null || toSelect.Count == 0) return;
            if (!toSelect.ContainsKey(this.tableControlShotgunSettings.SelectedFileName)) this.tableControlShotgunSettings.SelectedFileName = toSelect.Keys.First();
            // The flag is raised before SelectedMs2Indices is assigned. If the settings report
            // that change, the handler from SetMsMsScansTable lands in the other overload, which
            // clears the flag and returns. If no change is reported, the flag stays set and the
            // next SelectMs2 call of either overload returns early instead.
            this.ms2SelectionChangedByMe = true;
            this.tableControlShotgunSettings.SelectedMs2Indices = toSelect[this.tableControlShotgunSettings.SelectedFileName];
        }

        /// <summary>
        /// Hands the parallel per-group arrays to the sequence model, with a display model built on
        /// the current table data, then resets the sequence window. Passing all arrays empty clears
        /// the display; the show-sequences toggles do this when switched off.
        /// </summary>
        private void UpdateSequenceWindow(int[] groupIndices, string[][] proteinIds, int[][] pepIds, bool[][] razor, int[][] proteinLengths)
        {
            MultiSequenceModel.UpdateSequenceDisplay(groupIndices, proteinIds, pepIds, razor, proteinLengths, createProteinSet, new SequenceDisplayModel(tableControlData));
            SequenceWindow.ResetDisplay();
        }

        /// <summary>
        /// Returns without building anything when the parameters or the variable modification list
        /// are missing. Otherwise the work runs on the UI thread through Invoke, which waits until
        /// it completes. CreateHandle is forced first because Invoke needs a window handle. Site
        /// tabs are created before FillTables because SetSiteTables fills the arrays
        /// AddSiteTabPages allocates, and the sequence model is initialised with all feature types
        /// last.
        /// </summary>
        public void SetResultTables(string combinedFolder, ITableControlData tableControlData1)
        {
            // Stored before the early returns, so the data is kept even when nothing else loads.
            // ShowEvidenceInMap1, AddModButtons and the sequence display read this field.
            this.tableControlData = tableControlData1;

            // A hard cast: parameters of another type throw here, while null passes the cast and
            // triggers the return below.
            DorleRaParams mqpar = (DorleRaParams)tableControlData1.GetMqParams();
            if (mqpar == null) return;
            if (tableControlData1.AllVarMods == null) return;

            if (!IsHandleCreated) CreateHandle();
            Invoke(new Action(() =>
            {
                AddSiteTabPages(tableControlData1);
                this.mqpar = mqpar;

                // Only the folder is captured, so the protein set is opened when the sequence
                // model calls the factory, not while the tables load.
                this.createProteinSet = () =>
                {
                    return new ProteinSet(combinedFolder + Path.DirectorySeparatorChar + "ps");
                };

                FillTables(combinedFolder, tableControlData1, mqpar);
                MultiSequenceModel.Init(tableControlData1.GetAllFeatureTypes());
                // Invalidate(true) also repaints every child control, so the newly attached table
                // models get drawn.
                Invalidate(true);
            }));   
        }

        /// <summary>
        /// Creates one tab, one view and one per-site state slot for each internal modification, in
        /// the order returned; that order is the site index used everywhere else. Every site starts
        /// with spectrum mode None. The sequence flags start false because the bool array is new.
        /// </summary>
        private void AddSiteTabPages(ICombinedDataProvider combinedData)
        {
            string[] mods = combinedData.GetInternalModifications();
            this.showMsmsFromSite = new ShowMsmsFromSite[mods.Length];
            this.showProteinSequencesFromSite = new bool[mods.Length];
            for (int i = 0; i < showMsmsFromSite.Length; i++) showMsmsFromSite[i] = ShowMsmsFromSite.None;

            this.siteTables = new VirtualDataTable[mods.Length];
            this.siteViews = new TableView[mods.Length];

            for (int i = 0; i < mods.Length; i++)
                this.siteViews[i] = AddTabPage(mods[i], i);
        }
        private ShowMsmsFromSite[] showMsmsFromSite;

        /// <summary>
        /// Builds a modification's sites tab: a view filling the page and a tool strip with a
        /// three-way spectrum mode, a show-sequences toggle and ID transfer buttons. The handlers
        /// look up siteViews[siteIndex] at click time. This works because AddSiteTabPages stores
        /// the returned view in that slot right after this method returns.
        /// </summary>
        private TableView AddTabPage(string mod, int siteIndex)
        {
            TabPage tabPage = new TabPage
            {
                TabIndex = siteIndex,
                Text = mod,
                Margin = new Padding(0),
                Dock = DockStyle.Fill,
            };

            TableView table = new TableView
            {
                Margin = new Padding(0),
                Dock = DockStyle.Fill,
            };
            // The tab is appended to the identifications tabs, after the fixed pages the
            // constructor added.
            identificationsTabControl.Controls.Add(tabPage);
            tabPage.Controls.Add(table);

            ToolStrip toolStrip = new ToolStrip();

            // The split button's text shows the current mode. Its three drop-down items act as
            // radio buttons: each click checks one item and unchecks the other two.
            ToolStripSplitButton displaySpectrumButton = new ToolStripSplitButton
            {
                Width = 113,
                Height = 20,
                Text = "None",
                Margin = new Padding(0, 1, 1, 1),
                ToolTipText = "Which peaks to show",
            };

            var noneItem = new ToolStripMenuItem { Text = "None", Checked = true };
            var bestIdItem = new ToolStripMenuItem { Text = "Best identified" };
            var bestLocalItem = new ToolStripMenuItem { Text = "Best localized" };

            // Each mode item stores the mode for this site and then re-fires the view's selection
            // change. That re-runs the handler installed in SetSiteTables, so the new mode applies
            // at once to the rows already selected.
            noneItem.Click += (sender, args) =>
            {
                displaySpectrumButton.Text = "None";
                noneItem.Checked = true;
                bestIdItem.Checked = false;
                bestLocalItem.Checked = false;
                showMsmsFromSite[siteIndex] = ShowMsmsFromSite.None;
                siteViews[siteIndex].FireSelectionChange();
            };
            bestIdItem.Click += (sender, args) =>
            {
                displaySpectrumButton.Text = "Best identified";
                noneItem.Checked = false;
                bestIdItem.Checked = true;
                bestLocalItem.Checked = false;
                showMsmsFromSite[siteIndex] = ShowMsmsFromSite.BestIdentified;
                siteViews[siteIndex].FireSelectionChange();
            };
            bestLocalItem.Click += (sender, args) =>
            {
                displaySpectrumButton.Text = "Best localized";
                noneItem.Checked = false;
                bestIdItem.Checked = false;
                bestLocalItem.Checked = true;
                showMsmsFromSite[siteIndex] = ShowMsmsFromSite.BestLocalized;
                siteViews[siteIndex].FireSelectionChange();
            };
            displaySpectrumButton.DropDownItems.Add(noneItem);
            displaySpectrumButton.DropDownItems.Add(bestIdItem);
            displaySpectrumButton.DropDownItems.Add(bestLocalItem);
            toolStrip.Items.Add(displaySpectrumButton);
            
            // The per-site flag is flipped by the handler and is not read from the button's
            // Checked state; both change on each click. Turning it on re-runs the selection
            // handler to fill the sequence window, and turning it off clears the window with empty
            // arrays.
            ToolStripButton showSequences = new ToolStripButton
            {
                Width = 150,
                Height = 22,
                BackColor = DorleRaUtil.unselectedColor,
                CheckOnClick = true,
                Text = "Show protein sequences",
            };
            showSequences.Click += (sender, args) =>
            {
                showProteinSequencesFromSite[siteIndex] = !showProteinSequencesFromSite[siteIndex];
                if (showProteinSequencesFromSite[siteIndex])
                {
                    siteViews[siteIndex].FireSelectionChange();
                } else
                {
                    if (tableControlShotgunSettings != null)
                        UpdateSequenceWindow(new int[0], new string[0][], new int[0][], new bool[0][], new int[0][]);
                }
            };
            toolStrip.Items.Add(showSequences);

            // Each transfer button reads an ID column of this site's selected rows and selects
            // those IDs as row positions in the target view. This relies on each ID in the target
            // table equalling its row position.
            toolStrip.Items.Add(GetStandardButon("Show in protein groups table", () =>
                TransferSelectedIds(siteViews[siteIndex], "Protein group IDs", proteinGroupsTableView)));

            toolStrip.Items.Add(GetStandardButon("Show in peptide table", () =>
                TransferSelectedIds(siteViews[siteIndex], "Peptide IDs", peptidesTableView)));

            toolStrip.Items.Add(GetStandardButon("Show in mod. spec. pep. table", () =>
                TransferSelectedIds(siteViews[siteIndex], "Mod. peptide IDs", modifiedPeptidesTableView)));

            toolStrip.Items.Add(GetStandardButon("Show in evidence table", () =>
                TransferSelectedIds(siteViews[siteIndex], "Evidence IDs", evidenceTableView)));

            toolStrip.Items.Add(GetStandardButon("Show in msms table", () =>
                TransferSelectedIds(siteViews[siteIndex], "MS/MS IDs", msmsTableView)));

            // The two best-spectrum buttons read single-ID columns, which GetSelectedIds handles
            // the same way as the semicolon-separated list columns above.
            toolStrip.Items.Add(GetStandardButon("Show best identified in msms table", () =>
                TransferSelectedIds(siteViews[siteIndex], "Best score MS/MS ID", msmsTableView)));

            toolStrip.Items.Add(GetStandardButon("Show best localized in msms table", () =>
                TransferSelectedIds(siteViews[siteIndex], "Best localization MS/MS ID", msmsTableView)));

            tabPage.Controls.Add(toolStrip);
            return table;
        }

        /// <summary>
        /// Sets the protein groups model only if proteinGroups.ser exists. A missing file, or an
        /// exception while building, leaves the view without a model, and the exception is
        /// discarded. The selection handler is attached outside the try, so it is attached in every
        /// case, once per call.
        /// </summary>
        private void SetProteinGroupTable(ITableControlData serverSession, DorleRaParams mqpar, string serFolder)
        {
            try
            {
                if (File.Exists(serFolder + Path.DirectorySeparatorChar + "proteinGroups.ser"))
                {
                    this.proteinGroupTable = new ProteinGroupTable(serverSession);
                    ProteinGroupTable.CreateColumns(this.proteinGroupTable, serverSession, mqpar);
                    proteinGroupsTableView.TableModel = proteinGroupTable;
                }
            }
            catch (Exception) { }
            proteinGroupsTableView.SelectionChanged += (s, e) => ProteinGroupsTableSelectionChanged();
        }

        /// <summary>
        /// Same pattern as the protein groups loader: the model is set only when peptides.ser
        /// exists and builds without throwing, and the handler is attached either way.
        /// </summary>
        private void SetPeptideTable(ITableControlData serverSession, DorleRaParams mqpar, string serFolder)
        {
            try
            {
                if (File.Exists(serFolder + Path.DirectorySeparatorChar + "peptides.ser"))
                {
                    VirtualDataTable tab = new PeptideTable(serverSession);
                    PeptideTable.CreateColumns(tab, serverSession, mqpar);
                    peptidesTableView.TableModel = tab;
                }
            }
            catch (Exception) { }
            peptidesTableView.SelectionChanged += (s, e) => PeptideGridViewSelectionChanged();
        }

        private void SetModifiedPeptideTable(ITableControlData serverSession, DorleRaParams mqpar, string serFolder)
        {
            try
            {
                if (File.Exists(serFolder + Path.DirectorySeparatorChar + "modificationSpecificPeptides.ser"))
                {
                    VirtualDataTable tab = new ModificationSpecificPeptideTable(serverSession);
                    ModificationSpecificPeptideTable.CreateColumns(tab, serverSession, mqpar);
                    modifiedPeptidesTableView.TableModel = tab;
                }
            }
            catch (Exception) { }
            modifiedPeptidesTableView.SelectionChanged += (s, e) => ModPeptideGridViewSelectionChanged();
        }

        private void SetEvidenceTable(ITableControlData serverSession, DorleRaParams mqpar, string serFolder)
        {
            try
            {
                if (File.Exists(serFolder + Path.DirectorySeparatorChar + "evidence.ser"))
                {
                    VirtualDataTable tab = new EvidenceTable(serverSession);
                    EvidenceTable.CreateColumns(tab, serverSession, mqpar);
                    evidenceTableView.TableModel = tab;
                }
            }
            catch (Exception) { }
            evidenceTableView.SelectionChanged += (s, e) => EvidenceTableSelectionChanged();
        }

        /// <summary>
        /// Unlike the peptide loaders, this one also keeps the model in msmsTable. The selection
        /// handler is a named method and is attached whether or not loading succeeds.
        /// </summary>
        private void SetMsmsTable(ITableControlData serverSession, DorleRaParams mqpar, string serFolder)
        {
            try
            {
                if (File.Exists(serFolder + Path.DirectorySeparatorChar + "msms.ser"))
                {
                    this.msmsTable = new MsmsTable(serverSession);
                    MsmsTable.CreateColumns(msmsTable, serverSession, mqpar);
                    msmsTableView.TableModel = msmsTable;
                }
            }
            catch (Exception) { }
            msmsTableView.SelectionChanged += MsmsTableViewSelectionChanged;
        }

        /// <summary>
        /// This loader takes no parameters, and the crosslink columns are created from the table
        /// alone.
        /// </summary>
        private void SetCrosslinkMsmsTable(ITableControlData serverSession, string serFolder)
        {
            try
            {
                if (File.Exists(serFolder + Path.DirectorySeparatorChar + "crosslinkMsms.ser"))
                {
                    this.crosslinkMsmsTable = new CrosslinkMsmsTable(serverSession);
                    CrosslinkMsmsTable.CreateColumns(crosslinkMsmsTable);
                    crosslinkMsmsTableView.TableModel = crosslinkMsmsTable;
                }
            }
            catch (Exception) { }
            crosslinkMsmsTableView.SelectionChanged += CrosslinkMsmsTableViewSelectionChanged;
        }

        private void SetFragmentTable(ITableControlData serverSession, DorleRaParams mqpar, string serFolder)
        {
            try
            {
                if (File.Exists(serFolder + Path.DirectorySeparatorChar + "fragment.ser"))
                {
                    this.fragmentTable = new FragmentTable(serverSession);
                    FragmentTable.CreateColumns(fragmentTable, serverSession, mqpar);
                    fragmentTableView.TableModel = fragmentTable;
                }
            }
            catch (Exception) { }
            fragmentTableView.SelectionChanged += FragmentTableViewSelectionChanged;
        }

        /// <summary>
        /// Picks the TIMS table class and its column set when the parameters report TIMS data. Here
        /// the handler is attached inside the try: it is attached after a missing file, but not
        /// when building the model throws.
        /// </summary>
        private void SetAllPeptidesTable(ITableControlData serverSession, DorleRaParams mqpar, string serFolder)
        {
            try
            {
                if (File.Exists(serFolder + Path.DirectorySeparatorChar + "allPeptides.ser"))
                {
                    // The amino acids are only used by the non-TIMS column set but are built in
                    // both cases.
                    var aas = AminoAcids.FromLetters(serverSession.AllAas);
                    VirtualDataTable allPeptidesTable;
                    if (mqpar.HasTims)
                        allPeptidesTable = new AllPeptidesTimsTable("AllPeptides", serverSession);
                    else
                        allPeptidesTable = new AllPeptidesTable("AllPeptides", serverSession);
                    if (mqpar.HasTims)
                        AllPeptidesTimsTable.CreateColumns(allPeptidesTable, mqpar);
                    else
                        AllPeptidesTable.CreateColumns(allPeptidesTable, serverSession, aas, mqpar);
                    allPeptidesTableView.TableModel = allPeptidesTable;
                }
                allPeptidesTableView.SelectionChanged += AllPeptidesTableViewSelectionChanged;
            }
            catch (Exception) { }
        }

        /// <summary>
        /// The selection handler pushes the first selected MS1 scan into the settings. It is
        /// attached only when msScans.ser exists and loading succeeds.
        /// </summary>
        private void SetMsScansTable(ITableControlData serverSession, DorleRaParams mqpar, string serFolder)
        {
            try
            {
                if (File.Exists(serFolder + Path.DirectorySeparatorChar + "msScans.ser"))
                {
                    VirtualDataTable tab = new MsScansTable("MsScans", serverSession);
                    MsScansTable.CreateColumns(tab, serverSession, mqpar);
                    msScansTableView.TableModel = tab;
                    msScansTableView.SelectionChanged += (sender, args) => SetSelectedMs1Spectrum();
                }
            }
            catch (Exception) { }
        }

        /// <summary>
        /// Besides setting the table model, this loader subscribes to the settings'
        /// PropertyChanged. Any change of SelectedMs2Indices, from this control or elsewhere, then
        /// reselects matching rows in the MS/MS scans view. This is the only place that
        /// subscription is made, and it happens even when msmsScans.ser is absent.
        /// </summary>
        private void SetMsMsScansTable(ITableControlData serverSession, DorleRaParams mqpar, string serFolder)
        {
            try
            {
                if (File.Exists(serFolder + Path.DirectorySeparatorChar + "msmsScans.ser"))
                {
                    this.msmsScansTable = new MsmsScansTable("MsmsScans", serverSession);
                    MsmsScansTable.CreateColumns(msmsScansTable, serverSession, mqpar);
                    msmsScansTableView.TableModel = msmsScansTable;
                }
            }
            catch (Exception) { }
            msmsScansTableView.SelectionChanged += (s, e) => MsmsScansTableSelectionChanged();
            this.tableControlShotgunSettings.PropertyChanged += (sender, args) =>
            {
                switch (args.PropertyName)
                {
                    case nameof(tableControlShotgunSettings.SelectedMs2Indices):
                        // ToArray snapshots the indices. SelectedFileName is read at the time of
                        // the notification; the dictionary overload of SelectMs2 sets the file
                        // before the indices, so both are consistent here.
                        this.SelectMs2(tableControlShotgunSettings.SelectedFileName, tableControlShotgunSettings.SelectedMs2Indices.ToArray());
                        break;
                }
            };
        }

        private void SetMs3ScansTable(ITableControlData serverSession, DorleRaParams mqpar, string serFolder)
        {
            try
            {
                if (File.Exists(serFolder + Path.DirectorySeparatorChar + "ms3Scans.ser"))
                {
                    VirtualDataTable tab = new Ms3ScansTable("Ms3Scans", serverSession);
                    Ms3ScansTable.CreateColumns(tab, serverSession, mqpar);
                    ms3ScansTableView.TableModel = tab;
                }
            }
            catch (Exception) { }
            ms3ScansTableView.SelectionChanged += (s, e) => Ms3ScansGridViewSelectionChanged();
        }

        /// <summary>
        /// Fills each site view with a SiteTable for modification i, passing whether the parameters
        /// treat that modification as an LFQ occupancy modification. An exception for one
        /// modification is discarded, leaving just that view without a model, and the loop
        /// continues with the next one.
        /// </summary>
        private void SetSiteTables(ITableControlData serverSession, IList<string> mods, DorleRaParams mqpar)
        {
            for (int i = 0; i < siteViews.Length; i++)
            {
                try
                {
                    siteTables[i] = new SiteTable(serverSession, mods[i], i);
                    SiteTable.CreateColumns(siteTables[i], serverSession, mods[i], mqpar, mqpar.IsLfqOccModification(mods[i]));
                    siteViews[i].TableModel = siteTables[i];
                    siteViews[i].ColumnHeaderHeight = 47;

                    // A for-loop variable is shared across all iterations in C#, so the handler
                    // captures this per-iteration copy. Capturing i itself would make every
                    // handler see siteViews.Length.
                    int i1 = i;
                    siteViews[i].SelectionChanged += (o, args) =>
                    {
                        // With a spectrum mode chosen, the matching single-ID column is read from
                        // the selected site rows. Those IDs are used as rows of the MS/MS table to
                        // get raw file and scan index; for example, Best score MS/MS ID 42 reads
                        // row 42 of the MS/MS model.
                        if (showMsmsFromSite[i1] != ShowMsmsFromSite.None)
                        {
                            if (tableControlShotgunSettings != null)
                            {
                                string column = showMsmsFromSite[i1] == ShowMsmsFromSite.BestIdentified ? "Best score MS/MS ID" : "Best localization MS/MS ID";
                                var msmsIds = GetSelectedIds(siteViews[i1], column);
                                this.SelectMs2(GetMsmsTableViewSelection(msmsIds));
                            }
                        }
                        // The Protein group IDs are selected as protein group rows, and the
                        // sequence update is called directly. ProteinGroupsTableSelectionChanged
                        // still returns early unless the protein groups page's own Show protein
                        // sequences toggle is on, so both toggles must be on for sequences to
                        // appear.
                        if (showProteinSequencesFromSite[i1])
                        {
                            int[] proteinIds = GetSelectedIds(siteViews[i1], "Protein group IDs");
                            proteinGroupsTableView.SetSelectedRowsAndMove(proteinIds);
                            ProteinGroupsTableSelectionChanged();
                        }
                        else
                        {
                            // With sequences off for this site, every selection change in this
                            // view clears the sequence window, even while the protein groups page
                            // is showing sequences.
                            if (tableControlShotgunSettings != null)
                                UpdateSequenceWindow(new int[0], new string[0][], new int[0][], new bool[0][], new int[0][]);
                        }
                    };
                }
                catch (Exception) { }
            }
        }

        /// <summary>
        /// Loads every table from the ser subfolder of the combined folder. Each loader checks for
        /// its own file and discards its own failures, so the site tables need only the arrays
        /// AddSiteTabPages created beforehand. Modifications are fetched again here and must come
        /// back in the same order as in AddSiteTabPages, because mods[i] is paired with
        /// siteViews[i].
        /// </summary>
        private void FillTables(string combinedFolder, ITableControlData serverSession, DorleRaParams mqpar)
        {
            string[] mods = serverSession.GetInternalModifications();
            string serFolder = Path.Combine(combinedFolder, "ser");
            SetProteinGroupTable(serverSession, mqpar, serFolder);
            SetPeptideTable(serverSession, mqpar, serFolder);
            SetModifiedPeptideTable(serverSession, mqpar, serFolder);
            SetEvidenceTable(serverSession, mqpar, serFolder);
            SetMsmsTable(serverSession, mqpar, serFolder);
            SetCrosslinkMsmsTable(serverSession, serFolder);
            SetFragmentTable(serverSession, mqpar, serFolder);
            SetAllPeptidesTable(serverSession, mqpar, serFolder);
            SetMsScansTable(serverSession, mqpar, serFolder);
            SetMsMsScansTable(serverSession, mqpar, serFolder);
            SetMs3ScansTable(serverSession, mqpar, serFolder);
            
            SetSiteTables(serverSession, mods, mqpar);
            
            SetSummaryTable(serverSession, mqpar, serFolder);
            SetMzRangeTable(serverSession, serFolder);
            SetParameterTable(serverSession, serFolder);
        }

        /// <summary>
        /// The metadata tables (parameters, summary, m/z range) load in the same way as the others,
        /// but none of them gets a selection handler.
        /// </summary>
        private void SetParameterTable(ITableControlData serverSession, string serFolder)
        {
            try
            {
                if (File.Exists(Path.Combine(serFolder, "parameters.ser")))
                {
                    VirtualDataTable parameterTable = new ParameterTable("Parameters", serverSession);
                    ParameterTable.CreateColumns(parameterTable);
                    parametersTableView.TableModel = parameterTable;
                }
            }
            catch (Exception) { }
        }

        private void SetSummaryTable(ITableControlData serverSession, DorleRaParams mqpar, string serFolder)
        {
            try
            {
                if (File.Exists(Path.Combine(serFolder, "summary.ser")))
                {
                    VirtualDataTable summaryTable = new SummaryTable("Summary", serverSession);
                    SummaryTable.CreateColumns(summaryTable, serverSession, mqpar);
                    summaryTableView.TableModel = summaryTable;
                }
            }
            catch (Exception) { }
        }
        private void SetMzRangeTable(ITableControlData serverSession, string serFolder)
        {
            try
            {
                if (File.Exists(Path.Combine(serFolder, "mzRange.ser")))
                {
                    VirtualDataTable mzRangeTable = new MzRangeTable("MzRange", serverSession);
                    MzRangeTable.CreateColumns(mzRangeTable, serverSession);
                    mzRangeTableView.TableModel = mzRangeTable;
                }
            }
            catch (Exception) { }
        }

        /// <summary>
        /// Groups the given MS/MS table rows by raw file into lists of scan indices, keeping row
        /// order and duplicates. Direct casts mean the entries must already be a string and an int,
        /// and rows with either entry null are skipped. For example, rows giving (runA,5),
        /// (runB,9), (runA,7) produce {runA:[5,7], runB:[9]}.
        /// </summary>
        private Dictionary<string, List<int>> GetMsmsTableViewSelection(IEnumerable<int> rows)
        {
            var toSelect = new Dictionary<string, List<int>>();
            ITableModel gridModel = this.msmsTableView.TableModel;
            foreach (int row in rows)
            {
                var o = gridModel.GetEntry(row, "Raw file");
                if (o == null) continue;
                string rawFileName = (string)o;
                o = gridModel.GetEntry(row, "Scan index");
                if (o == null) continue;
                int ind = (int)o;
                if (!toSelect.ContainsKey(rawFileName)) toSelect.Add(rawFileName, new List<int>());
                toSelect[rawFileName].Add(ind);
            }
            return toSelect;
        }

        /// <summary>
        /// Same grouping as the MS/MS version, but reading the crosslink MS/MS view's model.
        /// </summary>
        private Dictionary<string, List<int>> GetCrosslinkMsmsTableViewSelection(IEnumerable<int> rows)
        {
            var toSelect = new Dictionary<string, List<int>>();
            ITableModel gridModel = this.crosslinkMsmsTableView.TableModel;
            foreach (int row in rows)
            {
                var o = gridModel.GetEntry(row, "Raw file");
                if (o == null) continue;
                string rawFileName = (string)o;
                o = gridModel.GetEntry(row, "Scan index");
                if (o == null) continue;
                int ind = (int)o;
                if (!toSelect.ContainsKey(rawFileName)) toSelect.Add(rawFileName, new List<int>());
                toSelect[rawFileName].Add(ind);
            }
            return toSelect;
        }


        /// <summary>
        /// These overloads pass the view's current selected rows to the groupings above; the
        /// handlers and buttons call them.
        /// </summary>
        private Dictionary<string, List<int>> GetMsmsTableViewSelection()
        {
            return this.GetMsmsTableViewSelection(msmsTableView.GetSelectedRows());
        }

        private Dictionary<string, List<int>> GetCrosslinkMsmsTableViewSelection()
        {
            return this.GetCrosslinkMsmsTableViewSelection(crosslinkMsmsTableView.GetSelectedRows());
        }

        /// <summary>
        /// Groups the MS/MS scans table's selected rows by raw file. It converts through Convert
        /// rather than casting, so numbers stored as any numeric type, or as text, are accepted.
        /// </summary>
        public Dictionary<string, List<int>> GetMs2ScansTableSelection()
        {
            var toSelect = new Dictionary<string, List<int>>();
            ITableModel gridModel = this.msmsScansTableView.TableModel;
            foreach (int row in this.msmsScansTableView.GetSelectedRows())
            {
                var o = gridModel.GetEntry(row, "Scan index");
                if (o == null) continue;
                int ind = Convert.ToInt32(o);
                o = gridModel.GetEntry(row, "Raw file");
                if (o == null) continue;
                string rn = Convert.ToString(o);
                if (!toSelect.ContainsKey(rn)) toSelect.Add(rn, new List<int>());
                toSelect[rn].Add(ind);
            }
            return toSelect;
        }

        /// <summary>
        /// When MS1 display is on, pushes one scan into the settings: the first raw file the
        /// grouping yields and the first selected index for it. Nothing happens when no row is
        /// selected or that raw file name is empty. The file name is written before the index, so
        /// anything reacting to the index change already sees the new file.
        /// </summary>
        private void SetSelectedMs1Spectrum()
        {
            if (!this.DisplaySelectedMs1Spectrum) return;
            var toSelect = this.GetMs1ScansTableSelection();
            if (toSelect.Count == 0) return;
            KeyValuePair<string,List<int>> sel = toSelect.First();
            if (sel.Key.Length == 0) return;
            string name = sel.Key;
            int ind = sel.Value.First();
            tableControlShotgunSettings.SelectedFileName = name;
            tableControlShotgunSettings.SelectedMs1Index = ind;
        }

        private Dictionary<string, List<int>> GetMs1ScansTableSelection()
        {
            var toSelect = new Dictionary<string, List<int>>();
            var gridModel = this.msScansTableView.TableModel;
            foreach (int row in this.msScansTableView.GetSelectedRows())
            {
                var o = gridModel.GetEntry(row, "Scan index");
                if (o == null) continue;
                int ind = Convert.ToInt32(o);
                o = gridModel.GetEntry(row, "Raw file");
                if (o == null) continue;
                string rn = Convert.ToString(o);
                if (!toSelect.ContainsKey(rn)) toSelect.Add(rn, new List<int>());
                toSelect[rn].Add(ind);
            }
            return toSelect;
        }

        /// <summary>
        /// Collects the IDs in one column over the selected rows. An int entry is taken as it is;
        /// any other entry is cast to string, split at semicolons and each part parsed as an int.
        /// Null, DBNull, empty strings and negative IDs are skipped, and the list goes through
        /// UniqueValues. For example, rows holding "3;7" and "7;-1" give 3, 7, 7 before
        /// UniqueValues.
        /// </summary>
        private static int[] GetSelectedIds(TableView gridView, string name)
        {
            ITableModel gridModel = gridView.TableModel;
            List<int> protInds = new List<int>();
            foreach (int row in gridView.GetSelectedRows())
            {
                var o = gridModel.GetEntry(row, name);
                if (o == null || o is DBNull) continue;
                if (o is int)
                {
                    int i = (int)o;
                    if (i >= 0) protInds.Add(i);
                }
                else
                {
                    // An entry that is neither int nor string throws InvalidCastException here,
                    // and a part that is not an integer makes int.Parse throw.
                    string s = (string)o;
                    if (s.Length == 0) continue;
                    string[] ss = s.Split(';');
                    foreach (string s1 in ss)
                    {
                        int i = int.Parse(s1);
                        if (i >= 0) protInds.Add(i);
                    }
                }
            }
            return protInds.ToArray().UniqueValues<int>();
        }

        /// <summary>
        /// Uses the IDs read from the source view as row positions in the destination view, then
        /// scrolls them to the top. It assumes each ID equals its row position in the destination
        /// table. An empty ID list is still passed on.
        /// </summary>
        private static void TransferSelectedIds(TableView source, string name, TableView dest)
        {
            int[] ids = GetSelectedIds(source, name);
            dest.SetSelectedRows(ids);
            dest.BringSelectionToTop();
        }


        /// <summary>
        /// Writes the spectra of the given raw files and scan indices to one peak list file chosen
        /// in a save dialog; cancelling ends without writing. Every spectrum is first described and
        /// keyed by precursor mass, with each raw file opened once. The spectra are then written in
        /// ascending mass order, the runs are disposed, and a message box reports the file name and
        /// count.
        /// </summary>
        private void ExportPeakList(Dictionary<string, List<int>> toSelect)
        {
            //select output path
            SaveFileDialog sfd = new SaveFileDialog
            {
                Filter = "Andromeda peak list (*.apl)|*.apl",
            };
            string filename = null;
            if (sfd.ShowDialog() == DialogResult.OK)
                filename = sfd.FileName;
            if (filename == null) return;
            // An existing file is deleted first because FileMode.CreateNew throws when the file
            // already exists.
            if (File.Exists(filename)) File.Delete(filename);

            FileStream stream = new FileStream(filename, FileMode.CreateNew, FileAccess.Write, FileShare.Write);
            StreamWriter writer = new StreamWriter(stream);

            List<string> rawFiles = new List<string>();
            foreach (string rf in toSelect.Keys) rawFiles.Add(rf);
            var toWrite = new SortedList<double, List<string>>();
            // runs[i] belongs to rawFiles[i]. The index i is stored in each description so the
            // writing loop can find the run and the file name again.
            RunLayer[] runs = new RunLayer[rawFiles.Count];

            for (int i = 0; i < rawFiles.Count; i++)
            {
                string rf = rawFiles[i];
                // The raw file name must appear in RawFileNames, and its position there is also
                // its position in RawFilePaths.
                int rfInd = this.tableControlShotgunSettings.RawFileNames.ToList().IndexOf(rf);
                string rawFilePath = this.tableControlShotgunSettings.RawFilePaths[rfInd];
                // One run is opened per raw file and kept open until all peak lists are written.
                RunLayer run = new Run(rawFilePath).GetPosLayer();

                var rfl = run.RawFileLayer;
                for (int j = 0; j < toSelect[rf].Count; j++)
                {
                    int msmsInd = toSelect[rf][j];
                    // The dictionary values are used as positions in the run's list of MS/MS scan
                    // numbers, giving the scan number that the run's calls take. Charge, precursor
                    // m/z and molecule type come from the run, with the precursor shift from the
                    // parameters applied.
                    int scanNum = rfl.Ms2ScanNumbers[msmsInd];
                    byte charge;
                    double mzMono;
                    byte moleculeType;
                    run.GetPrecursorInfo(out charge, out mzMono, out moleculeType, scanNum, mqpar.ms2PrecursorShift);
                    FragmentationTypeEnum frag = rfl.GetMs2FragmentationType(rfl.GetMs2IndexFromScanNumber(scanNum));
                    string precursorType;
                    // Molecule type 0, 1 or 2 maps to a precursor label; any other value throws
                    // and ends the export.
                    switch (moleculeType)
                    {
                        case 0: precursorType = "_multi_"; break;
                        case 1: precursorType = "_iso_"; break;
                        case 2: precursorType = "_peak_"; break;
                        default: throw new Exception("Never get here.");
                    }
                    // The mass is only the sort key. SortedList keeps keys ascending, and scans
                    // with identical mass share one list in the order they were found.
                    double mass = Molecule.ConvertToMass(mzMono, charge);

                    // The fields are comma-separated and formatted with the invariant culture, so
                    // decimals survive the round trip: scan number, a constant 0, precursor label,
                    // precursor m/z, charge, fragmentation type name and raw file index. For
                    // example, scan 1203 of the second file with label _iso_, m/z 652.8341 and
                    // charge 2 gives "1203,0,_iso_,652.8341,2," followed by the type name and 1.
                    string toWriteStr = string.Format(CultureInfo.InvariantCulture, "{0},{1},{2},{3},{4},{5},{6}", scanNum, 0, precursorType, mzMono, charge, frag, i);

                    if (!toWrite.ContainsKey(mass)) toWrite.Add(mass, new List<string>());
                    toWrite[mass].Add(toWriteStr);
                }
                runs[i] = run;
            }
            int nWritten = 0;
            foreach (List<string> lst in toWrite.Values)
            {
                foreach (string toWriteStr in lst)
                {
                    // Fields are parsed back with the same invariant culture. The type name is
                    // parsed case-insensitively, and field 6 selects both the raw file name and
                    // the open run.
                    string[] toWriteStrs = toWriteStr.Split(',');
                    int num = Convert.ToInt32(toWriteStrs[0]);
                    string pt = toWriteStrs[2];
                    double mass = Convert.ToDouble(toWriteStrs[3], CultureInfo.InvariantCulture);
                    int cg = Convert.ToInt32(toWriteStrs[4]);
                    FragmentationTypeEnum type = (FragmentationTypeEnum)Enum.Parse(typeof(FragmentationTypeEnum), toWriteStrs[5], true);
                    string rawFile = rawFiles[Convert.ToInt32(toWriteStrs[6])];

                    MsmsSpectrum peakList = GetMsmsPeakList(runs[Convert.ToInt32(toWriteStrs[6])], num);
                    // The block title holds the raw file name without extension, the scan number,
                    // a constant 0 and the precursor label.
                    string title = string.Format("RawFile: {0} Index: {1} Precursor: {2} {3}", Path.GetFileNameWithoutExtension(rawFile), num, 0, pt);
                    AplParser.WriteBlock(writer, mass, type, cg, title, peakList.masses, peakList.intensities);
                    peakList.Dispose();
                    nWritten++;
                }
                // The writer is flushed and a full garbage collection forced once per mass group,
                // between groups rather than after each spectrum.
                writer.Flush();
                GC.Collect();
            }
            writer.Close();
            foreach (RunLayer r in runs) r.Dispose();

            MessageBox.Show("Export of PeakList finished. Wrote to " + filename + " " + nWritten + " entries");
        }

        /// <summary>
        /// Delegates to the spectrum plot's filter with the run's MS/MS data. The caller disposes
        /// the returned spectrum, as ExportPeakList does after writing each block.
        /// </summary>
        public MsmsSpectrum GetMsmsPeakList(RunLayer run, int scanNumber)
        {
            return Ms2SpectrumPlot.GetFilteredMs2Spectrum(scanNumber, run.MsmsData);
        }

        /// <summary>
        /// Copies one spectrum as text: only the first raw file the dictionary yields and its first
        /// index are used, even if more are given. Each line is mass, a tab and intensity,
        /// formatted with the current culture. The run layer follows the settings' Positive flag,
        /// whereas ExportPeakList always takes the positive layer.
        /// </summary>
        private void CopyPeakList(Dictionary<string, List<int>> toSelect)
        {
            foreach (string rf in toSelect.Keys)
            {
                int rfInd = this.tableControlShotgunSettings.RawFileNames.ToList().IndexOf(rf);
                string rawFilePath = this.tableControlShotgunSettings.RawFilePaths[rfInd];
                RunLayer run = new Run(rawFilePath).GetLayer(tableControlShotgunSettings.Positive);
                int msmsInd = toSelect[rf][0];
                int scanNum = run.RawFileLayer.Ms2ScanNumbers[msmsInd];
                MsmsSpectrum peakList = GetMsmsPeakList(run, scanNum);
                var bui = new System.Text.StringBuilder();
                for (int i = 0; i < peakList.Count; i++)
                {
                    bui.Append(string.Format("{0}\t{1}\n", peakList.GetMass(i), peakList.GetIntensity(i)));
                }
                Clipboard.SetText(bui.ToString());
                break;
            }
        }

        /// <summary>
        /// Refreshes the sequence window from the selected protein groups, but only when the
        /// protein groups page's Show protein sequences toggle is on and settings exist.
        /// </summary>
        private void ProteinGroupsTableSelectionChanged()
        {
            if (!this.ShowProteinSequences) return;
            if (tableControlShotgunSettings == null) return;
            string[][] proteinIds;
            int[][] lengths;
            int[][] pepIds;
            bool[][] razor;
            var groupIndices = GroupIndices(out proteinIds, out lengths, out pepIds, out razor);
            UpdateSequenceWindow(groupIndices, proteinIds, pepIds, razor, lengths);
        }

        /// <summary>
        /// Reads five columns of each selected protein group row into parallel arrays indexed like
        /// the selection. The group id becomes -1 when null; protein IDs, sequence lengths, peptide
        /// IDs and razor flags are split at semicolons, and null or empty entries give empty
        /// arrays. For example, "P1;P2", "120;340", "5;9;12" and "True;False;True" give two
        /// proteins of lengths 120 and 340 and three peptides, the second not razor. Without a
        /// model, every output is empty.
        /// </summary>
        private int[] GroupIndices(out string[][] proteinIds, out int[][] lengths, out int[][] pepIds, out bool[][] razor)
        {
            var tab = this.proteinGroupsTableView.TableModel;
            if (tab == null)
            {
                proteinIds = new string[0][];
                lengths = new int[0][];
                pepIds = new int[0][];
                razor = new bool[0][];
                return new int[0];
            }

            // Column indices are resolved once by name; the loop then reads each row's entries by
            // index.
            int idIndex = tab.GetColumnIndex("id");
            int protIdsIndex = tab.GetColumnIndex("Protein IDs");
            int lenIndex = tab.GetColumnIndex("Sequence lengths");
            int pepIndex = tab.GetColumnIndex("Peptide IDs");
            int razorIndex = tab.GetColumnIndex("Peptide is razor");
            int[] rows = this.proteinGroupsTableView.GetSelectedRows();
            var ids = new int[rows.Length];
            proteinIds = new string[rows.Length][];
            lengths = new int[rows.Length][];
            pepIds = new int[rows.Length][];
            razor = new bool[rows.Length][];

            for (int i = 0; i < rows.Length; i++)
            {
                int x = rows[i];

                object o = tab.GetEntry(x, idIndex);
                ids[i] = o != null ? (int)o : -1;
                o = tab.GetEntry(x, protIdsIndex);
                if (o != null)
                {
                    string s = (string)o;
                    proteinIds[i] = s.Length > 0 ? s.Split(';') : new string[0];
                }
                else
                {
                    proteinIds[i] = new string[0];
                }

                o = tab.GetEntry(x, lenIndex);
                if (o != null)
                {
                    string s = (string)o;
                    string[] lenStrs = s.Length > 0 ? s.Split(';') : new string[0];
                    lengths[i] = new int[lenStrs.Length];
                    for (int j = 0; j < lenStrs.Length; j++)
                    {
                        lengths[i][j] = int.Parse(lenStrs[j]);
                    }
                }
                else
                {
                    lengths[i] = new int[0];
                }

                o = tab.GetEntry(x, pepIndex);
                if (o != null)
                {
                    string s = (string)o;
                    string[] pepIdsStrs = s.Length > 0 ? s.Split(';') : new string[0];
                    pepIds[i] = new int[pepIdsStrs.Length];
                    for (int j = 0; j < pepIdsStrs.Length; j++)
                    {
                        pepIds[i][j] = int.Parse(pepIdsStrs[j]);
                    }
                }
                else
                {
                    pepIds[i] = new int[0];
                }

                o = tab.GetEntry(x, razorIndex);
                if (o != null)
                {
                    string s = (string)o;
                    string[] razorStrs = s.Length > 0 ? s.Split(';') : new string[0];
                    razor[i] = new bool[razorStrs.Length];
                    for (int j = 0; j < razorStrs.Length; j++)
                    {
                        razor[i][j] = bool.Parse(razorStrs[j]);
                    }
                }
                else
                {
                    razor[i] = new bool[0];
                }
            }
            return ids;
        }

        /// <summary>
        /// Runs on every peptide selection change and forwards the best spectra of the selected
        /// peptides only while the peptides page's Display best spectrum toggle is on.
        /// </summary>
        private void PeptideGridViewSelectionChanged()
        {
            if (!this.DisplayMs2SpectrumFromPeptide) return;
            if (tableControlShotgunSettings == null) return;
            this.SelectMs2(GetMs2ScansFromPeptideSelection());
        }

        private void ModPeptideGridViewSelectionChanged()
        {
            if (!this.DisplayMs2SpectrumFromModPeptide) return;
            if (tableControlShotgunSettings == null) return;
            this.SelectMs2(GetMs2ScansFromModPeptideSelection());
        }

        /// <summary>
        /// Groups the selected feature rows' MS/MS scan number values by raw file. Rows where
        /// either entry is null or DBNull are dropped, so the result can be empty even with rows
        /// selected.
        /// </summary>
        public Dictionary<string, List<int>> GetMs2ScansFromAllPeptidesSelection()
        {
            Dictionary<string, List<int>> toSelect = new Dictionary<string, List<int>>();
            var allGridModel = allPeptidesTableView.TableModel;
            foreach (int row in allPeptidesTableView.GetSelectedRows())
            {
                object o = allGridModel.GetEntry(row, "MS/MS scan number");
                if (o == null || o is DBNull) continue;
                int scanNum = Convert.ToInt32(o);
                o = allGridModel.GetEntry(row, "Raw file");
                if (o == null || o is DBNull) continue;
                string name = Convert.ToString(o);
                if (!toSelect.ContainsKey(name)) toSelect.Add(name, new List<int>());
                toSelect[name].Add(scanNum);
            }
            return toSelect;
        }

        /// <summary>
        /// For each selected evidence row, the Best MS/MS value is used as a row of the MS/MS
        /// table, whose Raw file and Scan index identify the spectrum. For example, Best MS/MS 17
        /// reads row 17 of the MS/MS model. The modification-specific and peptide versions below
        /// follow the same steps on their own tables.
        /// </summary>
        public Dictionary<string, List<int>> GetMs2ScansFromEvidenceSelection()
        {
            Dictionary<string, List<int>> toSelect = new Dictionary<string, List<int>>();
            var evidGridModel = evidenceTableView.TableModel;
            var msmsGridModel = msmsTableView.TableModel;
            foreach (int row in evidenceTableView.GetSelectedRows())
            {
                object o = evidGridModel.GetEntry(row, "Best MS/MS");
                if (o == null) continue;
                int msmsInd = Convert.ToInt32(o);
                o = msmsGridModel.GetEntry(msmsInd, "Scan index");
                if (o == null) continue;
                int scanNum = Convert.ToInt32(o);
                o = msmsGridModel.GetEntry(msmsInd, "Raw file");
                if (o == null) continue;
                string name = Convert.ToString(o);
                if (!toSelect.ContainsKey(name)) toSelect.Add(name, new List<int>());
                toSelect[name].Add(scanNum);
            }
            return toSelect;
        }

        public Dictionary<string, List<int>> GetMs2ScansFromModPeptideSelection()
        {
            Dictionary<string, List<int>> toSelect = new Dictionary<string, List<int>>();
            var modPepGridModel = this.modifiedPeptidesTableView.TableModel;
            var msmsGridModel = msmsTableView.TableModel;
            foreach (int row in this.modifiedPeptidesTableView.GetSelectedRows())
            {
                object o = modPepGridModel.GetEntry(row, "Best MS/MS");
                if (o == null) continue;
                int msmsInd = Convert.ToInt32(o);
                o = msmsGridModel.GetEntry(msmsInd, "Scan index");
                if (o == null) continue;
                int scanNum = Convert.ToInt32(o);
                o = msmsGridModel.GetEntry(msmsInd, "Raw file");
                if (o == null) continue;
                string name = Convert.ToString(o);
                if (!toSelect.ContainsKey(name)) toSelect.Add(name, new List<int>());
                toSelect[name].Add(scanNum);
            }
            return toSelect;
        }

        public Dictionary<string, List<int>> GetMs2ScansFromPeptideSelection()
        {
            Dictionary<string, List<int>> toSelect = new Dictionary<string, List<int>>();
            var pepGridModel = peptidesTableView.TableModel;
            var msmsGridModel = msmsTableView.TableModel;
            foreach (int row in peptidesTableView.GetSelectedRows())
            {
                object o = pepGridModel.GetEntry(row, "Best MS/MS");
                if (o == null) continue;
                int msmsInd = Convert.ToInt32(o);
                o = msmsGridModel.GetEntry(msmsInd, "Scan index");
                if (o == null) continue;
                int scanNum = Convert.ToInt32(o);
                o = msmsGridModel.GetEntry(msmsInd, "Raw file");
                if (o == null) continue;
                string name = Convert.ToString(o);
                if (!toSelect.ContainsKey(name)) toSelect.Add(name, new List<int>());
                toSelect[name].Add(scanNum);
            }
            return toSelect;
        }

        /// <summary>
        /// Handles MS/MS table selection changes, gated on the toggle of that page's Display
        /// selected spectrum button.
        /// </summary>
        private void MsmsTableViewSelectionChanged(object sender, EventArgs e)
        {
            if (!this.DisplaySelectedMs2Spectrum2) return;
            if (tableControlShotgunSettings == null) return;
            this.SelectMs2(GetMsmsTableViewSelection());
        }

        private void CrosslinkMsmsTableViewSelectionChanged(object sender, EventArgs e)
        {
            if (!this.DisplaySelectedMs2SpectrumCross) return;
            if (tableControlShotgunSettings == null) return;
            this.SelectMs2(GetCrosslinkMsmsTableViewSelection());
        }

        /// <summary>
        /// Follows the MS/MS page's display toggle and forwards the MS/MS table's current
        /// selection; it reads nothing from the fragment table.
        /// </summary>
        private void FragmentTableViewSelectionChanged(object sender, EventArgs e)
        {
            if (!this.DisplaySelectedMs2Spectrum2) return;
            if (tableControlShotgunSettings == null) return;
            this.SelectMs2(GetMsmsTableViewSelection());
        }

        private void AllPeptidesTableViewSelectionChanged(object sender, EventArgs e)
        {
            if (!this.DisplayMs2SpectrumFromAllPeptides) return;
            if (tableControlShotgunSettings == null) return;
            this.SelectMs2(GetMs2ScansFromAllPeptidesSelection());
        }

        /// <summary>
        /// The MS/MS scans table's own selections go to the settings with the flag raised. If the
        /// settings report the change, SelectMs2 finds the flag set and leaves this table's
        /// selection as it is.
        /// </summary>
        private void MsmsScansTableSelectionChanged()
        {
            if (!this.DisplaySelectedMs2Spectrum) return;
            if (tableControlShotgunSettings == null) return;
            this.SelectMs2(GetMs2ScansTableSelection());
        }

        private void Ms3ScansGridViewSelectionChanged()
        {
        }

        /// <summary>
        /// The two evidence toggles act independently. The best spectrum is forwarded when its
        /// toggle is on, and the map follows the first selected row when Show in map is on and a
        /// row is selected.
        /// </summary>
        private void EvidenceTableSelectionChanged()
        {
            if (tableControlShotgunSettings == null) return;
            if (DisplayMs2SpectrumFromEvidence)
                SelectMs2(GetMs2ScansFromEvidenceSelection());
            if (this.ShowEvidenceInMap && this.evidenceTableView.GetSelectedRows().Length != 0)
                ShowEvidence();
        }

        /// <summary>
        /// Uses only the first selected row's id. A model without an id column throws, and a null
        /// id leaves the map unchanged; the callers check that at least one row is selected.
        /// </summary>
        private void ShowEvidence()
        {
            var gridModel = this.evidenceTableView.TableModel;
            int selRow = evidenceTableView.GetSelectedRows()[0];
            int column = gridModel.GetColumnIndex("id");
            if (column == -1) throw new Exception("Could not find Column 'id'.");
            var o = gridModel.GetEntry(selRow, column);
            if (o == null) return;
            int id = (int)o;
            ShowEvidenceInMap1(id);
        }

        /// <summary>
        /// Points the map at one evidence. It selects the evidence's raw file, gets the x values of
        /// its traces, sets the MS1 scan from its retention time, then sets the window and zoom,
        /// and last the mass traces. The window runs from the first to the last value, widened by
        /// 1/charge on each side, and over the retention time range; the zoom adds 5% of each span.
        /// For example, charge 2, values 500.0 to 501.0 and RT 30 to 31 give window 499.5–501.5 by
        /// 30–31 and zoom 499.4–501.6 by 29.95–31.05.
        /// </summary>
        internal void ShowEvidenceInMap1(int evidenceId)
        {
            var evidence = tableControlData.GetEvidenceAt(evidenceId);
            int charge = evidence.Charge;
            string rawFileName = mqpar.GetFileNameWithoutExtension(evidence.RawFileIndex);
            // The file is switched first, so the traces and MS1 index below use the evidence's file.
            tableControlShotgunSettings.SelectedFileName = rawFileName;
            var xValues = tableControlData.CalcShotgunMzTracesForEvidence(evidenceId, tableControlShotgunSettings.SelectedFileIndex, tableControlShotgunSettings.Positive);
            // No traces means the window, zoom and selected MS1 index are left as they were.
            if (xValues == null) return;

            tableControlShotgunSettings.SelectedMs1Index = tableControlData.GetMs1IndexFromRt(tableControlShotgunSettings.SelectedFileIndex, tableControlShotgunSettings.Positive, evidence.RetentionTime);
            // The first and last values are taken as the low and high ends; an empty but non-null
            // result throws at the index access.
            double xMin = xValues[0] - 1.0 / charge;
            double xMax = xValues[xValues.Count - 1] + 1.0 / charge;
            double yMin = evidence.RetentionTimeMin;
            double yMax = evidence.RetentionTimeMax;
            tableControlShotgunSettings.WindowXMin = xMin;
            tableControlShotgunSettings.WindowXMax = xMax;
            tableControlShotgunSettings.WindowYMin = yMin;
            tableControlShotgunSettings.WindowYMax = yMax;
            double xSpan = xMax - xMin;
            double ySpan = yMax - yMin;
            tableControlShotgunSettings.ShowMapZoom = Tuple.Create(xMin - xSpan * .05, xMax + xSpan * .05, yMin - ySpan * .05, yMax + ySpan * .05);

            tableControlData.SetMassTraces(VisibleData.All, xValues);
        }

        /// <summary>
        /// These toggles are flipped by the toolbar buttons of their pages and read by the
        /// selection handlers. All start false, so no table forwards spectra until its button is
        /// clicked. They flip on each click independently of the buttons' Checked states.
        /// </summary>
        public bool DisplaySelectedMs1Spectrum { get; private set; }
        public bool DisplaySelectedMs2Spectrum { get; private set; }
        public bool DisplaySelectedMs2Spectrum2 { get; private set; }
        public bool DisplaySelectedMs2SpectrumCross { get; private set; }
        public bool DisplayMs2SpectrumFromPeptide { get; private set; }
        public bool DisplayMs2SpectrumFromModPeptide { get; private set; }
        public bool DisplayMs2SpectrumFromEvidence { get; private set; }
        public bool DisplayMs2SpectrumFromAllPeptides { get; private set; }
        public bool ShowEvidenceInMap { get; private set; }

        private void ExportMsmsScans()
        {
            MessageBox.Show("Not implemented.");
        }

        /// <summary>
        /// Writes the spectra of the selected MS/MS rows as a peak list, each block titled with its
        /// raw file, scan and precursor type.
        /// </summary>
        private void ExportMsms()
        {
            ExportPeakList(GetMsmsTableViewSelection());
        }

        /// <summary>
        /// Toggle of the protein groups page. Through ProteinGroupsTableSelectionChanged it also
        /// gates the sequence updates driven from the sites tabs.
        /// </summary>
        private bool ShowProteinSequences { get; set; }

        /// <summary>
        /// Result data stored by SetResultTables. The sequence display model, the evidence map and
        /// AddModButtons read it, so they depend on results having been set.
        /// </summary>
        private ITableControlData tableControlData;

        /// <summary>
        /// Tool strips of the identification pages. They exist from construction so that
        /// PrepareButtons can fill them in the constructor and AddModButtons can append site
        /// buttons later; the fragments strip gets no items.
        /// </summary>
        private readonly ToolStrip proteinGroupToolStrip = new ToolStrip();
        private readonly ToolStrip peptidesToolStrip = new ToolStrip();
        private readonly ToolStrip modificationSpecificToolStrip = new ToolStrip();
        private readonly ToolStrip evidenceToolStrip = new ToolStrip();
        private readonly ToolStrip msmsToolStrip = new ToolStrip();
        private readonly ToolStrip crosslinkMsmsToolStrip = new ToolStrip();
        private readonly ToolStrip fragmentToolStrip = new ToolStrip();

        private readonly TabControl scansTabControl;
        private readonly TableView msScansTableView;
        private readonly TableView msmsScansTableView;
        private readonly TableView ms3ScansTableView;

        private readonly TabControl identificationsTabControl;
        private readonly TableView proteinGroupsTableView;
        private readonly TableView peptidesTableView;
        private readonly TableView modifiedPeptidesTableView;
        private readonly TableView evidenceTableView;
        private readonly TableView msmsTableView;
        private readonly TableView crosslinkMsmsTableView;
        private readonly TableView fragmentTableView;
        private readonly TableView allPeptidesTableView;
        private readonly TableView summaryTableView;
        private readonly TableView parametersTableView;
        private readonly TableView mzRangeTableView;
        private readonly TabControl toplevelTabControl;
        public TabPage MetadataTabPage { get; set; }
        public TabPage FaturesTabPage { get; set; }
        public TabPage IdentificationsTabPage { get; set; }
        public TabPage ScansTabPage { get; set; }
        /// <summary>
        /// Per-site sequence toggles, indexed like siteViews and allocated by AddSiteTabPages.
        /// </summary>
        private bool[] showProteinSequencesFromSite;
        /// <summary>
        /// Set once by the constructor. Selections are published by writing its properties, and its
        /// PropertyChanged event drives SelectMs2.
        /// </summary>
        private readonly ITableControlShotgunSettings tableControlShotgunSettings;
        /// <summary>
        /// Set by the dictionary overload of SelectMs2 just before it publishes, and cleared by
        /// whichever SelectMs2 call sees it next.
        /// </summary>
        private bool ms2SelectionChangedByMe;
        /// <summary>
        /// Builds every fixed view with a 33-pixel header and fills the Scans, Identifications,
        /// Features and Metadata top-level tabs. Site tabs are added later by SetResultTables and
        /// land after the fixed identification pages. No view has a model until results are set.
        /// </summary>
        public TableControlShotgun(ITableControlShotgunSettings tableControlShotgunSettings)
        {
            this.tableControlShotgunSettings = tableControlShotgunSettings;
            this.toplevelTabControl = new TabControl
            {
                Dock = DockStyle.Fill
            };
            Controls.Add(this.toplevelTabControl);
            msScansTableView = new TableView
            {
                ColumnHeaderHeight = 33,
                Dock = DockStyle.Fill,
                Margin = new Padding(0),
            };
            msmsScansTableView = new TableView
            {
                ColumnHeaderHeight = 33,
                Dock = DockStyle.Fill,
                Margin = new Padding(0),
            };
            ms3ScansTableView = new TableView
            {
                ColumnHeaderHeight = 33,
                Dock = DockStyle.Fill,
                Margin = new Padding(0),
            };
            proteinGroupsTableView = new TableView
            {
                ColumnHeaderHeight = 33,
                Dock = DockStyle.Fill,
                Margin = new Padding(0),
            };
            peptidesTableView = new TableView
            {
                ColumnHeaderHeight = 33,
                Dock = DockStyle.Fill,
                Margin = new Padding(0),
            };
            modifiedPeptidesTableView = new TableView
            {
                ColumnHeaderHeight = 33,
                Dock = DockStyle.Fill,
                Margin = new Padding(0),
            };
            evidenceTableView = new TableView
            {
                ColumnHeaderHeight = 33,
                Dock = DockStyle.Fill,
                Margin = new Padding(0),
            };
            msmsTableView = new TableView
            {
                ColumnHeaderHeight = 33,
                Dock = DockStyle.Fill,
                Margin = new Padding(0),
            };
            crosslinkMsmsTableView = new TableView
            {
                ColumnHeaderHeight = 33,
                Dock = DockStyle.Fill,
                Margin = new Padding(0),
            };
            fragmentTableView = new TableView
            {
                ColumnHeaderHeight = 33,
                Dock = DockStyle.Fill,
                Margin = new Padding(0),
            };
            allPeptidesTableView = new TableView
            {
                ColumnHeaderHeight = 33,
                Dock = DockStyle.Fill,
                Margin = new Padding(0),
            };
            summaryTableView = new TableView
            {
                ColumnHeaderHeight = 33,
                Dock = DockStyle.Fill,
                Margin = new Padding(0),
            };
            parametersTableView = new TableView
            {
                ColumnHeaderHeight = 33,
                Dock = DockStyle.Fill,
                Margin = new Padding(0),
            };
            mzRangeTableView = new TableView
            {
                ColumnHeaderHeight = 33,
                Dock = DockStyle.Fill,
                Margin = new Padding(0),
            };
            this.scansTabControl = new TabControl
            {
                Dock = DockStyle.Fill,
                Margin = new Padding(0),
            };
            this.identificationsTabControl = new TabControl
            {
                Dock = DockStyle.Fill,
                Margin = new Padding(0),
            };
            var featuresTabControl = new TabControl
            {
                Dock = DockStyle.Fill,
                Margin = new Padding(0),
            };
            var metadataTabControl = new TabControl
            {
                Dock = DockStyle.Fill,
                Margin = new Padding(0),
            };


            this.ScansTabPage = CreateTabPage("Scans", scansTabControl, null);
            this.IdentificationsTabPage = CreateTabPage("Identifications", identificationsTabControl, null);
            this.FaturesTabPage = CreateTabPage("Features", featuresTabControl, null);
            this.MetadataTabPage = CreateTabPage("Metadata", metadataTabControl, null);
            toplevelTabControl.Controls.Add(this.ScansTabPage);
            toplevelTabControl.Controls.Add(this.IdentificationsTabPage);
            toplevelTabControl.Controls.Add(this.FaturesTabPage);
            toplevelTabControl.Controls.Add(this.MetadataTabPage);

            scansTabControl.Controls.Add(CreateTabPage("MS scans", msScansTableView, GetMsScansButtons()));
            scansTabControl.Controls.Add(CreateTabPage("MS/MS scans", msmsScansTableView, GetMsmsScansButtons()));
            scansTabControl.Controls.Add(CreateTabPage("MS3 scans", ms3ScansTableView, GetMs3ScansButtons()));

            // PrepareButtons fills the identification tool-strip fields before their pages are
            // created. The scans, features and metadata strips are built by the methods called
            // inline.
            PrepareButtons();
            identificationsTabControl.Controls.Add(CreateTabPage("Protein groups", proteinGroupsTableView, proteinGroupToolStrip));
            identificationsTabControl.Controls.Add(CreateTabPage("Peptides", peptidesTableView, peptidesToolStrip));
            identificationsTabControl.Controls.Add(CreateTabPage("Modification-specific peptides", modifiedPeptidesTableView, modificationSpecificToolStrip));
            identificationsTabControl.Controls.Add(CreateTabPage("Evidence", evidenceTableView, evidenceToolStrip));
            identificationsTabControl.Controls.Add(CreateTabPage("MS/MS", msmsTableView, msmsToolStrip));
            identificationsTabControl.Controls.Add(CreateTabPage("Crosslink MS/MS", crosslinkMsmsTableView, crosslinkMsmsToolStrip));
            identificationsTabControl.Controls.Add(CreateTabPage("Fragments", fragmentTableView, fragmentToolStrip));
            

            
            featuresTabControl.Controls.Add(CreateTabPage("All features", allPeptidesTableView, GetAllFeaturesButtons()));


            metadataTabControl.Controls.Add(CreateTabPage("Summary", summaryTableView, GetSummaryButtons()));
            metadataTabControl.Controls.Add(CreateTabPage("Parameters", parametersTableView, GetParametersButtons()));
            metadataTabControl.Controls.Add(CreateTabPage("m/z range", mzRangeTableView, GetMzRangeButtons()));
            ShowProteinSequences = false;
        }

        private void PrepareButtons()
        {
            GetProteinGroupButtons();
            GetPeptidesButtons();
            GetModificationSpecificButtons();
            GetEvidenceButtons();
            GetMsmsButtons();
            GetCrosslinkMsmsButtons();
        }

        /// <summary>
        /// Appends a "Show in &lt;mod&gt; sites table" button per internal modification to the
        /// protein groups, peptides, modification-specific, evidence and MS/MS tool strips, on the
        /// UI thread. It needs SetResultTables to have stored the table data and created siteViews,
        /// and each call appends another set of buttons.
        /// </summary>
        public void AddModButtons()
        {
            string[] mods = this.tableControlData.GetInternalModifications();
            if (!IsHandleCreated) CreateHandle();
            Invoke(new Action(() =>
            {
                GetProteinGroupButtonsMod(mods);
                GetPeptidesButtonsMod(mods);
                GetModificationSpecificButtonsMod(mods);
                GetEvidenceButtonsMod(mods);
                GetMsmsButtonsMod(mods);
            }));
        }

        private ToolStrip GetMzRangeButtons()
        {
            return new ToolStrip();
        }

        private ToolStrip GetParametersButtons()
        {
            return new ToolStrip();
        }

        private ToolStrip GetSummaryButtons()
        {
            return new ToolStrip();
        }

        private ToolStrip GetMatchedFeaturesButtons()
        {
            return new ToolStrip();
        }

        /// <summary>
        /// Display best spectrum toggle: switching it on forwards the current selection at once,
        /// while switching it off only stops later forwarding.
        /// </summary>
        private ToolStrip GetAllFeaturesButtons()
        {
            var displayBestSpectrumButton = new ToolStripButton
            {
                Width = 150,
                Height = 22,
                BackColor = DorleRaUtil.unselectedColor,
                CheckOnClick = true,
                Text = "Display best spectrum",
            };

            displayBestSpectrumButton.Click += (sender, args) =>
            {
                this.DisplayMs2SpectrumFromAllPeptides = !this.DisplayMs2SpectrumFromAllPeptides;
                if (tableControlShotgunSettings == null) return;
                if (DisplayMs2SpectrumFromAllPeptides) SelectMs2(GetMs2ScansFromAllPeptidesSelection());
            };


            var toolStrip = new ToolStrip(); toolStrip.Items.Add(displayBestSpectrumButton);
            return toolStrip;
        }

        /// <summary>
        /// Builds the MS/MS page's buttons: a display toggle, peak list export and copy, and
        /// transfers to other tables by the ID columns of the selected MS/MS rows.
        /// </summary>
        private void GetMsmsButtons()
        {
            var displaySpectrumButton = new ToolStripButton
            {
                Width = 150,
                Height = 22,
                BackColor = DorleRaUtil.unselectedColor,
                CheckOnClick = true,
                Text = "Display selected spectrum",
            };
            displaySpectrumButton.Click += (o, args) => DisplaySelectedSpectrumButtonClick();

            var exportMsmsButton = new ToolStripButton
            {
                Width = 150,
                Height = 22,
                BackColor = DorleRaUtil.unselectedColor,
                Text = "Export annotated spectra",
            };
            exportMsmsButton.Click += (o, args) =>
            {
                // If display is off, export first switches it on, which also forwards the
                // selection; it then writes the MS/MS table selection through ExportMsms.
                if (!this.DisplaySelectedMs2Spectrum2) DisplaySelectedSpectrumButtonClick();
                ExportMsms();
            };

            var copyClipboardButton = new ToolStripButton
            {
                Width = 150,
                Height = 22,
                BackColor = DorleRaUtil.unselectedColor,
                Text = "Copy peak list to clipboard",
            };
            copyClipboardButton.Click += (o, args) =>
            {
                var toSelect = GetMsmsTableViewSelection();
                // Copying requires the selection to span exactly one raw file. Several rows of
                // that file are allowed, but only the first is copied.
                if (toSelect == null || toSelect.Count != 1)
                {
                    MessageBox.Show("Please select exactly one.");
                    return;
                }
                CopyPeakList(toSelect);
            };

            var exportPeakListButton = new ToolStripButton
            {
                Width = 150,
                Height = 22,
                BackColor = DorleRaUtil.unselectedColor,
                Text = "Export peak list",
            };
            exportPeakListButton.Click += (o, args) =>
            {
                var toSelect = GetMsmsTableViewSelection();
                ExportPeakList(toSelect);
            };

            var showProteinGroupsButton = new ToolStripButton
            {
                Width = 150,
                Height = 22,
                BackColor = DorleRaUtil.unselectedColor,
                Text = "Show in protein groups table",
            };
            showProteinGroupsButton.Click += (o, args) =>
            TransferSelectedIds(msmsTableView, "Protein group IDs", proteinGroupsTableView);
            var showPeptidesButton = new ToolStripButton
            {
                Width = 150,
                Height = 22,
                BackColor = DorleRaUtil.unselectedColor,
                Text = "Show in peptide table",
            };
            // The MS/MS table is read through its singular columns "Peptide ID", "Mod. peptide ID"
            // and "Evidence ID"; protein groups use the plural list column.
            showPeptidesButton.Click += (o, args) =>
            TransferSelectedIds(msmsTableView, "Peptide ID", peptidesTableView);

            msmsToolStrip.Items.Add(displaySpectrumButton);
            msmsToolStrip.Items.Add(exportMsmsButton);
            msmsToolStrip.Items.Add(copyClipboardButton);
            msmsToolStrip.Items.Add(exportPeakListButton);
            msmsToolStrip.Items.Add(showProteinGroupsButton);
            msmsToolStrip.Items.Add(showPeptidesButton);
            msmsToolStrip.Items.Add(GetStandardButon("Show in mod. spec. pep. table", () =>
                TransferSelectedIds(msmsTableView, "Mod. peptide ID", modifiedPeptidesTableView)));
            msmsToolStrip.Items.Add(GetStandardButon("Show in evidence table", () =>
                TransferSelectedIds(msmsTableView, "Evidence ID", evidenceTableView)));
        }

        /// <summary>
        /// Builds the crosslink page's buttons. The display toggle controls
        /// DisplaySelectedMs2SpectrumCross, and the export button writes the MS/MS table's
        /// selection through ExportMsms.
        /// </summary>
        private void GetCrosslinkMsmsButtons()
        {
            var displaySpectrumButton = new ToolStripButton
            {
                Width = 150,
                Height = 22,
                BackColor = DorleRaUtil.unselectedColor,
                CheckOnClick = true,
                Text = "Display selected spectrum",
            };
            displaySpectrumButton.Click += (sender, args) => this.DisplaySelectedCrosslinkSpectrumButtonClick();

            var exportMsmsButton = new ToolStripButton
            {
                Width = 150,
                Height = 22,
                BackColor = DorleRaUtil.unselectedColor,
                Text = "Export annotated spectra",
            };
            exportMsmsButton.Click += (sender, args) =>
            {
                if (!this.DisplaySelectedMs2Spectrum2) DisplaySelectedCrosslinkSpectrumButtonClick();
                ExportMsms();
            };

            var copyClipboardButton = new ToolStripButton
            {
                Width = 150,
                Height = 22,
                BackColor = DorleRaUtil.unselectedColor,
                Text = "Copy peak list to clipboard",
            };
            copyClipboardButton.Click += (sender, args) =>
            {
                var toSelect = GetCrosslinkMsmsTableViewSelection();
                if (toSelect == null || toSelect.Count != 1)
                {
                    MessageBox.Show("Please select exactly one.");
                    return;
                }
            };

            crosslinkMsmsToolStrip.Items.Add(displaySpectrumButton);
            crosslinkMsmsToolStrip.Items.Add(exportMsmsButton);
            crosslinkMsmsToolStrip.Items.Add(copyClipboardButton);
        }

        /// <summary>
        /// Each button reads the "&lt;mod&gt; site IDs" column of the selected MS/MS rows and
        /// selects those IDs in the site view at the same index. i1 is a per-iteration copy, so
        /// each handler keeps its own index.
        /// </summary>
        private void GetMsmsButtonsMod(IList<string> mods)
        {
            if (mods == null) return;
            for (int i = 0; i < mods.Count; i++)
            {
                var knopf1 = new ToolStripButton
                {
                    Width = 150,
                    Height = 22,
                    BackColor = DorleRaUtil.unselectedColor,
                    Text = "Show in " + mods[i] + " sites table",
                };
                int i1 = i;
                knopf1.Click += (o, args) =>
                TransferSelectedIds(msmsTableView, mods[i1] + " site IDs", siteViews[i1]);
                msmsToolStrip.Items.Add(knopf1);
            }
        }

        /// <summary>
        /// Display best spectrum and Show in map are toggles that act on the current selection at
        /// once when switched on. The other buttons transfer IDs, and Best MS/MS selects the single
        /// best spectrum row.
        /// </summary>
        private void GetEvidenceButtons()
        {
            var displayBestSpectrumButton = new ToolStripButton
            {
                Width = 150,
                Height = 22,
                BackColor = DorleRaUtil.unselectedColor,
                CheckOnClick = true,
                Text = "Display best spectrum",
            };
            displayBestSpectrumButton.Click += (sender, args) =>
            {
                this.DisplayMs2SpectrumFromEvidence = !this.DisplayMs2SpectrumFromEvidence;
                if (tableControlShotgunSettings == null) return;
                if (this.DisplayMs2SpectrumFromEvidence) SelectMs2(GetMs2ScansFromEvidenceSelection());
            };

            var displayInMapButton = new ToolStripButton
            {
                Width = 150,
                Height = 22,
                BackColor = DorleRaUtil.unselectedColor,
                CheckOnClick = true,
                Text = "Show in map",
            };
            displayInMapButton.Click += (sender, args) =>
            {
                this.ShowEvidenceInMap = !this.ShowEvidenceInMap;
                if (tableControlShotgunSettings == null) return;
                // Show in map needs a selected row, because ShowEvidence reads the first one.
                if (this.ShowEvidenceInMap && evidenceTableView.GetSelectedRows().Length != 0) this.ShowEvidence();
            };

            var showProteinGroupButton = new ToolStripButton
            {
                Width = 150,
                Height = 22,
                BackColor = DorleRaUtil.unselectedColor,
                Text = "Show in protein groups table",
            };
            showProteinGroupButton.Click += (sender, args) => TransferSelectedIds(evidenceTableView, "Protein group IDs", proteinGroupsTableView);

            var showPeptidesButton = new ToolStripButton
            {
                Width = 150,
                Height = 22,
                BackColor = DorleRaUtil.unselectedColor,
                Text = "Show in peptide table",
            };
            showPeptidesButton.Click += (sender, args) => TransferSelectedIds(evidenceTableView, "Peptide ID", peptidesTableView);

            var showModPeptidesButton = new ToolStripButton
            {
                Width = 150,
                Height = 22,
                BackColor = DorleRaUtil.unselectedColor,
                Text = "Show in mod. spec. pep. table",
            };
            showModPeptidesButton.Click += (sender, args) => TransferSelectedIds(evidenceTableView, "Mod. peptide ID", modifiedPeptidesTableView);

            var showMsmsButton = new ToolStripButton
            {
                Width = 150,
                Height = 22,
                BackColor = DorleRaUtil.unselectedColor,
                Text = "Show in MS/MS table",
            };
            showMsmsButton.Click += (sender, args) => TransferSelectedIds(evidenceTableView, "MS/MS IDs", msmsTableView);

            var showBestMsmsButton = new ToolStripButton
            {
                Width = 150,
                Height = 22,
                BackColor = DorleRaUtil.unselectedColor,
                Text = "Show best in MS/MS table",
            };
            showBestMsmsButton.Click += (sender, args) => TransferSelectedIds(evidenceTableView, "Best MS/MS", msmsTableView);

            this.evidenceToolStrip.Items.Add(displayBestSpectrumButton);
            this.evidenceToolStrip.Items.Add(displayInMapButton);
            this.evidenceToolStrip.Items.Add(showProteinGroupButton);
            this.evidenceToolStrip.Items.Add(showPeptidesButton);
            this.evidenceToolStrip.Items.Add(showModPeptidesButton);
            this.evidenceToolStrip.Items.Add(showMsmsButton);
            this.evidenceToolStrip.Items.Add(showBestMsmsButton);
        }

        private void GetEvidenceButtonsMod(IList<string> mods)
        {
            if (mods == null) return;
            for (int i = 0; i < mods.Count; i++)
            {
                var knopf1 = new ToolStripButton
                {
                    Width = 150,
                    Height = 22,
                    BackColor = DorleRaUtil.unselectedColor,
                    Text = "Show in " + mods[i] + " sites table",
                };
                int i1 = i;
                knopf1.Click += (o, args) =>
                TransferSelectedIds(evidenceTableView, mods[i1] + " site IDs", siteViews[i1]);
                evidenceToolStrip.Items.Add(knopf1);
            }
        }

        /// <summary>
        /// Same layout as the peptide buttons; the toggle forwards the current selection only when
        /// it is switched on.
        /// </summary>
        private void GetModificationSpecificButtons()
        {
            var displayBestSpectrumButton = new ToolStripButton
            {
                Width = 150,
                Height = 22,
                BackColor = DorleRaUtil.unselectedColor,
                CheckOnClick = true,
                Text = "Display best spectrum",
            };
            displayBestSpectrumButton.Click += (sender, args) =>
            {
                this.DisplayMs2SpectrumFromModPeptide = !this.DisplayMs2SpectrumFromModPeptide;
                if (!this.DisplayMs2SpectrumFromModPeptide) return;
                if (tableControlShotgunSettings != null)
                    SelectMs2(GetMs2ScansFromModPeptideSelection());
            };

            var showProtGroupButton = new ToolStripButton
            {
                Width = 150,
                Height = 22,
                BackColor = DorleRaUtil.unselectedColor,
                Text = "Show in protein groups table",
            };
            showProtGroupButton.Click += (sender, args) => TransferSelectedIds(modifiedPeptidesTableView, "Protein group IDs", proteinGroupsTableView);



            var showPeptidesButton = new ToolStripButton
            {
                Width = 150,
                Height = 22,
                BackColor = DorleRaUtil.unselectedColor,
                Text = "Show in peptide table",
            };
            showPeptidesButton.Click += (sender, args) => TransferSelectedIds(modifiedPeptidesTableView, "Peptide ID", peptidesTableView);



            var showEvidButton = new ToolStripButton
            {
                Width = 150,
                Height = 22,
                BackColor = DorleRaUtil.unselectedColor,
                Text = "Show in evidence table",
            };
            showEvidButton.Click += (sender, args) => TransferSelectedIds(modifiedPeptidesTableView, "Evidence IDs", evidenceTableView);



            var showPeakListButton = new ToolStripButton
            {
                Width = 150,
                Height = 22,
                BackColor = DorleRaUtil.unselectedColor,
                Text = "Show in MS/MS table",
            };
            showPeakListButton.Click += (sender, args) => TransferSelectedIds(modifiedPeptidesTableView, "MS/MS IDs", msmsTableView);



            var showBestPeakListButton = new ToolStripButton
            {
                Width = 150,
                Height = 22,
                BackColor = DorleRaUtil.unselectedColor,
                Text = "Show best in MS/MS table",
            };
            showBestPeakListButton.Click += (sender, args) => TransferSelectedIds(modifiedPeptidesTableView, "Best MS/MS", msmsTableView);


            this.modificationSpecificToolStrip.Items.Add(displayBestSpectrumButton);
            this.modificationSpecificToolStrip.Items.Add(showProtGroupButton);
            this.modificationSpecificToolStrip.Items.Add(showPeptidesButton);
            this.modificationSpecificToolStrip.Items.Add(showEvidButton);
            this.modificationSpecificToolStrip.Items.Add(showPeakListButton);
            this.modificationSpecificToolStrip.Items.Add(showBestPeakListButton);
        }

        private void GetModificationSpecificButtonsMod(IList<string> mods)
        {
            if (mods == null) return;
            for (int i = 0; i < mods.Count; i++)
            {
                var knopf1 = new ToolStripButton
                {
                    Width = 150,
                    Height = 22,
                    BackColor = DorleRaUtil.unselectedColor,
                    Text = "Show in " + mods[i] + " sites table",
                };
                int i1 = i;
                knopf1.Click += (o, args) =>
                TransferSelectedIds(modifiedPeptidesTableView, mods[i1] + " site IDs", siteViews[i1]);
                modificationSpecificToolStrip.Items.Add(knopf1);
            }
        }

        /// <summary>
        /// Peptide rows are transferred through the plural ID columns for modification-specific
        /// peptides, evidence and MS/MS, and through the single Best MS/MS column for the best
        /// spectrum.
        /// </summary>
        private void GetPeptidesButtons()
        {
            var displayBestSpectrumButton = new ToolStripButton
            {
                Width = 150,
                Height = 22,
                BackColor = DorleRaUtil.unselectedColor,
                CheckOnClick = true,
                Text = "Display best spectrum",
            };
            displayBestSpectrumButton.Click += (sender, args) =>
            {
                this.DisplayMs2SpectrumFromPeptide = !this.DisplayMs2SpectrumFromPeptide;
                if (!this.DisplayMs2SpectrumFromPeptide) return;
                if (tableControlShotgunSettings != null)
                    SelectMs2(GetMs2ScansFromPeptideSelection());
            };

            var showProtGroupButton = new ToolStripButton
            {
                Width = 150,
                Height = 22,
                BackColor = DorleRaUtil.unselectedColor,
                Text = "Show in protein groups table",
            };
            showProtGroupButton.Click += (sender, args) => TransferSelectedIds(
                peptidesTableView, "Protein group IDs", proteinGroupsTableView);

            var showModPeptidesButton = new ToolStripButton
            {
                Width = 150,
                Height = 22,
                BackColor = DorleRaUtil.unselectedColor,
                Text = "Show in mod. spec. pep. table",
            };
            showModPeptidesButton.Click += (sender, args) => TransferSelectedIds(
                peptidesTableView, "Mod. peptide IDs", modifiedPeptidesTableView);

            var showEvidButton = new ToolStripButton
            {
                Width = 150,
                Height = 22,
                BackColor = DorleRaUtil.unselectedColor,
                Text = "Show in evidence table",
            };
            showEvidButton.Click += (sender, args) => TransferSelectedIds(
                peptidesTableView, "Evidence IDs", evidenceTableView);

            var showPeakListButton = new ToolStripButton
            {
                Width = 150,
                Height = 22,
                BackColor = DorleRaUtil.unselectedColor,
                Text = "Show in MS/MS table",
            };
            showPeakListButton.Click += (sender, args) => TransferSelectedIds(
                peptidesTableView, "MS/MS IDs", msmsTableView);

            var showBestPeakListButton = new ToolStripButton
            {
                Width = 150,
                Height = 22,
                BackColor = DorleRaUtil.unselectedColor,
                Text = "Show best in MS/MS table",
            };
            showBestPeakListButton.Click += (sender, args) => TransferSelectedIds(
                peptidesTableView, "Best MS/MS", msmsTableView);

            this.peptidesToolStrip.Items.Add(displayBestSpectrumButton);
            this.peptidesToolStrip.Items.Add(showProtGroupButton);
            this.peptidesToolStrip.Items.Add(showModPeptidesButton);
            this.peptidesToolStrip.Items.Add(showEvidButton);
            this.peptidesToolStrip.Items.Add(showPeakListButton);
            this.peptidesToolStrip.Items.Add(showBestPeakListButton);
        }

        private void GetPeptidesButtonsMod(IList<string> mods)
        {
            if (mods == null) return;
            for (int i = 0; i < mods.Count; i++)
            {
                var knopf1 = new ToolStripButton
                {
                    Width = 150,
                    Height = 22,
                    BackColor = DorleRaUtil.unselectedColor,
                    Text = "Show in " + mods[i] + " sites table",
                };
                int i1 = i;
                knopf1.Click += (o, args) =>
                TransferSelectedIds(peptidesTableView, mods[i1] + " site IDs", siteViews[i1]);
                peptidesToolStrip.Items.Add(knopf1);
            }
        }

        private ToolStrip GetMs3ScansButtons()
        {
            return new ToolStrip();
        }

        /// <summary>
        /// On the MS/MS scans page the selection already holds raw file and scan index, so copy and
        /// export read it directly. Show in MS/MS table reads the MS/MS IDs column.
        /// </summary>
        private ToolStrip GetMsmsScansButtons()
        {
            var toolStrip = new ToolStrip();

            var displaySpectrumButton = new ToolStripButton
            {
                Width = 150,
                Height = 22,
                BackColor = DorleRaUtil.unselectedColor,
                CheckOnClick = true,
                Text = "Display selected spectrum",
            };
            displaySpectrumButton.Click += (o, args) =>
            {
                this.DisplaySelectedMs2Spectrum = !this.DisplaySelectedMs2Spectrum;
                if (!this.DisplaySelectedMs2Spectrum) return;
                if (tableControlShotgunSettings != null)
                    SelectMs2(GetMs2ScansTableSelection());
            };

            var exportMsmsButton = new ToolStripButton
            {
                Width = 150,
                Height = 22,
                BackColor = DorleRaUtil.unselectedColor,
                Text = "Export images",
            };
            exportMsmsButton.Click += (sender, args) => ExportMsmsScans();

            var copyClipboardButton = new ToolStripButton
            {
                Width = 150,
                Height = 22,
                BackColor = DorleRaUtil.unselectedColor,
                Text = "Copy peak list to clipboard",
            };
            copyClipboardButton.Click += (sender, args) =>
            {
                var toSelect = GetMs2ScansTableSelection();
                if (toSelect == null || toSelect.Count != 1)
                {
                    MessageBox.Show("Please select exactly one.");
                    return;
                }
                CopyPeakList(toSelect);
            };

            var exportPeakListButton = new ToolStripButton
            {
                Width = 150,
                Height = 22,
                BackColor = DorleRaUtil.unselectedColor,
                Text = "Export peak list",
            };
            exportPeakListButton.Click += (sender, args) =>
            {
                var toSelect = GetMs2ScansTableSelection();
                ExportPeakList(toSelect);
            };

            var showMsmsButton = new ToolStripButton
            {
                Width = 150,
                Height = 22,
                BackColor = DorleRaUtil.unselectedColor,
                Text = "Show in MS/MS table",
            };
            showMsmsButton.Click += (sender, args) =>
            TransferSelectedIds(msmsScansTableView, "MS/MS IDs", msmsTableView);

            toolStrip.Items.Add(displaySpectrumButton);
            toolStrip.Items.Add(exportMsmsButton);
            toolStrip.Items.Add(copyClipboardButton);
            toolStrip.Items.Add(exportPeakListButton);
            toolStrip.Items.Add(showMsmsButton);
            return toolStrip;
        }

        /// <summary>
        /// The toggle calls SetSelectedMs1Spectrum on every click; when switching off, that call
        /// returns at once because the flag is already false.
        /// </summary>
        private ToolStrip GetMsScansButtons()
        {
            var toolStrip = new ToolStrip();

            var displaySpectrumButton = new ToolStripButton
            {
                Width = 150,
                Height = 22,
                BackColor = DorleRaUtil.unselectedColor,
                CheckOnClick = true,
                Text = "Display selected spectrum",
            };
            displaySpectrumButton.Click += (o, args) =>
            {
                this.DisplaySelectedMs1Spectrum = !this.DisplaySelectedMs1Spectrum;
                SetSelectedMs1Spectrum();
            };

            toolStrip.Items.Add(displaySpectrumButton);
            return toolStrip;
        }


        /// <summary>
        /// Show protein sequences toggles ShowProteinSequences: on, it fills the sequence window
        /// from the current selection; off, it clears the window. Its colour is reset to the
        /// unselected colour on each click.
        /// </summary>
        private void GetProteinGroupButtons()
        {
            var showSequencesButton = new ToolStripButton
            {
                Width = 150,
                Height = 22,
                BackColor = DorleRaUtil.unselectedColor,
                CheckOnClick = true,
                Text = "Show protein sequences",
            };
            showSequencesButton.Click += (sender, args) =>
            {
                this.ShowProteinSequences = !this.ShowProteinSequences;
                showSequencesButton.BackColor = DorleRaUtil.unselectedColor;
                if (this.ShowProteinSequences)
                {
                    ProteinGroupsTableSelectionChanged();
                }
                else
                {
                    if (tableControlShotgunSettings != null)
                        UpdateSequenceWindow(new int[0], new string[0][], new int[0][], new bool[0][], new int[0][]);
                }
            };

            var showPeptideTableButton = new ToolStripButton
            {
                Width = 150,
                Height = 22,
                BackColor = DorleRaUtil.unselectedColor,
                Text = "Show in peptide table",
            };
            showPeptideTableButton.Click += (sender, args) => TransferSelectedIds(proteinGroupsTableView, "Peptide IDs", peptidesTableView);


            var showModPeptideTableButton = new ToolStripButton
            {
                Width = 150,
                Height = 22,
                BackColor = DorleRaUtil.unselectedColor,
                Text = "Show in mod. spec. pep. table",
            };
            showModPeptideTableButton.Click += (sender, args) => TransferSelectedIds(proteinGroupsTableView, "Mod. peptide IDs", modifiedPeptidesTableView);


            var showEvidenceTableButton = new ToolStripButton
            {
                Width = 150,
                Height = 22,
                BackColor = DorleRaUtil.unselectedColor,
                Text = "Show in evidence table",
            };
            showEvidenceTableButton.Click += (sender, args) => TransferSelectedIds(proteinGroupsTableView, "Evidence IDs", evidenceTableView);

            var showMsmsTableButton = new ToolStripButton
            {
                Width = 150,
                Height = 22,
                BackColor = DorleRaUtil.unselectedColor,
                Text = "Show in MS/MS table",
            };
            showMsmsTableButton.Click += (sender, args) => TransferSelectedIds(proteinGroupsTableView, "MS/MS IDs", msmsTableView);

            var showBestMsmsTableButton = new ToolStripButton
            {
                Width = 150,
                Height = 22,
                BackColor = DorleRaUtil.unselectedColor,
                Text = "Show best in MS/MS table",
            };
            showBestMsmsTableButton.Click += (sender, args) => TransferSelectedIds(proteinGroupsTableView, "Best MS/MS", msmsTableView);


            this.proteinGroupToolStrip.Items.Add(showSequencesButton);
            this.proteinGroupToolStrip.Items.Add(showPeptideTableButton);
            this.proteinGroupToolStrip.Items.Add(showModPeptideTableButton);
            this.proteinGroupToolStrip.Items.Add(showEvidenceTableButton);
            this.proteinGroupToolStrip.Items.Add(showMsmsTableButton);
            this.proteinGroupToolStrip.Items.Add(showBestMsmsTableButton);
        }

        private void GetProteinGroupButtonsMod(IList<string> mods)
        {
            if (mods == null) return;
            for (int i = 0; i < mods.Count; i++)
            {
                var knopf1 = new ToolStripButton
                {
                    Width = 150,
                    Height = 22,
                    BackColor = DorleRaUtil.unselectedColor,
                    Text = "Show in " + mods[i] + " sites table",
                };
                int i1 = i;
                knopf1.Click += (o, args) =>
                TransferSelectedIds(proteinGroupsTableView, mods[i1] + " site IDs", siteViews[i1]);
                proteinGroupToolStrip.Items.Add(knopf1);
            }
        }

        /// <summary>
        /// Puts the content and an optional tool strip on a new page. The strip is added after the
        /// content; WinForms docks controls from the back of the z-order, so the strip, docked to
        /// the top by default, takes its band first and the filled content gets the rest.
        /// </summary>
        private static TabPage CreateTabPage(string text, Control content, ToolStrip toolStrip)
        {
            var tabPage = new TabPage
            {
                Text = text,
                Dock = DockStyle.Fill,
                Margin = new Padding(0),
            };
            tabPage.Controls.Add(content);
            if (toolStrip != null)
                tabPage.Controls.Add(toolStrip);
            return tabPage;
        }

        /// <summary>
        /// Only the top-level pages and the scans pages are enabled here.
        /// </summary>
        /// <summary>
        /// Empties every table, as before any results were loaded.
        /// </summary>
        public void ClearTables()
        {
            foreach (TableView view in new[] {msScansTableView, msmsScansTableView, ms3ScansTableView, proteinGroupsTableView,
                         peptidesTableView, modifiedPeptidesTableView, evidenceTableView, msmsTableView, crosslinkMsmsTableView,
                         fragmentTableView, allPeptidesTableView, summaryTableView, parametersTableView, mzRangeTableView})
            {
                view.TableModel = null;
            }
        }

        /// <summary>
        /// The viewer the tables belong to; it shows their selections through the settings they
        /// share with it.
        /// </summary>
        public ViewerControl ViewerMainPanel { get; set; }

        /// <summary>
        /// Enables the top-level pages and the scans pages; the identification, feature and
        /// metadata sub-pages are not touched.
        /// </summary>
        public void Enable()
        {
            foreach (TabPage x in toplevelTabControl.Controls)
                x.Enabled = true;
            foreach (TabPage x in scansTabControl.Controls)
                x.Enabled = true;
        }

        /// <summary>
        /// Builds a plain button in the common size and colour that runs the action on each click.
        /// Without CheckOnClick, it does not stay pressed.
        /// </summary>
        private static ToolStripButton GetStandardButon(string text, Action action)
        {
            var displaySpectrumButton = new ToolStripButton
            {
                Width = 150,
                Height = 22,
                BackColor = DorleRaUtil.unselectedColor,
                Text = text,
            };
            displaySpectrumButton.Click += (o, args) => action();
            return displaySpectrumButton;
        }

        /// <summary>
        /// Toggles MS/MS display; switching it on forwards the MS/MS table's current selection at
        /// once. The export buttons also call it to switch display on.
        /// </summary>
        private void DisplaySelectedSpectrumButtonClick()
        {
            this.DisplaySelectedMs2Spectrum2 = !this.DisplaySelectedMs2Spectrum2;
            if (!this.DisplaySelectedMs2Spectrum2) return;
            this.SelectMs2(GetMsmsTableViewSelection());
        }

        /// <summary>
        /// Crosslink counterpart: when switched on, it forwards the crosslink MS/MS view's
        /// selection grouped by raw file.
        /// </summary>
        private void DisplaySelectedCrosslinkSpectrumButtonClick()
        {
            this.DisplaySelectedMs2SpectrumCross = !this.DisplaySelectedMs2SpectrumCross;
            if (!this.DisplaySelectedMs2SpectrumCross) return;
            this.SelectMs2(GetCrosslinkMsmsTableViewSelection());
        }
    }
}
