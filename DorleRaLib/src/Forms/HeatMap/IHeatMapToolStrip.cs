/*
 * Declares what a heat-map tool strip offers its host: change events for each display option, plus
 * a map size and a peak line width that the host can read or set, and the enums for resolution and
 * spectrum type.
 */
using DorleRaLibS.Graph;
using System;
using System.Windows.Forms;

namespace DorleRaLib.Forms.HeatMap
{
    public interface IHeatMapToolStrip
    {
        /// <summary>
        /// ShowRawFileList carries no payload, while each of the other events passes a value of its
        /// option's type.
        /// </summary>
        event EventHandler ShowRawFileList;
        event EventHandler<bool> PolarityChanged;
        event EventHandler<SpectrumType> SpectrumTypeChanged;
        event EventHandler<bool> ShowOnlySelectedMsMsChanged;
        event EventHandler<Resolution> ResolutionChanged;
        event EventHandler<ShowPeakMode> ShowPeakModeChanged;
        event EventHandler<PeakColorMode> PeakColorModeChanged;
        event EventHandler<bool> RecalibrateTimesChanged;
        event EventHandler<bool> RecalibrateMassesChanged;
        (int cols, int rows) MapSize { get; set; }
        int PeakLineWidth { get; set; }
        /// <summary>
        /// PeakLineWidth has this matching change event, but the settable MapSize has no event of
        /// its own.
        /// </summary>
        event EventHandler<int> PeakLineWidthChanged;
    }
    public enum Resolution { High, Low }
    public enum SpectrumType { Profile, Centroid }
}
