/*
 * Tool strip holding a refresh button, an export button and a split button that picks which data
 * the 3D view shows. The items are internal fields that the owning tab subscribes to; the strip
 * itself handles none of their events.
 */
using System.Windows.Forms;
using DorleRaLib.Properties;

namespace DorleRaLib.Forms
{
    public class ThreeDViewerToolStrip : ToolStrip
    {
        #region fields

        internal MqToolStripButton RefreshButton = new MqToolStripButton
        {
            Image = Resources.refreshButton,
            ToolTipText = Resources.ViewerControl_CreateChromatogramRefreshButton_Refresh
        };

        internal MqToolStripButton ExportButton = new MqToolStripButton
        {
            Image = Resources.pdf_icon_small,
            ToolTipText = Resources.ViewerControl_CreateChromatogramViewerTabPage_Export_graphics
        };

        internal VisibleDataSplitButton VisibleDataButton = new VisibleDataSplitButton();

        #endregion

        #region create and destroy

        public ThreeDViewerToolStrip()
        {
            // Buttons appear in the order they are added.
            Items.Add(RefreshButton);
            Items.Add(ExportButton);
            Items.Add(VisibleDataButton);
        }

        #endregion

        #region visible items

        /// <summary>
        /// Offers two entries and starts on the first; the tab reads the selected index, treating 0
        /// as data from the main view and any other index as the alternative.
        /// </summary>
        internal class VisibleDataSplitButton : MqToolStripSplitButton
        {
            public VisibleDataSplitButton()
            {
                Text = Resources.ViewerControl_CreateMultiMapVisibleDataButton_MS;
                ToolTipText = Resources.ViewerControl_CreateMultiMapVisibleDataButton_Data;

                DropDownItems.Add(new ToolStripMenuItem { Text = Resources.ViewerControl_CreateMultiMapVisibleDataButton_MS, Checked = true });
                DropDownItems.Add(new ToolStripMenuItem { Text = Resources.ViewerControl_CreateMultiMapVisibleDataButton_MS_MS });
                SelectedItem = DropDownItems[0];
            }
        }

        #endregion
    }
}
