/*
 * Hosts a heat map with a third-dimension slider and a toolbar, keeping them in step through one
 * shared IHeatMapSettings instance. Most toolbar buttons forward directly to the HeatMapPanel; the
 * others toggle flags on the heat map and then trigger a repaint. Slider events write the z-index
 * range, resolution and visible data into the settings and reset the axes, and then invalidate the
 * heat map so it redraws. HasIonMobility shows or hides the slider, and turning it off resets the
 * z range to -1. A separate presenter loads DIA isolation ranges for the selected raw file into a
 * view and invalidates the heat map when a different slice is chosen.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using BaseLib.Forms;
using DorleRaLibS.Base;
using DorleRaLibS.Data;
using DorleRaLibS.Domains.Peptides.Data;
using DorleRaLibS.Graph;
using Point = BaseLibS.Graph.Point2;

namespace DorleRaLib.Forms.HeatMap
{
    public class HeatMapControl : UserControl
    {
        private bool _hasIonMobility;
        private readonly IHeatMapSettings _heatMapSettings;

        private readonly ToolStripButton _killProcessesButton = new MqToolStripButton
        {
            Image = Properties.Resources.killProcessesButton,
            ToolTipText = "Kill sub-processes",
        };

        private readonly ToolStripButton _exportGraphicsButton = new MqToolStripButton
        {
            Image = Properties.Resources.pdf_icon_small,
            ToolTipText = "Export graphics",
        };

        private readonly ToolStripButton _propertiesButton = new MqToolStripButton
        {
            Image = Properties.Resources.propertiesButton_Image,
            ToolTipText = "Properties",
        };

        private readonly ToolStripButton _overlayPointsButton = new MqToolStripButton
        {
            Image = Properties.Resources.loadPointsButton,
            ToolTipText = "Overlay points"
        };

        private readonly ToolStripButton _colorScaleButton = new MqToolStripButton
        {
            Image = Properties.Resources.colorzc,
            ToolTipText = "Color scale"
        };

        private readonly ToolStripButton _logarithmicIntensitiesButton = new MqToolStripButton
        {
            Image = Properties.Resources.logButton,
            ToolTipText = "Logarithmic intensities"
        };

        private readonly ToolStripButton _massInfoButton = new MqToolStripButton
        {
            Image = Properties.Resources.massInfoButton_Image,
            ToolTipText = "Mass info"
        };

        private readonly ToolStripButton _clearTracesButton = new MqToolStripButton
        {
            Image = Properties.Resources.clearTracesButton,
            ToolTipText = "Clear traces"
        };

        private readonly ToolStripButton _showTracesButton = new MqToolStripButton
        {
            Image = Properties.Resources.showTracesButton,
            ToolTipText = "Show traces"
        };

        private readonly ToolStripButton _deleteWindowButton = new MqToolStripButton
        {
            Image = Properties.Resources.windowDelete,
            ToolTipText = "Delete window"
        };

        private readonly ToolStripButton _setWindowToCurrentZoomButton = new MqToolStripButton
        {
            Image = Properties.Resources.windowToCurrentZoom,
            ToolTipText = "Set window to curent zoom"
        };

        private readonly ToolStripButton _zoomToWindowButton = new MqToolStripButton
        {
            Image = Properties.Resources.windowZoom,
            ToolTipText = "Zoom to window"
        };

        private readonly ToolStripButton _defineWindowButton = new MqToolStripButton
        {
            Image = Properties.Resources.windowDefine,
            ToolTipText = "Define window"
        };

        private ToolStrip _toolStrip;

        private HeatMapPanel _heatMapPanel;
        public float ImResolution { get; set; } = 0;
        public HeatMapPanel HeatMapPanel => _heatMapPanel;

        public ThirdDimensionSelectorControl Slider;

        public HeatMapControl(IHeatMapSettings heatMapSettings)
        {
            _heatMapSettings = heatMapSettings;
            // Must run before the subscriptions below, because Slider and _heatMapPanel are only
            // created inside IniComponent.
            IniComponent();
            // Shown only when the build is not flagged as a public version.
            _killProcessesButton.Visible = !Utils.BuildType.publicVersion;
            Slider.ThirdDimensionTypeChanged += SliderOnThirdDimensionTypeChanged;
            Slider.ThirdDimensionValueChanged += SliderOnThirdDimensionValueChanged;
            _heatMapPanel.OnVerticalZoomChange += HeatMapPanelOnVerticalZoomChange;
            // Starts hidden; it becomes visible only when HasIonMobility is set to true.
            Slider.Visible = false;
            // The slider receives the same settings object, so values it writes are read by the
            // heat map.
            Slider.HeatMapSettings = _heatMapSettings;
            _defineWindowButton.Click += (sender, args) => _heatMapPanel.DefineWindow();
            _zoomToWindowButton.Click += (sender, args) => _heatMapPanel.ZoomToWindow();
            _setWindowToCurrentZoomButton.Click += (sender, args) => _heatMapPanel.SetWindowToZoom();
            _deleteWindowButton.Click += (sender, args) => _heatMapPanel.DeleteWindow();
            // Flips the trace flag, marks the heat map image stale, and requests a repaint.
            // Without the first invalidation, the repaint could reuse an image drawn with the old
            // flag.
            _showTracesButton.Click += (sender, args) =>
            {
                _heatMapPanel.HeatMap.ShowTraces = !_heatMapPanel.HeatMap.ShowTraces;
                _heatMapPanel.HeatMap.InvalidateImage();
                _heatMapPanel.HeatMap.Invalidate();
            };
            _clearTracesButton.Click += (sender, args) => _heatMapPanel.MassInfoStrip.Clear();
            // Opens a modal mass-info editor on the settings' MassInfoData. Nothing is updated
            // unless the dialog returns OK and reports a change. After such a change, the mass
            // info strip is invalidated and repainted, and the mass lists are shown if the data
            // has anything to show, or hidden otherwise.
            _massInfoButton.Click += (sender, args) =>
            {
                var massInfoForm = new MassInfoForm(_heatMapPanel.HeatMap.HeatMapSettings.MassInfoData,
                    _heatMapPanel.HeatMap.HeatMapSettings.Wmodel);
                if (massInfoForm.ShowDialog() != DialogResult.OK || !massInfoForm.Changed) 
                    return;
                _heatMapPanel.MassInfoStrip.InvalidateData();
                _heatMapPanel.MassInfoStrip.Invalidate();
                if (_heatMapPanel.HeatMap.HeatMapSettings.MassInfoData.ShowAnything)
                {
                    _heatMapPanel.HeatMap.HeatMapSettings.ShowMassLists();
                    return;
                }
                _heatMapPanel.HeatMap.HeatMapSettings.HideMassLists();
            };
            // Toggles logarithmic display and copies the new state into the color scale so both
            // always agree. The colors form is then repainted together with its child controls.
            _logarithmicIntensitiesButton.Click += (sender, args) =>
            {
                _heatMapPanel.HeatMap.IsLog = !_heatMapPanel.HeatMap.IsLog;
                _heatMapSettings.ColorScale.IsLogarithmic = _heatMapPanel.HeatMap.IsLog;
                _heatMapPanel.ColorsForm.BringToFront();
                _heatMapPanel.ColorsForm.Invalidate(true);
            };
            _colorScaleButton.Click += (sender, args) => _heatMapPanel.ColorsForm.ShowDialog();
            // Lets the user pick one tab-separated text file; its points are overlaid only if the
            // dialog returns OK.
            _overlayPointsButton.Click += (sender, args) =>
            {
                var dialog = new OpenFileDialog
                {
                    Multiselect = false,
                    Filter = Properties.Resources.HeatMapControlMs_HeatMapControlMs_Tab_Separated_Files____txt____txt,
                };
                if (dialog.ShowDialog() == DialogResult.OK)
                {
                    _heatMapPanel.HeatMap.AddPointList(dialog.FileName);
                }
            };

            _propertiesButton.Click += (sender, args) => _heatMapPanel.Configure();
            _exportGraphicsButton.Click += (sender, args) => _heatMapPanel.SaveAs();
            _killProcessesButton.Click += (sender, args) =>
            {
            };
        }

        /// <summary>
        /// The order matters: the overview is invalidated first, the new range and resolution are
        /// stored, and only then is the data invalidated and a repaint requested. Range.Item1
        /// becomes ZIndMin and Item2 becomes ZIndMax; for a range (3, 7), the heat map redraws
        /// using indices 3 to 7.
        /// </summary>
        private void SliderOnThirdDimensionValueChanged(object sender, ThirdDimensionValuesChangedEvent e)
        {
            _heatMapPanel.HeatMap.InvalidateOverview();
            _heatMapSettings.ZIndMin = e.Range.Item1;
            _heatMapSettings.ZIndMax = e.Range.Item2;
            _heatMapSettings.Resolution = e.Resolution;
            _heatMapPanel.HeatMap.InvalidateData(true);
            _heatMapPanel.HeatMap.Invalidate();
        }

        /// <summary>
        /// Changing the third-dimension type swaps what is plotted. The horizontal axis takes
        /// XRange with the first label, and the vertical axis takes YRange with the second label.
        /// </summary>
        private void SliderOnThirdDimensionTypeChanged(object sender, ThirdDimensionTypeChangedEvent e)
        {
            _heatMapSettings.VisibleData = e.Visible;
            SetHorizontalAxis(e.XRange.Item1, e.XRange.Item2, e.Labels.Item1);
            SetVerticalAxis(e.YRange.Item1, e.YRange.Item2, e.Labels.Item2);
        }

        /// <summary>
        /// Setting false hides the slider and writes -1 to both ZIndMin and ZIndMax. Setting true
        /// only shows the slider, so the z range keeps its old values until the slider reports new
        /// ones.
        /// </summary>
        public bool HasIonMobility
        {
            get => _hasIonMobility;
            set
            {
                Slider.Visible = value;
                _hasIonMobility = value;
                if (!_hasIonMobility)
                {
                    _heatMapSettings.ZIndMin = _heatMapSettings.ZIndMax = -1;
                }
            }
        }

        internal void HeatMapPanelOnVerticalZoomChange(object sender, double min, double max)
        {
            if (!HasIonMobility)
                return;
        }

        public void SetDimensionRanges(DorleRaLibS.Graph.IHeatMapData heatMapData, int fileIndex)
        {
            Slider.SetDimensionRanges(heatMapData, fileIndex);
        }

        public void SetVerticalAxis(double minVal, double maxVal, string name) =>
            _heatMapPanel.SetVerticalRange(minVal, maxVal, name);

        public void SetHorizontalAxis(double minVal, double maxVal, string name) =>
            _heatMapPanel.SetHorizontalRange(minVal, maxVal, name);

        /// <summary>
        /// Because WinForms docks from the back of the z-order, the slider added last takes the
        /// very top, the toolbar sits below it, and the panel, brought to the front, fills what
        /// remains.
        /// </summary>
        private void IniComponent()
        {
            // Fixed height of 65 pixels for the top-docked third-dimension selector.
            Slider = new ThirdDimensionSelectorControl { Dock = DockStyle.Top, Height = 65 };

            _toolStrip = new ToolStrip { Dock = DockStyle.Top };
            _toolStrip.Items.AddRange(new ToolStripItem[]
            {
                _defineWindowButton,
                _zoomToWindowButton,
                _setWindowToCurrentZoomButton,
                _deleteWindowButton,
                _showTracesButton,
                _clearTracesButton,
                _massInfoButton,
                _logarithmicIntensitiesButton,
                _colorScaleButton,
                _overlayPointsButton,
                _propertiesButton,
                _exportGraphicsButton,
                _killProcessesButton,
            });

            // The panel shares the same settings instance; m/z runs along the horizontal axis and
            // retention time along the vertical axis.
            _heatMapPanel = new HeatMapPanel(_heatMapSettings)
            {
                Dock = DockStyle.Fill,
                XLabel = "m/z",
                YLabel = "Retention time",
                ZLabel = "Retention time"
            };

            Controls.Add(_heatMapPanel);
            Controls.Add(_toolStrip);
            Controls.Add(Slider);

            _heatMapPanel.BringToFront();
        }
    }
    
    /// <summary>
    /// Connects a raw-file selection to an MS/MS heat map view: it publishes the file's DIA
    /// isolation windows as slices and redraws the heat map when the selected slice changes.
    /// </summary>
    public class MsmsHeatMapPresenter
    {
        private readonly IMsmsHeatMapView view;
        private int rawFileIndex;
        private readonly IServerSessionProxy serverSession;
        private int sliceIndex;

        public MsmsHeatMapPresenter(IServerSessionProxy serverSession, IMsmsHeatMapView view)
        {
            this.view = view;
            this.serverSession = serverSession;
            this.view.DiaSliceSelectedIndexChanged += ViewOnDiaSliceSelectedIndexChanged;
            // Starts at -1 so that the first assignment of any real file index counts as a change
            // and loads slices.
            rawFileIndex = -1;
        }

        /// <summary>
        /// Assigning the current value does nothing, so the raw file is not reopened. Otherwise the
        /// path is requested from the server session, a Run is built, and the DIA ranges of layer 0
        /// are read. Mins and maxs are paired by position; for example, mins {400, 425} and maxs
        /// {425, 450} give slices (400, 425) and (425, 450). Zip stops at the shorter array if the
        /// two lengths differ.
        /// </summary>
        public int RawFileIndex
        {
            get => rawFileIndex;
            set
            {
                if (rawFileIndex == value)
                    return;
                rawFileIndex = value;
                string rawFilePath = serverSession.GetRawFilePath(rawFileIndex);
                Run run = new Run(rawFilePath);

                run.RawFile.GetPosLayer(0).GetDiaRanges(out double[] mins, out double[] maxs);
                (double min, double max)[] tuples = mins.Zip(maxs, (min, max) => (min, max)).ToArray();
                view.Slices = tuples;
            }
        }

        /// <summary>
        /// sliceIndex starts at 0, so a first selection of index 0 is treated as unchanged and
        /// triggers no redraw. A different index is stored, and the heat map data is invalidated
        /// with false and then repainted.
        /// </summary>
        private void ViewOnDiaSliceSelectedIndexChanged(object sender, EventArgs e)
        {
            if (sliceIndex == view.DiaSliceSelectedIndex)
                return;
            sliceIndex = view.DiaSliceSelectedIndex;
            view.HeatMapControl.HeatMapPanel.HeatMap.InvalidateData(false);
            view.HeatMapControl.HeatMapPanel.HeatMap.Invalidate();
        }
    }
}
