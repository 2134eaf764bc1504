using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows.Forms;
using BaseLib.Graphic;
using BaseLib.Query;
using BaseLibS.Graph;
using BaseLibS.Table;
using BaseLibS.Util;
using DorleRaLib.Forms.HeatMap;
using DorleRaLibS.Base;
using DorleRaLibS.Data;
using DorleRaLibS.Domains.Peptides.Basic;
using DorleRaLibS.Graph;
using DorleRaLibS.Masses;
using DorleRaLibS.Realtime;
using Color = System.Drawing.Color;
using Point = System.Drawing.Point;
using Size = System.Drawing.Size;
using Molecule = BaseLibS.Mol.Molecule;

namespace DorleRaLib.Forms
{
    /// <summary>
    /// The main viewer panel. It holds the heat map on the left, mass list and compound tables
    /// below it, the right-side tables from the client model, and tabs for spectra, chromatograms,
    /// multi-map and more. ViewerSettings and ShotgunViewerData are shared with the heat map
    /// container.
    /// </summary>
    public class ViewerControl : ViewerControlBase
    {
        /// <summary>
        /// Reads straight through to the shared settings, so it reflects whatever the file table's
        /// selection handler or SelectFile last stored there.
        /// </summary>
        public int selectedFileIndex => _viewerSettings.SelectedFileIndex;

        /// <summary>
        /// Index of the selected MS1 scan within the current file and polarity, read from the
        /// shared settings. The SelectMs1 overload that takes a dictionary writes -1 here when the
        /// chosen key's list is empty.
        /// </summary>
        public int selectedMs1Index => _viewerSettings.SelectedMs1Index;

        /// <summary>
        /// The settings that the viewer's pages share, and the data of the files it shows.
        /// </summary>
        public ViewerSettings Settings => _viewerSettings;
        /// <summary>
        /// The same ShotgunViewerData instance that the heat map, chromatogram, RT-alignment and
        /// multi-map viewers read, exposed here through its table-data interface.
        /// </summary>
        public ITableControlData TableControlData => _viewerData;

        /// <summary>
        /// CurrentFilename is written by the file table's selection handler together with the
        /// window title, so this returns the name of the row last selected there, without
        /// extension.
        /// </summary>
        public string? GetSelectedFileName() => CurrentFilename;

        /// <summary>
        /// Holds the mass list mode and the custom and small-molecule lists. GetMassesOnGrid and
        /// CreateAuxTable switch on its mode, and the MassInfoData override returns this same
        /// instance.
        /// </summary>
        internal readonly MassInfoData massInfoData = new MassInfoData();

        /// <summary>
        /// Set by the 3D data button: true for MS, false for MS/MS.
        /// </summary>
        private bool threeDFromMainView = true;

        /// <summary>
        /// Stays null unless components are added to it; Dispose checks for null before disposing
        /// it.
        /// </summary>
        private System.ComponentModel.IContainer components = null;

        /// <summary>
        /// Filled through an out parameter of the client model's CreateMs2Viewer in the
        /// constructor. ExportSpectrumImage forwards its two arguments to it unchanged.
        /// </summary>
        public readonly Action<string, bool> exportSpectrumImage;

        /// <summary>
        /// Also produced by CreateMs2Viewer. Ms2SelectionChanged calls it to drop the MS/MS
        /// viewer's cached data before that viewer is repainted.
        /// </summary>
        private readonly Action invalidateMs2Data;

        /// <summary>
        /// Produced by CreateRightSideOld. The heat map container's SelectMs2InTables event
        /// forwards its string and index array to this delegate, which belongs to the right-side
        /// tables.
        /// </summary>
        internal readonly Action<string, int[]> selectMs2InTables;

        /// <summary>
        /// Each step below uses objects made by the steps before it: layout, then settings and
        /// data, then the MS/MS viewer, then the map, then the viewer tabs, then the right side,
        /// and only then the event wiring and the map buttons.
        /// </summary>
        public ViewerControl(IDorleRaMainForm mainWindow, IWorkflowModel wmodel, IClientModel cmodel, IServerSessionProxy serverSession,
            bool disableMap)
            : base(mainWindow, wmodel, cmodel, serverSession, disableMap)
        {
            // InitializeComponent has to run first. The panels and tool strips it creates are used
            // by everything below.
            InitializeComponent();
            // The multi-map line width starts at 1, the lower bound that its dialog accepts.
            PeakLineWidthMulti = 1;
            HasIonMobility = false;
            // Settings and data are created before AddHeatMapControl, because the heat map
            // container is built from these same two instances.
            _viewerSettings = new ViewerSettings { Wmodel = wmodel , Positive = true};
            // The settings above start with positive polarity, which matches the Positive item
            // that CreatePolarityButton builds as checked.
            _viewerData = new ShotgunViewerData();
            // The heat map reads the very ShotgunViewerData instance that file loading fills
            // through InitCombinedData.
            _viewerSettings.HeatMapData = _viewerData;
            // The MS/MS viewer must exist before InitializeViewerControl, because
            // CreateMs2SpectrumViewerTabPage puts it on a tab page. The two out delegates go
            // straight into readonly fields, which C# allows only inside a constructor.
            Ms2SpectrumViewer = cmodel.CreateMs2Viewer(this, out invalidateMs2Data, out exportSpectrumImage);
            // With disableMap the heat map is never created, and every map accessor below returns
            // null.
            if(!disableMap)
                AddHeatMapControl();
            // InitializeViewerControl leaves the spectrum viewers' ViewerControl at null, so the
            // back references are set right after it.
            InitializeViewerControl();
            // The null-forgiving operator is used because InitializeViewerControl has just created
            // both viewers; without these back references the viewers cannot reach this control.
            ms1SpectrumViewer!.ViewerControl = this;
            isotopeViewer!.ViewerControl = this;
            // The file list window is created but not shown; the file list button on the map strip
            // makes it visible. Its table view is what drives file selection for the whole
            // control.
            _FileListForm = new FileListForm();
            Control control2;
            // CreateRightSideOld returns the upper right-side control and, through out parameters,
            // the lower one plus the folder loader and the clear, enable and MS/MS-selection
            // delegates that the rest of this class calls.
            Control control1 = cmodel.CreateRightSideOld(this, out loadCombinedFolder,
                out clearTables, out enableTables, out control2, out selectMs2InTables);

            // Both right-side controls fill their panels with no margin, so the split container in
            // InitializeComponent decides their sizes.
            control1.Dock = DockStyle.Fill;
            control1.Margin = new Padding(0);
            control2.Dock = DockStyle.Fill;
            control2.Margin = new Padding(0);
            upperRightPanel!.Controls.Add(control1);
            lowerRightPanel!.Controls.Add(control2);

            // Only the first selected row is used; MultiSelect is switched off below. The order of
            // steps matters. Ranges are widened first, then the MS/MS selection is cleared so none
            // from the previous file carries over, then the file index is set, and only then are
            // the views invalidated, so the redraw reads the new file.
            _FileListForm.RawFilesTableView.SelectionChanged += (sender, args) =>
            {
                int[] selectedRows = _FileListForm.RawFilesTableView.GetSelectedRows();
                if(selectedRows.Length > 0)
                {
                    int i = selectedRows[0];
                    var tableModel = _FileListForm.RawFilesTableView.TableModel;
                    // The Name cell holds the file name without extension, as written by
                    // AddToRawFileList, so it matches what GetRawfilePath expects.
                    string name = (string)tableModel.GetEntry(i, "Name");
                    SetViewerRanges(i);
                    // Invoke runs the title update on the control's thread and blocks until it has
                    // run.
                    Invoke(new Action(()
                        =>
                    {
                        CurrentFilename = name;
                        mainWindow.SetTitle();
                    }));
                    serverSession.ClearMs2Selection();
                    _viewerSettings.SelectedFileIndex = i;
                    // The MS/MS map presenter exists only when library DIA is enabled; see
                    // InitializeViewerControl.
                    if(msmsMapPresenter != null)
                        msmsMapPresenter.RawFileIndex = _viewerSettings.SelectedFileIndex;
                    // File switches pass false to InvalidateData, while the polarity, resolution,
                    // centroid and recalibration handlers pass true.
                    HeatMapMs?.InvalidateData(false);
                    HeatMapMs?.Invalidate();
                    HeatMapMsms?.InvalidateData(false);
                    HeatMapMsms?.Invalidate();
                    HeatMapViewerMs?.MassInfoStrip.InvalidateData();
                    HeatMapViewerMs?.MassInfoStrip.Invalidate();
                    HeatMapViewerMsms?.MassInfoStrip.InvalidateData();
                    HeatMapViewerMsms?.MassInfoStrip.Invalidate();
                    chromatogramViewer?.InvalidateData();
                    chromatogramViewer?.Invalidate(true);
                    rtAlignmentViewer?.InvalidateData();
                    rtAlignmentViewer?.Invalidate(true);
                    AdjustButtonsToRawFile(i);
                }
            };
            _FileListForm.RawFilesTableView.ColumnHeaderHeight = 22;
            // With MultiSelect off, GetSelectedRows returns at most one row, which both this
            // handler and SelectFile rely on when they read element 0.
            _FileListForm.RawFilesTableView.MultiSelect = false;

            // Spectrum viewers zoom the map's m/z (horizontal) axis. Time-based viewers zoom the
            // vertical axis. Only the MS map follows m/z zoom, while both maps follow time zoom.
            ms1SpectrumViewer.OnZoomChange += (o, min, max) =>
            {
                HeatMapViewerMs?.SetHorizontalZoom(min, max);
            };
            isotopeViewer.OnZoomChange += (o, min, max) =>
            {
                HeatMapViewerMs?.SetHorizontalZoom(min, max);
            };
            chromatogramViewer.OnZoomChange += (o, min, max) =>
            {
                HeatMapViewerMs?.SetVerticalZoom(min, max);
            };
            rtAlignmentViewer.OnZoomChange += (o, min, max) =>
            {
                HeatMapViewerMs?.SetVerticalZoom(min, max);
            };

            // These handlers are added next to the ones above, so one zoom change updates both
            // maps.
            chromatogramViewer.OnZoomChange += (o, min, max) =>
            {
                HeatMapViewerMsms?.SetVerticalZoom(min, max);
            };
            rtAlignmentViewer.OnZoomChange += (o, min, max) =>
            {
                HeatMapViewerMsms?.SetVerticalZoom(min, max);
            };

            // FillMapButtons needs the server session for the line-width button's initial text and
            // the map tool strip created by InitializeComponent.
            FillMapButtons();
            // Selecting a mass moves the marker on the MS mass strip and rebuilds the compound
            // table below the mass list.
            massListView.SelectionChanged += MassListView_OnSelectionChanged;
            auxView.SelectionChanged += CompoundView_OnSelectionChanged;
        }

        /// <summary>
        /// Multi-map peak line width; its button keeps it between 1 and 9.
        /// </summary>
        public int PeakLineWidthMulti { get; set; }

        /// <summary>
        /// Created by the client model in the constructor and placed on the MS/MS spectra tab. Its
        /// cached data is cleared only through invalidateMs2Data.
        /// </summary>
        public Control? Ms2SpectrumViewer { get; set; }

        /// <summary>
        /// Null until WorkOnLoadQueue handles its first file. It is then created once, and the file
        /// list view is given this same table as its model.
        /// </summary>
        public override DataTable2 _RawFileTable { get; set; }

        /// <summary>
        /// Null until the MS/MS map tab exists.
        /// </summary>
        private HeatMapControl? HeatMapControlMsms => msmsMapTab?.HeatMapControl;

        private bool HasIonMobility { get; set; }

        public override MassInfoData MassInfoData => massInfoData;

        /// <summary>
        /// Null when the map is disabled, because heatMapControl is then never assigned by
        /// AddHeatMapControl.
        /// </summary>
        public HeatMapPanel? HeatMapViewerMs => heatMapControl?.HeatMapPanel;

        /// <summary>
        /// Null unless library DIA created the MS/MS map tab in InitializeViewerControl.
        /// </summary>
        internal HeatMapPanel? HeatMapViewerMsms => HeatMapControlMsms?.HeatMapPanel;

        /// <summary>
        /// Counts distinct full paths, since WorkOnLoadQueue skips a path that is already in the
        /// list.
        /// </summary>
        public int RawFileCount => allRawFilePaths.Count;

        public HeatMapView? HeatMapMs => HeatMapViewerMs?.HeatMap;

        public HeatMapView? HeatMapMsms => HeatMapViewerMsms?.HeatMap;

        /// <summary>
        /// Requires the MS map to exist.
        /// </summary>
        public bool ShowTracesMs => HeatMapMs!.ShowTraces;

        /// <summary>
        /// Needs the MS/MS map, which exists only with library DIA.
        /// </summary>
        internal bool ShowTracesMsms => HeatMapMsms!.ShowTraces;

        /// <summary>
        /// Both centroid flags live in the shared settings, so the maps and viewers that hold the
        /// settings read the same value; from this class only SetReadCentroids writes them.
        /// </summary>
        internal bool ReadCentroidsMs { get => _viewerSettings.ReadCentroidsMs; private set => _viewerSettings.ReadCentroidsMs = value; }

        internal bool ReadCentroidsMsms { get => _viewerSettings.ReadCentroidsMsms; private set => _viewerSettings.ReadCentroidsMsms = value; }

        /// <summary>
        /// Written only by the chromatogram data menu in this class, each time before it refreshes
        /// the plot.
        /// </summary>
        public VisibleData ChromatogramVisibleData { get; set; }

        /// <summary>
        /// Written only by the multi-map data menu, which offers MS alone.
        /// </summary>
        public VisibleData MultiMapVisibleData { get; set; }

        /// <summary>
        /// The loading handler prepares the combined data for the incoming file list before any
        /// file is added. The map's ViewerControl is the settings object, not this control.
        /// </summary>
        private void AddHeatMapControl()
        {
            // Subscribed before the container is built, so any file list announced after this
            // point initializes the combined data that the container and the viewers read.
            RawFilesLoading += (sender, list) =>
            {
                _viewerData.InitCombinedData(list);
            };
            // The container is built from the shared settings and data and fills the upper pane of
            // the left split.
            _HeatmapContainer1 = new HeatMapContainer(_viewerSettings, _viewerData)
            {
                Dock = DockStyle.Fill
            };
            // The lambda reads selectMs2InTables when the event fires, not when it is subscribed.
            // That is why the field can be filled later by CreateRightSideOld.
            _HeatmapContainer1.SelectMs2InTables +=
                (sender, tup) => selectMs2InTables!(tup.Item1, tup.Item2);
            // The lower pane of leftViewerPanel holds the mass list and compound tables and starts
            // collapsed; ShowMassLists and HideMassLists toggle it.
            leftViewerPanel!.Panel1.Controls.Add(_HeatmapContainer1);

            // heatMapControl is taken from the container instead of being created here, so
            // HeatMapViewerMs and HeatMapMs read through the container's control.
            heatMapControl = _HeatmapContainer1.HeatMapControl;
            heatMapControl!.BackColor = Color.White;
            heatMapControl.Dock = DockStyle.Fill;
            // While Dock is Fill, WinForms sizes the control to its parent, so this Location and
            // Size have no effect on the final layout.
            heatMapControl.Location = new Point(0, 25);
            heatMapControl.Margin = new Padding(0);
            heatMapControl.Name = "heatMapControl";
            heatMapControl.Size = new Size(434, 456);
            heatMapControl.TabIndex = 0;
            HeatMapViewerMs!.ViewerControl = _viewerSettings;
        }

        private void AdjustButtonsToRawFile(int fileIndex)
        {
        }

        public override void ShowMassLists()
        {
            // Expands the pane with the mass list and compound tables under the map;
            // InitializeComponent starts it collapsed.
            leftViewerPanel!.Panel2Collapsed = false;
        }

        public override void HideMassLists()
        {
            leftViewerPanel!.Panel2Collapsed = true;
        }

        /// <summary>
        /// The rows, width and height buttons share this 35×22 shape and the unselected background
        /// color. SetMultiMapRowsButtonLabel sets the text of the rows button.
        /// </summary>
        private ToolStripButton CreateRowsButton()
        {
            ToolStripButton result = new ToolStripButton
            {
                Width = 35,
                Height = 22,
                BackColor = DorleRaUtil.unselectedColor,
                ToolTipText = Properties.Resources.ViewerControl_CreateRowsButton__Number_of_rows
            };
            return result;
        }

        private ToolStripButton CreateWidthButton()
        {
            ToolStripButton result = new ToolStripButton
            {
                Width = 35,
                Height = 22,
                BackColor = DorleRaUtil.unselectedColor,
                ToolTipText = Properties.Resources.ViewerControl_CreateWidthButton_Plot_width
            };
            return result;
        }

        private ToolStripButton CreateHeightButton()
        {
            ToolStripButton result = new ToolStripButton
            {
                Width = 35,
                Height = 22,
                BackColor = DorleRaUtil.unselectedColor,
                ToolTipText = Properties.Resources.ViewerControl_CreateHeightButton_Plot_height
            };
            return result;
        }

        /// <summary>
        /// Saving goes through the multi-map viewer, so the file holds whatever that viewer
        /// currently draws.
        /// </summary>
        private ToolStripButton CreateSaveImageButton()
        {
            ToolStripButton result = new ToolStripButton
            {
                Width = 22,
                Height = 22,
                Image = Properties.Resources.pdf_icon_small,
                ToolTipText = Properties.Resources.ViewerControl_CreateSaveImageButton_Save_image
            };
            result.Click += (sender, args) => multiMapViewer.SaveImage();
            return result;
        }

