/*
 * Shows a single MS2 spectrum plot above a tab area and adds two tool strips of controls: zooming
 * and panning the m/z axis, stepping through scans, choosing the annotation style, switching to a
 * log scale, exporting the image, and typing a scan number to jump to. The designer builds the
 * layout. The constructor then creates the plot in code, places it in the upper panel, and caches
 * its spectrum panel before the buttons are wired. Scan selection itself lives in the host's
 * ServerSession. Every navigation path changes the selection there and then calls
 * Ms2SelectionChanged so the host can refresh. ViewerMainPanel has to be assigned before any
 * navigation, map or scan-number action runs, because those actions read viewerMainPanel without a
 * null check.
 */
using System.Windows.Forms;
using DorleRaLib.Forms;

namespace DorleRaPLib.Forms
{
    public partial class ShotgunMs2SpectrumViewer : UserControl
    {
        /// <summary>
        /// Captured once in the constructor, right after spectrumPlot.Init. InvalidateData and the
        /// three annotation methods use this cached panel, while KeyDownImpl and EditProperties
        /// read spectrumPlot.SpectrumPanel fresh on each call.
        /// </summary>
        private readonly Ms2SpectrumPanel spectrumPanel; 
        /// <summary>
        /// Assigned only through the ViewerMainPanel setter. It supplies ServerSession,
        /// SelectedFileIndex and Positive, which every scan lookup and selection call is keyed on.
        /// </summary>
        private ViewerControl viewerMainPanel;
        /// <summary>
        /// Built in InitializeComponent2 rather than by the designer. ExportSpectrumImage briefly
        /// moves it out of upperPanel and then puts it back.
        /// </summary>
        private Ms2SpectrumPlot spectrumPlot;
        /// <summary>
        /// Created in AddButtons. UpdateScanNumber writes a scan number into it, and
        /// GetScanNumberFromControl parses it back.
        /// </summary>
        private ToolStripTextBox ms2SpectrumNumberTextBox;
        private System.Windows.Forms.SplitContainer splitContainer1;
        private System.Windows.Forms.TabControl tabControl1;
        private System.Windows.Forms.TabPage tabPage1;
        private System.Windows.Forms.TabPage tabPage2;
        private System.Windows.Forms.Panel upperPanel;
        private System.Windows.Forms.TabPage tabPage3;
        private System.Windows.Forms.TabPage tabPage4;
        /// <summary>
        /// Sits on the "Sequence" tab. ExportSpectrumImage calls ReturnPeptidePlot on it once the
        /// spectrum plot is back in place.
        /// </summary>
        internal DorleRaLib.Forms.PeptideViewer.PeptideControl peptideControl1;
        private ToolStrip toolStrip1;
        private ToolStrip toolStrip2;
        /// <summary>
        /// Stays null unless the designer adds components, and Dispose only disposes it when it is
        /// non-null.
        /// </summary>
        private System.ComponentModel.IContainer components = null;

        /// <summary>
        /// The order of these calls matters. InitializeComponent creates upperPanel and both tool
        /// strips. InitializeComponent2 needs upperPanel to host the plot. Init must run before
        /// SpectrumPanel is read. The label setters write to axes of the already-built plot.
        /// </summary>
        public ShotgunMs2SpectrumViewer()
        {
            InitializeComponent();
            InitializeComponent2();
            spectrumPlot.Init(this);
            spectrumPanel = spectrumPlot.SpectrumPanel;
            // The setter appends " (zoom)", so the bottom axis reads "m/z (zoom)".
            XLabel = "m/z";
            // Element 0 goes to the left axis and element 1 to the right axis.
            YLabel = new string[] {"Relative Abundance", "Intensity"};
            AddButtons();
        }

