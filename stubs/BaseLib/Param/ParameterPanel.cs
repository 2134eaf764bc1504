// Stand-in for the outside library's parameter panel: one labelled field per parameter of a Parameters object,
// in its groups. Every edit is written back into the parameter at once, so its Value (and Value2) always hold
// what the panel shows; a value set later shows in its field on the parameter's UpdateControlFromValue.
using System;
using System.Linq;
using System.Windows.Forms;
using BaseLibS.Param;

namespace BaseLib.Param {
    public class ParameterPanel : UserControl {
        private TableLayoutPanel table;

        public Parameters Parameters { get; private set; }

        public ParameterPanel() {
            AutoScroll = true;
        }

        /// <summary>Builds the fields of the given parameters, replacing any built before.</summary>
        public void Init(Parameters parameters) {
            Parameters = parameters;
            SuspendLayout();
            Controls.Clear();
            table = new TableLayoutPanel { ColumnCount = 2, AutoSize = true, Dock = DockStyle.Top, Padding = new Padding(3) };
            table.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            table.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            for (int i = 0; i < parameters.GroupCount; i++) {
                ParameterGroup group = parameters.GetGroup(i);
                if (parameters.GroupCount > 1 && !string.IsNullOrEmpty(group.Name)) {
                    var heading = new Label { Text = group.Name, AutoSize = true, Font = new System.Drawing.Font(Font, System.Drawing.FontStyle.Bold) };
                    table.Controls.Add(heading, 0, table.RowCount);
                    table.SetColumnSpan(heading, 2);
                    table.RowCount++;
                }
                foreach (Parameter p in group.Parameters.Where(p => p.Visible)) {
                    var label = new Label { Text = p.Name, AutoSize = true, Anchor = AnchorStyles.Left | AnchorStyles.Top, Margin = new Padding(3, 6, 3, 3) };
                    Control field = CreateField(p);
                    field.Anchor = AnchorStyles.Left | AnchorStyles.Right | AnchorStyles.Top;
                    if (!string.IsNullOrEmpty(p.Help)) {
                        new ToolTip().SetToolTip(label, p.Help);
                    }
                    table.Controls.Add(label, 0, table.RowCount);
                    table.Controls.Add(field, 1, table.RowCount);
                    table.RowCount++;
                }
            }
            Controls.Add(table);
            ResumeLayout();
        }

        /// <summary>The field of a parameter, made by the parameter itself where it can.</summary>
        private static Control CreateField(Parameter p) {
            if (p.CreateControl() is Control own) {
                p.UpdateControlFromValue();
                HookChanges(own, p.SetValueFromControl);
                return own;
            }
            switch (p) {
                case BoolWithSubParams b: {
                    var box = new CheckBox { Checked = b.Value, AutoSize = true };
                    b.ShowValueInField = () => box.Checked = b.Value;
                    return WithSubPanel(box, b, () => b.Value = box.Checked, h => box.CheckedChanged += h);
                }
                case SingleChoiceWithSubParams s: {
                    ComboBox box = Choices(s.Values, s.Value);
                    s.ShowValueInField = () => box.SelectedIndex = s.Value;
                    return WithSubPanel(box, s, () => s.Value = box.SelectedIndex, h => box.SelectedIndexChanged += h);
                }
                case BoolParam b: {
                    var box = new CheckBox { Checked = b.Value, AutoSize = true };
                    b.ShowValueInField = () => box.Checked = b.Value;
                    box.CheckedChanged += (o, e) => b.Value = box.Checked;
                    return box;
                }
                case SingleChoiceParam s: {
                    ComboBox box = Choices(s.Values, s.Value);
                    s.ShowValueInField = () => box.SelectedIndex = s.Value;
                    box.SelectedIndexChanged += (o, e) => s.Value = box.SelectedIndex;
                    return box;
                }
                case MultiChoiceParam m: {
                    var box = new CheckedListBox { CheckOnClick = true, Height = Math.Min(160, 18 * Math.Max(m.Values.Count, 2)) };
                    for (int i = 0; i < m.Values.Count; i++) {
                        box.Items.Add(m.Values[i], m.Value.Contains(i));
                    }
                    m.ShowValueInField = () => {
                        int[] value = m.Value;
                        for (int i = 0; i < box.Items.Count; i++) {
                            box.SetItemChecked(i, value.Contains(i));
                        }
                    };
                    box.ItemCheck += (o, e) => {
                        var checkedItems = box.CheckedIndices.Cast<int>().ToList();
                        if (e.NewValue == CheckState.Checked) {
                            checkedItems.Add(e.Index);
                        } else {
                            checkedItems.Remove(e.Index);
                        }
                        m.Value = checkedItems.Distinct().OrderBy(i => i).ToArray();
                    };
                    return box;
                }
                case MultiStringParam m: {
                    var box = new TextBox { Multiline = true, ScrollBars = ScrollBars.Vertical, Height = 80, Lines = m.Value ?? new string[0] };
                    m.ShowValueInField = () => box.Lines = m.Value ?? new string[0];
                    box.TextChanged += (o, e) => m.Value = box.Lines.Where(l => l.Length > 0).ToArray();
                    return box;
                }
                case FileParam f:
                    return WithBrowse(f, () => {
                        using (var dialog = new OpenFileDialog { Filter = f.Filter ?? "", FileName = f.Value }) {
                            return dialog.ShowDialog() == DialogResult.OK ? (f.ProcessFileName ?? (s => s))(dialog.FileName) : null;
                        }
                    });
                case FolderParam f:
                    return WithBrowse(f, () => {
                        using (var dialog = new FolderBrowserDialog { SelectedPath = f.Value }) {
                            return dialog.ShowDialog() == DialogResult.OK ? dialog.SelectedPath : null;
                        }
                    });
                case EmptyParam _:
                    return new Label { AutoSize = true };
                default:
                    return TextField(p);
            }
        }

