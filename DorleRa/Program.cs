using System;
using System.Windows.Forms;
using DorleRaLib;
using DorleRaLibS.Domains.Peptides.Basic;
using DorleRaPLib;

namespace DorleRa
{
    /// <summary>
    /// The desktop program: the startup dialog, then the main window over a workflow model.
    /// </summary>
    public static class Program
    {
        [STAThread]
        public static void Main()
        {
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            Form form = DorleRaUtil.GetForm(new WorkflowModel(), new ClientModel(), false);
            if (form != null)
                Application.Run(form);
        }
    }
}
