using System;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using BaseLibS.Mol;
using BaseLibS.Param;
using BaseLibS.Util;
using DorleRaPLib.AndromedaConf;
using DorleRaPLib.Forms;
using Xunit;

namespace Tests
{
    // The desktop program's client part: its tools and the search engine configuration, under Xvfb.
    public class DorleRaPLibTests : IDisposable
    {
        private readonly string dir = Path.Combine(Path.GetTempPath(), "DorleRaPLibTests_" + Guid.NewGuid().ToString("N"));
        private readonly string programFolder = FileUtils.executablePath;

        public DorleRaPLibTests()
        {
            Directory.CreateDirectory(dir);
        }

        public void Dispose()
        {
            FileUtils.executablePath = programFolder;
            Tables.ClearModifications();
            Directory.Delete(dir, true);
        }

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
            using (var form = new SixFrameTranslationForm { Dna = ">gene\nATGGCC TGA\nAA" })
            {
                form.Show();
                Find<Button>(form, b => b.Text == "Translate").PerformClick();
                string[] lines = Find<TextBox>(form, b => b.ReadOnly).Lines;
                // ATGGCCTGAAA read forward, and backward as its reverse complement TTTCAGGCCAT.
                Assert.Equal(new[] { ">frame +1", "MA*", ">frame +2", "WPE", ">frame +3", "GLK", ">frame -1", "FQA", ">frame -2", "FRP", ">frame -3", "SGH" }, lines);
            }
        }

        [Fact]
        public void ConfigurationKeepsAnAddedModificationInItsFile()
        {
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
                config.Apply();
                config.Save();
            }
            Tables.ClearModifications();
            Modification mod = Tables.ReadModificationList().Single(m => m.Name == "Sulfo (Y)");
            Assert.Equal("modifications.local.xml", mod.Filename);
            Assert.Equal(79.95682, mod.DeltaMass, 4);
            Assert.Equal('Y', mod.Sites.Single().Aa);
            Assert.True(File.Exists(Path.Combine(dir, "conf", "modifications.local.xml")));
        }

        [Fact]
        public void AminoAcidsFormListsTheAminoAcids()
        {
            using (var form = new AminoAcidsForm())
            {
                form.Show();
                Application.DoEvents();
                var view = Find<BaseLib.Forms.Table.TableView>(form, v => true);
                Assert.Equal(20, view.RowCount);
                Assert.Equal("Tryptophan", view.TableModel.GetEntry(17, "Name"));
                Assert.Equal(186.079, view.TableModel.GetEntry(17, "Monoisotopic mass"));
            }
        }
    }
}
