/*
 * Builds a heat-map viewer as a WinForms user control: a central map view surrounded by four
 * numeric axes, two info strips and two projection strips, laid out in a 5×5 table, with overlay
 * buttons for mouse mode and navigation. Zoom flows both ways: the map's zoom events are turned
 * into axis zooms, and each axis's zoom event mirrors its range onto the opposite axis and onto
 * the map. Every zoom path recomputes the X and Y tic lists stored in the shared IHeatMapSettings,
 * which the map, strips and axes all read. The constructor must run InitializeComponent2 before
 * any event wiring, because the axes and strips exist only after it.
 */
using BaseLib.Forms;
using BaseLib.Graphic;
using BaseLibS.Graph;
using System;
using System.Windows.Forms;
using IGraphics = BaseLibS.Graph.IGraphics;
using System.ComponentModel;
using BaseLib.Forms.Base;
using BaseLibS.Graph.Axis;
using DorleRaLibS.Data;
using System.Drawing;
using BaseLibS.Graph.Base;
using Control = System.Windows.Forms.Control;
using Utils;
using Font = System.Drawing.Font;
using Rectangle = System.Drawing.Rectangle;
using SizeF = System.Drawing.SizeF;

namespace DorleRaLib.Forms.HeatMap
{
    public class HeatMapPanel : UserControl
    {
        /// <summary>
        /// The central plotting view; HeatMapPanel is set as its HeatMapViewer, so its navigation
        /// buttons call back into this panel's ZoomIn, MoveUp and similar methods.
        /// </summary>
        internal HeatMapView HeatMap;
        /// <summary>
        /// Host control wrapping HeatMap; its width and height are the pixel lengths used by
        /// ZoomIn, ZoomOut and the Move methods.
        /// </summary>
        BasicControl _baseControl;
        internal TimeInfoStrip TimeInfoStrip;
        internal MassInfoStrip MassInfoStrip;
        internal ProjectionStrip ProjectionStripX;
        internal ProjectionStrip ProjectionStripY;
        TableLayoutPanel _tableLayoutPanel;
        /// <summary>
        /// Left axis drives the vertical zoom; it is reversed and fully zoomable, while the right
        /// axis shows the continuous full range.
        /// </summary>
        internal NumericAxisView LeftAxis;
        NumericAxisView _rightAxis;
        NumericAxisView _topAxis;
        NumericAxisView _bottomAxis;
        /// <summary>
        /// Host controls for the four axes; their current sizes are passed to GetTics and
        /// GetLength, so tics depend on the laid-out size of each axis.
        /// </summary>
        BasicControl _bottomAxisControl;
        BasicControl _leftAxisControl;
        BasicControl _topAxisControl;
        BasicControl _rightAxisControl;
        /// <summary>
        /// Shared settings object, also handed to the map, both info strips and both projection
        /// strips; tics, window bounds and visible-data mode live here.
        /// </summary>
        readonly IHeatMapSettings _heatMapSettings;

