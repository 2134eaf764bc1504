/*
 * Shows a grid of small heat-map plots, one per selected raw file, with a name label above each
 * plot, a time axis on the left of each row and an m/z axis under each column. RefreshPlot checks
 * that files and a heat-map window exist, then CreateTablePanel rebuilds the whole grid from the
 * multi-map settings. The zoom and fit methods only change PlotWidth and PlotHeight in those
 * settings, so their effect appears the next time the grid is rebuilt. Axis ranges come from the
 * heat-map settings' window bounds.
 */
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;
using BaseLib.Forms;
using BaseLib.Forms.Base;
using BaseLib.Graphic;
using BaseLibS.Graph;
using Axis = BaseLibS.Graph.Axis;
using BaseLibS.Util;
using DorleRaLibS.Graph;
using Math = System.Math;
using Point = System.Drawing.Point;
using Size = System.Drawing.Size;
// ReSharper disable UnusedVariable
// ReSharper disable LocalizableElement

namespace DorleRaLib.Forms
{
    public class MultiMapViewer : UserControl
    {
        private const int NameHeight = 19;
        private const int VertSpace = 1;
        private readonly IHeatMapSettings _heatMapSettings;
        private const int AxisSize = 36;
        private SmallMapControl[] _plots;
        private TableLayoutPanel _tablePanel;
        private NumericAxisView[] _rowAxis;
        private NumericAxisView[] _colAxis;
        private readonly IHeatMapData _heatMapData;
        private IHeatMapSettings __heatMapSettings;
        private IMultiMapSettings _multiMapSettings;
        private Panel mainPanel;
        private IContainer components = null;

        public MultiMapViewer(IHeatMapSettings heatMapSettings, IHeatMapData heatMapData, IMultiMapSettings multiMapSettings)
        {
            _heatMapSettings = heatMapSettings;
            _heatMapData = heatMapData;
            _multiMapSettings = multiMapSettings;
            InitializeComponent();
        }

        private double WindowXMin => _heatMapSettings.WindowXMin;

        private double WindowXMax => _heatMapSettings.WindowXMax;

        private double WindowYMin => _heatMapSettings.WindowYMin;

        private double WindowYMax => _heatMapSettings.WindowYMax;

