/*
 * A user control that stacks a toolstrip above a heat map control and turns toolstrip selections
 * and settings property changes into updates of the shared settings and data objects, followed by
 * repaints of the map view. The constructor wires every handler, and the toolstrip receives the
 * same settings and data instances as the container. Reload reads the axis ranges, the color scale
 * maximum and the ion mobility state for the selected file, then invalidates the panel strips and
 * the map view. The zoom helpers move the panel to a window around a chosen scan.
 */
using DorleRaLib.Forms.HeatMap;
using DorleRaLibS.Data;
using DorleRaLibS.Graph;
using System;
using System.Drawing;
using System.Windows.Forms;

namespace DorleRaLib.Forms {
  public class HeatMapContainer : UserControl {
    public IHeatMapSettings HeatMapSettings { get; set; }
    public IHeatMapData HeatMapData { get; set; }
    private readonly HeatMapToolStrip _heatMapToolStrip;
    public HeatMapContainer(IHeatMapSettings heatMapSettings, IHeatMapData heatMapData) {
      TabIndex = 0;
      Dock = DockStyle.Left;
      HeatMapData = heatMapData;
      HeatMapSettings = heatMapSettings;
      HeatMapSettings.HeatMapData = HeatMapData;
      // The indices are re-raised together with the selected file name, and MS/MS display is
      // switched on so the chosen scans appear; the image is marked stale before the repaint is
      // requested.
      HeatMapSettings.SelectMs2InTables += (s, ints) => {
       SelectMs2InTables?.Invoke(this, new Tuple<string, int[]>(HeatMapSettings.SelectedFileName, ints));
        HeatMapData.ShowMsms = true;
        HeatMapMs?.InvalidateImage();
        HeatMapMs?.Invalidate();
      };
      _heatMapToolStrip = new HeatMapToolStrip(heatMapSettings, heatMapData) {Dock = DockStyle.Top};
      // Selection index 0 means positive polarity and any other index means negative; Reload then
      // reads the ranges again for that polarity.
      _heatMapToolStrip.polarityButton.Selectionchanged += (sender, b) => {
        HeatMapSettings.Positive = (int)b == 0; Reload();
      };
      // Index 1 sets centroid reading for both MS and MS/MS, and any other index clears both;
      // subscribers are told only after the reload.
      _heatMapToolStrip.specTypeButton.Selectionchanged += (sender, i) => {
        var centroid = (int)i == 1;
        HeatMapSettings.ReadCentroidsMs = centroid;
        HeatMapSettings.ReadCentroidsMsms = centroid;
        Reload(); SpectrumTypeCentroidChanged?.Invoke(this, centroid);
      };
      _heatMapToolStrip.msMsButton.StateChanged += (sender, i) => {
        HeatMapData.ShowMsms = i;
        HeatMapMs?.InvalidateImage();
        HeatMapMs?.Invalidate();
      };
      _heatMapToolStrip.onlySelectedMsMsButton.StateChanged += (sender, i) => {
        HeatMapData.ShowOnlySelectedMsms = i;
        HeatMapMs?.InvalidateImage();
        HeatMapMs?.Invalidate();
      };
      _heatMapToolStrip.multiResolutionButton.Selectionchanged += (sender, i) => {};
      // Peak display and color modes are applied to both the Ms and AllPasef layers, so switching
      // the visible data keeps the same mode; line width below touches only Ms.
      _heatMapToolStrip.showPeaksButton.Selectionchanged += (sender, i) => { HeatMapData.SetShowPeakMode((ShowPeakMode)i, VisibleData.Ms); HeatMapData.SetShowPeakMode((ShowPeakMode)i, VisibleData.AllPasef); HeatMapMs?.InvalidateImage(); HeatMapMs?.Invalidate();};
      _heatMapToolStrip.colorPeaksButton.Selectionchanged += (sender, i) => { HeatMapData.SetPeakColorMode((PeakColorMode)i, VisibleData.Ms); HeatMapData.SetPeakColorMode((PeakColorMode)i, VisibleData.AllPasef); HeatMapMs?.InvalidateImage(); HeatMapMs?.Invalidate(); };
      // Recalibration changes the coordinates of the data, so the data is invalidated as well as
      // the image.
      _heatMapToolStrip.recalTimesButton.StateChanged += (sender, i) => {HeatMapSettings.RecalTimes = i; HeatMapMs.InvalidateData(true); HeatMapMs.InvalidateImage(); HeatMapMs.Invalidate();};
      _heatMapToolStrip.recalMassesButton.StateChanged += (sender, i) => {HeatMapSettings.RecalMasses = i; HeatMapMs.InvalidateData(true); HeatMapMs.InvalidateImage(); HeatMapMs.Invalidate();};
      _heatMapToolStrip.mapSizeButton.StateChanged += (sender, i) => {};
      // On each resize the size button receives the container's current width and height.
      SizeChanged += (sender, args) => _heatMapToolStrip.mapSizeButton.SetSize(Width, Height);
      _heatMapToolStrip.lineWidthButton.Selectionchanged += (sender, i) => {HeatMapData.SetPeakLineWidth((int)i, VisibleData.Ms); HeatMapMs.InvalidateImage(); HeatMapMs.Invalidate(); };
      Controls.Add(_heatMapToolStrip);
      // The panel and view properties are derived from this control, so they stay null until it is
      // assigned here.
      HeatMapControl = new HeatMapControl(HeatMapSettings) {BackColor = Color.White, Dock = DockStyle.Fill, Location = new Point(0, 25), Margin = new Padding(0), Name = "heatMapControl", Size = new Size(434, 456)};
      HeatMapControl.Slider.SetPrecursors += (sender, precursors) => { };
     

      
      HeatMapPanel.ViewerControl = HeatMapSettings;
      HeatMapControl.HeatMapPanel.ColorsForm.ColorScale.OnColorChange += ColorScaleOnOnColorChange;
      Controls.Add(HeatMapControl);
      // Docking runs from the back of the z-order forward, so bringing the Fill control to the
      // front makes it take only the space left below the toolstrip.
      HeatMapControl.BringToFront();

      HeatMapPanel.TimeInfoStrip.SelectedMs2 += (sender, tup) => {
       
      };
      HeatMapPanel.MassInfoStrip.MassTracesChanged += (sender, args) => {
        HeatMapMs?.Invalidate();
      };
      // Changes of file, path list, DIA index, visible data or layer need a full Reload; selection
      // changes only repaint; region, bound and zoom properties move the panel zoom; any other
      // name is ignored.
      HeatMapSettings.PropertyChanged += (sender, args) => {
        switch (args.PropertyName) {
          case "SelectedMs1Index":
            HeatMapMs?.Invalidate();
            HeatMapPanel.TimeInfoStrip.Invalidate();
            break;
          case "SelectedFileIndex":
            Reload();
            break;
          case "RawFilePaths":
            Reload();
            break;
          case "SelectedMs2Indices":
            HeatMapMs?.InvalidateImage();
            HeatMapMs?.Invalidate();
            break;
          case "ShowMs2RegionInMap":
            ShowMs2RegionInMap();
            break;
          case "ShowMs1RegionInMap":
            ShowMs1RegionInMap();
            break;
          case "RtBounds":
            RtBoundsChanged();
            break;
          case "ShowMapZoom":
            ShowMapZoomsChanged();
            break;
          case "SelectedRawFileLayer":
            RawFileLayerChanged();
            break;
          case "DiaInd":
            Reload();
            break;
          case "VisibleData":
            Reload();
            break;
          default:
            break;
        }
      };
      // These handlers are attached only if TopDown is true at construction; each of the four
      // properties causes an image redraw.
      if (HeatMapSettings.TopDown) HeatMapSettings.TdHeatmapSettings.PropertyChanged += (sender, args) => {
        switch (args.PropertyName) {
          case nameof(HeatMapSettings.TdHeatmapSettings.ShowFeatures):
            HeatMapMs?.InvalidateImage();
            HeatMapMs?.Invalidate();break;
          case nameof(HeatMapSettings.TdHeatmapSettings.ShowClusters):
            HeatMapMs?.InvalidateImage();
            HeatMapMs?.Invalidate();
            break;
          case nameof(HeatMapSettings.TdHeatmapSettings.SelectedTdFeatures):
            HeatMapMs?.InvalidateImage();
            HeatMapMs?.Invalidate();
            break;
          case nameof(HeatMapSettings.TdHeatmapSettings.SelectedTdClusters):
            HeatMapMs?.InvalidateImage();
            HeatMapMs?.Invalidate();
            break;
        }
      };
    }

