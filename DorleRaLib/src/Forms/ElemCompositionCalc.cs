using System;
using System.Collections.Generic;
using System.Linq;
using DorleRaLibS.Masses;

namespace DorleRaLib.Forms
{
    /// <summary>
    /// Finds the elemental compositions whose monoisotopic mass lies in a window around a mass:
    /// each element between its minimum and maximum count, twice the degree of unsaturation
    /// (2 + the sum of count × (valence − 2)) within bounds, and its parity (even or odd
    /// electron) as the filter asks.
    /// </summary>
    public static class ElemCompositionCalc
    {
        /// <summary>
        /// The compositions, closest to mass first and at most maxResults of them, as counts of
        /// the elements in usedIndex (those whose maximum is above zero); deviations holds each
        /// composition's mass minus mass, dus its doubled degree of unsaturation.
        /// </summary>
        public static int[][] Calculate(double[] elemMasses, int[] minElem, int[] maxElem, bool[] oddValence, PairedElectronFilter filter,
            int[] valence, double mass, double lowest, double highest, int charge, int maxResults, double du2Min, double du2Max,
            out double[] deviations, out int[] dus, out int[] usedIndex)
        {
            usedIndex = Enumerable.Range(0, elemMasses.Length).Where(i => maxElem[i] > 0).ToArray();
            // Heaviest first, so that the mass window prunes early.
            int[] order = usedIndex.OrderByDescending(i => elemMasses[i]).ToArray();
            var found = new List<Tuple<double, int, int[]>>();
            var counts = new int[elemMasses.Length];
            Search(0, 0, order, elemMasses, minElem, maxElem, counts, lowest, highest, found, valence, filter, du2Min, du2Max, mass);
            Tuple<double, int, int[]>[] best = found.OrderBy(t => Math.Abs(t.Item1)).Take(Math.Max(0, maxResults)).ToArray();
            deviations = best.Select(t => t.Item1).ToArray();
            dus = best.Select(t => t.Item2).ToArray();
            int[] used = usedIndex;
            return best.Select(t => used.Select(i => t.Item3[i]).ToArray()).ToArray();
        }

        private static void Search(int k, double sum, int[] order, double[] masses, int[] minElem, int[] maxElem, int[] counts, double lowest,
            double highest, List<Tuple<double, int, int[]>> found, int[] valence, PairedElectronFilter filter, double du2Min, double du2Max,
            double mass)
        {
            if (k == order.Length)
            {
                if (sum < lowest || sum > highest)
                    return;
                int du2 = 2;
                foreach (int i in order)
                    du2 += counts[i] * (valence[i] - 2);
                if (du2 < du2Min || du2 > du2Max)
                    return;
                bool odd = Math.Abs(du2) % 2 == 1;
                if (filter == PairedElectronFilter.Odd && !odd || filter == PairedElectronFilter.Even && odd)
                    return;
                found.Add(Tuple.Create(sum - mass, du2, (int[]) counts.Clone()));
                return;
            }
            int e = order[k];
            // The lightest the remaining elements can add, and the heaviest.
            double restMin = 0, restMax = 0;
            for (int j = k + 1; j < order.Length; j++)
            {
                restMin += minElem[order[j]] * masses[order[j]];
                restMax += maxElem[order[j]] * masses[order[j]];
            }
            for (int n = minElem[e]; n <= maxElem[e]; n++)
            {
                double s = sum + n * masses[e];
                if (s + restMin > highest)
                    break;
                if (s + restMax < lowest)
                    continue;
                counts[e] = n;
                Search(k + 1, s, order, masses, minElem, maxElem, counts, lowest, highest, found, valence, filter, du2Min, du2Max, mass);
            }
            counts[e] = 0;
        }
    }
}
