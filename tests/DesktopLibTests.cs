/*
 * Runs the table view and the parameter panel inside real, shown Windows Forms windows and checks
 * what they report back. Each test builds its data, puts the control into a fresh Form, shows it
 * and pumps Application.DoEvents so layout and event handlers run before the assertions. The form
 * is then closed inside a using block. Find and Controls both walk the control tree depth first:
 * Find stops at the first match and Controls yields every descendant in that same order.
 */
using System.Linq;
using System.Windows.Forms;
using BaseLib.Forms.Table;
using BaseLib.Param;
using BaseLibS.Param;
using BaseLibS.Table;
using Xunit;

namespace Tests
{
    // The desktop libraries on real Windows Forms (run-tests.sh gives the runner a display): the table view and
    // the parameter panel.
    public class DesktopLibTests
    {
        /// <summary>
        /// Pre-order search. A control is tested before its children, and an earlier sibling's
        /// whole subtree is searched before a later sibling, so the first match in that order wins.
        /// The result is null when nothing matches.
        /// </summary>
        private static T Find<T>(Control parent) where T : Control
        {
            foreach (Control c in parent.Controls)
            {
                if (c is T t) return t;
                T inner = Find<T>(c);
                if (inner != null) return inner;
            }
            return null;
        }

        [Fact]
        public void TableViewShowsTheRowsAndGivesBackTheSelectedRow()
        {
            var table = new DataTable2("Peptides");
            table.AddColumn("Sequence", 80, ColumnType.String);
            table.AddColumn("Mass", 80, ColumnType.Double);
            foreach (var (seq, mass) in new[] { ("PEPTIDE", 799.36), ("ELVIS", 572.33), ("LIVES", 586.35) })
            {
                DataRow2 row = table.NewRow();
                row["Sequence"] = seq;
                row["Mass"] = mass;
                table.AddRow(row);
            }
            using (var form = new Form())
            {
                var view = new TableView { Dock = DockStyle.Fill, TableModel = table };
                int events = 0;
                // Counts raises of SelectionChanged so the test can check that one SetSelectedRow
                // call raises the event exactly once.
                view.SelectionChanged += (s, e) => events++;
                form.Controls.Add(view);
                form.Show();
                Application.DoEvents();
                Assert.Equal(3, view.RowCount);
                // Right after showing, nothing is selected, so the empty list shows that
                // SetSelectedRow makes the selection.
                Assert.Empty(view.GetSelectedRows());
                view.SetSelectedRow(1);
                Application.DoEvents();
                Assert.Equal(new[] { 1 }, view.GetSelectedRows());
                // Row 1 is the second row added, ("ELVIS", 572.33), so the selected index read
                // back must lead to that sequence in the model.
                Assert.Equal("ELVIS", view.TableModel.GetEntry(view.GetSelectedRow(), "Sequence"));
                Assert.Equal(1, events);
                form.Close();
            }
        }

        [Fact]
        public void ParameterPanelWritesAnEditedValueBackIntoItsParameter()
        {
            var parameters = new Parameters(new StringParam("Name", "Trypsin"), new IntParam("Missed cleavages", 2),
                new SingleChoiceParam("Position") { Values = new[] { "Anywhere", "Any N-term" }, Value = 0 });
            using (var form = new Form())
            {
                var panel = new ParameterPanel { Dock = DockStyle.Fill };
                panel.Init(parameters);
                form.Controls.Add(panel);
                form.Show();
                Application.DoEvents();
                // The boxes come in the Controls walk order: the string parameter's box first, the
                // integer's second, which is why boxes[1] is edited. The choice parameter is
                // reached through the ComboBox instead.
                TextBox[] boxes = Controls(panel).OfType<TextBox>().ToArray();
                Assert.Equal(new[] { "Trypsin", "2" }, boxes.Select(b => b.Text));
                boxes[1].Text = "3";
                Find<ComboBox>(panel).SelectedIndex = 1;
                Application.DoEvents();
                // After the text edit and the ComboBox change, the integer reads 3 and Position
                // reads index 1, "Any N-term". The untouched Name keeps "Trypsin".
                Assert.Equal(3, parameters.GetParam<int>("Missed cleavages").Value2);
                Assert.Equal(1, parameters.GetParam<int>("Position").Value2);
                Assert.Equal("Trypsin", parameters.GetParam<string>("Name").Value2);
                form.Close();
            }
        }

        /// <summary>
        /// Lazily yields each descendant, a parent before its children, recursing through every
        /// nesting level.
        /// </summary>
        private static System.Collections.Generic.IEnumerable<Control> Controls(Control parent)
        {
            foreach (Control c in parent.Controls)
            {
                yield return c;
                foreach (Control d in Controls(c)) yield return d;
            }
        }
    }
}
