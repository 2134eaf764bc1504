/*
 * Presents MS2 spectra, either all of them or a subset through indices. Each spectrum is read from
 * a single MS2 index, passed as both bounds of the scan range, over the fixed ion-mobility window
 * imsIndexMin to imsIndexMax with fixed resolution and m/z limits. Time, profile and
 * retention-time lookups map positions to raw MS2 indices the same way. Buffered reads cache
 * blocks of up to Capacity consecutive positions, here 50.
 */
using BaseLibS.Ms;
using System;

namespace MsLib.Raw
{
	public class RawLayerMs2TimsWindowSummedFrames: RawLayer
	{
		private readonly RawFileLayer rawFile;
		/// <summary>
		/// Positions of this layer into the raw MS2 scans; null means position j is scan j itself.
		/// </summary>
		private readonly int[] indices;
		private readonly int imsIndexMin;
		private readonly int imsIndexMax;
		private readonly double resolution;
		private readonly double minMz;
		private readonly double maxMz;

		public RawLayerMs2TimsWindowSummedFrames(RawFileLayer rawFile, int[] indices, int imsIndexMin, int imsIndexMax, double resolution, double minMz, double maxMz)
		{
			this.rawFile = rawFile;
			this.indices = indices;
			this.imsIndexMin = imsIndexMin;
			this.imsIndexMax = imsIndexMax;
			this.resolution = resolution;
			this.minMz = minMz;
			this.maxMz = maxMz;
		}

		public override int Count
		{
			get { return indices?.Length ?? rawFile.Ms2Count; }
		}

		public override int MassRangeCount
		{
			get { return 1; }
		}

		public override double[] GetMassRange(int i)
		{
			return new[] { rawFile.Ms2MassMin, rawFile.Ms2MassMax };
		}

		public override Spectrum GetSpectrum(int j, bool readCentroids)
		{
            if (!Buffered)
            {
                // The same mapped index is given as start and end, so each position reads exactly
                // one MS2 scan.
                return rawFile.GetMs2Spectrum(indices?[j] ?? j, indices?[j] ?? j,
                    imsIndexMin, imsIndexMax, readCentroids, resolution, minMz, maxMz);
            }
            else
            {
                if (!map.ContainsKey(j))
                {
                    map.Clear();

                    // With Capacity 50 and Count 120, a miss at j = 100 clears the cache and loads
                    // positions 100 to 119; j must be below Count for map[j] to exist.
                    var count = Math.Min(j + Capacity, Count);
                    for (int k = j; k < count; k++)
                    {
                        map.Add(k, rawFile.GetMs2Spectrum(indices?[k] ?? k, indices?[k] ?? k,
                            imsIndexMin, imsIndexMax, readCentroids, resolution, minMz, maxMz));
                    }
                }

                return map[j];
            }
        }

		public override bool HasProfile(int j)
		{
			// Looked up by the mapped raw index, as in GetSpectrum.
			return rawFile.HasMs2Profile(indices?[j] ?? j);
		}

		public override byte GetMassRangeIndex(int i)
		{
			return 0;
		}

		public override double[] GetTimeSpan(int i)
		{
			return rawFile.GetMs2TimeSpan(indices?[i] ?? i);
		}

		public override double GetTime(int i)
		{
			return rawFile.GetMs2Time(indices?[i] ?? i);
		}

	    public override int GetIndexFromRt(double time)
	    {
	        int ind = rawFile.GetMs2IndexFromRt(time);
            // With a subset, the raw MS2 index is converted to a position in indices through
            // ArrayUtils.ClosestIndex.
            return indices == null ? ind : BaseLibS.Num.ArrayUtils.ClosestIndex(indices, ind);
        }

	    public override int Capacity
        {
            // Smaller block than the other layers, so a cache miss reads at most 50 spectra.
            get { return 50; }
	    }
	}
}
