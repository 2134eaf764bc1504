// Stand-in for BaseLibS.Num.Random2: a seeded random source with permutations and Gaussian draws.
using System;

namespace BaseLibS.Num
{
    public class Random2 : Random
    {
        public Random2(int seed) : base(seed) { }

        /// <summary>A uniformly random permutation of 0..n-1 (Fisher-Yates).</summary>
        public int[] NextPermutation(int n)
        {
            int[] r = ArrayUtils.ConsecutiveInts(n);
            for (int i = n - 1; i > 0; i--)
            {
                int j = Next(i + 1);
                (r[i], r[j]) = (r[j], r[i]);
            }
            return r;
        }

        public short[] NextPermutationShort(int n) => Array.ConvertAll(NextPermutation(n), i => (short) i);

        /// <summary>Standard normal draw (Box-Muller), scaled by <paramref name="sigma"/> around <paramref name="mean"/>.</summary>
        public double NextGaussian(double mean = 0, double sigma = 1) =>
            mean + sigma * System.Math.Sqrt(-2 * System.Math.Log(1 - NextDouble())) * System.Math.Cos(2 * System.Math.PI * NextDouble());
    }
}
