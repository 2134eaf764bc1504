/*
 * Extends the raw file settings with the Ms2 selection: several selected indices, the chosen
 * spectrum's info and annotations, and a region to show in the map.
 */
using DorleRaLibS.Graph;
using System;
using System.Collections.Generic;
using System.ComponentModel;

namespace DorleRaLib.Forms
{
    public interface IMs2SpectrumSettings : INotifyPropertyChanged, IRawFileSettings
    {
        List<int> SelectedMs2Indices { get; set; }
        bool Positive { get; set; }
        Tuple<int, double, double> ShowMs2RegionInMap { get; set; }
        SpectrumInfo SelectedMs2SpectrumInfo { get; set; }
        List<Annotation> SelectedMs2Annotations { get; set; }
    }
}