        /// <summary>
        /// Rebuilds the grid from scratch: column 0 holds the row axes, odd columns 2j+1 hold
        /// plots, and the remaining columns are 1 pixel wide; rows alternate name (2k) and plot
        /// (2k+1), with the column axes in the last row. It needs NCols above zero for the modulo
        /// and division below, and a non-null Parent for the final layout call.
        /// </summary>
        private void CreateTablePanel()
        {
            // The old table is disposed before being replaced, so each rebuild leaves only one
            // table in mainPanel.
            _tablePanel?.Dispose();
            _tablePanel = new TableLayoutPanel();
            // Layout stays suspended while cells are filled, and ResumeLayout(true) runs it once
            // at the end.
            _tablePanel.SuspendLayout();
            mainPanel.Controls.Clear();
            mainPanel.Controls.Add(_tablePanel);
            mainPanel.BackColor = Color.White;
            _tablePanel.BackColor = Color.White;
            _tablePanel.RowCount = 2*_multiMapSettings.NRows + 1;
            _tablePanel.ColumnCount = 2*_multiMapSettings.NCols + 1;
            _tablePanel.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, AxisSize));
            for (int i = 0; i < _multiMapSettings.NCols; i++)
            {
                _tablePanel.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, _multiMapSettings.PlotWidth));
                _tablePanel.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 1));
            }

            _tablePanel.Location = new Point(3, 3);
            _tablePanel.Anchor = AnchorStyles.Top | AnchorStyles.Left;
            _tablePanel.Name = "tablePanel";
            for (int i = 0; i < _multiMapSettings.NRows; i++)
            {
                _tablePanel.RowStyles.Add(new RowStyle(SizeType.Absolute, NameHeight));
                _tablePanel.RowStyles.Add(new RowStyle(SizeType.Absolute, _multiMapSettings.PlotHeight));
            }

            _tablePanel.RowStyles.Add(new RowStyle(SizeType.Absolute, AxisSize));
            // Width is the axis column plus NCols plot columns with their 1-pixel columns, less
            // one; for example, 3 columns of 100 give 36 + 3*101 - 1 = 338.
            _tablePanel.Size = new Size(AxisSize + _multiMapSettings.NCols*(_multiMapSettings.PlotWidth + 1) - 1,
                AxisSize + _multiMapSettings.NRows*(_multiMapSettings.PlotHeight + NameHeight));
            _tablePanel.TabIndex = 1;
            _plots = new SmallMapControl[_multiMapSettings.MultiMapRawFiles.Count];
            _rowAxis = new NumericAxisView[_multiMapSettings.NRows];
            _colAxis = new NumericAxisView[_multiMapSettings.NCols];
            string[] fileNames = new string[_multiMapSettings.MultiMapRawFiles.Count];
            for (int i = 0; i < _multiMapSettings.MultiMapRawFiles.Count; i++)
            {
                // MultiMapRawFiles holds indices into RawFileNames, not names.
                fileNames[i] = _heatMapSettings.RawFileNames[_multiMapSettings.MultiMapRawFiles[i]];
            }

            // The labels show StringUtils.RemoveCommonSubstrings' result for each file rather than
            // the full raw file names.
            fileNames = StringUtils.RemoveCommonSubstrings(fileNames, true);
            for (int i = 0; i < _multiMapSettings.MultiMapRawFiles.Count; i++)
            {
                SmallMapControl smallMapControl = CreatePlot(_multiMapSettings.MultiMapRawFiles[i]);
                // Files fill the grid row by row: with NCols = 2, file 3 gets j = 1 and k = 1, so
                // its plot goes to cell (3, 3) and its label to cell (3, 2).
                int j = i%_multiMapSettings.NCols;
                int k = i/_multiMapSettings.NCols;
                _tablePanel.Controls.Add(smallMapControl, 2*j + 1, 2*k + 1);
                smallMapControl.Dock = DockStyle.Fill;
                _plots[i] = smallMapControl;

                Panel panel = new Panel
                {
                    BackColor = Color.White,
                    Margin = new Padding(0),
                    Dock = DockStyle.Fill
                };
                Label label = new Label
                {
                    Text = fileNames[i],
                    Dock = DockStyle.Fill
                };
                panel.Controls.Add(label);
                _tablePanel.Controls.Add(panel, 2*j + 1, 2*k);
            }

            // Cells left after the last file get plain white panels in both the plot and name
            // positions, so only filled cells show a map.
            for (int i = _multiMapSettings.MultiMapRawFiles.Count; i < _multiMapSettings.NRows*_multiMapSettings.NCols;
                i++)
            {
                int j = i%_multiMapSettings.NCols;
                int k = i/_multiMapSettings.NCols;
                Panel panel2 = new Panel
                {
                    BackColor = Color.White,
                    Dock = DockStyle.Fill,
                    Margin = new Padding(0)
                };
                _tablePanel.Controls.Add(panel2, 2*j + 1, 2*k + 1);
                Panel panel = new Panel
                {
                    BackColor = Color.White,
                    Dock = DockStyle.Fill,
                    Margin = new Padding(0)
                };
                _tablePanel.Controls.Add(panel, 2*j + 1, 2*k);
            }

            for (int k = 0; k < _multiMapSettings.NRows; k++)
            {
                NumericAxisView numericAxisView = CreateAxis(false);
                _rowAxis[k] = numericAxisView;
                _tablePanel.Controls.Add(numericAxisView.CreateControl(), 0, 2*k + 1);
                Panel panel4 = new Panel
                {
                    BackColor = Color.White,
                    Margin = new Padding(0)
                };
                // The cell beside each name row gets a blank panel, so the left axis lines up with
                // the plot row only.
                _tablePanel.Controls.Add(panel4, 0, 2*k);
            }

            for (int j = 0; j < _multiMapSettings.NCols; j++)
            {
                NumericAxisView numericAxisView2 = CreateAxis(true);
                _colAxis[j] = numericAxisView2;
                _tablePanel.Controls.Add(numericAxisView2.CreateControl(), 2*j + 1, 2*_multiMapSettings.NRows);
                Panel panel3 = new Panel
                {
                    BackColor = Color.White,
                    Margin = new Padding(0),
                    Dock = DockStyle.Fill
                };
                // Blank panel placed at the bottom of even column 2j, beside the column axis.
                _tablePanel.Controls.Add(panel3, 2*j, 2*_multiMapSettings.NRows);
            }

            // The 1-pixel columns hold no controls in the plot rows, so this black table
            // background shows through them as divider lines between plots.
            _tablePanel.BackColor = BackgroundColor;
            _tablePanel.ResumeLayout(true);
            Parent.PerformLayout();
        }

        private static Color BackgroundColor => Color.Black;

        /// <summary>
        /// col selects the m/z axis under a column; otherwise it builds the reversed time axis for
        /// a row. The zoom range is set equal to the total range, so the axis opens showing the
        /// whole window.
        /// </summary>
        private NumericAxisView CreateAxis(bool col)
        {
            NumericAxisView numericAxisView = new NumericAxisView
            {
                BackColor = Color2.White,
                ForeColor = Color2.Black,
                Positioning = (col ? Axis.AxisPositioning.Bottom : Axis.AxisPositioning.Left),
                Reverse = !col,
                Text = (col ? "m/z" : "Time"),
                numbersFont = new Font2("Arial", 8f, FontStyle2.Regular),
                labelFont = new Font2("Arial Unicode MS", 8f, FontStyle2.Regular),
                TotalMax = (col ? WindowXMax : WindowYMax),
                TotalMin = (col ? WindowXMin : WindowYMin),
                ZeroPoint = double.NaN,
                ZoomType = Axis.AxisZoomType.Numbers
            };
            numericAxisView.ZoomMax = numericAxisView.TotalMax;
            numericAxisView.ZoomMin = numericAxisView.TotalMin;
            return numericAxisView;
        }

        private SmallMapControl CreatePlot(int fileIndex)
        {
            // RunIndex ties the plot to the file index from MultiMapRawFiles.
            return new SmallMapControl(_heatMapSettings, _heatMapData)
            {
                BackColor = Color.FromArgb(247, 247, 247),
                Dock = DockStyle.Fill,
                Margin = new Padding(0),
                Name = "plot",
                Text = "plot",
                RunIndex = fileIndex
            };
        }

        /// <summary>
        /// Shows a message and stops when no files are selected or when WindowXMin is NaN, which
        /// stands for no window chosen in the heat map. Otherwise it rebuilds the grid and then
        /// sets every row axis to the Y window and every column axis to the X window, with zoom set
        /// to the full range.
        /// </summary>
        internal void RefreshPlot()
        {
            if (_multiMapSettings.MultiMapRawFiles == null || _multiMapSettings.MultiMapRawFiles.Count == 0)
            {
                MessageBox.Show("Please load some raw files.");
                return;
            }

            if (double.IsNaN(WindowXMin))
            {
                MessageBox.Show("Please select window in heatmap.");
                return;
            }

            CreateTablePanel();
            for (int i = 0; i < _multiMapSettings.NRows; i++)
            {
                NumericAxisView empty3DAxisView = _rowAxis[i];
                empty3DAxisView.TotalMax = WindowYMax;
                empty3DAxisView.TotalMin = WindowYMin;
                empty3DAxisView.ZoomMax = empty3DAxisView.TotalMax;
                empty3DAxisView.ZoomMin = empty3DAxisView.TotalMin;
            }

            for (int i = 0; i < _multiMapSettings.NCols; i++)
            {
                NumericAxisView empty3DAxisView2 = _colAxis[i];
                empty3DAxisView2.TotalMax = WindowXMax;
                empty3DAxisView2.TotalMin = WindowXMin;
                empty3DAxisView2.ZoomMax = empty3DAxisView2.TotalMax;
                empty3DAxisView2.ZoomMin = empty3DAxisView2.TotalMin;
            }

            PerformLayout();
            Invalidate(true);
        }

        /// <summary>
        /// Safe to call before the first rebuild, since it returns while _plots is null; null
        /// entries are skipped.
        /// </summary>
        public void InvalidateImages()
        {
            if (_plots == null)
            {
                return;
            }

            foreach (SmallMapControl smallMapControl in _plots)
            {
                if (smallMapControl == null)
                {
                    continue;
                }
                smallMapControl.InvalidateImage();
            }
        }

        /// <summary>
        /// Picks the plot height that fits NRows name-plus-plot rows under the axis row: with
        /// Height 500 and 2 rows, (500 - 36)/2 - 19 - 1 = 212. Integer division rounds down.
        /// </summary>
        public void FitHeight()
        {
            _multiMapSettings.PlotHeight = (Height - AxisSize)/_multiMapSettings.NRows - NameHeight - 1;
        }

        public void FitWidth()
        {
            // With Width 600 and 3 columns, (600 - 36)/3 - 2 = 186, giving a table width of 36 +
            // 3*187 - 1 = 596.
            _multiMapSettings.PlotWidth = (Width - AxisSize)/_multiMapSettings.NCols - 1 - 1;
        }

        /// <summary>
        /// Grows both plot sizes by 30 percent rounded, for example 100 to 130.
        /// </summary>
        public void ZoomIn()
        {
            _multiMapSettings.PlotWidth += (int) Math.Round(_multiMapSettings.PlotWidth*0.3);
            _multiMapSettings.PlotHeight += (int) Math.Round(_multiMapSettings.PlotHeight*0.3);
        }

        public void ZoomOut()
        {
            // Shrinks by 30 percent rounded, then clamps at 10: 100 becomes 70, while 12 drops by
            // 4 to 8 and is raised to 10.
            _multiMapSettings.PlotWidth -= (int) Math.Round(_multiMapSettings.PlotWidth*0.3);
            _multiMapSettings.PlotWidth = Math.Max(_multiMapSettings.PlotWidth, 10);
            _multiMapSettings.PlotHeight -= (int) Math.Round(_multiMapSettings.PlotHeight*0.3);
            _multiMapSettings.PlotHeight = Math.Max(_multiMapSettings.PlotHeight, 10);
        }

        public void SaveImage()
        {
            // Exports the table panel, which holds the current grid with labels and axes.
            ExportGraphics.ExportGraphic(_tablePanel, "MultiMap", true);
        }

        public void SelectFiles()
        {
            
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && components != null)
            {
                components.Dispose();
            }

            base.Dispose(disposing);
        }

        /// <summary>
        /// Builds the auto-scrolling panel that fills the control and holds the table, so a grid
        /// larger than the control can be scrolled.
        /// </summary>
        private void InitializeComponent()
        {
            mainPanel = new Panel();
            SuspendLayout();
            mainPanel.AutoScroll = true;
            mainPanel.Dock = DockStyle.Fill;
            mainPanel.Location = new Point(0, 0);
            mainPanel.Margin = new Padding(8, 9, 8, 9);
            mainPanel.Name = "mainPanel";
            mainPanel.Size = new Size(1153, 1088);
            mainPanel.TabIndex = 1;
            AutoScaleDimensions = new SizeF(17f, 41f);
            AutoScaleMode = AutoScaleMode.Font;
            Controls.Add(mainPanel);
            Margin = new Padding(8, 9, 8, 9);
            Name = "MultiMapViewer";
            Size = new Size(1153, 1088);
            ResumeLayout(false);
        }
    }
}
