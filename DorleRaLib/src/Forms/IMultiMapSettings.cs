/*
 * Declares the layout for showing several raw files as a grid of plots: which files, row and
 * column counts, plot size, and an AutoSetRows call.
 */
using System.Collections.Generic;
using System.ComponentModel;

namespace DorleRaLib.Forms
{
    public interface IMultiMapSettings : INotifyPropertyChanged
    {
        List<int> MultiMapRawFiles { get; set; }
        int NRows { get; set; }
        int NCols { get; set; }
        int PlotWidth { get; set; }
        int PlotHeight { get; set; }
        void AutoSetRows();
    }
}
