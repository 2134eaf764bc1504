// Stand-in for a deconvolution plug-in, which none can be had: groups the centroid peaks of each spectrum into
// isotope envelopes spaced 1.00335/z apart and reports each envelope as an isotopic cluster with its charge and
// monoisotopic mass. Which envelope peak is the monoisotopic one comes from an averagine (Poisson) isotope pattern
// fitted to the envelope's intensities, so an envelope whose first isotopes are too small to be seen still gets it.
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using DeconPluginLib;

namespace DeconPlugin_IsotopeEnvelope
{
	public class IsotopeEnvelopePlugin : IDeconvolutionPlugin
	{
		private const double isotopeSpacing = 1.00335;
		private const double massProton = 1.00727646688;
		/// <summary>
		/// Expected number of heavy isotopes per dalton of an averagine molecule (C4.9384 H7.7583 N1.3577 O1.4773
		/// S0.0417 per 111.1254 Da).
		/// </summary>
		private const double heavyPerDalton = 6.2e-4;
		/// <summary>
		/// One mass per charge-state cluster seen so far: envelopes of one molecule at several charges share an id.
		/// </summary>
		private readonly List<double> chargeStateMasses = new List<double>();
		private int clusterIndex;

		[Browsable(false)] public string Name => "IsotopeEnvelope";
		[Browsable(false)] public string Description => "Isotope envelopes of centroid peaks spaced 1.00335/z apart";
		[Browsable(false)] public DeconvolutionPluginType Type => DeconvolutionPluginType.SingleSpectra;
		[Browsable(true)] public bool Active { get; set; } = true;
		[Browsable(false)] public bool ReturnsZeroChargeSpectrum => false;
		[Browsable(false)] public bool ReturnsIsotopicClusters => true;
		[Browsable(false)] public bool ReturnsChargeClusters => true;
		[Browsable(true)] public double LowerMass { get; set; } = 500;
		[Browsable(true)] public double UpperMass { get; set; } = 50000;
		[Browsable(true)] public int MaxCharge { get; set; } = 50;
		[Browsable(true)] public double TolerancePpm { get; set; } = 10;
		[Browsable(true)] public int MinPeaks { get; set; } = 3;

		public event EventHandler<(int, double, double[], double[], string)> WriteSpectrumToXml;
		public event EventHandler<(int ms_level, string text)> WriteLogMessage;
		public event EventHandler<List<IsotopicCluster>> WriteFeatures;

		/// <summary>
		/// Reports the spectrum's isotopic clusters through WriteFeatures and returns the zero-charge spectrum:
		/// one monoisotopic mass and summed intensity per cluster, by mass.
		/// </summary>
		public Spectrum DeconvolveSingleSpectrum(Spectrum spectrum)
		{
			List<IsotopicCluster> clusters = FindClusters(spectrum);
			if (clusters.Count > 0)
			{
				WriteFeatures?.Invoke(this, clusters);
			}
			IsotopicCluster[] byMass = clusters.OrderBy(c => c.Mass).ToArray();
			return new Spectrum(spectrum.Index, spectrum.RetentionTimeStart, spectrum.RetentionTimeEnd,
				byMass.Select(c => c.Mass).ToArray(), byMass.Select(c => (float) c.Intensity).ToArray(), spectrum.FileName);
		}

		/// <summary>
		/// Only FullXml plug-ins are handed whole files; this one works spectrum by spectrum.
		/// </summary>
		public void DeconvolveFullMzxmlFile(string mzxmlFileName, double[] retentionTimes)
		{
			throw new NotSupportedException(Name + " deconvolves single spectra.");
		}

		/// <summary>
		/// Takes the peaks from the most intense down; each unused peak seeds the longest run of unused peaks
		/// spaced 1.00335/z apart over the charges up to MaxCharge (on equal length the lower charge), and a run of
		/// at least MinPeaks peaks becomes a cluster.
		/// </summary>
		private List<IsotopicCluster> FindClusters(Spectrum spectrum)
		{
			double[] mz = spectrum.Masses;
			float[] intensities = spectrum.Intensities;
			bool[] used = new bool[mz.Length];
			List<IsotopicCluster> result = new List<IsotopicCluster>();
			foreach (int seed in Enumerable.Range(0, mz.Length).OrderByDescending(i => intensities[i]))
			{
				if (used[seed] || intensities[seed] <= 0)
				{
					continue;
				}
				List<int> best = null;
				int charge = 0;
				for (int z = 1; z <= MaxCharge; z++)
				{
					List<int> members = Envelope(mz, intensities, used, seed, z);
					if (members.Count > (best?.Count ?? 0))
					{
						best = members;
						charge = z;
					}
				}
				if (best == null || best.Count < MinPeaks)
				{
					continue;
				}
				IsotopicCluster cluster = ToCluster(spectrum, best, charge);
				if (cluster.Mass < LowerMass || cluster.Mass > UpperMass)
				{
					continue;
				}
				foreach (int i in best)
				{
					used[i] = true;
				}
				result.Add(cluster);
			}
			return result;
		}

