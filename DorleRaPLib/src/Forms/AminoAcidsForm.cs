using System;
using BaseLibS.Mol;
using BaseLibS.Num;
using BaseLibS.Table;
using BaseLibS.Util;
using System.ComponentModel;
using System.Windows.Forms;

namespace DorleRaPLib.Forms
{
    /// <summary>
    /// The form to show the available amino acids.
    /// </summary>
    public partial class AminoAcidsForm : Form
    {
        /// <summary>
        /// Constructor.
        /// </summary>
        public AminoAcidsForm()
        {
            InitializeComponent();
            // The table is built once here, so later changes to the amino acid list do not show
            // until a new form is created.
            tableView1.TableModel = CreateMassTable();
        }

        private static ITableModel CreateMassTable()
        {
            var ret = new DataTable2("Mass table", "");
            ret.AddColumn("Name", 94, ColumnType.String, "");
            ret.AddColumn("3-letter symbol", 55, ColumnType.String, "");
            ret.AddColumn("1-letter symbol", 55, ColumnType.String, "");
            ret.AddColumn("Monoisotopic mass", 90, ColumnType.Double, "");
            ret.AddColumn("Composition", 90, ColumnType.String, "");
            ret.AddColumn("Occurence [%]", 75, ColumnType.Double, "");
            ret.AddColumn("Codons", 110, ColumnType.String, "");
            ret.AddColumn("Type", 110, ColumnType.String, "");
            ret.AddColumn("GRAVY value", 55, ColumnType.Double, "");

            foreach (AminoAcid aa in AminoAcids.aminoAcids)
            {
                AddRow(ret, aa);
            }
            return ret;
        }

        private static void AddRow(IDataTable table, AminoAcid aa)
        {
            var row = table.NewRow();
            row["Name"] = aa.Name;
            row["3-letter symbol"] = aa.Abbreviation;
            row["1-letter symbol"] = aa.Letter;
            // Six significant digits, so 1234.56789 shows as 1234.57.
            row["Monoisotopic mass"] = NumUtils.RoundSignificantDigits(aa.MonoIsotopicMass, 6);
            // Occurence is a fraction, shown as a percentage with one significant digit: 0.0734
            // shows as 7.
            row["Occurence [%]"] = NumUtils.RoundSignificantDigits(100 * aa.Occurence, 1);
            row["Codons"] = StringUtils.Concat(",", aa.Codons);
            row["Type"] = aa.Type;
            row["Composition"] = aa.GetEmpiricalFormula(false);
            row["GRAVY value"] = NumUtils.RoundSignificantDigits(aa.Gravy, 1);
            table.AddRow(row);
        }

        /// <summary>
        /// Closing only hides the form, so the same instance and its table can be shown again. A modal
        /// dialog closes, as hiding it would leave its owner disabled under mono; it too can be shown again.
        /// </summary>
        protected override void OnClosing(CancelEventArgs e)
        {
            e.Cancel = !Modal;
            Visible = false;
        }
    }
}