        /// <summary>
        /// Adds twelve buttons to toolStrip1 and four items to toolStrip2 (Log, annotation split
        /// button, scan-number box, Go). Items appear in the order they are added, so reordering
        /// these blocks reorders the toolbar.
        /// </summary>
        private void AddButtons()
        {
            var toolItem = new ToolStripButton
            {
                Width = 22,
                Height = 22,
                Image = DorleRaPLib.Properties.Resources.moveLeftButton,
                ToolTipText = "Move left"
            };
            // Pans through axis.MoveDown, with the same length computation as the Left arrow key
            // in ProcessCmdKey.
            toolItem.Click += (sender, args) => MoveLeft(); 
            toolStrip1.Items.Add(toolItem);

            var toolItem1 = new ToolStripButton
            {
                Width = 22,
                Height = 22,
                Image = DorleRaPLib.Properties.Resources.moveRightButton,
                ToolTipText = "Move right"
            };
            toolItem1.Click += (sender, args) => MoveRight();
            toolStrip1.Items.Add(toolItem1);


            var toolItem2 = new ToolStripButton
            {
                Width = 22,
                Height = 22,
                Image = DorleRaPLib.Properties.Resources.zoomInButton,
                ToolTipText = "Zoom in"
            };
            toolItem2.Click += (sender, args) => ZoomIn(); 
            toolStrip1.Items.Add(toolItem2);

            var toolItem3 = new ToolStripButton
            {
                Width = 22,
                Height = 22,
                Image = DorleRaPLib.Properties.Resources.zoomOutButton,
                ToolTipText = "Zoom out"
            };
            toolItem3.Click += (sender, args) => ZoomOut();
            toolStrip1.Items.Add(toolItem3);

            var toolItem4 = new ToolStripButton
            {
                Width = 22,
                Height = 22,
                Image = DorleRaPLib.Properties.Resources.fullRangesButton,
                ToolTipText = "Full ranges"
            };
            toolItem4.Click += (sender, args) => FullRange();
            toolStrip1.Items.Add(toolItem4);

            var toolItem9 = new ToolStripButton
            {
                Width = 22,
                Height = 22,
                Image = DorleRaPLib.Properties.Resources.firstButton,
                ToolTipText = "First"
            };
            toolItem9.Click += (sender, args) => GoToFirstScan(); 
            toolStrip1.Items.Add(toolItem9);

            var toolItem10 = new ToolStripButton
            {
                Width = 22,
                Height = 22,
                Image = DorleRaPLib.Properties.Resources.previousButton,
                ToolTipText = "Previous"
            };
            toolItem10.Click += (sender, args) => GoToPreviousScan(); 
            toolStrip1.Items.Add(toolItem10);

            var toolItem11 = new ToolStripButton
            {
                Width = 22,
                Height = 22,
                Image = DorleRaPLib.Properties.Resources.nextButton,
                ToolTipText = "Next"
            };
            toolItem11.Click += (sender, args) => GoToNextScan(); 
            toolStrip1.Items.Add(toolItem11);

            var toolItem12 = new ToolStripButton
            {
                Width = 22,
                Height = 22,
                Image = DorleRaPLib.Properties.Resources.lastButton,
                ToolTipText = "Last"
            };
            toolItem12.Click += (sender, args) => GoToLastScan(); 
            toolStrip1.Items.Add(toolItem12);

            var toolItem13 = new ToolStripButton
            {
                Width = 22,
                Height = 22,
                Image = DorleRaPLib.Properties.Resources.propertiesButton,
                ToolTipText = "Properties"
            };
            toolItem13.Click += (sender, args) => EditProperties(); 
            toolStrip1.Items.Add(toolItem13);

            var toolItem14 = new ToolStripButton
            {
                Width = 22,
                Height = 22,
                Image = DorleRaPLib.Properties.Resources.dataTypeDownButton_Image,
                ToolTipText = "Show in map"
            };
            toolItem14.Click += (sender, args) => ShowMs2RegionInMap();
            toolStrip1.Items.Add(toolItem14);

            var toolItem15 = new ToolStripButton
            {
                Width = 22,
                Height = 22,
                Image = DorleRaPLib.Properties.Resources.pdf_icon,
                ToolTipText = "Export graphics"
            };
            // Exports under the name "Spectrum" and shows the dialog.
            toolItem15.Click += (sender, args) => ExportSpectrumImage("Spectrum", true);
            toolStrip1.Items.Add(toolItem15);
            
            var log=new ToolStripButton
            {
                Width = 22,
                Height = 22,
                CheckOnClick = true,
                Image = DorleRaPLib.Properties.Resources.logButton,
                ToolTipText = @"Log",
            };
            // With CheckOnClick set, the button's Checked state has already flipped by the time
            // Click is handled, so the plot's Logarithmic flag follows the button's pressed state.
            log.Click += (sender, args) => { spectrumPlot.Logarithmic = log.Checked; };
            toolStrip2.Items.Add(log);


            toolStrip2.Items.Add(GetDataButton());

            // Starts empty, so pressing Go before typing anything makes GetScanNumberFromControl
            // return -1.
            ms2SpectrumNumberTextBox = new ToolStripTextBox
            {
                Width = 98,
                Height = 22,
                ToolTipText = "Scan number",
                Text = ""
            };


            var goToButton = new ToolStripButton
            {
                Width = 22,
                Height = 22,
                Image = DorleRaPLib.Properties.Resources.goButton,
                ToolTipText = "Go"
            };
            // Go converts whatever is in the text box into a selection in the host session.
            goToButton.Click += (sender, args) => SelectMs2FromInput();

            toolStrip2.Items.Add(ms2SpectrumNumberTextBox);
            toolStrip2.Items.Add(goToButton);
        }

