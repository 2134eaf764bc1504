/*
 * Declares the Ms1 spectrum view settings that raise change notifications: the selected spectrum
 * and file, polarity, resolution, a z-index range, heat map data and a region to show in the map.
 */
using DorleRaLibS.Data;
using DorleRaLibS.Graph;
using System.ComponentModel;

namespace DorleRaLib.Forms
{
    public interface IMs1SpectrumSettings : INotifyPropertyChanged
    {
        int SelectedMs1Index { get; set; }
        IHeatMapData HeatMapData { get; set; }
        bool Positive { get; set; }
        int SelectedFileIndex { get; set; }
        float Resolution { get; set; }
        double ZIndMax { get; set; }
        double ZIndMin { get; set; }
        bool ReadCentroids(VisibleData msRt);
        System.Tuple<int, double, double> ShowMs1RegionInMap { get; set; }
    }
}
