/*
 * Represents the z' ion type, a C-terminal series built by FragmentSeries.GetZPrimeSeries. It has
 * no neutral-loss variant, and CalcMass derives m/z per charge.
 */
#region using

using System.Collections.Generic;
using BaseLibS.Mol;
using MsLib.Fragment;
using MsLib.Search;

#endregion

namespace MsLib.Annot.Ions
{
    public class ZPrimeIon : IonType
    {
        protected override string Name => "z'";
        protected override string Name2 => "z'";

        public override bool IsNTerminal
        {
            get { return false; }
        }
        public override bool IsCTerminal
        {
            get { return true; }
        }

        protected override double[] GetSeries(string sequence, PeptideModificationInfo fixedMods,
            PeptideModificationState varMods, bool neutralLoss, out PeakAnnotation[] des,
            Dictionary<ushort, Modification2> specialMods)
        {
            // When neutral losses are requested, both the returned array and des are null rather
            // than empty, so callers must check for null.
            if (neutralLoss)
            {
                des = null;
                return null;
            }
            return FragmentSeries.GetZPrimeSeries(sequence, fixedMods, varMods, out des, specialMods);
        }

        protected override double CalcMass(double mass, int charge)
        {
            // Adds charge-1 protons before dividing by the charge, so charge 2 gives (mass +
            // massProton)/2.
            return (mass + Molecule.massProton * (charge - 1))/charge;
        }
    }
}
