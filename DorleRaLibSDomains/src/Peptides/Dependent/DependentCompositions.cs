using System.Collections.Generic;
using System.Linq;
using BaseLibS.Mol;

namespace DorleRaLibS.Domains.Peptides.Dependent
{
    /// <summary>
    /// The known mass shifts a dependent-peptide cluster is named after, in ascending order of
    /// mass: the modifications of the modification table (labels as labeling reagents) and the
    /// gain and loss of each standard amino acid residue. Each known shift also fixes a mass
    /// window of ±0.007 Da within which the clustering keeps its members together.
    /// </summary>
    public static class DependentCompositions
    {
        private const double windowHalfWidth = 0.007;
        public static readonly DependentComposition[] compositions;
        public static readonly double[] masses;
        public static readonly double[] minMasses;
        public static readonly double[] maxMasses;

        static DependentCompositions()
        {
            var list = new List<DependentComposition>();
            foreach (Modification mod in Tables.ModificationList)
            {
                var diff = Molecule.GetDifferences(mod.Composition, "");
                list.Add(new DependentComposition(mod.Name, diff.Item1, diff.Item2,
                    mod.IsIsotopicMod ? DepModType.LabelingReagent : DepModType.Ptm));
            }
            foreach (char aa in AminoAcids.StandardSingleLetterAas)
            {
                var residue = Molecule.GetDifferences(AminoAcids.GetPeptideMolecule(aa.ToString()).GetEmpiricalFormula(), "H2O").Item1;
                list.Add(new DependentComposition("Add " + aa, residue, null, DepModType.AminoAcidGain));
                list.Add(new DependentComposition("Loss " + aa, null, residue, DepModType.AminoAcidLoss));
            }
            compositions = list.OrderBy(c => c.Mass).ToArray();
            masses = compositions.Select(c => c.Mass).ToArray();
            minMasses = masses.Select(m => m - windowHalfWidth).ToArray();
            maxMasses = masses.Select(m => m + windowHalfWidth).ToArray();
        }
    }
}
