// Stand-in for BaseLibS.Ms.Spectrum: a mass spectrum as ascending m/z values with their intensities.
using System;

namespace BaseLibS.Ms {
	public class Spectrum : IDisposable {
		public double[] Masses { get; private set; }
		public float[] Intensities { get; private set; }
		public Spectrum(double[] masses, float[] intensities) {
			Masses = masses;
			Intensities = intensities;
		}
		public int Count => Masses.Length;
		public double GetMass(int i) => Masses[i];
		public float GetIntensity(int i) => Intensities[i];
		public double[] CopyMasses() => (double[])Masses.Clone();
		public float[] CopyIntensities() => (float[])Intensities.Clone();
		public double MinMass => Count == 0 ? double.NaN : Masses[0];
		public double MaxMass => Count == 0 ? double.NaN : Masses[Count - 1];

		/// <summary>Index of the peak nearest to mz, -1 for an empty spectrum; outside the range only if outOfRangeIsInvalid is false.</summary>
		public int GetClosestIndex(double mz, bool outOfRangeIsInvalid) {
			if (Count == 0 || outOfRangeIsInvalid && (mz < MinMass || mz > MaxMass)) return -1;
			int i = Array.BinarySearch(Masses, mz);
			if (i >= 0) return i;
			i = ~i;
			if (i == 0) return 0;
			if (i == Count) return Count - 1;
			return mz - Masses[i - 1] <= Masses[i] - mz ? i - 1 : i;
		}

		public void Dispose() {
			Masses = new double[0];
			Intensities = new float[0];
		}
	}
}
