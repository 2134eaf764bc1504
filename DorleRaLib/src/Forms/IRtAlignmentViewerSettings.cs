/*
 * Declares the Rt alignment viewer's state: visible data, a blur amount, time recalibration, the
 * selected file and polarity, resolution, a z-index range, a Dia index and a UseDotNetCore flag.
 * ReadCentroids is called with the visible data.
 */
using DorleRaLibS.Data;
using System.ComponentModel;

namespace DorleRaLib.Forms
{
    public interface IRtAlignmentViewerSettings : INotifyPropertyChanged
    {
        VisibleData VisibleData { get; set; }
        int Blur { get; set; }
        bool RecalTimes { get; set; }
        int SelectedFileIndex { get; set; }
        double ZIndMin { get; set; }
        bool Positive { get; set; }
        double ZIndMax { get; set; }
        float Resolution { get; set; }
        int DiaInd { get; set; }
        bool UseDotNetCore { get; set; }
        bool ReadCentroids(VisibleData visibleData);
    }
}
