using System.Windows.Forms;

namespace DorleRaLib.Forms
{
    /// <summary>
    /// The raw-file dialog used when DorleRaConstants.hasNewOpenFileDialog is set: several files
    /// at once, and the folders that a vendor stores as one raw file (such as ".d") can be picked
    /// as well, by typing their name.
    /// </summary>
    public class DorleRaOpenFileDialog
    {
        private readonly OpenFileDialog dialog = new OpenFileDialog {Multiselect = true, CheckFileExists = false, ValidateNames = false};

        public string Filter { get => dialog.Filter; set => dialog.Filter = value; }
        public string[] FileNames => dialog.FileNames;

        public DialogResult ShowDialog()
        {
            return dialog.ShowDialog();
        }
    }
}
