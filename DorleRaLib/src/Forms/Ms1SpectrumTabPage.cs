/*
 * Tab page, captioned from resources, whose whole area is filled by an Ms1SpectrumContainer built
 * from the given settings and exposed through a property.
 */
using System.Windows.Forms;

namespace DorleRaLib.Forms
{
    /// <summary>
    /// Ms1 Spectrum tab page
    /// </summary>
    public class Ms1SpectrumTabPage : TabPage
    {
        public Ms1SpectrumTabPage(IMs1SpectrumSettings settings)
        {
            Text = Properties.Resources.ViewerControl_CreateMs1SpectrumViewerTabPage_MS_spectra;
            Enabled = true;
            Ms1SpectrumContainer = new Ms1SpectrumContainer(settings) {Dock = DockStyle.Fill};
            Controls.Add(Ms1SpectrumContainer);
        }

        /// <summary>
        /// Ms1 spectrum container
        /// </summary>
        public Ms1SpectrumContainer Ms1SpectrumContainer { get; set; }
    }
}
