/*
 * Lets the user edit a spectrum panel's grid, zero-line, axis, tick, color and font settings
 * through a modal PlanePropertiesForm. Show seeds the form from two objects, the ISpectrumPanel
 * for grid and zero-line settings and the ISpectrumPanelProperties for colors, ticks, axes and
 * fonts. It writes the edited values back to those same two objects only when the form reports Ok.
 */
using BaseLib.Forms;
using BaseLib.Graphic;
using BaseLibS.Graph;
using FontStyle2 = BaseLibS.Graph.FontStyle2;

namespace DorleRaLib.Forms
{
    public class SpectrumPanelPropertiesDialog
    {
        /// <summary>
        /// Blocks until the dialog closes. Cancelling leaves both spectrumPanel and p unchanged,
        /// since every write-back is behind the Ok check.
        /// </summary>
        internal static void Show(ISpectrumPanel spectrumPanel, ISpectrumPanelProperties p)
        {
            // Font sizes are cast to int before seeding, so a size of 9.5 shows as 9 and is
            // written back as 9 even if the user leaves it alone. A null top or right axis is
            // shown as not visible.
            var dlg = new PlanePropertiesForm(
                spectrumPanel.HorizontalGridColor,
                spectrumPanel.VerticalGridColor,
                spectrumPanel.HorizontalGrid,
                spectrumPanel.VerticalGrid,
                spectrumPanel.HorizontalGridWidth,
                spectrumPanel.VerticalGridWidth,
                p.FillColor.ToColor2(),
                p.BackColor.ToColor2(),
                p.LineColor,
                p.MajorTickLength,
                p.MajorTickLineWidth,
                p.MinorTickLength,
                p.MinorTickLineWidth,
                p.TopAxis != null && p.TopAxis.Visible,
                p.RightAxis != null && p.RightAxis.Visible,
                p.LineWidth,
                (int) p.NumbersFont.Size,
                p.NumbersFont.Bold,
                (int) p.LabelFont.Size,
                p.LabelFont.Bold,
                spectrumPanel.HorizontalZeroColor,
                spectrumPanel.VerticalZeroColor,
                spectrumPanel.HorizontalZeroWidth,
                spectrumPanel.VerticalZeroWidth,
                spectrumPanel.HorizontalZeroVisible,
                spectrumPanel.VerticalZeroVisible);
            dlg.ShowDialog();
            if (dlg.Ok)
            {
                spectrumPanel.HorizontalGrid = dlg.HorizontalGrid;
                spectrumPanel.VerticalGrid = dlg.VerticalGrid;
                spectrumPanel.HorizontalGridColor = dlg.HorizontalGridColor;
                spectrumPanel.VerticalGridColor = dlg.VerticalGridColor;
                spectrumPanel.HorizontalGridWidth = dlg.HorizontalGridWidth;
                spectrumPanel.VerticalGridWidth = dlg.VerticalGridWidth;
                spectrumPanel.HorizontalZeroColor = dlg.HorizontalZeroColor;
                spectrumPanel.VerticalZeroColor = dlg.VerticalZeroColor;
                spectrumPanel.HorizontalZeroWidth = dlg.HorizontalZeroWidth;
                spectrumPanel.VerticalZeroWidth = dlg.VerticalZeroWidth;
                spectrumPanel.HorizontalZeroVisible = dlg.HorizontalZeroVisible;
                spectrumPanel.VerticalZeroVisible = dlg.VerticalZeroVisible;
                p.FillColor = dlg.FillColor;
                p.LineColor = dlg.LineColor;
                // The background color enters the form through ToColor2 and returns through
                // ToColor, converting between the two color types.
                p.BackColor = dlg.BackgroundColor.ToColor();
                // A null axis is skipped, so the dialog's visibility setting for it has no effect.
                if (p.TopAxis != null)
                    p.TopAxis.Visible = dlg.TopAxesVisible;
                if (p.RightAxis != null)
                    p.RightAxis.Visible = dlg.RightAxesVisible;
                p.MajorTickLength = dlg.MajorTickLength;
                p.MajorTickLineWidth = dlg.MajorTickLineWidth;
                p.MinorTickLength = dlg.MinorTickLength;
                p.MinorTickLineWidth = dlg.MinorTickLineWidth;
                p.LineWidth = dlg.LineWidth;
                // Fonts are rebuilt, not edited. The family is reset to a fixed name and the style
                // is either bold or the default, so any other family or style on the old font is
                // lost.
                p.NumbersFont = new Font2("Arial", dlg.NumbersFontSize, dlg.NumbersFontBold ? FontStyle2.Bold : default(FontStyle2));
                p.LabelFont = new Font2("Arial Unicode MS", dlg.TitleFontSize, dlg.TitleFontBold ? FontStyle2.Bold : default(FontStyle2));
            }
        }
    }
}