        private void InitializeComponent2()
        {
            // Dock Fill makes the plot follow upperPanel's size, so the fixed Size here only
            // matters until layout runs. The two font families set here are also hard-coded in
            // EditProperties when it rebuilds the fonts.
            spectrumPlot = new Ms2SpectrumPlot
            {
                BackColor = System.Drawing.Color.White,
                Dock = System.Windows.Forms.DockStyle.Fill,
                FillColor = System.Drawing.Color.White,
                LabelFont = new BaseLibS.Graph.Font2("Arial Unicode MS", 10F),
                LineColor = BaseLibS.Graph.Color2.FromArgb(0, 0, 0),
                LineWidth = 0.5F,
                Location = new System.Drawing.Point(0, 0),
                Logarithmic = false,
                MajorTickLength = 6,
                MajorTickLineWidth = 0.5F,
                Margin = new System.Windows.Forms.Padding(0),
                MinorTickLength = 3,
                MinorTickLineWidth = 0.5F,
                Name = "spectrumPlot",
                NumbersFont = new BaseLibS.Graph.Font2("Arial", 8F),
                Size = new System.Drawing.Size(600, 369),
                TabIndex = 9,
             };

            upperPanel.Controls.Add(spectrumPlot);
        }

        /// <summary>
        /// Goes from typed scan number to session index to a one-element selection list. An empty
        /// or unparsable entry reaches GetIndexFromMs2ScanNumber as -1, unchanged.
        /// </summary>
        public void SelectMs2FromInput()
        {
            var scanNumber = GetScanNumberFromControl();
            var index = viewerMainPanel.ServerSession.GetIndexFromMs2ScanNumber(viewerMainPanel.SelectedFileIndex, viewerMainPanel.Positive, scanNumber);

            var indices = new System.Collections.Generic.List<int> {index};

            // The last argument is the MS2 scan count for the same file index and polarity that
            // the index lookup used.
            viewerMainPanel.ServerSession.SelectMs2(indices, false, false, viewerMainPanel.ServerSession.GetMs2Count(viewerMainPanel.SelectedFileIndex, viewerMainPanel.Positive));
            // Tells the host the selection changed; the selection call alone does not trigger the
            // host's refresh.
            viewerMainPanel.Ms2SelectionChanged();
        }

        /// <summary>
        /// Write-only. The same host is passed to the plot so that the viewer and the plot work
        /// against one session.
        /// </summary>
        public ViewerControl ViewerMainPanel
        {
            set
            {
                viewerMainPanel = value;
                spectrumPlot.ViewerMainPanel = value;
            }
        }

        /// <summary>
        /// Unlike the cached spectrumPanel field, this reads the plot's current panel on every
        /// access.
        /// </summary>
        private Ms2SpectrumPanel SpectrumPanel
        {
            get
            {
                return spectrumPlot.SpectrumPanel;
            }
        }

        /// <summary>
        /// Write-only. For example, "m/z" becomes "m/z (zoom)".
        /// </summary>
        public string XLabel
        { 
            set
            {
                spectrumPlot.BottomAxis.Text = value + " (zoom)";
            }
        }
        /// <summary>
        /// Write-only. The array needs at least two elements; a shorter array throws
        /// IndexOutOfRangeException and a null array throws NullReferenceException.
        /// </summary>
        public string[] YLabel
        { 
            set
            {
                spectrumPlot.LeftAxis.Text = value[0];
                spectrumPlot.RightAxis.Text = value[1];
            }
        }

