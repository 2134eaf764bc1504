using System;
using System.Drawing;
using System.Windows.Forms;
using DorleRaLibS.Base;

namespace DorleRaLib.Forms
{
    /// <summary>
    /// The startup dialog: how the desktop program reaches its server session (in this process,
    /// or a DorleRaServer process started on the given port), and the session's options.
    /// </summary>
    public class StartupForm : Form
    {
        private RadioButton integratedButton;
        private RadioButton standaloneButton;
        private NumericUpDown portUpDown;
        private CheckBox showServerShellBox;
        private CheckBox expressVersionBox;
        private CheckBox disableMapBox;
        private Button okButton;
        private Button cancelButton;

        public StartupForm()
        {
            InitializeComponent();
            standaloneButton.CheckedChanged += (sender, args) =>
            {
                portUpDown.Enabled = standaloneButton.Checked;
                showServerShellBox.Enabled = standaloneButton.Checked;
            };
        }

        public ApplicationMode Mode => standaloneButton.Checked ? ApplicationMode.Standalone : ApplicationMode.Integrated;
        public int PortNumber => (int) portUpDown.Value;
        public bool ShowServerShell => showServerShellBox.Checked;
        public bool ExpressVersion => expressVersionBox.Checked;
        public bool DisableMap => disableMapBox.Checked;

        private void InitializeComponent()
        {
            integratedButton = new RadioButton();
            standaloneButton = new RadioButton();
            portUpDown = new NumericUpDown();
            showServerShellBox = new CheckBox();
            expressVersionBox = new CheckBox();
            disableMapBox = new CheckBox();
            okButton = new Button();
            cancelButton = new Button();
            var portLabel = new Label();
            ((System.ComponentModel.ISupportInitialize) portUpDown).BeginInit();
            SuspendLayout();
            //
            // integratedButton
            //
            integratedButton.Checked = true;
            integratedButton.Location = new Point(12, 12);
            integratedButton.Name = "integratedButton";
            integratedButton.Size = new Size(330, 20);
            integratedButton.Text = "Integrated: the server session runs in this program";
            //
            // standaloneButton
            //
            standaloneButton.Location = new Point(12, 36);
            standaloneButton.Name = "standaloneButton";
            standaloneButton.Size = new Size(330, 20);
            standaloneButton.Text = "Standalone: start a DorleRa server process";
            //
            // portLabel
            //
            portLabel.Location = new Point(30, 62);
            portLabel.Size = new Size(80, 20);
            portLabel.Text = "Port number";
            //
            // portUpDown
            //
            portUpDown.Enabled = false;
            portUpDown.Location = new Point(112, 60);
            portUpDown.Maximum = 65535;
            portUpDown.Minimum = 1;
            portUpDown.Name = "portUpDown";
            portUpDown.Size = new Size(80, 20);
            portUpDown.Value = 8082;
            //
            // showServerShellBox
            //
            showServerShellBox.Enabled = false;
            showServerShellBox.Location = new Point(30, 86);
            showServerShellBox.Name = "showServerShellBox";
            showServerShellBox.Size = new Size(260, 20);
            showServerShellBox.Text = "Show server shell";
            //
            // expressVersionBox
            //
            expressVersionBox.Location = new Point(12, 116);
            expressVersionBox.Name = "expressVersionBox";
            expressVersionBox.Size = new Size(280, 20);
            expressVersionBox.Text = "Express version";
            //
            // disableMapBox
            //
            disableMapBox.Location = new Point(12, 140);
            disableMapBox.Name = "disableMapBox";
            disableMapBox.Size = new Size(280, 20);
            disableMapBox.Text = "Disable map";
            //
            // okButton
            //
            okButton.DialogResult = DialogResult.OK;
            okButton.Location = new Point(186, 174);
            okButton.Name = "okButton";
            okButton.Size = new Size(75, 23);
            okButton.Text = "OK";
            //
            // cancelButton
            //
            cancelButton.DialogResult = DialogResult.Cancel;
            cancelButton.Location = new Point(267, 174);
            cancelButton.Name = "cancelButton";
            cancelButton.Size = new Size(75, 23);
            cancelButton.Text = "Cancel";
            //
            // StartupForm
            //
            AcceptButton = okButton;
            CancelButton = cancelButton;
            ClientSize = new Size(354, 209);
            Controls.AddRange(new Control[]
            {
                integratedButton, standaloneButton, portLabel, portUpDown, showServerShellBox,
                expressVersionBox, disableMapBox, okButton, cancelButton
            });
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            MinimizeBox = false;
            Name = "StartupForm";
            StartPosition = FormStartPosition.CenterScreen;
            Text = "DorleRa";
            ((System.ComponentModel.ISupportInitialize) portUpDown).EndInit();
            ResumeLayout(false);
        }
    }
}
