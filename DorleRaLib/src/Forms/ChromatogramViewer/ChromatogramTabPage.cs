/*
 * Builds a tab page that stacks a chromatogram toolbar above a chromatogram plot and routes
 * toolbar events to the plot. Refresh calls RefreshPlot, export calls SaveAs, and the display-type
 * dropdown switches between TIC and mass traces by the index it reports. Both the toolbar and the
 * plot are created inside the constructor, so all wiring is set up once when the page is built.
 * The index cases rely on the order in which the split buttons add their dropdown entries.
 */
using System.Windows.Forms;
using DorleRaLibS.Base;
using DorleRaLibS.Data;

namespace DorleRaLib.Forms.ChromatogramViewer
{
    public class ChromatogramTabPage : TabPage
    {
        private ChromatogramToolStrip _chromatogramToolStrip;
        private ChromatogramControl _chromatogramControl;

        public ChromatogramTabPage(IChromatogramSettings settings, IChromatogramData remoteData)
        {
            Text = Properties.Resources.ViewerControl_CreateChromatogramViewerTabPage_Chromatogram;
            _chromatogramToolStrip = new ChromatogramToolStrip { Dock = DockStyle.Top };
            _chromatogramControl = new ChromatogramControl(settings, remoteData){Dock = DockStyle.Fill};
            Controls.Add(_chromatogramToolStrip);
            Controls.Add(_chromatogramControl);
            // WinForms docks controls from the back of the z-order forward, so bringing the Fill
            // control to the front makes it dock last and take only the area the top-docked
            // toolbar leaves free; otherwise the plot could extend underneath the toolbar.
            _chromatogramControl.BringToFront();
            _chromatogramToolStrip.RefreshButton.StateChanged += (sender, b) => _chromatogramControl.RefreshPlot();
            _chromatogramToolStrip.VisibleDataButton.Selectionchanged += (sender, o) => { int i = (int) o; };
            // The payload is unboxed as an int, so any other payload type throws
            // InvalidCastException. Index 0 is the first dropdown entry (TIC) and 1 the second
            // (mass traces), matching the order in DisplayTypeSplitbutton; any other index changes
            // nothing.
            _chromatogramToolStrip.DisplayTypeButton.Selectionchanged += (sender, o) =>
            {
                int i = (int) o;
                if (i == 0) _chromatogramControl.DisplayTic();
                if (i == 1) _chromatogramControl.DisplayMassTraces();
            };
            _chromatogramToolStrip.ExportButton.StateChanged += (sender, b) => _chromatogramControl.SaveAs();
        }
    }

    /// <summary>
    /// Holds the four toolbar items; the constructor adds them left to right as refresh, visible
    /// data, display type, export.
    /// </summary>
    internal class ChromatogramToolStrip : ToolStrip
    {
        internal VisibleDataSplitButton VisibleDataButton = new VisibleDataSplitButton();

        internal DisplayTypeSplitbutton DisplayTypeButton = new DisplayTypeSplitbutton();

        public MqToolStripButton RefreshButton = new MqToolStripButton
        {
            Image = Properties.Resources.refreshButton,
            ToolTipText = Properties.Resources.ViewerControl_CreateChromatogramRefreshButton_Refresh
        };

        public MqToolStripButton ExportButton = new MqToolStripButton
        {
            Image = Properties.Resources.pdf_icon_small,
            ToolTipText = Properties.Resources.ViewerControl_CreateChromatogramViewerTabPage_Export_graphics
        };

        public ChromatogramToolStrip()
        {
            Items.Add(RefreshButton);
            Items.Add(VisibleDataButton);
            Items.Add(DisplayTypeButton);
            Items.Add(ExportButton);
        }

        /// <summary>
        /// Dropdown with two entries, MS and MS/MS; the first is checked and selected at start.
        /// </summary>
        internal class VisibleDataSplitButton : MqToolStripSplitButton
        {
            public VisibleDataSplitButton()
            {
                Text = Properties.Resources.ViewerControl_CreateMultiMapVisibleDataButton_MS;
                ToolTipText = Properties.Resources.ViewerControl_CreateMultiMapVisibleDataButton_Data;
                DropDownItems.Add(new ToolStripMenuItem
                {
                    Checked = true,
                    Text = Properties.Resources.ViewerControl_CreateMultiMapVisibleDataButton_MS,
                });
                DropDownItems.Add(new ToolStripMenuItem
                {
                    Text = Properties.Resources.ViewerControl_CreateMultiMapVisibleDataButton_MS_MS
                });
                // Selecting entry 0 keeps the initial selection consistent with the checked entry
                // and with the button text, which both use the MS label.
                SelectedItem = DropDownItems[0];
            }
        }

        /// <summary>
        /// Dropdown whose entry order (TIC at 0, mass traces at 1) is what the tab page's index
        /// switch depends on.
        /// </summary>
        internal class DisplayTypeSplitbutton : MqToolStripSplitButton
        {
            public DisplayTypeSplitbutton()
            {
                Text = Properties.Resources.ViewerControl_CreateChromatogramDisplayTypeButton_TIC;
                ToolTipText = Properties.Resources.ViewerControl_CreateChromatogramDisplayTypeButton_Display_type;
                DropDownItems.Add(new ToolStripMenuItem
                {
                    Checked = true,
                    Text = Properties.Resources.ViewerControl_CreateChromatogramDisplayTypeButton_TIC,
                });
                DropDownItems.Add(new ToolStripMenuItem
                {
                    Text = Properties.Resources.ViewerControl_CreateChromatogramDisplayTypeButton_Mass_traces
                });
                SelectedItem = DropDownItems[0];
            }
        }
    }
}