        private ToolStripButton CreateSelectFilesButton()
        {
            ToolStripButton result = new ToolStripButton
            {
                Width = 22,
                Height = 22,
                Image = Properties.Resources.filesButton,
                ToolTipText = Properties.Resources.ViewerControl_CreateSelectFilesButton_Select_files
            };
            result.Click += (sender, args) => multiMapViewer.SelectFiles();
            return result;
        }

        private ToolStripButton CreateZoomInButton()
        {
            ToolStripButton result = new ToolStripButton
            {
                Width = 22,
                Height = 22,
                Image = Properties.Resources.zoomInButton,
                ToolTipText = Properties.Resources.ViewerControl_CreateMs1SpectrumViewerTabPage_Zoom_in
            };
            return result;
        }

        private ToolStripButton CreateZoomOutButton()
        {
            ToolStripButton result = new ToolStripButton
            {
                Width = 22,
                Height = 22,
                Image = Properties.Resources.zoomOutButton,
                ToolTipText = Properties.Resources.ViewerControl_CreateMs1SpectrumViewerTabPage_Zoom_out
            };
            return result;
        }

        private ToolStripButton CreateFitHeightButton()
        {
            ToolStripButton result = new ToolStripButton
            {
                Width = 22,
                Height = 22,
                Image = Properties.Resources.fitHeightButton,
                ToolTipText = Properties.Resources.ViewerControl_CreateFitHeightButton_Fit_height
            };
            return result;
        }

        private ToolStripButton CreateFitWidthButton()
        {
            ToolStripButton result = new ToolStripButton
            {
                Width = 22,
                Height = 22,
                Image = Properties.Resources.fitWidthButton,
                ToolTipText = Properties.Resources.ViewerControl_CreateFitWidthButton_Fit_width
            };
            return result;
        }

        private ToolStripButton CreateFitAllButton()
        {
            ToolStripButton result = new ToolStripButton
            {
                Width = 22,
                Height = 22,
                Image = Properties.Resources.fitAllButton,
                ToolTipText = Properties.Resources.ViewerControl_CreateFitAllButton_Fit_all
            };
            return result;
        }

        /// <summary>
        /// Redraws the multi-map plot; its tooltip text is the same resource as the chromatogram
        /// refresh button's.
        /// </summary>
        private ToolStripButton CreateMultiMapRefreshButton()
        {
            ToolStripButton result = new ToolStripButton
            {
                Width = 22,
                Height = 22,
                Image = Properties.Resources.refreshButton,
                ToolTipText = Properties.Resources.ViewerControl_CreateChromatogramRefreshButton_Refresh
            };
            result.Click += (sender, args) => multiMapViewer.RefreshPlot();
            return result;
        }

        /// <summary>
        /// Converts the selected MS1 index, which counts within the current file and polarity, into
        /// the instrument scan number. SelectMs1FromInput does the reverse.
        /// </summary>
        public void UpdateMsScanNumber()
        {
            int scanNumber = ServerSession.GetMs1ScanNumber(_viewerSettings.SelectedFileIndex,
                _viewerSettings.Positive, _viewerSettings.SelectedMs1Index);
            // Writing the text box does not start a lookup; only the go button reads it back,
            // through SelectMs1FromInput, which turns the number into an index again.
            ms1SpectrumNumberTextBox!.Text = scanNumber.ToString();
        }

        /// <summary>
        /// TIC and mass traces are mutually exclusive; the split button's text follows the checked
        /// item.
        /// </summary>
        private ToolStripSplitButton CreateChromatogramDisplayTypeButton()
        {
            // The 90×20 size and the 1-pixel margin match the other data-selection split buttons
            // on these strips.
            ToolStripSplitButton button = new ToolStripSplitButton
            {
                Width = 90,
                Height = 20,
                Text = Properties.Resources.ViewerControl_CreateChromatogramDisplayTypeButton_TIC,
                Margin = new Padding(0, 1, 1, 1),
                ToolTipText = Properties.Resources.ViewerControl_CreateChromatogramDisplayTypeButton_Display_type
            };
            ToolStripMenuItem ticButton = new ToolStripMenuItem
            {
                Text = Properties.Resources.ViewerControl_CreateChromatogramDisplayTypeButton_TIC,
                Checked = true

            };
            ToolStripMenuItem massTraceButton = new ToolStripMenuItem
            {
                Text = Properties.Resources.ViewerControl_CreateChromatogramDisplayTypeButton_Mass_traces
            };
            // Each item handler sets the button label first, then the display mode, then both
            // check marks, so the label always names the checked item.
            ticButton.Click += (sender, args) =>
                {
                    button.Text = Properties.Resources.ViewerControl_CreateChromatogramDisplayTypeButton_TIC;
                    DisplayTic();
                    ticButton.Checked = true;
                    massTraceButton.Checked = false;
                };
            massTraceButton.Click += (sender, args) =>
                {
                    button.Text = Properties.Resources.ViewerControl_CreateChromatogramDisplayTypeButton_Mass_traces;
                    DisplayMassTraces();
                    ticButton.Checked = false;
                    massTraceButton.Checked = true;
                };
                button.DropDownItems.Add(ticButton);
                button.DropDownItems.Add(massTraceButton);
                return button;
        }

        /// <summary>
        /// Besides the chromatogram display mode, this records in threeDFromMainView whether MS
        /// (true) or MS/MS (false) is chosen.
        /// </summary>
        private ToolStripSplitButton Create3DVisibleDataButton()
        {
            ToolStripSplitButton button = new ToolStripSplitButton
            {
                Width = 90,
                Height = 20,
                Text = Properties.Resources.ViewerControl_CreateMultiMapVisibleDataButton_MS,
                Margin = new Padding(0, 1, 1, 1),
                ToolTipText = Properties.Resources.ViewerControl_CreateMultiMapVisibleDataButton_Data
            };
            ToolStripMenuItem ticButton = new ToolStripMenuItem
            {
                Text = Properties.Resources.ViewerControl_CreateMultiMapVisibleDataButton_MS,
                Checked = true
                
            };
            ToolStripMenuItem massTraceButton = new ToolStripMenuItem
            {
                Text = Properties.Resources.ViewerControl_CreateMultiMapVisibleDataButton_MS_MS,
            };
            // There is no change check: clicking MS again calls DisplayTic again and writes true
            // into threeDFromMainView again.
            ticButton.Click += (sender, args) =>
            {
                button.Text = Properties.Resources.ViewerControl_CreateMultiMapVisibleDataButton_MS;
                DisplayTic();
                ticButton.Checked = true;
                massTraceButton.Checked = false;
                threeDFromMainView = true;
            };
            massTraceButton.Click += (sender, args) =>
            {
                button.Text = Properties.Resources.ViewerControl_CreateMultiMapVisibleDataButton_MS_MS;
                DisplayMassTraces();
                ticButton.Checked = false;
                massTraceButton.Checked = true;
                threeDFromMainView = false;
            };
            button.DropDownItems.Add(ticButton);
            button.DropDownItems.Add(massTraceButton);
            return button;
        }


        /// <summary>
        /// Offers MS only, so MultiMapVisibleData can only be set to Ms from here.
        /// </summary>
        private ToolStripSplitButton CreateMultiMapVisibleDataButton()
        {
            ToolStripSplitButton button = new ToolStripSplitButton
            {
                Width = 90,
                Height = 20,
                Text = Properties.Resources.ViewerControl_CreateMultiMapVisibleDataButton_MS,
                Margin = new Padding(0, 1, 1, 1),
                ToolTipText = Properties.Resources.ViewerControl_CreateMultiMapVisibleDataButton_Data
            };
            ToolStripMenuItem ticButton = new ToolStripMenuItem
            {
                Text = Properties.Resources.ViewerControl_CreateMultiMapVisibleDataButton_MS,
                Checked = true
            };
            // The only item sets the visible data to Ms even when it is already Ms.
            ticButton.Click += (sender, args) =>
            {
                button.Text = Properties.Resources.ViewerControl_CreateMultiMapVisibleDataButton_MS;
                MultiMapVisibleData = VisibleData.Ms;
                ticButton.Checked = true;
            };
            button.DropDownItems.Add(ticButton);
            return button;
        }

        /// <summary>
        /// ChromatogramVisibleData is set before RefreshPlot so the redraw reads the new choice.
        /// </summary>
        private ToolStripSplitButton CreateChromatogramVisibleDataButton()
        {
            ToolStripSplitButton button = new ToolStripSplitButton
            {
                Width = 90,
                Height = 20,
                Text = Properties.Resources.ViewerControl_CreateMultiMapVisibleDataButton_MS,
                Margin = new Padding(0, 1, 1, 1),
                ToolTipText = Properties.Resources.ViewerControl_CreateMultiMapVisibleDataButton_Data
            };
            ToolStripMenuItem msButton = new ToolStripMenuItem
            {
                Text = Properties.Resources.ViewerControl_CreateMultiMapVisibleDataButton_MS,
                Checked = true
            };
            ToolStripMenuItem msmsButton = new ToolStripMenuItem
            {
                Text = Properties.Resources.ViewerControl_CreateMultiMapVisibleDataButton_MS_MS,
                Checked = false
            };
            // The label is copied from the clicked item, so button text and checked item stay in
            // step. The data choice is stored before RefreshPlot reads it.
            msButton.Click += (sender, args) =>
            {
                button.Text = msButton.Text;
                ChromatogramVisibleData = VisibleData.Ms;
                msButton.Checked = true;
                msmsButton.Checked = false;
                chromatogramViewer.RefreshPlot();
            };
            msmsButton.Click += (sender, args) =>
            {
                button.Text = msmsButton.Text;
                ChromatogramVisibleData = VisibleData.Msms;
                msButton.Checked = false;
                msmsButton.Checked = true;
                chromatogramViewer.RefreshPlot();
            };
            button.DropDownItems.Add(msButton);
            button.DropDownItems.Add(msmsButton);
            return button;
        }

        /// <summary>
        /// Both display helpers forward to the chromatogram viewer. The chromatogram display-type
        /// button and the 3D data button share them.
        /// </summary>
        private void DisplayMassTraces()
        {
            chromatogramViewer.DisplayMassTraces();
        }

        private void DisplayTic()
        {
            chromatogramViewer.DisplayTic();
        }

        /// <summary>
        /// Assigned by Create3DViewerTabPage.
        /// </summary>
        private ToolStripSplitButton threeDVisibleDataButton;
        /// <summary>
        /// The one settings object shared by the maps, the chromatogram, RT-alignment, multi-map
        /// and MS1 tab; members such as selectedFileIndex and ReadCentroidsMs read and write
        /// through it.
        /// </summary>
        private ViewerSettings _viewerSettings;
        private HeatMapContainer _HeatmapContainer1;
        /// <summary>
        /// Filled by InitCombinedData on each RawFilesLoading event and read by the same viewers
        /// that hold _viewerSettings.
        /// </summary>
        private ShotgunViewerData _viewerData;
        /// <summary>
        /// Taken from the MS1 spectrum tab page created first in InitializeViewerControl.
        /// </summary>
        private Ms1SpectrumContainer _ms1SpectrumContainer;

        private ToolStripButton CreateChromatogramRefreshButton()
        {
            ToolStripButton result = new ToolStripButton
            {
                Width = 22,
                Height = 22,
                Image = Properties.Resources.refreshButton,
                ToolTipText = Properties.Resources.ViewerControl_CreateChromatogramRefreshButton_Refresh
            };
            result.Click += (sender, args) => chromatogramViewer.RefreshPlot();
            return result;
        }

        private ToolStripButton CreateRtAlignmentRefreshButton()
        {
            ToolStripButton result = new ToolStripButton
            {
                Width = 22,
                Height = 22,
                Image = Properties.Resources.refreshButton,
                ToolTipText = Properties.Resources.ViewerControl_CreateChromatogramRefreshButton_Refresh
            };
            result.Click += (sender, args) => rtAlignmentViewer.RefreshPlot();
            return result;
        }

        /// <summary>
        /// Matches by file name without extension. Enumerable.First throws
        /// InvalidOperationException when no path matches. When two paths share a base name, the
        /// one loaded first is returned.
        /// </summary>
        public string? GetRawfilePath(string rawfilename)
        {
            // The comparison uses string ==, which is ordinal and case-sensitive, so "Run1" does
            // not match "run1".
            return allRawFilePaths.First(x => Path.GetFileNameWithoutExtension(x) == rawfilename);
        }

        private ToolStripSplitButton dataButton;
        private ToolStripSplitButton chromatogramVisibleDataButton;
        public int ThreeDdiaInd;
        public int Blur;

        /// <summary>
        /// The row is found by an exact, case-sensitive Name match. An unknown name, or a file that
        /// is already selected, leaves everything unchanged. Otherwise the table selection is
        /// changed, and its SelectionChanged handler does the refresh.
        /// </summary>
        public void SelectFile(string filename)
        {
            // -1 marks no match. Rows are scanned in table order and the first exact match wins.
            int newInd = -1;
            var tableModel = _FileListForm.RawFilesTableView.TableModel;
            for(int i = 0; i < tableModel.RowCount; i++)
            {
                string nameEntry = (string)tableModel.GetEntry(i, "Name");
                if(nameEntry.Equals(filename))
                {
                    newInd = i;
                    break;
                }
            }
            if(newInd < 0)
                return;
            int currentInd = -1;
            int[] selectedRows = _FileListForm.RawFilesTableView.GetSelectedRows();
            if (selectedRows.Length > 0)
                currentInd = selectedRows[0];
            if (currentInd == newInd)
                return;
            // The index is stored before the view selection changes, so the settings already hold
            // newInd when the table raises SelectionChanged and that handler stores it again.
            _viewerSettings.SelectedFileIndex = newInd;
            _FileListForm.RawFilesTableView.SetSelectedViewIndex(newInd);
        }

        /// <summary>
        /// Ignored unless obj is a string and a folder loader was provided. Loading runs through
        /// Invoke.
        /// </summary>
        private void SetResultTable(object? obj)
        {
            if (!(obj is string combinedFolder) || loadCombinedFolder == null)
                return;
            // Invoke blocks until the loader has run on the control's thread, so the folder is
            // loaded when this method returns.
            Invoke(new Action(() => loadCombinedFolder(combinedFolder)));

        }

        /// <summary>
        /// Ranges from the server come as a seven-item tuple: MS m/z min and max, MS/MS m/z min and
        /// max, time min and max, and maximum intensity. Every viewer is only widened, never
        /// narrowed, so after several files each axis covers the union of all files selected so
        /// far. The same rule holds for the color scale maximum.
        /// </summary>
        public override void SetViewerRanges(int fileIndex)
        {
            // GetRanges returns the ranges of this one file; the widening below merges them with
            // what each viewer already shows.
            var ranges = ServerSession.GetRanges(fileIndex);
            double mzMin = ranges.Item1;
            double mzMax = ranges.Item2;
            double mzMsmsMin = ranges.Item3;
            double mzMsmsMax = ranges.Item4;
            double timeMin = ranges.Item5;
            double timeMax = ranges.Item6;
            double maxIntensity = ranges.Item7;
            double mzMin2 = Math.Min(mzMin, mzMsmsMin);
            double mzMax2 = Math.Max(mzMax, mzMsmsMax);
            // Each map widens m/z and time together. The MS/MS map uses its own m/z range but
            // shares the time range with the MS map.
            HeatMapViewerMs?.WidenRange(mzMin, mzMax, timeMin, timeMax, false);
            HeatMapViewerMsms?.WidenRange(mzMsmsMin, mzMsmsMax, timeMin, timeMax, false);
            // The MS1 spectrum viewer takes only the MS m/z range, not the MS/MS one.
            ms1SpectrumViewer!.WidenRange(mzMin, mzMax, false);
            // The isotope viewer spans both MS and MS/MS m/z. For example, MS 300–1600 and MS/MS
            // 100–2000 widen it to 100–2000.
            isotopeViewer!.WidenRange(mzMin2, mzMax2, false);
            // Chromatogram and RT alignment share the time axis, so both widen to timeMin through
            // timeMax.
            chromatogramViewer!.WidenRange(timeMin, timeMax, false);
            rtAlignmentViewer!.WidenRange(timeMin, timeMax, false);
            // The color maximum only grows: a file with maximum intensity 1e6 loaded after one
            // with 5e6 leaves it at 5e6.
            if (HeatMapViewerMs != null)
                HeatMapViewerMs.ColorScale.Max = Math.Max(HeatMapViewerMs.ColorScale.Max,
                    maxIntensity);
            if(HeatMapViewerMsms != null)
                HeatMapViewerMsms.ColorScale.Max = Math.Max(HeatMapViewerMsms.ColorScale.Max,
                    maxIntensity);
            // The colors form is repainted through Invoke so that this part runs on the control's
            // thread, whichever thread called SetViewerRanges.
            Invoke(new Action(() =>
            {
                HeatMapViewerMs?.ColorsForm.Invalidate(true);
            }));

        }

