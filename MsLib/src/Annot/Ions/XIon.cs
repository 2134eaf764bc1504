/*
 * Represents the x ion type, a C-terminal fragment series. GetSeries hands mass generation to
 * FragmentSeries, and CalcMass turns each series mass into an m/z at a chosen charge.
 */
#region using

using System.Collections.Generic;
using BaseLibS.Mol;
using MsLib.Fragment;
using MsLib.Search;

#endregion

namespace MsLib.Annot.Ions
{
    public class XIon : IonType
    {
        protected override string Name => "x";
        protected override string Name2 => "x";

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
            // The neutralLoss flag picks the neutral-loss x series instead of the plain one, and
            // both fill des with the peak annotations.
            return neutralLoss
                ? FragmentSeries.GetNeutralLossXSeries(sequence, fixedMods, varMods, out des, specialMods)
                : FragmentSeries.GetXSeries(sequence, fixedMods, varMods, out des, specialMods);
        }

        protected override double CalcMass(double mass, int charge)
        {
            // Adds charge-1 protons and then divides, so the input mass counts as already carrying
            // one proton: charge 1 returns mass unchanged, and charge 2 gives (mass +
            // massProton)/2.
            return (mass + Molecule.massProton * (charge - 1))/charge;
        }
    }
}