    /// <summary>
    /// The layer is set on the data for the selected file before reloading, so the ranges reflect
    /// the new layer.
    /// </summary>
    private void RawFileLayerChanged() {
      HeatMapData.SetSelectedLayer(HeatMapSettings.SelectedFileIndex, HeatMapSettings.SelectedRawFileLayer);
      Reload();
    }
    /// <summary>
    /// The panel's color scale is copied into the settings, then the overview and the full view are
    /// invalidated.
    /// </summary>
    private void ColorScaleOnOnColorChange() {
      HeatMapSettings.ColorScale = HeatMapPanel.ColorScale;
       HeatMapMs?.InvalidateOverview();
      HeatMapMs?.FullInvalidate();
    }

    /// <summary>
    /// The tuple holds the horizontal (m/z) bounds followed by the vertical (retention time)
    /// bounds; Invalidate(true) also repaints child controls.
    /// </summary>
    private void ShowMapZoomsChanged() {
      var (xMin, xMax, yMin, yMax) = HeatMapSettings.ShowMapZoom;
      HeatMapPanel.SetHorizontalZoom(xMin, xMax);
      HeatMapPanel.SetVerticalZoom(yMin, yMax);
      HeatMapPanel.Invalidate(true);
    }

    /// <summary>
    /// Item1 is the MS1 scan index and Item2 and Item3 are the m/z bounds; the vertical window is
    /// that scan's retention time ±1.4, e.g. 20.0 gives 18.6 to 21.4.
    /// </summary>
    public void ShowMs1RegionInMap() {
      int ind = HeatMapSettings.ShowMs1RegionInMap.Item1;
      double minMz = HeatMapSettings.ShowMs1RegionInMap.Item2;
      double maxMz = HeatMapSettings.ShowMs1RegionInMap.Item3;
      HeatMapPanel.SetHorizontalZoom(minMz, maxMz);
      double rt = HeatMapData.GetMs1Rt(HeatMapSettings.SelectedFileIndex, HeatMapSettings.Positive, ind);
      HeatMapPanel.SetVerticalZoom(rt - 1.4, rt + 1.4);
      HeatMapPanel.Invalidate(true);
    }