        /// <summary>
        /// The row's Name is the file name without extension. The same string is the key into
        /// BasicParams. The columns written here must match those created in CreateRawFileTable
        /// under the same HasParams, HasFractions and HasExperiments conditions.
        /// </summary>
        private void AddToRawFileList(string rawFilePath, IDataTable rawFileTable1)
        {
            // A null table is ignored. WorkOnLoadQueue passes _RawFileTable, which it creates
            // before its first call here.
            if (rawFileTable1 != null)
            {
                string name = Path.GetFileNameWithoutExtension(rawFilePath);
                DataRow2 row = rawFileTable1.NewRow();
                row["Name"] = name;
                // Without parameters only Name is written, matching the single column that
                // CreateRawFileTable adds in that case.
                if (ServerSession.HasParams)
                {
                    if (ServerSession.BasicParams.HasFractions)
                    {
                        // Fractions is indexed by the file's position in BasicParams, found by its
                        // name, not by its row in this table.
                        int rfIndex = ServerSession.BasicParams.GetRawFileIndex(name);
                        int fraction = ServerSession.BasicParams.Fractions[rfIndex];
                        // int.MaxValue marks a file without a fraction, and its cell is left
                        // empty.
                        if (fraction != int.MaxValue)
                            row["Fraction"] = fraction;
                    }
                    // The same lookup is repeated for the experiment; it yields the same index as
                    // rfIndex when fractions exist.
                    int nameindex = ServerSession.BasicParams.GetRawFileIndex(name);
                    if (ServerSession.BasicParams.HasExperiments)
                    {
                        // A null experiment leaves the cell empty.
                        string exp = ServerSession.BasicParams.Experiments[nameindex];
                        if (exp != null)
                            row["Experiment"] = exp;
                    }
                }
                rawFileTable1.AddRow(row);
            }
        }

        /// <summary>
        /// Name is always present. Fraction and Experiment are added only when parameters exist and
        /// define them.
        /// </summary>
        private DataTable2 CreateRawFileTable()
        {
            var result = new DataTable2("SampleTable", "");
            // Name is a string column and the key that SelectFile, the selection handler and
            // AddToRawFileList all use.
            result.AddColumn("Name", 400, ColumnType.String, "");
            if (!ServerSession.HasParams)
                return result;
            if (ServerSession.BasicParams.HasFractions)
                result.AddColumn("Fraction", 50, ColumnType.Integer);
            if (ServerSession.BasicParams.HasExperiments)
                result.AddColumn("Experiment", 80, ColumnType.String);
            return result;
        }

        /// <summary>
        /// All UI access goes through Invoke, and the control stays disabled while the queue
        /// drains. A path that is already in allRawFilePaths (full path, exact match) is not added
        /// again; it is listed in a message afterwards.
        /// </summary>
        private void WorkOnLoadQueue()
        {
            // Paths that were already loaded are collected here and reported once, after the
            // control has been enabled again.
            List<string> alreadyLoaded = new List<string>();
            Invoke(new Action(() =>
            {
                // The wait cursor and the disabled state are set in one Invoke, so the user cannot
                // interact while the queue drains.
                MainWindow.SetWaitCursor();
                Enabled = false;
            }));
            // The loop ends when it finds the queue empty; a path enqueued before that point is
            // handled in this same pass.
            while (loadQueue.Count > 0)
            {
                string rawFilePath = loadQueue.Dequeue();
                // Contains compares full path strings, so one file reached through two different
                // path spellings is added twice.
                if (!allRawFilePaths.Contains(rawFilePath))
                {
                    allRawFilePaths.Add(rawFilePath);
                    // The table is created on the first load, so its optional columns are fixed by
                    // the parameter state at that moment.
                    if(_RawFileTable == null)
                        _RawFileTable = CreateRawFileTable();
                    if (_RawFileTable != null)
                        AddToRawFileList(rawFilePath, _RawFileTable);
                    // Rows and server runs are appended in the same order, and the table is made
                    // non-sortable below, so row i matches the file index i that the selection
                    // handler passes to the server.
                    ServerSession.AddRun(rawFilePath);
                    // Ranges are set here only for the first file. Later files get theirs when
                    // selected, through the table's SelectionChanged handler.
                    if(allRawFilePaths.Count == 1)
                        SetViewerRanges(0);
                }
                else
                {
                    alreadyLoaded.Add(rawFilePath);
                }
            }
            // Re-enables the control and every left tab, then lets the client enable its tables,
            // all on the control's thread.
            Invoke(new Action(() =>
            {
                Enabled = true;
                foreach (TabPage tabPage in leftTabControl?.Controls)
                {
                    tabPage.Enabled = true;
                }
                enableTables?.Invoke();
                MainWindow.SetDefaultCursor();
            }));
            bool isNull = false;
            
            // The table model is read on the control's thread. It is assigned only once, and later
            // loads add rows to the same DataTable2.
            Invoke(new Action(() =>
            {
                isNull = _FileListForm.RawFilesTableView.TableModel == null;
            }));
            
            // The model is assigned only when none is set, so later loads add rows to the table
            // that is already shown.
            if(isNull && _RawFileTable != null)
            {
                Invoke(new Action(()=> _FileListForm.RawFilesTableView.TableModel = _RawFileTable));
                // Sorting stays off, so row order stays equal to load order, which the file index
                // relies on.
                _FileListForm.RawFilesTableView.Sortable = false;
            }
            // RepaintRawFileTable focuses and invalidates the table view so new rows show up.
            Invoke(new Action(RepaintRawFileTable));
            if(alreadyLoaded.Count > 0)
            {
                StringBuilder sb = new StringBuilder("The following raw files have already been loaded:");
                foreach (string filename in alreadyLoaded)
                    sb.Append("\r\n" + filename);
                System.Windows.Forms.MessageBox.Show(sb.ToString());
            }
            if (_RawFileTable != null)
            {
                try
                {
                    // Selecting row 0 raises SelectionChanged, which sets ranges, title and file
                    // index for that file. Any exception from this step is swallowed.
                    Invoke(new Action(() => _FileListForm.RawFilesTableView.SetSelectedIndex(0)));
                    Invoke(new Action(()=>Invalidate(true)));
                }
                catch (Exception) { }
            }
        }


        /// <summary>
        /// Needs the MS map; the status label is handed to it.
        /// </summary>
        public void SetStatusLabel(ToolStripStatusLabel slabel)
        {
            HeatMapMs!.SetStatusLabel(slabel);
        }


        /// <summary>
        /// Passes true to InvalidateData, unlike the file switch, and touches only the MS map and
        /// its mass strip.
        /// </summary>
        public void InvalidateMsHeatmapData()
        {
            HeatMapMs!.InvalidateData(true);
            HeatMapMs.Invalidate();
            HeatMapViewerMs!.MassInfoStrip.InvalidateData();
            HeatMapViewerMs.MassInfoStrip.Invalidate();
        }

        /// <summary>
        /// The map window gets 5% padding in time only. The zoom is padded by 30% on both axes. For
        /// example, m/z 500–510 and time 20–22 define a window of 500–510 by 19.9–22.1, zoomed to
        /// 497–513 by 19.4–22.6.
        /// </summary>
        public void SetWindow(double mzmin, double mzmax, double tmin, double tmax)
        {
            // Both paddings scale with the range width, so a zero-width range gets no padding and
            // a zero-width zoom.
            double dTime = tmax - tmin;
            double dMz = mzmax - mzmin;
            HeatMapMs!.DefineWindow(mzmin, mzmax, tmin - 0.05 * dTime, tmax + 0.05 * dTime);
            HeatMapViewerMs!.SetHorizontalZoom(mzmin - (dMz * 0.3), mzmax + (dMz * 0.3));
            HeatMapViewerMs.SetVerticalZoom(tmin - (dTime * 0.3), tmax + (dTime * 0.3));
        }

        /// <summary>
        /// This depends on the order in which tabs are added in InitializeViewerControl.
        /// </summary>
        public void EnsureMs2TabVisible()
        {
            // Index 2 is the third tab added: the MS1 spectrum tab page, the MS spectra tab, then
            // the MS/MS spectra tab.
            leftTabControl.SelectedIndex = 2;
        }

        /// <summary>
        /// Only the first non-empty key in the dictionary's enumeration order is used, with the
        /// first index of its list. An empty list clears the selection to -1. A null dictionary is
        /// ignored. The viewers are refreshed before the file is switched.
        /// </summary>
        public void SelectMs1(Dictionary<string, List<int>> toSelect)
        {
            if (toSelect != null)
            {
                foreach (var key in toSelect.Keys)
                {
                    if (!string.IsNullOrEmpty(key))
                    {
                        if (toSelect[key].Count > 0)
                            _viewerSettings.SelectedMs1Index = toSelect[key][0];
                        else
                            _viewerSettings.SelectedMs1Index = -1;
                        Ms1SelectionChanged();
                        // SelectFile returns early when the key names no row or the row already
                        // selected; in those cases no file-level refresh follows.
                        SelectFile(key);
                        break;
                    }
                }
            }
        }

        /// <summary>
        /// Same rules as SelectMs1 above, applied to the isotope cluster index.
        /// </summary>
        public void SelectIsoCluster(Dictionary<string, List<int>> toSelect)
        {
            if (toSelect != null)
            {
                foreach (var key in toSelect.Keys)
                {
                    if (!string.IsNullOrEmpty(key))
                    {
                        if (toSelect[key].Count > 0)
                            selectedIsoClusterIndex = toSelect[key][0];
                        else
                            selectedIsoClusterIndex = -1;
                        IsoClusterSelectionChanged();
                        SelectFile(key);
                        break;
                    }
                }
            }
        }

        /// <summary>
        /// Written by SelectIsoCluster; -1 means no cluster is selected.
        /// </summary>
        public int selectedIsoClusterIndex;
        public VisibleData ThreeDVisibleData;

        private void RepaintRawFileTable()
        {
            // Select gives the table view focus before it is invalidated.
            _FileListForm.RawFilesTableView.Select();
            _FileListForm.RawFilesTableView.Invalidate(true);
        }


        /// <summary>
        /// Real-time state is pushed into the MS map first, and repaints follow. The map itself is
        /// invalidated only when peaks were passed and no value recalculation is pending.
        /// </summary>
        public void RealtimeRepaint(double realTime, RealTimePeak[]? realTimePeaks, int realTimeColoring,
            List<Candidate>? candidates, List<Candidate>? sequenced)
        {
            // Needs the MS map. A null realTimePeaks is stored as is and skips the map repaint, so
            // only the time strip is repainted.
            HeatMapMs!.RealTime = realTime;
            HeatMapMs.RealTimePeaks = realTimePeaks;
            HeatMapMs.RealTimeColoring = realTimeColoring;
            HeatMapMs.SetRealTimeSequencing(sequenced);
            HeatMapMs.SetRealTimeCandidates(candidates);
            HeatMapViewerMs!.TimeInfoStrip.Invalidate();
            if (realTimePeaks != null)
                if (!HeatMapMs.ValuesNeedRecalc())
                    HeatMapViewerMs.HeatMap.Invalidate();
        }

        public void ExportSpectrumImage(string outfile, bool b)
        {
            exportSpectrumImage(outfile, b);
        }

        /**
         * Ms1 Viewer
         * 
         * **/
        private void Ms1SelectionChanged()
        {
            // Needs the MS map. The time strip is repainted, then the MS1 spectrum and isotope
            // viewers drop their data and repaint.
            HeatMapViewerMs!.TimeInfoStrip?.Invalidate();
            if(ms1SpectrumViewer != null)
            {
                ms1SpectrumViewer.InvalidateData();
                ms1SpectrumViewer.Invalidate(true);
            }
            if (isotopeViewer != null)
            {
                isotopeViewer.InvalidateData();
                isotopeViewer.Invalidate(true);
            }
        }

        /// <summary>
        /// Runs the same invalidations as Ms1SelectionChanged after the isotope cluster index has
        /// been stored.
        /// </summary>
        private void IsoClusterSelectionChanged()
        {
            HeatMapViewerMs!.TimeInfoStrip?.Invalidate();
            if (ms1SpectrumViewer != null)
            {
                ms1SpectrumViewer.InvalidateData();
                ms1SpectrumViewer.Invalidate(true);
            }
            if (isotopeViewer != null)
            {
                isotopeViewer.InvalidateData();
                isotopeViewer.Invalidate(true);
            }
        }

        /// <summary>
        /// The current x range is kept. MaxIntensity goes back to NaN, as set at construction,
        /// before new data is requested. Without a server session the viewer is only invalidated.
        /// </summary>
        public void ProvideMs1Data()
        {
            double minX = ms1SpectrumViewer.GetMinX();
            double maxX = ms1SpectrumViewer.GetMaxX();
            ms1SpectrumViewer.InvalidateData();
            ms1SpectrumViewer.MaxIntensity = double.NaN;
            // With a null server session the viewer stays empty until data is provided later.
            if (ServerSession != null)
                ms1SpectrumViewer.ProvideMs1Data(_viewerSettings.SelectedMs1Index,
                    _viewerSettings.SelectedFileIndex, minX, maxX);
        }

        public void ProvideChromatogramData()
        {
        }

        public void ProvideRtAlignData()
        {
            // The x range is narrowed to float for ProvideChromatogramData, which keeps about
            // seven significant digits.
            float minX = (float)rtAlignmentViewer.GetMinX();
            float maxX = (float)rtAlignmentViewer.GetMaxX();
            rtAlignmentViewer.InvalidateData();
            rtAlignmentViewer.MaxIntensity = double.NaN;
            rtAlignmentViewer.ProvideChromatogramData(minX, maxX);
        }

        /// <summary>
        /// Horizontal MS zoom drives both the MS1 spectrum and isotope viewers, while the MS/MS
        /// variant below drives only the isotope viewer.
        /// </summary>
        private void UpdateZoomHorizontalMs(double min, double max)
        {
            ms1SpectrumViewer.SetZoom(min, max);
            isotopeViewer.SetZoom(min, max);
        }

        private void UpdateZoomHorizontalMsms(double min, double max)
        {
            isotopeViewer.SetZoom(min, max);
        }

        /// <summary>
        /// Both vertical variants set the same two time viewers, since MS and MS/MS share the time
        /// axis.
        /// </summary>
        private void UpdateZoomVerticalMs(double min, double max)
        {
            chromatogramViewer.SetZoom(min, max);
            rtAlignmentViewer.SetZoom(min, max);
        }

        private void UpdateZoomVerticalMsms(double min, double max)
        {
            chromatogramViewer.SetZoom(min, max);
            rtAlignmentViewer.SetZoom(min, max);
        }


        /// <summary>
        /// A missing or non-numeric entry gives -1, and that value is still passed to the server
        /// lookup.
        /// </summary>
        internal void SelectMs1FromInput()
        {
            int num = GetScanNumberFromControl();
            int index = ServerSession.GetIndexFromMs1ScanNumber(_viewerSettings.SelectedFileIndex,
                _viewerSettings.Positive, num);
            // The index goes to the settings' SelectMs1, not to this control's SelectMs1(int).
            _viewerSettings.SelectMs1(index);
        }

        /// <summary>
        /// Empty or non-integer text gives -1. int.TryParse accepts a leading sign and surrounding
        /// whitespace, so " 42 " gives 42.
        /// </summary>
        public int GetScanNumberFromControl()
        {
            if (string.IsNullOrEmpty(ms1SpectrumNumberTextBox!.Text)) return -1;
            if (int.TryParse(ms1SpectrumNumberTextBox.Text, out var result)) return result;
            return -1;
        }

        public void ShowIsotopeRegionInMap()
        {
            // The isotope viewer's current m/z zoom becomes the map's horizontal zoom; the map's
            // time zoom stays.
            isotopeViewer.GetZoom(out var min, out var max);
            HeatMapViewerMs!.SetHorizontalZoom(min, max);
            HeatMapViewerMs.Invalidate(true);
        }

        /// <summary>
        /// Does nothing while no MS1 scan is selected. The m/z zoom is taken from the spectrum
        /// viewer, and time is set to ±1.4 around the scan's retention time, so RT 30 gives
        /// 28.6–31.4.
        /// </summary>
        public void ShowMs1RegionInMap()
        {
            if (_viewerSettings.SelectedMs1Index < 0) return;
            ms1SpectrumViewer.GetZoom(out var minX, out var maxX);
            HeatMapViewerMs!.SetHorizontalZoom(minX, maxX);
            double y = ServerSession.GetMs1Rt(_viewerSettings.SelectedFileIndex, _viewerSettings.Positive,
                _viewerSettings.SelectedMs1Index);
            HeatMapViewerMs.SetVerticalZoom(y - 1.4, y + 1.4);
            HeatMapViewerMs.Invalidate(true);
        }

        /// <summary>
        /// Centers the map on an MS/MS scan: ±6 around its m/z and ±1.4 around its retention time.
        /// For example, m/z 650.3 gives 644.3–656.3.
        /// </summary>
        public void ShowMs2RegionInMap(int x)
        {
            // x is an MS/MS index within the current file and polarity; the server turns it into
            // m/z and retention time.
            double mz = ServerSession.GetMs2Mz(_viewerSettings.SelectedFileIndex, _viewerSettings.Positive, x);
            double mz1 = mz - 6.0;
            double mz2 = mz + 6.0;
            HeatMapViewerMs!.SetHorizontalZoom(mz1, mz2);
            double rt = ServerSession.GetMs2Rt(_viewerSettings.SelectedFileIndex, _viewerSettings.Positive, x);
            HeatMapViewerMs.SetVerticalZoom(rt - 1.4, rt + 1.4);
            HeatMapViewerMs.Invalidate(true);
        }

        /// <summary>
        /// Needs the multi-map tab, because multiMapRowsButton is created in CreateMultiMapTabPage.
        /// </summary>
        public void SetMultiMapRowsButtonLabel(string s)
        {
            multiMapRowsButton.Text = s;
        }

