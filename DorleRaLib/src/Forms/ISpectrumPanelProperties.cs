/*
 * Declares a spectrum panel's look: System.Drawing fill and back colors, line color and width,
 * tick lengths and widths, two fonts, and read-only access to the top and right axes.
 */
using BaseLib.Forms;
using BaseLibS.Graph;
using System.Drawing;

namespace DorleRaLib.Forms
{
    public interface ISpectrumPanelProperties
    {
        Color FillColor { get; set; }
        Color BackColor { get; set; }
        Color2 LineColor { get; set; }
        float LineWidth { get; set; }
        int MajorTickLength { get; set; }
        int MinorTickLength { get; set; }
        float MajorTickLineWidth { get; set; }
        float MinorTickLineWidth { get; set; }
        Font2 NumbersFont { get; set; }
        Font2 LabelFont { get; set; }
        NumericAxisView TopAxis { get; }
        NumericAxisView RightAxis { get; }
    }
}