        /// <summary>
        /// Invalidates the panel layout and the plot data before requesting a repaint, so the
        /// repaint works from recomputed data. The argument true also repaints child controls.
        /// </summary>
        public void InvalidateData()
        {
            spectrumPanel.InvalidateLayout();
            spectrumPlot.InvalidateData();
            spectrumPlot.Invalidate(true);
        }

        /// <summary>
        /// Acts only when the modifiers are exactly Ctrl+Shift and the build is not the public one.
        /// E switches between Additional and Simple, and any other current style, None included,
        /// becomes Additional. K only repaints. S toggles the second-peptide display.
        /// </summary>
        public void KeyDownImpl(KeyEventArgs e)
        {
            if (e.Modifiers == (Keys.Shift | Keys.Control))
            {
                Ms2SpectrumPanel sPanel = SpectrumPanel;
                if (!Utils.BuildType.publicVersion)
                {
                    switch (e.KeyCode)
                    {
                        case Keys.E:
                            sPanel.AnnotationStyle = sPanel.AnnotationStyle == DorleRaLibS.Graph.AnnotationStyle.Additional ? DorleRaLibS.Graph.AnnotationStyle.Simple : DorleRaLibS.Graph.AnnotationStyle.Additional;
                            sPanel.InvalidateLayout();
                            sPanel.Invalidate(true);
                            break;
                        case Keys.K:
                            sPanel.Invalidate(true);
                            break;
                        case Keys.S:
                            sPanel.ShowSecondPeptide = !sPanel.ShowSecondPeptide;
                            sPanel.Invalidate(true);
                            break;
                    }
                }
            }
        }

        /// <summary>
        /// GetLength receives the bottom axis control's width and height, and its result is the
        /// length passed to the zoom. ZoomOut and both move methods use the same pattern.
        /// </summary>
        private void ZoomIn()
        {
            var axis = spectrumPlot.BottomAxis;
            var control = spectrumPlot.BottomAxisControl;
            axis.ZoomIn(axis.GetLength(control.Width, control.Height));
        }

        private void ZoomOut()
        {
            var axis = spectrumPlot.BottomAxis;
            var control = spectrumPlot.BottomAxisControl;
            axis.ZoomOut(axis.GetLength(control.Width, control.Height));
        }

        /// <summary>
        /// Resets the bottom axis zoom, then runs the plot's bottom-axis double-click handling.
        /// </summary>
        private void FullRange()
        {
            spectrumPlot.BottomAxis.FullZoom();
            spectrumPlot.BottomAxisDoubleClick();
        }

        /// <summary>
        /// "Move left" maps to the axis's MoveDown; MoveRight below maps to MoveUp.
        /// </summary>
        private void MoveLeft()
        {
            var axis = spectrumPlot.BottomAxis;
            var control = spectrumPlot.BottomAxisControl;
            axis.MoveDown(axis.GetLength(control.Width, control.Height));

        }


        private void MoveRight()
        {
            var axis = spectrumPlot.BottomAxis;
            var control = spectrumPlot.BottomAxisControl;
            axis.MoveUp(axis.GetLength(control.Width, control.Height));
        }

        /// <summary>
        /// The three annotation methods differ only in the style they set. Each one relayouts the
        /// panel before repainting it. They are reached from the annotation drop-down in
        /// GetDataButton.
        /// </summary>
        private void NoAnnotation()
        {
            spectrumPanel.AnnotationStyle = DorleRaLibS.Graph.AnnotationStyle.None;
            spectrumPanel.InvalidateLayout();
            spectrumPanel.Invalidate(true);
        }

        private void SimpleAnnotation()
        {
            spectrumPanel.AnnotationStyle = DorleRaLibS.Graph.AnnotationStyle.Simple;
            spectrumPanel.InvalidateLayout();
            spectrumPanel.Invalidate(true);
        }