        /// <summary>
        /// Several properties are set twice. The later values win: Name "ms1SpectrumViewer", Size
        /// 693×237, TabIndex 1.
        /// </summary>
        private void InitializeViewerControl()
        {
            // Both viewers are created here; the MS spectra tab and the isotope simulation tab
            // each host one of them.
            ms1SpectrumViewer = new Ms1SpectrumViewerOld();
            isotopeViewer = new IsotopeViewer();
            ms1SpectrumViewer.BackColor = Color.White;
            ms1SpectrumViewer.Data = null;
            ms1SpectrumViewer.Dock = DockStyle.Fill;
            ms1SpectrumViewer.FillColor = Color.White;
            ms1SpectrumViewer.LabelFont = new Font2("Arial Unicode MS", 10f);
            ms1SpectrumViewer.LineColor = Color2.Black;
            ms1SpectrumViewer.LineWidth = 0.5f;
            ms1SpectrumViewer.Location = new Point(0, 0);
            ms1SpectrumViewer.Logarithmic = false;
            ms1SpectrumViewer.MajorTickLength = 6;
            ms1SpectrumViewer.MajorTickLineWidth = 1f;
            ms1SpectrumViewer.Margin = new Padding(0);
            // MaxIntensity NaN is also the value ProvideMs1Data resets to before each new request.
            ms1SpectrumViewer.MaxIntensity = double.NaN;
            ms1SpectrumViewer.MinorTickLength = 3;
            ms1SpectrumViewer.MinorTickLineWidth = 1f;
            ms1SpectrumViewer.Name = "spectrumPlot";
            ms1SpectrumViewer.NumbersFont = new Font2("Arial", 8f);
            ms1SpectrumViewer.Size = new Size(570, 600);
            ms1SpectrumViewer.TabIndex = 9;
            ms1SpectrumViewer.ViewerControl = null;
            ms1SpectrumViewer.Location = new Point(0, 0);
            ms1SpectrumViewer.Margin = new Padding(0);
            ms1SpectrumViewer.Name = "ms1SpectrumViewer";
            ms1SpectrumViewer.Size = new Size(693, 237);
            ms1SpectrumViewer.TabIndex = 1;
            ms1SpectrumViewer.ViewerControl = null;
            ms1SpectrumViewer.XLabel = "m/z";
            ms1SpectrumViewer.YLabel = "Intensity";
            isotopeViewer.BackColor = Color.White;
            isotopeViewer.Dock = DockStyle.Fill;
            isotopeViewer.FillColor = Color.White;
            isotopeViewer.LabelFont = new Font2("Arial Unicode MS", 10f);
            isotopeViewer.LineColor = Color2.Black;
            isotopeViewer.LineWidth = 0.5f;
            isotopeViewer.Location = new Point(0, 0);
            isotopeViewer.Logarithmic = false;
            isotopeViewer.MajorTickLength = 6;
            isotopeViewer.MajorTickLineWidth = 1f;
            isotopeViewer.Margin = new Padding(0);
            isotopeViewer.MaxIntensity = double.NaN;
            isotopeViewer.MinorTickLength = 3;
            isotopeViewer.MinorTickLineWidth = 1f;
            isotopeViewer.Name = "spectrumPlot";
            isotopeViewer.NumbersFont = new Font2("Arial", 8f);
            isotopeViewer.Size = new Size(570, 600);
            isotopeViewer.TabIndex = 9;
            isotopeViewer.Location = new Point(0, 0);
            isotopeViewer.Margin = new Padding(0);
            isotopeViewer.Name = "ms1SpectrumViewer";
            isotopeViewer.Size = new Size(693, 237);
            isotopeViewer.TabIndex = 1;
            isotopeViewer.ViewerControl = null;
            isotopeViewer.XLabel = "m/z";
            isotopeViewer.YLabel = "Intensity";
            // The chromatogram and RT-alignment viewers take the shared settings and data in their
            // constructors, so they read the selected file without further wiring.
            chromatogramViewer = new ChromatogramControl(_viewerSettings, _viewerData)
            {
                BackColor = Color.White,
                FillColor = Color.White,
                LabelFont = new Font2("Arial Unicode MS", 10f),
                LineColor = Color2.Black,
                LineWidth = 0.5,
                Logarithmic = false,
                MajorTickLength = 6,
                MajorTickLineWidth = 0.5,
                MaxIntensity = double.NaN,
                MinorTickLength = 3,
                MinorTickLineWidth = 0.5,
                NumbersFont = new Font2("Arial", 8f),
                Values = null,
                Dock = DockStyle.Fill,
                Location = new Point(0, 0),
                Margin = new Padding(0),
                Name = "chromatogramViewer",
                ShowMassTraces = false,
                Size = new Size(693, 237),
                TabIndex = 0,
                XLabel = "Retention time",
                YLabel = "Intensity"
            };
            rtAlignmentViewer = new RtAlignmentViewer(_viewerSettings, _viewerData)
            {
                BackColor = Color.White,
                Dock = DockStyle.Fill,
                FillColor = Color.White,
                LabelFont = new Font2("Arial Unicode MS", 10f),
                LineColor = Color2.Black,
                LineWidth = 0.5,
                Logarithmic = false,
                MajorTickLength = 6,
                MajorTickLineWidth = 0.5,
                MaxIntensity = double.NaN,
                MinorTickLength = 3,
                MinorTickLineWidth = 0.5,
                NumbersFont = new Font2("Arial", 8f),
                Values = null,
                Location = new Point(0, 0),
                Margin = new Padding(0),
                Name = "rtAlignmentViewer",
                ShowMassTraces = false,
                Size = new Size(693, 237),
                TabIndex = 0,
                XLabel = "Time",
                YLabel = "Intensity"
            };
            // The multi-map gets its own new MultiMapSettings in addition to the shared settings
            // and data.
            multiMapViewer = new MultiMapViewer(_viewerSettings, _viewerData, new MultiMapSettings())
            {
                Dock = DockStyle.Fill,
                Location = new Point(0, 0),
                Name = "multiMapViewer",
                Size = new Size(693, 237),
                TabIndex = 0
            };

            // Tabs appear in the order they are added here. EnsureMs2TabVisible selects by index
            // and depends on this order.
            Ms1SpectrumTabPage ms1Viewer = new Ms1SpectrumTabPage(_viewerSettings);
            // _ms1SpectrumContainer keeps the container of the first tab page added below.
            _ms1SpectrumContainer = ms1Viewer.Ms1SpectrumContainer;
            leftTabControl.Controls.Add(ms1Viewer);
            leftTabControl.Controls.Add(CreateMs1SpectrumViewerTabPage());
            leftTabControl.Controls.Add(CreateMs2SpectrumViewerTabPage());
            leftTabControl.Controls.Add(CreateChromatogramViewerTabPage());
            leftTabControl.Controls.Add(CreateMultiMapTabPage());
            isotopeSimulationTab = CreateIsotopeSimulationTabPage();
            massCalibrationTab = CreateMassCalibrationTabPage();
            rtAlignmentTab = CreateRtAlignmentTabPage();
            // The isotope, calibration and RT alignment tabs are always created, but they are
            // shown only with library DIA. Only in that case is the MS/MS map presenter created.
            if (DorleRaConstants.hasLibraryDia)
            {
                leftTabControl.Controls.Add(isotopeSimulationTab);
                leftTabControl.Controls.Add(massCalibrationTab);
                leftTabControl.Controls.Add(rtAlignmentTab);
                // The MS/MS map view and presenter are linked both ways: the presenter receives
                // the view, and the view's Tag holds the presenter.
                msmsMapTab = new MsmsHeatMapView(_viewerSettings);
                msmsMapPresenter = new MsmsHeatMapPresenter(ServerSession, msmsMapTab);
                msmsMapTab.Tag = msmsMapPresenter;
                TabPage msmsMapSideTabPage = new TabPage(Text =  Properties.Resources.ViewerControl_CreateMsmsMapTabPage_MS_MS_map);
                msmsMapSideTabPage.Controls.Add(msmsMapTab);
                leftTabControl.Controls.Add(msmsMapSideTabPage);
            }
        }

        private TabPage CreateRtAlignmentTabPage()
        {
            ToolStrip rtAlignmentToolStrip = new ToolStrip();
            rtAlignmentToolStrip.Items.Add(CreateRtAlignmentRefreshButton());
            TabPage rtAlignmentTabPage = new TabPage
            {
                Text = Properties.Resources.ViewerControl_CreateRtAlignmentTabPage_RT_alignment
            };
            // The viewer is added before its tool strip, so the strip docks on top; see the
            // ordering note on CreateChromatogramViewerTabPage.
            rtAlignmentTabPage.Controls.Add(rtAlignmentViewer);
            rtAlignmentTabPage.Controls.Add(rtAlignmentToolStrip);
            return rtAlignmentTabPage;
        }

        private static TabPage CreateMassCalibrationTabPage()
        {
            ToolStrip massCalibrationToolStrip = new ToolStrip();
            TabPage massCalibrationTabPage = new TabPage
            {
                Text = Properties.Resources.ViewerControl_CreateMassCalibrationTabPage_Mass_calibration
            };
            massCalibrationTabPage.Controls.Add(new TableLayoutPanel());
            massCalibrationTabPage.Controls.Add(massCalibrationToolStrip);

            return massCalibrationTabPage;
        }

        /// <summary>
        /// Defaults are H13C6O6, resolution 300000 and charge +1. An invalid formula makes the
        /// Molecule constructor throw, which is reported and ends the click. An empty resolution or
        /// charge is restored to its default before parsing. An empty charge field shows "+1" but
        /// parses "1".
        /// </summary>
        private TabPage CreateIsotopeSimulationTabPage()
        {
            ToolStripTextBox elementalFormulaTextBox = new ToolStripTextBox
            {
                Width = 120,
                Height = 22,
                ToolTipText = Properties.Resources.ViewerControl_CreateIsotopeSimulationTabPage_Composition,
                Text = "H13C6O6"
            };
            ToolStripTextBox resolutionTextBox = new ToolStripTextBox
            {
                Width = 120,
                Height = 22,
                ToolTipText = Properties.Resources.ViewerControl_CreateIsotopeSimulationTabPage_Resolution,
                Text = "300000"
            };
            ToolStripTextBox chargeTextBox = new ToolStripTextBox
            {
                Width = 98,
                Height = 22,
                ToolTipText = Properties.Resources.ViewerControl_CreateIsotopeSimulationTabPage_Charge,
                Text = "+1"
            };
            ToolStripButton isotopeSimulatorGoButton = new ToolStripButton
            {
                Width = 22,
                Height = 22,
                Image = Properties.Resources.goButton,
                ToolTipText = Properties.Resources.ViewerControl_CreateMs1SpectrumViewerTabPage_Go
            };
            isotopeSimulatorGoButton.Click += (sender, args) =>
            {
                // Checks run in the order formula, resolution, charge, and the first failure shows
                // a message and ends the click.
                string formula = elementalFormulaTextBox.Text;
                if(string.IsNullOrEmpty(formula))
                {
                    MessageBox.Show(Properties.Resources.ViewerControl_CreateIsotopeSimulationTabPage_Please_specify_an_elemental_composition_);
                    return;
                }
                Molecule mol;
                try
                {
                    mol = new Molecule(formula);
                }
                catch
                   (Exception)
                {
                    MessageBox.Show(formula + Properties.Resources.ViewerControl_CreateIsotopeSimulationTabPage__is_not_a_valid_composition_);
                    return;
                }
                string resolutionString = resolutionTextBox.Text;
                if (string.IsNullOrEmpty(resolutionString))
                {
                    resolutionTextBox.Text = "300000";
                    resolutionString = "300000";
                }
                double resolution;
                if (!Parser.TryDouble(resolutionString, out resolution))
                {
                    MessageBox.Show(resolutionString + Properties.Resources.ViewerControl_CreateIsotopeSimulationTabPage__is_not_a_valid_resolution_);
                    return;
                }

                string chargeString = chargeTextBox.Text;
                if (string.IsNullOrEmpty(chargeString))
                {
                    chargeTextBox.Text = "+1";
                    chargeString = "1";
                }
                int charge;
                if (!Parser.TryInt(chargeString, out charge))
                {
                    MessageBox.Show(chargeString + Properties.Resources.ViewerControl_CreateIsotopeSimulationTabPage__is_not_a_valid_charge_);
                    return;
                }
                // The isotope viewer gets molecule, resolution and charge together, only after all
                // three checks have passed.
                isotopeViewer.SetData(mol, resolution, charge);

            };
            ToolStripButton isotopeSimulatorLogButton = new ToolStripButton
            {
                Width = 22,
                Height = 22,
                CheckOnClick = true,
                Image = Properties.Resources.logButton,
                ToolTipText = Properties.Resources.ViewerControl_CreateMs1SpectrumViewerTabPage_Log
            };
            // With CheckOnClick, Checked flips before Click fires, so the handler reads the new
            // state.
            isotopeSimulatorLogButton.Click += (sender, args) =>
            {
                isotopeViewer.Logarithmic = isotopeSimulatorLogButton.Checked;
            };
            ToolStripButton isotopeShowRegionMapButton = new ToolStripButton
            {
                Width = 22,
                Height = 22,
                Image = Properties.Resources.dataTypeDownButton_Image,
                ToolTipText = Properties.Resources.ViewerControl_CreateIsotopeSimulationTabPage_Show_in_map
            };
            isotopeShowRegionMapButton.Click += (sender, args) => ShowIsotopeRegionInMap();
            ToolStripButton isotopeSimulatorGraphicsButton = new ToolStripButton
            {
                Width = 22,
                Height = 22,
                Image =  Properties.Resources.pdf_icon_small,
                ToolTipText = Properties.Resources.ViewerControl_CreateChromatogramViewerTabPage_Export_graphics
            };
            isotopeSimulatorGraphicsButton.Click += (sender, args) => ExportGraphics.ExportGraphic(isotopeViewer);
            ToolStripButton isotopeOptionsButton = new ToolStripButton
            {
                Width = 22,
                Height = 22,
                Image = Properties.Resources.propertiesButton_Image,
                ToolTipText = Properties.Resources.ViewerControl_CreateIsotopeSimulationTabPage_Properties
            };
            isotopeOptionsButton.Click += (sender, args) => isotopeViewer.PropertiesButtonClick();

            ToolStrip isotopeSimulatorToolStrip = new ToolStrip();
            isotopeSimulatorToolStrip.Items.Add(elementalFormulaTextBox);
            isotopeSimulatorToolStrip.Items.Add(resolutionTextBox);
            isotopeSimulatorToolStrip.Items.Add(chargeTextBox);
            isotopeSimulatorToolStrip.Items.Add(isotopeSimulatorGoButton);
            isotopeSimulatorToolStrip.Items.Add(isotopeSimulatorLogButton);
            isotopeSimulatorToolStrip.Items.Add(isotopeShowRegionMapButton);
            isotopeSimulatorToolStrip.Items.Add(isotopeSimulatorGraphicsButton);
            isotopeSimulatorToolStrip.Items.Add(isotopeOptionsButton);
            
            TabPage isotopeSimulationTabPage1 = new TabPage
            {
                Text = Properties.Resources.ViewerControl_CreateIsotopeSimulationTabPage_Isotope_simulation
            };
            isotopeSimulationTabPage1.Controls.Add(isotopeViewer);
            isotopeSimulationTabPage1.Controls.Add(isotopeSimulatorToolStrip);
            return isotopeSimulationTabPage1;
        }


        private TabPage CreateMultiMapTabPage()
        {
            // The rows, width and height buttons and the data menu are kept in fields so other
            // members can reach them after the tab is built.
            multiMapRowsButton = CreateRowsButton();
            multiMapWidthButon = CreateWidthButton();
            multiMapHeightButon = CreateHeightButton();
            multiMapVisibleDataButton = CreateMultiMapVisibleDataButton();
            ToolStrip multimapToolStrip = new ToolStrip();
            multimapToolStrip.Items.Add(CreateMultiMapRefreshButton());
            multimapToolStrip.Items.Add(CreateFitHeightButton());
            multimapToolStrip.Items.Add(CreateSelectFilesButton());
            multimapToolStrip.Items.Add(CreateZoomInButton());
            multimapToolStrip.Items.Add(CreateFitWidthButton());
            multimapToolStrip.Items.Add(CreateSaveImageButton());
            multimapToolStrip.Items.Add(CreateZoomOutButton());
            multimapToolStrip.Items.Add(CreateFitAllButton());
            multimapToolStrip.Items.Add(CreateLineWidthMultiButton());
            multimapToolStrip.Items.Add(multiMapRowsButton);
            multimapToolStrip.Items.Add(multiMapWidthButon);
            multimapToolStrip.Items.Add(multiMapHeightButon);
            multimapToolStrip.Items.Add(multiMapVisibleDataButton);
            TabPage tabPage = new TabPage
            {
                Text = Properties.Resources.ViewerControl_CreateMultiMapTabPage_Multi_map
            };
            tabPage.Controls.Add(multiMapViewer);
            tabPage.Controls.Add(multimapToolStrip);
            return tabPage;
        }

