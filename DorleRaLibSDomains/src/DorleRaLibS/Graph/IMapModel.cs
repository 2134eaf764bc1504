/*
 * Read-only view state for a map display: the visible window bounds, tick positions, grid and
 * zero-line styling for each axis, recalibration flags, the selected file, resolution settings,
 * mass and time lists and a server session proxy. The interface itself fixes no call order.
 */
using System.Collections.Generic;
using BaseLibS.Graph.Base;
using DorleRaLibS.Base;
using DorleRaLibS.Data;

namespace DorleRaLibS.Graph
{
    public interface IMapModel
    {
        double WindowXMin { get; }

        double WindowXMax { get; }

        double WindowYMin { get; }

        double WindowYMax { get; }

        double[][] XTics { get; }

        double[][] YTics { get; }

        GridType HorizontalGrid { get; }

        GridType VerticalGrid { get; }

       BaseLibS.Graph.Color2 HorizontalGridColor { get; }

        BaseLibS.Graph.Color2 VerticalGridColor { get; }

        int HorizontalGridWidth { get; }

        int VerticalGridWidth { get; }

        bool HorizontalZeroVisible { get; }

        bool VerticalZeroVisible { get; }

        BaseLibS.Graph.Color2 HorizontalZeroColor { get; }

        BaseLibS.Graph.Color2 VerticalZeroColor { get; }

        int HorizontalZeroWidth { get; }

        int VerticalZeroWidth { get; }

        bool RecalTimes { get; }

        bool RecalMasses { get; }

        int SelectedFileIndex { get; }

        VisibleData ThreeDVisibleData { get; }

        int ThreeDdiaInd { get; }

        bool Positive { get; }

        int Iresolution { get; }

        double ZIndMin { get; }

        double ZIndMax { get; }

        float Resolution { get; }

        bool UseDotNetCore { get; }

        List<double> Masses { get; }

        List<double> Times { get; }

        IServerSessionProxy ServerSession { get; }

        int Blur { get; }

        bool HasWindow { get; }

        /// <summary>
        /// Both methods take a VisibleData argument instead of reading ThreeDVisibleData, so a
        /// caller can pass data other than the current view's.
        /// </summary>
        int GetPeakLineWidth(VisibleData threeDVisibleData);

        void SetWindowFromView();

        bool ReadCentroids(VisibleData threeDVisibleData);
        /// <summary>
        /// HeatMapData is the only member with a setter, so callers can replace it; every other
        /// member is read-only.
        /// </summary>
        IHeatMapData HeatMapData { get; set; }
    }
}
