/*
 * Two viewer controls that place prebuilt tab pages on a floating-tab grid and feed them from
 * viewer data objects. ViewerControlTd keeps two top-down settings and data pairs. The first backs
 * the spectrum, chromatogram, cluster tables, multi-map, first heat map and first 3D tab; the
 * second backs the second heat map and second 3D tab. ViewerControlShotgun drives its viewer tabs
 * from one settings and data pair and links its table control to a protein sequence view. In both,
 * the tab pages are built once in the constructor, and GenerateGrid can run again on a layout
 * reset to put the same instances onto a fresh grid.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;

namespace DorleRaLib.Forms
{
    public class ViewerControlTd : ViewerControlFormBase
    {
        private ViewerSettings _viewerSettings1;
        private ViewerSettings _viewerSettings2;

        private FloatingTabs.GridWithFloatingTabs _gridWithFloatingTabs;
        
        private DorleRaLib.Forms.HeatMap.HeatMapTabPage heatMapTabPage;
        private DorleRaLib.Forms.HeatMap.HeatMapTabPage heatMapTabPage2;
        private Ms1SpectrumTabPage ms1SpectrumTabPage;
        private DorleRaLib.Forms.PeptideViewer.PeptideControlTabPage peptideControlTabPage;
        private DorleRaLib.Forms.ChromatogramViewer.ChromatogramTabPage chromatogramTabPage;
        private ThreeDViewerTab threeDViewerTabPage;
        private ThreeDViewerTab threeDViewerTabPage2;
        private MultiMapTabPage multiMapTab;
        private UtilsWf.Msa.MultiSequenceControl sequenceControl;
        private TabPage seqTabPage;

        private DorleRaTDLib.Forms.IsotopicClustersTableTabPage _isotopicClustersTableTabPage;
        private DorleRaTDLib.Forms.TdClustersTableTabPage tdClustersTableTabPage;

        /// <summary>
        /// Hides the inherited property and forwards to whichever grid is current at the time of
        /// the call, so GenerateGrid must already have run.
        /// </summary>
        public new Image BackgroundImage { get => _gridWithFloatingTabs.BackgroundImage; set => _gridWithFloatingTabs.BackgroundImage = value; }

        /// <summary>
        /// Both objects receive the same runs and result folder in LoadRawFiles, but they stay
        /// separate objects, each behind its own heat map and 3D tab.
        /// </summary>
        private readonly DorleRaLibS.Domains.TopDown.Basic.TopDownViewerData _viewerData2 = new DorleRaLibS.Domains.TopDown.Basic.TopDownViewerData();
        private readonly DorleRaLibS.Domains.TopDown.Basic.TopDownViewerData _viewerData1 = new DorleRaLibS.Domains.TopDown.Basic.TopDownViewerData();

        public ViewerControlTd(IDorleRaMainForm mainWindow, DorleRaLibS.Base.IWorkflowModel wmodel, IClientModel cmodel,
            DorleRaLibS.Base.IServerSessionProxy serverSession, bool disableMap) : base(mainWindow, wmodel, cmodel, serverSession, disableMap)
        {
            // Ini has to run before GenerateGrid, because GenerateGrid places the tab pages that
            // Ini creates.
            Ini(wmodel);
            GenerateGrid();

            // A layout reset discards the grid and every child control, then builds a new grid.
            // The tab page instances are reused, so their settings and data carry over.
            MainWindow.ResetViewerLayout += (object sender, EventArgs s) =>
            {
                _gridWithFloatingTabs.Clear();
                Controls.Clear();
                GenerateGrid();
            };
        }

        /// <summary>
        /// Lays out a grid of 2 rows by 3 columns with fractions 0.5/0.5 and 0.4/0.4/0.2, each set
        /// summing to 1. It creates three tab controls whose placement tuples differ only in the
        /// first value, 0, 1 and 2: one for the first pair's heat map and 3D tab, one for the
        /// second pair's, and one for the spectrum, cluster tables, chromatogram and multi-map. A
        /// new list, shared by these three controls, is made on every call.
        /// </summary>
        private void GenerateGrid()
        {
            _gridWithFloatingTabs = new FloatingTabs.GridWithFloatingTabs(System.Drawing.Color.LightBlue) { Dock = DockStyle.Fill };

            _gridWithFloatingTabs.SetRowsCols(2, 3,
                new[] { .5, .5 }, new[] { .4, .4, .2 });

            var floatingTabControls = new List<FloatingTabs.FloatingTabControl>();

            var fc = new FloatingTabs.FloatingTabControl(floatingTabControls);
            fc.TabPages.AddRange(new TabPage[] { heatMapTabPage, threeDViewerTabPage });
            _gridWithFloatingTabs.AddNewFloatingTabControl(fc, (0, 0, 1, 2));

            fc = new FloatingTabs.FloatingTabControl(floatingTabControls);
            fc.TabPages.AddRange(new TabPage[] { heatMapTabPage2, threeDViewerTabPage2 });
            _gridWithFloatingTabs.AddNewFloatingTabControl(fc, (1, 0, 1, 2));

            fc = new FloatingTabs.FloatingTabControl(floatingTabControls);
            fc.TabPages.AddRange(new TabPage[] { ms1SpectrumTabPage, _isotopicClustersTableTabPage, tdClustersTableTabPage, chromatogramTabPage, multiMapTab });
            _gridWithFloatingTabs.AddNewFloatingTabControl(fc, (2, 0, 1, 2));

            Controls.Add(_gridWithFloatingTabs);
            _gridWithFloatingTabs.ArrangeControls();
        }

        private void Ini(DorleRaLibS.Base.IWorkflowModel wmodel)
        {
            // Only the first pair's data is switched to feature-detection peak mode. The second is
            // left as constructed.
            _viewerSettings1 = new ViewerSettings { Wmodel = wmodel, Positive = true, HeatMapData = _viewerData1, TopDown = true };
            _viewerData1.ShowPeakModeMs = DorleRaLibS.Graph.ShowPeakMode.FeatureDetection;

            // HeatMapData is _viewerData2 here, matching the data the second heat map and 3D tab
            // are built with.
            _viewerSettings2 = new ViewerSettings { Wmodel = wmodel, Positive = true, HeatMapData = _viewerData2, TopDown = true };

            // Every tab page that takes settings is bound to the first pair, except
            // heatMapTabPage2 and threeDViewerTabPage2.
            heatMapTabPage = new DorleRaLib.Forms.HeatMap.HeatMapTabPage(_viewerSettings1, _viewerData1);
            heatMapTabPage2 = new DorleRaLib.Forms.HeatMap.HeatMapTabPage(_viewerSettings2, _viewerData2) { Text = Properties.Resources.ViewerControl_HeatmapTabpage_2 };
            ms1SpectrumTabPage = new Ms1SpectrumTabPage(_viewerSettings1);
            peptideControlTabPage = new DorleRaLib.Forms.PeptideViewer.PeptideControlTabPage(_viewerSettings1);
            chromatogramTabPage = new DorleRaLib.Forms.ChromatogramViewer.ChromatogramTabPage(_viewerSettings1, _viewerData1);
            threeDViewerTabPage = new ThreeDViewerTab(_viewerSettings1, _viewerData1);
            threeDViewerTabPage2 = new ThreeDViewerTab(_viewerSettings2, _viewerData2) {
                Text = Properties.Resources.ViewerControl_Create3DViewerTabPage__3D_2
            };
            heatMapTabPage2.Text = Properties.Resources.ViewerControl_HeatmapTabpage_2;
            multiMapTab = new MultiMapTabPage(_viewerSettings1, _viewerData1);
            sequenceControl = new UtilsWf.Msa.MultiSequenceControl {Dock = DockStyle.Fill};
            seqTabPage = new TabPage(Properties.Resources.ViewerControl_ProteinSequenceTabpage);
            seqTabPage.Controls.Add(sequenceControl);
            _isotopicClustersTableTabPage = new DorleRaTDLib.Forms.IsotopicClustersTableTabPage(_viewerSettings1, _viewerData1);
            tdClustersTableTabPage = new DorleRaTDLib.Forms.TdClustersTableTabPage(_viewerSettings1, _viewerData1);
        }

        /// <summary>
        /// Passing true hides the grid's floating windows; passing false shows them again.
        /// </summary>
        public void HideAllWindows(bool hide)
        {
            if (hide) _gridWithFloatingTabs.HideAllWindows();
            else _gridWithFloatingTabs.ShowAllWindows();
        }

        /// <summary>
        /// Each path is added as a run to both data objects, in the given order. Only _viewerData1
        /// computes the result folder, and a non-null folder is then loaded into both, so the two
        /// pairs see the same results. Each settings object gets its own array copy of the paths,
        /// so later changes to args or to one copy do not reach the other.
        /// </summary>
        public void LoadRawFiles(string[] args)
        {
            foreach (var rawfile in args)
            {
                _viewerData1.AddRun(rawfile);
                _viewerData2.AddRun(rawfile);
            }

            // Load precomputed results into viewer and fill all tables 
            var resultFolder = _viewerData1.InitCombinedData(args);
            if (resultFolder != null)
            {
                _viewerData1.LoadCombinedFolder(resultFolder);
                _viewerData2.LoadCombinedFolder(resultFolder);
            }

            _viewerSettings1.RawFilePaths = args.ToArray();
            _viewerSettings2.RawFilePaths = args.ToArray();
        }
    }

    /// <summary>
    /// A shotgun viewer whose heat map, spectra, chromatogram, 3D and multi-map tabs all use one
    /// settings and data pair.
    /// </summary>
    public class ViewerControlShotgun : ViewerControlFormBase
    {
        private FloatingTabs.GridWithFloatingTabs _gridWithFloatingTabs;

        /// <summary>
        /// Shared by every FloatingTabControl made in GenerateGrid and cleared at the start of each
        /// call, so a rebuilt layout starts from an empty list.
        /// </summary>
        private List<FloatingTabs.FloatingTabControl> _tabControls = new List<FloatingTabs.FloatingTabControl>();

        private readonly ViewerSettings _viewerSettings;
        private readonly DorleRaLibS.Domains.Peptides.Basic.ShotgunViewerData _viewerData;

        private readonly DorleRaLib.Forms.HeatMap.HeatMapTabPage _heatMapTabPage;
        private readonly Ms1SpectrumTabPage _ms1SpectrumTabPage;
        private readonly Ms2SpectrumTabPage _ms2SpectrumTabPage;
        private readonly DorleRaLib.Forms.PeptideViewer.PeptideControlTabPage _peptideControlTabPage;
        private readonly DorleRaLib.Forms.ChromatogramViewer.ChromatogramTabPage _chromatogramTabPage;
        private readonly ThreeDViewerTab _threeDViewerTabPage;
        private readonly MultiMapTabPage _multiMapTab;
        private readonly TableControlShotgun _tableControl;
        private readonly UtilsWf.Msa.MultiSequenceControl _sequenceControl;
        private readonly TabPage _seqTabPage;

        public ViewerControlShotgun(IDorleRaMainForm mainWindow, DorleRaLibS.Base.IWorkflowModel wmodel, IClientModel cmodel, DorleRaLibS.Base.IServerSessionProxy serverSession, bool disableMap) : base(mainWindow, wmodel, cmodel, serverSession, disableMap)
        {
            _viewerSettings = new ViewerSettings { Wmodel = wmodel, Positive = true };
            _viewerData = new DorleRaLibS.Domains.Peptides.Basic.ShotgunViewerData();
            // Points HeatMapData at the same data object the tab pages receive, so the settings
            // and the tabs refer to one shotgun data set.
            _viewerSettings.HeatMapData = _viewerData;

            _heatMapTabPage = new DorleRaLib.Forms.HeatMap.HeatMapTabPage(_viewerSettings, _viewerData);
            _ms1SpectrumTabPage = new Ms1SpectrumTabPage(_viewerSettings);
            _ms2SpectrumTabPage = new Ms2SpectrumTabPage(_viewerSettings, _viewerData);
            _peptideControlTabPage = new DorleRaLib.Forms.PeptideViewer.PeptideControlTabPage(_viewerSettings);
            _chromatogramTabPage = new DorleRaLib.Forms.ChromatogramViewer.ChromatogramTabPage(_viewerSettings, _viewerData);
            _threeDViewerTabPage = new ThreeDViewerTab(_viewerSettings, _viewerData);
            _multiMapTab = new MultiMapTabPage(_viewerSettings, _viewerData);
            _tableControl = new TableControlShotgun(_viewerSettings) {Dock = DockStyle.Fill};
            _sequenceControl = new UtilsWf.Msa.MultiSequenceControl { Dock = DockStyle.Fill };
            _seqTabPage = new TabPage(Properties.Resources.ViewerControl_ProteinSequenceTabpage);
            _seqTabPage.Controls.Add(_sequenceControl);
            // The table control and the sequence view share one sequence model. That model's
            // tracks button is put on the sequence view, and the table control keeps a reference
            // to the view.
            _tableControl.MultiSequenceModel = new DorleRaLib.Sequence.DorleRaMultiSequenceModel();
            _sequenceControl.Model = _tableControl.MultiSequenceModel;
            _sequenceControl.AddButton(_tableControl.MultiSequenceModel.GetTracksButton());
            _tableControl.SequenceWindow = _sequenceControl;

            GenerateGrid();

            // Raw files reach this control through this main-window event. Runs are added first,
            // and the result folder is then computed from the same paths. Only a non-null folder
            // loads results and fills the result tables and AddModButtons; RawFilePaths is updated
            // either way.
            MainWindow.LoadRawFiles += (object sender, string[] args) =>
            {
                foreach (var rawfile in args)
                {
                    _viewerData.AddRun(rawfile);
                }

                // Load precomputed results into viewer and fill all tables 
                var resultFolder = _viewerData.InitCombinedData(args);
                if (resultFolder != null)
                {
                    _viewerData.LoadCombinedFolder(resultFolder);
                    _tableControl.SetResultTables(resultFolder, _viewerData);
                    _tableControl.AddModButtons();
                }
                _viewerSettings.RawFilePaths = args.ToArray();
            };
            // A true argument hides the floating windows; false shows them.
            MainWindow.ViewerTabSelected += (object sender, bool b) =>
            {
                if (!b) _gridWithFloatingTabs.ShowAllWindows();
                else _gridWithFloatingTabs.HideAllWindows();
            };

            // Rebuilds the layout around the same tab page and table control instances created
            // above.
            MainWindow.ResetViewerLayout += (object sender, EventArgs s) =>
            {
                _gridWithFloatingTabs.Clear();
                Controls.Clear();
                GenerateGrid();
            };
        }

        /// <summary>
        /// Uses 2 rows by 3 columns with fractions 0.7/0.3 and 0.5/0.25/0.25. The heat map gets its
        /// own tab control. Spectra, chromatogram, 3D and multi-map share a second, and the peptide
        /// and sequence pages share a third. The last tab control holds the four pages exposed by
        /// the table control.
        /// </summary>
        private void GenerateGrid()
        {
            _gridWithFloatingTabs = new FloatingTabs.GridWithFloatingTabs(System.Drawing.Color.LightBlue) { Dock = DockStyle.Fill };

            _gridWithFloatingTabs.SetRowsCols(2, 3,
                new[] { .7, .3 }, new[] { .5, .25, .25 });

            Controls.Add(_gridWithFloatingTabs);

            _tabControls.Clear();

            var fc = new FloatingTabs.FloatingTabControl(_tabControls);
            fc.TabPages.Add(_heatMapTabPage);
            _gridWithFloatingTabs.AddNewFloatingTabControl(fc, (0, 0, 1, 2));

            fc = new FloatingTabs.FloatingTabControl(_tabControls) { TabPages = { _ms1SpectrumTabPage, _ms2SpectrumTabPage, _chromatogramTabPage, _threeDViewerTabPage, _multiMapTab } };
            _gridWithFloatingTabs.AddNewFloatingTabControl(fc, (1, 0, 1, 1));

            fc = new FloatingTabs.FloatingTabControl(_tabControls) { TabPages = { _peptideControlTabPage, _seqTabPage } };
            _gridWithFloatingTabs.AddNewFloatingTabControl(fc, (1, 1, 1, 1));

            fc = new FloatingTabs.FloatingTabControl(_tabControls) { TabPages = { _tableControl.ScansTabPage, _tableControl.IdentificationsTabPage, _tableControl.FaturesTabPage, _tableControl.MetadataTabPage } };
            _gridWithFloatingTabs.AddNewFloatingTabControl(fc, (2, 0, 1, 2));

            _gridWithFloatingTabs.ArrangeControls();
        }
    }
}
