using System;
using System.Collections.Generic;
using System.Linq;
using BaseLibS.Mol;
using DorleRaLibS.Domains.Metabolites.Features;

namespace DorleRaLibS.Domains.Metabolites.Data
{
    /// <summary>
    /// The molecule library that features are annotated with, read once from the library that
    /// ships with the program.
    /// </summary>
    public static class SmallMolecules
    {
        private static readonly Lazy<SmallMoleculeCluster[]> library = new Lazy<SmallMoleculeCluster[]>(() =>
            MoleculeListParser.Parse(false, false).Values.SelectMany(l => l).ToArray());

        public static SmallMoleculeCluster[] Library => library.Value;

        /// <summary>
        /// The m/z of every library molecule at every charge of one ion mode, ascending, with the
        /// molecule and charge of each. Without includeLabeled only the base molecules are given,
        /// not their isotope-labelled forms.
        /// </summary>
        public static double[] GetData(bool positiveMode, out SmallMolecule[] molecules, out byte[] charges, bool includeLabeled)
        {
            List<double> mzs = new List<double>();
            List<SmallMolecule> mols = new List<SmallMolecule>();
            List<byte> chs = new List<byte>();
            foreach (SmallMoleculeCluster cluster in Library)
            {
                foreach (SmallMolecule molecule in cluster.SmallMolecules)
                {
                    if (!includeLabeled && molecule.IsIsotopicLabel)
                    {
                        continue;
                    }
                    double mass = molecule.GetNeutralMass();
                    foreach (int charge in positiveMode ? cluster.PositiveCharges : cluster.NegativeCharges)
                    {
                        mzs.Add(mass / charge + (positiveMode ? Molecule.massProton : -Molecule.massProton));
                        mols.Add(molecule);
                        chs.Add((byte)charge);
                    }
                }
            }
            double[] mz = mzs.ToArray();
            int[] order = Enumerable.Range(0, mz.Length).OrderBy(i => mz[i]).ToArray();
            molecules = order.Select(i => mols[i]).ToArray();
            charges = order.Select(i => chs[i]).ToArray();
            return order.Select(i => mz[i]).ToArray();
        }
    }

    /// <summary>
    /// An isotope-labelled form of a library molecule and the isotopologue it makes.
    /// </summary>
    public class LabeledMolecule
    {
        public Molecule Labeled { get; }
        public IsotopeCombination Combination { get; }

        public LabeledMolecule(Molecule labeled, IsotopeCombination combination)
        {
            Labeled = labeled;
            Combination = combination;
        }
    }

    public static class LabeledMolecules
    {
        /// <summary>
        /// The labelled forms in the library, by their base molecule.
        /// </summary>
        public static readonly Dictionary<Molecule, List<LabeledMolecule>> map = CreateMap();

        private static Dictionary<Molecule, List<LabeledMolecule>> CreateMap()
        {
            Dictionary<Molecule, List<LabeledMolecule>> result = new Dictionary<Molecule, List<LabeledMolecule>>();
            foreach (SmallMolecule molecule in SmallMolecules.Library.SelectMany(c => c.SmallMolecules).Where(m => m.IsIsotopicLabel))
            {
                string baseComposition = molecule.GetBaseMolecule().Composition;
                Molecule natural = new Molecule(baseComposition);
                if (!result.ContainsKey(natural))
                {
                    result.Add(natural, new List<LabeledMolecule>());
                }
                result[natural].Add(new LabeledMolecule(new Molecule(molecule.Composition),
                    MassUtil.GetCombination(Molecule.GetDifferences(molecule.Composition, baseComposition).Item1)));
            }
            return result;
        }
    }
}
