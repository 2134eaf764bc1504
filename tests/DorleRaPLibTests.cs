/*
 * Opens the client's tool windows and the search engine configuration control in shown forms. The
 * tests fill fields, press buttons and check the text, tables and files that result. Each instance
 * works in its own temporary folder. One test points FileUtils.executablePath at that folder and
 * clears the modification tables, so Dispose puts the saved path back and clears the tables again
 * before deleting the folder. Controls are found by type and predicate through a depth-first walk,
 * and tools reached through the Tools menu are run by FromToolsMenu, which drives the opened
 * window from a timer.
 */
using System;
using System.IO;
using System.Linq;
using System.Runtime.ExceptionServices;
using System.Windows.Forms;
using BaseLibS.Mol;
using BaseLibS.Param;
using BaseLibS.Util;
using DorleRaLib;
using DorleRaLibS.Domains.Peptides.Basic;
using DorleRaPLib;
using DorleRaPLib.AndromedaConf;
using DorleRaPLib.Forms;
using Xunit;

namespace Tests
{
    // The desktop program's client part: its tools and the search engine configuration, under Xvfb.
    public class DorleRaPLibTests : IDisposable
    {
        private readonly string dir = Path.Combine(Path.GetTempPath(), "DorleRaPLibTests_" + Guid.NewGuid().ToString("N"));
        /// <summary>
        /// Saved when the instance is built, before a test changes it, so Dispose can restore it.
        /// </summary>
        private readonly string programFolder = FileUtils.executablePath;

        public DorleRaPLibTests()
        {
            Directory.CreateDirectory(dir);
        }

        public void Dispose()
        {
            FileUtils.executablePath = programFolder;
            // Dropping the modification tables makes the next read load the configuration files
            // again instead of keeping entries added here.
            Tables.ClearModifications();
            Directory.Delete(dir, true);
        }

        /// <summary>
        /// Pre-order, depth-first: the first control of type T that the predicate accepts wins, and
        /// the result is null if none does.
        /// </summary>
        private static T Find<T>(Control parent, Func<T, bool> which) where T : Control
        {
            foreach (Control c in parent.Controls)
            {
                if (c is T t && which(t)) return t;
                T inner = Find(c, which);
                if (inner != null) return inner;
            }
            return null;
        }

        [Fact]
        public void SixFrameTranslationFormTranslatesBothStrands()
        {
            // The header line, the space and the line break are not bases. The expected frames
            // show they are dropped, leaving ATGGCCTGAAA.
            using (var form = new SixFrameTranslationForm { Dna = ">gene\nATGGCC TGA\nAA" })
            {
                form.Show();
                Find<Button>(form, b => b.Text == "Translate").PerformClick();
                // Frame +1 reads ATG GCC TGA as MA* and drops the trailing AA. +2 reads TGG CCT
                // GAA as WPE, and +3 reads GGC CTG AAA as GLK. The reverse complement gives TTT
                // CAG GCC for FQA, TTC AGG CCA for FRP, and TCA GGC CAT for SGH.
                string[] lines = Find<TextBox>(form, b => b.ReadOnly).Lines;
                // ATGGCCTGAAA read forward, and backward as its reverse complement TTTCAGGCCAT.
                Assert.Equal(new[] { ">frame +1", "MA*", ">frame +2", "WPE", ">frame +3", "GLK", ">frame -1", "FQA", ">frame -2", "FRP", ">frame -3", "SGH" }, lines);
            }
        }

        // A tool form's input fields, in their order on the form.
        private static TextBox Field(Control form, int index) => Find<TableLayoutPanel>(form, p => true).Controls.OfType<TextBox>().ElementAt(index);

        [Fact]
        public void DorleRaAtlasFormListsEachProteinWithTheAnalysesThatFoundIt()
        {
            string a = Path.Combine(dir, "a"), b = Path.Combine(dir, "b"), atlas = Path.Combine(dir, "atlas.txt");
            Directory.CreateDirectory(a);
            Directory.CreateDirectory(b);
            // The two files put Protein IDs in different columns, so the column must be found by
            // its header. "P1;P2" is one group naming two proteins, which puts P2 in both
            // analyses.
            File.WriteAllLines(Path.Combine(a, "proteinGroups.txt"), new[] {"Protein IDs\tScore", "P1;P2\t10", "P3\t5"});
            File.WriteAllLines(Path.Combine(b, "proteinGroups.txt"), new[] {"Score\tProtein IDs", "7\tP2"});
            using (var form = new DorleRaAtlasForm())
            {
                form.Show();
                Field(form, 0).Text = a + "\r\n" + b;
                Field(form, 1).Text = atlas;
                Find<Button>(form, x => x.Text == "Build atlas").PerformClick();
                Assert.Equal("3 proteins from 2 analyses written to " + atlas, Find<TextBox>(form, x => x.ReadOnly).Text);
            }
            // P2 was found in a and b, so it counts 2 analyses, with the folders joined by ';' in
            // input order. P1 and P3 appear in a only.
            Assert.Equal(new[] {"Protein ID\tAnalyses\tFolders", "P1\t1\t" + a, "P2\t2\t" + a + ";" + b, "P3\t1\t" + a}, File.ReadAllLines(atlas));
        }

