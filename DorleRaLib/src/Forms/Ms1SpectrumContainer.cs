/*
 * Builds an MS1 spectrum viewer with two toolstrips docked at the top. The first strip sends
 * navigation, zoom, settings and export clicks to the viewer. The second has a log toggle, a
 * fixed-scale toggle, a scan number box with a go button, and a plot-style dropdown. The settings
 * object links the scan box both ways: the go button writes the zero-based SelectedMs1Index, and a
 * PropertyChanged handler writes it back as a one-based number.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using DorleRaLibS.Graph;

namespace DorleRaLib.Forms
{
    /// <summary>
    /// Control that holds the Ms1 spectrum viewer and the toolstrips
    /// </summary>
    public class Ms1SpectrumContainer : Control
    {
        private readonly ToolStripTextBox ms1SpectrumNumberTextBox;
        public EventHandler<int> SelectMs1FromInput;
        private readonly SpectrumViewerToolStrip ts1;
        private IMs1SpectrumSettings _settings;

        public Ms1SpectrumContainer(IMs1SpectrumSettings settings)
        {
            {
                _settings = settings;

                ms1SpectrumViewer = new Ms1SpectrumViewerNew(settings);
                //Setup spectrum viewer toolstrip
                ts1 = new SpectrumViewerToolStrip();

                ts1.MoveLeft.Click += (sender, args) => ms1SpectrumViewer.MoveLeft();
                ts1.MoveRight.Click += (sender, args) => ms1SpectrumViewer.MoveRight();
                ts1.ZoomIn.Click += (sender, args) => ms1SpectrumViewer.ZoomIn();
                ts1.ZoomOut.Click += (sender, args) => ms1SpectrumViewer.ZoomOut();
                ts1.FullRange.Click += (sender, args) => ms1SpectrumViewer.FullRange();
                ts1.GotoFirst.Click += (sender, args) => ms1SpectrumViewer.GoToFirstScan();
                ts1.GotoPrevious.Click += (sender, args) => ms1SpectrumViewer.GoToPreviousScan();
                ts1.GotoNext.Click += (sender, args) => ms1SpectrumViewer.GoToNextScan();
                ts1.GotoLast.Click += (sender, args) => ms1SpectrumViewer.GoToLastScan();
                ts1.tools.Click += (sender, args) => ms1SpectrumViewer.PropertiesButtonClick();
                // Packs the selected MS1 index and the lower and upper bounds from GetZoom into a
                // new tuple stored in ShowMs1RegionInMap.
                ts1.showInMap.Click += (sender, args) =>
                {
                    ms1SpectrumViewer.GetZoom(out var lower, out var upper);
                    _settings.ShowMs1RegionInMap = new Tuple<int, double, double>(_settings.SelectedMs1Index, lower, upper);
                };
                ts1.exportGraphics.Click += (sender, args) => ms1SpectrumViewer.SaveAs();

                //Setup container toolstrip
                var ts2 = new ToolStrip();
                // With CheckOnClick, Checked is flipped before Click runs, so the handler sees the
                // new state.
                var log = new MqToolStripButton()
                {
                    CheckOnClick = true,
                    Image = Properties.Resources.logButton,
                    ToolTipText = Properties.Resources.ViewerControl_CreateMs1SpectrumViewerTabPage_Log
                };
                log.Click += (sender, args) =>
                {
                    ms1SpectrumViewer.Logarithmic = log.Checked;
                };
                ts2.Items.Add(log);
                // Starts checked, which means a dynamic scale. Clicking sets FixedScale to the
                // opposite of Checked.
                var dynamicScale = new MqToolStripButton()
                {
                    CheckOnClick = true,
                    Image = Properties.Resources.logButton,
                    ToolTipText = Properties.Resources.ViewerControl_CreateMs1SpectrumViewerTabPage_Fixed_y_axis,
                    Checked = true,
                };
                dynamicScale.Click += (sender, args) =>
                {
                    ms1SpectrumViewer.FixedScale = !dynamicScale.Checked;
                };
                ts2.Items.Add(dynamicScale);
                

                // Stays empty until SelectedMs1Index first changes.
                ms1SpectrumNumberTextBox = new ToolStripTextBox()
                {
                    Width = 98,
                    Height = 22,
                    ToolTipText = Properties.Resources.ViewerControl_CreateMs1SpectrumViewerTabPage_Scan_number,
                    Text = ""
                };
                var goButton = new MqToolStripButton()
                {
                    Image = Properties.Resources.goButton,
                    ToolTipText = Properties.Resources.ViewerControl_CreateMs1SpectrumViewerTabPage_Go
                };
                ts2.Items.Add(ms1SpectrumNumberTextBox);
                goButton.Click += (sender, args) =>
                {
                    // Input that is not an integer is ignored. The number is one-based, so typing
                    // 5 sets index 4.
                    if (!int.TryParse(ms1SpectrumNumberTextBox.Text, out var ms1ScanNumber)) return;
                    ms1SpectrumViewer.Settings.SelectedMs1Index = ms1ScanNumber-1;
                };
                // Reacts only to SelectedMs1Index and shows it one-based, so index 4 shows "5".
                // This keeps the box in step with the navigation buttons.
                ms1SpectrumViewer.Settings.PropertyChanged += (sender, args) =>
                {
                    if (args.PropertyName != nameof(settings.SelectedMs1Index)) return;
                    ms1SpectrumNumberTextBox.Text = (settings.SelectedMs1Index + 1).ToString();
                };
                ts2.Items.Add(goButton);
                //Add display style dropdown button
                var displayStyleButton = new DisplayStyleButton();
                // The event argument is cast straight to SpectrumPlotStyle; any other type makes
                // the cast throw.
                displayStyleButton.Selectionchanged += (sender, o) =>
                {
                    ms1SpectrumViewer.SpectrumPanel.Style = (SpectrumPlotStyle) o;
                };
                ts2.Items.Add(displayStyleButton);

                //Setup positions
                ts1.Dock = DockStyle.Top;
                // ts1 is added last, so WinForms docks it above ts2. The Fill viewer takes the
                // space both strips leave.
                ts2.Dock = DockStyle.Top;
                ms1SpectrumViewer.Dock = DockStyle.Fill;
                ms1SpectrumViewer.BringToFront();
                Controls.Add(ms1SpectrumViewer);
                Controls.Add(ts2);
            }
            Controls.Add(ts1);
        }

        public Ms1SpectrumViewerNew ms1SpectrumViewer { get; }


        /// <summary>
        /// A button that handles the display style setting
        /// </summary>
        public class DisplayStyleButton : MqToolStripSplitButton
        {
            /// <summary>
            /// Three items carry SpectrumPlotStyle tags. Lines starts checked and selected,
            /// matching the button text.
            /// </summary>
            public DisplayStyleButton()
            {
                Width = 120;
                Height = 20;
                Margin = new Padding(0, 1, 1, 1);
                Text = Properties.Resources.ViewerControl_SetDisplayStyleButton_Lines;
                ToolTipText = Properties.Resources.ViewerControl_GetDisplayStyleButton_Display_style;

                DropDownItems.Add(new ToolStripMenuItem()
                {
                    Text = Properties.Resources.ViewerControl_SetDisplayStyleButton_Lines,
                    Checked = true,
                    Tag = SpectrumPlotStyle.Lines
                });
                DropDownItems.Add(new ToolStripMenuItem()
                {
                    Text = Properties.Resources.ViewerControl_SetDisplayStyleSticks_Sticks,
                    Tag = SpectrumPlotStyle.Sticks
                });
                DropDownItems.Add(new ToolStripMenuItem()
                {
                    Text = Properties.Resources.ViewerControl_SetDisplayStyleLinesAndPoints_Lines_and_points,
                    Tag = SpectrumPlotStyle.LinesAndPoints
                });
                SelectedItem = DropDownItems[0];
            }
        }
    }
}
