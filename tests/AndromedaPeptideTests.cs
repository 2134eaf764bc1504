/*
 * Tests the parts of AndromedaPeptide that the run filters and the tables use. Each test builds a
 * hit with Hit, or directly for a linked pair, and checks one thing. The checks are its elemental
 * composition, its fit to label counts, its label state, where its modifications sit, and the
 * lower match count of a pair, which must survive a write and read through a binary stream.
 */
using System.IO;
using BaseLibS.Mol;
using MsLib.Search;
using Xunit;

namespace Tests
{
    // The members of a search hit that the run filters and the tables call.
    public class AndromedaPeptideTests
    {
        /// <summary>
        /// Gives the index that Tables holds for the named modification, which is what
        /// PeptideModificationState positions store.
        /// </summary>
        private static ushort Mod(string name) => Tables.Modifications[name].Index;

        /// <summary>
        /// With null mods the peptide has an empty modification state of the sequence's length. The
        /// mass passed is the unmodified one, and the null in the second-peptide slot gives a
        /// single peptide, unlike the pair built further down.
        /// </summary>
        private static AndromedaPeptide Hit(string sequence, PeptideModificationState mods)
        {
            var p = new AndromedaMonoPeptide(sequence, mods ?? new PeptideModificationState(sequence.Length));
            return new AndromedaPeptide(p, AminoAcids.CalcMonoisotopicMass(sequence), 2, 0, 0.01, 80, null, null);
        }

        [Fact]
        public void CompositionHoldsTheResiduesThePlacedAndTheFixedModifications()
        {
            var mods = new PeptideModificationState(8);
            mods.SetModificationAt(1, Mod("Oxidation (M)"));
            AndromedaPeptide hit = Hit("AMCDEFCK", mods);

            // The fixed carbamidomethyl is passed separately and lands on both C residues, at
            // positions 2 and 6.
            Molecule composition = hit.CalcComposition(new[] { Tables.Modifications["Carbamidomethyl (C)"] });

            // The expected mass is the residues, plus one oxidation on M, plus two carbamidomethyl
            // groups. It is compared to 6 decimal places.
            double expected = AminoAcids.CalcMonoisotopicMass("AMCDEFCK") + Tables.Modifications["Oxidation (M)"].DeltaMass +
                2 * Tables.Modifications["Carbamidomethyl (C)"].DeltaMass;
            Assert.Equal(expected, composition.MonoIsotopicMass, 6);
        }

        [Fact]
        public void LabelCountsMustEqualTheMultipletsUnlessUnknown()
        {
            AndromedaPeptide hit = Hit("KAGRKLR", null);
            char[] aas = { 'K', 'R' };

            // KAGRKLR holds two K and two R, so {2, 2} fits and {1, 2} fails on K.
            Assert.True(hit.FitsAaCounts(aas, new[] { 2, 2 }, new char[0]));
            Assert.False(hit.FitsAaCounts(aas, new[] { 1, 2 }, new char[0]));
            // A residue targeted by more than one label is not compared.
            Assert.True(hit.FitsAaCounts(aas, new[] { 1, 2 }, new[] { 'K' }));
            // All zeros: a feature without a partner, whose counts are unknown.
            Assert.True(hit.FitsAaCounts(aas, new[] { 0, 0 }, new char[0]));
        }

        [Fact]
        public void LabelStateIsTheOneWhoseLabelsSitOnTheLabelledResidues()
        {
            // State 0 carries no labels and state 1 carries Lys8 and Arg10.
            string[][] labels = { new string[0], new[] { "Lys8", "Arg10" } };
            char[] aas = { 'K', 'R' };
            var heavy = new PeptideModificationState(5);
            // Position 4 is the C-terminal K of AGLEK, so the Lys8 label puts the hit in state 1.
            heavy.SetModificationAt(4, Mod("Lys8"));

            Assert.Equal(1, Hit("AGLEK", heavy).CalcLabelIndex(aas, 2, labels));
            Assert.Equal(0, Hit("AGLEK", null).CalcLabelIndex(aas, 2, labels));
            // Nothing to tell the states apart.
            Assert.Equal(-1, Hit("AGLEM", null).CalcLabelIndex(aas, 2, labels));
        }

        [Fact]
        public void ModificationsMustSitWhereTheyMayAndTheMatchCountIsStored()
        {
            var onAllowedResidue = new PeptideModificationState(4);
            onAllowedResidue.SetModificationAt(1, Mod("Oxidation (M)"));
            var onOtherResidue = new PeptideModificationState(4);
            onOtherResidue.SetModificationAt(2, Mod("Oxidation (M)"));
            var pyroGluInside = new PeptideModificationState(4);
            pyroGluInside.SetModificationAt(2, Mod("Gln->pyro-Glu"));
            Assert.True(Hit("AMQK", onAllowedResidue).ValidModifications());
            // Position 2 of AMQK is Q, where oxidation of M is not allowed.
            Assert.False(Hit("AMQK", onOtherResidue).ValidModifications());
            // Pyro-Glu sits on Q here but not at the N-terminus.
            Assert.False(Hit("AMQK", pyroGluInside).ValidModifications());

            var p1 = new AndromedaMonoPeptide("AGLEK", null) { Nmatches = 7 };
            var p2 = new AndromedaMonoPeptide("VVDKR", null) { Nmatches = 4 };
            var pair = new AndromedaPeptide(p1, 1200, 3, 0, 0.01, 90, p2, null);
            // MinCountCross is the lower of the two peptides' match counts: min(7, 4) = 4.
            Assert.Equal(4, pair.MinCountCross);
            var stream = new MemoryStream();
            pair.Write(new BinaryWriter(stream));
            stream.Position = 0;
            Assert.Equal(4, new AndromedaPeptide(new BinaryReader(stream)).MinCountCross);
        }
    }
}