    /// <summary>
    /// The m/z window is ±6 around the value GetMs2Mz returns, e.g. 500 gives 494 to 506; the
    /// vertical window is ±1.4 around the scan's retention time.
    /// </summary>
    public void ShowMs2RegionInMap() {
      int ind = HeatMapSettings.ShowMs2RegionInMap.Item1;
      double mz = HeatMapData.GetMs2Mz(HeatMapSettings.SelectedFileIndex, HeatMapSettings.Positive, ind);
      double minMz = mz - 6;
      double maxMz = mz + 6;
      HeatMapPanel.SetHorizontalZoom(minMz, maxMz);
      double rt = HeatMapData.GetMs2Rt(HeatMapSettings.SelectedFileIndex, HeatMapSettings.Positive, ind);
      HeatMapPanel.SetVerticalZoom(rt - 1.4, rt + 1.4);
      HeatMapPanel.Invalidate(true);
    }

    /// <summary>
    /// Item1 is the lower and Item2 the upper retention time bound.
    /// </summary>
    private void RtBoundsChanged() {
      HeatMapPanel.SetVerticalZoom(HeatMapSettings.RtBounds.Item1, HeatMapSettings.RtBounds.Item2);
      HeatMapMs?.Invalidate();
      Invalidate();
    }
    /// <summary>
    /// GetRanges returns both MS and MS/MS m/z ranges and isMsms picks one; retention time and
    /// maximum intensity are shared. Invoke throws without a window handle, hence the CreateHandle
    /// call first.
    /// </summary>
    private void SetMzRtIntensityRanges(bool isMsms) {
      var (minMz, maxMz, mzMsmsMin, mzMsmsMax, rtMin, rtMax, maxInt) = HeatMapData.GetRanges(HeatMapSettings.SelectedFileIndex);
      double mzMin = isMsms ? mzMsmsMin : minMz;
      double mzMax = isMsms ? mzMsmsMax : maxMz;
      HeatMapPanel?.WidenRange(mzMin, mzMax, rtMin, rtMax, false);
      HeatMapPanel.ColorScale.Max = maxInt;
      if (HeatMapSettings.TopDown) HeatMapPanel.ColorScale.ColorStrip.LoadPalette(BaseLib.Forms.ColorPalettes.Jet);
      if (!IsHandleCreated) CreateHandle();
      Invoke(new Action(() => { HeatMapPanel?.ColorsForm.Invalidate(true); }));
      HeatMapPanel.SetHorizontalRange(mzMin, mzMax, "m/z");
      HeatMapPanel.SetVerticalRange(rtMin, rtMax, "retention time");
    }
    /// <summary>
    /// The flag is set from the selected file on each call; dimension ranges are loaded only when
    /// the file has ion mobility.
    /// </summary>
    private void SetIonMobilityRanges() {
      HeatMapControl.HasIonMobility = HeatMapData.HasIms(HeatMapSettings.SelectedFileIndex);
      if (!HeatMapControl.HasIonMobility) return;
      HeatMapControl?.SetDimensionRanges(HeatMapData, HeatMapSettings.SelectedFileIndex);
    }
    private void SetMultiResButton() {
    }
    
