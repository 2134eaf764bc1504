/*
 * Defines the settings object that the heat map control, its slider and its panel share. It raises
 * property-change notifications and extends the raw-file and top-down viewer settings contracts.
 * Besides plain values (bounds, windows, grid and zero-line styling, ticks, color scale), it
 * carries operations for MS1/MS2 selection, sizing and showing mass lists, and an event that
 * carries MS2 indices. In this document, HeatMapControl writes ZIndMin, ZIndMax, Resolution and
 * VisibleData from slider events and keeps ColorScale.IsLogarithmic equal to the heat map's log
 * flag.
 */
using System.Collections.Generic;
using System.ComponentModel;
using BaseLibS.Graph.Base;
using BaseLib.Forms;
using DorleRaLibS.Base;
using DorleRaLibS.Data;
using DorleRaLibS.Graph;
using DorleRaLibS.Masses;
using Color2 = BaseLibS.Graph.Color2;
using GridType = BaseLibS.Graph.Base.GridType;

namespace DorleRaLib.Forms
{
    public interface IHeatMapSettings : INotifyPropertyChanged, IRawFileSettings, ITopDownViewerSettings
    {
        IHeatMapData HeatMapData { get; set; }
        bool ReadCentroidsMs { get; set; }
        bool ReadCentroidsMsms { get; set; }
        IWorkflowModel Wmodel { get; set; }
        bool RecalTimes { get; set; }
        bool RecalMasses { get; set; }
        bool Positive { get; set; }
        int Iresolution { get; set; }
        int SelectedMs1Index { get; set; }
        /// <summary>
        /// Read-only here, unlike ZIndMin and ZIndMax, which callers can set.
        /// </summary>
        double ZIndMinMsms { get; }
        double ZIndMaxMsms { get; }
        /// <summary>
        /// HeatMapControl writes -1 here and to ZIndMax when ion mobility is switched off.
        /// </summary>
        double ZIndMin { get; set; }
        float Resolution { get; set; }
        double ZIndMax { get; set; }
        bool[] GetMassesOnGrid(double heatMapZoomXMin, double d, int getLength, out int selInd);
        MassInfoData MassInfoData { get; set; }
        void Ms2SelectionChanged();
        List<int> SelectedMs2Indices { get; set; }
        void MassTracesChanged();
        void SelectMs1(int msIndex);
        void SelectMs2(int msIndex, int getMs2Count);
        void SetSizeMs(int width, int height);
        void SetSizeMsms(int width, int height);
        /// <summary>
        /// Raised with an array of MS2 indices.
        /// </summary>
        event System.EventHandler<int[]> SelectMs2InTables;
        bool ReadCentroids(VisibleData visibleData);
        /// <summary>
        /// Called after an accepted mass-info edit whose data has nothing to show; ShowMassLists is
        /// called in the opposite case.
        /// </summary>
        void HideMassLists();
        void ShowMassLists();
        System.Tuple<int, double, double> ShowMs1RegionInMap { get; set; }
        System.Tuple<double, double, double, double> ShowMapZoom { get; set; }
        System.Tuple<int, double, double> ShowMs2RegionInMap { get; set; }
        VisibleData VisibleData { get; set; }
        int DiaInd { get; set; }
        int Blur { get; set; }
        int PeakLineWidthMulti { get; set; }
        VisibleData MultiMapVisibleData { get; set; }
        bool ShowTracesMs { get; set; }
        System.Tuple<double, double> MassToChargeBounds { get; set; }
        (double, double) RtBounds { get; set; }
        double WindowXMin { get; set; }
        double WindowXMax { get; set; }
        double WindowYMin { get; set; }
        double WindowYMax { get; set; }

        /// <summary>
        /// Each axis holds a jagged array of tick values.
        /// </summary>
        double[][] XTics { get; set; }
        double[][] YTics { get; set; }
        GridType VerticalGrid { get; set; }
        GridType HorizontalGrid { get; set; }
        int VerticalGridWidth { get; set; }
        int HorizontalGridWidth { get; set; }

        Color2 VerticalGridColor { get; set; }
        Color2 HorizontalGridColor { get; set; }
        int VerticalZeroWidth { get; set; }
        int HorizontalZeroWidth { get; set; }
        Color2 VerticalZeroColor { get; set; }
        Color2 HorizontalZeroColor { get; set; }
        bool HorizontalZeroVisible { get; set; }
        bool VerticalZeroVisible { get; set; }
        List<double> Times { get; set; }
        List<double> Masses { get; set; }
        /// <summary>
        /// Its IsLogarithmic flag is toggled by the heat map's logarithmic-intensities button.
        /// </summary>
        ColorScale ColorScale { get; set; }
        TdHeatmapSettings TdHeatmapSettings { get; set; }
    }
}
