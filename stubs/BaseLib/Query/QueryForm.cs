// Stand-in for the outside library's small query dialogs: each shows its fields with OK and Cancel and, on OK,
// holds what the user entered. Callers place them (Top, Left) before ShowDialog.
using System;
using System.Drawing;
using System.Windows.Forms;

namespace BaseLib.Query {
    public abstract class QueryForm : Form {
        private readonly TableLayoutPanel table;

        protected QueryForm(string title) {
            Text = title;
            StartPosition = FormStartPosition.Manual;
            FormBorderStyle = FormBorderStyle.FixedToolWindow;
            ShowInTaskbar = false;
            AutoSize = true;
            AutoSizeMode = AutoSizeMode.GrowAndShrink;
            table = new TableLayoutPanel { ColumnCount = 2, AutoSize = true, Dock = DockStyle.Fill, Padding = new Padding(6) };
            var ok = new Button { Text = "OK", DialogResult = DialogResult.OK };
            var cancel = new Button { Text = "Cancel", DialogResult = DialogResult.Cancel };
            ok.Click += (s, e) => {
                if (!Accept()) {
                    DialogResult = DialogResult.None;
                }
            };
            var buttons = new FlowLayoutPanel { AutoSize = true, Dock = DockStyle.Bottom, FlowDirection = FlowDirection.RightToLeft };
            buttons.Controls.Add(cancel);
            buttons.Controls.Add(ok);
            AcceptButton = ok;
            CancelButton = cancel;
            Controls.Add(table);
            Controls.Add(buttons);
        }

        /// <summary>Adds a labelled field; returns the label so that callers may rename it.</summary>
        protected Label AddRow(string label, Control control) {
            var l = new Label { Text = label, AutoSize = true, Anchor = AnchorStyles.Left };
            control.Width = Math.Max(control.Width, 180);
            table.Controls.Add(l, 0, table.RowCount);
            table.Controls.Add(control, 1, table.RowCount);
            table.RowCount++;
            return l;
        }

        /// <summary>Takes the entered values on OK; false keeps the dialog open.</summary>
        protected virtual bool Accept() => true;
    }

    public class IntQueryForm : QueryForm {
        private readonly NumericUpDown box;

        public IntQueryForm(int value, int min, int max) : base("Enter a number") {
            box = new NumericUpDown { Minimum = min, Maximum = max, Value = Math.Max(min, Math.Min(max, value)) };
            AddRow("Value", box);
            Value = value;
        }

        public int Value { get; private set; }

        protected override bool Accept() {
            Value = (int) box.Value;
            return true;
        }
    }

    public class IntMinMaxQueryForm : QueryForm {
        private readonly NumericUpDown box1;
        private readonly NumericUpDown box2;

        /// <summary>Two numbers, a first and a last, each between min and max.</summary>
        public IntMinMaxQueryForm(int value1, int value2, int min, int max) : base("Enter a range") {
            box1 = new NumericUpDown { Minimum = min, Maximum = max, Value = Math.Max(min, Math.Min(max, value1)) };
            box2 = new NumericUpDown { Minimum = min, Maximum = max, Value = Math.Max(min, Math.Min(max, value2)) };
            AddRow("From", box1);
            AddRow("To", box2);
            Value1 = value1;
            Value2 = value2;
        }

        public int Value1 { get; private set; }
        public int Value2 { get; private set; }

        protected override bool Accept() {
            Value1 = (int) box1.Value;
            Value2 = (int) box2.Value;
            return true;
        }
    }

    public class StringQueryForm : QueryForm {
        private readonly TextBox box;

        public StringQueryForm(string value) : base("Enter a text") {
            box = new TextBox { Text = value ?? "" };
            AddRow("Value", box);
            Value = value;
        }

        public string Value { get; private set; }

        protected override bool Accept() {
            Value = box.Text;
            return true;
        }
    }

    public class SingleChoiceQueryForm : QueryForm {
        private readonly ComboBox box;
        private readonly Label label;

        public SingleChoiceQueryForm(string[] choices) : base("Choose") {
            box = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList };
            box.Items.AddRange(choices);
            if (choices.Length > 0) {
                box.SelectedIndex = 0;
            }
            label = AddRow("Value", box);
        }

        /// <summary>The text shown before the choice.</summary>
        public string Label {
            get => label.Text;
            set => label.Text = value;
        }

        public int SelectedIndex { get; private set; } = -1;
        public string SelectedText { get; private set; }

