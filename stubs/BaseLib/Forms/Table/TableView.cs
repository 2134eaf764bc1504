// Stand-in for the outside library's table view: a read-only DataGridView in virtual mode over an ITableModel,
// with row numbers, sorting by a click on a column header and a selection kept in model rows.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows.Forms;
using BaseLibS.Table;

namespace BaseLib.Forms.Table {
    public class TableView : UserControl {
        private readonly Grid grid;
        private ITableModel tableModel;
        /// <summary>order[viewRow] is the model row shown there.</summary>
        private int[] order = new int[0];
        private int sortColumn = -1;
        private bool sortDescending;
        private bool selectionUpdating;

        public event EventHandler SelectionChanged;

        public TableView() {
            grid = new Grid {
                Dock = DockStyle.Fill,
                VirtualMode = true,
                ReadOnly = true,
                AllowUserToAddRows = false,
                AllowUserToDeleteRows = false,
                AllowUserToResizeRows = false,
                SelectionMode = DataGridViewSelectionMode.FullRowSelect,
                ColumnHeadersHeightSizeMode = DataGridViewColumnHeadersHeightSizeMode.DisableResizing,
                RowHeadersWidthSizeMode = DataGridViewRowHeadersWidthSizeMode.DisableResizing,
                BackgroundColor = System.Drawing.Color.White
            };
            grid.CellValueNeeded += Grid_CellValueNeeded;
            grid.RowPostPaint += Grid_RowPostPaint;
            grid.ColumnHeaderMouseClick += Grid_ColumnHeaderMouseClick;
            grid.SelectionChanged += (s, e) => {
                if (!selectionUpdating && !grid.Rebinding) {
                    FireSelectionChange();
                }
            };
            Controls.Add(grid);
        }

        /// <summary>
        /// The grid selects its first row when its window is made or its binding context changes; the view keeps
        /// the selection it had and raises no event for that.
        /// </summary>
        private class Grid : DataGridView {
            public bool Rebinding { get; private set; }

            private void Rebind(Action action) {
                Rebinding = true;
                int[] selected = SelectedRows.Cast<DataGridViewRow>().Select(r => r.Index).ToArray();
                action();
                ClearSelection();
                foreach (int i in selected.Where(i => i < RowCount)) {
                    Rows[i].Selected = true;
                }
                Rebinding = false;
            }

            protected override void OnHandleCreated(EventArgs e) => Rebind(() => base.OnHandleCreated(e));

            protected override void OnBindingContextChanged(EventArgs e) => Rebind(() => base.OnBindingContextChanged(e));
        }

        public ITableModel TableModel {
            get => tableModel;
            set {
                tableModel = value;
                sortColumn = -1;
                selectionUpdating = true;
                grid.Rows.Clear();
                grid.Columns.Clear();
                if (tableModel != null) {
                    for (int i = 0; i < tableModel.ColumnCount; i++) {
                        DataGridViewColumn column = tableModel.GetColumnType(i) == ColumnType.Boolean
                            ? (DataGridViewColumn) new DataGridViewCheckBoxColumn()
                            : new DataGridViewTextBoxColumn();
                        column.HeaderText = tableModel.GetColumnName(i);
                        column.ToolTipText = tableModel.GetColumnDescription(i);
                        column.Width = Math.Max(tableModel.GetColumnWidth(i), 5);
                        column.SortMode = DataGridViewColumnSortMode.Programmatic;
                        grid.Columns.Add(column);
                    }
                }
                selectionUpdating = false;
                SetCounts();
            }
        }

        /// <summary>The number of rows shown.</summary>
        public int RowCount => grid.RowCount;

        public bool MultiSelect {
            get => grid.MultiSelect;
            set => grid.MultiSelect = value;
        }

        public bool Sortable { get; set; } = true;

        /// <summary>Whether the selection is shared with other views of the same data; kept for the designer.</summary>
        public bool HasSelectionAgent { get; set; }

        public int ColumnHeaderHeight {
            get => grid.ColumnHeadersHeight;
            set => grid.ColumnHeadersHeight = Math.Max(value, 4);
        }

