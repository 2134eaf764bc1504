/*
 * Builds and runs the desktop main window, a tab ribbon over a shared content panel with a button
 * row and status strip underneath. The constructor assembles the tabs in a fixed order: raw files
 * first, then either one express parameters tab or the group-specific and global parameter tabs,
 * then performance, and optionally viewer, config and server. It records each optional tab's
 * position in FormData. On every tab change the previous tab's content is cleared from mainPanel
 * and the new tab's table, viewer or parameter panel is docked in its place. Parameter groups map
 * group indices to ribbon buttons and to arrays of ParameterPanel, one per heading. Long-running
 * work is stopped through the server session proxy, and cross-thread UI updates go through Invoke.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using BaseLib.Forms;
using BaseLib.Forms.Table;
using BaseLib.Param;
using BaseLib.Query;
using BaseLibS.Mol;
using BaseLibS.Ms;
using BaseLibS.Ms.Fasta;
using BaseLibS.Param;
using BaseLibS.Table;
using BaseLibS.Util;
using DorleRaLib.Properties;
using DorleRaLibS.Base;
using Utils;
using Application = System.Windows.Forms.Application;

namespace DorleRaLib.Forms
{
    public class DorleRaMainForm : Form, IDorleRaMainForm
    {
        /// <summary>
        /// Ribbon of the config tab, taken from the page the client model builds; stays null when
        /// the workflow has no config.
        /// </summary>
        private readonly CommandTabControl configCommands;
        /// <summary>
        /// Single host for whatever the selected tab shows: file table, process table, viewer,
        /// config, server or a parameter panel. Every tab switch clears it and refills it.
        /// </summary>
        private readonly Panel mainPanel;
        private readonly TabPage rawFilesTab;
        /// <summary>
        /// Empty placeholder swapped in at the viewer's position while the form is disabled, so the
        /// viewer cannot be opened during processing.
        /// </summary>
        private readonly TabPage viewerDummyTab;
        private readonly TabPage viewerTab;
        /// <summary>
        /// Ribbon buttons of the parameter groups, keyed by group index; kept in step with
        /// FormData's group parameter panels by AddGroup and RemoveGroup.
        /// </summary>
        private readonly Dictionary<int, ToolStripButton> groupButtons = new Dictionary<int, ToolStripButton>();
        /// <summary>
        /// Full height of the tab strip when its ribbon is shown. The Unix value is larger to fit
        /// that platform's rendering; the viewer tab shrinks the strip to 22 pixels instead.
        /// </summary>
        private readonly int tabControlHeight = FileUtils.IsUnix() ? 120 : 92;
        public virtual IMainFormData FormData { get; } = new MainFormData();
        /// <summary>
        /// Owns the tooltip component, so Dispose can release it.
        /// </summary>
        private IContainer components = null;
        private Panel buttonPanel;
        private Panel containerPanel;
        private ToolStripStatusLabel dummyLabel;
        private ToolStripMenuItem exitToolStripMenuItem;
        private ToolStripMenuItem fileToolStripMenuItem;
        private CommandTabControl globalCommands;
        private ToolStripButton[] globalHeadingsButtons;
        private CommandSectionControl globalParameterSection;
        private CommandSectionControl groupButtonGroup;
        private ToolStripButton[] groupHeadingsButtons;
        private CommandSectionControl groupParameterSection;
        private CommandTabControl groupSpecificCommands;
        private ToolStripMenuItem helpToolStripMenuItem1;
        private ToolStripMenuItem helpToolStripMenuItem2;
        private ToolStripMenuItem loadParametersToolStripMenuItem;
        private TableLayoutPanel mainGrid;
        private MenuStrip menuStrip1;
        private ToolStripMenuItem renameSessionToolStripMenuItem;
        private ToolStripMenuItem resetViewerLayoutToolStripMenuItem;
        private ToolStripMenuItem saveParametersToolStripMenuItem;
        private ToolStripStatusLabel statusLabel;
        private StatusStrip statusStrip1;
        private TabControl tabControl1;
        private TableLayoutPanel tableLayoutPanel17;
        private ToolStripMenuItem toolsToolStripMenuItem;
        private ToolStripProgressBar toolStripProgressBar1;
        private ToolTip toolTip1;
        private ToolStripStatusLabel versionLabel;
        private ToolStripMenuItem windowToolStripMenuItem;

        public DorleRaMainForm(IWorkflowModel wmodel, IServerSessionProxy serverSessionProxy, IClientModel cmodel,
            ApplicationMode mode, bool disableMap)
        {
            // The designer stub runs first and InitializeComponent2 builds the real layout
            // afterwards, so every control field used below exists before it is touched.
            InitializeComponent();
            TaxonomyItems.GetTaxonomyItems();
            InitializeComponent2();
            Icon = cmodel.GetIcon();
            // FormData needs its back reference to the form before it builds the button row that
            // is added next.
            FormData.MainForm = this;
            StartPosition = FormStartPosition.CenterScreen;
            buttonPanel.Controls.Add(FormData.AddButtonRow());
            FormData.Mode = mode;
            FormData.FileName = Loc.Session + "1";
            FormData.Wmodel = wmodel;
            Closed += MainWindow_Closed;
            FormData.ServerSessionProxy = serverSessionProxy;
            FormData.Cmodel = cmodel;
            // Global parameters are converted to their WinForms types right away, because the
            // panels built by InitParameters read them.
            FormData.Parameters = wmodel.GetGlobalParameters();
            FormData.Parameters.Convert(WinFormsParameterFactory.Convert);
            var gp = wmodel.GetGroupParameters();
            gp.Convert(WinFormsParameterFactory.Convert);
            // Group 0 is registered before the tabs are built, because InitParameters creates
            // group 0's panels and CreateRibbonButton1(0, …) selects it.
            FormData.AddGroupParameters(0, gp);
            mainPanel = new Panel
            {
                Dock = DockStyle.Fill,
                Location = new Point(0, 50),
                Margin = new Padding(0),
                Name = "mainPanel",
                Size = new Size(1063, 246),
                TabIndex = 0
            };
            // Row 1 of the inner layout is the percent row that fills the space under the tab
            // strip in row 0.
            tableLayoutPanel17.Controls.Add(mainPanel, 0, 1);
            rawFilesTab = CreateRawFilesTab();
            tabControl1.ShowToolTips = true;
            tabControl1.TabPages.Add(rawFilesTab);
            // Tracks the next free tab position, so each optional tab can store its index in
            // FormData. Without a viewer, a non-express session ends with performance at 3, and
            // config at 4 if present.
            int ind;
            if (serverSessionProxy.IsExpress)
            {
                tabControl1.TabPages.Add(CreateExpressParametersTab());
                // Express layout has raw files at 0, parameters at 1 and performance at 2.
                ind = 2;
                InitParametersExpress();
            }
            else
            {
                tabControl1.TabPages.Add(CreateGroupSpecificParametersTab());
                tabControl1.TabPages.Add(CreateGlobalParametersTab());
                // Full layout has raw files at 0, group parameters at 1, global parameters at 2
                // and performance at 3. SelectTab and DeselectTab depend on positions 1 and 2.
                ind = 3;
                InitParameters();
                groupSpecificCommands.Pack();
                globalCommands.Pack();
            }
            tabControl1.TabPages.Add(CreatePerformanceTab());
            FormData.PerformanceTabIndex = ind;
            ind++;
            // The version label gets an "e" suffix for express sessions and an "i" suffix for
            // non-public builds. Public non-express builds show the plain version.
            var version = (Loc.Version + " " + wmodel.Version);
            if (serverSessionProxy.IsExpress)
                version += "e";
            else if (!BuildType.publicVersion)
                version += "i";

            versionLabel.Text = version;
            // Express sessions have no group tab, so no group button exists; otherwise group 0's
            // button starts out checked.
            if (!serverSessionProxy.IsExpress)
            {
                var rb = CreateRibbonButton1(0, true);
                groupButtonGroup.Buttons.Add(rb);
                groupButtons.Add(0, rb);
            }
            // File and process tables are bound to the server proxy's table models once here.
            // SelectTab only docks them into mainPanel.
            FormData.FileTableView = new TableView {TableModel = serverSessionProxy.GetFileTable()};
            FormData.ProcessTableView = new TableView {TableModel = serverSessionProxy.GetProcessTable()};

            toolTip1.SetToolTip(FormData.PartialProcessingButton,
                StringUtils.ReturnAtWhitespace(LocMq.PartialProcessingDescription));
            toolTip1.SetToolTip(FormData.NumUpDown,
                StringUtils.ReturnAtWhitespace(
                    "The degree of parallel execution of DorleRa can be specified here. This number should never exceed the available number of logical processors on your computer. For instance, on a quad core computer with hyper-threading this number should not exceed 8. If you intend to use other programs during the running time of DorleRa it is advisable to save at least one core for this purpose."));
            toolTip1.SetToolTip(FormData.StartButton, StringUtils.ReturnAtWhitespace(LocMq.StartDescription));
            AddToolsMenuItems(toolsToolStripMenuItem, cmodel);
            if (wmodel.HasViewer)
            {
                viewerTab = CreateViewerTab(disableMap);
                viewerDummyTab = new TabPage("");
                tabControl1.TabPages.Add(viewerTab);
                FormData.ViewerTabIndex = ind;
                ind++;
            }
            if (wmodel.HasConfig)
            {
                // The client model builds the config page and hands back its panel through the out
                // parameter. The page's first control is assumed to be the CommandTabControl used
                // below.
                var configTabPage = cmodel.CreateConfig(out var configpanel, this);
                FormData.ConfigPanel = configpanel;
                configCommands = (CommandTabControl) configTabPage.Controls[0];
                tabControl1.TabPages.Add(configTabPage);
                FormData.ConfigTabIndex = ind;
                ind++;
            }
            if (wmodel.HasServer && !serverSessionProxy.IsExpress)
            {
                var serverTabPage = CreateServerTab();
                tabControl1.TabPages.Add(serverTabPage);
                // The server tab is the last optional tab, so ind is not advanced after it.
                FormData.ServerTabIndex = ind;
            }
            // Null-conditional because the group command control is only created in non-express
            // sessions.
            groupSpecificCommands?.Pack();
            SetTitle();
            DragEnter += MainFormDragEnter;
            DragDrop += MainFormDragDrop;
            // Parameter loading lives on the form, while saving is delegated to FormData.
            loadParametersToolStripMenuItem.Click += delegate { LoadParametersMenuItem_OnClick(); };
            saveParametersToolStripMenuItem.Click += delegate { FormData.SaveParametersMenuItem_OnClick(); };
            helpToolStripMenuItem2.Click += HelpMenuItem_OnClick;
            exitToolStripMenuItem.Click += ExitMenuItem_OnClick;
            // Tab changes are routed through a handler that clears the old tab's content before
            // showing the new one.
            tabControl1.SelectedIndexChanged += Ribbon1_OnSelectionChanged;
            renameSessionToolStripMenuItem.Click += RenameButton_OnClick;
            resetViewerLayoutToolStripMenuItem.Click += delegate { ResetViewerLayout?.Invoke(this, null); };
            // Closing asks for confirmation and may cancel. The Closed handler registered above
            // then ends the application.
            Closing += DorleRaMainWindow_OnClosing;

            // Starts on the raw files tab, which docks the file table and shows the 46-pixel
            // button row.
            SelectTab(0);
            if (wmodel.HasConfig)
                configCommands.Pack();
            PerformLayout();
        }

        /// <summary>
        /// Removes the current content without disposing it. Table views, the viewer and the cached
        /// parameter panels can therefore be docked again later.
        /// </summary>
        public void ClearMainPanel()
        {
            mainPanel.Controls.Clear();
        }

        /// <summary>
        /// Null is ignored, so tabs whose panel was never created leave mainPanel empty instead of
        /// throwing.
        /// </summary>
        public void AddToMainPanel(Control p)
        {
            if (p == null)
                return;
            p.Dock = DockStyle.Fill;
            p.Margin = new Padding(0);
            mainPanel.Controls.Add(p);
        }

        /// <summary>
        /// Re-runs the selection logic for the current tab, so its content is docked again and the
        /// title is refreshed.
        /// </summary>
        public void SelectTab()
        {
            var ind = tabControl1.SelectedIndex;
            SelectTab(ind);
        }

        /// <summary>
        /// Locks input during processing: the raw files tab and parameter loading are disabled, and
        /// the viewer page is swapped for the empty placeholder at the same position. The swap
        /// keeps every later tab index valid.
        /// </summary>
        public void DisableForm()
        {
            rawFilesTab.Enabled = false;
            loadParametersToolStripMenuItem.Enabled = false;

            if (viewerTab != null)
            {
                tabControl1.TabPages.RemoveAt(FormData.ViewerTabIndex);
                tabControl1.TabPages.Insert(FormData.ViewerTabIndex, viewerDummyTab);
            }
        }

        /// <summary>
        /// Reverses DisableForm. Pairing matters: calling it without a prior DisableForm removes
        /// the viewer page and inserts it again.
        /// </summary>
        public void EnableForm()
        {
            rawFilesTab.Enabled = true;
            loadParametersToolStripMenuItem.Enabled = true;

            if (viewerTab != null)
            {
                tabControl1.TabPages.RemoveAt(FormData.ViewerTabIndex);
                tabControl1.TabPages.Insert(FormData.ViewerTabIndex, viewerTab);
            }
        }

        /// <summary>
        /// Marshals FormData.Enable onto the UI thread when called from a worker thread; on the UI
        /// thread it runs directly.
        /// </summary>
        public void EnableChecked()
        {
            if (InvokeRequired)
                Invoke(new Action(FormData.Enable));
            else
                FormData.Enable();
        }

        /// <summary>
        /// Hook with an empty default that subclasses can override to run work when processing
        /// stops.
        /// </summary>
        public virtual void AddOnStopFunction()
        {
        }

        /// <summary>
        /// Hook with an empty default that subclasses can override to run work when processing
        /// starts.
        /// </summary>
        public virtual void AddOnStartFunction()
        {
        }

        /// <summary>
        /// Invoke runs the style change on the UI thread. A marquee shows indefinite activity while
        /// running; continuous is the idle style.
        /// </summary>
        public void SetProgressBar(bool run)
        {
            Invoke(new Action(delegate
            {
                toolStripProgressBar1.Style = run ? ProgressBarStyle.Marquee : ProgressBarStyle.Continuous;
            }));
        }

        public void SetSelectedTab(int ind)
        {
            tabControl1.SelectedIndex = ind;
        }

        public int GetSelectedTab()
        {
            return tabControl1.SelectedIndex;
        }

        /// <summary>
        /// Disabling the tab control blocks tab switches and all ribbon buttons at once.
        /// </summary>
        public void SetRibbonIsEnabled(bool value)
        {
            tabControl1.Enabled = value;
        }

        /// <summary>
        /// Requires the group-specific tab and its heading buttons built by InitParameters. The new
        /// button starts checked only when it is the first group. A null gp means the group starts
        /// from the workflow's default group parameters.
        /// </summary>
        public void AddGroup(int gind, Parameters gp)
        {
            var rb = CreateRibbonButton1(gind, groupButtons.Count == 0);
            groupButtonGroup.Buttons.Add(rb);
            groupButtons.Add(gind, rb);

            if (gp == null)
                gp = FormData.Wmodel.GetGroupParameters();
            // Converted to WinForms parameter types before panels are built from it, matching
            // group 0 in the constructor.
            gp.Convert(WinFormsParameterFactory.Convert);
            FormData.AddGroupParameters(gind, gp);
            AddGroupParameterPanels(gind);
            groupSpecificCommands.Pack();
        }

        /// <summary>
        /// Iterates over a snapshot of the keys, because RemoveGroup changes the dictionary and
        /// enumerating it directly would throw.
        /// </summary>
        public void RemoveAllGroups()
        {
            foreach (var gind in groupButtons.Keys.ToArray())
                RemoveGroup(gind);
        }


        /// <summary>
        /// Throws if oldGind has no button, because the dictionary indexer is used. When the
        /// removed group was the current one and others remain, the first key the dictionary
        /// enumerates becomes current and its button is checked.
        /// </summary>
        public void RemoveGroup(int oldGind)
        {
            groupButtonGroup.Buttons.Remove(groupButtons[oldGind]);
            groupButtons.Remove(oldGind);
            if (FormData.ParameterGroupIndex == oldGind && groupButtons.Any())
            {
                FormData.ParameterGroupIndex = groupButtons.Keys.ToArray()[0];
                groupButtons[FormData.ParameterGroupIndex].Checked = true;
            }
            // The group's panels are dropped after the button, so a later AddGroup with the same
            // index can register them again.
            FormData.RemoveGroupParameterPanels(oldGind);
            groupSpecificCommands.Pack();
        }

        /// <summary>
        /// The title is built as session name plus server title; the viewer's open file name is
        /// appended when the condition below holds and that name is non-empty.
        /// </summary>
        public void SetTitle()
        {
            string s;
            if (FormData.ViewerControl != null && tabControl1.TabIndex == 4 &&
                !string.IsNullOrEmpty(FormData.ViewerControl.CurrentFilename))
                s = FormData.FileName + " - " +
                            FormData.ServerSessionProxy.GetTitle() + " - " +
                            FormData.ViewerControl.CurrentFilename;
            else
                s = FormData.FileName + " - " + FormData.ServerSessionProxy.GetTitle();

            Text = s;
        }

        public void SetWaitCursor()
        {
            Cursor = Cursors.WaitCursor;
        }

        public void SetDefaultCursor()
        {
            Cursor = Cursors.Default;
        }

        /// <summary>
        /// While changed is true, hides every tab page except those whose text starts with the
        /// configuration label. Passing false shows them again.
        /// </summary>
        public void SetChanged(bool changed)
        {
            foreach (TabPage p in tabControl1.TabPages)
                if (!p.Text.StartsWith(LocMq.Configuration))
                    p.Visible = !changed;
        }

        /// <summary>
        /// Synchronous: the caller blocks until the action has run on the UI thread.
        /// </summary>
        public void DispatcherInvoke(Action a)
        {
            Invoke(a);
        }

        /// <summary>
        /// Replaces the whole upper area, tabs and mainPanel together, with p.
        /// PartialProcessingCleanup restores the layout.
        /// </summary>
        public void PartialProcessingInit(Control p)
        {
            p.Dock = DockStyle.Fill;
            p.Margin = new Padding(0);
            containerPanel.Controls.Clear();
            containerPanel.Controls.Add(p);
        }

        /// <summary>
        /// Puts the saved tab layout back. Clearing does not dispose it, so the same instance can
        /// be re-added.
        /// </summary>
        public void PartialProcessingCleanup()
        {
            containerPanel.Controls.Clear();
            containerPanel.Controls.Add(tableLayoutPanel17);
        }

        /// <summary>
        /// Builds the window skeleton: a two-row grid with the container panel above and a 46-pixel
        /// button row below, a menu strip at the top and a status strip at the bottom. Inside the
        /// container, a two-row table holds the tab control in an auto-sized row and leaves the
        /// percent row for mainPanel. Layout is suspended while controls are configured and resumed
        /// at the end.
        /// </summary>
        private void InitializeComponent2()
        {
            components = new Container();
            mainGrid = new TableLayoutPanel();
            buttonPanel = new Panel();
            containerPanel = new Panel();
            tableLayoutPanel17 = new TableLayoutPanel();
            tabControl1 = new TabControl();
            statusStrip1 = new StatusStrip();
            statusLabel = new ToolStripStatusLabel();
            dummyLabel = new ToolStripStatusLabel();
            toolStripProgressBar1 = new ToolStripProgressBar();
            versionLabel = new ToolStripStatusLabel();
            menuStrip1 = new MenuStrip();
            fileToolStripMenuItem = new ToolStripMenuItem();
            loadParametersToolStripMenuItem = new ToolStripMenuItem();
            saveParametersToolStripMenuItem = new ToolStripMenuItem();
            exitToolStripMenuItem = new ToolStripMenuItem();
            toolsToolStripMenuItem = new ToolStripMenuItem();
            windowToolStripMenuItem = new ToolStripMenuItem();
            renameSessionToolStripMenuItem = new ToolStripMenuItem();
            resetViewerLayoutToolStripMenuItem = new ToolStripMenuItem();
            new ToolStripMenuItem();
            new ToolStripMenuItem();
            toolTip1 = new ToolTip(components);
            helpToolStripMenuItem1 = new ToolStripMenuItem();
            helpToolStripMenuItem2 = new ToolStripMenuItem();
            // Layout stays suspended until every child is configured, so the form is laid out once
            // at the end.
            mainGrid.SuspendLayout();
            containerPanel.SuspendLayout();
            tableLayoutPanel17.SuspendLayout();
            statusStrip1.SuspendLayout();
            menuStrip1.SuspendLayout();
            SuspendLayout();
            //
            // mainGrid
            //
            mainGrid.ColumnCount = 1;
            // The grid's single column takes the full width. Row 0 is elastic and row 1 is the
            // fixed 46-pixel button row that SetButtonHeight later resizes.
            mainGrid.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
            mainGrid.Controls.Add(buttonPanel, 0, 1);
            mainGrid.Controls.Add(containerPanel, 0, 0);
            mainGrid.Dock = DockStyle.Fill;
            mainGrid.Location = new Point(0, 24);
            mainGrid.Margin = new Padding(0);
            mainGrid.Name = "mainGrid";
            mainGrid.RowCount = 2;
            mainGrid.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));
            mainGrid.RowStyles.Add(new RowStyle(SizeType.Absolute, 46F));
            mainGrid.Size = new Size(1077, 512);
            mainGrid.TabIndex = 1;
            //
            // buttonPanel
            //
            buttonPanel.Dock = DockStyle.Fill;
            buttonPanel.Location = new Point(0, 466);
            buttonPanel.Margin = new Padding(0);
            buttonPanel.Name = "buttonPanel";
            buttonPanel.Size = new Size(1077, 46);
            buttonPanel.TabIndex = 1;
            //
            // containerPanel
            //
            containerPanel.Controls.Add(tableLayoutPanel17);
            containerPanel.Dock = DockStyle.Fill;
            containerPanel.Location = new Point(0, 0);
            containerPanel.Margin = new Padding(0);
            containerPanel.Name = "containerPanel";
            containerPanel.Size = new Size(1077, 466);
            containerPanel.TabIndex = 2;
            //
            // tableLayoutPanel17
            //
            tableLayoutPanel17.BackColor = Color.White;
            tableLayoutPanel17.ColumnCount = 1;
            tableLayoutPanel17.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
            tableLayoutPanel17.Controls.Add(tabControl1, 0, 0);
            tableLayoutPanel17.Dock = DockStyle.Fill;
            tableLayoutPanel17.Location = new Point(0, 0);
            tableLayoutPanel17.Margin = new Padding(0);
            tableLayoutPanel17.Name = "tableLayoutPanel17";
            tableLayoutPanel17.RowCount = 2;
            // Row 0 is auto-sized for the tab strip and row 1 stretches to receive mainPanel.
            tableLayoutPanel17.RowStyles.Add(new RowStyle());
            tableLayoutPanel17.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));
            tableLayoutPanel17.Size = new Size(1077, 466);
            tableLayoutPanel17.TabIndex = 1;
            //
            // tabControl1
            //
            tabControl1.Dock = DockStyle.Fill;
            tabControl1.Location = new Point(0, 0);
            tabControl1.Margin = new Padding(0);
            tabControl1.Name = "tabControl1";
            tabControl1.SelectedIndex = 0;
            // Initial height is the full ribbon height; SelectTab later switches between this and
            // 22 pixels.
            tabControl1.Size = new Size(1077, tabControlHeight);
            tabControl1.TabIndex = 0;
            tabControl1.Font = new Font(FontFamily.GenericSansSerif, 8.1F);
            //
            // statusStrip1
            //
            statusStrip1.Items.AddRange(new ToolStripItem[]
            {statusLabel, dummyLabel, toolStripProgressBar1, versionLabel});
            statusStrip1.Location = new Point(0, 536);
            statusStrip1.Name = "statusStrip1";
            statusStrip1.Size = new Size(1077, 22);
            statusStrip1.TabIndex = 2;
            statusStrip1.Text = "";
            statusStrip1.Font = new Font(FontFamily.GenericSansSerif, 8.1F);
            //
            // statusLabel
            //
            statusLabel.Name = "statusLabel";
            statusLabel.RightToLeft = RightToLeft.No;
            statusLabel.Size = new Size(0, 17);
            //
            // dummyLabel
            //
            dummyLabel.Name = "dummyLabel";
            dummyLabel.Size = new Size(915, 17);
            // Spring makes this empty label absorb the free width, pushing the progress bar and
            // version label to the right edge.
            dummyLabel.Spring = true;
            //
            // toolStripProgressBar1
            //
            toolStripProgressBar1.Name = "toolStripProgressBar1";
            toolStripProgressBar1.Size = new Size(100, 16);
            //
            // versionLabel
            //
            versionLabel.Name = "versionLabel";
            versionLabel.Size = new Size(45, 17);
            versionLabel.Text = Loc.Version;
            //
            // menuStrip1
            //
            menuStrip1.Items.AddRange(new ToolStripItem[]
            {fileToolStripMenuItem, toolsToolStripMenuItem, windowToolStripMenuItem, helpToolStripMenuItem1});
            menuStrip1.Location = new Point(0, 0);
            menuStrip1.Name = "menuStrip1";
            menuStrip1.Size = new Size(1077, 24);
            menuStrip1.TabIndex = 2;
            menuStrip1.Text = "";
            menuStrip1.Font = new Font(FontFamily.GenericSansSerif, 8.1F);
            //
            // fileToolStripMenuItem
            //
            fileToolStripMenuItem.DropDownItems.AddRange(new ToolStripItem[]
                {loadParametersToolStripMenuItem, saveParametersToolStripMenuItem, exitToolStripMenuItem});
            fileToolStripMenuItem.Name = "fileToolStripMenuItem";
            fileToolStripMenuItem.Size = new Size(37, 20);
            fileToolStripMenuItem.Text = Loc.File;
            //
            // loadParametersToolStripMenuItem
            //
            loadParametersToolStripMenuItem.Image = Resources.loadFromFileButton;
            loadParametersToolStripMenuItem.Name = "loadParametersToolStripMenuItem";
            loadParametersToolStripMenuItem.Size = new Size(162, 22);
            loadParametersToolStripMenuItem.Text = LocMq.LoadParameters;
            //
            // saveParametersToolStripMenuItem
            //
            saveParametersToolStripMenuItem.Image = Resources.save;
            saveParametersToolStripMenuItem.Name = "saveParametersToolStripMenuItem";
            saveParametersToolStripMenuItem.Size = new Size(162, 22);
            saveParametersToolStripMenuItem.Text = LocMq.SaveParameters;
            //
            // exitToolStripMenuItem
            //
            exitToolStripMenuItem.Image = Resources.exit;
            exitToolStripMenuItem.Name = "exitToolStripMenuItem";
            exitToolStripMenuItem.Size = new Size(162, 22);
            exitToolStripMenuItem.Text = Loc.Exit;
            //
            // toolsToolStripMenuItem
            //
            toolsToolStripMenuItem.Name = "toolsToolStripMenuItem";
            toolsToolStripMenuItem.Size = new Size(47, 20);
            toolsToolStripMenuItem.Text = Loc.Tools;
            //
            // windowToolStripMenuItem
            //
            windowToolStripMenuItem.DropDownItems.Add(renameSessionToolStripMenuItem);
            windowToolStripMenuItem.DropDownItems.Add(resetViewerLayoutToolStripMenuItem);
            windowToolStripMenuItem.Name = "windowToolStripMenuItem";
            windowToolStripMenuItem.Size = new Size(63, 20);
            windowToolStripMenuItem.Text = Loc.Window;
            //
            // renameSessionToolStripMenuItem
            //
            resetViewerLayoutToolStripMenuItem.Name = "renameSessionToolStripMenuItem";
            resetViewerLayoutToolStripMenuItem.Size = new Size(233, 22);
            resetViewerLayoutToolStripMenuItem.Text = "Reset viewer layout";
            renameSessionToolStripMenuItem.Image = Resources.blue;
            renameSessionToolStripMenuItem.Name = "renameSessionToolStripMenuItem";
            renameSessionToolStripMenuItem.Size = new Size(233, 22);
            renameSessionToolStripMenuItem.Text = Loc.RenameSession;
            //
            // helpToolStripMenuItem1
            //
            helpToolStripMenuItem1.DropDownItems.AddRange(new ToolStripItem[] {helpToolStripMenuItem2});
            helpToolStripMenuItem1.Name = "helpToolStripMenuItem1";
            helpToolStripMenuItem1.Size = new Size(44, 20);
            helpToolStripMenuItem1.Text = Loc.Help;
            //
            // helpToolStripMenuItem2
            //
            helpToolStripMenuItem2.Image = Resources.help;
            helpToolStripMenuItem2.Name = "helpToolStripMenuItem2";
            helpToolStripMenuItem2.Size = new Size(152, 22);
            helpToolStripMenuItem2.Text = Loc.Help;
            //
            // DorleRaMainForm
            //
            AllowDrop = true;
            // Font-based autoscaling rescales the fixed sizes above when the system font differs
            // from the 6×13 base.
            AutoScaleDimensions = new SizeF(6F, 13F);
            AutoScaleMode = AutoScaleMode.Font;
            ClientSize = new Size(1077, 558);
            Controls.Add(mainGrid);
            Controls.Add(statusStrip1);
            Controls.Add(menuStrip1);
            Name = "DorleRaMainForm";
            Text = Loc.DorleRa;
            mainGrid.ResumeLayout(false);
            containerPanel.ResumeLayout(false);
            tableLayoutPanel17.ResumeLayout(false);
            statusStrip1.ResumeLayout(false);
            // Strips contain tool items, so each one gets its own layout pass after resuming.
            statusStrip1.PerformLayout();
            menuStrip1.ResumeLayout(false);
            menuStrip1.PerformLayout();
            ResumeLayout(false);
            PerformLayout();
        }

        public event EventHandler ResetViewerLayout;

        /// <summary>
        /// Closing the main window ends the whole message loop, so any auxiliary windows close with
        /// it.
        /// </summary>
        private static void MainWindow_Closed(object sender, EventArgs e)
        {
            Application.Exit();
        }

        /// <summary>
        /// Builds the raw files ribbon in three sections: input data, experiment design file and
        /// design editing. Buttons for fractions, PTMs and reference channels appear only when the
        /// workflow supports them.
        /// </summary>
        private TabPage CreateRawFilesTab()
        {
            var ribbonTab = new TabPage
            {
                Text = LocMq.RawData,
                ToolTipText =
                    StringUtils.ReturnAtWhitespace(
                        Resources.DorleRaMainForm_CreateRawFilesTab_The_Raw_files_tab_displays_information)
            };
            var designRibbon = new CommandTabControl
            {
                Dock = DockStyle.Fill,
                Margin = new Padding(0)
            };
            ribbonTab.Controls.Add(designRibbon);

            var b3 = new CommandSectionControl
            {
                Text = Resources.DorleRaMainForm_CreateRawFilesTab_Input_data,
                Dock = DockStyle.Fill,
                Margin = new Padding(0)
            };
            b3.Buttons.Add(CreateRibbonButton2("Load", FormData.LoadButton_OnClick));
            b3.Buttons.Add(CreateRibbonButton2("Load folder", FormData.LoadFolderButton_OnClick));
            b3.Buttons.Add(CreateRibbonButton2("Remove", FormData.RemoveButton_OnClick));
            b3.Buttons.Add(CreateRibbonButton2("Change folder", FormData.ChangeFolderButton_OnClick));
            designRibbon.Panels.Add(b3);

            b3 = new CommandSectionControl
            {
                Text = Resources.DorleRaMainForm_CreateRawFilesTab_Exp__design_file,
                Dock = DockStyle.Fill,
                Margin = new Padding(0)
            };
            b3.Buttons.Add(CreateRibbonButton2("Write template", FormData.WriteTemplateButton_OnClick));
            b3.Buttons.Add(CreateRibbonButton2("Read from file", FormData.ReadFromFileButton_OnClick));
            designRibbon.Panels.Add(b3);

            b3 = new CommandSectionControl
            {
                Text = Resources.DorleRaMainForm_CreateRawFilesTab_Edit_exp__design,
                Dock = DockStyle.Fill,
                Margin = new Padding(0)
            };
            b3.Buttons.Add(CreateRibbonButton2("Set experiment", FormData.SetExperimentButton_OnClick));
            // Fraction buttons are added in two places so that "Set fractions" comes before "Set
            // parameter group" and "No fractions" after it.
            if (FormData.Wmodel.HasFractions)
                b3.Buttons.Add(CreateRibbonButton2("Set fractions",
                    FormData.SetFractionsButton_OnClick));
            b3.Buttons.Add(CreateRibbonButton2("Set parameter group", FormData.SetParameterButton_OnClick));
            if (FormData.Wmodel.HasFractions)
                b3.Buttons.Add(CreateRibbonButton2("No fractions",
                    FormData.NoFractionsButton_OnClick));
            if (FormData.Wmodel.HasPtm)
                b3.Buttons.Add(CreateRibbonButton2("Set PTM", FormData.SetPtmButton_OnClick));
            if (FormData.Wmodel.HasCommonChannel)
                b3.Buttons.Add(CreateRibbonButton2("Set reference channels",
                    FormData.SetReferenceChannelButton_OnClick));
            designRibbon.Panels.Add(b3);
            // Pack runs once after all sections are added, so the ribbon is measured with its
            // final button set.
            designRibbon.Pack();
            return ribbonTab;
        }

        /// <summary>
        /// The button width comes from measuring the text in a font scaled by sfX. With the default
        /// 1.0 the font is 8.1 points, and a larger factor widens the button in proportion.
        /// </summary>
        private static ToolStripButton CreateRibbonButton2(string text, Action action, float sfX = 1.0f)
        {
            var ribbonButton1 = new Font(FontFamily.GenericSansSerif, (float) (8.1 * sfX));
            var groupButton = new ToolStripButton
            {
                Text = text,
                Width = TextRenderer.MeasureText(text, ribbonButton1).Width,
                Font = ribbonButton1,
                Margin = new Padding(3)
            };
            // The click is wrapped in a lambda because the handlers are plain actions without
            // sender or event arguments.
            groupButton.Click += (s, e) => action();
            return groupButton;
        }


        private static TabPage CreateExpressParametersTab()
        {
            return new TabPage
            {
                Text = Resources.DorleRaMainForm_CreateExpressParametersTab_Parameters
            };
        }

        /// <summary>
        /// Creates the group tab with an empty "Parameter group" section and a heading section.
        /// AddGroup fills the first, InitParameters the second.
        /// </summary>
        private TabPage CreateGroupSpecificParametersTab()
        {
            var ribbonTab2 = new TabPage
            {
                Text = LocMq.GroupSpecificParameters,
                ToolTipText =
                    StringUtils.ReturnAtWhitespace(
                        Resources.DorleRaMainForm_CreateGroupSpecificParametersTab_)
            };
            //
            // Design ribbon
            //
            groupSpecificCommands = new CommandTabControl
            {
                Dock = DockStyle.Fill,
                Margin = new Padding(0)
            };
            ribbonTab2.Controls.Add(groupSpecificCommands);

            //
            // Group Section
            //
            groupButtonGroup = new CommandSectionControl
            {
                Text = Resources.DorleRaMainForm_CreateGroupSpecificParametersTab_Parameter_group,
                Dock = DockStyle.Fill,
                Margin = new Padding(0)
            };
            groupSpecificCommands.Panels.Add(groupButtonGroup);

            //
            // Parameter Section
            //
            groupParameterSection = new CommandSectionControl
            {
                Text = Resources.DorleRaMainForm_CreateGlobalParametersTab_Parameter_section,
                Dock = DockStyle.Fill,
                Margin = new Padding(0)
            };
            groupSpecificCommands.Panels.Add(groupParameterSection);

            //
            // Pack all areas
            //
            groupSpecificCommands.Pack();
            return ribbonTab2;
        }

        /// <summary>
        /// Creates the global parameters tab with an empty heading section that InitParameters
        /// fills with one button per heading.
        /// </summary>
        private TabPage CreateGlobalParametersTab()
        {
            var ribbonTab1 = new TabPage
            {
                Text = LocMq.GlobalParameters,
                ToolTipText =
                    StringUtils.ReturnAtWhitespace(
                        Resources.DorleRaMainForm_CreateGlobalParametersTab_)
            };

            globalCommands = new CommandTabControl
            {
                Dock = DockStyle.Fill,
                Margin = new Padding(0)
            };
            ribbonTab1.Controls.Add(globalCommands);

            //
            // Parameter Section
            //
            globalParameterSection = new CommandSectionControl
            {
                Text = Resources.DorleRaMainForm_CreateGlobalParametersTab_Parameter_section,
                Dock = DockStyle.Fill,
                Margin = new Padding(0)
            };
            globalCommands.Panels.Add(globalParameterSection);

            globalCommands.Pack();
            return ribbonTab1;
        }

        private TabPage CreatePerformanceTab()
        {
            var ribbonTab3 = new TabPage
            {
                Text = LocMq.Performance,
                ToolTipText =
                    StringUtils.ReturnAtWhitespace(
                        Resources.DorleRaMainForm_CreatePerformanceTab_Here_you_can_monitor_the_progress_of_the_calculations_)
            };
            var performanceRibbon = new CommandTabControl
            {
                Dock = DockStyle.Fill,
                Margin = new Padding(0)
            };
            ribbonTab3.Controls.Add(performanceRibbon);

            // Add a section with a button to show all activities, even those that have already completed
            {
                var processesSection = new CommandSectionControl
                {
                    Text = "",
                    Dock = DockStyle.Fill,
                    Margin = new Padding(0)
                };
                performanceRibbon.Panels.Add(processesSection);
                // CheckOnClick toggles the checked state before Click fires, so the handler passes
                // the new state to the server session.
                var showAllActivitiesButton = new ToolStripButton
                {
                    Text = Resources.DorleRaMainForm_CreatePerformanceTab_Show_all_activities,
                    CheckOnClick = true
                };
                showAllActivitiesButton.Click += (sender, args) =>
                {
                    FormData.ServerSessionProxy.SetShowAllActivities(showAllActivitiesButton.Checked);
                };
                processesSection.Buttons.Add(showAllActivitiesButton);
            }

            performanceRibbon.Pack();
            return ribbonTab3;
        }

        /// <summary>
        /// The viewer control is created by reflection from the type the client model supplies, so
        /// that type must have a constructor taking (form, workflow model, client model, session
        /// proxy, bool).
        /// </summary>
        private TabPage CreateViewerTab(bool disableMap)
        {
            var ribbonTab4 = new TabPage
            {
                Text = LocMq.Visualization,
                ToolTipText =
                    StringUtils.ReturnAtWhitespace(
                        Resources.DorleRaMainForm_CreateViewerTab_The_integrated_viewer_tool_allows_to_visualize_LC_MS_data_in_many_ways_)
            };
            FormData.ViewerControl = (ViewerControlFormBase) Activator.CreateInstance(
                FormData.Cmodel.ViewerControlType, this, FormData.Wmodel, FormData.Cmodel,
                FormData.ServerSessionProxy,
                disableMap);
            // Split requests from the viewer open or close the auxiliary window.
            FormData.ViewerControl.WindowSplitted +=
                ((sender, control) => SplitWindowArrived(control));
            return ribbonTab4;
        }

        /// <summary>
        /// A single existing .XML file, matched in any letter case, is treated as a parameter file.
        /// Otherwise the files are checked for suitability and added directly; when they are
        /// unsuitable or none were added, each path is searched recursively instead.
        /// </summary>
        private void MainFormDragDrop(object sender, DragEventArgs e)
        {
            var files = (string[]) e.Data.GetData(DataFormats.FileDrop, false);
            // An empty drop does nothing; MainFormDragEnter already rejects empty file lists.
            if (files.Length == 0)
                return;
            if (files.Length == 1 && File.Exists(files[0]) && files[0].ToUpper().EndsWith(".XML"))
            {
                DropMqpar(files[0]);
                return;
            }
            var err = FormData.Wmodel.AreSuitableFiles(files);
            var n = 0;
            // An empty or null error string means the workflow accepts the dropped files as they
            // are.
            if (string.IsNullOrEmpty(err))
            {
                n = FormData.AddRawFiles(files, "", true);
                if (n > 0)
                {
                    // Item1 lists group indices that no longer have files and Item2 lists new
                    // ones. Removals run first, so re-added indices are not duplicated.
                    var tmp = FormData.SetGroups();
                    foreach (var ind in tmp.Item1)
                        RemoveGroup(ind);
                    foreach (var ind in tmp.Item2)
                        AddGroup(ind, null);
                }
                // A successful direct add finishes here and skips the folder search and the Thermo
                // step below.
                if (n > 0)
                {
                    FormData.FileTableView?.Invalidate(true);
                    return;
                }
            }
            // Each path is searched recursively, with callbacks that remove and add group buttons
            // as new files change the groups. n adds up across the paths.
            foreach (var f in files)
                n += FormData.AddRawFilesInFolderRecursive(f, "", RemoveGroup, gind => AddGroup(gind, null));
            // For Thermo data the session's fractions setting is taken from the workflow's
            // HasFractions after the folder search, and the file table is repainted.
            if (FormData.Wmodel.DataType == MsDataType.Thermo)
            {
                FormData.ServerSessionProxy.NoFractions(FormData.Wmodel.HasFractions);
                FormData.InvalidateFileTable();
            }
        }

        /// <summary>
        /// Loads the parameters. When loading fails nothing else changes; on success the viewer may
        /// be loaded, and the title and all controls are refreshed.
        /// </summary>
        private void DropMqpar(string filename)
        {
            var success = FormData.LoadParams(filename);
            if (!success)
                return;
            if (tabControl1.SelectedIndex == 4)
                LoadIntoViewer();
            SetTitle();
            Invalidate(true);
        }


        /// <summary>
        /// The copy cursor is allowed only for file drops with at least one file, so other drag
        /// data is refused before it can reach MainFormDragDrop.
        /// </summary>
        private static void MainFormDragEnter(object sender, DragEventArgs e)
        {
            if (e.Data.GetDataPresent(DataFormats.FileDrop))
            {
                var files = (string[]) e.Data.GetData(DataFormats.FileDrop, false);
                e.Effect = files.Length == 0 ? DragDropEffects.None : DragDropEffects.Copy;
            }
            else
            {
                e.Effect = DragDropEffects.None;
            }
        }

        /// <summary>
        /// Adds one Tools menu entry per header, each running the action at the same index. The
        /// actions array must be at least as long as the headers.
        /// </summary>
        private static void AddToolsMenuItems(ToolStripMenuItem menu, IClientModel wmodel1)
        {
            var tools = wmodel1.GetToolsHeaders();
            var actions = wmodel1.GetToolsActions();
            for (var i = 0; i < tools.Length; i++)
            {
                var item = new ToolStripMenuItem
                {
                    Text = tools[i]
                };
                // A C# for loop shares its counter across iterations. Capturing i directly would
                // make every handler read tools.Length at click time and index past the end; the
                // per-iteration copy avoids that.
                var i1 = i;
                item.Click += (sender, args) => actions[i1]();
                menu.DropDownItems.Add(item);
            }
        }

        public event EventHandler<bool> ViewerTabSelected;

        /// <summary>
        /// Shows the content of tab ind. The viewer tab collapses the strip to its 22-pixel
        /// headers, hides the button row and closes any auxiliary window on exit. Other tabs
        /// restore the full strip and dock their table or panel.
        /// </summary>
        private void SelectTab(int ind)
        {
            tabControl1.Height = ind == FormData.ViewerTabIndex ? 22 : tabControlHeight;
            // The argument is true for every tab except the viewer, so listeners learn whether the
            // normal layout is back.
            ViewerTabSelected?.Invoke(this, !(ind == FormData.ViewerTabIndex));
            if (ind != FormData.ViewerTabIndex && FormData.AuxWindow != null)
            {
                FormData.AuxWindow.Close();
                FormData.AuxWindow = null;
            }
            if (ind == 0)
            {
                SetButtonHeight(46);
                if (FormData.FileTableView != null)
                    AddToMainPanel(FormData.FileTableView);
            }
            else if (ind == FormData.ViewerTabIndex)
            {
                // While the form is disabled the viewer page is the placeholder, so nothing is
                // docked and the title is not refreshed.
                if (!rawFilesTab.Enabled)
                    return;
                // The viewer opens only when all raw data paths exist on disk; otherwise the user
                // gets a message and mainPanel stays empty.
                var b = FormData.ServerSessionProxy.CheckIfFilesExist();
                if (!b)
                {
                    FormData.Message("Cannot open viewer because some of the raw data paths do not exist.");
                    return;
                }
                SetButtonHeight(0);
                AddToMainPanel(FormData.ViewerControl);
                LoadIntoViewer();
            }
            else if (ind == FormData.PerformanceTabIndex)
            {
                SetButtonHeight(46);
                if (FormData.ProcessTableView != null)
                    AddToMainPanel(FormData.ProcessTableView);
            }
            else if (ind == FormData.ConfigTabIndex)
            {
                SetButtonHeight(0);
                AddToMainPanel(FormData.ConfigPanel);
            }
            else if (ind == FormData.ServerTabIndex)
            {
                SetButtonHeight(0);
                AddToMainPanel(FormData.ServerPanel);
            }
            // Positions 1 and 2 are the group and global parameter tabs only in the non-express
            // layout. Express sessions skip this block because their position 1 is the express
            // parameters tab.
            if (!FormData.ServerSessionProxy.IsExpress)
            {
                if (ind == 1)
                {
                    SetButtonHeight(46);
                    // A group's panel is shown only after its panels are registered, using the
                    // heading index shared by all groups.
                    if (FormData.GroupParameterPanels.ContainsKey(FormData.ParameterGroupIndex))
                        AddToMainPanel(FormData.GroupParameterPanels[FormData.ParameterGroupIndex]
                            [FormData.GroupHeadingsIndex]);
                }
                else if (ind == 2)
                {
                    SetButtonHeight(46);
                    AddToMainPanel(FormData.GlobalParameterPanels[FormData.GlobalHeadingsIndex]);
                }
            }
            SetTitle();
        }

        /// <summary>
        /// The row styles are rebuilt instead of edited. Zero hides the button row and 46 shows it,
        /// while row 0 always takes the rest.
        /// </summary>
        private void SetButtonHeight(int i)
        {
            mainGrid.RowStyles.Clear();
            mainGrid.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));
            mainGrid.RowStyles.Add(new RowStyle(SizeType.Absolute, i));
        }

        public event EventHandler<string[]> LoadRawFiles;

        /// <summary>
        /// Loads the session's files into the viewer once. The first-time flag is cleared only when
        /// there are files, so an empty session will try again on a later visit.
        /// </summary>
        private void LoadIntoViewer()
        {
            if (!FormData.ViewerFirstTime)
                return;
            var fn = FormData.ServerSessionProxy.GetFilenames();
            if (fn.Length == 0)
                return;
            FormData.ViewerFirstTime = false;
            LoadRawFiles?.Invoke(this, fn);
        }

        /// <summary>
        /// Mirrors SelectTab: mainPanel is cleared only for tabs that actually docked content, so a
        /// tab that showed nothing leaves it untouched.
        /// </summary>
        private void DeselectTab(int ind)
        {
            if (ind == 0)
            {
                if (FormData.FileTableView != null)
                    ClearMainPanel();
            }
            else if (ind == FormData.PerformanceTabIndex)
            {
                if (FormData.ProcessTableView != null)
                    ClearMainPanel();
            }
            else if (ind == FormData.ViewerTabIndex)
            {
                ClearMainPanel();
            }
            else if (ind == FormData.ConfigTabIndex)
            {
                ClearMainPanel();
            }
            else if (ind == FormData.ServerTabIndex)
            {
                ClearMainPanel();
            }
            if (!FormData.ServerSessionProxy.IsExpress)
            {
                if (ind == 1)
                {
                    if (FormData.GroupParameterPanels.ContainsKey(FormData.ParameterGroupIndex))
                        ClearMainPanel();
                }
                else if (ind == 2)
                {
                    ClearMainPanel();
                }
            }
        }

        /// <summary>
        /// Only the panel is created here, without attaching it to the page; SelectTab docks it
        /// into mainPanel when the server tab is chosen.
        /// </summary>
        private TabPage CreateServerTab()
        {
            var serverTab = new TabPage
            {
                Text = Resources.DorleRaMainForm_CreateServerTab_Server
            };
            FormData.ServerPanel = new ServerControl();
            return serverTab;
        }

        /// <summary>
        /// Creates a group button labelled with its index. Creating it also makes gind the current
        /// parameter group, even when the button starts unchecked.
        /// </summary>
        private ToolStripButton CreateRibbonButton1(int gind, bool selected)
        {
            var b = new ToolStripButton
            {
                Text = Resources.DorleRaMainForm_CreateRibbonButton1_Group + " " + gind,
                Checked = selected,
                Margin = new Padding(3)
            };
            // Selecting a group unchecks every group button, checks this one and shows the panel
            // for the heading currently selected, which all groups share.
            b.Click += (sender, e) =>
            {
                ClearGroupButtons();
                var rb = (ToolStripButton) sender;
                rb.Checked = true;
                ClearMainPanel();
                FormData.ParameterGroupIndex = gind;
                AddToMainPanel(FormData.GroupParameterPanels[FormData.ParameterGroupIndex]
                    [FormData.GroupHeadingsIndex]);
            };
            FormData.ParameterGroupIndex = gind;
            return b;
        }

        private void InitParametersExpress()
        {
        }

        /// <summary>
        /// Builds the heading buttons and panels for both parameter tabs. All buttons are created
        /// before their click handlers are attached, and the first heading of each tab starts
        /// checked.
        /// </summary>
        private void InitParameters()
        {
            // Global parameters ribbon tab
            var globalHeadings = FormData.Parameters.GetAllGroupHeadings();
            globalHeadingsButtons = new ToolStripButton[globalHeadings.Length];
            // One global panel per heading, built once and kept, so switching headings only
            // re-docks existing panels.
            FormData.GlobalParameterPanels = new ParameterPanel[globalHeadings.Length];

            for (var i = 0; i < globalHeadings.Length; i++)
            {
                var b = globalHeadings[i];
                globalHeadingsButtons[i] = new ToolStripButton
                {
                    Text = b,
                    Checked = i == 0,
                    Width = 100
                };
                globalParameterSection.Buttons.Add(globalHeadingsButtons[i]);
                var p = new ParameterPanel();
                p.Init(FormData.Parameters.GetSubGroupAt(i));
                FormData.GlobalParameterPanels[i] = p;
            }
            for (var i = 0; i < globalHeadings.Length; i++)
            {
                var i1 = i;
                // Handlers uncheck every global heading button and check the clicked one, which
                // makes them act as a radio group. The chosen index is stored so SelectTab can
                // show that panel again later.
                globalHeadingsButtons[i].Click += (sender, args) =>
                {
                    ClearGlobalHeadings();
                    var rb = (ToolStripButton) sender;
                    rb.Checked = true;
                    ClearMainPanel();
                    FormData.GlobalHeadingsIndex = i1;
                    AddToMainPanel(FormData.GlobalParameterPanels[FormData.GlobalHeadingsIndex]);
                };
            }
            // Group specific
            var groupHeadings = FormData.GetAllGroupHeadings();
            groupHeadingsButtons = new ToolStripButton[groupHeadings.Length];
            for (var i = 0; i < groupHeadings.Length; i++)
            {
                var b = groupHeadings[i];
                groupHeadingsButtons[i] = new ToolStripButton
                {
                    Text = b,
                    Checked = i == 0
                };
                groupParameterSection.Buttons.Add(groupHeadingsButtons[i]);
            }
            // Must follow the button loop, because AddGroupParameterPanels sizes its array from
            // groupHeadingsButtons.
            AddGroupParameterPanels(0);
            for (var i = 0; i < groupHeadings.Length; i++)
            {
                var i1 = i;
                // Switches the heading for the current group; the index is stored globally, so
                // other groups open on the same heading.
                groupHeadingsButtons[i].Click += (sender, args) =>
                {
                    ClearGroupSpecificHeadings();
                    var rb = (ToolStripButton) sender;
                    rb.Checked = true;
                    ClearMainPanel();
                    FormData.GroupHeadingsIndex = i1;
                    AddToMainPanel(FormData.GroupParameterPanels[FormData.ParameterGroupIndex]
                        [FormData.GroupHeadingsIndex]);
                };
            }
            groupSpecificCommands.Pack();
            globalCommands.Pack();
        }

        /// <summary>
        /// Creates one auto-scrolling panel for each group heading of group grp, indexed like
        /// groupHeadingsButtons. The group's parameters must be registered in FormData first.
        /// </summary>
        private void AddGroupParameterPanels(int grp)
        {
            FormData.GroupParameterPanels.Add(grp, new ParameterPanel[groupHeadingsButtons.Length]);
            for (var i = 0; i < groupHeadingsButtons.Length; i++)
            {
                var p = new ParameterPanel();
                p.Init(FormData.GetGroupParameters(grp).GetSubGroupAt(i));
                p.AutoScroll = true;
                p.AutoScrollMinSize = new Size(0, 0);
                p.Dock = DockStyle.Fill;
                FormData.GroupParameterPanels[grp][i] = p;
            }
        }

        private void ClearGlobalHeadings()
        {
            foreach (var rb in globalHeadingsButtons)
                rb.Checked = false;
        }

        private void ClearGroupSpecificHeadings()
        {
            foreach (var rb in groupHeadingsButtons)
                rb.Checked = false;
        }

        private void ClearGroupButtons()
        {
            foreach (var b in groupButtons.Values)
                b.Checked = false;
        }

        /// <summary>
        /// Deselect runs with the old index before select runs with the new one, so mainPanel is
        /// empty before new content is added. The stored index is updated last for the next change.
        /// </summary>
        private void Ribbon1_OnSelectionChanged(object sender, EventArgs e)
        {
            var tabIndex = tabControl1.SelectedIndex;
            DeselectTab(FormData.PreviouslySelectedTabInd);
            SelectTab(tabIndex);
            FormData.PreviouslySelectedTabInd = tabIndex;
        }

        /// <summary>
        /// Closing is cancelled unless the user confirms. After confirmation, running work is
        /// stopped before the window closes.
        /// </summary>
        private void DorleRaMainWindow_OnClosing(object sender, CancelEventArgs e)
        {
            var m = Loc.DoYouReallyWantToExit;
            var res = FormData.MessageYesNo(m, Loc.PleaseConfirm);
            if (!res)
                e.Cancel = true;
            else
            {
                e.Cancel = false;
                StopProcess();
            }
        }

        /// <summary>
        /// Stops work in this order: the server session, the performance table and both polling
        /// threads, then resets the progress bar and re-enables the form on the UI thread. In
        /// desktop mode every process with the server's name is killed as well.
        /// </summary>
        public void StopProcess()
        {
            FormData.ServerSessionProxy.StopIt();
            FormData.StopPerformanceTable();
            FormData.StopCheckDoneThread();
            FormData.StopCheckMessageThread();
            SetProgressBar(false);
            Invoke(new Action(FormData.Enable));
            if (FormData.Mode == ApplicationMode.Desktop)
            {
                var procs = Process.GetProcessesByName("DorleRaServer");
                foreach (var p in procs)
                    p.Kill();
            }
        }

        /// <summary>
        /// Shows a single-file dialog and loads the chosen parameter file; a failed load returns
        /// before anything is refreshed. Afterwards the viewer may be loaded, and the title, the
        /// form and the file table are repainted.
        /// </summary>
        internal void LoadParametersMenuItem_OnClick()
        {
            var fd = new OpenFileDialog
            {
                Multiselect = false,
                Filter = Resources
                    .DorleRaMainForm_LoadParametersMenuItem_OnClick_DorleRa_parameter_file____xml____xml___XML
            };
            if (fd.ShowDialog() == DialogResult.OK)
            {
                var success = FormData.LoadParams(fd.FileName);
                if (!success)
                    return;
            }
            if (GetSelectedTab() == 4)
                LoadIntoViewer();
            SetTitle();
            Invalidate(true);
            FormData.InvalidateFileTable();
        }


        private void HelpMenuItem_OnClick(object sender, EventArgs e)
        {
            FormData.Help();
        }

        private void ExitMenuItem_OnClick(object sender, EventArgs e)
        {
            Close();
        }

        /// <summary>
        /// Opens the rename dialog at the tab control's top-left corner on screen. The session name
        /// and title change only when the dialog returns OK.
        /// </summary>
        internal void RenameButton_OnClick(object sender, EventArgs e)
        {
            var dlg = new StringQueryForm(FormData.FileName);
            var p = tabControl1.PointToScreen(new Point(0, 0));
            dlg.Top = p.Y;
            dlg.Left = p.X;
            var res = dlg.ShowDialog();
            if (res != DialogResult.OK)
                return;
            FormData.FileName = dlg.Value;
            SetTitle();
        }

        public event EventHandler<Control> SplitWindow;

        /// <summary>
        /// Toggles the auxiliary window: the first request opens it holding the control, and the
        /// next request closes it. The title is refreshed either way.
        /// </summary>
        private void SplitWindowArrived(Control c)
        {
            if (FormData.AuxWindow == null)
            {
                FormData.AuxWindow = new DorleRaAuxForm(this) {Icon = FormData.Cmodel.GetIcon()};
                FormData.AuxWindow.Controls.Add(c);
                FormData.AuxWindow.Show();
            }
            else
            {
                FormData.AuxWindow.Close();
                FormData.AuxWindow = null;
            }
            SetTitle();
        }

        public event EventHandler<string[]> ClearViewer;

        /// <summary>
        /// Raised with null arguments; listeners must not read the array.
        /// </summary>
        public void InvokeClearViewer()
        {
            ClearViewer?.Invoke(this, null);
        }

        public event EventHandler<Control> ResultsWindowBack;
        public event EventHandler ChangeOrientation;

        /// <summary>
        /// Requires an open auxiliary window holding at least one control. Its first control is
        /// detached and handed to listeners of ResultsWindowBack.
        /// </summary>
        public void GetResultsWindowBack()
        {
            var r = FormData.AuxWindow.Controls[0];
            FormData.AuxWindow.Controls.Remove(r);
            ResultsWindowBack?.Invoke(this, r);
        }

        /// <summary>
        /// Releasing components disposes the tooltip; the base class disposes the child controls.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing && components != null)
                components.Dispose();
            base.Dispose(disposing);
        }

        /// <summary>
        /// Minimal designer stub; InitializeComponent2 builds the real layout right after it.
        /// </summary>
        private void InitializeComponent()
        {
            SuspendLayout();
            // 
            // DorleRaMainForm
            // 
            ClientSize = new Size(292, 212);
            Name = "DorleRaMainForm";
            ResumeLayout(false);
        }
    }
}