		/// <summary>
		/// The seed and its unused neighbours one isotope step of 1.00335/z apart, on both sides until a step
		/// finds no peak within TolerancePpm; by m/z.
		/// </summary>
		private List<int> Envelope(double[] mz, float[] intensities, bool[] used, int seed, int z)
		{
			List<int> members = new List<int> {seed};
			double step = isotopeSpacing / z;
			foreach (int direction in new[] {-1, 1})
			{
				for (int k = 1;; k++)
				{
					int i = Closest(mz, mz[seed] + direction * k * step);
					if (i < 0 || used[i] || intensities[i] <= 0 || members.Contains(i))
					{
						break;
					}
					members.Add(i);
				}
			}
			members.Sort();
			return members;
		}

		/// <summary>
		/// Index of the peak nearest to target within TolerancePpm, or -1; the masses are ascending.
		/// </summary>
		private int Closest(double[] mz, double target)
		{
			int pos = Array.BinarySearch(mz, target);
			if (pos >= 0)
			{
				return pos;
			}
			pos = ~pos;
			int best = -1;
			double tol = target * TolerancePpm * 1e-6;
			foreach (int i in new[] {pos - 1, pos})
			{
				if (i >= 0 && i < mz.Length && Math.Abs(mz[i] - target) <= tol && (best < 0 || Math.Abs(mz[i] - target) < Math.Abs(mz[best] - target)))
				{
					best = i;
				}
			}
			return best;
		}

		/// <summary>
		/// The averagine pattern is slid along the envelope: the offset whose pattern has the highest cosine
		/// similarity with the observed intensities tells how many isotopes lie below the first observed peak.
		/// </summary>
		private IsotopicCluster ToCluster(Spectrum spectrum, List<int> members, int charge)
		{
			double[] observed = members.Select(i => (double) spectrum.Intensities[i]).ToArray();
			double firstMz = spectrum.Masses[members[0]];
			double firstMass = (firstMz - massProton) * charge;
			double lambda = heavyPerDalton * firstMass;
			int maxOffset = (int) (lambda + 4 * Math.Sqrt(lambda)) + 1;
			int offset = 0;
			double merit = double.NegativeInfinity;
			for (int s = 0; s <= maxOffset; s++)
			{
				double similarity = Cosine(observed, Poisson(lambda, s, observed.Length));
				if (similarity > merit)
				{
					merit = similarity;
					offset = s;
				}
			}
			double[] isotopeIntensities = new double[offset + observed.Length];
			Array.Copy(observed, 0, isotopeIntensities, offset, observed.Length);
			double mass = firstMass - offset * isotopeSpacing;
			return new IsotopicCluster
			{
				RawFile = spectrum.FileName,
				DeconvolutionPlugin = Name,
				ChargeStateCluster = ChargeStateCluster(mass),
				Index = clusterIndex++,
				RtStart = spectrum.RetentionTimeStart,
				RtEnd = spectrum.RetentionTimeEnd,
				SpectrumIndex = spectrum.Index,
				Charge = charge,
				Mass = mass,
				Merit = merit,
				Intensity = observed.Sum(),
				// The mass uncertainty that the m/z tolerance gives at this charge.
				Fwhm = charge * firstMz * TolerancePpm * 1e-6,
				IsotopeIntensities = isotopeIntensities
			};
		}

		private int ChargeStateCluster(double mass)
		{
			int id = chargeStateMasses.FindIndex(m => Math.Abs(m - mass) <= mass * TolerancePpm * 1e-6);
			if (id >= 0)
			{
				return id;
			}
			chargeStateMasses.Add(mass);
			return chargeStateMasses.Count - 1;
		}

		/// <summary>
		/// Poisson probabilities of first, first + 1, ... heavy isotopes.
		/// </summary>
		private static double[] Poisson(double lambda, int first, int count)
		{
			double[] result = new double[count];
			double p = Math.Exp(-lambda);
			for (int k = 0; k < first + count; k++)
			{
				if (k > 0)
				{
					p *= lambda / k;
				}
				if (k >= first)
				{
					result[k - first] = p;
				}
			}
			return result;
		}

		private static double Cosine(double[] a, double[] b)
		{
			double ab = 0, aa = 0, bb = 0;
			for (int i = 0; i < a.Length; i++)
			{
				ab += a[i] * b[i];
				aa += a[i] * a[i];
				bb += b[i] * b[i];
			}
			return aa == 0 || bb == 0 ? 0 : ab / Math.Sqrt(aa * bb);
		}
	}
}