        /// <summary>
        /// A text field bound to StringValue; text that does not parse is marked and left out of the value, and text
        /// that is the value's own leaves it as it is.
        /// </summary>
        private static TextBox TextField(Parameter p) {
            var box = new TextBox { Text = p.StringValue, Width = 200 };
            p.ShowValueInField = () => box.Text = p.StringValue;
            box.TextChanged += (o, e) => {
                try {
                    if (box.Text != p.StringValue) p.StringValue = box.Text;
                    box.BackColor = System.Drawing.SystemColors.Window;
                } catch (Exception ex) when (ex is FormatException || ex is OverflowException || ex is InvalidCastException) {
                    box.BackColor = System.Drawing.Color.MistyRose;
                }
            };
            return box;
        }

        private static Control WithBrowse(StringParam p, Func<string> browse) {
            var panel = new TableLayoutPanel { ColumnCount = 2, AutoSize = true, Margin = new Padding(0) };
            panel.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            panel.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            TextBox box = TextField(p);
            box.Anchor = AnchorStyles.Left | AnchorStyles.Right;
            var button = new Button { Text = "...", Width = 30 };
            button.Click += (o, e) => {
                string s = browse();
                if (s != null) {
                    box.Text = s;
                }
            };
            panel.Controls.Add(box, 0, 0);
            panel.Controls.Add(button, 1, 0);
            return panel;
        }

        private static ComboBox Choices(System.Collections.Generic.IList<string> values, int value) {
            var box = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = 200 };
            box.Items.AddRange(values.Cast<object>().ToArray());
            if (value >= 0 && value < values.Count) {
                box.SelectedIndex = value;
            }
            return box;
        }

        /// <summary>The field of a parameter with sub-parameters, above a panel of the sub-parameters of its current value.</summary>
        private static Control WithSubPanel<T>(Control field, ParameterWithSubParams<T> p, Action setValue, Action<EventHandler> onChange) {
            var panel = new FlowLayoutPanel { FlowDirection = FlowDirection.TopDown, AutoSize = true, WrapContents = false, Margin = new Padding(0) };
            var sub = new ParameterPanel { AutoScroll = false, AutoSize = true };
            void Update() {
                Parameters subParams = p.GetSubParameters();
                sub.Visible = subParams != null && subParams.Count > 0;
                if (sub.Visible) {
                    sub.Init(subParams);
                }
            }
            onChange((o, e) => {
                setValue();
                Update();
            });
            Update();
            panel.Controls.Add(field);
            panel.Controls.Add(sub);
            return panel;
        }

        /// <summary>Calls changed whenever the control or one of its children changes its content.</summary>
        private static void HookChanges(Control control, Action changed) {
            control.TextChanged += (o, e) => changed();
            switch (control) {
                case CheckBox c:
                    c.CheckedChanged += (o, e) => changed();
                    break;
                case ComboBox c:
                    c.SelectedIndexChanged += (o, e) => changed();
                    break;
                case ListBox l:
                    l.SelectedIndexChanged += (o, e) => changed();
                    break;
                case NumericUpDown n:
                    n.ValueChanged += (o, e) => changed();
                    break;
            }
            foreach (Control child in control.Controls) {
                HookChanges(child, changed);
            }
        }
    }

    /// <summary>Makes parameters ready for a ParameterPanel.</summary>
    public static class WinFormsParameterFactory {
        /// <summary>
        /// The panel makes the fields of the library's parameter kinds itself and asks the others for their own
        /// control, so every parameter is ready as it is and is handed back unchanged.
        /// </summary>
        public static BaseLibS.Param.Parameter Convert(BaseLibS.Param.Parameter p) => p;
    }
}
