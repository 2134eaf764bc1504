/*
 * Builds the toolbar for a spectrum viewer: twelve image buttons for panning, zooming, resetting
 * the range, moving to other items, opening properties, showing in a map and exporting graphics.
 * The buttons are public fields so the owning viewer can attach their click handlers. The strip
 * itself attaches no behavior. Field initializers create the buttons before the constructor runs,
 * and the constructor then adds them to Items.
 */
using System.Windows.Forms;
using DorleRaLib.Properties;

namespace DorleRaLib.Forms
{
    // Tool Strip used in viewer controls
    public class SpectrumViewerToolStrip : ToolStrip
    {
        /// <summary>
        /// Each button is an instance field initializer, so every strip gets its own button
        /// objects, and handlers attached to one strip don't affect another.
        /// </summary>
        public MqToolStripButton MoveLeft = new MqToolStripButton
        {
            Image = Resources.moveLeftButton,
            ToolTipText = Resources.ViewerControl_CreateMs1SpectrumViewerTabPage_Move_left
        };

        public MqToolStripButton MoveRight = new MqToolStripButton
        {
            Image = Resources.moveRightButton,
            ToolTipText = Resources.ViewerControl_CreateMs1SpectrumViewerTabPage_Move_right
        };

        public MqToolStripButton ZoomIn = new MqToolStripButton
        {
            Image = Resources.zoomInButton,
            ToolTipText = Resources.ViewerControl_CreateMs1SpectrumViewerTabPage_Zoom_in
        };

        public MqToolStripButton ZoomOut = new MqToolStripButton
        {
            Image = Resources.zoomOutButton,
            ToolTipText = Resources.ViewerControl_CreateMs1SpectrumViewerTabPage_Zoom_out
        };

        public MqToolStripButton FullRange = new MqToolStripButton
        {
            Image = Resources.fullRangesButton,
            ToolTipText = Resources.ViewerControl_CreateMs1SpectrumViewerTabPage_Full_ranges
        };

        public MqToolStripButton GotoFirst = new MqToolStripButton
        {
            Image = Resources.firstButton,
            ToolTipText = Resources.ViewerControl_CreateMs1SpectrumViewerTabPage_First
        };

        public MqToolStripButton GotoPrevious = new MqToolStripButton
        {
            Image = Resources.previousButton,
            ToolTipText = Resources.ViewerControl_CreateMs1SpectrumViewerTabPage_Previous
        };

        public MqToolStripButton GotoNext = new MqToolStripButton
        {
            Image = Resources.nextButton,
            ToolTipText = Resources.ViewerControl_CreateMs1SpectrumViewerTabPage_Next
        };

        public MqToolStripButton GotoLast = new MqToolStripButton
        {
            Image = Resources.lastButton,
            ToolTipText = Resources.ViewerControl_CreateMs1SpectrumViewerTabPage_Last
        };

        /// <summary>
        /// tools, showInMap and exportGraphics take tooltip strings whose resource keys name other
        /// tab pages. The text shown is whatever those resources hold.
        /// </summary>
        public MqToolStripButton tools = new MqToolStripButton
        {
            Image = Resources.propertiesButton_Image,
            ToolTipText = Resources.ViewerControl_CreateIsotopeSimulationTabPage_Properties
        };

        public MqToolStripButton showInMap = new MqToolStripButton
        {
            Image = Resources.dataTypeDownButton_Image,
            ToolTipText = Resources.ViewerControl_CreateIsotopeSimulationTabPage_Show_in_map
        };

        public MqToolStripButton exportGraphics = new MqToolStripButton
        {
            Image = Resources.pdf_icon_small,
            ToolTipText = Resources.ViewerControl_CreateChromatogramViewerTabPage_Export_graphics
        };

        /// <summary>
        /// Items are added in display order, so the order of these calls sets the left-to-right
        /// order of the buttons. A button not added here never appears, though its field still
        /// exists.
        /// </summary>
        public SpectrumViewerToolStrip()
        {
            Items.Add(MoveLeft);
            Items.Add(MoveRight);
            Items.Add(ZoomIn);
            Items.Add(ZoomOut);
            Items.Add(FullRange);
            Items.Add(GotoFirst);
            Items.Add(GotoPrevious);
            Items.Add(GotoNext);
            Items.Add(GotoLast);
            Items.Add(tools);
            Items.Add(showInMap);
            Items.Add(exportGraphics);
        }
    }
}
