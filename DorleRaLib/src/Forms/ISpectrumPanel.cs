/*
 * Declares grid and zero-line styling for a spectrum panel, given twice, once for horizontal and
 * once for vertical: color, width, zero-line visibility and grid type.
 */
using BaseLibS.Graph;
using BaseLibS.Graph.Base;

namespace DorleRaLib.Forms
{
    public interface ISpectrumPanel
    {
        Color2 HorizontalGridColor { get; set; }
        Color2 VerticalGridColor { get; set; }
        /// <summary>
        /// Widths are ints here, while ISpectrumPanelProperties gives line and tick widths as
        /// floats.
        /// </summary>
        int HorizontalGridWidth { get; set; }
        int VerticalGridWidth { get; set; }
        Color2 HorizontalZeroColor { get; set; }
        Color2 VerticalZeroColor { get; set; }
        int HorizontalZeroWidth { get; set; }
        int VerticalZeroWidth { get; set; }
        bool HorizontalZeroVisible { get; set; }
        bool VerticalZeroVisible { get; set; }
        GridType HorizontalGrid { get; set; }
        GridType VerticalGrid { get; set; }
    }
}
