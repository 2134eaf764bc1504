/*
 * Subclasses add their inputs in their constructor through AddField or AddPathField and implement
 * Run. Each of those calls appends a label, a box and an optional browse button as a new row of
 * the fields table. Clicking the run button calls Run and puts its returned text into the
 * read-only output box, or the message of a caught exception instead.
 */
using System;
using System.Windows.Forms;

namespace DorleRaPLib.Forms
{
    /// <summary>
    /// The layout the tool dialogs share: labelled input fields, a button that runs the tool, and a text box that
    /// shows its result or the error that stopped it.
    /// </summary>
    public abstract class ToolForm : Form
    {
        /// <summary>
        /// The label column is sized to its text, the input column takes the remaining width, and
        /// the browse column is sized to its button; AutoSize lets the table grow by one row per
        /// field.
        /// </summary>
        private readonly TableLayoutPanel fields = new TableLayoutPanel {ColumnCount = 3, Dock = DockStyle.Top, AutoSize = true, Padding = new Padding(6)};
        protected readonly TextBox output = new TextBox
        {
            Dock = DockStyle.Fill, Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Both, WordWrap = false,
            Font = new System.Drawing.Font(System.Drawing.FontFamily.GenericMonospace, 9)
        };
        protected readonly Button runButton;

        protected ToolForm(string title, string runText)
        {
            Text = title;
            StartPosition = FormStartPosition.CenterParent;
            ClientSize = new System.Drawing.Size(640, 420);
            fields.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            fields.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            fields.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            runButton = new Button {Text = runText, Dock = DockStyle.Top};
            runButton.Click += (s, e) =>
            {
                // Only I/O, argument, format, access and invalid-operation exceptions, with
                // subclasses such as FileNotFoundException or ArgumentNullException, become
                // messages; any other exception leaves the handler.
                try
                {
                    output.Text = Run();
                }
                catch (Exception ex) when (ex is System.IO.IOException || ex is ArgumentException || ex is FormatException ||
                                           ex is UnauthorizedAccessException || ex is InvalidOperationException)
                {
                    output.Text = ex.Message;
                }
            };
            // Docking lays out controls from the last added to the first, so the fields go on top,
            // the button below them, and the output, added first, fills what is left.
            Controls.Add(output);
            Controls.Add(runButton);
            Controls.Add(fields);
        }

        /// <summary>Does the tool's work on the fields' content and returns what the output box shows.</summary>
        protected abstract string Run();

        protected TextBox AddField(string label, bool multiline = false)
        {
            // Multi-line boxes get 80 pixels and a vertical scroll bar; single-line boxes stay 20
            // high.
            var box = new TextBox {Dock = DockStyle.Fill, Multiline = multiline, Height = multiline ? 80 : 20, ScrollBars = multiline ? ScrollBars.Vertical : ScrollBars.None};
            AddRow(label, box, null);
            return box;
        }

        /// <summary>A field for a file (or a folder) with a button that browses for it.</summary>
        protected TextBox AddPathField(string label, string filter, bool save = false, bool folder = false)
        {
            var box = new TextBox {Dock = DockStyle.Fill};
            var browse = new Button {Text = "Browse", AutoSize = true};
            browse.Click += (s, e) =>
            {
                // The folder dialog starts at whatever path the box holds, and the filter is not
                // used for folders.
                if (folder)
                {
                    using (var d = new FolderBrowserDialog {SelectedPath = box.Text})
                    {
                        if (d.ShowDialog() == DialogResult.OK) box.Text = d.SelectedPath;
                    }
                    return;
                }
                // The save flag picks a SaveFileDialog over an OpenFileDialog; both get the same
                // filter, and cancelling leaves the box unchanged.
                using (FileDialog d = save ? (FileDialog) new SaveFileDialog {Filter = filter} : new OpenFileDialog {Filter = filter})
                {
                    if (d.ShowDialog() == DialogResult.OK) box.Text = d.FileName;
                }
            };
            AddRow(label, box, browse);
            return box;
        }

        private void AddRow(string label, Control control, Control button)
        {
            // The postfix increment returns the count before it grows, so the first field gets row
            // 0 and each call claims the next row.
            int row = fields.RowCount++;
            fields.Controls.Add(new Label {Text = label, AutoSize = true, Anchor = AnchorStyles.Left}, 0, row);
            fields.Controls.Add(control, 1, row);
            if (button != null)
            {
                fields.Controls.Add(button, 2, row);
            }
        }
    }
}
