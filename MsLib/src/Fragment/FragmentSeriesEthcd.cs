/*
 * Computes the C-terminal and N-terminal base masses for an EThcD query, but appends no ion
 * series. The mass and annotation arrays it returns are therefore empty.
 */
using System.Collections.Generic;
using BaseLibS.Mol;
using MsLib.Annot;
using MsLib.Search;

namespace MsLib.Fragment
{
    public static class FragmentSeriesEthcd
    {
        /// <summary>
        /// The type, charge, higherCharges and includeNeutralLoss parameters are not read by this
        /// body, so every EthcdSeriesType gives the same empty result.
        /// </summary>
        internal static double[] GetEthcdQueryMasses(string sequence, int[] ntermInds, int[] ctermInds, double[] ntermMass, double[] ctermMass, PeptideModificationInfo fixedMods, PeptideModificationState varMods, int charge, bool calcNeighbors, bool includeNeutralLoss, bool higherCharges, double[] fixedMasses, char[] fixedMassesAa, Modification fixedNtermMod, Modification fixedCtermMod, EthcdSeriesType type, Dictionary<ushort, Modification2> specialMods, out PeakAnnotation[] description, out short[] left, out short[] right)
        {
            FragmentSeries.CreateAnnot();
            int ctermSeqLen;
            var cSeries = FragmentSeries.GetCtermMasses(sequence, ctermInds, ctermMass, out ctermSeqLen, fixedMods, varMods, fixedMasses, fixedMassesAa, fixedNtermMod, fixedCtermMod, specialMods);

            int ntermSeqLen;
            var zDotSeries = FragmentSeries.GetNtermMasses(sequence, ntermInds, ntermMass, out ctermSeqLen, out ntermSeqLen, fixedMods, varMods, fixedMasses, fixedMassesAa, fixedNtermMod, fixedCtermMod, specialMods);

            List<double> masses = new List<double>();
            List<PeakAnnotation> descriptionList = new List<PeakAnnotation>();
            List<short> l1 = null;
            List<short> l2 = null;
            // The two neighbour lists exist only when calcNeighbors is true. Since nothing is
            // added to them, left and right come back as empty arrays in that case and as null
            // otherwise.
            if (calcNeighbors)
            {
                l1 = new List<short>();
                l2 = new List<short>();
            }

            description = descriptionList.ToArray();
            left = calcNeighbors ? l1.ToArray() : null;
            right = calcNeighbors ? l2.ToArray() : null;
            return masses.ToArray();
        }
    }
}
