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
            Controls.Add(new ElemCompositionControl {Dock = DockStyle.Fill});
        }
    }
}