        private void AdditionalAnnotation()
        {
            spectrumPanel.AnnotationStyle = DorleRaLibS.Graph.AnnotationStyle.Additional;
            spectrumPanel.InvalidateLayout();
            spectrumPanel.Invalidate(true);
        }

        /// <summary>
        /// Does nothing when there is no plot or spectrum panel. Otherwise it pre-fills a modal
        /// dialog with the current grid, zero-line, color, tick, axis and font settings. Fill and
        /// back colors are converted to Color2 for the dialog, and the back color is converted back
        /// on return.
        /// </summary>
        private void EditProperties()
        {
            if (spectrumPlot?.SpectrumPanel == null)
            {
                return;
            }
            var properties = new BaseLib.Forms.PlanePropertiesForm(
                 spectrumPlot.SpectrumPanel.HorizontalGridColor,
                 spectrumPlot.SpectrumPanel.VerticalGridColor,
                 spectrumPlot.SpectrumPanel.HorizontalGrid,
                 spectrumPlot.SpectrumPanel.VerticalGrid,
                 spectrumPlot.SpectrumPanel.HorizontalGridWidth,
                 spectrumPlot.SpectrumPanel.VerticalGridWidth,
                 BaseLib.Graphic.GraphUtils.ToColor2(spectrumPlot.FillColor),
                 BaseLib.Graphic.GraphUtils.ToColor2(spectrumPlot.BackColor),
                 spectrumPlot.LineColor,
                 spectrumPlot.MajorTickLength,
                 spectrumPlot.MajorTickLineWidth,
                 spectrumPlot.MinorTickLength,
                 spectrumPlot.MinorTickLineWidth,
                false,
                 spectrumPlot.RightAxis.Visible,
                 spectrumPlot.LineWidth,
                 (int)spectrumPlot.NumbersFont.Size, spectrumPlot.NumbersFont.Bold,
                 (int)spectrumPlot.LabelFont.Size, spectrumPlot.LabelFont.Bold,
                spectrumPlot.SpectrumPanel.HorizontalZeroColor ,
                spectrumPlot.SpectrumPanel.VerticalZeroColor,
                spectrumPlot.SpectrumPanel.HorizontalZeroWidth,
                spectrumPlot.SpectrumPanel.VerticalZeroWidth,
                spectrumPlot.SpectrumPanel.HorizontalZeroVisible,
                spectrumPlot.SpectrumPanel.VerticalZeroVisible
                );

                // Blocks until the dialog closes. Settings are copied back only when it reports
                // Ok.
                properties.ShowDialog();

                if (properties.Ok)
                {
                    spectrumPlot.SpectrumPanel.HorizontalGrid = properties.HorizontalGrid;
                    spectrumPlot.SpectrumPanel.VerticalGrid = properties.VerticalGrid;
                    spectrumPlot.SpectrumPanel.HorizontalGridColor = properties.HorizontalGridColor;
                    spectrumPlot.SpectrumPanel.VerticalGridColor = properties.VerticalGridColor;
                    spectrumPlot.SpectrumPanel.HorizontalGridWidth = properties.HorizontalGridWidth;
                    spectrumPlot.SpectrumPanel.VerticalGridWidth = properties.VerticalGridWidth;
                    spectrumPlot.SpectrumPanel.HorizontalZeroColor = properties.HorizontalZeroColor;
                    spectrumPlot.SpectrumPanel.VerticalZeroColor = properties.VerticalZeroColor;
                    spectrumPlot.SpectrumPanel.HorizontalZeroWidth = properties.HorizontalZeroWidth;
                    spectrumPlot.SpectrumPanel.VerticalZeroWidth = properties.VerticalZeroWidth ;
                    spectrumPlot.SpectrumPanel.HorizontalZeroVisible = properties.HorizontalZeroVisible ;
                    spectrumPlot.SpectrumPanel.VerticalZeroVisible = properties.VerticalZeroVisible ;
                    spectrumPlot.FillColor = properties.FillColor;
                    spectrumPlot.LineColor = properties.LineColor;
                    spectrumPlot.BackColor = BaseLib.Graphic.GraphUtils.ToColor(properties.BackgroundColor);
                    spectrumPlot.RightAxis.Visible = properties.RightAxesVisible;
                    spectrumPlot.MajorTickLength = properties.MajorTickLength;
                    spectrumPlot.MajorTickLineWidth = properties.MajorTickLineWidth;
                    spectrumPlot.MinorTickLength = properties.MinorTickLength;
                    spectrumPlot.MinorTickLineWidth = properties.MinorTickLineWidth;
                    spectrumPlot.LineWidth = properties.LineWidth;
                    // Only font size and bold come from the dialog; the families stay fixed as
                    // "Arial" for numbers and "Arial Unicode MS" for labels.
                    spectrumPlot.NumbersFont = new BaseLibS.Graph.Font2("Arial", properties.NumbersFontSize, properties.NumbersFontBold ? BaseLibS.Graph.FontStyle2.Bold : BaseLibS.Graph.FontStyle2.Regular);
                    spectrumPlot.LabelFont = new BaseLibS.Graph.Font2("Arial Unicode MS", properties.TitleFontSize, properties.TitleFontBold ? BaseLibS.Graph.FontStyle2.Bold : BaseLibS.Graph.FontStyle2.Regular);
                    spectrumPlot.Invalidate(true);
                    // Repaints both the plot and this control, each together with its children.
                    Invalidate(true);
                }
                    // Disposed whether or not Ok was chosen.
                    properties.Dispose();
        }