        /// <summary>
        /// Created by the field initializer, before the constructor body runs, so its ColorScale
        /// already exists when the constructor copies it into the settings.
        /// </summary>
        internal readonly ColorsForm ColorsForm = new ColorsForm();
        [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
        public Color2 FillColor { get; set; } = Color2.White;
        public event ZoomChangeHandler OnHorizontalZoomChange;
        public event ZoomChangeHandler OnVerticalZoomChange;

        /// <summary>
        /// Copies the color scale into the settings before InitializeComponent2, so HeatMapView is
        /// built with settings that already carry it. Handlers are attached afterwards. Each axis
        /// gets two handlers: one mirrors its range onto the partner axis, one pushes it to the map
        /// and raises the panel's public zoom events.
        /// </summary>
        public HeatMapPanel(IHeatMapSettings heatMapSettings)
        {
            _heatMapSettings = heatMapSettings;
            _heatMapSettings.ColorScale = ColorsForm.ColorScale;
            InitializeComponent2();
            // Map zoom gestures arrive as pixel ranges and are converted to axis zoom in
            // UpdateZoomFromMap.
            HeatMap.OnZoomChange += UpdateZoomFromMap;
            HeatMap.OnInvalidateDependants += InvalidateDependants;

            _topAxis.OnZoomChange += UpdateZoomBottom;
            _topAxis.OnZoomChange += UpdateZoomHorizontal;

            _bottomAxis.OnZoomChange += UpdateZoomTop;
            _bottomAxis.OnZoomChange += UpdateZoomHorizontal;

            _rightAxis.OnZoomChange += UpdateZoomRight;
            _rightAxis.OnZoomChange += UpdateZoomVertical;

            LeftAxis.OnZoomChange += UpdateZoomLeft;
            LeftAxis.OnZoomChange += UpdateZoomVertical;

            TimeInfoStrip.HeatMap = HeatMap;
            MassInfoStrip.HeatMap = HeatMap;
            ProjectionStripX.HeatMap = HeatMap;
            ProjectionStripY.HeatMap = HeatMap;
            // A color-scale change discards the cached map image so the map is redrawn with new
            // colors.
            ColorsForm.ColorScale.OnColorChange += UpdateColor;
        }

        /// <summary>
        /// Creates all child views, sizes the table from a measured font height, and overlays the
        /// button panels on the map. With a measured height of 16 px: axis rows and columns are
        /// 35.2 px, info-strip and projection-strip tracks 16 px, mode buttons 20 px high, and the
        /// navigation panel 60 px high.
        /// </summary>
        void InitializeComponent2()
        {
            Font2 font = new Font2("Lucida Sans Unicode", 8);
            float fontSize = System.Windows.Forms.TextRenderer.MeasureText("Text", GraphUtils.ToFont(font)).Height;
            // Scale factor for the button panels: 16 px gives 1, so mode buttons are 20 px and
            // navigation buttons 60 px.
            float fontSizeInch = fontSize / 16;
            float axisHeight = 2.2f * fontSize;
            float axisWidth = 1f * fontSize;
            float projWidth = 1f * fontSize;

            HeatMap = new HeatMapView(_heatMapSettings)
            {
                Debug = BuildType.debug,
                HeatMapViewer = this,
                BackColor = Color2.White,
                ForeColor = Color2.FromArgb(0,102,204),
                IndicatorColor = Color2.Transparent,
                MouseMode = ZoomablePlaneMouseMode.Zoom,
                HeatMapSettings = _heatMapSettings
            };

            // The wrapping control is given back to the map as its Control, linking view and host
            // both ways.
            _baseControl = BasicControl.CreateControl(HeatMap);
            HeatMap.Control = _baseControl;
            TimeInfoStrip = new TimeInfoStrip
            {
                BackColor = Color2.WhiteSmoke,
                Horizontal = false,
                HeatMapSettings = _heatMapSettings
            };

            MassInfoStrip = new MassInfoStrip
            {
                BackColor = Color2.WhiteSmoke,
                Horizontal = true,
                HeatMapSettings = _heatMapSettings
            };

            ProjectionStripY = new ProjectionStrip
            {
                BackColor = Color2.WhiteSmoke,
                Horizontal = false,
                ViewerControl = _heatMapSettings
            };

            ProjectionStripX = new ProjectionStrip
            {
                BackColor = Color2.WhiteSmoke,
                Horizontal = true,
                ViewerControl = _heatMapSettings
            };
            // Bottom and left axes are configurable and zoom with AxisZoomType.Both. Top and right
            // are not configurable and use ContinuousView, so they show the full range for the
            // same quantity.
            _bottomAxis = new NumericAxisView
            {
                BackColor = Color2.White,
                ForeColor = Color2.Black,
                Configurable = true,
                Positioning = AxisPositioning.Bottom,
                Reverse = false,
                ZoomType = AxisZoomType.Both,
            };

            _topAxis = new NumericAxisView
            {
                BackColor = Color2.White,
                ForeColor = Color2.Black,
                Configurable = false,
                Positioning = AxisPositioning.Top,
                Reverse = false,
                ZoomType = AxisZoomType.ContinuousView,
            };

            LeftAxis = new NumericAxisView
            {
                BackColor = Color2.White,
                ForeColor = Color2.Black,
                Configurable = true,
                Positioning = AxisPositioning.Left,
                Reverse = true,
                ZoomType = AxisZoomType.Both,
            };

            _rightAxis = new NumericAxisView
            {
                BackColor = Color2.White,
                ForeColor = Color2.Black,
                Configurable = false,
                Positioning = AxisPositioning.Right,
                Reverse = true,
                ZoomType = AxisZoomType.ContinuousView,
            };

            _topAxisControl = BasicControl.CreateControl(_topAxis);
            _bottomAxisControl = BasicControl.CreateControl(_bottomAxis);
            _leftAxisControl = BasicControl.CreateControl(LeftAxis);
            _rightAxisControl = BasicControl.CreateControl(_rightAxis);
            BasicControl leftControl = BasicControl.CreateControl(ProjectionStripY);
            BasicControl rightControl = BasicControl.CreateControl(TimeInfoStrip);
            BasicControl bottomLeftControl = BasicControl.CreateControl(MassInfoStrip);
            BasicControl bottomRightControl = BasicControl.CreateControl(ProjectionStripX);

            // Columns, left to right: left axis, Y projection, time strip, map (all remaining
            // width), right axis. Rows, top to bottom: top axis, map (all remaining height), mass
            // strip, X projection, bottom axis.
            _tableLayoutPanel = new TableLayoutPanel
            {
                BackColor = System.Drawing.Color.White,
                Dock = DockStyle.Fill,
                ColumnCount = 5,
                RowCount = 5
            };
            _tableLayoutPanel.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, axisHeight));
            _tableLayoutPanel.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, projWidth));
            _tableLayoutPanel.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, axisWidth));
            _tableLayoutPanel.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));
            _tableLayoutPanel.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, axisHeight));
            _tableLayoutPanel.RowStyles.Add(new RowStyle(SizeType.Absolute, axisHeight));
            _tableLayoutPanel.RowStyles.Add(new RowStyle(SizeType.Percent, 100f));
            _tableLayoutPanel.RowStyles.Add(new RowStyle(SizeType.Absolute, axisWidth));
            _tableLayoutPanel.RowStyles.Add(new RowStyle(SizeType.Absolute, projWidth));
            _tableLayoutPanel.RowStyles.Add(new RowStyle(SizeType.Absolute, axisHeight));
            _tableLayoutPanel.Controls.Add(_bottomAxisControl, 3, 4);
            _tableLayoutPanel.Controls.Add(_topAxisControl, 3, 0);
            _tableLayoutPanel.Controls.Add(_leftAxisControl, 0, 1);
            _tableLayoutPanel.Controls.Add(_rightAxisControl, 4, 1);
            _tableLayoutPanel.Controls.Add(leftControl, 1, 1);
            _tableLayoutPanel.Controls.Add(rightControl, 2, 1);
            _tableLayoutPanel.Controls.Add(bottomLeftControl, 3, 2);
            _tableLayoutPanel.Controls.Add(bottomRightControl, 3, 3);

            // Each mode button only sets the map's MouseMode; the axes' mouse modes are left as
            // they are, unlike SetMouseModes.
            ModeButtonPanel modeButtons = new ModeButtonPanel((int)(fontSizeInch * 20));
            modeButtons.ZoomButton.Click +=
                (sender, args) => HeatMap.MouseMode = ZoomablePlaneMouseMode.Zoom;
            modeButtons.MoveButton.Click +=
                (sender, args) => HeatMap.MouseMode = ZoomablePlaneMouseMode.Move;
            modeButtons.SelectButton.Click +=
                (sender, args) => HeatMap.MouseMode = ZoomablePlaneMouseMode.Select;
            modeButtons.DefineButton.Click +=
                (sender, args) => HeatMap.MouseMode = ZoomablePlaneMouseMode.DefineWindow;

            // Navigation buttons go through HeatMap.HeatMapViewer, which is this panel, so they
            // reach the same methods as the arrow keys.
            NavButtonPanel navButtons = new NavButtonPanel((int)(fontSizeInch * 60));
            navButtons.PlusButton.Click +=
                (sender, args) => HeatMap.HeatMapViewer.ZoomIn();
            navButtons.MinusButton.Click +=
                (sender, args) => HeatMap.HeatMapViewer.ZoomOut();
            navButtons.ZoomResetButton.Click +=
                (sender, args) => HeatMap.HeatMapViewer.FullRanges();
            navButtons.UpButton.Click +=
                (sender, args) => HeatMap.HeatMapViewer.MoveUp();
            navButtons.DownButton.Click +=
                (sender, args) => HeatMap.HeatMapViewer.MoveDown();
            navButtons.LeftButton.Click +=
                (sender, args) => HeatMap.HeatMapViewer.MoveLeft();
            navButtons.RightButton.Click +=
                (sender, args) => HeatMap.HeatMapViewer.MoveRight();


            // A fill container holding the map and both button panels. Earlier entries in Controls
            // sit in front, so the buttons are drawn over the map.
            Control baseControlPanel = new Control() { Dock = DockStyle.Fill };
            // Keeps the navigation panel pinned to the bottom-right corner on every resize. The
            // mode panel stays at its fixed origin, the top-left corner.
            baseControlPanel.Resize += (sender, args) => navButtons.SetBounds(
                baseControlPanel.Width - navButtons.Width,
                baseControlPanel.Height - navButtons.Height,
                navButtons.Width, navButtons.Height);
            baseControlPanel.Controls.AddRange(
                new Control[] { modeButtons, navButtons, _baseControl});

            // The map container takes the centre cell, column 3 and row 1, the only cell that
            // stretches both ways.
            _tableLayoutPanel.Controls.Add(baseControlPanel, 3, 1);
            Controls.Add(_tableLayoutPanel);
            _tableLayoutPanel.BringToFront();
        }

        /// <summary>
        /// Docking is applied at load, so the panel fills whatever parent it was placed in.
        /// </summary>
        protected override void OnLoad(EventArgs e)
        {
            base.OnLoad(e);
            Dock = DockStyle.Fill;
        }

        internal ColorScale ColorScale => ColorsForm.ColorScale;

        /// <summary>
        /// Dropping the cached image is needed; Invalidate alone would repaint the old colors.
        /// </summary>
        void UpdateColor()
        {
            HeatMap.InvalidateImage();
            HeatMap.Invalidate();
        }

        /// <summary>
        /// Copies the current bottom- and left-axis zoom into the settings' window bounds, without
        /// repainting; SetWindowToZoom does the same and also repaints.
        /// </summary>
        public void SetWindowFromView()
        {
            _heatMapSettings.WindowXMin = MinX;
            _heatMapSettings.WindowXMax = MaxX;
            _heatMapSettings.WindowYMin = MinY;
            _heatMapSettings.WindowYMax = MaxY;
        }

        /// <summary>
        /// The getter reads the bottom axis only. Setters here and in the style properties below
        /// write all four axes, so the bottom axis stands for the set.
        /// </summary>
        public Font2 NumbersFont
        {
            get { return _bottomAxis.numbersFont; }
            set
            {
                _topAxis.numbersFont = value;
                _bottomAxis.numbersFont = value;
                LeftAxis.numbersFont = value;
                _rightAxis.numbersFont = value;
            }
        }

        public Font2 LabelFont
        {
            get { return _bottomAxis.labelFont; }
            set
            {
                _topAxis.labelFont = value;
                _bottomAxis.labelFont = value;
                LeftAxis.labelFont = value;
                _rightAxis.labelFont = value;
            }
        }

        [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
        public Color2 LineColor
        {
            get { return _bottomAxis.ForeColor; }
            set
            {
                _topAxis.ForeColor = value;
                _bottomAxis.ForeColor = value;
                LeftAxis.ForeColor = value;
                _rightAxis.ForeColor = value;
            }
        }

        /// <summary>
        /// Stored as float on the axes, so a double assigned here comes back rounded to float
        /// precision.
        /// </summary>
        public double LineWidth
        {
            get { return _bottomAxis.LineWidth; }
            set
            {
                _topAxis.LineWidth = (float)value;
                _bottomAxis.LineWidth = (float)value;
                LeftAxis.LineWidth = (float)value;
                _rightAxis.LineWidth = (float)value;
            }
        }

        public int MajorTickLength
        {
            get { return _bottomAxis.MajorTickLength; }
            set
            {
                _topAxis.MajorTickLength = value;
                _bottomAxis.MajorTickLength = value;
                LeftAxis.MajorTickLength = value;
                _rightAxis.MajorTickLength = value;
            }
        }

        public int MinorTickLength
        {
            get { return _bottomAxis.MinorTickLength; }
            set
            {
                _topAxis.MinorTickLength = value;
                _bottomAxis.MinorTickLength = value;
                LeftAxis.MinorTickLength = value;
                _rightAxis.MinorTickLength = value;
            }
        }

        public double MajorTickLineWidth
        {
            get { return _bottomAxis.MajorTickLineWidth; }
            set
            {
                _topAxis.MajorTickLineWidth = (float)value;
                _bottomAxis.MajorTickLineWidth = (float)value;
                LeftAxis.MajorTickLineWidth = (float)value;
                _rightAxis.MajorTickLineWidth = (float)value;
            }
        }

        public double MinorTickLineWidth
        {
            get { return _bottomAxis.MinorTickLineWidth; }
            set
            {
                _topAxis.MinorTickLineWidth = (float)value;
                _bottomAxis.MinorTickLineWidth = (float)value;
                LeftAxis.MinorTickLineWidth = (float)value;
                _rightAxis.MinorTickLineWidth = (float)value;
            }
        }

        /// <summary>
        /// Converts the color to Color2 for each axis, and also colors the table panel, so the gaps
        /// between cells match.
        /// </summary>
        public override Color BackColor
        {
            get { return base.BackColor; }
            set
            {
                _topAxis.BackColor = value.ToColor2();
                _bottomAxis.BackColor = value.ToColor2();
                LeftAxis.BackColor = value.ToColor2();
                _rightAxis.BackColor = value.ToColor2();
                _tableLayoutPanel.BackColor = value;
                base.BackColor = value;
            }
        }

        /// <summary>
        /// The top axis gets the same label plus " (full)", marking it as the full-range companion
        /// of the bottom axis.
        /// </summary>
        public string XLabel
        {
            get { return _bottomAxis.Text; }
            set
            { 
                _topAxis.Text = value + " (full)";
                _bottomAxis.Text = value;
            }
        }

        public string YLabel
        {
            get { return LeftAxis.Text; }
            set
            {
                _rightAxis.Text = value + " (full)";
                LeftAxis.Text = value; 
            }
        }

        /// <summary>
        /// The getter removes the last 7 characters, the length of " (full)", whenever the right
        /// axis text contains "full": with YLabel set to "Intensity", the right axis holds
        /// "Intensity (full)" and this returns "Intensity". The setter writes the text with no
        /// suffix.
        /// </summary>
        public string ZLabel
        {
            get
            {
                string res = _rightAxis.Text;
                return res.Contains("full")
                    ? res.Substring(0, res.Length - 7)
                    : res;
            }
            set { _rightAxis.Text = value; }
    }

        /// <summary>
        /// Current visible ranges come from the zoomable left (Y) and bottom (X) axes, not from the
        /// map.
        /// </summary>
        public double MinY
        {
            get { return LeftAxis.ZoomMin; }
        }

        public double MaxY
        {
            get { return LeftAxis.ZoomMax; }
        }

        public double MinX
        {
            get { return _bottomAxis.ZoomMin; }
        }

        public double MaxX
        {
            get { return _bottomAxis.ZoomMax; }
        }

        /// <summary>
        /// Axis and map modes are set separately, so an axis can stay in Zoom while the map is in
        /// Select or DefineWindow mode, as the menu helpers below do.
        /// </summary>
        public void SetMouseModes(AxisMouseMode axisMouseMode, ZoomablePlaneMouseMode zoomablePlaneMouseMode)
        {
            _topAxis.MouseMode = axisMouseMode;
            _rightAxis.MouseMode = axisMouseMode;
            _bottomAxis.MouseMode = axisMouseMode;
            LeftAxis.MouseMode = axisMouseMode;
            HeatMap.MouseMode = zoomablePlaneMouseMode;
        }

        /// <summary>
        /// Only the bottom axis is zoomed here. Any mirroring to the top axis and the map goes
        /// through the handlers wired to the bottom axis's OnZoomChange.
        /// </summary>
        public void SetHorizontalZoom(double min, double max)
        {
            if (_bottomAxis.Zoomable)
                _bottomAxis.SetZoom(min, max);
        }

        public void SetVerticalZoom(double min, double max)
        {
            if (LeftAxis.Zoomable)
                LeftAxis.SetZoom(min, max);
        }

        /// <summary>
        /// Pixel size of the map host, used as the axis length for keyboard and button navigation.
        /// </summary>
        public int MainWidth => _baseControl.Width;
        public int MainHeight => _baseControl.Height;

        public IHeatMapSettings ViewerControl { get; set; }

        /// <summary>
        /// Widens all zoomable axes to include the given ranges, then copies the total range into
        /// the map. The Y totals are read from the right axis and the X totals from the top axis.
        /// </summary>
        public void WidenRange(double xMin, double xMax, double yMin, double yMax, bool fullZoom)
        {
            if (_rightAxis.Zoomable) _rightAxis.WidenRange(yMin, yMax, false);
            if (LeftAxis.Zoomable) LeftAxis.WidenRange(yMin, yMax, false);
            HeatMap.TotalYMin = _rightAxis.TotalMin;
            HeatMap.TotalYMax = _rightAxis.TotalMax;
            if (_topAxis.Zoomable) _topAxis.WidenRange(xMin, xMax, false);
            if (_bottomAxis.Zoomable) _bottomAxis.WidenRange(xMin, xMax, false);
            HeatMap.TotalXMin = _topAxis.TotalMin;
            HeatMap.TotalXMax = _topAxis.TotalMax;
        }

        /// <summary>
        /// Returns early while HeatMap is still null, which it is until InitializeComponent2
        /// assigns it. Tics are recomputed from the axis hosts' new sizes before the cached image
        /// is dropped, so the redraw uses them.
        /// </summary>
        protected override void OnResize(EventArgs e)
        {
            base.OnResize(e);
            if (HeatMap == null) return;
            
                if (_bottomAxis != null) _heatMapSettings.XTics = _bottomAxis.GetTics(_bottomAxisControl.Width, _bottomAxisControl.Height);
                if (LeftAxis != null) _heatMapSettings.YTics = LeftAxis.GetTics(_leftAxisControl.Width, _leftAxisControl.Height);
            
            HeatMap.InvalidateImage();
            HeatMap.Invalidate();
        }

        /// <summary>
        /// Paints the whole table, so axes, strips and map together, into the given graphics;
        /// SaveAs exports the same panel.
        /// </summary>
        public void DoPaint(IGraphics g)
        {
            ExportGraphics.DoPaint(g, _tableLayoutPanel);
        }

        /// <summary>
        /// Handler for the top axis: copies its range onto the bottom axis and refreshes both tic
        /// lists.
        /// </summary>
        void UpdateZoomBottom(object source, double min, double max)
        {
            _bottomAxis.ZoomMin = min;
            _bottomAxis.ZoomMax = max;

            _heatMapSettings.XTics = _bottomAxis.GetTics(_bottomAxisControl.Width, _bottomAxisControl.Height);
            _heatMapSettings.YTics = LeftAxis.GetTics(_leftAxisControl.Width, _leftAxisControl.Height);
            _bottomAxis.Invalidate();
        }

        void UpdateZoomTop(object source, double min, double max)
        {
            _topAxis.ZoomMin = min;
            _topAxis.ZoomMax = max;

            _heatMapSettings.XTics = _bottomAxis.GetTics(_bottomAxisControl.Width, _bottomAxisControl.Height);
            _heatMapSettings.YTics = LeftAxis.GetTics(_leftAxisControl.Width, _leftAxisControl.Height);
            _topAxis.Invalidate();
        }

        /// <summary>
        /// Handler for the left axis: copies its range onto the right axis. UpdateZoomRight does
        /// the reverse for changes from the right axis.
        /// </summary>
        void UpdateZoomLeft(object source, double min, double max)
        {
            _rightAxis.ZoomMin = min;
            _rightAxis.ZoomMax = max;

            _heatMapSettings.XTics = _bottomAxis.GetTics(_bottomAxisControl.Width, _bottomAxisControl.Height);
            _heatMapSettings.YTics = LeftAxis.GetTics(_leftAxisControl.Width, _leftAxisControl.Height);
            _rightAxis.Invalidate();
        }

        void UpdateZoomRight(object sourcex, double min, double max)
        {
            LeftAxis.ZoomMin = min;
            LeftAxis.ZoomMax = max;

            _heatMapSettings.XTics = _bottomAxis.GetTics(_bottomAxisControl.Width, _bottomAxisControl.Height);
            _heatMapSettings.YTics = LeftAxis.GetTics(_leftAxisControl.Width, _leftAxisControl.Height);
            LeftAxis.Invalidate();
        }

        /// <summary>
        /// relative=true gives a pixel window on the map: jmin..jmax are turned into a vertical
        /// zoom on the left axis and imin..imax into a horizontal zoom on the bottom axis, each
        /// scaled by its axis's length in pixels. relative=false resets the right and top axes to
        /// full zoom. Tics are refreshed in both cases.
        /// </summary>
        void UpdateZoomFromMap(int imin, int imax, int jmin, int jmax, bool relative)
        {
            if (relative)
            {                
                if (LeftAxis.Zoomable)
                    LeftAxis.SetZoomFromView(jmin, jmax, LeftAxis.GetLength(_leftAxisControl.Width, _leftAxisControl.Height));

                if (_bottomAxis.Zoomable) _bottomAxis.SetZoomFromView(imin, imax,
                    _bottomAxis.GetLength(_bottomAxisControl.Width, _bottomAxisControl.Height));

                _heatMapSettings.XTics = _bottomAxis.GetTics(_bottomAxisControl.Width, _bottomAxisControl.Height);
                _heatMapSettings.YTics = LeftAxis.GetTics(_leftAxisControl.Width, _leftAxisControl.Height);
            }
            else
            {
                if (_rightAxis.Zoomable)
                    _rightAxis.FullZoom();

                if (_topAxis.Zoomable)
                    _topAxis.FullZoom();

                _heatMapSettings.XTics = _bottomAxis.GetTics(_bottomAxisControl.Width, _bottomAxisControl.Height);
                _heatMapSettings.YTics = LeftAxis.GetTics(_leftAxisControl.Width, _leftAxisControl.Height);
            }
        }

        /// <summary>
        /// Handler for the top and bottom axes: applies the range to the map, repaints it, and
        /// raises OnHorizontalZoomChange with the original source.
        /// </summary>
        void UpdateZoomHorizontal(object source, double min, double max)
        {
            HeatMap.ZoomXMin = min;
            HeatMap.ZoomXMax = max;

            _heatMapSettings.XTics = _bottomAxis.GetTics(_bottomAxisControl.Width, _bottomAxisControl.Height);
            _heatMapSettings.YTics = LeftAxis.GetTics(_leftAxisControl.Width, _leftAxisControl.Height);

            HeatMap.Invalidate();

            OnHorizontalZoomChange?.Invoke(source, min, max);

            // Bounds are only stored in MS mode, and only when either end differs from the stored
            // values. A zoom that keeps both ends unchanged leaves MassToChargeBounds as it was.
            // Tuples are compared through null-conditional access, so a null tuple counts as
            // different.
            if (_heatMapSettings.VisibleData == VisibleData.Ms
                && (_heatMapSettings.MassToChargeBounds?.Item1 != min
                || _heatMapSettings.MassToChargeBounds?.Item2 != max))
                _heatMapSettings.MassToChargeBounds = new Tuple<double, double>(min, max);
        }

        /// <summary>
        /// Vertical counterpart, applied for changes from the left and right axes. Unlike the
        /// horizontal case, RtBounds is a value tuple and is read directly.
        /// </summary>
        void UpdateZoomVertical(object source, double min, double max)
        {
            HeatMap.ZoomYMin = min;
            HeatMap.ZoomYMax = max;

            _heatMapSettings.XTics = _bottomAxis.GetTics(_bottomAxisControl.Width, _bottomAxisControl.Height);
            _heatMapSettings.YTics = LeftAxis.GetTics(_leftAxisControl.Width, _leftAxisControl.Height);

            HeatMap.Invalidate();

            OnVerticalZoomChange?.Invoke(source, min, max);

            // Same rule for retention time: either end must differ by more than double.Epsilon
            // before RtBounds is replaced.
            if (_heatMapSettings.VisibleData == VisibleData.Ms
                && (Math.Abs(_heatMapSettings.RtBounds.Item1 - min) > double.Epsilon
                || Math.Abs(_heatMapSettings.RtBounds.Item2 - max) > double.Epsilon)) _heatMapSettings.RtBounds = (min, max);
        }

        /// <summary>
        /// The time strip is only repainted. The mass strip also has its data invalidated first, so
        /// its content is recomputed, not just redrawn.
        /// </summary>
        void InvalidateDependants()
        {
            TimeInfoStrip?.Invalidate();
            if (MassInfoStrip != null)
            {
                MassInfoStrip.InvalidateData();
                MassInfoStrip.Invalidate();
            }
        }

        /// <summary>
        /// Zoom is applied to each axis only if it is zoomable, using the map host's height or
        /// width as the pixel length.
        /// </summary>
        internal void ZoomIn()
        {
            if (LeftAxis.Zoomable) LeftAxis.ZoomIn(MainHeight);
            if (_bottomAxis.Zoomable) _bottomAxis.ZoomIn(MainWidth);
        }

        internal void ZoomOut()
        {
            if (LeftAxis.Zoomable) LeftAxis.ZoomOut(MainHeight);
            if (_bottomAxis.Zoomable) _bottomAxis.ZoomOut(MainWidth);
        }

        /// <summary>
        /// Resets the full-range axes by mapping a pixel span from -1 to the panel's height or
        /// width onto each one. The left and bottom axes follow through the mirroring handlers when
        /// the right and top axes raise OnZoomChange.
        /// </summary>
        internal void FullRanges()
        {
            if (_rightAxis.Zoomable)
                _rightAxis.SetZoomFromView(-1, Height, _rightAxis.GetLength(_rightAxisControl.Width, _rightAxisControl.Height));
            if (_topAxis.Zoomable)
                _topAxis.SetZoomFromView(-1, Width, _topAxis.GetLength(_topAxisControl.Width, _topAxisControl.Height));
        }

        /// <summary>
        /// The left axis is reversed, and moving the view up calls its MoveDown; horizontally, left
        /// calls the bottom axis's MoveDown and right calls MoveUp.
        /// </summary>
        public void MoveUp()
        {
            if (LeftAxis.Zoomable) LeftAxis.MoveDown(MainHeight);
        }

        public void MoveDown()
        {
            if (LeftAxis.Zoomable) LeftAxis.MoveUp(MainHeight);
        }

        public void MoveLeft()
        {
            if (_bottomAxis.Zoomable) _bottomAxis.MoveDown(MainWidth);
        }

        public void MoveRight()
        {
            if (_bottomAxis.Zoomable) _bottomAxis.MoveUp(MainWidth);
        }

        internal void ZoomOutHorizontal()
        {
            if (_bottomAxis.Zoomable) _bottomAxis.ZoomOut(MainWidth);
        }

        internal void ZoomOutVertical()
        {
            if (LeftAxis.Zoomable) LeftAxis.ZoomOut(MainHeight);
        }

        /// <summary>
        /// Opens the properties dialog filled with the current settings and axis styles. Font sizes
        /// are truncated to int first, so 8.5 becomes 8. Nothing changes unless the dialog reports
        /// Ok.
        /// </summary>
        internal void Configure()
        {
            PlanePropertiesForm dialog = new PlanePropertiesForm(
                _heatMapSettings.HorizontalGridColor,
                _heatMapSettings.VerticalGridColor,
                _heatMapSettings.HorizontalGrid,
                _heatMapSettings.VerticalGrid,
                _heatMapSettings.HorizontalGridWidth,
                _heatMapSettings.VerticalGridWidth,
                FillColor,
                HeatMap.BackColor,
                LineColor,
                MajorTickLength,
                (float)MajorTickLineWidth,
                MinorTickLength,
                (float)MinorTickLineWidth,
                _topAxis.Visible,
                _rightAxis.Visible,
                (float)LineWidth,
                (int)NumbersFont.Size,
                NumbersFont.Bold,
                (int)LabelFont.Size,
                LabelFont.Bold,
                _heatMapSettings.HorizontalZeroColor,
                _heatMapSettings.VerticalZeroColor,
                _heatMapSettings.HorizontalZeroWidth,
                _heatMapSettings.VerticalZeroWidth,
                _heatMapSettings.HorizontalZeroVisible,
                _heatMapSettings.VerticalZeroVisible);
            dialog.ShowDialog(ParentForm);
            if (dialog.Ok)
            {
                _heatMapSettings.HorizontalGrid = dialog.HorizontalGrid;
                _heatMapSettings.VerticalGrid = dialog.VerticalGrid;
                _heatMapSettings.HorizontalGridColor = dialog.HorizontalGridColor;
                _heatMapSettings.VerticalGridColor = dialog.VerticalGridColor;
                _heatMapSettings.HorizontalGridWidth = dialog.HorizontalGridWidth;
                _heatMapSettings.VerticalGridWidth = dialog.VerticalGridWidth;
                _heatMapSettings.HorizontalZeroColor = dialog.HorizontalZeroColor;
                _heatMapSettings.VerticalZeroColor = dialog.VerticalZeroColor;
                _heatMapSettings.HorizontalZeroWidth = dialog.HorizontalZeroWidth;
                _heatMapSettings.VerticalZeroWidth = dialog.VerticalZeroWidth;
                _heatMapSettings.HorizontalZeroVisible = dialog.HorizontalZeroVisible;
                _heatMapSettings.VerticalZeroVisible = dialog.VerticalZeroVisible;
                // The style setters write all four axes. Fonts are rebuilt with fixed family
                // names, so any other family set earlier is replaced here.
                FillColor = dialog.FillColor.ToColor2();
                LineColor = dialog.LineColor;
                HeatMap.BackColor = dialog.BackgroundColor;
                _topAxis.Visible = dialog.TopAxesVisible;
                _rightAxis.Visible = dialog.RightAxesVisible;
                MajorTickLength = dialog.MajorTickLength;
                MajorTickLineWidth = dialog.MajorTickLineWidth;
                MinorTickLength = dialog.MinorTickLength;
                MinorTickLineWidth = dialog.MinorTickLineWidth;
                LineWidth = dialog.LineWidth;
                NumbersFont = new Font2("Arial",
                    dialog.NumbersFontSize,
                    dialog.NumbersFontBold ? FontStyle2.Bold : FontStyle2.Regular);
                LabelFont = new Font2("Arial Unicode MS",
                    dialog.TitleFontSize,
                    dialog.TitleFontBold ? FontStyle2.Bold : FontStyle2.Regular);
                // The cached map image must be discarded so grid and colour changes show.
                // Under mono, Invalidate(true) reaches direct children only: the axes and strips
                // are the table's children, and the map is repainted through its own view.
                HeatMap.InvalidateImage();
                HeatMap.Invalidate();
                _tableLayoutPanel.Invalidate(true);
            }
            // The dialog is disposed on both the Ok and cancel paths.
            dialog.Dispose();
        }

        /// <summary>
        /// Matches only unmodified arrow keys, because keyData includes modifier flags. The key is
        /// then still passed to the base handler, whose result is returned.
        /// </summary>
        protected override bool ProcessCmdKey(ref Message msg, Keys keyData)
        {
            switch (keyData)
            {
                case Keys.Down:
                    MoveDown();
                    break;
                case Keys.Up:
                    MoveUp();
                    break;
                case Keys.Left:
                    MoveLeft();
                    break;
                case Keys.Right:
                    MoveRight();
                    break;
            }

            return base.ProcessCmdKey(ref msg, keyData);
        }

        /// <summary>
        /// These menu helpers set axis and map modes together. Only the move helper puts the axes
        /// in Move mode.
        /// </summary>
        internal void ZoomToolStripMenu()
        {
            SetMouseModes(AxisMouseMode.Zoom, ZoomablePlaneMouseMode.Zoom);
        }

        internal void MoveToolStripMenu()
        {
            SetMouseModes(AxisMouseMode.Move, ZoomablePlaneMouseMode.Move);
        }

        internal void SelectToolStripMenu()
        {
            SetMouseModes(AxisMouseMode.Zoom, ZoomablePlaneMouseMode.Select);
        }

        internal void DefineWindowToolStripMenu()
        {
            SetMouseModes(AxisMouseMode.Zoom, ZoomablePlaneMouseMode.DefineWindow);
        }

        /// <summary>
        /// Exports the whole table, axes and strips included, with the map's suggested name.
        /// </summary>
        internal void SaveAs()
        {
            ExportGraphics.ExportGraphic(_tableLayoutPanel, HeatMap.SuggestedExportName);
        }

        /// <summary>
        /// Does nothing unless the map reports a defined window; otherwise it zooms the bottom and
        /// left axes to the stored window bounds.
        /// </summary>
        internal void ZoomToWindow()
        {
            if (!HeatMap.HasWindow)
                return;
            SetHorizontalZoom(_heatMapSettings.WindowXMin, _heatMapSettings.WindowXMax);
            SetVerticalZoom(_heatMapSettings.WindowYMin, _heatMapSettings.WindowYMax);
        }

        /// <summary>
        /// The window is replaced only if all four entered values are numbers. A NaN in any of them
        /// leaves the stored window as it was.
        /// </summary>
        internal void DefineWindow()
        {
            DefineWindowForm dialog = new DefineWindowForm(_heatMapSettings.WindowXMin, _heatMapSettings.WindowXMax, _heatMapSettings.WindowYMin, _heatMapSettings.WindowYMax);
            if (dialog.ShowDialog() == DialogResult.OK)
            {
                {
                    double minX = dialog.MinX;
                    double maxX = dialog.MaxX;
                    double minY = dialog.MinY;
                    double maxY = dialog.MaxY;
                   
                    if (!double.IsNaN(minX) && !double.IsNaN(maxX) && !double.IsNaN(minY) && !double.IsNaN(maxY))
                    {
                        _heatMapSettings.WindowXMin = minX;
                        _heatMapSettings.WindowXMax = maxX;
                        _heatMapSettings.WindowYMin = minY;
                        _heatMapSettings.WindowYMax = maxY;
                        HeatMap.Invalidate();
                    }
                }
            }

        }

        internal void SetWindowToZoom()
        {
            _heatMapSettings.WindowXMin = MinX;
            _heatMapSettings.WindowXMax = MaxX;
            _heatMapSettings.WindowYMin = MinY;
            _heatMapSettings.WindowYMax = MaxY;
            HeatMap.Invalidate();
        }

        /// <summary>
        /// NaN in all four bounds is what this writes to clear the window, and DefineWindow refuses
        /// to store NaN.
        /// </summary>
        internal void DeleteWindow()
        {
            _heatMapSettings.WindowXMin = double.NaN;
            _heatMapSettings.WindowXMax = double.NaN;
            _heatMapSettings.WindowYMin = double.NaN;
            _heatMapSettings.WindowYMax = double.NaN;
            HeatMap.Invalidate();
        }
        /// <summary>
        /// Passes the panel size to ViewerControl, a settings object separate from
        /// _heatMapSettings, choosing SetSizeMs or SetSizeMsms by the visible-data mode. Nothing
        /// happens while ViewerControl is unset.
        /// </summary>
        protected override void OnSizeChanged(EventArgs e)
        {
            base.OnSizeChanged(e);
            if (HeatMap == null) return;
            
            if (_heatMapSettings.VisibleData == VisibleData.Ms)
            {
                if (ViewerControl != null && HeatMap != null)
                    ViewerControl.SetSizeMs(Width, Height);
            }
            else
            {
                if (ViewerControl != null && HeatMap != null)
                    ViewerControl.SetSizeMsms(Width, Height);
            }
        }

        /// <summary>
        /// Sets total and zoom range on both vertical axes and the map. The name is applied only
        /// when non-null, and without the " (full)" suffix. Tics are recomputed and
        /// OnVerticalZoomChange is raised with a null source.
        /// </summary>
        public void SetVerticalRange(double minVal, double maxVal, string name)
        {
            _rightAxis.TotalMin = minVal;
            _rightAxis.ZoomMin = minVal;
            LeftAxis.TotalMin = minVal;
            LeftAxis.ZoomMin = minVal;
            _rightAxis.TotalMax = maxVal;
            _rightAxis.ZoomMax = maxVal;
            LeftAxis.TotalMax = maxVal;
            LeftAxis.ZoomMax = maxVal;
            if (name != null)
            {
                LeftAxis.Text = name;
                _rightAxis.Text = name;
            }
            HeatMap.TotalYMin = minVal;
            HeatMap.TotalYMax = maxVal;
            HeatMap.ZoomYMin = minVal;
            HeatMap.ZoomYMax = maxVal;

            _heatMapSettings.XTics = _bottomAxis.GetTics(_bottomAxisControl.Width, _bottomAxisControl.Height);
            _heatMapSettings.YTics = LeftAxis.GetTics(_leftAxisControl.Width, _leftAxisControl.Height);

            ((BasicView)_rightAxis).Invalidate();
            ((BasicView)LeftAxis).Invalidate();

            OnVerticalZoomChange?.Invoke(null, minVal, maxVal);
        }



        /// <summary>
        /// Horizontal counterpart, with three differences: it always writes name (null included),
        /// recomputes no tics, and raises no zoom event.
        /// </summary>
        public void SetHorizontalRange(double minVal, double maxVal, string name)
        {
            _bottomAxis.TotalMin = minVal;
            _bottomAxis.ZoomMin = minVal;
            _topAxis.TotalMin = minVal;
            _topAxis.ZoomMin = minVal;
            _bottomAxis.TotalMax = maxVal;
            _bottomAxis.ZoomMax = maxVal;
            _topAxis.TotalMax = maxVal;
            _topAxis.ZoomMax = maxVal;

            HeatMap.TotalXMin = minVal;
            HeatMap.TotalXMax = maxVal;
            HeatMap.ZoomXMin = minVal;
            HeatMap.ZoomXMax = maxVal;

            _topAxis.Text = name;
            _bottomAxis.Text = name;

            ((BasicView)_topAxis).Invalidate();
            ((BasicView)_bottomAxis).Invalidate();
        }

        /// <summary>
        /// proj1 feeds the horizontal strip under the map; proj0 feeds the vertical strip beside
        /// it.
        /// </summary>
        public void SetProjections(double[] proj0, double[] proj1)
        {
            ProjectionStripX.SetValues(proj1);
            ProjectionStripY.SetValues(proj0);
        }

        /// <summary>
        /// Base for the overlay panels: a click on any registered button marks it Selected and
        /// clears every other child.
        /// </summary>
        public class ButtonPanel : Control
        {
            protected void RegisterButtons(Control[] buttons)
            {
                Controls.AddRange(buttons);
                foreach (Control control in buttons)
                    control.Click += (sender, args) =>
                    {
                        // Every child is cast to Button, so a panel must hold only Button
                        // controls, or the click throws an invalid-cast error.
                        foreach (Button child in Controls)
                        {
                            child.Selected = child == sender;
                        }
                    };
            }

            /// <summary>
            /// An image button whose background shows its state. Color1 is the resting color;
            /// Color2 shows on hover, and stays after the mouse leaves only when the button is both
            /// Selected and Highlight.
            /// </summary>
            public class Button : PictureBox
            {
                readonly Color Color1 = Color.LightSlateGray;
                readonly Color Color2 = Color.LightSteelBlue;
                bool _selected;

                public bool Highlight { get; set; }

                public bool Selected
                {
                    get => _selected;
                    set
                    {
                        _selected = value;
                        BackColor = _selected && Highlight ? Color2 : Color1;
                    }
                }

                /// <summary>
                /// Hover always shows Color2. On leave, a button without Highlight, as on the
                /// navigation panel, returns to Color1 even when selected.
                /// </summary>
                public Button(Bitmap bitmap, string toolTip)
                {
                    Image = bitmap;
                    SizeMode = PictureBoxSizeMode.Zoom;
                    ToolTip toolTipControl = new ToolTip();
                    toolTipControl.SetToolTip(this, toolTip);
                    BackColor = Color1;
                    MouseEnter += (sender, args) => BackColor = Color2;
                    MouseLeave += (sender, args) =>
                        BackColor = Selected && Highlight ? Color2 : Color1;
                }
            }
        }

        /// <summary>
        /// Four square mode buttons, each height pixels wide, docked left in one row. Highlight is
        /// set so the chosen mode stays marked. The panel width is height times the number of
        /// buttons, 4 × 20 = 80 for a height of 20.
        /// </summary>
        public class ModeButtonPanel : ButtonPanel
        {
            public ModeButtonPanel(int height)
            {
                ZoomButton = new Button(Properties.Resources.mapIcon_search, "Zoom mode");
                MoveButton = new Button(Properties.Resources.mapIcon_arrows_alt, "Move mode");
                SelectButton = new Button(Properties.Resources.mapIcon_mouse_pointer, "Select mode");
                DefineButton = new Button(Properties.Resources.mapIcon_expand, "Define mode");
                Button[] buttons = new Button[] { DefineButton, SelectButton, MoveButton, ZoomButton };
                foreach (var button in buttons)
                {
                    button.Dock = DockStyle.Left;
                    button.Width = height;
                    button.Highlight = true;
                }
                RegisterButtons(buttons);
                SetBounds(0,0, height * Controls.Count, height);
            }

            public Button DefineButton { get; set; }

            public Button SelectButton { get; set; }

            public Button MoveButton { get; set; }

            public Button ZoomButton { get; set; }
        }

        public class NavButtonPanel : ButtonPanel
        { 
            /// <summary>
            /// A 4×3 grid of cells, each height/3 wide. Arrows form a cross in the first three
            /// columns; zoom in, reset and zoom out stack in the fourth. For height 60, cells are
            /// 20 px and the panel is 80×60.
            /// </summary>
            public NavButtonPanel(int height)
            {
                int buttonWidth = height / 3;
                Width = buttonWidth * 4;
                Height = height;

                PlusButton = new Button(Properties.Resources.mapIcon_search_plus, "Zoom in");
                MinusButton = new Button(Properties.Resources.mapIcon_search_minus, "Zoom out");
                ZoomResetButton = new Button(Properties.Resources.mapIcon_zoom_reset, "Reset zoom");
                UpButton = new Button(Properties.Resources.mapIcon_play, "Move up");
                DownButton = new Button(Properties.Resources.mapIcon_play, "Move down");
                LeftButton = new Button(Properties.Resources.mapIcon_play, "Move left");
                RightButton = new Button(Properties.Resources.mapIcon_play, "Move right");

                // The four arrows share one play image, and the up, down and left buttons rotate
                // it by 270, 90 and 180 degrees. The right button keeps it unrotated.
                UpButton.Image.RotateFlip(System.Drawing.RotateFlipType.Rotate270FlipNone); 
                DownButton.Image.RotateFlip(System.Drawing.RotateFlipType.Rotate90FlipNone); 
                LeftButton.Image.RotateFlip(System.Drawing.RotateFlipType.Rotate180FlipNone);
                PlusButton.SetBounds(3*buttonWidth, 0, buttonWidth, buttonWidth);
                ZoomResetButton.SetBounds(3*buttonWidth, buttonWidth, buttonWidth, buttonWidth);
                MinusButton.SetBounds(3*buttonWidth, 2*buttonWidth, buttonWidth, buttonWidth);
                UpButton.SetBounds(buttonWidth, 0, buttonWidth, buttonWidth);
                DownButton.SetBounds(buttonWidth, 2*buttonWidth, buttonWidth, buttonWidth);
                LeftButton.SetBounds(0, buttonWidth, buttonWidth, buttonWidth);
                RightButton.SetBounds(2*buttonWidth, buttonWidth, buttonWidth, buttonWidth);

                Control[] gb = new Button[]
                {
                    DownButton, UpButton, MinusButton,
                    ZoomResetButton, PlusButton, LeftButton,
                    RightButton
                };
                RegisterButtons(gb);
            }

            public Button ZoomResetButton { get; set; }

            public Button DownButton { get; set; }

            public Button UpButton { get; set; }

            public Button MinusButton { get; set; }

            public Button PlusButton { get; set; }

            public Button LeftButton { get; set; }

            public Button RightButton { get; set; }
        }
    }
}
