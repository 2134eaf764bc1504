/*
 * Builds, for each ion-mobility index, an intensity trace over retention time in a narrow m/z
 * window around one target mass. The constructor gets the frame retention times rts from the raw
 * file's MS1 scans through RawLayerMs1TimsWindowSummedFrames.Prepare. CreateSpectrum then takes
 * the frames between minRt and maxRt and sums each frame's intensities at mobility index j. The
 * resulting Spectrum holds retention times in its mass array and summed intensities in its
 * intensity array. Positions are mobility indices, also used directly as time.
 */
using System;
using System.Collections.Generic;
using BaseLibS.Ms;
using BaseLibS.Num;

namespace MsLib.Raw
{
	public class RawLayerRtIm: RawLayer
	{
		private readonly RawFileLayer rawFile;
		private readonly double resolution;
		private readonly double minRt;
		private readonly double maxRt;
        /// <summary>
        /// Retention time per frame; index i is the frame index later passed to GetMs1Spectrum.
        /// </summary>
        public readonly double[] rts;
		private readonly double minMz;
		private readonly double maxMz;

		public RawLayerRtIm(RawFileLayer rawFile, double resolution, double minRt, double maxRt, double mz)
		{
			this.rawFile = rawFile;

            this.resolution = resolution;
			this.minRt = minRt;
			this.maxRt = maxRt;
			// Window of 10 ppm on each side: mz 500 gives delta 0.005, so the m/z range is 499.995
			// to 500.005.
			var delta = 10 * mz * 1e-6;
			minMz = mz - delta;
			maxMz = mz + delta;

			int[] dummy;
			// Only the retention-time output is kept; the same variable receives both discarded
			// outputs.
			RawLayerMs1TimsWindowSummedFrames.Prepare(rawFile.Ms1ScanNumbers, rawFile.Ms1Rt, out dummy, out dummy, out rts);
		}

		public override int Count
		{
			get { return rawFile.Ms1MaxNumIms; }
		}

		public override int MassRangeCount
		{
			get { return rawFile.Ms1MassRangeCount; }
		}

		public override double[] GetMassRange(int ind)
		{
			throw new NotImplementedException();
		}

		public override Spectrum GetSpectrum(int j, bool readCentroids)
		{
            if (!Buffered)
            {
                return CreateSpectrum(j, readCentroids);
            }

            if (!map.ContainsKey(j))
            {
                map.Clear();

                // Loads up to Capacity positions starting at j after clearing the cache; j must be
                // below Count.
                var count = Math.Min(j + Capacity, Count);
                for (int k =j; k < count; k++)
                {
                    map.Add(k, CreateSpectrum(k, readCentroids));
                }
            }

            return map[j];
        }

        private Spectrum CreateSpectrum(int j, bool readCentroids)
        {
            // The frame range depends only on minRt, maxRt and rts, not on j. The loop runs zero
            // times if minFrameInd exceeds maxFrameInd, giving an empty Spectrum.
            int minFrameInd = ArrayUtils.CeilIndex(rts, minRt);
            int maxFrameInd = ArrayUtils.FloorIndex(rts, maxRt);
            var masses = new List<double>();
            var intensities = new List<float>();

            for (int i = minFrameInd; i <= maxFrameInd; i++)
            {
                // Reads frame i alone, with mobility index j as both bounds, limited to the m/z
                // window, and collapses it into one summed point.
                var spec = rawFile.GetMs1Spectrum(i, i, j, j, readCentroids, resolution, minMz, maxMz);
                float intensitySum = (float)ArrayUtils.Sum(spec.Intensities);
                // The x value stored is the frame's retention time, not a mass.
                masses.Add(rts[i]);
                intensities.Add(intensitySum);
            }

            return new Spectrum(masses.ToArray(), intensities.ToArray());
        }

		public override bool HasProfile(int ind)
		{
			throw new NotImplementedException();
		}

		public override byte GetMassRangeIndex(int ind)
		{
			throw new NotImplementedException();
		}

		public override double[] GetTimeSpan(int i)
		{
			// Each mobility index covers a unit-wide span centred on itself, matching GetTime.
			return new[] { i - 0.5, i + 0.5 };
		}

		public override double GetTime(int ind)
		{
			return ind;
		}

	    public override int GetIndexFromRt(double time)
	    {
            // Rounds to the nearest index, halves to even, the inverse of GetTime.
            return (int)Math.Round(time);
	    }

	    public override int Capacity
        {
            get { return 200; }
	    }
	}
}
