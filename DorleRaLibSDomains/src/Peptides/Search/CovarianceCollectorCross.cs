/*
 * Gathers score and length pairs per identification class, then computes and caches one covariance
 * matrix per class. Add fills the per-class lists, GetCovariance builds the matrix on first
 * request, and the merge overload replays another collector's pairs through Add.
 */
using System.Collections.Generic;

namespace DorleRaLibS.Domains.Peptides.Search {
	public class CovarianceCollectorCross {
		private readonly Dictionary<byte, List<double>> scores = new Dictionary<byte, List<double>>();
		private readonly Dictionary<byte, List<double>> seqLen = new Dictionary<byte, List<double>>();
		public readonly Dictionary<byte, double[,]> covMatrix = new Dictionary<byte, double[,]>();
		public void Add(double s, double l, byte identificationClass) {
			if (!scores.ContainsKey(identificationClass)) {
				scores.Add(identificationClass, new List<double>());
				seqLen.Add(identificationClass, new List<double>());
			}
			// Each class keeps at most ten million pairs, and any later pair is dropped, including
			// pairs that arrive through the merge overload.
			if (scores[identificationClass].Count < 10000000) {
				scores[identificationClass].Add(s);
				seqLen[identificationClass].Add(l);
			}
		}

		public double[,] GetCovariance(byte identificationClass) {
			// Pairs added after the first call are not reflected, because the cached matrix is
			// reused. A class that was never added stores no entry, so the lookup below throws
			// KeyNotFoundException.
			if (!covMatrix.ContainsKey(identificationClass)) {
				CalcCovariance(identificationClass);
			}
			return covMatrix[identificationClass];
		}

		private void CalcCovariance(byte identificationClass) {
			List<double> list;
			scores.TryGetValue(identificationClass, out list);
			if (list != null) {
				// Row i pairs the i-th score with the i-th length, giving an n-by-2 matrix. The
				// two lists stay the same length because Add appends to both or to neither.
				double[,] m = new double[list.Count, 2];
				for (int i = 0; i < list.Count; i++) {
					m[i, 0] = scores[identificationClass][i];
					m[i, 1] = seqLen[identificationClass][i];
				}
				covMatrix.Add(identificationClass, BaseLibS.Num.NumUtils.CalcCovariance(m));
			}
		}

		public void Add(CovarianceCollectorCross c) {
			foreach (byte bIdType in c.scores.Keys) {
				for (int i = 0; i < c.scores[bIdType].Count; i++) {
					Add(c.scores[bIdType][i], c.seqLen[bIdType][i], bIdType);
				}
			}
		}
	}
}
