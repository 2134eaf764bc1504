/*
 * Exposes one ion-mobility slice per position. Every spectrum comes from the same MS2 frame range,
 * frameIndMin to frameIndMax, with position j passed as both bounds of the mobility index range,
 * plus fixed resolution and m/z limits. The position count is the raw file's Ms1MaxNumIms, and
 * time is simply the position, so GetTime, GetTimeSpan and GetIndexFromRt treat the mobility index
 * as a time axis. Buffered reads cache blocks of up to Capacity spectra.
 */
using BaseLibS.Ms;
using System;

namespace MsLib.Raw
{
	public class RawLayerMs2Im: RawLayer
	{
		private readonly RawFileLayer rawFile;
		private readonly int frameIndMin;
		private readonly int frameIndMax;
		private readonly double resolution;
		private readonly double minMz;
		private readonly double maxMz;

		public RawLayerMs2Im(RawFileLayer layer, int frameIndMin, int frameIndMax, double resolution, double minMz, double maxMz)
		{
			rawFile = layer;
			this.frameIndMin = frameIndMin;
			this.frameIndMax = frameIndMax;
			this.resolution = resolution;
			this.minMz = minMz;
			this.maxMz = maxMz;
		}

		public override int Count
		{
			get { return rawFile.Ms1MaxNumIms; }
		}

		public override int MassRangeCount
		{
			get { return 1; }
		}

		public override double[] GetMassRange(int i)
		{
			var massRange = new double[2];
			// The mass range comes from frameIndMin alone, written through out parameters into the
			// two array slots.
			rawFile.GetMs2MassRange(frameIndMin, out massRange[0], out massRange[1]);
			return massRange;
		}

		public override Spectrum GetSpectrum(int j, bool readCentroids)
		{
            if (!Buffered)
            {
                return rawFile.GetMs2Spectrum(frameIndMin, frameIndMax, j, j, readCentroids, resolution, minMz, maxMz);
            }

            if (!map.ContainsKey(j))
            {
                map.Clear();

                // Same block loading as the other layers: Capacity 200 and Count 300 with a miss
                // at j = 250 load positions 250 to 299 after clearing the cache.
                var count = Math.Min(j + Capacity, Count);
                for (int k = j; k < count; k++)
                {
                    map.Add(k, rawFile.GetMs2Spectrum(frameIndMin, frameIndMax, k, k, readCentroids, resolution, minMz, maxMz));
                }
            }

            return map[j];
        }

		public override bool HasProfile(int j)
		{
			// Profile availability is decided by frameIndMin for every position; j is not used.
			return rawFile.HasMs2Profile(frameIndMin);
		}

		public override byte GetMassRangeIndex(int i)
		{
			return 0;
		}

		public override double[] GetTimeSpan(int i)
		{
			// Each position covers a unit-wide span centred on itself, so position 7 spans 6.5 to
			// 7.5.
			return new[] { i - 0.5, i + 0.5 };
		}

		public override double GetTime(int ind)
		{
			return ind;
		}

	    public override int GetIndexFromRt(double time)
	    {
	        // Inverse of GetTime: 7.4 gives 7, and because Math.Round rounds halves to even, 6.5
	        // gives 6.
	        return (int) Math.Round(time);
	    }

	    public override int Capacity
        {
            get { return 200; }
	    }
	}
}
