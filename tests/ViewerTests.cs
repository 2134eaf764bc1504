/*
 * Processes two small raw files once for the whole class, then opens the main window's viewer on
 * the result in each test. The tests drive the heat map, file list, spectrum plot, MS/MS scans
 * table, toolbars and menus through their own click, zoom and mouse methods, and check what the
 * viewer settings and panels hold afterwards. ProcessedRuns is the shared fixture: its folder and
 * parameter file outlive every test and are deleted after the last one. OpenViewer loads that
 * parameter file into a new window, and All walks the control tree so controls can be found by
 * type, name or text. A few tests build a single control on its own without loading any data.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using System.Xml.Linq;
using BaseLib.Forms.Base;
using BaseLib.Forms.Table;
using BaseLib.Graphic;
using BaseLibS.Graph.Base;
using DorleRaLib;
using DorleRaLib.Forms;
using DorleRaLib.Forms.HeatMap;
using DorleRaLibS.Domains.Peptides.Basic;
using DorleRaPLib;
using Xunit;

namespace Tests
{
    // The viewer of the desktop program on two processed Thermo raw files (the stand-in's layout), opened
    // as its tab opens it after File > Load parameters.
    public class ViewerTests : IClassFixture<ViewerTests.ProcessedRuns>
    {
        // Two raw files of two peptides each, processed once for the class.
        public class ProcessedRuns : IDisposable
        {
            /// <summary>
            /// A single folder serves the whole class, because xUnit builds this fixture once
            /// before the first test and disposes it after the last.
            /// </summary>
            public readonly string Dir = Path.Combine(Path.GetTempPath(), "ViewerTests_" + Guid.NewGuid().ToString("N"));
            public readonly string Mqpar;

            public ProcessedRuns()
            {
                Directory.CreateDirectory(Dir);
                // Only the first two peptides are simulated, but the FASTA holds the whole of
                // protein A.
                string[] peptides = WorkflowRunTests.PeptidesA.Take(2).ToArray();
                string fasta = Path.Combine(Dir, "proteins.fasta");
                File.WriteAllLines(fasta, new[] { ">sp|PROTA|PROTA_TEST Protein A", WorkflowRunTests.Protein(WorkflowRunTests.PeptidesA) });
                // The two runs differ only in their third and fourth arguments.
                WorkflowRunTests.WriteRawFile(Path.Combine(Dir, "run1.raw"), peptides, 1, 1, 3, -1);
                WorkflowRunTests.WriteRawFile(Path.Combine(Dir, "run2.raw"), peptides, 0.7, 1.5, 3, -1);
                Mqpar = Path.Combine(Dir, "mqpar.xml");
                XDocument doc = WorkflowRunTests.CreateParameterFile(Mqpar, Path.Combine(Dir, "run1.raw"), Path.Combine(Dir, "run2.raw"));
                WorkflowRunTests.SetFasta(doc.Root, fasta);
                doc.Save(Mqpar);
                // Processing runs here, once, before any test opens the viewer.
                WorkflowRunTests.RunOnThreads(Mqpar);
            }

            public void Dispose()
            {
                Directory.Delete(Dir, true);
            }
        }

        private readonly ProcessedRuns runs;

        public ViewerTests(ProcessedRuns runs)
        {
            this.runs = runs;
        }

        /// <summary>
        /// Yields every descendant of parent depth first, each control before its children; parent
        /// itself is not yielded.
        /// </summary>
        private static IEnumerable<Control> All(Control parent)
        {
            foreach (Control c in parent.Controls)
            {
                yield return c;
                foreach (Control d in All(c)) yield return d;
            }
        }

        // The main window with the parameter file loaded and the Viewer tab chosen.
        private Form OpenViewer()
        {
            Form form = DorleRaUtil.GetForm(new WorkflowModel(), new ClientModel(), true);
            var mainForm = (DorleRaMainForm) form;
            // Showing the form and handling its pending messages sets the window up before the
            // parameters are loaded.
            form.Show();
            Application.DoEvents();
            // LoadParams must report success, or the viewer has nothing to show.
            Assert.True(mainForm.FormData.LoadParams(runs.Mqpar));
            // The first control named tabControl1 anywhere in the window is taken as the main tab
            // control.
            All(form).OfType<TabControl>().First(t => t.Name == "tabControl1").SelectedIndex = mainForm.FormData.ViewerTabIndex;
            return form;
        }

        [Fact]
        public void ChoosingTheSecondRawFileInTheFileListSelectsIt()
        {
            using (Form form = OpenViewer())
            {
                // The map's settings, cast to ViewerSettings to reach the selected-file members.
                var settings = (ViewerSettings) All(form).OfType<HeatMapContainer>().First().HeatMapSettings;
                // The file list is the split button whose tooltip is "File list"; its items name
                // the runs without their extension.
                var fileList = All(form).OfType<ToolStrip>().SelectMany(s => s.Items.OfType<MqToolStripSplitButton>()).First(b => b.ToolTipText == "File list");
                Assert.Equal(new[] { "run1", "run2" }, fileList.DropDownItems.Cast<ToolStripItem>().Select(i => i.Text));
                // Choosing the second item must select index 1 and that file's name.
                fileList.DropDownItems[1].PerformClick();
                Assert.Equal(1, settings.SelectedFileIndex);
                Assert.Equal("run2", settings.SelectedFileName);
            }
        }

        [Fact]
        public void ExportGraphicsWritesTheMapAsItPaintsItself()
        {
            using (Form form = OpenViewer())
            {
                HeatMapView view = All(form).OfType<HeatMapContainer>().First().HeatMapMs;
                BasicControl map = view.Control;
                Control cell = map.Parent;
                // The map's values come from a worker thread that its paint starts; the overview's follow them there.
                for (int i = 0; i < 300 && view.ValuesNeedRecalc(); i++)
                {
                    // Handling messages between sleeps lets the paint and the worker's results go
                    // through; the loop gives up after 300 × 100 ms = 30 s.
                    Application.DoEvents();
                    Thread.Sleep(100);
                }
                // One more second for the overview, whose values follow the map's.
                Thread.Sleep(1000);
                Application.DoEvents();
                // The toolbar's "Export graphics" writes the map's table (HeatMapPanel.SaveAs); here the file is named, not chosen.
                string file = Path.Combine(runs.Dir, "map.png");
                // Exports the cell's parent, so the image's origin is that parent's corner and the
                // map appears at the cell's offset within it.
                ExportGraphics.ExportGraphic(cell.Parent, file, false);
                using (var own = new Bitmap(map.Width, map.Height))
                using (var image = new Bitmap(file))
                {
                    // The map's own rendering at its own size, used for comparison.
                    map.DrawToBitmap(own, new Rectangle(0, 0, own.Width, own.Height));
                    // Each pixel the map paints, outside the buttons that lie over it, is in the image at the map's place.
                    int painted = 0;
                    for (int x = 0; x < own.Width; x++)
                    {
                        for (int y = 0; y < own.Height; y++)
                        {
                            Color c = own.GetPixel(x, y);
                            // White pixels and pixels under any other control of the cell are
                            // skipped. Map coordinates double as cell coordinates here, so the map
                            // is taken to lie at the cell's top-left corner.
                            if (c.ToArgb() == Color.White.ToArgb() || cell.Controls.Cast<Control>().Any(b => b != map && b.Bounds.Contains(x, y))) continue;
                            // Offset by the cell's position in the exported control.
                            Assert.Equal(c, image.GetPixel(cell.Left + x, cell.Top + y));
                            painted++;
                        }
                    }
                    // At least one painted pixel must have been compared, so an all-white map
                    // fails.
                    Assert.True(painted > 0);
                }
            }
        }

        [Fact]
        public void ClickInTheMapAndDisplaySelectedSpectrumShowTheScansSpectrum()
        {
            using (Form form = OpenViewer())
            {
                var map = All(form).OfType<HeatMapContainer>().First().HeatMapMs;
                var plot = All(form).OfType<Ms2SpectrumPlot>().First();
                TabPage plotTab = All(form).OfType<TabPage>().First(t => t.Contains(plot));
                ((TabControl) plotTab.Parent).SelectedTab = plotTab;
                TabPage scansTab = All(form).OfType<TabPage>().First(t => t.Text == "MS/MS scans");
                TableView scans = All(scansTab).OfType<TableView>().First();
                // Reads the scan number of a table row.
                int ScanNumber(int row) => Convert.ToInt32(scans.TableModel.GetEntry(row, "Scan number"));
                // Repaints the plot, requires it to hold a spectrum and returns the scan it shows.
                int Shown()
                {
                    plot.Refresh();
                    Assert.NotEmpty(plot.SpectrumPanel.SpectrumInfo.spectrum.masses);
                    return plot.SpectrumPanel.SpectrumInfo.ScanNumber;
                }

                // A click on the precursor of the second peptide's first MS/MS scan in run1 (rows 3 and 4 hold the
                // first peptide's two; the next scan that directly follows another is the second's): the MS/MS scans
                // table selects it, and its spectrum is shown.
                int row = Enumerable.Range(5, 30).First(r => ScanNumber(r) == ScanNumber(r - 1) + 1);
                // The row found above is the first of rows 5 to 34 whose scan number is one more
                // than the previous row's; its precursor m/z and time set where the click lands.
                double mz = Convert.ToDouble(scans.TableModel.GetEntry(row, "m/z"));
                double rt = Convert.ToDouble(scans.TableModel.GetEntry(row, "Retention time"));
                // Mouse events carry a virtual canvas of 10000 by 1000 pixels, fine enough that
                // rounding shifts the click very little.
                const int w = 10000, h = 1000;
                // m/z maps linearly to x over the zoom range, so a precursor halfway across gives
                // x = 5000.
                int x = (int) Math.Round((mz - map.ZoomXMin) / (map.ZoomXMax - map.ZoomXMin) * w);
                // Time runs upward, so y is flipped: the earliest time of the zoom gives 999 and
                // the latest gives 0.
                int y = h - 1 - (int) Math.Round((rt - map.ZoomYMin) / (map.ZoomYMax - map.ZoomYMin) * h);
                map.OnMouseClick(new BasicMouseEventArgs(x, y, w, h, true, false));
                // The click must select that row in the table and show its spectrum.
                Assert.Contains(row, scans.GetSelectedRows());
                Assert.Equal(ScanNumber(row), Shown());

                // The first peptide's scan, chosen in the table and shown by the button.
                scans.SetSelectedRow(3);
                // The button is found by its text among the toolbar items of the scans tab.
                All(scansTab).OfType<ToolStrip>().SelectMany(s => s.Items.Cast<ToolStripItem>()).First(b => b.Text == "Display selected spectrum").PerformClick();
                Assert.Equal(ScanNumber(3), Shown());
            }
        }

        [Fact]
        public void ResetViewerLayoutWithTheFocusInTheMapGivesBackItsPages()
        {
            using (Form form = OpenViewer())
            {
                var container = All(form).OfType<HeatMapContainer>().First();
                // The map holds the focus, as after a click in it.
                Assert.True(container.HeatMapMs.Control.Focus());
                // The menu item is searched for among the second-level items of every menu strip.
                All(form).OfType<MenuStrip>().SelectMany(m => m.Items.OfType<ToolStripMenuItem>()).SelectMany(i => i.DropDownItems.OfType<ToolStripMenuItem>())
                    .First(i => i.Text == "Reset viewer layout").PerformClick();
                TabPage page = All(form).OfType<TabPage>().First(t => t.Contains(container));
                // The page holding the map must be selected again in its tab control.
                Assert.Same(page, ((TabControl) page.Parent).SelectedTab);
            }
        }

        [Fact]
        public void ShowInMapZoomsTheMapToItsAxes()
        {
            using (Form form = OpenViewer())
            {
                var container = All(form).OfType<HeatMapContainer>().First();
                var panel = container.HeatMapPanel;
                var map = container.HeatMapMs;
                var spectra = All(form).OfType<Ms2SpectrumContainer>().First();
                TabPage scansTab = All(form).OfType<TabPage>().First(t => t.Text == "MS/MS scans");
                // An MS/MS scan chosen and shown; Show in map moves the axes to its window (time ± 1.4), and the map draws that window.
                All(scansTab).OfType<TableView>().First().SetSelectedRow(3);
                All(scansTab).OfType<ToolStrip>().SelectMany(s => s.Items.Cast<ToolStripItem>()).First(b => b.Text == "Display selected spectrum").PerformClick();
                // The full bounds, kept for zooming back out later.
                double[] full = { panel.MinX, panel.MaxX, panel.MinY, panel.MaxY };
                var showInMap = All(spectra).OfType<SpectrumViewerToolStrip>().First().showInMap;
                showInMap.PerformClick();
                double[] shown = { panel.MinX, panel.MaxX, panel.MinY, panel.MaxY };
                // After the request, the panel's bounds and the map's zoom must agree.
                Assert.Equal(shown, new[] { map.ZoomXMin, map.ZoomXMax, map.ZoomYMin, map.ZoomYMax });
                // A window of ±1.4 around the scan's time spans 2.8, checked to six decimal
                // places.
                Assert.Equal(2.8, panel.MaxY - panel.MinY, 6);
                // Zoomed back out, the same request again zooms to the scan again.
                panel.SetHorizontalZoom(full[0], full[1]);
                panel.SetVerticalZoom(full[2], full[3]);
                // The second request must not be dropped just because it repeats the first.
                showInMap.PerformClick();
                Assert.Equal(shown, new[] { panel.MinX, panel.MaxX, panel.MinY, panel.MaxY });
            }
        }

        [Fact]
        public void ZoomingOutToOneLimitOfTheMapStoresTheNewBounds()
        {
            using (Form form = OpenViewer())
            {
                var container = All(form).OfType<HeatMapContainer>().First();
                var panel = container.HeatMapPanel;
                IHeatMapSettings settings = container.HeatMapSettings;
                double x0 = panel.MinX, x1 = panel.MaxX, y0 = panel.MinY, y1 = panel.MaxY;
                // Each margin is a quarter of the span; for m/z 300 to 1500, dx = 300, so the zoom
                // goes in to 600–1200 and back out to 300–1200.
                double dx = (x1 - x0) / 4, dy = (y1 - y0) / 4;
                // Zoomed in on both axes, then out again to the lower limits only.
                panel.SetHorizontalZoom(x0 + dx, x1 - dx);
                panel.SetVerticalZoom(y0 + dy, y1 - dy);
                panel.SetHorizontalZoom(x0, x1 - dx);
                panel.SetVerticalZoom(y0, y1 - dy);
                // The m/z bounds are a Tuple and the time bounds a value tuple; both must hold the
                // new window.
                Assert.Equal(Tuple.Create(x0, x1 - dx), settings.MassToChargeBounds);
                Assert.Equal((y0, y1 - dy), settings.RtBounds);
            }
        }

        [Fact]
        public void APressInTheOverviewMovesTheMapThere()
        {
            using (Form form = OpenViewer())
            {
                var container = All(form).OfType<HeatMapContainer>().First();
                var panel = container.HeatMapPanel;
                var map = container.HeatMapMs;
                double x0 = panel.MinX, x1 = panel.MaxX, y0 = panel.MinY, y1 = panel.MaxY;
                double xm = (x0 + x1) / 2, ym = (y0 + y1) / 2;
                // Zoomed in on the lower masses and the later times: the top left quarter of the overview.
                panel.SetHorizontalZoom(x0, xm);
                // The window now covers the lower half of m/z and the upper half of time.
                panel.SetVerticalZoom(ym, y1);
                // A press near the overview's bottom right corner (the top right 100 by 100 of the map) moves
                // the window there, as far as the map reaches.
                int w = map.Control.Width, h = map.Control.Height;
                // The point (w − 2, 98) lies inside the top right 100 by 100 pixels of the map,
                // near the bottom right of the overview drawn there.
                var e = new BasicMouseEventArgs(w - 2, 98, w, h, true, false);
                // A press and a release at the same point, with no drag.
                map.OnMouseIsDown(e);
                map.OnMouseIsUp(e);
                // Because the window is clamped at the map's limits, its low m/z edge and its late
                // time edge must both end within 2 % of the full span ((x1 − x0)/50) of the
                // middle.
                Assert.InRange(panel.MinX, xm - (x1 - x0) / 50, xm + (x1 - x0) / 50);
                Assert.InRange(panel.MaxY, ym - (y1 - y0) / 50, ym + (y1 - y0) / 50);
            }
        }

        [Fact]
        public void AViewerControlWithAMapShowsTheMapOfItsContainer()
        {
            using (Form form = DorleRaUtil.GetForm(new WorkflowModel(), new ClientModel(), true))
            {
                var mainForm = (DorleRaMainForm) form;
                // Built directly on the window's models, with no parameters loaded.
                using (var viewer = new ViewerControl(mainForm, mainForm.FormData.Wmodel, mainForm.FormData.Cmodel, mainForm.FormData.ServerSessionProxy, false))
                {
                    // The control's own HeatMapMs must be the one inside its first
                    // HeatMapContainer.
                    Assert.Same(All(viewer).OfType<HeatMapContainer>().First().HeatMapMs, viewer.HeatMapMs);
                }
            }
        }

        [Fact]
        public void NextScanWithNoMsmsScanSelectedLeavesTheSelectionEmpty()
        {
            using (Form form = OpenViewer())
            {
                var settings = (ViewerSettings) All(form).OfType<HeatMapContainer>().First().HeatMapSettings;
                var spectra = All(form).OfType<Ms2SpectrumContainer>().First();
                // As after a selection rectangle in the map around no precursor.
                settings.SelectedMs2Indices = new List<int>();
                // Going to the next scan from an empty selection must not pick any scan.
                All(spectra).OfType<SpectrumViewerToolStrip>().First().GotoNext.PerformClick();
                Assert.Empty(settings.SelectedMs2Indices);
            }
        }

        [Fact]
        public void TwoRightClicksOnTheLastMassMarkerRemoveOnlyIt()
        {
            using (Form form = OpenViewer())
            {
                var container = All(form).OfType<HeatMapContainer>().First();
                // The strip is the first MassInfoStrip among the views of the container's
                // BasicControls.
                MassInfoStrip strip = All(container).OfType<BasicControl>().Select(c => c.View).OfType<MassInfoStrip>().First();
                IHeatMapSettings settings = container.HeatMapSettings;
                // These lists are cleared and refilled in place, and the same list is read after
                // the clicks, so any removal has to happen in it.
                List<double> masses = settings.HeatMapData.GetMassTraces(settings.VisibleData);
                List<BaseLibS.Graph.Color2> colors = settings.HeatMapData.GetMassTraceColors(settings.VisibleData);
                // The strip is 200 by 20 pixels, or 20 by 200 when vertical, so positions 50 and
                // 150 lie along its length.
                int w = strip.Horizontal ? 200 : 20, h = strip.Horizontal ? 20 : 200;
                masses.Clear();
                colors.Clear();
                // Two markers at view positions 50 and 150, coloured red and blue.
                masses.AddRange(new[] { strip.ViewToModel(50, w, h), strip.ViewToModel(150, w, h) });
                colors.AddRange(new[] { BaseLibS.Graph.Color2.Red, BaseLibS.Graph.Color2.Blue });
                // The pointer rests on the second marker and is right-clicked twice.
                var e = strip.Horizontal ? new BasicMouseEventArgs(150, 5, w, h, false, false) : new BasicMouseEventArgs(5, 150, w, h, false, false);
                // Moving first puts the pointer over the second marker, at 150 along the strip and
                // 5 across it.
                strip.OnMouseMoved(e);
                // Two press-and-release pairs at the same point; the assertion requires the second
                // pair to leave the marker at 50 in place.
                for (int i = 0; i < 2; i++)
                {
                    strip.OnMouseIsDown(e);
                    strip.OnMouseIsUp(e);
                }
                Assert.Equal(new[] { strip.ViewToModel(50, w, h) }, masses);
            }
        }

        [Fact]
        public void ThirdDimensionStepsFromATypedValueOutsideTheValuesStayPut()
        {
            using (var selector = new ThirdDimensionSelectorControl())
            {
                // Ion mobility (values 0..99): one below the first value, then one above the last.
                var im = All(selector).OfType<ThirdDimensionControlIm>().First();
                // The min and max boxes of the ion mobility control, found by name.
                TextBox imMin = All(im).OfType<TextBox>().First(t => t.Name == "textBoxMin");
                TextBox imMax = All(im).OfType<TextBox>().First(t => t.Name == "textBoxMax");
                // Each box is set first inside the range, then one step outside it.
                imMin.Text = "0";
                imMin.Text = "-1";
                // Stepping left from −1 must leave the typed value unchanged.
                im.MoveLeft();
                Assert.Equal("-1", imMin.Text);
                imMax.Text = "99";
                imMax.Text = "100";
                // Stepping right from 100 must leave it unchanged as well.
                im.MoveRight();
                Assert.Equal("100", imMax.Text);

                // m/z (values 200..2000), the same.
                selector.SelectedIndex = 2;
                // Index 2 of the selector shows the m/z control.
                var mz = All(selector).OfType<ThirdDimensionControlMz>().First();
                TextBox mzBox = All(mz).OfType<TextBox>().First(t => t.Name == "textBoxMin");
                mzBox.Text = "200";
                mzBox.Text = "150";
                // Stepping left from 150, below the first value, must keep 150.
                mz.MoveLeft();
                Assert.Equal("150", mzBox.Text);
                mzBox.Text = "2000";
                mzBox.Text = "2500";
                // Stepping right from 2500, above the last value, must keep 2500.
                mz.MoveRight();
                Assert.Equal("2500", mzBox.Text);
            }
        }

        [Fact]
        public void RemovingASequenceTrackBeforeAnyProteinIsShownHidesIt()
        {
            var model = new DorleRaLib.Sequence.DorleRaMultiSequenceModel();
            // Initialized with no feature types, and no protein is shown.
            model.Init(new BaseLibS.Parse.Uniprot.FeatureType[0]);
            model.GetTracksButton().PerformClick();
            // The tracks button opens the selection form, and the last open form of that type is
            // taken.
            var form = Application.OpenForms.OfType<DorleRaLib.Sequence.TracksSelectionForm>().Last();
            try
            {
                // The second row is selected and then removed with the toolbar button whose
                // tooltip is "Remove selection".
                form.TracksTableView1.SetSelectedRow(1);
                All(form).OfType<ToolStrip>().SelectMany(s => s.Items.Cast<ToolStripItem>()).First(b => b.ToolTipText == "Remove selection").PerformClick();
                // Three tracks must remain.
                Assert.Equal(3, form.TrackCount);
            }
            finally
            {
                // The form is disposed even when an assertion fails, so it does not stay among
                // Application.OpenForms for later tests.
                form.Dispose();
            }
        }
    }
}
