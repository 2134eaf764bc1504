// Stand-in for the outside library's floating tabs: tab controls placed in the cells of a grid, whose pages can be
// torn off into windows of their own (double-click on a tab) and come back when such a window is closed.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;

namespace FloatingTabs {
    public class FloatingTabControl : TabControl {
        private readonly List<FloatingTabControl> group;
        private readonly List<Form> windows = new List<Form>();

        /// <summary>The control joins group, the tab controls among which its pages may move.</summary>
        public FloatingTabControl(List<FloatingTabControl> group) {
            this.group = group;
            group.Add(this);
        }

        /// <summary>The windows of the pages torn off from this control.</summary>
        public IEnumerable<Form> Windows => windows;

        protected override void OnMouseDoubleClick(MouseEventArgs e) {
            base.OnMouseDoubleClick(e);
            for (int i = 0; i < TabCount; i++) {
                if (GetTabRect(i).Contains(e.Location)) {
                    Float(TabPages[i]);
                    return;
                }
            }
        }

        /// <summary>Shows the page in a window of its own; closing the window puts the page back.</summary>
        public void Float(TabPage page) {
            int index = TabPages.IndexOf(page);
            if (index < 0) {
                return;
            }
            TabPages.Remove(page);
            var content = new TabControl { Dock = DockStyle.Fill };
            var window = new Form { Text = page.Text, Size = new Size(Math.Max(Width, 300), Math.Max(Height, 200)), ShowInTaskbar = false };
            window.Controls.Add(content);
            window.FormClosed += (s, e) => {
                content.TabPages.Remove(page);
                TabPages.Insert(Math.Min(index, TabPages.Count), page);
                windows.Remove(window);
            };
            windows.Add(window);
            window.Show(FindForm());
            // The page comes once the window's tab control has a window of its own (under mono a page is not moved
            // into one made after it).
            content.TabPages.Add(page);
        }

        protected override void Dispose(bool disposing) {
            group.Remove(this);
            base.Dispose(disposing);
        }
    }

    /// <summary>A grid of rows and columns sized by fractions, each FloatingTabControl spanning one or more cells.</summary>
    public class GridWithFloatingTabs : Panel {
        private readonly List<(FloatingTabControl control, (int col, int row, int colSpan, int rowSpan) cell)> controls =
            new List<(FloatingTabControl, (int, int, int, int))>();
        private double[] rowFractions = { 1 };
        private double[] colFractions = { 1 };
        private TableLayoutPanel table;

        public GridWithFloatingTabs(Color backColor) {
            BackColor = backColor;
            BackgroundImageLayout = ImageLayout.Center;
        }

        public void SetRowsCols(int rows, int cols, double[] rowFractions, double[] colFractions) {
            if (rowFractions.Length != rows || colFractions.Length != cols) {
                throw new ArgumentException("One fraction per row and per column is needed.");
            }
            this.rowFractions = rowFractions;
            this.colFractions = colFractions;
        }

        /// <summary>Places the control at cell (column, row), spanning colSpan columns and rowSpan rows.</summary>
        public void AddNewFloatingTabControl(FloatingTabControl control, (int col, int row, int colSpan, int rowSpan) cell) {
            controls.Add((control, cell));
        }

        /// <summary>Lays out the controls added so far in the grid.</summary>
        public void ArrangeControls() {
            SuspendLayout();
            if (table != null) {
                Controls.Remove(table);
                table.Controls.Clear();
            }
            table = new TableLayoutPanel {
                Dock = DockStyle.Fill, RowCount = rowFractions.Length, ColumnCount = colFractions.Length, BackColor = Color.Transparent
            };
            foreach (double f in rowFractions) {
                table.RowStyles.Add(new RowStyle(SizeType.Percent, (float) (100 * f)));
            }
            foreach (double f in colFractions) {
                table.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, (float) (100 * f)));
            }
            foreach (var (control, cell) in controls) {
                control.Dock = DockStyle.Fill;
                control.Margin = new Padding(1);
                table.Controls.Add(control, cell.col, cell.row);
                table.SetColumnSpan(control, Math.Max(1, cell.colSpan));
                table.SetRowSpan(control, Math.Max(1, cell.rowSpan));
            }
            Controls.Add(table);
            // Pages come again now that their tab controls have windows: under mono a page whose window was made in an
            // earlier grid (Clear, then a rebuild) is otherwise not moved into its new tab control's window.
            foreach (var (control, _) in controls) {
                var pages = control.TabPages.Cast<TabPage>().ToArray();
                control.TabPages.Clear();
                control.TabPages.AddRange(pages);
            }
            ResumeLayout();
        }

        private IEnumerable<Form> Windows => controls.SelectMany(c => c.control.Windows);

        public void HideAllWindows() {
            foreach (Form w in Windows) {
                w.Hide();
            }
        }

        public void ShowAllWindows() {
            foreach (Form w in Windows) {
                w.Show();
            }
        }

        /// <summary>Closes the torn-off windows, which gives their pages back, and empties the grid.</summary>
        public void Clear() {
            foreach (Form w in Windows.ToArray()) {
                w.Close();
            }
            // The grid leaves its parent before the pages leave their tab controls: under mono a page that holds the focus
            // would otherwise hand it to a tab control that keeps a selected page that is gone (and throws on it).
            Controls.Clear();
            table?.Controls.Clear();
            foreach (var (control, _) in controls) {
                control.TabPages.Clear();
            }
            controls.Clear();
            table = null;
        }
    }
}
