/*
 * Collects per-file normalization values from sub-cluster results into one array aligned with the
 * file indices given at construction. Add sums each sub-result's values into that array.
 * GetNormMap returns exp of the sums for the requested files.
 */
using System;
using System.Collections.Generic;

namespace MsLib.Data.Protein
{
    public class CombinedClusterNormResult
    {
        /// <summary>
        /// Must be sorted ascending for Array.BinarySearch. A file index in a sub-result that is
        /// absent here gives a negative index and makes Add throw.
        /// </summary>
        readonly int[] allFileInds;
        internal readonly double[] norm;
        private readonly List<SubClusterNormResult> subResults = new List<SubClusterNormResult>();

        public CombinedClusterNormResult(int[] fileInds)
        {
            allFileInds = fileInds;
            norm = new double[allFileInds.Length];
        }

        public void Add(SubClusterNormResult x)
        {
            subResults.Add(x);
            for (int i = 0; i < x.norm.Length; i++)
            {
                var ifn = x.fileInds[i];
                var fn = x.norm[i];
                var ind = Array.BinarySearch(allFileInds, ifn);
                norm[ind] += fn;
            }
        }

        /// <summary>
        /// fileIndsNew must be sorted and non-empty. Files whose summed value is 0, such as +0.2
        /// and -0.2 from two sub-results, are left out. If nothing was added or nothing remains,
        /// the first requested file is mapped to 1.
        /// </summary>
        internal Dictionary<int, double> GetNormMap(int[] fileIndsNew)
        {
            if (subResults.Count == 0)
            {
                return new Dictionary<int, double> { { fileIndsNew[0], 1 } };
            }
            var res = new Dictionary<int, double>();
            for (int i = 0; i < norm.Length; i++)
            {
                if (norm[i] == 0)
                {
                    continue; //no effect!
                }
                var ind = Array.BinarySearch(fileIndsNew, allFileInds[i]);
                if (ind < 0)
                {
                    continue;
                }
                res.Add(allFileInds[i], Math.Exp(norm[i]));
            }
            if (res.Count == 0)
            {
                res.Add(fileIndsNew[0], 1);
            }
            return res;
        }
    }
}