    /// <summary>
    /// Nothing happens until the data is initialized. AllPasef falls back to Ms when the file is
    /// not DIA for the current polarity. Ranges are set before the invalidations so the repaint
    /// uses them.
    /// </summary>
    public void Reload() {
      if (!HeatMapData.IsInitialized()) return;
      if (HeatMapSettings.VisibleData == VisibleData.AllPasef && !HeatMapData.CheckIfDia(HeatMapSettings.SelectedFileIndex, HeatMapSettings.Positive)) HeatMapSettings.VisibleData = VisibleData.Ms;
      SetMzRtIntensityRanges(HeatMapSettings.VisibleData == VisibleData.AllPasef);
      SetIonMobilityRanges();
      
      // The axis is labeled "mass" when the layer name contains "mass" in any case, otherwise
      // "m/z".
      if (HeatMapSettings.SelectedRawFileLayer.ToLower().Contains("mass")) HeatMapPanel.XLabel = "mass"; else HeatMapPanel.XLabel = "m/z";
      HeatMapPanel?.Update();
      HeatMapPanel?.MassInfoStrip.InvalidateData();
      HeatMapPanel?.MassInfoStrip.Invalidate();

      HeatMapMs?.InvalidateOverview();
      HeatMapMs?.InvalidateData(false);
      HeatMapMs?.FullInvalidate();
      HeatMapMs?.Invalidate();
      Invalidate();
    }

    /// <summary>
    /// The panel and view are looked up again on each access, and a null anywhere in the chain
    /// gives null.
    /// </summary>
    public HeatMapControl HeatMapControl { get; set; }
    public HeatMapPanel HeatMapPanel => HeatMapControl?.HeatMapPanel;
    public HeatMapView HeatMapMs => HeatMapPanel?.HeatMap;

    /// <summary>
    /// Raised with the selected file name and the MS/MS indices passed on from the settings.
    /// </summary>
    public EventHandler<Tuple<string, int[]>> SelectMs2InTables;
    /// <summary>
    /// Carries true when centroid spectra were chosen, false for any other selection.
    /// </summary>
    public EventHandler<bool> SpectrumTypeCentroidChanged;
  }
}
