// Stand-in for the outside library's multiple-sequence view: a tool strip, then the rows of a MultiSequenceModel
// with their headers on the left, scrolled in both directions.
using System;
using System.Drawing;
using System.Windows.Forms;
using BaseLib.Graphic;

namespace UtilsWf.Msa {
    public class MultiSequenceControl : UserControl {
        private const int headerWidth = 160;
        private readonly ToolStrip toolStrip;
        private readonly SequencePanel panel;
        private MultiSequenceModel model;

        public MultiSequenceControl() {
            toolStrip = new ToolStrip { Dock = DockStyle.Top, GripStyle = ToolStripGripStyle.Hidden };
            panel = new SequencePanel(this) { Dock = DockStyle.Fill };
            Controls.Add(panel);
            Controls.Add(toolStrip);
        }

        public MultiSequenceModel Model {
            get => model;
            set {
                model = value;
                ResetDisplay();
            }
        }

        public void AddButton(ToolStripItem button) {
            toolStrip.Items.Add(button);
        }

        /// <summary>Takes in new rows of the model: recomputes its layout, the scroll range, and repaints.</summary>
        public void ResetDisplay() {
            if (model != null && !model.IsEmpty) {
                model.Reset();
            }
            panel.AutoScrollMinSize = model == null || model.IsEmpty ? Size.Empty
                : new Size(headerWidth + model.ColumnCount * model.CellWidth, (model.HeaderRowCount + model.RowCount) * model.RowHeight);
            panel.AutoScrollPosition = Point.Empty;
            panel.Invalidate();
        }

        private class SequencePanel : Panel {
            private readonly MultiSequenceControl owner;

            public SequencePanel(MultiSequenceControl owner) {
                this.owner = owner;
                AutoScroll = true;
                BackColor = Color.White;
                DoubleBuffered = true;
                ResizeRedraw = true;
            }

            protected override void OnScroll(ScrollEventArgs se) {
                base.OnScroll(se);
                Invalidate();
            }

            protected override void OnPaint(PaintEventArgs e) {
                MultiSequenceModel m = owner.model;
                if (m == null || m.IsEmpty) {
                    return;
                }
                Graphics g = e.Graphics;
                int scrollX = -AutoScrollPosition.X, scrollY = -AutoScrollPosition.Y;
                int rowHeight = m.RowHeight;
                int width = Math.Max(0, ClientSize.Width - headerWidth);
                int headerRows = m.HeaderRowCount;
                int first = Math.Max(0, scrollY / rowHeight);
                int last = Math.Min(m.RowCount - 1, (scrollY + ClientSize.Height) / rowHeight);
                var lines = new System.Collections.Generic.HashSet<int>(m.LineIndices ?? new int[0]);
                for (int row = first; row <= last; row++) {
                    int top = (headerRows + row) * rowHeight - scrollY;
                    TextRenderer.DrawText(g, m.GetRowHeader(row), Font, new Rectangle(2, top, headerWidth - 4, rowHeight), ForeColor,
                        TextFormatFlags.Left | TextFormatFlags.VerticalCenter | TextFormatFlags.EndEllipsis);
                    DrawRow(g, m, row, top, scrollX, width, false);
                    if (lines.Contains(row)) {
                        g.DrawLine(Pens.LightGray, 0, top + rowHeight - 1, ClientSize.Width, top + rowHeight - 1);
                    }
                }
                for (int row = 0; row < headerRows; row++) {
                    int top = row * rowHeight;
                    g.FillRectangle(Brushes.WhiteSmoke, 0, top, ClientSize.Width, rowHeight);
                    TextRenderer.DrawText(g, m.GetHeaderRowHeader(row), Font, new Rectangle(2, top, headerWidth - 4, rowHeight), ForeColor,
                        TextFormatFlags.Left | TextFormatFlags.VerticalCenter);
                    DrawRow(g, m, row, top, scrollX, width, true);
                }
            }

            private void DrawRow(Graphics g, MultiSequenceModel m, int row, int top, int scrollX, int width, bool header) {
                System.Drawing.Drawing2D.GraphicsState state = g.Save();
                g.SetClip(new Rectangle(headerWidth, top, width, m.RowHeight));
                g.TranslateTransform(headerWidth, top);
                m.RenderRow(row, new CGraphics(g), scrollX, row * m.RowHeight, width, header);
                g.Restore(state);
            }
        }
    }
}
