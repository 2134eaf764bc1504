/*
 * Declares a four-valued form status and the settings contract of the chromatogram plot, which
 * implementers expose as read-write values together with one query that depends on which data is
 * shown.
 */
using System.ComponentModel;
using DorleRaLibS.Base;
using DorleRaLibS.Data;
using DorleRaLibS.Graph;
using Color2 = BaseLibS.Graph.Color2;
using GridType = BaseLibS.Graph.Base.GridType;

namespace DorleRaLib.Forms
{
    public enum FormStatus { Ok, Cancel, Add, Clear }
    /// <summary>
    /// Settings read by the chromatogram plot. PropertyChanged lets views react when a value
    /// changes.
    /// </summary>
    public interface IChromatogramSettings : INotifyPropertyChanged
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
        /// <summary>
        /// The answer depends on the VisibleData passed, so one settings object can answer
        /// differently for each kind of view.
        /// </summary>
        bool ReadCentroids(VisibleData visibleData);
        System.Tuple<double, double> MassToChargeBounds { get; set; }
        (double, double) RtBounds { get; set; }
    }
}
