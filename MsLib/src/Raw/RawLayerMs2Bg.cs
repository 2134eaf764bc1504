/*
 * Presents the MS2 spectra of a raw file layer, optionally limited to a subset of scans through
 * indices, with a scaled background subtracted from every peak. Position j maps to raw MS2 index
 * indices[j], or to j itself when indices is null. Time, profile and retention-time queries
 * forward to the raw file the same way. Spectra are read on demand or, when buffered, in blocks of
 * up to Capacity consecutive positions cached in the inherited map.
 */
using BaseLibS.Ms;
using System;

namespace MsLib.Raw
{
    

	public class RawLayerMs2Bg: RawLayer
	{
	    private readonly double backgroundSubtractionFactor;

	    private readonly RawFileLayer rawFile;
		/// <summary>
		/// Positions of this layer into the raw file's MS2 scans; null means position j is MS2 scan
		/// j.
		/// </summary>
		private readonly int[] indices;
		/// <summary>
		/// allMz must be sorted ascending for the binary search in SubtractBg, and bg holds the
		/// background intensity at the same positions.
		/// </summary>
		private readonly double[] allMz;
		private readonly double[] bg;

		public RawLayerMs2Bg(RawFileLayer rawFile, int[] indices, double[] allMz, double[] bg, double backgroundSubtractionFactor)
		{
		    this.rawFile = rawFile;
			this.indices = indices;
			this.allMz = allMz;
			this.bg = bg;
		    this.backgroundSubtractionFactor = backgroundSubtractionFactor;
		}

		/// <summary>
		/// Covers all MS2 scans of the raw file by passing null indices.
		/// </summary>
		public RawLayerMs2Bg(RawFileLayer rawFile, double[] allMz, double[] bg, double backgroundSubtractionFactor)
			: this(rawFile, null, allMz, bg, backgroundSubtractionFactor)
		{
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
                return SubtractBg(rawFile.GetMs2Spectrum(indices?[j] ?? j, readCentroids));
            }
		    else
		    {
                if (!map.ContainsKey(j))
                {
                    map.Clear();

                    // Loads a block starting at j, capped at Count: with Capacity 200 and Count
                    // 250, a miss at j = 100 loads positions 100 to 249. The cache is cleared
                    // first, so only one block is held; j must be below Count, or nothing is
                    // loaded and map[j] throws.
                    var count = Math.Min(j + Capacity, Count);
                    for (int k = j; k < count; k++)
                    {
                        map.Add(k, SubtractBg(rawFile.GetMs2Spectrum(indices?[k] ?? k, readCentroids)));
                    }
                }

                return map[j];
            }
		}

        private Spectrum SubtractBg(Spectrum spectrum)
        {
            var intensities = new float[spectrum.Count];
            for (int k = 0; k < intensities.Length; k++)
            {
                // Each peak mass must occur exactly in allMz: BinarySearch returns a negative
                // number for a missing mass, and indexing bg with it throws.
                var bgInd = Array.BinarySearch(allMz, spectrum.Masses[k]);
                // Subtracts the scaled background and clamps at zero: intensity 100, factor 0.5
                // and background 150 give 25, while background 300 gives 0.
                intensities[k] = (float)Math.Max(0, spectrum.Intensities[k] - backgroundSubtractionFactor * bg[bgInd]);
            }

            // The original mass array is kept; only the intensities are replaced.
            return new Spectrum(spectrum.Masses, intensities);
        }

		public override bool HasProfile(int j)
		{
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
            // With a subset, the raw MS2 index found for the time is turned into a position in
            // indices through ArrayUtils.ClosestIndex.
            return indices == null ? ind : BaseLibS.Num.ArrayUtils.ClosestIndex(indices, ind);
        }

	    public override int Capacity
        {
            // Block size for the buffered cache in GetSpectrum.
            get { return 200; }
	    }
	}
}
