/*
 * Same scoring interface as CachedAndromedaScore, but cells of the n × k table are filled lazily
 * on first use, under a single lock.
 */
using System;

namespace MsLib.Search
{
    public class CachedAndromedaScoreDynamic : ICachedAndromedaScore
    {

        private readonly double[,][] scoreFuncValues;
        private readonly int np;
        public double TopxWindow { get; }

        /// <summary>
        /// Guards every read and write of scoreFuncValues, since cells can be replaced while other
        /// threads look them up.
        /// </summary>
        private readonly object locker=new object();

        public CachedAndromedaScoreDynamic(double topxWindow, int cacheSize = 500)
        {
            TopxWindow = topxWindow;
            np = cacheSize;
            scoreFuncValues = new double[np, np][];
        }

        /// <summary>
        /// n or k at or above the cache size bypass the table. Otherwise the cell is filled if
        /// needed and read inside the same lock.
        /// </summary>
        public double ScoreFunc(int n, int k, int topx)
        {
            if ((n >= np) || (k >= np))
            {
                return AndromedaScoreFunction.ScoreFuncImpl(n, k, topx, TopxWindow);
            }
            lock (locker) // both functions scoreFuncValues[n,k] and EnsureScoreFuncs should access it with locks
            {
                EnsureScoreFuncs(n, k, topx);
                return scoreFuncValues[n, k][topx - 1]; // 0 based above we start from 1
            }
        }

        /// <summary>
        /// Rebuilds the cell when it is missing or too short for topx, recomputing all levels 1 to
        /// topx. A cell first built for topx 3 and later asked for topx 5 is replaced by a 5-entry
        /// array.
        /// </summary>
        private void EnsureScoreFuncs(int n, int k, int topx)
        {
            var fncArr = scoreFuncValues[n, k];
            if (fncArr == null || fncArr.Length < topx)
            {
                fncArr = new double[topx];
                for (var i = 0; i < topx; i++)
                {
                    fncArr[i] = AndromedaScoreFunction.ScoreFuncImpl(n, k, i + 1, TopxWindow);
                }
                scoreFuncValues[n, k] = fncArr;
            }

        }

        /// <summary>
        /// Same best-level search as CachedAndromedaScore: from the top level down to the minimum
        /// for the precursor mass, never returning less than 0.
        /// </summary>
        public double ScoreFunc(int n, int[] k, double precursorMass)
        {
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
