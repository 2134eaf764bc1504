/*
 * Builds a tab page that stacks a tool strip above a fill-docked 3D viewer and wires them
 * together: refresh and export call the viewer's control only when it exists, and the data
 * selector sets settings.ThreeDFromMainView.
 */
using System.Windows.Forms;
using DorleRaLib.Properties;
using DorleRaLibS.Domains.Peptides.Basic;

namespace DorleRaLib.Forms
{
    public class ThreeDViewerTab : TabPage
    {
        public ThreeDViewerTab(IThreeDViewerSettings settings, IThreeDViewerData data)
        {
            Text = Resources.ViewerControl_Create3DViewerTabPage__3D;

            var toolStrip = new ThreeDViewerToolStrip();

            var threeDViewer = new ThreeDViewer(settings, data) { Dock = DockStyle.Fill };

            Controls.Add(toolStrip);
            Controls.Add(threeDViewer);
            // Bringing the filled viewer to the front makes WinForms dock it last, so it takes
            // only the space the strip leaves.
            threeDViewer.BringToFront();

            toolStrip.RefreshButton.StateChanged += (sender, b) =>
            {
                threeDViewer.ThreeDControl?.RefreshMe();
            };

            toolStrip.ExportButton.StateChanged += (sender, b) =>
            {
                threeDViewer.ThreeDControl?.SaveImage();
            };

            toolStrip.VisibleDataButton.Selectionchanged += (sender, o) =>
            {
                var i = (int)o;
                settings.ThreeDFromMainView = i == 0;
            };
        }
    }
}
