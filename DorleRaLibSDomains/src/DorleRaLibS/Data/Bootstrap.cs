using System;

namespace DorleRaLibS.Util {
    /// <summary>Resampling with replacement for bootstrap estimates.</summary>
    public static class Bootstrap {
        /// <summary>Fixed seed, so bootstrap estimates repeat from run to run when drawn in the same order.</summary>
        private static readonly Random random = new Random(7);

        /// <summary>n indices drawn uniformly with replacement from 0 to n-1.</summary>
        public static int[] GetBootstrapIndices(int n) {
            var result = new int[n];
            lock (random) {
                for (int i = 0; i < n; i++) {
                    result[i] = random.Next(n);
                }
            }
            return result;
        }
    }
}
