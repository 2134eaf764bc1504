using System.Linq;
using System.Windows.Forms;
using DorleRaLib.Forms;

namespace DorleRaPLib.Forms
{
    /// <summary>The elemental composition calculator of the desktop program in a window of its own.</summary>
    public class ElemCompositionForm : Form
    {
        public ElemCompositionForm()
        {
            Text = "Elemental composition";
            StartPosition = FormStartPosition.CenterParent;
            ClientSize = new System.Drawing.Size(800, 560);
            var control = new ElemCompositionControl {Dock = DockStyle.Fill};
            Controls.Add(control);
            // The buttons' images are blank placeholders, so each button shows its tool tip as its text.
            ShowButtonTexts(control);
        }

        private static void ShowButtonTexts(Control parent)
        {
            foreach (Control c in parent.Controls)
            {
                foreach (ToolStripButton b in (c as ToolStrip)?.Items.OfType<ToolStripButton>() ?? Enumerable.Empty<ToolStripButton>())
                {
                    b.DisplayStyle = ToolStripItemDisplayStyle.Text;
                    b.Text = b.ToolTipText;
                }
                ShowButtonTexts(c);
            }
        }
    }
}
