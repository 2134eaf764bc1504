// Stand-in for the outside library's plot properties dialog: grid, zero lines, colours, tics, axes, line width and
// fonts of a plot, shown as given and, after OK (Ok is true), read back from its properties.
using System;
using System.Drawing;
using System.Windows.Forms;
using BaseLib.Graphic;
using BaseLibS.Graph;
using BaseLibS.Graph.Base;

namespace BaseLib.Forms {
    public class PlanePropertiesForm : Form {
        private readonly TableLayoutPanel table;
        private readonly Func<Color2>[] colorGetters = new Func<Color2>[8];

        public PlanePropertiesForm(Color2 horizontalGridColor, Color2 verticalGridColor, GridType horizontalGrid, GridType verticalGrid,
            int horizontalGridWidth, int verticalGridWidth, Color2 fillColor, Color2 backgroundColor, Color2 lineColor, int majorTickLength,
            float majorTickLineWidth, int minorTickLength, float minorTickLineWidth, bool topAxesVisible, bool rightAxesVisible, float lineWidth,
            int numbersFontSize, bool numbersFontBold, int titleFontSize, bool titleFontBold, Color2 horizontalZeroColor,
            Color2 verticalZeroColor, int horizontalZeroWidth, int verticalZeroWidth, bool horizontalZeroVisible, bool verticalZeroVisible) {
            Text = "Properties";
            StartPosition = FormStartPosition.CenterParent;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            AutoSize = true;
            AutoSizeMode = AutoSizeMode.GrowAndShrink;
            table = new TableLayoutPanel { ColumnCount = 2, AutoSize = true, Dock = DockStyle.Fill, Padding = new Padding(6) };
            Controls.Add(table);
            ComboBox hGrid = GridBox("Horizontal grid", horizontalGrid);
            ComboBox vGrid = GridBox("Vertical grid", verticalGrid);
            colorGetters[0] = ColorButton("Horizontal grid color", horizontalGridColor);
            colorGetters[1] = ColorButton("Vertical grid color", verticalGridColor);
            NumericUpDown hGridWidth = Number("Horizontal grid width", horizontalGridWidth);
            NumericUpDown vGridWidth = Number("Vertical grid width", verticalGridWidth);
            CheckBox hZero = Check("Horizontal zero line", horizontalZeroVisible);
            CheckBox vZero = Check("Vertical zero line", verticalZeroVisible);
            colorGetters[2] = ColorButton("Horizontal zero color", horizontalZeroColor);
            colorGetters[3] = ColorButton("Vertical zero color", verticalZeroColor);
            NumericUpDown hZeroWidth = Number("Horizontal zero width", horizontalZeroWidth);
            NumericUpDown vZeroWidth = Number("Vertical zero width", verticalZeroWidth);
            colorGetters[4] = ColorButton("Fill color", fillColor);
            colorGetters[5] = ColorButton("Background color", backgroundColor);
            colorGetters[6] = ColorButton("Line color", lineColor);
            NumericUpDown lineW = Number("Line width", (decimal) lineWidth, 1);
            NumericUpDown majorLength = Number("Major tick length", majorTickLength);
            NumericUpDown majorWidth = Number("Major tick line width", (decimal) majorTickLineWidth, 1);
            NumericUpDown minorLength = Number("Minor tick length", minorTickLength);
            NumericUpDown minorWidth = Number("Minor tick line width", (decimal) minorTickLineWidth, 1);
            CheckBox top = Check("Top axis", topAxesVisible);
            CheckBox right = Check("Right axis", rightAxesVisible);
            NumericUpDown numbersSize = Number("Numbers font size", numbersFontSize);
            CheckBox numbersBold = Check("Numbers font bold", numbersFontBold);
            NumericUpDown titleSize = Number("Title font size", titleFontSize);
            CheckBox titleBold = Check("Title font bold", titleFontBold);
            var ok = new Button { Text = "OK", DialogResult = DialogResult.OK };
            var cancel = new Button { Text = "Cancel", DialogResult = DialogResult.Cancel };
            ok.Click += (s, e) => {
                HorizontalGrid = (GridType) hGrid.SelectedItem;
                VerticalGrid = (GridType) vGrid.SelectedItem;
                HorizontalGridColor = colorGetters[0]();
                VerticalGridColor = colorGetters[1]();
                HorizontalGridWidth = (int) hGridWidth.Value;
                VerticalGridWidth = (int) vGridWidth.Value;
                HorizontalZeroVisible = hZero.Checked;
                VerticalZeroVisible = vZero.Checked;
                HorizontalZeroColor = colorGetters[2]();
                VerticalZeroColor = colorGetters[3]();
                HorizontalZeroWidth = (int) hZeroWidth.Value;
                VerticalZeroWidth = (int) vZeroWidth.Value;
                FillColor = colorGetters[4]().ToColor();
                BackgroundColor = colorGetters[5]();
                LineColor = colorGetters[6]();
                LineWidth = (float) lineW.Value;
                MajorTickLength = (int) majorLength.Value;
                MajorTickLineWidth = (float) majorWidth.Value;
                MinorTickLength = (int) minorLength.Value;
                MinorTickLineWidth = (float) minorWidth.Value;
                TopAxesVisible = top.Checked;
                RightAxesVisible = right.Checked;
                NumbersFontSize = (int) numbersSize.Value;
                NumbersFontBold = numbersBold.Checked;
                TitleFontSize = (int) titleSize.Value;
                TitleFontBold = titleBold.Checked;
                Ok = true;
            };
            var buttons = new FlowLayoutPanel { AutoSize = true, FlowDirection = FlowDirection.RightToLeft, Dock = DockStyle.Bottom };
            buttons.Controls.Add(cancel);
            buttons.Controls.Add(ok);
            Controls.Add(buttons);
            AcceptButton = ok;
            CancelButton = cancel;
        }

