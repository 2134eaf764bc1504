/*
 * Toolstrip for the multi-map panel. It exposes public buttons for callers to wire up and keeps
 * three numeric text boxes in sync with the multi-map settings. When raw file paths change, it
 * rebuilds a reused tool window with one checked checkbox per file. MultiMapRawFiles gets a list
 * of all file indices, and the checkbox handlers edit that same list object. Closing the window
 * only hides it, sorts the list and recalculates rows.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;
using DorleRaLibS.Graph;

namespace DorleRaLib.Forms
{
    /// <summary>
    /// Toolstrip for multimap panel
    /// </summary>
    public class MultiMapToolStrip : ToolStrip
    {
        #region Fields

        private readonly IMultiMapSettings _multiMapSettings;
        /// <summary>
        /// Created once and reused. Its Closing handler cancels the close, so the window is never
        /// disposed.
        /// </summary>
        private readonly Form _fileSelectForm;

        /// <summary>
        /// Refresh button
        /// </summary>
        public MqToolStripButton RefreshButton = new MqToolStripButton()
        {
            Image = Properties.Resources.refreshButton,
            ToolTipText = Properties.Resources.ViewerControl_CreateChromatogramRefreshButton_Refresh
        };

        /// <summary>
        /// Button to fit data to panel height
        /// </summary>
        public MqToolStripButton FitHeightButton = new MqToolStripButton()
        {
            Image = Properties.Resources.fitHeightButton,
            ToolTipText = Properties.Resources.ViewerControl_CreateFitHeightButton_Fit_height
        };

        /// <summary>
        /// Fit data to panel with button
        /// </summary>
        public MqToolStripButton FitWidthButton = new MqToolStripButton()
        {
            Image = Properties.Resources.fitWidthButton,
            ToolTipText = Properties.Resources.ViewerControl_CreateFitWidthButton_Fit_width
        };

        /// <summary>
        /// Button to fit data to both height and width of the panel
        /// </summary>
        public MqToolStripButton FitAllButton = new MqToolStripButton()
        {
            Image = Properties.Resources.fitAllButton,
            ToolTipText = Properties.Resources.ViewerControl_CreateFitAllButton_Fit_all
        };

        public MqToolStripButton SaveImageButton = new MqToolStripButton()
        {
            Image = Properties.Resources.pdf_icon_small,
            ToolTipText = Properties.Resources.ViewerControl_CreateSaveImageButton_Save_image
        };

        /// <summary>
        /// Button that shows the file selection control
        /// </summary>
        public MqToolStripButton FileListButton = new MqToolStripButton()
        {
            Image = Properties.Resources.filesButton,
            ToolTipText = Properties.Resources.ViewerControl_FillMapButtons_File_list
        };

        /// <summary>
        /// Button to zoom in on multimap
        /// </summary>
        public MqToolStripButton ZoomInButton = new MqToolStripButton()
        {
            Image = Properties.Resources.zoomInButton,
            ToolTipText = Properties.Resources.ViewerControl_CreateMs1SpectrumViewerTabPage_Zoom_in
        };

        /// <summary>
        /// Button to zoom out on multimap
        /// </summary>
        public MqToolStripButton ZoomOutButton = new MqToolStripButton()
        {
            Image = Properties.Resources.zoomOutButton,
            ToolTipText = Properties.Resources.ViewerControl_CreateMs1SpectrumViewerTabPage_Zoom_out
        };
        /// <summary>
        /// Rows, width and height are text boxes whose edits are parsed into settings.
        /// </summary>
        public ToolStripTextBox RowsButton = new ToolStripTextBox()
        {
            Width = 22,
            AutoSize = false,
            BackColor = DorleRaUtil.unselectedColor,
            ToolTipText = Properties.Resources.ViewerControl_CreateRowsButton__Number_of_rows,
        };

        public ToolStripTextBox WidthButton = new ToolStripTextBox()
        {
            AutoSize = false,
            Width = 22,
            BackColor = DorleRaUtil.unselectedColor,
            ToolTipText = Properties.Resources.ViewerControl_CreateWidthButton_Plot_width
        };

        public ToolStripTextBox HeightButton = new ToolStripTextBox()
        {
            AutoSize = false,
            Width = 22,
            BackColor = DorleRaUtil.unselectedColor,
            ToolTipText = Properties.Resources.ViewerControl_CreateHeightButton_Plot_height
        };

        /// <summary>
        /// Offers MS and MS/MS; no selection handler is attached in this class.
        /// </summary>
        internal VisibleDataSplitButton VisibleDataButton = new VisibleDataSplitButton();

        #endregion

        /// <summary>
        /// Constructor
        /// </summary>
        public MultiMapToolStrip(IRawFileSettings rawFileSettings, IMultiMapSettings multiMapSettings)
        {
            _multiMapSettings = multiMapSettings;

            // The order added here is the left-to-right order on the strip.
            Items.Add(RefreshButton);
            Items.Add(FileListButton);
            Items.Add(ZoomInButton);
            Items.Add(ZoomOutButton);
            Items.Add(FitHeightButton);
            Items.Add(FitWidthButton);
            Items.Add(FitAllButton);
            Items.Add(RowsButton);
            Items.Add(WidthButton);
            Items.Add(HeightButton);
            Items.Add(VisibleDataButton);
            Items.Add(SaveImageButton);

            _fileSelectForm = new Form()
            {
                FormBorderStyle = FormBorderStyle.SizableToolWindow,
                AutoScroll = true,
                TopMost = true
            };
            // Cancelling keeps the window for reuse. Sorting restores index order after toggles:
            // with [2, 0, 1] after re-checking file 1, closing gives [0, 1, 2].
            _fileSelectForm.Closing += (sender, args) =>
            {
                args.Cancel = true;
                _fileSelectForm.Hide();
                _multiMapSettings.MultiMapRawFiles.Sort();
                _multiMapSettings.AutoSetRows();
            };

            rawFileSettings.PropertyChanged += (sender, args) =>
            {
                if (args.PropertyName != nameof(rawFileSettings.RawFilePaths)) return;
                _fileSelectForm.Controls.Clear();
                var rawFileList = new List<int>();
                // Going backwards with Dock Top puts file 0 at the top of the window. The list
                // starts in descending order, such as [2, 1, 0].
                for (int i = rawFileSettings.RawFileNames.Length - 1; i >= 0; i--)
                {
                    var c = new CheckBox()
                    {
                        Text = rawFileSettings.RawFileNames[i],
                        Dock = DockStyle.Top,
                        Checked = true,
                        Tag = i
                    };
                    c.CheckStateChanged += (s, a) =>
                    {
                        var control = (CheckBox) s;
                        var fileId = (int) control.Tag;
                        // Remove before a conditional Add keeps an index in the list at most once.
                        // A re-checked file moves to the end.
                        rawFileList.Remove(fileId);
                        if (control.Checked)
                            rawFileList.Add(fileId);
                    };
                    _fileSelectForm.Controls.Add(c);
                    rawFileList.Add(i);
                }
                _multiMapSettings.MultiMapRawFiles = rawFileList;
                _multiMapSettings.AutoSetRows();
            };

            FileListButton.Click += (sender, args) =>
            {
                // Does nothing when there are no raw files or the window is already showing.
                if (rawFileSettings.RawFileNames == null) return;
                if (rawFileSettings.RawFileNames.Length == 0) return;
                if (_fileSelectForm.Visible) return; //If element is already visible, do not display a new window
                // Converts the button's position on the strip to screen coordinates, so the
                // 250×250 window opens at the button's top-left.
                var actualLocation = PointToScreen(FileListButton.Bounds.Location);
                _fileSelectForm.Show();
                _fileSelectForm.SetBounds(actualLocation.X, actualLocation.Y, 250, 250);
            };
            // Fills the boxes once before subscribing, so they show current values from the start.
            UpdatePlotInfos();
            _multiMapSettings.PropertyChanged += (sender, args) =>
            {
                // Property names are compared as string literals.
                switch (args.PropertyName)
                {
                    case "NRows":
                        UpdatePlotInfos();
                        break;
                    case "PlotWidth":
                        UpdatePlotInfos();
                        break;
                    case "PlotHeight":
                        UpdatePlotInfos();
                        break;
                }
            };

            // Text set by UpdatePlotInfos also raises TextChanged, so the parsed value goes back
            // to the setting it came from. Text that is not an integer is ignored.
            RowsButton.TextChanged += (sender, args) =>
            {
                if (!int.TryParse(RowsButton.Text, out int value)) return;
                _multiMapSettings.NRows = value;
            };
            WidthButton.TextChanged += (sender, args) =>
            {
                if (!int.TryParse(WidthButton.Text, out int value)) return;
                _multiMapSettings.PlotWidth = value;
            };
            HeightButton.TextChanged += (sender, args) =>
            {
                if (!int.TryParse(HeightButton.Text, out int value)) return;
                _multiMapSettings.PlotHeight = value;
            };
        }

        private void UpdatePlotInfos()
        {
            RowsButton.Text = _multiMapSettings.NRows.ToString();
            WidthButton.Text = _multiMapSettings.PlotWidth.ToString();
            HeightButton.Text = _multiMapSettings.PlotHeight.ToString();
        }

        /// <summary>
        /// Two items, MS and MS/MS, with MS checked and selected first. The items have no Tag, so
        /// they can be told apart only by position or text.
        /// </summary>
        internal class VisibleDataSplitButton : MqToolStripSplitButton
        {
            public VisibleDataSplitButton()
            {
                Text = Properties.Resources.ViewerControl_CreateMultiMapVisibleDataButton_MS;
                ToolTipText = Properties.Resources.ViewerControl_CreateMultiMapVisibleDataButton_Data;
                DropDownItems.Add(new ToolStripMenuItem()
                {
                    Checked = true,
                    Text = Properties.Resources.ViewerControl_CreateMultiMapVisibleDataButton_MS,
                });
                DropDownItems.Add(new ToolStripMenuItem()
                {
                    Text = Properties.Resources.ViewerControl_CreateMultiMapVisibleDataButton_MS_MS,
                });
                SelectedItem = DropDownItems[0];
            }
        }
    }

}
