/*
 * Wraps a peptide control, built from the given settings and docked to fill the page, in a tab
 * page titled from a library resource string.
 */
#region

using DorleRaLib.Properties;
using System.Windows.Forms;

#endregion

namespace DorleRaLib.Forms.PeptideViewer {
    public class PeptideControlTabPage : TabPage {
        private PeptideControl _peptideControl;

        public PeptideControlTabPage(IPeptideControlSettings settings) {

            Text = Resources.ViewerControl_PeptideSequenceTabpage;
            _peptideControl = new PeptideControl(settings) {
                Dock = DockStyle.Fill
            };
            Controls.Add(_peptideControl);
            UseVisualStyleBackColor = true;
        }
    }
}
