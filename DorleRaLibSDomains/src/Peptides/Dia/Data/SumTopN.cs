/*
 * Scores a candidate by adding a weighted precursor match score and the first n fragment match
 * scores into two running totals, "before" and "after", and returns the larger total. A score
 * below LibraryDia.sidednessThreshold counts only on the side its flag names. A score at or above
 * the threshold counts on both sides.
 */
using System;

namespace DorleRaLibS.Domains.Peptides.Dia.Data
{
    public class SumTopN : IDiaScoringMethod
    {
        private readonly int n;

        private readonly double precursorWeight;

        public SumTopN(int n, double precursorWeight)
        {
            this.n = n;
            this.precursorWeight = precursorWeight;
        }

        public double CalcScore(double precMatchScore, bool precMatchBefore, float[] fragMatchScores,
            bool[] fragMatchBefore)
        {
            double before1 = 0, after1 = 0;
            // Example with weight 2: a precursor score p at or above the threshold adds 2p to both
            // sides. Below the threshold with precMatchBefore true, it adds 2p to before only.
            if (precMatchScore < LibraryDia.sidednessThreshold)
            {
                if (precMatchBefore)
                {
                    before1 += precursorWeight * precMatchScore;
                }
                else
                {
                    after1 += precursorWeight * precMatchScore;
                }
            }
            else
            {
                before1 += precursorWeight * precMatchScore;
                after1 += precursorWeight * precMatchScore;
            }

            // Only the first n entries are used, capped at the array length. fragMatchBefore must
            // be at least that long, and fragments get no weight.
            var n1 = Math.Min(n, fragMatchScores.Length);
            for (var i = 0; i < n1; i++)
            {
                if (fragMatchScores[i] < LibraryDia.sidednessThreshold)
                {
                    if (fragMatchBefore[i])
                    {
                        before1 += fragMatchScores[i];
                    }
                    else
                    {
                        after1 += fragMatchScores[i];
                    }
                }
                else
                {
                    before1 += fragMatchScores[i];
                    after1 += fragMatchScores[i];
                }
            }

            // Example: precursor term w at or above the threshold (both sides = w), then a
            // fragment f below the threshold flagged after. That gives before = w and after = w +
            // f, so w + f is returned.
            return Math.Max(before1, after1);
        }
    }
}
