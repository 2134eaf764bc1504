using System;
using System.Linq;
using System.Text;
using BaseLibS.Mol;

namespace DorleRaLibS.Domains.Metabolites.Data
{
    /// <summary>
    /// A molecule of the library, by its elemental composition. Heavy isotopes in the composition
    /// (Cx, Hx, Nx, Ox for 13C, 2H, 15N, 18O) make it an isotope-labelled form of its base
    /// molecule. Two molecules with the same composition are equal.
    /// </summary>
    public class SmallMolecule : IEquatable<SmallMolecule>
    {
        /// <summary>
        /// The library entry this molecule belongs to; set by the cluster.
        /// </summary>
        public SmallMoleculeCluster cluster;
        public bool isCompleted;

        /// <summary>
        /// The composition in one form, elements in table order, e.g. "C6H12O6".
        /// </summary>
        public string Composition { get; }

        public SmallMolecule(string composition)
        {
            Composition = new Molecule(composition).GetEmpiricalFormula();
        }

        public double GetNeutralMass()
        {
            return new Molecule(Composition).MonoIsotopicMass;
        }

        /// <summary>
        /// Sum of the atoms' nucleon numbers, e.g. 180 for C6H12O6.
        /// </summary>
        public int NominalMass
        {
            get
            {
                Molecule m = new Molecule(Composition);
                int sum = 0;
                for (int i = 0; i < m.AtomType.Length; i++)
                {
                    sum += m.AtomCount[i] * (int)Math.Round(ChemElements.Elements[m.AtomType[i]].MonoIsotopicMass);
                }
                return sum;
            }
        }

        public bool IsIsotopicLabel
        {
            get { return new Molecule(Composition).AtomType.Any(t => ChemElements.Elements[t].Symbol.EndsWith("x")); }
        }

        /// <summary>
        /// The same molecule with every heavy isotope replaced by the light one, e.g. C4Cx2H12O6
        /// gives C6H12O6.
        /// </summary>
        public SmallMolecule GetBaseMolecule()
        {
            Molecule m = new Molecule(Composition);
            StringBuilder formula = new StringBuilder();
            for (int i = 0; i < m.AtomType.Length; i++)
            {
                formula.Append(ChemElements.Elements[m.AtomType[i]].Symbol.TrimEnd('x')).Append('(').Append(m.AtomCount[i]).Append(')');
            }
            return new SmallMolecule(formula.ToString());
        }

        public bool Equals(SmallMolecule other)
        {
            return other != null && Composition == other.Composition;
        }

        public override bool Equals(object obj)
        {
            return Equals(obj as SmallMolecule);
        }

        public override int GetHashCode()
        {
            return Composition.GetHashCode();
        }
    }
}
