/*
 * Precomputes AndromedaScoreFunction values for every pair of trial count n and match count k
 * below cacheSize, and for top-x levels 1 to maxTopX. Lookups outside the table are computed on
 * the fly. The array overload picks the best score over the top-x levels allowed for a precursor
 * mass.
 */
using System.Threading.Tasks;
using System;
using BaseLibS.Mol;

namespace MsLib.Search
{
    public class CachedAndromedaScore : ICachedAndromedaScore
    {

        /// <summary>
        /// Indexed as [n, k][topx - 1]; each cell holds one value per top-x level.
        /// </summary>
        private readonly double[,][] scoreFuncValues;
        private readonly int np;
        public double TopxWindow { get; }

        public CachedAndromedaScore(int maxTopX, double topxWindow, int cacheSize = 500, bool parallel = false)
        {
            TopxWindow = topxWindow;
            np = cacheSize;
            scoreFuncValues = new double[np, np][];

            // The parallel build splits the work by n. Each iteration writes only its own row of
            // cells, so no cell is shared between threads.
            if (parallel)
            {
                Parallel.For(0, np,
                             n =>
                             {
                                 for (var k = 0; k < np; k++)
                                 {
                                     scoreFuncValues[n, k] = new double[maxTopX];
                                     for (var topx = 0; topx < maxTopX; topx++)
                                     {
                                         scoreFuncValues[n, k][topx] =
                                             AndromedaScoreFunction.ScoreFuncImpl(n, k, topx + 1, topxWindow);
                                     }
                                 }
                             }
                    );
            }
            else
            {
                for (var n = 0; n < np; n++)
                {
                    for (var k = 0; k < np; k++)
                    {
                        scoreFuncValues[n, k] = new double[maxTopX];
                        for (var topx = 0; topx < maxTopX; topx++)
                        {
                            scoreFuncValues[n, k][topx] = AndromedaScoreFunction.ScoreFuncImpl(n, k, topx + 1, topxWindow);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// For n and k below np, topx must be between 1 and the maxTopX given to the constructor,
        /// because the table is read at topx - 1. Larger n or k are computed directly and are not
        /// stored.
        /// </summary>
        public double ScoreFunc(int n, int k, int topx)
        {
            if ((n < np) && (k < np))
            {
                return scoreFuncValues[n, k][topx-1]; // 0 based above we start from 1 ... necessary due to the signature of ScoreFunc 
            }
            // compute it on the fly
            return AndromedaScoreFunction.ScoreFuncImpl(n, k, topx, TopxWindow);

        }

        /// <summary>
        /// k[i] is the match count for top-x level i+1. Levels are tried from the highest down to
        /// the minimum that GetMinTopx gives for the mass, and the best is kept. For example, with
        /// 10 levels and a minimum of 4, levels 10 down to 4 are scored. A minimum above the level
        /// count clamps to the last level alone.
        /// </summary>
        public double ScoreFunc(int n, int[] k, double precursorMass)
        {
            // Starting from 0 means a result is never negative, even if every level scores below
            // zero.
            double score = 0.0;
            var start = Math.Min(AndromedaScorePositioning.GetMinTopx(precursorMass) - 1, k.Length - 1);
            for (var topx = k.Length - 1; topx >= start; topx--)
            {
                var scoreTest = ScoreFunc(n, k[topx], topx + 1);
                if (scoreTest > score)
                {
                    score = scoreTest;
                }
            }
            return score;
        }
    }
}
