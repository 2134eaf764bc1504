/*
 * Builds a tab page that places a toolbar above a multi-map viewer and passes both the same heat
 * map settings and one MultiMapSettings instance. Each toolbar button's StateChanged event drives
 * the viewer: buttons that change the view apply their change and then redraw the plot, while
 * saving an image does not redraw.
 */
using System.Windows.Forms;
using DorleRaLibS.Graph;

namespace DorleRaLib.Forms
{
    public class MultiMapTabPage : TabPage
    {
        private readonly MultiMapToolStrip _multiMapToolStrip;
        private MultiMapViewer _multiMapViewer;

        /// <summary>
        /// One instance is passed to both the toolbar and the viewer, so both work from the same
        /// settings object.
        /// </summary>
        private MultiMapSettings _multiMapSettings = new MultiMapSettings();

        public MultiMapTabPage(IHeatMapSettings heatMapSettings, IHeatMapData heatMapData)
        {
            Text = Properties.Resources.ViewerControl_CreateMultiMapTabPage_Multi_map;

            _multiMapToolStrip = new MultiMapToolStrip(heatMapSettings,_multiMapSettings)
            {
                Dock = DockStyle.Top
            };
            _multiMapViewer = new MultiMapViewer(heatMapSettings, heatMapData, _multiMapSettings)
            {
                Dock = DockStyle.Fill
            };

            Controls.Add(_multiMapToolStrip);
            Controls.Add(_multiMapViewer);

            // Docking follows reverse z-order, so bringing the Fill viewer to the front makes it
            // fill only the space below the Top toolbar instead of lying under it.
            _multiMapViewer.BringToFront();

            _multiMapToolStrip.RefreshButton.StateChanged += (sender, b) => _multiMapViewer.RefreshPlot();
            _multiMapToolStrip.ZoomInButton.StateChanged += (sender, b) =>
            {
                _multiMapViewer.ZoomIn();
                _multiMapViewer.RefreshPlot();
            };
            _multiMapToolStrip.ZoomOutButton.StateChanged += (sender, b) =>
            {
                _multiMapViewer.ZoomOut();
                _multiMapViewer.RefreshPlot();
            };
            _multiMapToolStrip.FitWidthButton.StateChanged += (sender, b) =>
            {
                _multiMapViewer.FitWidth();
                _multiMapViewer.RefreshPlot();

            };
            _multiMapToolStrip.FitHeightButton.StateChanged += (sender, b) =>
            {
                _multiMapViewer.FitHeight();
                _multiMapViewer.RefreshPlot();
            };
            // Runs the width fit and then the height fit before a single redraw.
            _multiMapToolStrip.FitAllButton.StateChanged += (sender, b) =>
            {
                _multiMapViewer.FitWidth();
                _multiMapViewer.FitHeight();
                _multiMapViewer.RefreshPlot();
            };
            _multiMapToolStrip.SaveImageButton.StateChanged += (sender, b) =>
            {
                _multiMapViewer.SaveImage();
            };
        }
    }
}
