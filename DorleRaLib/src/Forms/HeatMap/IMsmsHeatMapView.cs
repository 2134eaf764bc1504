/*
 * Lets a controller reach a heat map control and select among slices, each given as a center and
 * width pair, with notice when the selected index changes.
 */
using BaseLibS.Graph.Base;
using System;

namespace DorleRaLib.Forms.HeatMap
{
    public interface IMsmsHeatMapView
    {
        int DiaSliceSelectedIndex { get; set; }
        (double isolWinCenter, double isolWinWidth)[] Slices { get; set; }
        HeatMapControl HeatMapControl { get; }
        event EventHandler DiaSliceSelectedIndexChanged;
    }
}