        /// <summary>
        /// Refresh and export do nothing while no 3D renderer is set.
        /// </summary>
        private TabPage Create3DViewerTabPage(ThreeDViewer threeDViewer)
        {
            // The data button is stored in a field; the viewer comes from the caller, while
            // refresh and export go through threeDControl.
            threeDVisibleDataButton = Create3DVisibleDataButton();
            ToolStripButton refreshButton = new ToolStripButton
            {
                Width = 22,
                Height = 22,
                Image = Properties.Resources.refreshButton,
                ToolTipText = Properties.Resources.ViewerControl_CreateChromatogramRefreshButton_Refresh
            };
            refreshButton.Click += (sender, args) =>
            {
                threeDControl?.RefreshMe();
            };
            ToolStripButton exportImageButton = new ToolStripButton
            {
                Width = 22,
                Height = 22,
                Image = Properties.Resources.pdf_icon_small,
                ToolTipText = Properties.Resources.ViewerControl_CreateChromatogramViewerTabPage_Export_graphics
            };
            exportImageButton.Click += (sender, args) =>
            {
                threeDControl?.SaveImage();
            };

            ToolStrip threeDToolStrip = new ToolStrip();
            threeDToolStrip.Items.Add(refreshButton);
            threeDToolStrip.Items.Add(exportImageButton);
            threeDToolStrip.Items.Add(threeDVisibleDataButton);

            TabPage result = new TabPage
            {
                Text = Properties.Resources.ViewerControl_Create3DViewerTabPage__3D
            };
            threeDViewer.Dock = DockStyle.Fill;
            threeDViewer.Margin = new Padding(0);
            result.Controls.Add(threeDViewer);
            result.Controls.Add(threeDToolStrip);
            return result;
        }

        /// <summary>
        /// The Fill-docked viewer is added before the top-docked tool strip. WinForms docks the
        /// last-added control first, so the strip takes the top edge and the viewer fills the rest.
        /// Reversing the order puts the viewer under the strip.
        /// </summary>
        private TabPage CreateChromatogramViewerTabPage()
        {
            // The field keeps the chromatogram data menu reachable after the tab is built.
            chromatogramVisibleDataButton = CreateChromatogramVisibleDataButton();
            ToolStripButton exportImageButton = new ToolStripButton
            {
                Width = 22,
                Height = 22,
                Image = Properties.Resources.pdf_icon_small,
                ToolTipText = Properties.Resources.ViewerControl_CreateChromatogramViewerTabPage_Export_graphics
            };
            exportImageButton.Click += (sender, args) => chromatogramViewer.SaveAs();
            ToolStrip chromatogramToolStrip = new ToolStrip();
            chromatogramToolStrip.Items.Add(CreateChromatogramRefreshButton());
            chromatogramToolStrip.Items.Add(chromatogramVisibleDataButton);
            chromatogramToolStrip.Items.Add(CreateChromatogramDisplayTypeButton());
            chromatogramToolStrip.Items.Add(exportImageButton);

            TabPage result = new TabPage
            {
                Text = Properties.Resources.ViewerControl_CreateChromatogramViewerTabPage_Chromatogram
            };
            result.Controls.Add(chromatogramViewer);
            result.Controls.Add(chromatogramToolStrip);
            return result;
        }

        private TabPage CreateMs2SpectrumViewerTabPage()
        {
            TabPage result = new TabPage
            {
                Text =  Properties.Resources.ViewerControl_CreateMs2SpectrumViewerTabPage_MS_MS_spectra
            };
            // The client's MS/MS viewer is added with whatever docking it already has.
            result.Controls.Add(Ms2SpectrumViewer);
            return result;
        }

        private TabPage CreateMs1SpectrumViewerTabPage()
        {
            // Two strips: navigation, zoom, properties, map and export buttons go on
            // ms1SpectrumToolStrip; log scale, fixed axis and scan number go on
            // ms1SpectrumToolStrip2.
            ToolStrip ms1SpectrumToolStrip = new ToolStrip();
            ToolStripButton moveLeftButton = new ToolStripButton
            {

                Width = 22,
                Height = 22,
                Image = Properties.Resources.moveLeftButton,
                ToolTipText = Properties.Resources.ViewerControl_CreateMs1SpectrumViewerTabPage_Move_left
            };
            moveLeftButton.Click += (sender, args) => ms1SpectrumViewer.MoveLeft();
            ms1SpectrumToolStrip.Items.Add(moveLeftButton);
            ToolStripButton moveRightButton = new ToolStripButton
            {

                Width = 22,
                Height = 22,
                Image = Properties.Resources.moveRightButton,
                ToolTipText = Properties.Resources.ViewerControl_CreateMs1SpectrumViewerTabPage_Move_right
            };
            moveRightButton.Click += (sender, args) => ms1SpectrumViewer.MoveRight();
            ms1SpectrumToolStrip.Items.Add(moveRightButton);
            ToolStripButton zoomInButton = new ToolStripButton
            {

                Width = 22,
                Height = 22,
                Image = Properties.Resources.zoomInButton,
                ToolTipText = Properties.Resources.ViewerControl_CreateMs1SpectrumViewerTabPage_Zoom_in
            };
            zoomInButton.Click += (sender, args) => ms1SpectrumViewer.ZoomIn();
            ms1SpectrumToolStrip.Items.Add(zoomInButton);
            ToolStripButton zoomOutButton = new ToolStripButton
            {

                Width = 22,
                Height = 22,
                Image = Properties.Resources.zoomOutButton,
                ToolTipText = Properties.Resources.ViewerControl_CreateMs1SpectrumViewerTabPage_Zoom_out
            };
            zoomOutButton.Click += (sender, args) => ms1SpectrumViewer.ZoomOut();
            ms1SpectrumToolStrip.Items.Add(zoomOutButton);
            ToolStripButton fullRangeButton = new ToolStripButton
            {

                Width = 22,
                Height = 22,
                Image = Properties.Resources.fullRangesButton,
                ToolTipText = Properties.Resources.ViewerControl_CreateMs1SpectrumViewerTabPage_Full_ranges
            };
            fullRangeButton.Click += (sender, args) => ms1SpectrumViewer.FullRange();
            ms1SpectrumToolStrip.Items.Add(fullRangeButton);
            ToolStripButton goToFirstSpectrumButton = new ToolStripButton
            {

                Width = 22,
                Height = 22,
                Image = Properties.Resources.firstButton,
                ToolTipText = Properties.Resources.ViewerControl_CreateMs1SpectrumViewerTabPage_First
            };
            goToFirstSpectrumButton.Click += (sender, args) => ms1SpectrumViewer.GoToFirstScan();
            ms1SpectrumToolStrip.Items.Add(goToFirstSpectrumButton);
            ToolStripButton goToPreviousSpectrumButton = new ToolStripButton
            {

                Width = 22,
                Height = 22,
                Image = Properties.Resources.previousButton,
                ToolTipText = Properties.Resources.ViewerControl_CreateMs1SpectrumViewerTabPage_Previous
            };
            goToPreviousSpectrumButton.Click += (sender, args) => ms1SpectrumViewer.GoToPreviousScan();
            ms1SpectrumToolStrip.Items.Add(goToPreviousSpectrumButton);
            ToolStripButton goToNextSpectrumButton = new ToolStripButton
            {

                Width = 22,
                Height = 22,
                Image = Properties.Resources.nextButton,
                ToolTipText = Properties.Resources.ViewerControl_CreateMs1SpectrumViewerTabPage_Next
            };
            goToNextSpectrumButton.Click += (sender, args) => ms1SpectrumViewer.GoToNextScan();
            ms1SpectrumToolStrip.Items.Add(goToNextSpectrumButton);
            ToolStripButton goToLastSpectrumButton = new ToolStripButton
            {

                Width = 22,
                Height = 22,
                Image = Properties.Resources.lastButton,
                ToolTipText = Properties.Resources.ViewerControl_CreateMs1SpectrumViewerTabPage_Last
            };
            goToLastSpectrumButton.Click += (sender, args) => ms1SpectrumViewer.GoToLastScan();
            ms1SpectrumToolStrip.Items.Add(goToLastSpectrumButton);
            ToolStripButton optionsButton = new ToolStripButton
            {

                Width = 22,
                Height = 22,
                Image = Properties.Resources.propertiesButton_Image,
                ToolTipText = Properties.Resources.ViewerControl_CreateIsotopeSimulationTabPage_Properties
            };
            optionsButton.Click += (sender, args) => ms1SpectrumViewer.PropertiesButtonClick();
            ms1SpectrumToolStrip.Items.Add(optionsButton);
            ToolStripButton showRegionMapButton = new ToolStripButton
            {

                Width = 22,
                Height = 22,
                Image = Properties.Resources.dataTypeDownButton_Image,
                ToolTipText = Properties.Resources.ViewerControl_CreateIsotopeSimulationTabPage_Show_in_map
            };
            showRegionMapButton.Click += (sender, args) => ShowMs1RegionInMap();
            ms1SpectrumToolStrip.Items.Add(showRegionMapButton);
            ToolStripButton graphicsButton = new ToolStripButton
            {

                Width = 22,
                Height = 22,
                Image = Properties.Resources.pdf_icon_small,
                ToolTipText = Properties.Resources.ViewerControl_CreateChromatogramViewerTabPage_Export_graphics
            };
            graphicsButton.Click += (sender, args) => ms1SpectrumViewer.SaveAs();
            ms1SpectrumToolStrip.Items.Add(graphicsButton);

            ToolStrip ms1SpectrumToolStrip2 = new ToolStrip();
            ToolStripButton logButton = new ToolStripButton
            {

                Width = 22,
                Height = 22,
                CheckOnClick = true,
                Image = Properties.Resources.logButton,
                ToolTipText = Properties.Resources.ViewerControl_CreateMs1SpectrumViewerTabPage_Log
            };
            logButton.Click += (sender, args) =>
            {
                ms1SpectrumViewer.Logarithmic = logButton.Checked;
            };
            ms1SpectrumToolStrip2.Items.Add(logButton);
            // FixedScale is set to the inverse of the check state, but only on click; the viewer's
            // own default holds until the first click.
            ToolStripButton dynamicScaleButton = new ToolStripButton
            {

                Width = 22,
                Height = 22,
                CheckOnClick = true,
                Image = Properties.Resources.logButton,
                ToolTipText = Properties.Resources.ViewerControl_CreateMs1SpectrumViewerTabPage_Fixed_y_axis,
                Checked = true
            };
            dynamicScaleButton.Click += (sender, args) =>
            {
                ms1SpectrumViewer.FixedScale = !dynamicScaleButton.Checked;
            };
            ms1SpectrumToolStrip2.Items.Add(dynamicScaleButton);
            // Kept in a field so UpdateMsScanNumber and GetScanNumberFromControl can reach it.
            ms1SpectrumNumberTextBox = new ToolStripTextBox
            {

                Width = 98,
                Height = 22,
                ToolTipText = Properties.Resources.ViewerControl_CreateMs1SpectrumViewerTabPage_Scan_number,
                Text = ""
            };
            ToolStripButton goButton = new ToolStripButton
            {

                Width = 22,
                Height = 22,
                Image = Properties.Resources.goButton,
                ToolTipText = Properties.Resources.ViewerControl_CreateMs1SpectrumViewerTabPage_Go
            };
            goButton.Click += (sender, args) => SelectMs1FromInput();
            ms1SpectrumToolStrip2.Items.Add(ms1SpectrumNumberTextBox);
            ms1SpectrumToolStrip2.Items.Add(goButton);
            TabPage ms1SpectrumTabPage = new TabPage
            {
                Text = Properties.Resources.ViewerControl_CreateMs1SpectrumViewerTabPage_MS_spectra,
                Enabled = true
            };
            // Both strips dock to the top. The strip added last, with navigation and zoom, ends up
            // topmost. The log and scan-number strip sits below it, and the viewer fills the
            // remainder.
            ms1SpectrumTabPage.Controls.Add(ms1SpectrumViewer);
            ms1SpectrumTabPage.Controls.Add(ms1SpectrumToolStrip2);
            ms1SpectrumTabPage.Controls.Add(ms1SpectrumToolStrip);
            return ms1SpectrumTabPage;
        }

        /// <summary>
        /// Iresolution 0 is low and 1 is high resolution. Choosing the current setting does
        /// nothing. Any change reloads data and images of both maps. The button starts hidden.
        /// </summary>
        private ToolStripSplitButton CreateMultiResolutionButton()
        {
            ToolStripSplitButton result = new ToolStripSplitButton
            {
                Height = 22,
                Image = Properties.Resources.Letter_L_icon,
                ToolTipText = Properties.Resources.ViewerControl_CreateIsotopeSimulationTabPage_Resolution
            };
            ToolStripMenuItem lowResMenuItem = new ToolStripMenuItem
            {
                Text = Properties.Resources.ViewerControl_CreateMultiResolutionButton_Low_res,
                Image = Properties.Resources.Letter_L_icon,
                Checked = true
            };
            ToolStripMenuItem hiResMenuItem = new ToolStripMenuItem
            {
                Text = Properties.Resources.ViewerControl_CreateMultiResolutionButton_High_res,
                Image = Properties.Resources.Letter_H_icon
            };
            // Both items use the null-forgiving operator on the MS/MS map and its strip, so
            // switching resolution needs that map to exist.
            lowResMenuItem.Click += (sender, args) =>
            {
                if (_viewerSettings.Iresolution != 0)
                {
                    result.Image = Properties.Resources.Letter_L_icon;
                    _viewerSettings.Iresolution = 0;
                    lowResMenuItem.Checked = true;
                    hiResMenuItem.Checked = false;
                    HeatMapMs!.InvalidateData(true);
                    HeatMapMs.InvalidateImage();
                    HeatMapMs.Invalidate();
                    HeatMapMsms!.InvalidateData(true);
                    HeatMapMsms.InvalidateImage();
                    HeatMapMsms.Invalidate();
                    HeatMapViewerMs!.MassInfoStrip.InvalidateData();
                    HeatMapViewerMs.MassInfoStrip.Invalidate();
                    HeatMapViewerMsms!.MassInfoStrip.InvalidateData();
                    HeatMapViewerMsms.MassInfoStrip.Invalidate();
                }
            };
            hiResMenuItem.Click += (sender, args) =>
            {
                if (_viewerSettings.Iresolution != 1)
                {
                    result.Image = Properties.Resources.Letter_H_icon;
                    _viewerSettings.Iresolution = 1;
                    lowResMenuItem.Checked = false;
                    hiResMenuItem.Checked = true;
                    HeatMapMs!.InvalidateData(true);
                    HeatMapMs.InvalidateImage();
                    HeatMapMs.Invalidate();
                    HeatMapMsms!.InvalidateData(true);
                    HeatMapMsms.InvalidateImage();
                    HeatMapMsms.Invalidate();
                    HeatMapViewerMs!.MassInfoStrip.InvalidateData();
                    HeatMapViewerMs.MassInfoStrip.Invalidate();
                    HeatMapViewerMsms!.MassInfoStrip.InvalidateData();
                    HeatMapViewerMsms.MassInfoStrip.Invalidate();
                }
            };
            result.DropDownItems.Add(lowResMenuItem);
            result.DropDownItems.Add(hiResMenuItem);
            result.Visible = false;
            return result;
        }


        /// <summary>
        /// Switching polarity reloads both maps and their mass strips. Choosing the active polarity
        /// does nothing.
        /// </summary>
        private ToolStripSplitButton CreatePolarityButton()
        {
            // Unlike the resolution menu, the MS/MS calls here use ?., so polarity can switch
            // without an MS/MS map.
            ToolStripSplitButton polarityButton = new ToolStripSplitButton()
            {
                Height = 22,
                Image = Properties.Resources.addButton,
                ToolTipText = Properties.Resources.ViewerControl_CreatePolarityButton_Polarity
            };
            ToolStripMenuItem plusMenuItem = new ToolStripMenuItem()
            {
                Text = Properties.Resources.ViewerControl_CreatePolarityButton_Positive,
                Image = Properties.Resources.addButton,
                Checked = true
            };
            ToolStripMenuItem minusMenuItem = new ToolStripMenuItem()
            {
                Text = Properties.Resources.ViewerControl_CreatePolarityButton_Negative,
                Image = Properties.Resources.removeButton
            };
            plusMenuItem.Click += (sender, args) =>
            {
                if (!_viewerSettings.Positive)
                {
                    polarityButton.Image = Properties.Resources.addButton;
                    _viewerSettings.Positive = true;
                    plusMenuItem.Checked = true;
                    minusMenuItem.Checked = false;
                    HeatMapMs!.InvalidateData(true);
                    HeatMapMs.InvalidateImage();
                    HeatMapMs.Invalidate();
                    HeatMapMsms?.InvalidateData(true);
                    HeatMapMsms?.InvalidateImage();
                    HeatMapMsms?.Invalidate();
                    HeatMapViewerMs!.MassInfoStrip.InvalidateData();
                    HeatMapViewerMs.MassInfoStrip.Invalidate();
                    HeatMapViewerMsms?.MassInfoStrip.InvalidateData();
                    HeatMapViewerMsms?.MassInfoStrip.Invalidate();
                }
            };
            minusMenuItem.Click += (sender, args) =>
            {
                if (_viewerSettings.Positive)
                {
                    polarityButton.Image = Properties.Resources.removeButton;
                    _viewerSettings.Positive = false;
                    plusMenuItem.Checked = false;
                    minusMenuItem.Checked = true;
                    HeatMapMs!.InvalidateData(true);
                    HeatMapMs.InvalidateImage();
                    HeatMapMs.Invalidate();
                    HeatMapMsms?.InvalidateData(true);
                    HeatMapMsms?.InvalidateImage();
                    HeatMapMsms?.Invalidate();
                    HeatMapViewerMs!.MassInfoStrip.InvalidateData();
                    HeatMapViewerMs.MassInfoStrip.Invalidate();
                    HeatMapViewerMsms?.MassInfoStrip.InvalidateData();
                    HeatMapViewerMsms?.MassInfoStrip.Invalidate();
                }
            };
            polarityButton.DropDownItems.Add(plusMenuItem);
            polarityButton.DropDownItems.Add(minusMenuItem);
            return polarityButton;
        }