        protected override bool Accept() {
            SelectedIndex = box.SelectedIndex;
            SelectedText = box.SelectedItem as string;
            return SelectedIndex >= 0;
        }
    }

    public class FolderQueryForm : QueryForm {
        private readonly TextBox box;
        private readonly CheckBox recursiveBox;

        public FolderQueryForm() : this("") { }

        public FolderQueryForm(string folder) : base("Choose a folder") {
            box = new TextBox { Text = folder ?? "" };
            var browse = new Button { Text = "Browse" };
            browse.Click += (s, e) => {
                using (var dialog = new FolderBrowserDialog { SelectedPath = box.Text }) {
                    if (dialog.ShowDialog() == DialogResult.OK) {
                        box.Text = dialog.SelectedPath;
                    }
                }
            };
            AddRow("Folder", box);
            AddRow("", browse);
            recursiveBox = new CheckBox { Text = "Include subfolders", Visible = false };
            AddRow("", recursiveBox);
            Value = folder;
        }

        /// <summary>Offers the choice to include subfolders.</summary>
        public bool HasRecursiveBox {
            get => recursiveBox.Visible;
            set => recursiveBox.Visible = value;
        }

        public string Value { get; private set; }
        public bool Recursive { get; private set; }

        protected override bool Accept() {
            Value = box.Text;
            Recursive = HasRecursiveBox && recursiveBox.Checked;
            return true;
        }
    }

    public class EmailQueryForm : QueryForm {
        private readonly TextBox to = new TextBox();
        private readonly TextBox server = new TextBox();
        private readonly TextBox from = new TextBox();
        private readonly TextBox password = new TextBox { UseSystemPasswordChar = true };

        public EmailQueryForm() : base("E-mail notification") {
            AddRow("To", to);
            AddRow("SMTP server", server);
            AddRow("From", from);
            AddRow("Password", password);
        }

        public string EmailTo {
            get => to.Text;
            set => to.Text = value ?? "";
        }

        public string SmtpServer {
            get => server.Text;
            set => server.Text = value ?? "";
        }

        public string EmailFrom {
            get => from.Text;
            set => from.Text = value ?? "";
        }

        public string Password {
            get => password.Text;
            set => password.Text = value ?? "";
        }
    }

    /// <summary>The smallest and largest value of a range, for axes the user may set by hand.</summary>
    internal class RangeQueryForm : QueryForm {
        private readonly TextBox minBox;
        private readonly TextBox maxBox;

        public RangeQueryForm(double min, double max) : base("Range") {
            minBox = new TextBox { Text = min.ToString(System.Globalization.CultureInfo.InvariantCulture) };
            maxBox = new TextBox { Text = max.ToString(System.Globalization.CultureInfo.InvariantCulture) };
            AddRow("Minimum", minBox);
            AddRow("Maximum", maxBox);
        }

        public double Min { get; private set; }
        public double Max { get; private set; }

        protected override bool Accept() {
            bool ok = BaseLibS.Util.Parser.TryDouble(minBox.Text, out double min) & BaseLibS.Util.Parser.TryDouble(maxBox.Text, out double max);
            Min = min;
            Max = max;
            return ok;
        }
    }

    /// <summary>The chemical elements to pick from; each pick calls Act with the element and the label clicked.</summary>
    public class PeriodicTableForm : Form {
        public Action<BaseLibS.Mol.ChemElement, object> Act { get; set; }

        public PeriodicTableForm() {
            Text = "Elements";
            StartPosition = FormStartPosition.Manual;
            FormBorderStyle = FormBorderStyle.FixedToolWindow;
            ShowInTaskbar = false;
            var panel = new FlowLayoutPanel { Dock = DockStyle.Fill, Padding = new Padding(4) };
            foreach (BaseLibS.Mol.ChemElement element in BaseLibS.Mol.ChemElements.Elements) {
                var label = new Label {
                    Text = element.Symbol, Width = 32, Height = 32, TextAlign = ContentAlignment.MiddleCenter,
                    BorderStyle = BorderStyle.FixedSingle, Cursor = Cursors.Hand
                };
                label.Click += (s, e) => Act?.Invoke(element, s);
                panel.Controls.Add(label);
            }
            ClientSize = new Size(8 * 38 + 10, (BaseLibS.Mol.ChemElements.Elements.Length / 8 + 1) * 38 + 10);
            Controls.Add(panel);
        }
    }
}