        public int RowHeaderWidth {
            get => grid.RowHeadersWidth;
            set => grid.RowHeadersWidth = Math.Max(value, 4);
        }

        /// <summary>The first column shown.</summary>
        public int VisibleX {
            get => Math.Max(grid.FirstDisplayedScrollingColumnIndex, 0);
            set {
                if (value >= 0 && value < grid.ColumnCount) {
                    grid.FirstDisplayedScrollingColumnIndex = value;
                }
            }
        }

        /// <summary>The first row shown.</summary>
        public int VisibleY {
            get => Math.Max(grid.FirstDisplayedScrollingRowIndex, 0);
            set {
                if (value >= 0 && value < grid.RowCount) {
                    grid.FirstDisplayedScrollingRowIndex = value;
                }
            }
        }

        /// <summary>
        /// Takes in rows added to or removed from the model; the selected model rows stay selected. Columns added to
        /// the model are taken in as a new model.
        /// </summary>
        public void SetCounts() {
            if (grid.ColumnCount != (tableModel?.ColumnCount ?? 0)) {
                TableModel = tableModel;
                return;
            }
            int n = tableModel?.RowCount ?? 0;
            int[] selected = order.Length == n ? GetSelectedRows() : new int[0];
            order = Enumerable.Range(0, n).ToArray();
            if (sortColumn >= 0 && sortColumn < (tableModel?.ColumnCount ?? 0)) {
                Sort();
            }
            selectionUpdating = true;
            grid.RowCount = n;
            grid.ClearSelection();
            selectionUpdating = false;
            SelectModelRows(selected);
            grid.Invalidate();
        }

        /// <summary>Rows added before the view had a window were not taken in, as Invalidate did nothing then.</summary>
        protected override void OnHandleCreated(EventArgs e) {
            base.OnHandleCreated(e);
            if ((tableModel?.RowCount ?? 0) != grid.RowCount) {
                SetCounts();
            }
        }

        protected override void OnInvalidated(InvalidateEventArgs e) {
            base.OnInvalidated(e);
            if ((tableModel?.RowCount ?? 0) != grid.RowCount) {
                SetCounts();
            }
        }

        /// <summary>The selected model rows in ascending order.</summary>
        public int[] GetSelectedRows() {
            var rows = new List<int>();
            foreach (DataGridViewRow row in grid.SelectedRows) {
                if (row.Index >= 0 && row.Index < order.Length) {
                    rows.Add(order[row.Index]);
                }
            }
            rows.Sort();
            return rows.ToArray();
        }

        /// <summary>The first selected model row, or -1.</summary>
        public int GetSelectedRow() {
            int[] rows = GetSelectedRows();
            return rows.Length > 0 ? rows[0] : -1;
        }

        public void SetSelectedRow(int row) => SetSelectedRows(new[] { row });

        /// <summary>Selects the model row with this index, as SetSelectedRow.</summary>
        public void SetSelectedIndex(int row) => SetSelectedRow(row);

        /// <summary>Selects the row shown at this position of the current (sorted) order.</summary>
        public void SetSelectedViewIndex(int viewIndex) {
            if (viewIndex >= 0 && viewIndex < order.Length) {
                SetSelectedRow(order[viewIndex]);
            }
        }

        /// <summary>Selects exactly the given model rows and raises SelectionChanged once.</summary>
        public void SetSelectedRows(IList<int> rows) {
            SelectModelRows(rows);
            FireSelectionChange();
        }

        /// <summary>Selects the given model rows and scrolls the first of them into view.</summary>
        public void SetSelectedRowsAndMove(IList<int> rows) {
            SetSelectedRows(rows);
            BringSelectionToTop();
        }

        /// <summary>Scrolls so that the first selected row is the top row shown.</summary>
        public void BringSelectionToTop() {
            int top = grid.SelectedRows.Cast<DataGridViewRow>().Select(r => r.Index).DefaultIfEmpty(-1).Min();
            if (top >= 0) {
                grid.FirstDisplayedScrollingRowIndex = top;
            }
        }