        /// <summary>
        /// visibleData picks which centroid flag the menu changes. A change reloads both maps and
        /// drops cached data in the MS1 and isotope viewers.
        /// </summary>
        private ToolStripSplitButton CreateSpecTypeButton(VisibleData visibleData)
        {
            ToolStripSplitButton specTypeButton = new ToolStripSplitButton
            {
                Height = 22,
                Image = Properties.Resources.profileButton,
                ToolTipText = Properties.Resources.ViewerControl_CreateSpecTypeButton_Type_of_spectra
            };
            ToolStripMenuItem profileMenuItem = new ToolStripMenuItem
            {
                Text = Properties.Resources.ViewerControl_CreateSpecTypeButton_Profile,
                Image = Properties.Resources.profileButton,
                Checked = true
            };
            ToolStripMenuItem centroidMenuItem = new ToolStripMenuItem
            {
                Text = Properties.Resources.ViewerControl_CreateSpecTypeButton_Centroid,
                Image = Properties.Resources.centroidButton
            };
            profileMenuItem.Click += (sender, args) =>
            {
                // The menu compares against the settings, not its own check marks, so it acts only
                // when the stored flag differs from the clicked choice.
                if (_viewerSettings.ReadCentroids(visibleData))
                {
                    specTypeButton.Image = Properties.Resources.profileButton;
                    SetReadCentroids(false, visibleData);
                    profileMenuItem.Checked = true;
                    centroidMenuItem.Checked = false;
                    HeatMapMs!.InvalidateData(true);
                    HeatMapMs.InvalidateImage();
                    HeatMapMs.Invalidate();
                    HeatMapMsms!.InvalidateData(true);
                    HeatMapMsms.InvalidateImage();
                    HeatMapMsms.Invalidate();
                    ms1SpectrumViewer.InvalidateData();
                    ms1SpectrumViewer.Invalidate(true);
                    isotopeViewer.InvalidateData();
                    isotopeViewer.Invalidate(true);
                }
            };
            centroidMenuItem.Click += (sender, args) =>
            {
                if (!_viewerSettings.ReadCentroids(visibleData))
                {
                    specTypeButton.Image = Properties.Resources.centroidButton;
                    SetReadCentroids(true, visibleData);
                    profileMenuItem.Checked = false;
                    centroidMenuItem.Checked = true;
                    HeatMapMs!.InvalidateData(true);
                    HeatMapMs.InvalidateImage();
                    HeatMapMs.Invalidate();
                    HeatMapMsms!.InvalidateData(true);
                    HeatMapMsms.InvalidateImage();
                    HeatMapMsms.Invalidate();
                    ms1SpectrumViewer.InvalidateData();
                    ms1SpectrumViewer.Invalidate(true);
                    isotopeViewer.InvalidateData();
                    isotopeViewer.Invalidate(true);
                }
            };
            specTypeButton.DropDownItems.Add(profileMenuItem);
            specTypeButton.DropDownItems.Add(centroidMenuItem);
            return specTypeButton;
        }

        /// <summary>
        /// Any value other than Ms sets the MS/MS flag.
        /// </summary>
        private void SetReadCentroids(bool val, VisibleData visibleData)
        {
            if (visibleData == VisibleData.Ms)
                ReadCentroidsMs = val;
            else
                ReadCentroidsMsms = val;

        }

        /// <summary>
        /// The MS/MS button starts disabled. Recalibrated times and masses each reload the MS map's
        /// data, not just its image.
        /// </summary>
        private void FillMapButtons()
        {
            ToolStripButton fileListButton = new ToolStripButton
            {
                Width = 22,
                Height = 22,
                Image = Properties.Resources.filesButton,
                ToolTipText = Properties.Resources.ViewerControl_FillMapButtons_File_list
            };
            fileListButton.Click += (sender, args) =>
            {
                _FileListForm.Visible = true;
            };
            heatMapMsToolStrip1!.Items.Add(fileListButton);

            heatMapMsToolStrip1.Items.Add(CreatePolarityButton());
            heatMapMsToolStrip1.Items.Add(CreateSpecTypeButton(VisibleData.Ms));
            ToolStripButton msMsButton = new ToolStripButton
            {
                Width = 22,
                Height = 22,
                Image = Properties.Resources.msmsButton_Image,
                ToolTipText = Properties.Resources.ViewerControl_CreateMultiMapVisibleDataButton_MS_MS,
                Enabled = false
            };
            // Its click only redraws the MS map image, through MsmsButtonClick.
            msMsButton.Click += MsmsButtonClick;
            heatMapMsToolStrip1.Items.Add(msMsButton);
            ToolStripButton showOnlySelectedMsMsButton = new ToolStripButton
            {
                Width = 22,
                Height = 22,
                CheckOnClick = true,
                Image = Properties.Resources.showOnlySelectedMs2Button_Image,
                ToolTipText = Properties.Resources.ViewerControl_FillMapButtons_Show_only_selected_MS_MS,
                Checked = true
            };
            // The MS map redraws its image because what it shows depends on the MS/MS selection
            // filter.
            showOnlySelectedMsMsButton.Click += (sender, args) =>
            {
                // The flag is stored in the server session before the redraw, so the new image
                // already uses it.
                ServerSession.ShowOnlySelectedMsms = showOnlySelectedMsMsButton.Checked;
                HeatMapMs!.InvalidateImage();
                HeatMapMs.Invalidate();
            };
            heatMapMsToolStrip1.Items.Add(showOnlySelectedMsMsButton);
            multiResolutionButton = CreateMultiResolutionButton();
            heatMapMsToolStrip1.Items.Add(multiResolutionButton);
            heatMapMsToolStrip1.Items.Add(CreateShowPeaksButton());
            heatMapMsToolStrip1.Items.Add(CreateColorPeaksButton());
            recalTimesButton1 = new ToolStripButton
            {
                Width = 22,
                Height = 22,
                CheckOnClick = true,
                Image = Properties.Resources.recalibratedTimesButton,
                ToolTipText = Properties.Resources.ViewerControl_FillMapButtons_Recalibrated_times
            };
            recalTimesButton1.Click += (sender, args) =>
            {
                // The flag goes into the shared settings before the data is invalidated, so the
                // reload reads recalibrated times.
                _viewerSettings.RecalTimes = recalTimesButton1.Checked;
                HeatMapMs!.InvalidateData(true);
                HeatMapMs.InvalidateImage();
                HeatMapMs.Invalidate();
            };
            heatMapMsToolStrip1.Items.Add(recalTimesButton1);
            recalMassesButton = new ToolStripButton
            {
                Width = 22,
                Height = 22,
                CheckOnClick = true,
                Image = Properties.Resources.recalibratedMassesButton,
                ToolTipText = Properties.Resources.ViewerControl_FillMapButtons_Recalibrated_masses
            };
            recalMassesButton.Click += (sender, args) =>
            {
                _viewerSettings.RecalMasses = recalMassesButton.Checked;
                HeatMapMs!.InvalidateData(true);
                HeatMapMs.InvalidateImage();
                HeatMapMs.Invalidate();
            };
            heatMapMsToolStrip1.Items.Add(recalMassesButton);
            // Starts with empty text; SetSizeMs fills it in.
            mapSizeButtonMs = new ToolStripButton
            {
                Width = 90,
                Height = 22,
                Text = "",
                BackColor = DorleRaUtil.unselectedColor
            };
            ToolStripButton lineWidthButton = CreateLineWidthButton(VisibleData.Ms);
            heatMapMsToolStrip1.Items.Add(mapSizeButtonMs);
            heatMapMsToolStrip1.Items.Add(lineWidthButton);
        }

        private ToolStripButton CreateLineWidthButton(VisibleData visibleData)
        {
            ToolStripButton lineWidthButton = new ToolStripButton
            {
                Width = 22,
                Height = 22,
                BackColor = DorleRaUtil.unselectedColor,
                ToolTipText = Properties.Resources.ViewerControl_CreateLineWidthMultiButton_Line_width
            };
            // The first label comes from the server, so the button shows the server's current
            // width before any change.
            int lineWidth = ServerSession.GetPeakLineWidth(visibleData);
            lineWidthButton.Text = lineWidth.ToString();
            lineWidthButton.Click += (sender, args) =>
            {
                int curVal = ServerSession.GetPeakLineWidth(visibleData);
                Point p = PointToScreen(new Point(0, 0));
                // The dialog gets the current value with bounds 1 and 9. It opens 21 pixels below
                // and 1 pixel right of this control's top-left corner on screen. The server is
                // updated only when the value actually changes.
                IntQueryForm form = new IntQueryForm(curVal, 1, 9)
                {
                    Top = p.Y + 21,
                    Left = p.X + 1
                };
                if (form.ShowDialog() == DialogResult.OK)
                {
                    int val = form.Value;
                    if (val != curVal)
                    {
                        lineWidthButton.Text = val.ToString();
                        ServerSession.SetPeakLineWidth(val, visibleData);
                        // Only the map image is redrawn; the loaded data stays.
                        InvalidateHeatMap(visibleData);
                    }
                }
            };
            return lineWidthButton;
        }

        /// <summary>
        /// Same dialog as CreateLineWidthButton, but the value is kept in PeakLineWidthMulti and
        /// applied to the multi-map.
        /// </summary>
        private ToolStripButton CreateLineWidthMultiButton()
        {
            ToolStripButton lineWidthButton = new ToolStripButton
            {
                Width = 22,
                Height = 22,
                BackColor = DorleRaUtil.unselectedColor,
                ToolTipText = Properties.Resources.ViewerControl_CreateLineWidthMultiButton_Line_width
            };
            int lineWidth = PeakLineWidthMulti;
            lineWidthButton.Text = lineWidth.ToString();
            lineWidthButton.Click += (sender, args) =>
            {
                int curVal = PeakLineWidthMulti;
                Point p = PointToScreen(new Point(0, 0));
                IntQueryForm form = new IntQueryForm(curVal, 1, 9)
                {
                    Top = p.Y + 21,
                    Left = p.X + 1
                };
                if (form.ShowDialog() == DialogResult.OK)
                {
                    int val = form.Value;
                    if (val != curVal)
                    {
                        lineWidthButton.Text = val.ToString();
                        PeakLineWidthMulti = val;
                        multiMapViewer.InvalidateImages();
                        multiMapViewer.Invalidate(true);
                    }
                }
            };
            return lineWidthButton;
        }

        /// <summary>
        /// The chosen peak mode is sent for MS and MS/MS alike, and the check marks stay mutually
        /// exclusive.
        /// </summary>
        private ToolStripSplitButton CreateShowPeaksButton()
        {
            ToolStripSplitButton showPeaksButton = new ToolStripSplitButton
            {
                Width = 113,
                Height = 20,
                Text = Properties.Resources.ViewerControl_CreateShowPeaksButton_No_peaks,
                Margin = new Padding(0, 1, 1, 1),
                ToolTipText = Properties.Resources.ViewerControl_CreateShowPeaksButton_Which_peaks_to_show
            };
            ToolStripMenuItem noPeaksMenuItem = new ToolStripMenuItem
            {
                Text = Properties.Resources.ViewerControl_CreateShowPeaksButton_No_peaks,
                Checked = true
            };
            ToolStripMenuItem multipletsMenuItem = new ToolStripMenuItem
            {
                Text = Properties.Resources.ViewerControl_CreateShowPeaksButton_Multiplets
            };
            ToolStripMenuItem isopatternsMenuItem = new ToolStripMenuItem
            {
                Text = Properties.Resources.ViewerControl_CreateShowPeaksButton_Isotope_patterns
            };
            ToolStripMenuItem chargePairsMenuItem1 = new ToolStripMenuItem
            {
                Text = Properties.Resources.ViewerControl_CreateShowPeaksButton_Charge_pairs
            };
            ToolStripMenuItem allPeaksMenuItem = new ToolStripMenuItem
            {
                Text = Properties.Resources.ViewerControl_CreateShowPeaksButton_All
            };
            // Each item handler repeats one pattern: label, five check marks with only its own
            // set, the mode for MS and MS/MS, then image invalidation for both maps.
            noPeaksMenuItem.Click += (sender, args) =>
            {
                showPeaksButton.Text = Properties.Resources.ViewerControl_CreateShowPeaksButton_No_peaks;
                noPeaksMenuItem.Checked = true;
                multipletsMenuItem.Checked = false;
                isopatternsMenuItem.Checked = false;
                chargePairsMenuItem1.Checked = false;
                allPeaksMenuItem.Checked = false;
                ServerSession.SetShowPeakMode(ShowPeakMode.None, VisibleData.Ms);
                ServerSession.SetShowPeakMode(ShowPeakMode.None, VisibleData.Msms);
                InvalidateHeatMap(VisibleData.Ms);
                InvalidateHeatMap(VisibleData.Msms);
            };
            multipletsMenuItem.Click += (sender, args) =>
            {
                showPeaksButton.Text = Properties.Resources.ViewerControl_CreateShowPeaksButton_Multiplets;
                noPeaksMenuItem.Checked = false;
                multipletsMenuItem.Checked = true;
                isopatternsMenuItem.Checked = false;
                chargePairsMenuItem1.Checked = false;
                allPeaksMenuItem.Checked = false;
                ServerSession.SetShowPeakMode(ShowPeakMode.Multiplets, VisibleData.Ms);
                ServerSession.SetShowPeakMode(ShowPeakMode.Multiplets, VisibleData.Msms);
                InvalidateHeatMap(VisibleData.Ms);
                InvalidateHeatMap(VisibleData.Msms);
            };
            isopatternsMenuItem.Click += (sender, args) =>
            {
                showPeaksButton.Text = Properties.Resources.ViewerControl_CreateShowPeaksButton_Isotope_patterns;
                noPeaksMenuItem.Checked = false;
                multipletsMenuItem.Checked = false;
                isopatternsMenuItem.Checked = true;
                chargePairsMenuItem1.Checked = false;
                allPeaksMenuItem.Checked = false;
                ServerSession.SetShowPeakMode(ShowPeakMode.IsotopePatterns, VisibleData.Ms);
                ServerSession.SetShowPeakMode(ShowPeakMode.IsotopePatterns, VisibleData.Msms);
                InvalidateHeatMap(VisibleData.Ms);
                InvalidateHeatMap(VisibleData.Msms);
            };
            chargePairsMenuItem1.Click += (sender, args) =>
            {
                showPeaksButton.Text = Properties.Resources.ViewerControl_CreateShowPeaksButton_Charge_pairs;
                noPeaksMenuItem.Checked = false;
                multipletsMenuItem.Checked = false;
                isopatternsMenuItem.Checked = false;
                chargePairsMenuItem1.Checked = true;
                allPeaksMenuItem.Checked = false;
                ServerSession.SetShowPeakMode(ShowPeakMode.ChargePairs, VisibleData.Ms);
                ServerSession.SetShowPeakMode(ShowPeakMode.ChargePairs, VisibleData.Msms);
                InvalidateHeatMap(VisibleData.Ms);
                InvalidateHeatMap(VisibleData.Msms);
            };
            allPeaksMenuItem.Click += (sender, args) =>
            {
                showPeaksButton.Text = Properties.Resources.ViewerControl_CreateShowPeaksButton_All;
                noPeaksMenuItem.Checked = false;
                multipletsMenuItem.Checked = false;
                isopatternsMenuItem.Checked = false;
                chargePairsMenuItem1.Checked = false;
                allPeaksMenuItem.Checked = true;
                ServerSession.SetShowPeakMode(ShowPeakMode.All, VisibleData.Ms);
                ServerSession.SetShowPeakMode(ShowPeakMode.All, VisibleData.Msms);
                InvalidateHeatMap(VisibleData.Ms);
                InvalidateHeatMap(VisibleData.Msms);
            };
            showPeaksButton.DropDownItems.Add(noPeaksMenuItem);
            showPeaksButton.DropDownItems.Add(multipletsMenuItem);
            showPeaksButton.DropDownItems.Add(isopatternsMenuItem);
            showPeaksButton.DropDownItems.Add(chargePairsMenuItem1);
            showPeaksButton.DropDownItems.Add(allPeaksMenuItem);
            return showPeaksButton;
        }

        /// <summary>
        /// Any value other than Ms is treated as MS/MS. Only the cached image is dropped, not the
        /// data, and a missing map is skipped.
        /// </summary>
        private void InvalidateHeatMap(VisibleData visibleData)
        {
            if (visibleData == VisibleData.Ms)
            {
                HeatMapMs?.InvalidateImage();
                HeatMapMs?.Invalidate();
            }
            else
            {
                HeatMapMsms?.InvalidateImage();
                HeatMapMsms?.Invalidate();
            }
        }

