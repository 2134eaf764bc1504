/*
 * Compares elution profiles by cosine after placing both on a shared zero-padded index axis. This
 * works for 1D retention-time profiles and for 2D retention-time by ion-mobility profiles. Each
 * profile comes as its start index or indices plus its values. A further helper compares
 * normalised cumulative sums, and another drops nodes by index.
 */
using DorleRaLibS.Domains.Peptides.Dia.DataSimple;
using DorleRaLibS.Domains.Peptides.Dia.DataTims;
using BaseLibS.Num;
using BaseLibS.Util;
using System;
using System.Collections.Generic;
using System.Linq;

namespace DorleRaLibS.Domains.Peptides.Dia.Data
{
    public static class DiaNodeUtils
    {
        public static double Cosine(AbstractPeakProfileSimple nodeI, AbstractPeakProfileSimple nodeJ)
        {
            return Cosine((nodeI.MinRtInd, nodeI.GetProfile()), (nodeJ.MinRtInd, nodeJ.GetProfile()));
        }

        public static double Cosine(AbstractPeakProfileTims nodeI, AbstractPeakProfileTims nodeJ)
        {
            return Cosine((nodeI.MinRtInd, nodeI.MinImsInd, nodeI.GetProfile()), (nodeJ.MinRtInd, nodeJ.MinImsInd, nodeJ.GetProfile()));
        }

        public static double Cosine(
            (int, float[]) profile1, (int, float[]) profile2)
        {
            // Returns 0 when one profile's end lies before the other's start, so only touching or
            // overlapping profiles reach the vector code.
            if (profile1.Item1 + profile1.Item2.Length < profile2.Item1
                || profile2.Item1 + profile2.Item2.Length < profile1.Item1)
                return 0;
            //it may be a short, to ensure that there are +-1 around both profiles
            var from = Math.Min(profile2.Item1, profile1.Item1) - 1;
            // to is the exclusive end, and n counts one more cell, so one zero sits before and one
            // after both profiles.
            var to = Math.Max(profile2.Item1 + profile2.Item2.Length,
                profile1.Item1 + profile1.Item2.Length);
            // Example: (5,[1,2,3]) and (7,[4,5]) give from 4, to 9, n 6, vector1 [0,1,2,3,0,0] and
            // vector2 [0,0,0,4,5,0].
            var n = to - from + 1;
            var vector2 = new double[n];
            var vector1 = new double[n];
            for (var i = 0; i < profile2.Item2.Length; i++)
                vector2[profile2.Item1 + i - from] = profile2.Item2[i];
            for (var i = 0; i < profile1.Item2.Length; i++)
                vector1[profile1.Item1 + i - from] = profile1.Item2[i];
            return ArrayUtils.Cosine(vector2, vector1);
        }

        private static double KendallCorr(double[] x, double[] y)
        {
            // Turns both arrays into running sums in place, so the caller's arrays are changed.
            for (var i = 1; i < x.Length; i++)
            {
                x[i] += x[i - 1];
                y[i] += y[i - 1];
            }

            var x1 = x[x.Length - 1];
            var x2 = y[y.Length - 1];
            for (var i = 0; i < x.Length; i++)
            {
                // Divides by the totals; a zero total gives NaN or infinity.
                x[i] /= x1;
                y[i] /= x2;
            }

            var max = 0.0;
            for (var i = 0; i < x.Length; i++)
            {
                var curr = Math.Abs(x[i] - y[i]);
                max = Math.Max(max, curr);
            }

            // Example: x [1,1] and y [2,0] become [0.5,1] and [1,1], so the largest gap is 0.5 and
            // the result is 0.5.
            return 1 - max;
        }

        public static double Cosine(
            (int, int, float[,]) profile1, (int, int, float[,]) profile2)
        {
            if (profile1.Item1 + profile1.Item3.Length < profile2.Item1
                || profile2.Item1 + profile2.Item3.Length < profile1.Item1
                || profile1.Item2 + profile1.Item3.Length < profile2.Item2
                || profile2.Item2 + profile2.Item3.Length < profile1.Item2)
                return 0;
            //it may be a short, to ensure that there are +-1 around both profiles
            var fromRt = Math.Min(profile2.Item1, profile1.Item1) - 1;
            var toRt = Math.Max(profile2.Item1 + profile2.Item3.GetLength(0),
                profile1.Item1 + profile1.Item3.GetLength(0));
            var nRt = toRt - fromRt + 1;
            // The ion-mobility axis is padded with one zero cell on each side, as the
            // retention-time axis is.
            var fromIm = Math.Min(profile2.Item2, profile1.Item2) - 1;
            var toIm = Math.Max(profile2.Item2 + profile2.Item3.GetLength(1),
                profile1.Item2 + profile1.Item3.GetLength(1));
            var nIm = toIm - fromIm + 1;
            var vector2 = new double[nRt * nIm];
            var vector1 = new double[nRt * nIm];
            for (var i = 0; i < profile2.Item3.GetLength(0); i++)
                for (var j = 0; j < profile2.Item3.GetLength(1); j++)
                {
                    var indRt = profile2.Item1 + i - fromRt;
                    var indIm = profile2.Item2 + j - fromIm;
                    // Cells are stored row by row with ion mobility fastest; with nIm 4, cell
                    // (2,1) goes to index 9.
                    vector2[indRt * nIm + indIm] = profile2.Item3[i, j];
                }

            for (var i = 0; i < profile1.Item3.GetLength(0); i++)
                for (var j = 0; j < profile1.Item3.GetLength(1); j++)
                {
                    var indRt = profile1.Item1 + i - fromRt;
                    var indIm = profile1.Item2 + j - fromIm;
                    vector1[indRt * nIm + indIm] = profile1.Item3[i, j];
                }

            return ArrayUtils.Cosine(vector2, vector1);
        }

        public static IDiaNode[] RemoveExplainedNodes(IDiaNode[] nodes, IEnumerable<int> explainedNodes)
        {
            // Keeps node order, ignores duplicate or out-of-range indices, and returns every node
            // when explainedNodes is empty.
            return Enumerable.Range(0, nodes.Length).Except(explainedNodes).Select(i => nodes[i]).ToArray();
        }
    }
}