        [Fact]
        public void PositionalIsomersFormListsEveryPlacement()
        {
            using (var form = new PositionalIsomersForm())
            {
                form.Show();
                // Only S, T and Y get (ph) in the expected output, and field 2 asks for two of
                // them. Three sites taken two at a time give the three placements listed. The
                // output is upper case whatever the case of the input letters.
                Field(form, 0).Text = "pepsTyk";
                Field(form, 2).Text = "2";
                Find<Button>(form, x => x.Text == "List").PerformClick();
                Assert.Equal(new[] {"3 positional isomers", "PEPS(ph)T(ph)YK", "PEPS(ph)TY(ph)K", "PEPST(ph)Y(ph)K"}, Find<TextBox>(form, x => x.ReadOnly).Lines);
            }
        }

        [Fact]
        public void UniprotDorleRaAnnotationFormWritesTheEntriesAnnotation()
        {
            string input = Path.Combine(dir, "uniprot.dat"), annotation = Path.Combine(dir, "annotation.txt");
            // Each entry spreads over several lines, ending at "//". The expected row joins both
            // AC lines into one accession list and takes only the RecName and the gene Name. It
            // drops the {ECO:...} evidence tags and joins the two OS lines into "Homo sapiens
            // (Human)".
            File.WriteAllLines(input, new[]
            {
                "ID   ALBU_HUMAN              Reviewed;         12 AA.", "AC   P02768; A6NBZ8;", "AC   Q56G89;",
                "DE   RecName: Full=Albumin {ECO:0000305};", "DE   AltName: Full=Serum albumin;", "GN   Name=ALB {ECO:0000312}; Synonyms=X;",
                "OS   Homo sapiens", "OS   (Human).", "OX   NCBI_TaxID=9606 {ECO:0000312};",
                "SQ   SEQUENCE   12 AA;  1400 MW;  0 CRC64;", "     MKWVTF ISLLFL", "//",
                "ID   CYC_HORSE               Reviewed;          5 AA.", "AC   P00004;", "DE   RecName: Full=Cytochrome c;", "GN   Name=CYCS;",
                "OS   Equus caballus (Horse).", "OX   NCBI_TaxID=9796;", "SQ   SEQUENCE   5 AA;", "     GDVEK", "//"
            });
            using (var form = new UniprotDorleRaAnnotationForm())
            {
                form.Show();
                Field(form, 0).Text = input;
                Field(form, 1).Text = annotation;
                Find<Button>(form, x => x.Text == "Extract").PerformClick();
                Assert.Equal("2 proteins written to " + annotation, Find<TextBox>(form, x => x.ReadOnly).Text);
            }
            Assert.Equal(new[]
            {
                "Accessions\tEntry name\tProtein name\tGene names\tOrganism\tTaxonomy ID\tLength",
                "P02768;A6NBZ8;Q56G89\tALBU_HUMAN\tAlbumin\tALB\tHomo sapiens (Human)\t9606\t12",
                "P00004\tCYC_HORSE\tCytochrome c\tCYCS\tEquus caballus (Horse)\t9796\t5"
            }, File.ReadAllLines(annotation));
        }

