/*
 * Builds the theoretical fragment mass list for matching an ETD spectrum. It computes cumulative
 * C-terminal and N-terminal residue masses once, then appends whole ion series to one flat list
 * according to the EtdSeriesType, in the order y, c, z-dot, z-prime, Cm, Cp. Each appended mass
 * gets a PeakAnnotation at the same position in a parallel list. When neighbour data are
 * requested, it also gets left and right indices that link it to the adjacent ion of the same
 * series.
 */
using System.Collections.Generic;
using BaseLibS.Mol;
using MsLib.Annot;
using MsLib.Search;

namespace MsLib.Fragment
{
    public static class FragmentSeriesEtd
    {
        /// <summary>
        /// Any EtdSeriesType value not tested below adds no series, so the method returns empty
        /// masses and description arrays. In that case left and right are empty when calcNeighbors
        /// is true.
        /// </summary>
        internal static double[] GetEtdQueryMasses(string sequence, int[] ntermInds, int[] ctermInds, double[] ntermMass, double[] ctermMass, PeptideModificationInfo fixedMods, PeptideModificationState varMods, int charge, bool calcNeighbors, bool includeNeutralLoss, double[] fixedMasses, char[] fixedMassesAa, Modification fixedNtermMod, Modification fixedCtermMod, EtdSeriesType type, Dictionary<ushort, Modification2> specialMods, out PeakAnnotation[] description, out short[] left, out short[] right)
        {
            // Runs before any FragmentSeries annotation array is indexed in the loops below.
            FragmentSeries.CreateAnnot();
            PeakAnnotation[] cAnnots;
            int ctermSeqLen;
            // These cumulative C-terminal masses are the only input to the y series below.
            double[] cSeries = FragmentSeries.GetCtermMasses(sequence, ctermInds, ctermMass, out ctermSeqLen, fixedMods, varMods, fixedMasses, fixedMassesAa, fixedNtermMod, fixedCtermMod, specialMods);

            int ntermSeqLen;
            // These N-terminal masses are the shared base for both the c series and the Cm series
            // further down.
            double[] nzdotSeries = FragmentSeries.GetNtermMasses(sequence, ntermInds, ntermMass, out ctermSeqLen, out ntermSeqLen, fixedMods, varMods, fixedMasses, fixedMassesAa, fixedNtermMod, fixedCtermMod, specialMods);

            List<double> masses = new List<double>();
            List<PeakAnnotation> descriptionList = new List<PeakAnnotation>();
            // The neighbour lists stay null unless calcNeighbors is true, and every write to them
            // is guarded by the same flag.
            List<short> leftList = null;
            List<short> rightList = null;
            if (calcNeighbors)
            {
                leftList = new List<short>();
                rightList = new List<short>();
            }

            // Only the PlusY types add y ions, and they come first, so their flat-list indices
            // start at 0.
            if (type == EtdSeriesType.RestrictedPlusY || type == EtdSeriesType.CompletePlusY)
            {
                double[] ySeries = FragmentSeries.GetYSeries(cSeries);
                for (int ySIndex = 0; ySIndex < ySeries.Length; ySIndex++)
                {
                    masses.Add(ySeries[ySIndex]);
                    // When ctermInds is given, it maps a series position to its annotation table
                    // slot; when it is null, the position is used directly. Positions of 200 and
                    // above get a null annotation without any table lookup.
                    descriptionList.Add(ySIndex >= 200 ? null : FragmentSeries.ySeriesAnnot[ctermInds == null ? ySIndex : ctermInds[ySIndex]]);
                    if (calcNeighbors)
                    {
                        // Count is read before this entry is added, so left is the previous flat
                        // index and right is the next one. With three y ions, left is -1,0,1 and
                        // right is 1,2,-1. A following series starting at index 3 gets left -1
                        // there, so series never link across.
                        leftList.Add((short)(ySIndex == 0 ? -1 : leftList.Count - 1));
                        rightList.Add((short)(ySIndex == ySeries.Length - 1 ? -1 : leftList.Count));
                    }
                }
            }

            // All four handled types produce the c, z-dot and z-prime series.
            if (type == EtdSeriesType.Restricted || type == EtdSeriesType.RestrictedPlusY || type == EtdSeriesType.Complete || type == EtdSeriesType.CompletePlusY)
            {
                double[] cMinusOneSeries = FragmentSeries.GetCSeries(nzdotSeries);

                for (int cIndex = 0; cIndex < cMinusOneSeries.Length; cIndex++)
                {
                    masses.Add(cMinusOneSeries[cIndex]);
                    descriptionList.Add(cIndex >= 200 ? null : FragmentSeries.cSeriesAnnot[ntermInds == null ? cIndex : ntermInds[cIndex]]);
                    if (calcNeighbors)
                    {
                        leftList.Add((short)(cIndex == 0 ? -1 : leftList.Count - 1));
                        rightList.Add((short)(cIndex == cMinusOneSeries.Length - 1 ? -1 : leftList.Count));
                    }
                }

                // The z-dot and z-prime series are computed from the sequence and modifications
                // directly, not from cSeries. Their cAnnots output is overwritten by each call and
                // is never returned.
                double[] zDotSeries = FragmentSeries.GetZDotSeries(sequence, fixedMods, varMods, out cAnnots, specialMods);
                for (int zDotSIndex = 0; zDotSIndex < zDotSeries.Length; zDotSIndex++)
                {
                    masses.Add(zDotSeries[zDotSIndex]);
                    descriptionList.Add(zDotSIndex >= 200 ? null : FragmentSeries.zDotSeriesAnnot[ctermInds == null ? zDotSIndex : ctermInds[zDotSIndex]]);
                    if (calcNeighbors)
                    {
                        leftList.Add((short)(zDotSIndex == 0 ? -1 : leftList.Count - 1));
                        rightList.Add((short)(zDotSIndex == zDotSeries.Length - 1 ? -1 : leftList.Count));
                    }
                }
                double[] zPrimeSeries = FragmentSeries.GetZPrimeSeries(sequence, fixedMods, varMods, out cAnnots, specialMods);
                for (int zPrimeIndex = 0; zPrimeIndex < zPrimeSeries.Length; zPrimeIndex++)
                {
                    masses.Add(zPrimeSeries[zPrimeIndex]);
                    descriptionList.Add(zPrimeIndex >= 200 ? null : FragmentSeries.zPrimeSeriesAnnot[ctermInds == null ? zPrimeIndex : ctermInds[zPrimeIndex]]);
                    if (calcNeighbors)
                    {
                        leftList.Add((short)(zPrimeIndex == 0 ? -1 : leftList.Count - 1));
                        rightList.Add((short)(zPrimeIndex == zPrimeSeries.Length - 1 ? -1 : leftList.Count));
                    }
                }
            }
            // Only the Complete types append the Cm and Cp series, after the z-prime ions.
            if (type == EtdSeriesType.CompletePlusY || type == EtdSeriesType.Complete)
            {
                double[] cPlusOneSeries = FragmentSeries.GetCmSeries(nzdotSeries);
                for (int cPSIndex = 0; cPSIndex < cPlusOneSeries.Length; cPSIndex++)
                {
                    masses.Add(cPlusOneSeries[cPSIndex]);
                    descriptionList.Add(cPSIndex >= 200 ? null : FragmentSeries.cmSeriesAnnot[ntermInds == null ? cPSIndex : ntermInds[cPSIndex]]);
                    if (calcNeighbors)
                    {
                        leftList.Add((short)(cPSIndex == 0 ? -1 : leftList.Count - 1));
                        rightList.Add((short)(cPSIndex == cPlusOneSeries.Length - 1 ? -1 : leftList.Count));
                    }
                }

                double[] cPDotSeries = FragmentSeries.GetCpSeries(sequence, fixedMods, varMods, out cAnnots, specialMods);
                for (int cPDIndex = 0; cPDIndex < cPDotSeries.Length; cPDIndex++)
                {
                    masses.Add(cPDotSeries[cPDIndex]);
                    descriptionList.Add(cPDIndex >= 200 ? null : FragmentSeries.cpSeriesAnnot[ntermInds == null ? cPDIndex : ntermInds[cPDIndex]]);
                    if (calcNeighbors)
                    {
                        leftList.Add((short)(cPDIndex == 0 ? -1 : leftList.Count - 1));
                        rightList.Add((short)(cPDIndex == cPDotSeries.Length - 1 ? -1 : leftList.Count));
                    }
                }
            }

            // The description array has the same length as the returned masses. Left and right are
            // null when no neighbour data were requested.
            description = descriptionList.ToArray();
            left = calcNeighbors ? leftList.ToArray() : null;
            right = calcNeighbors ? rightList.ToArray() : null;
            return masses.ToArray();
        }
    }
}
