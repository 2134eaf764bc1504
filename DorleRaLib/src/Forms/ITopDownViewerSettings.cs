/*
 * Declares the top-down viewer settings as raw file settings plus a TdHeatmapSettings object,
 * along with a legend delegate, the mode button states and a zoom change delegate.
 */
using DorleRaLibS.Base;
using DorleRaLibS.Data;
using DorleRaLibS.Graph;
using System;
namespace DorleRaLib.Forms
{
    public interface ITopDownViewerSettings : IRawFileSettings
    {
        TdHeatmapSettings TdHeatmapSettings { get; set; }
    }
    public delegate void LegendDataNeedHandler2(object source, EventArgs e);
    public enum ModeButtonState
    {
        /// <summary>
        /// Each ZoomablePlaneMouseMode value has one Highlight state and one Press state, with
        /// Define standing for DefineWindow, and Neutral applies to none of them.
        /// </summary>
        Neutral, HighlightZoom, HighlightMove, HighlightSelect, HighlightDefine,
        PressZoom, PressMove, PressSelect, PressDefine
    }

}
namespace DorleRaLib.Forms.HeatMap
{
    /// <summary>
    /// Bounds come as i min and max first, then j min and max, followed by the
    /// relativeToVisibleAxis flag.
    /// </summary>
    public delegate void ViewZoom2DChangeHandler(int imin, int imax, int jmin, int jmax, 
        bool relativeToVisibleAxis);
}