        /// <summary>
        /// As with the show-peaks button, the color mode is applied to MS and MS/MS together.
        /// </summary>
        private ToolStripSplitButton CreateColorPeaksButton()
        {
            ToolStripSplitButton colorPeaksButton = new ToolStripSplitButton
            {
                Width = 113,
                Height = 20,
                Text = Properties.Resources.ViewerControl_CreateColorPeaksButton_Multiplet,
                Margin = new Padding(0, 1, 1, 1),
                ToolTipText = Properties.Resources.ViewerControl_CreateColorPeaksButton_Peaks_are_colored_by
            };
            ToolStripMenuItem multipletMenuItem = new ToolStripMenuItem
            {
                Text = Properties.Resources.ViewerControl_CreateColorPeaksButton_Multiplet,
                Checked = true
            };
            ToolStripMenuItem isotopePattMenuItem = new ToolStripMenuItem
            {
                Text = Properties.Resources.ViewerControl_CreateColorPeaksButton_Isotope_pattern
            };
            ToolStripMenuItem chargeMenuItem = new ToolStripMenuItem
            {
                Text = Properties.Resources.ViewerControl_CreateIsotopeSimulationTabPage_Charge
            };
            ToolStripMenuItem chargePairMenuItem = new ToolStripMenuItem
            {
                Text = Properties.Resources.ViewerControl_CreateColorPeaksButton_Charge_pair
            };
            ToolStripMenuItem legacyMenuItem = new ToolStripMenuItem
            {
                Text = Properties.Resources.ViewerControl_CreateColorPeaksButton_Peak
            };
            ToolStripMenuItem refinedMenuItem = new ToolStripMenuItem
            {
                Text = "Refined"
            };
            // Same pattern as the peak items, over six color modes; Refined uses a literal label
            // instead of a resource.
            multipletMenuItem.Click += (sender, args) =>
            {
                colorPeaksButton.Text = Properties.Resources.ViewerControl_CreateColorPeaksButton_Multiplet;
                multipletMenuItem.Checked = true;
                isotopePattMenuItem.Checked = false;
                chargeMenuItem.Checked = false;
                chargePairMenuItem.Checked = false;
                legacyMenuItem.Checked = false;
                refinedMenuItem.Checked = false;
                ServerSession.SetPeakColorMode(PeakColorMode.Multiplets, VisibleData.Ms);
                ServerSession.SetPeakColorMode(PeakColorMode.Multiplets, VisibleData.Msms);
                InvalidateHeatMap(VisibleData.Ms);
                InvalidateHeatMap(VisibleData.Msms);
            };
            isotopePattMenuItem.Click += (sender, args) =>
            {
                colorPeaksButton.Text = Properties.Resources.ViewerControl_CreateColorPeaksButton_Isotope_pattern;
                multipletMenuItem.Checked = false;
                isotopePattMenuItem.Checked = true;
                chargeMenuItem.Checked = false;
                chargePairMenuItem.Checked = false;
                legacyMenuItem.Checked = false;
                refinedMenuItem.Checked = false;
                ServerSession.SetPeakColorMode(PeakColorMode.IsotopePatterns, VisibleData.Ms);
                ServerSession.SetPeakColorMode(PeakColorMode.IsotopePatterns, VisibleData.Msms);
                InvalidateHeatMap(VisibleData.Ms);
                InvalidateHeatMap(VisibleData.Msms);
            };
            chargeMenuItem.Click += (sender, args) =>
            {
                colorPeaksButton.Text = Properties.Resources.ViewerControl_CreateIsotopeSimulationTabPage_Charge;
                multipletMenuItem.Checked = false;
                isotopePattMenuItem.Checked = false;
                chargeMenuItem.Checked = true;
                chargePairMenuItem.Checked = false;
                legacyMenuItem.Checked = false;
                refinedMenuItem.Checked = false;
                ServerSession.SetPeakColorMode(PeakColorMode.Charge, VisibleData.Ms);
                ServerSession.SetPeakColorMode(PeakColorMode.Charge, VisibleData.Msms);
                InvalidateHeatMap(VisibleData.Ms);
                InvalidateHeatMap(VisibleData.Msms);
            };
            chargePairMenuItem.Click += (sender, args) =>
            {
                colorPeaksButton.Text = Properties.Resources.ViewerControl_CreateColorPeaksButton_Charge_pair;
                multipletMenuItem.Checked = false;
                isotopePattMenuItem.Checked = false;
                chargeMenuItem.Checked = false;
                chargePairMenuItem.Checked = true;
                legacyMenuItem.Checked = false;
                refinedMenuItem.Checked = false;
                ServerSession.SetPeakColorMode(PeakColorMode.ChargePairs, VisibleData.Ms);
                ServerSession.SetPeakColorMode(PeakColorMode.ChargePairs, VisibleData.Msms);
                InvalidateHeatMap(VisibleData.Ms);
                InvalidateHeatMap(VisibleData.Msms);
            };
            legacyMenuItem.Click += (sender, args) =>
            {
                colorPeaksButton.Text = Properties.Resources.ViewerControl_CreateColorPeaksButton_Peak;
                multipletMenuItem.Checked = false;
                isotopePattMenuItem.Checked = false;
                chargeMenuItem.Checked = false;
                chargePairMenuItem.Checked = false;
                legacyMenuItem.Checked = true;
                refinedMenuItem.Checked = false;
                ServerSession.SetPeakColorMode(PeakColorMode.Legacy, VisibleData.Ms);
                ServerSession.SetPeakColorMode(PeakColorMode.Legacy, VisibleData.Msms);
                InvalidateHeatMap(VisibleData.Ms);
                InvalidateHeatMap(VisibleData.Msms);
            };
            refinedMenuItem.Click += (sender, args) =>
            {
                colorPeaksButton.Text = "Refined";
                multipletMenuItem.Checked = false;
                isotopePattMenuItem.Checked = false;
                chargeMenuItem.Checked = false;
                chargePairMenuItem.Checked = false;
                legacyMenuItem.Checked = false;
                refinedMenuItem.Checked = true;
                ServerSession.SetPeakColorMode(PeakColorMode.Refined, VisibleData.Ms);
                ServerSession.SetPeakColorMode(PeakColorMode.Refined, VisibleData.Msms);
                InvalidateHeatMap(VisibleData.Ms);
                InvalidateHeatMap(VisibleData.Msms);
            };
            colorPeaksButton.DropDownItems.Add(multipletMenuItem);
            colorPeaksButton.DropDownItems.Add(isotopePattMenuItem);
            colorPeaksButton.DropDownItems.Add(chargeMenuItem);
            colorPeaksButton.DropDownItems.Add(chargePairMenuItem);
            colorPeaksButton.DropDownItems.Add(legacyMenuItem);
            colorPeaksButton.DropDownItems.Add(refinedMenuItem);
            return colorPeaksButton;
        }


        /// <summary>
        /// Only the MS map image is dropped, not its data.
        /// </summary>
        internal void MsmsButtonClick(object sender, EventArgs e)
        {
            HeatMapMs!.InvalidateImage();
            HeatMapMs.Invalidate();
        }

        /// <summary>
        /// Needs the MS map. Its current m/z zoom is copied to both the MS1 spectrum and isotope
        /// viewers.
        /// </summary>
        internal void TransferMassRangeMs()
        {
            ms1SpectrumViewer.SetZoom(HeatMapMs!.ZoomXMin, HeatMapMs.ZoomXMax);
            isotopeViewer.SetZoom(HeatMapMs.ZoomXMin, HeatMapMs.ZoomXMax);
        }

        /// <summary>
        /// This splits the m/z axis into mzCount bins of width mzStep starting at minMz; bin i runs
        /// from minMz + i·mzStep to one step higher. A bin is true when the custom list has a mass
        /// inside it. As a side effect, the mass list view is refilled with every hit in bin order.
        /// Only the columns of customData[0] are used.
        /// </summary>
        private bool[] GetMassesCustom(double minMz, double mzStep, int mzCount, out int selectedInd)
        {
            bool[] ret = new bool[mzCount];
            List<double> mzValues = new List<double>();
            var data = massInfoData.customData[0];
            List<string>[] otherCols = new List<string>[data.ColumnCount];
            for (int i = 0; i < otherCols.Length; i++)
                otherCols[i] = new List<string>();
            for (int i = 0; i < mzCount; i++)
            {
                double mz1 = minMz + mzStep * i;
                // Bins meet end to end, so whether a mass lying exactly on a boundary counts in
                // the lower or the upper bin depends on GetCustomMzValuesBetween.
                double mz2 = mz1 + mzStep;
                List<string>[] tmp;
                double[] mzvals = massInfoData.GetCustomMzValuesBetween(mz1, mz2, out tmp);
                if (mzvals.Length > 0)
                {
                    ret[i] = true;
                    mzValues.AddRange(mzvals);
                    // Extra column values are appended per bin in the same order as the masses, so
                    // row i of every column belongs to mass i.
                    for (int k = 0; k < otherCols.Length; k++)
                        otherCols[k].AddRange(tmp[k]);
                }
            }
            // The model is replaced on every call, so the mass list shows only the masses found on
            // the current grid.
            massListView!.TableModel = CreateCustomMassListTable(mzValues, otherCols, data.remainingColNames);
            massListView.VisibleY = 0;
            if (massListView.RowCount > 0)
            {
                massListView.SetSelectedRow(0);
                double mz = GetSelectedMass();
                // selectedInd is the bin of the first listed mass, truncated toward zero. For
                // example, minMz 400, step 0.5 and mass 401.3 give 2.6, so bin 2.
                selectedInd = (int)((mz - minMz) / mzStep);
            }
            else
            {
                selectedInd = -1;
            }
            massListView.Invalidate(true);
            return ret;
        }

        /// <summary>
        /// This works like GetMassesCustom, but with the small-molecule list filtered by the
        /// current polarity. When nothing matches, the compound table is cleared as well.
        /// </summary>
        private bool[] GetMassesSmallMolecules(double minMz, double mzStep, int mzCount, out int selectedInd)
        {
            bool[] ret = new bool[mzCount];
            List<double> mzValues = new List<double>();
            List<string> compositions = new List<string>();
            List<int> charges = new List<int>();
            for (int i = 0; i < mzCount; i++)
            {
                double mz1 = minMz + mzStep * i;
                double mz2 = mz1 + mzStep;
                string[] tmpCharges;
                int[] tmpMol;
                // tmpCharges feeds compositions and tmpMol feeds charges, in the order
                // CreateSmallMoleculeMassListTable takes them.
                double[] mzvals = massInfoData.GetSmallMoleculeMzvaluesBetween(mz1, mz2,
                    _viewerSettings.Positive, out tmpCharges, out tmpMol);
                if (mzvals.Length > 0)
                {
                    ret[i] = true;
                    mzValues.AddRange(mzvals);
                    compositions.AddRange(tmpCharges);
                    charges.AddRange(tmpMol);
                }
            }
            massListView!.TableModel = CreateSmallMoleculeMassListTable(mzValues, compositions, charges);
            massListView.VisibleY = 0;
            if (massListView.RowCount > 0)
            {
                massListView.SetSelectedRow(0);
                double mz = GetSelectedMass();
                // Same truncation as in GetMassesCustom: the bin index of the first listed mass.
                selectedInd = (int)((mz - minMz) / mzStep);
            }
            else
            {
                auxView!.TableModel = CreateCompoundTable(new ChemCompound[0]);
                auxView.VisibleY = 0;
                auxView.Invalidate(true);
                selectedInd = -1;
            }
            massListView.Invalidate(true);
            return ret;
        }

        /// <summary>
        /// Returns NaN when no row is selected, and that NaN is passed on to the mass info strip.
        /// </summary>
        private double GetSelectedMass()
        {
            int i = massListView!.GetSelectedRow();
            if(i < 0)
                return double.NaN;
            // The cell is cast straight to double; both mass list tables create m/z as a Double
            // column.
            return (double)massListView.TableModel.GetEntry(i, "m/z");
        }

        private static ITableModel CreateSmallMoleculeMassListTable(IList<double> allMasses,
            IList<string> allCompositions, IList<int> allCharges)
        {
            DataTable2 result = new DataTable2("masses");
            result.AddColumn("m/z", 80, ColumnType.Double);
            result.AddColumn(Properties.Resources.ViewerControl_CreateIsotopeSimulationTabPage_Composition, 80, ColumnType.String);
            result.AddColumn(Properties.Resources.ViewerControl_CreateIsotopeSimulationTabPage_Charge, 34, ColumnType.Double);
            // The three lists must have the same length, one entry per mass.
            for (int i = 0; i < allMasses.Count; i++)
            {
                DataRow2 row = result.NewRow();
                row["m/z"] = allMasses[i];
                row[Properties.Resources.ViewerControl_CreateIsotopeSimulationTabPage_Composition] = allCompositions[i];
                row[Properties.Resources.ViewerControl_CreateIsotopeSimulationTabPage_Charge] = allCharges[i];
                result.AddRow(row);
            }
            return result;
        }

        /// <summary>
        /// otherCols[k] must hold one entry per mass, and index k must match remainingColNames[k].
        /// </summary>
        private static ITableModel CreateCustomMassListTable(IList<double> allMasses,
            IList<List<string>> otherCols, IList<string> remainingColNames)
        {
            DataTable2 result = new DataTable2("masses");
            result.AddColumn("m/z", 80, ColumnType.Double);
            foreach (string colname in remainingColNames)
                result.AddColumn(colname, 80, ColumnType.String);
            for (int i = 0; i < allMasses.Count; i++)
            {
                DataRow2 row = result.NewRow();
                row["m/z"] = allMasses[i];
                for (int k = 0; k < remainingColNames.Count; k++)
                    row[remainingColNames[k]] = otherCols[k][i];
                result.AddRow(row);
            }
            return result;
        }

        /// <summary>
        /// A new mass selection moves the strip marker and rebuilds the compound table from the
        /// selected row.
        /// </summary>
        private void MassListView_OnSelectionChanged(object sender, EventArgs e)
        {
            double mass = GetSelectedMass();
            HeatMapViewerMs!.MassInfoStrip.SetSelectedMz(mass);
            HeatMapViewerMs.MassInfoStrip.Invalidate();
            // The compound table is rebuilt on every mass selection; outside small-molecule mode
            // the model becomes null.
            auxView!.TableModel = CreateAuxTable();
            auxView.VisibleY = 0;
            auxView.Invalidate(true);
        }

        /// <summary>
        /// Only small-molecule mode has compounds to show. Every other known mode returns null as
        /// the table model, and an unknown mode throws.
        /// </summary>
        private ITableModel CreateAuxTable()
        {
            switch (massInfoData.mode)
            {
                case MassListMode.Custom:
                    return null;
                case MassListMode.GlycoPeptides:
                    return null;
                case MassListMode.Metabolomics:
                    return null;
                case MassListMode.Post:
                    return null;
                case MassListMode.Pre:
                    return null;
                case MassListMode.SmallMolecules:
                    return CreateCompoundTable(GetSelectedComposition());
                default:
                    throw new Exception("Never get here.");
            }
        }

        private static ITableModel CreateCompoundTable(IEnumerable<ChemCompound> comps)
        {
            DataTable2 result = new DataTable2("compounds");
            result.AddColumn("CAS", 75, ColumnType.String);
            result.AddColumn("Name", 119, ColumnType.String);
            foreach (ChemCompound comp in comps)
            {
                DataRow2 row = result.NewRow();
                row["CAS"] = comp.cas;
                row["Name"] = comp.name;
                result.AddRow(row);
            }
            return result;
        }

        /// <summary>
        /// The ion formula in the mass list is turned back into a neutral formula before lookup.
        /// For a negative charge, |z| hydrogens are added; otherwise z hydrogens are removed. For
        /// example, H13C6O6 at charge +1 becomes H12C6O6. The unlabeled empirical formula is then
        /// looked up, and an unknown formula gives an empty list.
        /// </summary>
        private IEnumerable<ChemCompound> GetSelectedComposition()
        {
            int i = massListView!.GetSelectedRow();
            if (i < 0)
                return new List<ChemCompound>();
            string empForm = (string)massListView.TableModel.GetEntry(i, Properties.Resources.ViewerControl_CreateIsotopeSimulationTabPage_Composition);
            if (string.IsNullOrEmpty(empForm))
                return new List<ChemCompound>();
            int charge = (int)massListView.TableModel.GetEntry(i, Properties.Resources.ViewerControl_CreateIsotopeSimulationTabPage_Charge);
            Molecule mol = charge < 0 ? Molecule.Sum(new Molecule(empForm), new Molecule("H" + Math.Abs(charge))) : Molecule.Subtract(new Molecule(empForm), new Molecule("H" + Math.Abs(charge)));
            empForm = mol.GetUnlabeledVersion().GetEmpiricalFormula(false);
            return !ChemCompounds.compositionToCompounds.ContainsKey(empForm) ? new List<ChemCompound>() : ChemCompounds.compositionToCompounds[empForm];
        }

        private void CompoundView_OnSelectionChanged(object sender, EventArgs e)
        {
        }

        /// <summary>
        /// These auto-properties are stored on this control and are separate from the
        /// ViewerSettings properties of the same names.
        /// </summary>
        public int SelectedFileIndex { get; set; }
        public bool Positive { get; set; }
        public bool RecalMasses { get; set; }
        public bool RecalTimes { get; set; }
        public int Iresolution { get; set; }
        public int SelectedMs1Index { get; set; }
        /// <summary>
        /// NaN when there is no heat map control.
        /// </summary>
        public float Resolution => heatMapControl?.ImResolution ?? float.NaN;