        /// <summary>
        /// Does nothing when the session has no MS2 selected; otherwise it passes the selected
        /// session index to the host.
        /// </summary>
        public void ShowMs2RegionInMap()
        {
            if (!viewerMainPanel.ServerSession.HasMs2Selected())
            {
                return;
            }

            var index = viewerMainPanel.ServerSession.GetSelectedMs2Index();
            viewerMainPanel.ShowMs2RegionInMap(index);
        }

        /// <summary>
        /// Down steps to the previous scan and Up to the next. Left and Right pan the m/z axis like
        /// the move buttons. Every key, handled here or not, is still passed to the base
        /// implementation, whose result is returned.
        /// </summary>
        protected override bool ProcessCmdKey(ref Message msg, Keys keyData)
        {
            var axis = spectrumPlot.BottomAxis;
            switch (keyData)
            {
                case Keys.Down:
                    GoToPreviousScan();
                    break;
                case Keys.Up:
                    GoToNextScan();
                    break;
                case Keys.Left:
                    axis.MoveDown(axis.GetLength(spectrumPlot.BottomAxisControl.Width, spectrumPlot.BottomAxisControl.Height));
                    break;
                case Keys.Right:
                    axis.MoveUp(axis.GetLength(spectrumPlot.BottomAxisControl.Width, spectrumPlot.BottomAxisControl.Height));
                    break;

            }
            return base.ProcessCmdKey(ref msg, keyData);
        }

        /// <summary>
        /// First and Previous take no file or polarity arguments, while Last and Next pass the
        /// host's SelectedFileIndex and Positive.
        /// </summary>
        private void GoToFirstScan()
        {
            viewerMainPanel.ServerSession.SelectFirstMs2Scan();
            viewerMainPanel.Ms2SelectionChanged();
        }

        private void GoToLastScan()
        {
            viewerMainPanel.ServerSession.SelectLastMs2Scan(viewerMainPanel.SelectedFileIndex, viewerMainPanel.Positive);
            viewerMainPanel.Ms2SelectionChanged();
        }

        private void GoToNextScan()
        {
            viewerMainPanel.ServerSession.SelectNextMs2Scan(viewerMainPanel.SelectedFileIndex, viewerMainPanel.Positive);
            viewerMainPanel.Ms2SelectionChanged();
        }

        private void GoToPreviousScan()
        {
            viewerMainPanel.ServerSession.SelectPreviousMs2Scan();
            viewerMainPanel.Ms2SelectionChanged();
        }

        /// <summary>
        /// The reverse of SelectMs2FromInput: it maps the selected session index back to a scan
        /// number for the text box. The box is cleared when nothing is selected.
        /// </summary>
        public void UpdateScanNumber()
        {
            var ms2Index = GetSelectedMs2Index();
            if (ms2Index < 0)
            {
                ms2SpectrumNumberTextBox.Text = "";
                return;
            }
            // Despite its name, count holds the scan number returned for this index.
            var count = viewerMainPanel.ServerSession.GetMs2ScanNumber(viewerMainPanel.SelectedFileIndex, viewerMainPanel.Positive, ms2Index);
            ms2SpectrumNumberTextBox.Text = count.ToString();
        }