        public void FireSelectionChange() {
            SelectionChanged?.Invoke(this, EventArgs.Empty);
        }

        private void SelectModelRows(IEnumerable<int> rows) {
            var wanted = new HashSet<int>(rows);
            selectionUpdating = true;
            grid.ClearSelection();
            for (int v = 0; v < order.Length && wanted.Count > 0; v++) {
                if (wanted.Contains(order[v])) {
                    grid.Rows[v].Selected = true;
                }
            }
            selectionUpdating = false;
        }

        /// <summary>A row that the model no longer has (it lost rows since SetCounts) shows empty.</summary>
        private void Grid_CellValueNeeded(object sender, DataGridViewCellValueEventArgs e) {
            if (tableModel == null || e.RowIndex < 0 || e.RowIndex >= order.Length || order[e.RowIndex] >= tableModel.RowCount) {
                return;
            }
            object o = tableModel.GetEntry(order[e.RowIndex], e.ColumnIndex);
            e.Value = grid.Columns[e.ColumnIndex] is DataGridViewCheckBoxColumn ? o : Format(o);
        }

        private static string Format(object o) {
            switch (o) {
                case null:
                    return "";
                case string s:
                    return s;
                case double d:
                    return d.ToString("G6", CultureInfo.CurrentCulture);
                case float f:
                    return f.ToString("G6", CultureInfo.CurrentCulture);
                case IEnumerable e:
                    return string.Join(";", e.Cast<object>().Select(Format));
                default:
                    return o.ToString();
            }
        }

        private void Grid_RowPostPaint(object sender, DataGridViewRowPostPaintEventArgs e) {
            string number = (e.RowIndex + 1).ToString(CultureInfo.CurrentCulture);
            var bounds = new System.Drawing.Rectangle(e.RowBounds.Left, e.RowBounds.Top, grid.RowHeadersWidth - 4, e.RowBounds.Height);
            TextRenderer.DrawText(e.Graphics, number, grid.RowHeadersDefaultCellStyle.Font ?? Font, bounds, grid.RowHeadersDefaultCellStyle.ForeColor,
                TextFormatFlags.Right | TextFormatFlags.VerticalCenter);
        }

        private void Grid_ColumnHeaderMouseClick(object sender, DataGridViewCellMouseEventArgs e) {
            if (!Sortable || tableModel == null) {
                return;
            }
            sortDescending = sortColumn == e.ColumnIndex && !sortDescending;
            sortColumn = e.ColumnIndex;
            int[] selected = GetSelectedRows();
            Sort();
            foreach (DataGridViewColumn c in grid.Columns) {
                c.HeaderCell.SortGlyphDirection = SortOrder.None;
            }
            grid.Columns[sortColumn].HeaderCell.SortGlyphDirection = sortDescending ? SortOrder.Descending : SortOrder.Ascending;
            SelectModelRows(selected);
            grid.Invalidate();
        }

        /// <summary>Orders the rows by the sort column; numbers compare as numbers, empty cells come last.</summary>
        private void Sort() {
            object[] keys = order.Select(r => tableModel.GetEntry(r, sortColumn)).ToArray();
            int[] idx = Enumerable.Range(0, order.Length).ToArray();
            Comparison<int> compare = (a, b) => {
                int c = CompareCells(keys[a], keys[b]);
                if (sortDescending) {
                    c = -c;
                }
                return c != 0 ? c : a.CompareTo(b);
            };
            Array.Sort(idx, compare);
            order = idx.Select(i => order[i]).ToArray();
        }

        private static int CompareCells(object a, object b) {
            if (a == null || b == null) {
                return a == null ? (b == null ? 0 : 1) : -1;
            }
            if (a is IConvertible && b is IConvertible && !(a is string) && !(b is string)) {
                try {
                    return Convert.ToDouble(a, CultureInfo.InvariantCulture).CompareTo(Convert.ToDouble(b, CultureInfo.InvariantCulture));
                } catch (FormatException) { } catch (InvalidCastException) { }
            }
            return string.Compare(Format(a), Format(b), StringComparison.CurrentCulture);
        }
    }
}
