// Stand-in for the outside library's ribbon: a CommandTabControl lays out its CommandSectionControls side by
// side, each a group of tool buttons above its title.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;

namespace BaseLib.Forms {
    public class CommandSectionControl : UserControl {
        public List<ToolStripItem> Buttons { get; } = new List<ToolStripItem>();

        /// <summary>Places the buttons in columns of the given number of rows, the title below them.</summary>
        public void Pack(int rows, int rowHeight, int spacing) {
            SuspendLayout();
            Controls.Clear();
            var strip = new ToolStrip {
                LayoutStyle = ToolStripLayoutStyle.Flow, GripStyle = ToolStripGripStyle.Hidden, Dock = DockStyle.Fill,
                BackColor = SystemColors.Control, RenderMode = ToolStripRenderMode.System
            };
            foreach (ToolStripItem b in Buttons) {
                b.Margin = new Padding(spacing);
                strip.Items.Add(b);
            }
            var title = new Label { Text = Text, Dock = DockStyle.Bottom, TextAlign = ContentAlignment.MiddleCenter, Height = 16, ForeColor = SystemColors.GrayText };
            Controls.Add(strip);
            Controls.Add(title);
            int width = 0;
            for (int i = 0; i < Buttons.Count; i += rows) {
                int column = 0;
                for (int j = i; j < Math.Min(i + rows, Buttons.Count); j++) {
                    column = Math.Max(column, Buttons[j].Width + 2 * spacing);
                }
                width += column;
            }
            Width = Math.Max(width + 10, TextRenderer.MeasureText(Text ?? "", Font).Width + 10);
            Height = rows * (rowHeight + 2 * spacing) + title.Height + 4;
            ResumeLayout();
        }
    }

    public class CommandTabControl : UserControl {
        public List<CommandSectionControl> Panels { get; } = new List<CommandSectionControl>();

        public void Pack() => Pack(3, 25, 1);

        /// <summary>Lays out the sections from left to right, separated by a line.</summary>
        public void Pack(int rows, int rowHeight, int spacing) {
            SuspendLayout();
            Controls.Clear();
            var flow = new FlowLayoutPanel { Dock = DockStyle.Fill, WrapContents = false, AutoScroll = true, Margin = new Padding(0) };
            foreach (CommandSectionControl section in Panels) {
                section.Dock = DockStyle.None;
                section.Pack(rows, rowHeight, spacing);
                flow.Controls.Add(section);
                flow.Controls.Add(new Label { BorderStyle = BorderStyle.Fixed3D, Width = 2, Height = section.Height, Margin = new Padding(2, 0, 2, 0) });
            }
            Controls.Add(flow);
            ResumeLayout();
        }
    }
}
