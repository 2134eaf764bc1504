/*
 * Settings that hold the selected MS/MS spectrum info and its annotations, with property-change
 * notification.
 */
using System.Windows.Forms;
using BaseLib.Forms;
using DorleRaLibS.Base;
using DorleRaLibS.Graph;
using Point = BaseLibS.Graph.Point2;

public interface IPeptideControlSettings : System.ComponentModel.INotifyPropertyChanged
{
    SpectrumInfo SelectedMs2SpectrumInfo { get; set; }
    System.Collections.Generic.List<Annotation> SelectedMs2Annotations { get; set; }
}
