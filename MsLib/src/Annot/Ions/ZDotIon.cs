/*
 * Represents the z° ion type, a C-terminal series whose masses come from
 * FragmentSeries.GetZDotSeries. It offers no neutral-loss series, and CalcMass converts series
 * masses to m/z.
 */
#region using

using System.Collections.Generic;
using BaseLibS.Mol;
using MsLib.Fragment;
using MsLib.Search;

#endregion

namespace MsLib.Annot.Ions
{
    public class ZDotIon : IonType
    {
        protected override string Name => "z°";
        protected override string Name2 => "z°";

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
            // A neutral-loss request returns null for both the masses and the annotations, so
            // callers must treat null as meaning no series.
            if (neutralLoss)
            {
                des = null;
                return null;
            }
            return FragmentSeries.GetZDotSeries(sequence, fixedMods, varMods, out des, specialMods);
        }

        protected override double CalcMass(double mass, int charge)
        {
            // Same conversion as the x ion: charge 3 gives (mass + 2·massProton)/3, and charge 1
            // leaves mass unchanged.
            return (mass + Molecule.massProton * (charge - 1))/charge;
        }
    }
}
