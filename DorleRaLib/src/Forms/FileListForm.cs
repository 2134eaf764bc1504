using System.Drawing;
using System.Windows.Forms;
using BaseLib.Forms.Table;

namespace DorleRaLib.Forms
{
    /// <summary>
    /// The viewer's list of raw files in a window of its own. Closing it only hides it, so the
    /// viewer's file list button can show it again.
    /// </summary>
    public class FileListForm : Form
    {
        public TableView RawFilesTableView { get; }

        public FileListForm()
        {
            RawFilesTableView = new TableView {Dock = DockStyle.Fill};
            Controls.Add(RawFilesTableView);
            ClientSize = new Size(500, 300);
            Name = "FileListForm";
            Text = Properties.Resources.ViewerControl_FillMapButtons_File_list;
            FormClosing += (sender, args) =>
            {
                if (args.CloseReason != CloseReason.UserClosing)
                    return;
                args.Cancel = true;
                Hide();
            };
        }
    }
}