        /// <summary>True once the user confirmed with OK; the other properties hold the entries then.</summary>
        public bool Ok { get; private set; }
        public GridType HorizontalGrid { get; private set; }
        public GridType VerticalGrid { get; private set; }
        public Color2 HorizontalGridColor { get; private set; }
        public Color2 VerticalGridColor { get; private set; }
        public int HorizontalGridWidth { get; private set; }
        public int VerticalGridWidth { get; private set; }
        public bool HorizontalZeroVisible { get; private set; }
        public bool VerticalZeroVisible { get; private set; }
        public Color2 HorizontalZeroColor { get; private set; }
        public Color2 VerticalZeroColor { get; private set; }
        public int HorizontalZeroWidth { get; private set; }
        public int VerticalZeroWidth { get; private set; }
        public Color FillColor { get; private set; }
        public Color2 BackgroundColor { get; private set; }
        public Color2 LineColor { get; private set; }
        public float LineWidth { get; private set; }
        public int MajorTickLength { get; private set; }
        public float MajorTickLineWidth { get; private set; }
        public int MinorTickLength { get; private set; }
        public float MinorTickLineWidth { get; private set; }
        public bool TopAxesVisible { get; private set; }
        public bool RightAxesVisible { get; private set; }
        public int NumbersFontSize { get; private set; }
        public bool NumbersFontBold { get; private set; }
        public int TitleFontSize { get; private set; }
        public bool TitleFontBold { get; private set; }

        private void AddRow(string label, Control control) {
            table.Controls.Add(new Label { Text = label, AutoSize = true, Anchor = AnchorStyles.Left }, 0, table.RowCount);
            table.Controls.Add(control, 1, table.RowCount);
            table.RowCount++;
        }

        private ComboBox GridBox(string label, GridType value) {
            var box = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList };
            box.Items.AddRange(new object[] { GridType.None, GridType.Grid, GridType.Full });
            box.SelectedItem = value;
            AddRow(label, box);
            return box;
        }

        private NumericUpDown Number(string label, decimal value, int decimals = 0) {
            var box = new NumericUpDown { DecimalPlaces = decimals, Minimum = 0, Maximum = 100, Increment = decimals > 0 ? 0.5m : 1 };
            box.Value = Math.Max(box.Minimum, Math.Min(box.Maximum, value));
            AddRow(label, box);
            return box;
        }

        private CheckBox Check(string label, bool value) {
            var box = new CheckBox { Checked = value, AutoSize = true };
            AddRow(label, box);
            return box;
        }

        private Func<Color2> ColorButton(string label, Color2 value) {
            var button = new Label { BackColor = value.ToColor(), Width = 60, Height = 20, BorderStyle = BorderStyle.FixedSingle, Cursor = Cursors.Hand };
            button.Click += (s, e) => {
                using (var dialog = new ColorDialog { Color = button.BackColor }) {
                    if (dialog.ShowDialog() == DialogResult.OK) {
                        button.BackColor = dialog.Color;
                    }
                }
            };
            AddRow(label, button);
            return () => button.BackColor.ToColor2();
        }
    }
}
