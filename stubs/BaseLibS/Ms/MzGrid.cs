// Stands in for BaseLibS's MzGrid: an m/z grid onto which peaks are spread as Gaussians of the instrument's peak width.
using System;
using System.Collections.Generic;
using System.Linq;

namespace BaseLibS.Ms {
    public class MzGrid {
        public readonly double resolution;
        private readonly double nsigma;
        private readonly double step;
        private readonly double[] mz;

        public double MzMin => mz[0];
        public double MzMax => mz[mz.Length - 1];

        /// <summary>
        /// Points lie four to a peak width (FWHM = m/z / resolution), so they are spaced geometrically from min up
        /// to max; peaks are spread over nsigma standard deviations either side.
        /// </summary>
        public MzGrid(double min, double max, double resolution, double nsigma) {
            this.resolution = resolution;
            this.nsigma = nsigma;
            step = Math.Log(1 + 1 / (4 * resolution));
            mz = new double[(int)Math.Ceiling(Math.Log(max / min) / step) + 1];
            for (int i = 0; i < mz.Length; i++) {
                mz[i] = min * Math.Exp(i * step);
            }
        }

        public Spectrum SmoothIntensities(MzGrid grid, double[] masses, float[] intensities, double resolution) {
            return grid.Sum(new[] { (masses, intensities) }, resolution);
        }

        /// <summary>Sums the spectra on this grid; only points that receive intensity are returned.</summary>
        public Spectrum Combine(Spectrum[] spectra) {
            return Sum(spectra.Select(s => (s.Masses, s.Intensities)), resolution);
        }

        private Spectrum Sum(IEnumerable<(double[] masses, float[] intensities)> spectra, double res) {
            // Only the points that peaks reach are kept: a whole grid is some 10^5 to 10^6 points.
            var sum = new Dictionary<int, double>();
            foreach ((double[] masses, float[] intensities) in spectra) {
                for (int j = 0; j < masses.Length; j++) {
                    double sigma = masses[j] / res / 2.3548;
                    int lo = Math.Max(0, (int)Math.Ceiling(Math.Log((masses[j] - nsigma * sigma) / mz[0]) / step));
                    int hi = Math.Min(mz.Length - 1, (int)Math.Floor(Math.Log((masses[j] + nsigma * sigma) / mz[0]) / step));
                    for (int k = lo; k <= hi; k++) {
                        double d = (mz[k] - masses[j]) / sigma;
                        sum.TryGetValue(k, out double s);
                        sum[k] = s + intensities[j] * Math.Exp(-d * d / 2);
                    }
                }
            }
            int[] inds = sum.Keys.Where(k => sum[k] > 0).OrderBy(k => k).ToArray();
            return new Spectrum(inds.Select(k => mz[k]).ToArray(), inds.Select(k => (float)sum[k]).ToArray());
        }
    }
}
