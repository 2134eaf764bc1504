/*
 * Models a named dependent modification as a composition added minus a composition removed, with
 * the net monoisotopic mass fixed at construction.
 */
using System;
using BaseLibS.Num;
using BaseLibS.Mol;

namespace DorleRaLibS.Domains.Peptides.Dependent
{
    public class DependentComposition
    {
        public string Name { get; private set; }
        public double Mass { get; }
        public double WindowMin { get; set; }
        public double WindowMax { get; set; }
        public DepModType Type { get; private set; }
        public Molecule PlusComposition { get; private set; }
        public Molecule MinusComposition { get; private set; }

        public DependentComposition(string name, Molecule plusComposition, Molecule minusComposition, DepModType type)
        {
            // Both window bounds start as NaN, meaning unset until a caller assigns them.
            WindowMin = double.NaN;
            WindowMax = double.NaN;
            Name = name;
            PlusComposition = plusComposition;
            MinusComposition = minusComposition;
            Type = type;
            Mass = 0.0;
            // A null side contributes zero, so plus 100.0 and minus 18.0 give 82.0, and plus alone
            // gives 100.0.
            if (plusComposition != null)
            {
                Mass += plusComposition.MonoIsotopicMass;
            }

            if (minusComposition != null)
            {
                Mass -= minusComposition.MonoIsotopicMass;
            }
        }
    }
}