        /// <summary>
        /// The MS map image is redrawn as well, since it reflects the MS/MS selection.
        /// </summary>
        public void Ms2SelectionChanged()
        {
            // The MS/MS strip is optional, and invalidateMs2Data is called only if it was set.
            HeatMapViewerMsms?.TimeInfoStrip?.Invalidate();
            if (Ms2SpectrumViewer != null)
            {
                invalidateMs2Data?.Invoke();
                Ms2SpectrumViewer?.Invalidate(true);
            }

            if(HeatMapMs != null)
            {
                HeatMapMs.InvalidateImage();
                HeatMapMs.Invalidate();
            }
        }

        /// <summary>
        /// Views are refreshed only when the index really changes. The MS map is repainted only
        /// when traces are shown.
        /// </summary>
        public void SelectMs1(int index)
        {
            bool change = index != _viewerSettings.SelectedMs1Index;
            _viewerSettings.SelectedMs1Index = index;
            if (change)
            {
                Ms1SelectionChanged();
                // ShowTracesMs needs the MS map, so any change of index here needs it too.
                if (ShowTracesMs)
                    HeatMapMs!.Invalidate();
            }
        }

        public void SelectMs2(int index, int ms2Count)
        {
            // The scan is sent as a one-element list; the two false flags and ms2Count are passed
            // on unchanged.
            ServerSession.SelectMs2(new List<int> {index}, false, false, ms2Count);
            Ms2SelectionChanged();
            if (ShowTracesMsms)
                HeatMapMsms!.Invalidate();
        }

        /// <summary>
        /// The label reads "Size=[width,height]" with a localized prefix. It is a no-op while the
        /// button is null.
        /// </summary>
        public void SetSizeMs(int width, int height)
        {
            // For width 800 and height 600 the text is the localized prefix followed by
            // =[800,600].
            if(mapSizeButtonMs != null)
                mapSizeButtonMs.Text = Properties.Resources.ViewerControl_SetSizeMs_Size + "=[" + width.ToString() + "," + height.ToString() + "]";
        }

        public void SetSizeMsms(int width, int height)
        {
            // Same format as SetSizeMs, for the MS/MS size button.
            if (mapSizeButtonMsms != null)
                mapSizeButtonMsms.Text = Properties.Resources.ViewerControl_SetSizeMs_Size + "=[" + width.ToString() + "," + height.ToString() + "]";
        }

        public bool ReadCentroids(VisibleData visibleData)
        {
            // Any value other than Ms reads the MS/MS flag, as in SetReadCentroids.
            return visibleData == VisibleData.Ms ? ReadCentroidsMs : ReadCentroidsMsms;
        }

        public void MassTracesChanged()
        {
            // Needs the MS map; only a repaint is requested, with no data or image reload.
            HeatMapMs!.Invalidate();
        }

        /// <summary>
        /// Only Metabolomics and SmallMolecules fill the grid and the mass list. The other known
        /// modes return an all-false array of length mzCount with selectedInd -1. An unknown mode
        /// throws.
        /// </summary>
        public bool[] GetMassesOnGrid(double minMz, double mzStep, int mzCount, out int selectedInd)
        {
            switch (massInfoData.mode)
            {
                case MassListMode.Custom:
                    selectedInd = -1;
                    return new bool[mzCount];
                case MassListMode.GlycoPeptides:
                    selectedInd = -1;
                    return new bool[mzCount];
                case MassListMode.Metabolomics:
                    // Metabolomics mode uses the custom list path and reads customData[0].
                    return GetMassesCustom(minMz, mzStep, mzCount, out selectedInd);
                case MassListMode.Post:
                    selectedInd = -1;
                    return new bool[mzCount];
                case MassListMode.Pre:
                    selectedInd = -1;
                    return new bool[mzCount];
                case MassListMode.SmallMolecules:
                    return GetMassesSmallMolecules(minMz, mzStep, mzCount, out selectedInd);
                default:
                    throw new Exception("Never get here.");
            }

        }

        /// <summary>
        /// Only components created by the designer container are disposed here; the rest is left to
        /// the base class.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing && components != null)
            {
                components.Dispose();
            }

            base.Dispose(disposing);
        }

        #region Designer erzeugter Code

        private MultiMapViewer multiMapViewer;
        internal System.Windows.Forms.ToolStripButton multiMapRowsButton;
        internal System.Windows.Forms.ToolStripButton multiMapWidthButon;
        internal System.Windows.Forms.ToolStripButton multiMapHeightButon;
        private System.Windows.Forms.ToolStripSplitButton multiMapVisibleDataButton;
        private System.Windows.Forms.TabPage rtAlignmentTab;
        private ChromatogramControl chromatogramViewer;
        private RtAlignmentViewer rtAlignmentViewer;
        private HeatMapControl heatMapControl;
        private IThreeDRenderer threeDControl;


        private TabPage isotopeSimulationTab;
        private TabPage massCalibrationTab;
        /// <summary>
        /// Hosted on the isotope simulation tab, which is shown only with library DIA, yet
        /// SetViewerRanges, the zoom handlers and the selection changes still update it.
        /// </summary>
        private IsotopeViewer isotopeViewer;
        /// <summary>
        /// Created in InitializeViewerControl and hosted on the MS spectra tab.
        /// </summary>
        private Ms1SpectrumViewerOld ms1SpectrumViewer;
        private System.Windows.Forms.ToolStripSplitButton multiResolutionButton;
        private ToolStripButton recalTimesButton1;
        private ToolStripButton recalMassesButton;
        private ToolStripButton mapSizeButtonMs;
        private ToolStripButton mapSizeButtonMsms;

        private System.Windows.Forms.ToolStripTextBox ms1SpectrumNumberTextBox;
        /// <summary>
        /// Created only with library DIA; the file selection handler checks it for null.
        /// </summary>
        private DorleRaLib.Forms.HeatMap.MsmsHeatMapPresenter msmsMapPresenter;
        private DorleRaLib.Forms.HeatMap.MsmsHeatMapView msmsMapTab;


        private SplitContainer splitContainer1;
        private SplitContainer splitContainer2;
        /// <summary>
        /// Hosts every viewer tab; EnsureMs2TabVisible selects by position in it.
        /// </summary>
        private TabControl leftTabControl;
        private System.Windows.Forms.SplitContainer splitContainer3;
        private System.Windows.Forms.Panel upperRightPanel;
        private System.Windows.Forms.Panel lowerRightPanel;
        /// <summary>
        /// Its upper pane holds the map container and its lower pane the mass list and compound
        /// tables.
        /// </summary>
        private SplitContainer leftViewerPanel;
        private ToolStrip heatMapMsToolStrip1;
        private BaseLib.Forms.Table.TableView tableView1;
        private SplitContainer splitContainer5;
        private SplitContainer splitContainer6;
        /// <summary>
        /// Filled by GetMassesOnGrid with the masses found on the map's grid.
        /// </summary>
        private BaseLib.Forms.Table.TableView massListView;
        /// <summary>
        /// Shows the compounds for the selected mass in small-molecule mode.
        /// </summary>
        private BaseLib.Forms.Table.TableView auxView;

        #region Vom Komponenten-Designer generierter Code

        /// <summary> 
        /// Erforderliche Methode für die Designerunterstützung. 
        /// Der Inhalt der Methode darf nicht mit dem Code-Editor geändert werden.
        /// </summary>
        private void InitializeComponent()
        {
            // The frame: the map side with the viewer tabs below it on the left, the client's
            // tables on the right.
            splitContainer1 = new SplitContainer {Dock = DockStyle.Fill, Margin = new Padding(0), Name = "splitContainer1"};
            splitContainer2 = new SplitContainer {Dock = DockStyle.Fill, Margin = new Padding(0), Name = "splitContainer2", Orientation = Orientation.Horizontal};
            leftTabControl = new TabControl {Dock = DockStyle.Fill, Margin = new Padding(0), Name = "leftTabControl"};
            splitContainer1.Panel1.Controls.Add(splitContainer2);
            splitContainer2.Panel2.Controls.Add(leftTabControl);
            Controls.Add(splitContainer1);
            leftViewerPanel = new System.Windows.Forms.SplitContainer();
            heatMapMsToolStrip1 = new System.Windows.Forms.ToolStrip();
            splitContainer5 = new System.Windows.Forms.SplitContainer();
            tableView1 = new BaseLib.Forms.Table.TableView();
            splitContainer6 = new System.Windows.Forms.SplitContainer();
            massListView = new BaseLib.Forms.Table.TableView();
            auxView = new BaseLib.Forms.Table.TableView();
            splitContainer3 = new System.Windows.Forms.SplitContainer();
            upperRightPanel = new System.Windows.Forms.Panel();
            lowerRightPanel = new System.Windows.Forms.Panel();
            ((System.ComponentModel.ISupportInitialize)(leftViewerPanel)).BeginInit();
            leftViewerPanel.Panel1.SuspendLayout();
            leftViewerPanel.Panel2.SuspendLayout();
            leftViewerPanel.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(splitContainer5)).BeginInit();
            splitContainer5.Panel1.SuspendLayout();
            splitContainer5.Panel2.SuspendLayout();
            splitContainer5.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(splitContainer6)).BeginInit();
            splitContainer6.Panel1.SuspendLayout();
            splitContainer6.Panel2.SuspendLayout();
            splitContainer6.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(splitContainer3)).BeginInit();
            splitContainer3.Panel1.SuspendLayout();
            splitContainer3.Panel2.SuspendLayout();
            splitContainer3.SuspendLayout();
            SuspendLayout();
            // 
            // splitContainer1.Panel2
            // 
            this.splitContainer1.Panel2.Controls.Add(this.splitContainer3);
            // 
            // splitContainer2.Panel1
            // 
            this.splitContainer2.Panel1.Controls.Add(this.leftViewerPanel);
            // 
            // leftViewerPanel
            // 
            leftViewerPanel.Dock = System.Windows.Forms.DockStyle.Fill;
            leftViewerPanel.Location = new System.Drawing.Point(0, 0);
            leftViewerPanel.Margin = new System.Windows.Forms.Padding(0);
            leftViewerPanel.Name = "leftViewerPanel";
            // 
            // leftViewerPanel.Panel2
            // 
            leftViewerPanel.Panel2.Controls.Add(splitContainer5);
            leftViewerPanel.Panel2Collapsed = true;
            leftViewerPanel.Size = new System.Drawing.Size(434, 481);
            leftViewerPanel.SplitterDistance = 278;
            leftViewerPanel.TabIndex = 1;
            // 
            // heatMapMsToolStrip1
            // 
            heatMapMsToolStrip1.Location = new System.Drawing.Point(0, 0);
            heatMapMsToolStrip1.Name = "heatMapMsToolStrip1";
            heatMapMsToolStrip1.Size = new System.Drawing.Size(434, 25);
            heatMapMsToolStrip1.TabIndex = 1;
            heatMapMsToolStrip1.Text = "toolStrip1";
            // 
            // splitContainer5
            // 
            splitContainer5.Dock = System.Windows.Forms.DockStyle.Fill;
            splitContainer5.Location = new System.Drawing.Point(0, 0);
            splitContainer5.Margin = new System.Windows.Forms.Padding(0);
            splitContainer5.Name = "splitContainer5";
            splitContainer5.Orientation = System.Windows.Forms.Orientation.Horizontal;
            // 
            // splitContainer5.Panel1
            // 
            splitContainer5.Panel1.Controls.Add(tableView1);
            // 
            // splitContainer5.Panel2
            // 
            splitContainer5.Panel2.Controls.Add(splitContainer6);
            splitContainer5.Size = new System.Drawing.Size(96, 100);
            splitContainer5.SplitterDistance = 30;
            splitContainer5.TabIndex = 0;
            // 
            // tableView1
            // 
            tableView1.ColumnHeaderHeight = 26;
            tableView1.Dock = System.Windows.Forms.DockStyle.Fill;
            tableView1.HasSelectionAgent = false;
            tableView1.Location = new System.Drawing.Point(0, 0);
            tableView1.Margin = new System.Windows.Forms.Padding(0);
            tableView1.MultiSelect = true;
            tableView1.Name = "tableView1";
            tableView1.RowHeaderWidth = 70;
            tableView1.Size = new System.Drawing.Size(96, 30);
            tableView1.Sortable = true;
            tableView1.TabIndex = 4;
            tableView1.TableModel = null;
            tableView1.VisibleX = 0;
            tableView1.VisibleY = 0;
            // 
            // splitContainer6
            // 
            splitContainer6.Dock = System.Windows.Forms.DockStyle.Fill;
            splitContainer6.Location = new System.Drawing.Point(0, 0);
            splitContainer6.Margin = new System.Windows.Forms.Padding(0);
            splitContainer6.Name = "splitContainer6";
            splitContainer6.Orientation = System.Windows.Forms.Orientation.Horizontal;
            // 
            // splitContainer6.Panel1
            // 
            splitContainer6.Panel1.Controls.Add(massListView);
            // 
            // splitContainer6.Panel2
            // 
            splitContainer6.Panel2.Controls.Add(auxView);
            splitContainer6.Size = new System.Drawing.Size(96, 66);
            splitContainer6.SplitterDistance = 29;
            splitContainer6.TabIndex = 0;
            // 
            // massListView
            // 
            massListView.ColumnHeaderHeight = 26;
            massListView.Dock = System.Windows.Forms.DockStyle.Fill;
            massListView.HasSelectionAgent = false;
            massListView.Location = new System.Drawing.Point(0, 0);
            massListView.Margin = new System.Windows.Forms.Padding(0);
            massListView.MultiSelect = true;
            massListView.Name = "massListView";
            massListView.RowHeaderWidth = 70;
            massListView.Size = new System.Drawing.Size(96, 29);
            massListView.Sortable = true;
            massListView.TabIndex = 4;
            massListView.TableModel = null;
            massListView.VisibleX = 0;
            massListView.VisibleY = 0;
            // 
            // auxView
            // 
            auxView.ColumnHeaderHeight = 26;
            auxView.Dock = System.Windows.Forms.DockStyle.Fill;
            auxView.HasSelectionAgent = false;
            auxView.Location = new System.Drawing.Point(0, 0);
            auxView.Margin = new System.Windows.Forms.Padding(0);
            auxView.MultiSelect = true;
            auxView.Name = "auxView";
            auxView.RowHeaderWidth = 70;
            auxView.Size = new System.Drawing.Size(96, 33);
            auxView.Sortable = true;
            auxView.TabIndex = 4;
            auxView.TableModel = null;
            auxView.VisibleX = 0;
            auxView.VisibleY = 0;
            // 
            // splitContainer3
            // 
            splitContainer3.Dock = System.Windows.Forms.DockStyle.Fill;
            splitContainer3.Location = new System.Drawing.Point(0, 0);
            splitContainer3.Margin = new System.Windows.Forms.Padding(0);
            splitContainer3.Name = "splitContainer3";
            splitContainer3.Orientation = System.Windows.Forms.Orientation.Horizontal;
            // 
            // splitContainer3.Panel1
            // 
            splitContainer3.Panel1.Controls.Add(upperRightPanel);
            // 
            // splitContainer3.Panel2
            // 
            splitContainer3.Panel2.Controls.Add(lowerRightPanel);
            splitContainer3.Size = new System.Drawing.Size(238, 481);
            splitContainer3.SplitterDistance = 326;
            splitContainer3.TabIndex = 0;
            // 
            // upperRightPanel
            // 
            upperRightPanel.Dock = System.Windows.Forms.DockStyle.Fill;
            upperRightPanel.Location = new System.Drawing.Point(0, 0);
            upperRightPanel.Margin = new System.Windows.Forms.Padding(0);
            upperRightPanel.Name = "upperRightPanel";
            upperRightPanel.Size = new System.Drawing.Size(238, 326);
            upperRightPanel.TabIndex = 0;
            // 
            // lowerRightPanel
            // 
            lowerRightPanel.Dock = System.Windows.Forms.DockStyle.Fill;
            lowerRightPanel.Location = new System.Drawing.Point(0, 0);
            lowerRightPanel.Margin = new System.Windows.Forms.Padding(0);
            lowerRightPanel.Name = "lowerRightPanel";
            lowerRightPanel.Size = new System.Drawing.Size(238, 151);
            lowerRightPanel.TabIndex = 0;
            this.leftViewerPanel.Panel1.ResumeLayout(false);
            this.leftViewerPanel.Panel1.PerformLayout();
            this.leftViewerPanel.Panel2.ResumeLayout(false);
            ((System.ComponentModel.ISupportInitialize)(this.leftViewerPanel)).EndInit();
            this.leftViewerPanel.ResumeLayout(false);
            this.splitContainer5.Panel1.ResumeLayout(false);
            this.splitContainer5.Panel2.ResumeLayout(false);
            ((System.ComponentModel.ISupportInitialize)(this.splitContainer5)).EndInit();
            this.splitContainer5.ResumeLayout(false);
            this.splitContainer6.Panel1.ResumeLayout(false);
            this.splitContainer6.Panel2.ResumeLayout(false);
            ((System.ComponentModel.ISupportInitialize)(this.splitContainer6)).EndInit();
            this.splitContainer6.ResumeLayout(false);
            this.splitContainer3.Panel1.ResumeLayout(false);
            this.splitContainer3.Panel2.ResumeLayout(false);
            ((System.ComponentModel.ISupportInitialize)(this.splitContainer3)).EndInit();
            this.splitContainer3.ResumeLayout(false);
            this.ResumeLayout(false);

        }


        #endregion

        #endregion
    }
}
