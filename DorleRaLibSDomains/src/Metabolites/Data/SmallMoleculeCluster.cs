using System.Linq;

namespace DorleRaLibS.Domains.Metabolites.Data
{
    /// <summary>
    /// One library entry: a base molecule with its isotope-labelled forms, and the charges it is
    /// seen at, as magnitudes per ion mode.
    /// </summary>
    public class SmallMoleculeCluster
    {
        public SmallMolecule[] SmallMolecules { get; }
        public int[] PositiveCharges { get; set; }
        public int[] NegativeCharges { get; set; }
        public bool FromChebi { get; }

        /// <summary>
        /// charges are signed: 1 is a singly charged positive ion, -1 a singly charged negative one.
        /// </summary>
        public SmallMoleculeCluster(string[] compositions, int[] charges, bool fromChebi, bool isCompleted)
        {
            SmallMolecules = compositions.Select(c => new SmallMolecule(c) { cluster = this, isCompleted = isCompleted }).ToArray();
            PositiveCharges = charges.Where(c => c > 0).ToArray();
            NegativeCharges = charges.Where(c => c < 0).Select(c => -c).ToArray();
            FromChebi = fromChebi;
        }

        public string[] GetCompositions()
        {
            return SmallMolecules.Select(m => m.Composition).ToArray();
        }

        /// <summary>
        /// The signed charges, ascending.
        /// </summary>
        public int[] GetCharges()
        {
            return PositiveCharges.Concat(NegativeCharges.Select(c => -c)).OrderBy(c => c).ToArray();
        }
    }
}