        /// <summary>
        /// Returns -1 as the "no selection" value; UpdateScanNumber relies on it.
        /// </summary>
        public int GetSelectedMs2Index()
        {
            if (viewerMainPanel.ServerSession.HasMs2Selected())
            {
                return viewerMainPanel.ServerSession.GetSelectedMs2Index();
            }
            return -1;
        }

        /// <summary>
        /// Returns -1 for an empty box or text that Parser.TryInt rejects; for example, "1500"
        /// yields 1500.
        /// </summary>
        private int GetScanNumberFromControl()
        {
            if (string.IsNullOrEmpty(ms2SpectrumNumberTextBox.Text))
            {
                return -1;
            }
            int ms2Index;
            var ok = BaseLibS.Util.Parser.TryInt(ms2SpectrumNumberTextBox.Text, out ms2Index);
            if (!ok)
            {
                ms2Index = -1;
            }
            return ms2Index;
        }

        /// <summary>
        /// The split button's text always shows the active choice. Each menu item sets that text,
        /// applies its annotation style and leaves only itself checked. "Standard" starts checked,
        /// and the button itself has no Click handler.
        /// </summary>
        private ToolStripSplitButton GetDataButton()
        {
            var dataButton = new ToolStripSplitButton
            {
                Width = 80,
                Height = 20,
                Text = "Standard",
                Margin = new System.Windows.Forms.Padding(0, 1, 1, 1),
                ToolTipText = "Annotation"
            };

            var r1 = new ToolStripMenuItem
            {
                Text = "None"
            };

            var r2 = new ToolStripMenuItem
            {
                Text = "Standard",
                Checked = true,
            };

            var r3 = new ToolStripMenuItem
            {
                Text = "Advanced",
            };

            // This handler and the two below keep the three check marks mutually exclusive by
            // setting all three explicitly.
            r1.Click += (sender, args) =>
            {
                dataButton.Text = @"None";
                NoAnnotation();
                r1.Checked = true;
                r2.Checked = false;
                r3.Checked = false;
            };
            r2.Click += (sender, args) =>
            {
                dataButton.Text = @"Standard";
                SimpleAnnotation();
                r1.Checked = false;
                r2.Checked = true;
                r3.Checked = false;
            };
            r3.Click += (sender, args) =>
            {
                dataButton.Text = @"Advanced";
                AdditionalAnnotation();
                r1.Checked = false;
                r2.Checked = false;
                r3.Checked = true;

            };

            dataButton.DropDownItems.Add(r1);
            dataButton.DropDownItems.Add(r2);
            dataButton.DropDownItems.Add(r3);

            return dataButton;
        }

        /// <summary>
        /// Exports the plot on its own by temporarily moving it into an off-screen table sized to
        /// the plot. Adding it there takes it out of upperPanel, because a control has only one
        /// parent.
        /// </summary>
        internal void ExportSpectrumImage(string filename, bool showDialog)
        {
            var tableLayoutPanel = new TableLayoutPanel
            {
                RowCount =  2, 
                ColumnCount =  1
            };

            // Only the first row gets a style. It is sized to the plot's current height, so the
            // exported image matches what is on screen.
            tableLayoutPanel.RowStyles.Add(new RowStyle(SizeType.Absolute, spectrumPlot.Height));
            tableLayoutPanel.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, spectrumPlot.Width ));

            tableLayoutPanel.Controls.Add(spectrumPlot, 0, 0);

            tableLayoutPanel.Width = spectrumPlot.Width;
            // The filename and the showDialog flag are passed straight through; the toolbar button
            // passes "Spectrum" and true.
            BaseLib.Graphic.ExportGraphics.ExportGraphic(tableLayoutPanel, filename, showDialog);
            tableLayoutPanel.Controls.Clear();
            // Clearing upperPanel removes anything else it holds before the plot is re-added.
            // Without re-adding, the plot would stay parented to the discarded table.
            upperPanel.Controls.Clear();
            upperPanel.Controls.Add(spectrumPlot);
            peptideControl1.ReturnPeptidePlot();

        }
    }
}