        // Opens a tool from the main window's Tools menu as a user does, runs use on its window, closes it, and
        // checks that the main window is usable again.
        private static void FromToolsMenu(string tool, Action<Form> use)
        {
            // Opened with true, so no startup dialog appears before the menu can be used.
            Form main = DorleRaUtil.GetForm(new WorkflowModel(), new ClientModel(), true);
            try
            {
                main.Show();
                Exception error = null;
                var timer = new Timer {Interval = 100};
                // The menu click does not return until the tool window is closed, so the window is
                // used from this tick. An exception from use is kept rather than thrown here, so
                // the window is still closed and the click can return.
                timer.Tick += (s, e) =>
                {
                    // Matching on title and Visible waits until the tool window is actually shown
                    // before using it.
                    Form form = Application.OpenForms.Cast<Form>().FirstOrDefault(f => f.Text == tool && f.Visible);
                    if (form == null) return;
                    timer.Stop();
                    try { use(form); } catch (Exception ex) { error = ex; }
                    form.Close();
                };
                timer.Start();
                var menu = (ToolStripMenuItem) Find<MenuStrip>(main, m => true).Items.Cast<ToolStripItem>().Single(i => i.Text == "Tools");
                // Single throws if the menu has no item of that text or more than one.
                menu.DropDownItems.Cast<ToolStripItem>().Single(i => i.Text == tool).PerformClick();
                timer.Dispose();
                // Rethrowing through ExceptionDispatchInfo keeps the stack trace of the failure
                // inside use.
                if (error != null) ExceptionDispatchInfo.Capture(error).Throw();
                Assert.True(main.Enabled);
            }
            finally
            {
                main.Dispose();
            }
        }

        [Fact]
        public void ElemCompositionFormFindsTheCompositionOfAnIon()
        {
            FromToolsMenu("Elemental composition", form =>
            {
                Assert.Equal(6, Find<BaseLib.Forms.Table.TableView>(form, v => v.Name == "elementsTable").RowCount);
                ToolStrip strip = Find<ToolStrip>(form, s => s.Items.ContainsKey("massBox"));
                // Glucose, C6H12O6, protonated: 180.06339 + 1.00728.
                strip.Items["massBox"].Text = "181.07067";
                Find<ToolStrip>(form, s => s.Items.ContainsKey("massToleranceBox")).Items["massToleranceBox"].Text = "2";
                strip.Items.Cast<ToolStripItem>().Single(i => i.Text == "Calculate").PerformClick();
                var table = Find<BaseLib.Forms.Table.TableView>(form, v => v.Name == "resultsTableView1").TableModel;
                // The closest composition first, its formula in the element table's order.
                Assert.Equal("H12C6O6", table.GetEntry(0, "Formula2"));
                // C6H12O6 has a double bond equivalent of C − H/2 + 1 = 6 − 6 + 1 = 1.
                Assert.Equal(1.0, table.GetEntry(0, "DU"));
            });
        }

        [Fact]
        public void ConfigurationKeepsAnAddedModificationInItsFile()
        {
            // With the executable path at the temporary folder, Save writes
            // conf/modifications.local.xml there. Clearing first drops tables that earlier tests
            // left loaded.
            FileUtils.executablePath = dir;
            Tables.ClearModifications();
            using (var form = new Form())
            {
                var config = new AndromedaConfigControl { Dock = DockStyle.Fill };
                form.Controls.Add(config);
                form.Show();
                config.ShowTable("Modifications");
                int n = (int) config.Table.RowCount;
                config.AddRow();
                ((StringParam) config.Parameters.GetParam("Name")).Value = "Sulfo (Y)";
                config.Parameters.GetParam<string>("Composition").Value = "O(3) S";
                config.Parameters.GetParam<string>("Specificities").Value = "[Y]";
                // Apply and then Save, the order a user takes, puts the edited row into the file
                // that is checked below.
                config.Apply();
                config.Save();
            }
            // Cleared again so ReadModificationList reads what Save wrote to disk rather than the
            // entry held in memory.
            Tables.ClearModifications();
            Modification mod = Tables.ReadModificationList().Single(m => m.Name == "Sulfo (Y)");
            Assert.Equal("modifications.local.xml", mod.Filename);
            // O(3) S is 3 × 15.99491 + 31.97207 = 79.95682, compared to 4 decimal places.
            Assert.Equal(79.95682, mod.DeltaMass, 4);
            Assert.Equal('Y', mod.Sites.Single().Aa);
            Assert.True(File.Exists(Path.Combine(dir, "conf", "modifications.local.xml")));
        }

        [Fact]
        public void AminoAcidsFormListsTheAminoAcids()
        {
            FromToolsMenu("Amino acids", form =>
            {
                var view = Find<BaseLib.Forms.Table.TableView>(form, v => true);
                Assert.Equal(20, view.RowCount);
                // Index 17 is the eighteenth row. Its mass is compared as an exact double, so the
                // table must hold 186.079 rounded to three decimals.
                Assert.Equal("Tryptophan", view.TableModel.GetEntry(17, "Name"));
                Assert.Equal(186.079, view.TableModel.GetEntry(17, "Monoisotopic mass"));
            });
        }
    }
}
