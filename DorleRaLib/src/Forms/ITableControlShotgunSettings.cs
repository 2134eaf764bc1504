/*
 * Adds to the raw file settings a single Ms1 selection and several Ms2 selections, a visible
 * window given by x and y bounds, and a four-value map zoom.
 */
using DorleRaLibS.Base;
using System;
using System.Collections.Generic;

namespace DorleRaLib.Forms
{
    public interface ITableControlShotgunSettings : IRawFileSettings
    {
        int SelectedMs1Index { get; set; }
        List<int> SelectedMs2Indices { get; set; }
        double WindowXMin { get; set; }
        double WindowXMax { get; set; }
        double WindowYMin { get; set; }
        double WindowYMax { get; set; }
        Tuple<double, double, double, double> ShowMapZoom { get; set; }
    }
}
