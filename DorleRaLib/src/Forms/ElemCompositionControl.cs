/*
 * Searches for element compositions whose mass falls within a tolerance of a measured value, shown
 * as a WinForms control with an element table on the left and two result tabs on the right. The
 * element table and the toolbar boxes for charge, tolerance, unit, DU range and electron filter
 * are read for every run and passed to ElemCompositionCalc.Calculate. The single-mass tab runs on
 * the UI thread and lists up to MaxResults hits. The mass-list tab loads masses from a
 * tab-separated file, then Calc2 runs on a worker thread, writes the top hit into each row, and
 * marshals Calc2End back to re-enable the buttons. The contained set mirrors the symbols in
 * elemTable, so each element appears only once.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using BaseLib.Forms.Table;
using BaseLib.Query;
using BaseLibS.Mol;
using BaseLibS.Num;
using BaseLibS.Parse;
using BaseLibS.Table;
using BaseLibS.Util;
using DorleRaLib.Properties;
using DorleRaLibS.Masses;
using TabSep = BaseLibS.Parse.TabSep;

namespace DorleRaLib.Forms
{
    public partial class ElemCompositionControl : UserControl
    {
        /// <summary>
        /// Model behind elementsTable, with one row per element and the columns Element, Min, Max
        /// and Mass; GetElemInfo turns it into parallel arrays in row order.
        /// </summary>
        private readonly DataTable2 elemTable;
        /// <summary>
        /// Model for the single-mass tab; Calculate1Button_OnClick clears it and refills it on
        /// every run.
        /// </summary>
        private readonly DataTable2 results1Table;
        /// <summary>
        /// Model for the mass-list tab. Mass and Annotation come from the loaded file, and the
        /// other columns are written by Calc2.
        /// </summary>
        private readonly DataTable2 results2Table;
        /// <summary>
        /// Worker started by Calculate2Button_OnClick, kept so that Cancel2Button_OnClick can reach
        /// it.
        /// </summary>
        private Thread calc2Thread;

        public ElemCompositionControl()
        {
            InitializeComponent();
            cancel1Button.ToolTipText = Loc.Cancel;
            cancel2Button.ToolTipText = Loc.Cancel;

            // Index 1 is "ppm" in the unit list, so tolerances default to ppm; index 2 of the
            // electron list is "Even electron ions".
            unitBox.SelectedIndex = 1;
            nitrogenRuleBox.SelectedIndex = 2;

            elemTable = CreateElementsTableModel();
            elementsTable.TableModel = elemTable;
            results1Table = CreateResults1TableModel();
            resultsTableView1.TableModel = results1Table;
            results2Table = CreateResults2TableModel();
            resultsTableView2.TableModel = results2Table;

            // Both table models are assigned before the handlers are attached and the default
            // elements are added, because AddElement writes straight into elemTable.
            setMinButton.Click += SetMinButton_OnClick;
            setMaxButton.Click += SetMaxButton_OnClick;
            addButton.Click += AddButton_OnClick;
            removeButton.Click += RemoveButton_OnClick;
            calculate1Button.Click += Calculate1Button_OnClick;
            calculate2Button.Click += Calculate2Button_OnClick;
            cancel1Button.Click += Cancel1Button_OnClick;
            cancel2Button.Click += Cancel2Button_OnClick;
            deleteButton.Click += DeleteButton_OnClick;
            loadMassesButton.Click += LoadMassesButton_OnClick;
            annotateButton.Click += AnnotateButtonOnClick;
            clearAnnotationButton.Click += ClearAnnotationButtonOnClick;

            // Seeds the element table with H, C, N, O, P and S, each with Min 0 and its default
            // maximum count.
            AddElement(ChemElements.ElementDictionary["H"]);
            AddElement(ChemElements.ElementDictionary["C"]);
            AddElement(ChemElements.ElementDictionary["N"]);
            AddElement(ChemElements.ElementDictionary["O"]);
            AddElement(ChemElements.ElementDictionary["P"]);
            AddElement(ChemElements.ElementDictionary["S"]);
        }

        /// <summary>
        /// Empties the Annotation cell of every selected mass-list row; the other columns are left
        /// as they are.
        /// </summary>
        private void ClearAnnotationButtonOnClick(object sender, EventArgs eventArgs)
        {
            int[] sel = this.resultsTableView2.GetSelectedRows();
            if (sel.Length == 0)
            {
                MessageBox.Show(Loc.PleaseSelectSomeRows);
            }
            else
            {
                foreach (int i in sel)
                {
                    DataRow2 row = results2Table.GetRow(i);
                    row["Annotation"] = "";
                }
                this.resultsTableView2.Invalidate(true);
            }
        }

        /// <summary>
        /// Writes the plain-digit formula, followed by " // " and the ppm deviation if there is
        /// one, into the Annotation cell of each selected row. For example, Formula2 "C6H12O6" with
        /// dm 0.5 gives "C6H12O6 // 0.5". A row with no result yet gets an empty string, and a row
        /// where no formula was found gets "-".
        /// </summary>
        private void AnnotateButtonOnClick(object sender, EventArgs eventArgs)
        {
            int[] sel = this.resultsTableView2.GetSelectedRows();
            if (sel.Length == 0)
            {
                MessageBox.Show(Loc.PleaseSelectSomeRows);
            }
            else
            {
                foreach (int i in sel)
                {
                    DataRow2 row = results2Table.GetRow(i);
                    string formula = row["Formula2"]?.ToString() ?? "";
                    object dm = row["dm [ppm]"];
                    string ppm = "";
                    if (dm != null)
                    {
                        ppm = dm.ToString();
                    }
                    if (!string.IsNullOrEmpty(ppm))
                    {
                        formula += " // " + ppm;
                    }

                    row["Annotation"] = formula;
                }
                this.resultsTableView2.Invalidate(true);
            }
        }

        /// <summary>
        /// Column widths are in pixels. Min and Max are Int and Mass is Double, which the casts in
        /// GetElemInfo and the Set buttons rely on.
        /// </summary>
        private static DataTable2 CreateElementsTableModel()
        {
            DataTable2 table = new DataTable2("elements");
            table.AddColumn("Element", 57, ColumnType.String);
            table.AddColumn("Min", 36, ColumnType.Int);
            table.AddColumn("Max", 36, ColumnType.Int);
            table.AddColumn("Mass", 120, ColumnType.Double);
            return table;
        }

        private static DataTable2 CreateResults1TableModel()
        {
            DataTable2 table = new DataTable2("results1");
            table.AddColumn("Formula", 90, ColumnType.String);
            table.AddColumn("dm [mDa]", 80, ColumnType.Double);
            table.AddColumn("dm [ppm]", 80, ColumnType.Double);
            table.AddColumn("DU", 60, ColumnType.Double);
            table.AddColumn("Formula2", 90, ColumnType.String);
            return table;
        }

        /// <summary>
        /// Same result columns as results1, plus the input Mass, the search time per row and a
        /// free-text Annotation.
        /// </summary>
        private static DataTable2 CreateResults2TableModel()
        {
            DataTable2 table = new DataTable2("results2");
            table.AddColumn("Mass", 80, ColumnType.Double);
            table.AddColumn("Formula", 90, ColumnType.String);
            table.AddColumn("dm [mDa]", 80, ColumnType.Double);
            table.AddColumn("dm [ppm]", 80, ColumnType.Double);
            table.AddColumn("DU", 60, ColumnType.Double);
            table.AddColumn("Formula2", 90, ColumnType.String);
            table.AddColumn("Time [sec]", 60, ColumnType.Double);
            table.AddColumn("Annotation", 90, ColumnType.String);
            return table;
        }

        /// <summary>
        /// Symbols currently in elemTable. AddElement and RemoveButton_OnClick keep it in step with
        /// the table so that duplicates are refused.
        /// </summary>
        private readonly HashSet<string> contained = new HashSet<string>();

        /// <summary>
        /// Opens the periodic table just below the element toolbar. Each element it reports through
        /// Act is added unless the sender is a Button, in which case the callback does nothing.
        /// </summary>
        private void AddButton_OnClick(object sender, EventArgs e)
        {
            Point loc = toolStrip4.PointToScreen(new Point(0, 0));
            PeriodicTableForm pf = new PeriodicTableForm
            {
                Top = loc.Y,
                Left = loc.X - 7,
                Act = delegate(ChemElement element, object send)
                {
                    if (send is Button)
                    {
                        return;
                    }
                    else
                    {
                        AddElement(element);
                    }
                }
            };
            pf.ShowDialog();
        }

        /// <summary>
        /// A symbol already in contained is ignored, so picking the same element twice still leaves
        /// one row. A new row starts at Min 0 with Max set to the element's MaxNumDefault and Mass
        /// set to its monoisotopic mass.
        /// </summary>
        private void AddElement(ChemElement element)
        {
            if (contained.Contains(element.Symbol))
            {
                return;
            }
            DataRow2 row = elemTable.NewRow();
            row["Element"] = element.Symbol;
            row["Min"] = 0;
            row["Max"] = element.MaxNumDefault;
            row["Mass"] = element.MonoIsotopicMass;
            elemTable.AddRow(row);
            contained.Add(element.Symbol);
            this.elementsTable.Invalidate(true);
        }

        /// <summary>
        /// Symbols are removed from contained before the rows are removed, because their indices
        /// are only valid until RemoveRows runs.
        /// </summary>
        private void RemoveButton_OnClick(object sender, EventArgs e)
        {
            int[] sel = this.elementsTable.GetSelectedRows();
            if (sel.Length == 0)
            {
                MessageBox.Show(Loc.PleaseSelectSomeRows);
                return;
            }
            foreach (int i in sel)
            {
                DataRow2 row = elemTable.GetRow(i);
                contained.Remove((string)row["Element"]);
            }
            elemTable.RemoveRows(sel);
            this.elementsTable.Invalidate(true);
        }

        /// <summary>
        /// The dialog starts at the first selected row's Min and takes values from 0 to 1000000.
        /// Every selected row gets the new Min, and Max is raised where needed to keep Min &lt;=
        /// Max: with Min 5 and Max 3, Max becomes 5.
        /// </summary>
        private void SetMinButton_OnClick(object sender, EventArgs e)
        {
            int[] sel = this.elementsTable.GetSelectedRows();
            if (sel.Length == 0)
            {
                MessageBox.Show(Loc.PleaseSelectSomeRows);
                return;
            }
            int min = (int)elemTable.GetRow(sel[0])["Min"];
            Point loc = toolStrip4.PointToScreen(new Point(0, 0));
            IntQueryForm inq = new IntQueryForm(min, 0, 1000000)
            {
                Top = loc.Y,
                Left = loc.X + 20
            };
            if (inq.ShowDialog() == DialogResult.Cancel)
            {
                return;
            }
            foreach (int i in sel)
            {
                DataRow2 row = elemTable.GetRow(i);
                row["Min"] = inq.Value;
                row["Max"] = Math.Max((int)row["Max"], inq.Value);
            }
            this.elementsTable.Invalidate(true);
        }

        /// <summary>
        /// Mirror of SetMinButton_OnClick. Every selected row gets the new Max, and Min is lowered
        /// where needed: with Min 4 and Max 2, Min becomes 2.
        /// </summary>
        private void SetMaxButton_OnClick(object sender, EventArgs e)
        {
            int[] sel = this.elementsTable.GetSelectedRows();
            if (sel.Length == 0)
            {
                MessageBox.Show(Loc.PleaseSelectSomeRows);
                return;
            }
            int max = (int)elemTable.GetRow(sel[0])["Max"];
            Point loc = toolStrip4.PointToScreen(new Point(0, 0));
            IntQueryForm inq = new IntQueryForm(max, 0, 1000000)
            {
                Top = loc.Y,
                Left = loc.X + 20
            };
            if (inq.ShowDialog() == DialogResult.Cancel)
            {
                return;
            }
            foreach (int i in sel)
            {
                DataRow2 row = elemTable.GetRow(i);
                row["Max"] = inq.Value;
                row["Min"] = Math.Min((int)row["Min"], inq.Value);
            }
            this.elementsTable.Invalidate(true);
        }

        /// <summary>
        /// Reads the charge from the toolbar. Unparsable text is replaced by "1" in the box and 1
        /// is returned. Zero is accepted, and the calculation then skips the m/z conversion.
        /// </summary>
        private int Charge
        {
            get
            {
                int charge;
                if (!Parser.TryInt(this.chargeBox.Text, out charge))
                {
                    charge = 1;
                    this.chargeBox.Text = "1";
                }
                return charge;
            }
        }

        /// <summary>
        /// Target value from the single-mass box; unparsable text resets the box to "0".
        /// </summary>
        private double Mass
        {
            get
            {
                double mass;
                if (!Parser.TryDouble(this.massBox.Text, out mass))
                {
                    mass = 0;
                    this.massBox.Text = "0";
                }
                return mass;
            }
        }

        /// <summary>
        /// Cap on hits for the single-mass search only, since Calc2 always asks for 2. Unparsable
        /// text resets it to 20.
        /// </summary>
        private int MaxResults
        {
            get
            {
                int value;
                if (!Parser.TryInt(this.maxResultsBox.Text, out value))
                {
                    value = 20;
                    this.maxResultsBox.Text = "20";
                }
                return value;
            }
        }

        /// <summary>
        /// Depends on the order of the designer's items, where index 0 is mDa and index 1 is ppm.
        /// </summary>
        private bool IsPpm => this.unitBox.SelectedIndex == 1;

        /// <summary>
        /// Tolerance in the selected unit. When the text does not parse, the box is reset and a
        /// fallback tolerance is returned.
        /// </summary>
        private double MassTol
        {
            get
            {
                double tol;
                if (!Parser.TryDouble(this.massToleranceBox.Text, out tol))
                {
                    tol = 2;
                    this.massToleranceBox.Text = "1";
                }
                return tol;
            }
        }

        /// <summary>
        /// Turns the tolerance into a half-width in Da. In ppm it scales with the mass: 1 ppm at
        /// 500 gives 0.0005. In mDa it is fixed: 1 mDa gives 0.001.
        /// </summary>
        private static double GetDeltaMass(double mass, double massTol, bool isPpm)
        {
            double deltaMass;
            if (isPpm)
            {
                deltaMass = massTol * mass / 1e6;
            }
            else
            {
                deltaMass = massTol / 1000;
            }
            return deltaMass;
        }

        /// <summary>
        /// Maps the combo index to the filter in the same order as the designer list. Any other
        /// index, such as -1 when nothing is selected, throws.
        /// </summary>
        private PairedElectronFilter ElectronFilter
        {
            get
            {
                switch (this.nitrogenRuleBox.SelectedIndex)
                {
                    case 0:
                        return PairedElectronFilter.None;
                    case 1:
                        return PairedElectronFilter.Odd;
                    case 2:
                        return PairedElectronFilter.Even;
                    default:
                        throw new Exception("Never get here.");
                }
            }
        }

        /// <summary>
        /// DU limits are passed doubled and rounded to integers so that half values survive. A text
        /// of 2.5 becomes 5 and -1 becomes -2, and the DU column halves the values back.
        /// </summary>
        private int Du2Min
        {
            get
            {
                double min;
                if (!Parser.TryDouble(this.minDuBox.Text, out min))
                {
                    min = -1;
                    this.minDuBox.Text = "-1";
                }
                return (int)Math.Round(2 * min);
            }
        }

        private int Du2Max
        {
            get
            {
                double max;
                if (!Parser.TryDouble(this.maxDuBox.Text, out max))
                {
                    max = 100;
                    this.maxDuBox.Text = "100";
                }
                return (int)Math.Round(2 * max);
            }
        }

        /// <summary>
        /// Runs the single-mass search synchronously on the UI thread. Cancel1Button_OnClick has no
        /// body, so this search cannot be cancelled.
        /// </summary>
        private void Calculate1Button_OnClick(object sender, EventArgs e)
        {
            double[] elemMasses;
            string[] symbols;
            int[] minElem;
            int[] maxElem;
            bool[] oddValence;
            int[] valence;
            GetElemInfo(out elemMasses, out symbols, out minElem, out maxElem, out oddValence, out valence);

            int charge = Charge;
            double mass = Mass;
            // The tolerance window is built on the entered value before any charge conversion, so
            // a ppm tolerance is relative to the m/z as typed.
            double deltaMass = GetDeltaMass(mass, MassTol, IsPpm);
            double lowest = mass - deltaMass;
            double highest = mass + deltaMass;
            // Converts m/z to neutral mass. For a charge of 2 and 500.5, the result is 1001 minus
            // two proton masses. A negative charge adds proton masses instead. Both bounds are
            // converted the same way.
            if (charge != 0)
            {
                mass = mass * Math.Abs(charge) - Molecule.massProton * charge;
                lowest = lowest * Math.Abs(charge) - Molecule.massProton * charge;
                highest = highest * Math.Abs(charge) - Molecule.massProton * charge;
            }

            int[][] results = ElemCompositionCalc.Calculate(elemMasses, minElem, maxElem, oddValence, this.ElectronFilter, valence, mass, lowest, highest, charge,
                this.MaxResults, Du2Min, Du2Max, out double[] deviations, out int[] dus, out int[] usedIndex);

            // Calculate reports which element columns it used, and the symbols are reduced to
            // those so that they line up with the counts in each result.
            symbols = ArrayUtils.SubArray(symbols, usedIndex);

            results1Table.Clear();
            for (int r = 0; r < results.Length; r++)
            {
                DataRow2 row = results1Table.NewRow();
                row["Formula"] = CreateFormula(symbols, results[r]);
                row["Formula2"] = CreateFormula(symbols, results[r], false);
                // Deviations come back in Da. The ppm column divides by the neutral mass: 0.0005
                // Da at 500 gives 0.5 mDa and 1 ppm.
                row["dm [mDa]"] = (float)(deviations[r] * 1000);
                row["dm [ppm]"] = (float)(deviations[r] / mass * 1e6);
                row["DU"] = dus[r] * 0.5;
                results1Table.AddRow(row);
            }
            this.resultsTableView1.Invalidate(true);
        }


        /// <summary>
        /// Marshals the progress value onto the UI thread with Invoke, so the worker can call it.
        /// Any exception from the call is dropped, so a progress update never stops the caller.
        /// </summary>
        private void SetProgress(int value)
        {
            try
            {
                this.Invoke(new Action(() => this.progressBar1.Value = value));
            }
            catch (Exception)
            {
                //ignore
            }
        }

        /// <summary>
        /// Builds parallel arrays in which index i belongs to row i of elemTable. Odd valence and
        /// valence are not stored in the table; they are looked up in
        /// ChemElements.ElementDictionary by symbol.
        /// </summary>
        private void GetElemInfo(out double[] elemMasses, out string[] symbols, out int[] minElem, out int[] maxElem, out bool[] oddValence, out int[] valence)
        {
            int n = (int)elemTable.RowCount;
            elemMasses = new double[n];
            symbols = new string[n];
            minElem = new int[n];
            maxElem = new int[n];
            oddValence = new bool[n];
            valence = new int[n];
            for (int i = 0; i < n; i++)
            {
                DataRow2 row = elemTable.GetRow(i);
                elemMasses[i] = (double)row["Mass"];
                minElem[i] = (int)row["Min"];
                maxElem[i] = (int)row["Max"];
                symbols[i] = (string)row["Element"];
                ChemElement elem = ChemElements.ElementDictionary[symbols[i]];
                oddValence[i] = elem.OddValence;
                valence[i] = elem.Valence;
            }
        }

        /// <summary>
        /// Writes elements in the given order and skips zero counts; a count of 1 gets no number.
        /// With symbols H, C, O and counts 4, 1, 1 the plain form is "H4CO". The default form takes
        /// its digits from ToSubscript.
        /// </summary>
        private static string CreateFormula(string[] symbols, int[] counts, bool subscript = true)
        {
            StringBuilder builder = new StringBuilder();
            for (int e = 0; e < symbols.Length; e++)
            {
                if (counts[e] != 0)
                {
                    builder.Append(symbols[e]);
                    if (counts[e] != 1)
                    {
                        if (subscript)
                        {
                            builder.Append(counts[e].ToSubscript());
                        }
                        else
                        {
                            builder.Append(counts[e]);
                        }
                    }
                }
            }
            return builder.ToString();
        }

        /// <summary>
        /// Reads every setting on the UI thread and passes copies to the worker, so Calc2 never
        /// reads controls. It also clears old results while keeping each row's Mass and Annotation.
        /// </summary>
        private void Calculate2Button_OnClick(object sender, EventArgs e)
        {
            double[] elemMasses;
            string[] symbols;
            int[] minElem;
            int[] maxElem;
            bool[] oddValence;
            int[] valence;
            GetElemInfo(out elemMasses, out symbols, out minElem, out maxElem, out oddValence, out valence);

            int charge = Charge;
            PairedElectronFilter electronFilter = this.ElectronFilter;
            int du2Min = this.Du2Min;
            int du2Max = this.Du2Max;
            double massTol = this.MassTol;
            bool isPpm = this.IsPpm;

            int n = (int)results2Table.RowCount;
            for (int r = 0; r < n; r++)
            {
                DataRow2 row = results2Table.GetRow(r);
                row["Formula"] = null;
                row["Formula2"] = null;
                row["dm [mDa]"] = null;
                row["dm [ppm]"] = null;
                row["DU"] = null;
                row["Time [sec]"] = null;
                // The progress value here runs from 0 up to just under 100, one step per cleared
                // row.
                SetProgress(r * 100 / (int)results2Table.RowCount);
                resultsTableView2.Invalidate(true);
            }
            // Calculate, Load and Delete are disabled while the worker runs, so a second run, a
            // reload or a deletion cannot change the rows it is walking. Calc2End or Cancel
            // re-enables them.
            cancel2Button.Enabled = true;
            calculate2Button.Enabled = false;
            loadMassesButton.Enabled = false;
            deleteButton.Enabled = false;

            // The lambda captures the locals read above, and the arrays are not reused by the UI
            // thread after this point.
            this.calc2Thread = new Thread(() => Calc2(n, charge, electronFilter, du2Min, du2Max, massTol, isPpm, elemMasses, symbols, minElem, maxElem, oddValence, valence));
            this.calc2Thread.Start();
        }

        /// <summary>
        /// Runs on the UI thread by way of Invoke from Calc2. It restores the buttons, resets the
        /// progress bar and repaints the results.
        /// </summary>
        private void Calc2End()
        {
            deleteButton.Enabled = true;
            cancel2Button.Enabled = false;
            calculate2Button.Enabled = true;
            loadMassesButton.Enabled = true;
            SetProgress(0);
            resultsTableView2.Invalidate(true);
        }

        /// <summary>
        /// Worker body. For each of the first n rows it converts the mass in the same way as the
        /// single-mass search, times the call, and asks for at most 2 hits, of which only the first
        /// is shown.
        /// </summary>
        private void Calc2(int n, int charge, PairedElectronFilter electronFilter, int du2Min, int du2Max, double massTol, bool isPpm, double[] elemMasses, string[] symbols, int[] minElem, int[] maxElem,
            bool[] oddValence, int[] valence)
        {
            for (int r = 0; r < n; r++)
            {
                DataRow2 row = results2Table.GetRow(r);
                double mass = (double)row["Mass"];
                double deltaMass = GetDeltaMass(mass, massTol, isPpm);
                double lowest = mass - deltaMass;
                double highest = mass + deltaMass;
                if (charge != 0)
                {
                    mass = mass * Math.Abs(charge) - Molecule.massProton * charge;
                    lowest = lowest * Math.Abs(charge) - Molecule.massProton * charge;
                    highest = highest * Math.Abs(charge) - Molecule.massProton * charge;
                }
                DateTime st = DateTime.Now;
                int[][] results = ElemCompositionCalc.Calculate(elemMasses, minElem, maxElem, oddValence, electronFilter, valence, mass, lowest, highest, charge,
                    2, du2Min, du2Max, out double[] deviations, out int[] dus, out int[] usedIndex);
                // The symbol subset is taken from the first row's usedIndex, and later rows reuse
                // that reduced array.
                if (r == 0)
                {
                    symbols = ArrayUtils.SubArray(symbols, usedIndex);
                }
                TimeSpan span = DateTime.Now - st;
                // When nothing fits the window, both formula columns get "-" and the deviation and
                // DU cells stay empty, but the time is still recorded.
                if (results.Length != 0)
                {
                    row["Formula"] = CreateFormula(symbols, results[0]);
                    row["Formula2"] = CreateFormula(symbols, results[0], false);
                    row["dm [mDa]"] = (float)(deviations[0] * 1000);
                    row["dm [ppm]"] = (float)(deviations[0] / mass * 1e6);
                    row["DU"] = dus[0] * 0.5;
                }
                else
                {
                    row["Formula"] = "-";
                    row["Formula2"] = "-";
                }
                row["Time [sec]"] = span.TotalSeconds;
                // Progress is r*100/RowCount, so with 4 rows it reports 0, 25, 50 and 75; Calc2End
                // then resets it to 0.
                SetProgress(r * 100 / (int)results2Table.RowCount);
            }
            // Buttons must be changed on the UI thread, so the end step is invoked rather than
            // called directly.
            this.Invoke(new Action(Calc2End));
        }

        /// <summary>
        /// Removes the selected mass-list rows. The button is disabled while Calc2 runs.
        /// </summary>
        private void DeleteButton_OnClick(object sender, EventArgs e)
        {
            int[] sel = this.resultsTableView2.GetSelectedRows();
            if (sel.Length == 0)
            {
                MessageBox.Show(Loc.PleaseSelectSomeRows);
                return;
            }
            this.results2Table.RemoveRows(sel);
            this.resultsTableView2.Invalidate(true);
        }

        private void LoadMassesButton_OnClick(object sender, EventArgs e)
        {
            OpenFileDialog dlg = new OpenFileDialog
            {
                Multiselect = false,
                Filter = "Tab-delimited Text (*.txt)|*.txt"
            };
            // Any exception thrown while reading the file is shown in a message box, and the
            // control stays usable.
            if (dlg.ShowDialog() != DialogResult.OK)
            {
                return;
            }
            try
            {
                LoadMassFile(dlg.FileName);
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message);
            }
        }

        /// <summary>
        /// Clears the list first, so a file with no usable mass column leaves it empty.
        /// Annotations, when present, are matched to masses by row position.
        /// </summary>
        private void LoadMassFile(string filePath)
        {
            results2Table.Clear();
            string massColName = GetMassColName(filePath);
            if (massColName == null)
            {
                //ignore
                return;
            }
            string annotationName = GetAnnotationName(filePath);
            double[] masses = TabSep.GetDoubleColumn(massColName, filePath);
            string[] annotations = null;
            if (annotationName != null)
            {
                annotations = TabSep.GetColumn(annotationName, filePath);
            }
            for (int r = 0; r < masses.Length; r++)
            {
                DataRow2 row = results2Table.NewRow();
                row["Mass"] = masses[r];
                if (annotations != null)
                {
                    row["Annotation"] = annotations[r];
                }
                results2Table.AddRow(row);
            }
            this.resultsTableView2.Invalidate(true);
        }

        /// <summary>
        /// Looks for a tab-separated column named "m/z", ignoring case, and then for "mass". It
        /// returns the header as spelled in the file, or null when neither exists.
        /// </summary>
        private static string GetMassColName(string filePath)
        {
            if (TabSep.HasColumnCaseInsensitive("m/z", filePath, '\t', out string massColName))
            {
                return massColName;
            }
            if (TabSep.HasColumnCaseInsensitive("mass", filePath, '\t', out string massColName2))
            {
                return massColName2;
            }
            return null;
        }

        private static string GetAnnotationName(string filePath)
        {
            if (TabSep.HasColumnCaseInsensitive("annotation", filePath, '\t', out string col))
            {
                return col;
            }
            return null;
        }

        private void Cancel1Button_OnClick(object sender, EventArgs e) { }

        /// <summary>
        /// Stops the worker and restores the button states that Calc2End would otherwise have
        /// restored.
        /// </summary>
        private void Cancel2Button_OnClick(object sender, EventArgs e)
        {
            this.calc2Thread?.Abort();
            deleteButton.Enabled = true;
            cancel2Button.Enabled = false;
            calculate2Button.Enabled = true;
            loadMassesButton.Enabled = true;
        }
    }
}
