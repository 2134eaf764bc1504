/*
 * Checks that a FASTA file is read into a protein set with reversed decoys added, and that
 * decoy-mode names convert in both directions.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BaseLibS.Mol;
using BaseLibS.Ms.Decoy;
using BaseLibS.Ms.Search;
using MsLib.Data.Peptide;
using MsLib.Data.Protein;
using MsLib.Search;
using Xunit;

namespace Tests
{
    public class MolDomainTests
    {
        private static string TempDir()
        {
            string d = Path.Combine(Path.GetTempPath(), "moltest" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(d);
            return d;
        }

        [Fact]
        public void GetProteinSetReadsFastaAndAddsReversedDecoys()
        {
            string dir = TempDir();
            string fasta = Path.Combine(dir, "db.fasta");
            // The third entry repeats identifier P1. The assertions expect two distinct proteins
            // plus one decoy each, four in all, with P1 keeping the first entry's lines joined as
            // MKPEPTIDERAAK.
            File.WriteAllText(fasta, ">sp|P1|A_HUMAN Alpha OS=Homo sapiens GN=ALPHA\nMKPEPTIDER\nAAK\n>sp|P2|B_HUMAN Beta\nGGGR\n>sp|P1|A_HUMAN again\nWWW\n");
            var info = new FastaFileInfo(fasta, @">.*\|(.*)\|", ">(.*)", "", "", "", "");
            var set = new PeptideListController(dir).GetProteinSet(new[] { info }, new FastaFileInfo[0],
                ProteinUtil.GetDecoyStrategy(DecoyMode.revert, "KR"), false, false);
            Assert.Equal(4, set.Count);
            Assert.Equal("P1", set.GetName(0));
            Assert.Equal("MKPEPTIDERAAK", set.Get("P1").AaSequence);
            Assert.True(set.GetIsDecoy(2));
            // The decoy is the plain reverse of the whole sequence under the name prefixed REV__,
            // and index 2 already holds a decoy.
            Assert.Equal("KAAREDITPEPKM", set.Get("REV__P1").AaSequence);
        }

        [Fact]
        public void DecoyModeStringsRoundTrip()
        {
            // Parsing accepts "Random" with a capital letter, while writing gives lowercase
            // "random".
            Assert.Equal(DecoyMode.randomize, AndromedaParams.StringToDecoyMode("Random"));
            Assert.Equal("random", AndromedaParams.DecoyModeToString(DecoyMode.randomize));
        }
    }
}
