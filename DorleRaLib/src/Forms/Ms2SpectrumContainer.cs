/*
 * Builds the MS/MS spectrum view, in which tab pages host a container that pairs a spectrum plot
 * with a navigation toolstrip. The base tab page creates the container, and each subclass decides
 * where it sits: either directly on the page, or in the top half of a split with peptide tabs
 * below. Zoom and move buttons act directly on the plot's bottom axis. Scan navigation and "show
 * in map" only write new values into the shared settings object (SelectedMs2Indices,
 * ShowMs2RegionInMap). The container never reads the data itself except to get the scan count.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using BaseLib.Forms.Base;
using BaseLibS.Graph;
using DorleRaLibS.Domains.Peptides.Basic;
using DorleRaLibS.Graph;

namespace DorleRaLib.Forms
{
    internal class Ms2SpectrumTabPageBase : TabPage
    {
        public Ms2SpectrumContainer Ms2SpectrumContainer { get; set; }

        public Ms2SpectrumTabPageBase(IMs2SpectrumSettings settings, IMs2SpectrumData data)
        {
            Text = Properties.Resources.ViewerControl_CreateMs2SpectrumViewerTabPage_MS_MS_spectra;
            Enabled = true;
            // The container is created here but not added to this page's Controls; each subclass
            // places it, either straight on the page or inside a split panel.
            this.Ms2SpectrumContainer = new Ms2SpectrumContainer(settings, data);
            this.Ms2SpectrumContainer.Dock = DockStyle.Fill;
        }
    }

    internal class Ms2SpectrumWithSequenceTabPage : Ms2SpectrumTabPageBase
    {
        private readonly DorleRaLib.Forms.PeptideViewer.PeptideControlTabPage _peptideControlTabPage;
        
        private readonly SplitContainer _splitContainer;
        private readonly TabControl _lowerTabControl;

        public Ms2SpectrumWithSequenceTabPage(IMs2SpectrumSettings spectrumSettings, IMs2SpectrumData data, IPeptideControlSettings peptideControlSettings)
            : base(spectrumSettings, data)
        {
            // The peptide page becomes the only tab of the lower tab control.
            _peptideControlTabPage = new Forms.PeptideViewer.PeptideControlTabPage(peptideControlSettings)
            {
                Dock = DockStyle.Fill,
            };

            _lowerTabControl = new TabControl
            {
                Dock = DockStyle.Fill,
                Margin = new Padding(0)
            };

            _lowerTabControl.TabPages.Add(_peptideControlTabPage);

            // Horizontal orientation stacks the panels vertically, so Panel1 (the spectrum) is on
            // top and Panel2 (the peptide tabs) is below.
            _splitContainer = new SplitContainer
                {
                    Dock = DockStyle.Fill,
                    Orientation = Orientation.Horizontal,
                    SplitterDistance = 294
                };

            _splitContainer.Panel1.Controls.Add(Ms2SpectrumContainer);
            _splitContainer.Panel2.Controls.Add(_lowerTabControl);

            Controls.Add(_splitContainer);
        }
    }

    internal class Ms2SpectrumTabPage : Ms2SpectrumTabPageBase
    {
        public Ms2SpectrumTabPage(IMs2SpectrumSettings settings, IMs2SpectrumData data)
            : base(settings, data)
        {
            Controls.Add(Ms2SpectrumContainer);
        }
    }

    /// <summary>
    /// Hosts the spectrum plot under a toolstrip and maps each toolstrip button to an axis
    /// operation or a change of the selected MS/MS scan in the settings.
    /// </summary>
    public class Ms2SpectrumContainer : Control
    {
        private readonly ToolStripTextBox _spectrumNumberTextBox;

        private readonly SpectrumViewerToolStrip ts1;
        public EventHandler<int> SelectMs1FromInput;
        /// <summary>
        /// Carries the same tuple shape that the show-in-map handler writes to ShowMs2RegionInMap:
        /// scan index, then the lower and upper axis bounds.
        /// </summary>
        public EventHandler<Tuple<int, double, double>> ShowMsRegionInMap;

        private Ms2SpectrumPlot spectrumPlot;
        private readonly Ms2SpectrumPanel spectrumPanel;
        private readonly IMs2SpectrumData _data;
        private readonly IMs2SpectrumSettings _settings;

        public Ms2SpectrumContainer(IMs2SpectrumSettings settings, IMs2SpectrumData data)
        {
            _settings = settings;
            _data = data;
            // Size and Location are only initial values; once the plot is docked with Fill inside
            // the container, its size follows the container's.
            spectrumPlot = new Ms2SpectrumPlot(data, settings)
            {
                BackColor = Color.White,
                Dock = DockStyle.Fill,
                FillColor = Color.White,
                LabelFont = new Font2("Arial Unicode MS", 10F),
                LineColor = Color2.FromArgb(0, 0, 0),
                LineWidth = 0.5F,
                Location = new Point(0, 0),
                Logarithmic = false,
                MajorTickLength = 6,
                MajorTickLineWidth = 0.5F,
                Margin = new Padding(0),
                MinorTickLength = 3,
                MinorTickLineWidth = 0.5F,
                Name = "spectrumPlot",
                NumbersFont = new Font2("Arial", 8F),
                Size = new Size(600, 369),
                TabIndex = 9,
            };

            ts1 = new SpectrumViewerToolStrip();
            ts1.MoveLeft.Click += (sender, args) => MoveLeft();
            ts1.MoveRight.Click += (sender, args) => MoveRight();
            ts1.ZoomIn.Click += (sender, args) => ZoomIn();
            ts1.ZoomOut.Click += (sender, args) => ZoomOut();
            ts1.FullRange.Click += (sender, args) => FullRange();
            ts1.GotoFirst.Click += (sender, args) => GoToFirstScan();
            ts1.GotoPrevious.Click += (sender, args) => GoToPreviousScan();
            ts1.GotoNext.Click += (sender, args) => GoToNextScan();
            ts1.GotoLast.Click += (sender, args) => GoToLastScan();
            ts1.tools.Click += (sender, args) => PropertiesButtonClick();
            ts1.showInMap.Click += (sender, args) =>
            {
                // The visible range of the bottom axis is read first, and then paired with the
                // first selected index. For example, a selection of {12} with the axis zoomed to
                // 400–900 yields (12, 400, 900); with no selection, nothing is written.
                var from = spectrumPlot.BottomAxis.ZoomMin;
                var to = spectrumPlot.BottomAxis.ZoomMax;
                if (_settings.SelectedMs2Indices == null ||
                    _settings.SelectedMs2Indices.Count == 0) return;
                _settings.ShowMs2RegionInMap = new Tuple<int, double, double>(_settings.SelectedMs2Indices.First(), from, to);
            };


            ts1.Dock = DockStyle.Top;

            spectrumPlot.Dock = DockStyle.Fill;
            spectrumPlot.BringToFront();
            // The toolstrip is added after the plot, so it sits behind it in z-order and is docked
            // first, taking the top strip. The Fill-docked plot then takes the rest.
            Controls.Add(spectrumPlot);
            Controls.Add(ts1);
        }


        private void PropertiesButtonClick()
        {
            // The dialog edits the plot's SpectrumPanel. Invalidate(true) repaints child controls
            // too, so the edited properties show at once.
            SpectrumPanelPropertiesDialog.Show(spectrumPlot.SpectrumPanel, spectrumPlot);
            spectrumPlot.Invalidate(true);
        }

        private void ZoomIn()
        {
            var axisView = spectrumPlot.BottomAxis;
            var control = spectrumPlot.BottomAxisControl;
            // The step length comes from the bottom axis control's current width and height
            // through GetLength. The zoom and move methods all use this same length.
            axisView.ZoomIn(axisView.GetLength(control.Width,control.Height));
        }

        private void ZoomOut()
        {
            var axisView = spectrumPlot.BottomAxis;
            var control = spectrumPlot.BottomAxisControl;
            axisView.ZoomOut(axisView.GetLength(control.Width, control.Height));
        }

        private void FullRange()
        {
            spectrumPlot.BottomAxis.FullZoom();
            // Resets the axis to its full range, then runs the plot's bottom-axis double-click
            // handling.
            spectrumPlot.BottomAxisDoubleClick();
        }

        private void MoveLeft()
        {
            var axisView = spectrumPlot.BottomAxis;
            var control = spectrumPlot.BottomAxisControl;
            // Left pairs with the axis's MoveDown and right with MoveUp, each using the same
            // GetLength step as zooming.
            axisView.MoveDown(axisView.GetLength(control.Width, control.Height));
        }

        private void MoveRight()
        {
            var axisView = spectrumPlot.BottomAxis;
            var control = spectrumPlot.BottomAxisControl;
            axisView.MoveUp(axisView.GetLength(control.Width, control.Height));
        }

        /// <summary>
        /// Each navigation method uses only the first selected index and assigns a new one-element
        /// list, so a multiple selection collapses to one scan; for example, {5, 8} becomes {4}. A
        /// missing or empty selection leaves everything unchanged.
        /// </summary>
        internal void GoToPreviousScan()
        {
            if (_settings.SelectedMs2Indices == null || _settings.SelectedMs2Indices.Count == 0) return;
            var pos = _settings.SelectedMs2Indices.First();
            // At index 0 the method stops, with no wrap-around to the last scan.
            if (pos == 0) return;
            var next = --pos;
            _settings.SelectedMs2Indices = new List<int> { next };
        }

        internal void GoToFirstScan()
        {
            if (_settings.SelectedMs2Indices == null || _settings.SelectedMs2Indices.Count == 0) return;
            var pos = _settings.SelectedMs2Indices.First();
            // When the first scan is already selected, the selection is not reassigned.
            if (pos == 0) return;
            var next = 0;
            _settings.SelectedMs2Indices = new List<int> { next };
        }

        internal void GoToNextScan()
        {
            if (_settings.SelectedMs2Indices == null || _settings.SelectedMs2Indices.Count == 0) return;
            // The upper bound is the MS/MS scan count of the selected file and polarity. With 100
            // scans, position 99 stops, while position 42 moves to 43.
            var max = _data.GetMs2Count(_settings.SelectedFileIndex, _settings.Positive);
            var pos = _settings.SelectedMs2Indices.First();
            if (pos >= max - 1) return;
            var next = ++pos;
            _settings.SelectedMs2Indices = new List<int> { next };
        }

        internal void GoToLastScan()
        {
            if (_settings.SelectedMs2Indices == null || _settings.SelectedMs2Indices.Count == 0) return;
            var max = _data.GetMs2Count(_settings.SelectedFileIndex, _settings.Positive);
            var pos = _settings.SelectedMs2Indices.First();
            // With max = 0, any non-negative position returns here, so index -1 is never written.
            // A position already at max - 1 is reassigned to the same value.
            if (pos >= max) return;
            var next = max - 1;
            _settings.SelectedMs2Indices = new List<int> { next };
        }

        /// <summary>
        /// A split button offering three plot styles. Each menu item's Tag holds its
        /// SpectrumPlotStyle, and the first item (Lines) starts checked and selected, matching the
        /// button text.
        /// </summary>
        public class DisplayStyleButton : MqToolStripSplitButton
        {
            public DisplayStyleButton()
            {
                Width = 120;
                Height = 20;
                Margin = new Padding(0, 1, 1, 1);
                Text = Properties.Resources.ViewerControl_SetDisplayStyleButton_Lines;
                ToolTipText = Properties.Resources.ViewerControl_GetDisplayStyleButton_Display_style;

                DropDownItems.Add(new ToolStripMenuItem { Text = Properties.Resources.ViewerControl_SetDisplayStyleButton_Lines, Checked = true, Tag = DorleRaLibS.Graph.SpectrumPlotStyle.Lines });
                DropDownItems.Add(new ToolStripMenuItem { Text = Properties.Resources.ViewerControl_SetDisplayStyleSticks_Sticks, Tag = DorleRaLibS.Graph.SpectrumPlotStyle.Sticks });
                DropDownItems.Add(new ToolStripMenuItem { Text = Properties.Resources.ViewerControl_SetDisplayStyleLinesAndPoints_Lines_and_points, Tag = DorleRaLibS.Graph.SpectrumPlotStyle.LinesPoints });

                SelectedItem = DropDownItems[0];
            }
        }
    }
}
