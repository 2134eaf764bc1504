/*
 * Estimates Pep values for crosslink identifications per type code and cuts them at the configured
 * rate. Within each run group, files are split by recalibration flag. For each query type the code
 * collects correct flag, score and second dimension per spectrum key, builds a BayesianInversion2D
 * per key, writes the fitted values back, corrects them by modification and cleavage groups,
 * derives a per-type limit, and rescales the other queries and groups onto the first one's limit.
 * The cross-run path then scales values so the mean below the limit is 0.01, stores limit, count
 * and covariance per type in the combined folder, and applies the cut. The split-spectrum path
 * reads those files and scales its values onto the stored limit before its own cut, so it must run
 * afterwards; every step rereads and rewrites the identification files, and each scaling
 * multiplies what the previous step left.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BaseLibS.Mol;
using BaseLibS.Ms;
using BaseLibS.Ms.Search;
using BaseLibS.Num;
using BaseLibS.Param;
using BaseLibS.Util;
using DorleRaLibS.Base;
using DorleRaLibS.Domains.Peptides.Basic;
using DorleRaLibS.Domains.Peptides.Data;
using MsLib.Search;
using MsLib.Util;

namespace DorleRaLibS.Domains.Peptides.Search {
    /// <summary>
    /// The class keeps no instance state. Its static methods exchange data through each run's
    /// identification files, which every correcting step reads, changes and writes back, so the
    /// order of calls decides what each later step sees.
    /// </summary>
    public class AndromedaEnhancementCrossSeparateFDR {
	    /// <summary>
	    /// Type codes walked by every per-type loop below; an entry is matched to one of them
	    /// through the value GetDiffCrosslinkIdentificationType returns for it.
	    /// </summary>
	    private static readonly byte[] AllIdTypes = {0, 1, 2};

	    private const bool PerFileThresholding = false;
	    /// <summary>
	    /// One stored limit file name per type code, chosen by GetPepLimitCrossFile; writer and
	    /// reader join it to the same combined folder, so the split-spectrum run finds exactly what
	    /// the cross-run wrote.
	    /// </summary>
	    private const string PepLimitCrossFileName0 = "pepLimitCross0";
	    private const string PepLimitCrossFileName1 = "pepLimitCross1";
	    private const string PepLimitCrossFileName2 = "pepLimitCross2";

		/// <summary>
		/// Fits and calibrates error probabilities for every type, writes the calibrated limit with
		/// its covariance of each type with hits to the combined folder for a later split-spectrum
		/// run, then applies the rate cut. Calibration must run before the cut because the cut
		/// reads the stored values.
		/// </summary>
		public static void FdrThresholdingCross(string mqparFile, int nthreads, string combinedFolder) {

		    DorleRaParams mqpar = DorleRaParams.Read(mqparFile);

		    // Each file's recalibration flag decides whether it falls into the recalibrated or the
		    // non-recalibrated subgroup of its run group in every later split; the run layer is
		    // opened only to read this flag and is disposed at once.
		    var isRecal = new bool[mqpar.FilePaths.Length];
		    for (int i = 0; i < mqpar.FilePaths.Length; i++) {
				RunLayer rl = new Run(mqpar.FilePaths[i]).GetPosLayer();
		        isRecal[i] = rl.PeakListLayer.IsRecalibrated;
				rl.Dispose();
		    }

		    // Shared by every counting call below: each per-file covariance collector is merged
		    // into it, and its per-type covariance is then used by the fit and written to disk.
		    CovarianceCollectorCross cc = new CovarianceCollectorCross();

		    // Must run before the fit, because it fills cc and yields the per-type data count the
		    // fit receives; a type with no data gets int.MinValue.
		    Dictionary<byte, int> ndata = CountPepDataNormal(mqpar, isRecal, cc, nthreads, AllIdTypes);
		    // Fits, corrects and rescales the values of every run group and query; the returned
		    // per-type limits are those of the first run group, onto which all other groups were
		    // scaled.
		    Dictionary<byte, double> globalPepThresholding = PepCalcNormal(mqpar, nthreads, isRecal, ndata, cc, null, false, AllIdTypes);

		    foreach (byte idtypePep in AllIdTypes) {
		        // Rescales every file's values of this type so that the mean of those at or below
		        // the limit becomes 0.01, and returns the factor so the limit can be scaled by the
		        // same amount.
		        double pepcal = GlobalPepCalibration(mqpar, globalPepThresholding, nthreads, idtypePep);

		        double pepLimit;
		        // A type missing from the dictionary leaves pepLimit at 0, and the product stays
		        // 0. Example: a limit of 0.02 with a factor of 1.5 stores 0.03.
		        globalPepThresholding.TryGetValue(idtypePep, out pepLimit);
		        pepLimit *= pepcal;

		        // A type without hits has no covariance, so no limit is written for it.
		        if (cc.covMatrix.ContainsKey(idtypePep)) {
		            WritePepLimitsCross(cc, pepLimit, ndata, combinedFolder,idtypePep);
		        }

		    }
		    // The cut works on the values already fitted and scaled above; the limit files just
		    // written are not read here.
		    FdrThresholdingNormal(mqpar, isRecal, nthreads, AllIdTypes);
		}

	    /// <summary>
	    /// Second entry point, for split-spectrum sets. It reads back each type's limit, count and
	    /// covariance written by FdrThresholdingCross into the same combined folder, so that method
	    /// must have run first and left a file for every type, or the reader fails. The fit then
	    /// uses the stored covariance and count instead of collecting them anew, and the values are
	    /// scaled onto the stored limit before the cut.
	    /// </summary>
	    public static void FdrThresholdingSpCross(string mqparFile, int nthreads, string combinedFolder) {
		    DorleRaParams mqpar = DorleRaParams.Read(mqparFile);

		    var isRecal = new bool[mqpar.FilePaths.Length];
		    for (int i = 0; i < mqpar.FilePaths.Length; i++) {
			    RunLayer rl = new Run(mqpar.FilePaths[i]).GetPosLayer();
			    isRecal[i] = rl.PeakListLayer.IsRecalibrated;
			    rl.Dispose();
		    }

		    // Filled by ReadPepLimitsCross with one entry per type; reading the same type twice
		    // would throw on Add.
		    Dictionary<byte, int> ndata = new Dictionary<byte, int>();
		    Dictionary<byte, double> pep = new Dictionary<byte, double>();
		    Dictionary<byte, double[,]> cov = new Dictionary<byte, double[,]>();
		    foreach (byte idType in AllIdTypes) {
			    double[,] covMatrix = ReadPepLimitsCross(combinedFolder, ref pep, ref ndata, idType);
			    cov.Add(idType, covMatrix);
		    }


		    // With the split-spectrum flag set and no collector, each fit takes its covariance
		    // from cov and its data count from the stored ndata.
		    Dictionary<byte, double> globalPepThresholding = PepCalcNormal(mqpar, nthreads, isRecal, ndata, null, cov, true,
			    AllIdTypes);

		    foreach (byte idtypePep in AllIdTypes) {

			    double pepLimitCalc;
			    globalPepThresholding.TryGetValue(idtypePep, out pepLimitCalc);
			    double pepLimit;
			    pep.TryGetValue(idtypePep, out pepLimit);
			    // Ratio of the stored calibrated limit to the limit just computed. Example: stored
			    // 0.03 over computed 0.015 gives 2, so every value of that type in every file
			    // doubles and the new limit lands on 0.03. A type missing from either dictionary
			    // reads as 0 here.
			    CorrectPepSpCross(mqpar, ArrayUtils.ConsecutiveInts(mqpar.FilePaths.Length), pepLimit / pepLimitCalc,
				    nthreads, idtypePep);
			


		    }
		    // The cut runs after the rescale, so its thresholds are derived from the final values.
		    FdrThresholdingSpCross(mqpar, isRecal, nthreads, AllIdTypes);

	    }

	    /// <summary>
	    /// Reads the six-line layout that WritePepLimitsCross produces: limit, data count, then the
	    /// 2×2 covariance row by row. A missing first or second line raises
	    /// InvalidOperationException with the message given.
	    /// </summary>
	    private static double[,] ReadPepLimitsCross(string combinedFolder, ref Dictionary<byte, double> pep, ref Dictionary<byte, int> count, byte idType) {
		    string filename = combinedFolder + Path.DirectorySeparatorChar + GetPepLimitCrossFile(idType);
		    var sr = new StreamReader(filename);
		    pep.Add(idType, Parser.Double((sr.ReadLine() ?? throw new InvalidOperationException("Make sure to have the right pepLimitCross on the combined folder"))));
		    count.Add(idType, int.Parse(sr.ReadLine() ?? throw new InvalidOperationException("Make sure to have the right pepLimitCross on the combined folder")));
		    // The entry order [0,0], [0,1], [1,0], [1,1] must match the write order in
		    // WritePepLimitsCross, or the covariance comes back transposed or scrambled.
		    var covMatrix = new double[2, 2];
		    covMatrix[0, 0] = Parser.Double(sr.ReadLine());
		    covMatrix[0, 1] = Parser.Double(sr.ReadLine());
		    covMatrix[1, 0] = Parser.Double(sr.ReadLine());
		    covMatrix[1, 1] = Parser.Double(sr.ReadLine());
		    sr.Close();

		    return covMatrix;
	    }

	    /// <summary>
	    /// Writes in the order ReadPepLimitsCross expects, using Parser for the number text on both
	    /// sides so the format round-trips; count must contain idType, or the indexer throws
	    /// KeyNotFoundException.
	    /// </summary>
	    private static void WritePepLimitsCross(CovarianceCollectorCross cc, double pep, Dictionary<byte, int> count,
		    string combinedFolder, byte idType) {
		    double[,] cov = cc.GetCovariance(idType);

		    string filename = combinedFolder + Path.DirectorySeparatorChar + GetPepLimitCrossFile(idType);
		    var sw = new StreamWriter(filename);
		    sw.WriteLine(Parser.ToString(pep));
		    sw.WriteLine(Parser.ToString(count[idType]));
		    sw.WriteLine(Parser.ToString(cov[0, 0]));
		    sw.WriteLine(Parser.ToString(cov[0, 1]));
		    sw.WriteLine(Parser.ToString(cov[1, 0]));
		    sw.WriteLine(Parser.ToString(cov[1, 1]));
		    sw.Close();
	    }

		/// <summary>
		/// Maps type codes 0 to 2 to their file names; any other code yields null, which string
		/// concatenation turns into an empty name, so the joined path ends at the separator.
		/// </summary>
		private static string GetPepLimitCrossFile(byte idType) {
		    switch (idType) {
			    case 0:
				    return PepLimitCrossFileName0;
			    case 1:
				    return PepLimitCrossFileName1;
			    case 2:
				    return PepLimitCrossFileName2;
			    default:
				    return null;
		    }

	    }

	    // normalize pep scores of different MS runs to be comparable: remove effect of run length, amount of peptide, different technologies, etc.
	    private static double GlobalPepCalibration(BasicParams mqpar, Dictionary<byte, double> pepLimits, int nthreads, byte idType) {
	        double sumPep = 0;
	        double count = 0;
		    double pepLimit;
			pepLimits.TryGetValue(idType, out pepLimit);
	        // Gathers the sum and the count of values of this type at or below the limit over
	        // every file in the parameters, for all three query types. Example: 400 hits summing
	        // to 2.0 give a mean of 0.005, so the factor is 0.01 / 0.005 = 2.
	        CountPepNormal(mqpar, ref sumPep, ref count, pepLimit, nthreads, idType);
	        // If no hit passes the limit, there is no mean to scale by, and the values stay as they are.
	        double pepFactor = sumPep / count;
	        double multi = count > 0 ? 0.01 / pepFactor : 1; // choose scaling such that mean pep will be 0.01
	        // The factor is applied to every file in the parameters, not to one run group.
	        CorrectPepNormal(mqpar, ArrayUtils.ConsecutiveInts(mqpar.FilePaths.Length), multi, nthreads, idType); // correct the peps
	        return multi;
	    }

		/// <summary>
		/// Correcting peptides for general estimated error rate.
		/// Not important for the d-score.
		/// Only important for the comparision of results between different MS runs.
		/// </summary>
		private static void CorrectPepNormal(BasicParams mqpar, IList<int> fileInds, double factor, int nthreads, byte idType)
		{
			// Each query type is rewritten on its own; the three calls are independent, and each
			// rewrites its files in parallel.
			CorrectPep(mqpar, fileInds, QueryType.Multiplet, factor, nthreads, idType);
			CorrectPep(mqpar, fileInds, QueryType.Isotope, factor, nthreads, idType);
			CorrectPep(mqpar, fileInds, QueryType.Peak, factor, nthreads, idType);
		}

	    private static void CountPepNormal(BasicParams mqpar, ref double sumPep, ref double count, double pepLimit,
		    int nthreads, byte idType) {
			// The sum and count accumulate over all three query types, so the caller must pass
			// them in at zero.
			CountPep(mqpar, QueryType.Multiplet, ref sumPep, ref count, pepLimit, nthreads, idType);
			CountPep(mqpar, QueryType.Isotope, ref sumPep, ref count, pepLimit, nthreads, idType);
			CountPep(mqpar, QueryType.Peak, ref sumPep, ref count, pepLimit, nthreads, idType);
	    }

	    /// <summary>
	    /// Splits the run group's file indices by recalibration flag, then fits either the normal
	    /// sets or the split-spectrum sets; cc is used only by the normal path and cov only by the
	    /// split-spectrum path.
	    /// </summary>
	    private static Dictionary<byte, double> CalcPep2Normal(DorleRaParams mqpar, IEnumerable<int> fileInds, int nthreads,
		    IList<bool> isRecal, Dictionary<byte, int> ndata, CovarianceCollectorCross cc, Dictionary<byte, double[,]> cov, bool doesSpCrosslink, byte[] allIdTypes) {
		    var recalFileInds = new List<int>();
		    var nonRecalFileInds = new List<int>();
		    foreach (int fileInd in fileInds) {
			    if (isRecal[fileInd]) {
				    recalFileInds.Add(fileInd);
			    } else {
				    nonRecalFileInds.Add(fileInd);
			    }
		    }
		    if (doesSpCrosslink)
			    return CalcPepSp(mqpar, recalFileInds, nonRecalFileInds, nthreads, ndata, cov, allIdTypes);

	        return CalcPepNormal(mqpar, recalFileInds, nonRecalFileInds, nthreads, ndata, cc, allIdTypes);
	    }

	    /// <summary>
	    /// Splits the group's files by recalibration flag for counting; the split decides which
	    /// queries are counted for each subgroup.
	    /// </summary>
	    private static Dictionary<byte, int> CountPepData2Normal(DorleRaParams mqpar, IEnumerable<int> fileInds, bool[] isRecal, CovarianceCollectorCross cc, int nthreads, byte[] allIdTypes) {
		    var recalFileInds = new List<int>();
		    var nonRecalFileInds = new List<int>();
		    foreach (int fileInd in fileInds) {
			    if (isRecal[fileInd]) {
				    recalFileInds.Add(fileInd);
			    } else {
				    nonRecalFileInds.Add(fileInd);
			    }
		    }
		    return CountPepDataNormal(mqpar, recalFileInds, nonRecalFileInds, cc, nthreads, allIdTypes);
		}

	    /// <summary>
	    /// Applies the cut per run group: each group's selection holds, per query type, the kept
	    /// indices per file, and every listed file is reopened, reduced to those indices and
	    /// written back.
	    /// </summary>
	    private static void FdrThresholdingNormal(DorleRaParams mqpar, IList<bool> isRecal, int nthreads, byte[] allIdTypes) {
			Dictionary<string, int[]> nameMapping = MsmsFileWriting.GetNameMapping(mqpar);

			// Each mapping value lists the file indices of one run group; groups are thresholded
			// independently of one another.
			int[][] runs = nameMapping.Values.ToArray();

			foreach (int[] run in runs) {
				Dictionary<QueryType, Dictionary<string, List<int>>>[] selected = FdrThresholding2Normal(mqpar, run, isRecal, nthreads, allIdTypes, false);

				foreach (Dictionary<QueryType, Dictionary<string, List<int>>> sel in selected) {
					foreach (QueryType type in sel.Keys) {
						sel.TryGetValue(type, out var dicts);
						if (dicts == null) continue;
						foreach (string key in dicts.Keys) {
							RunLayer rl = new Run(key).GetPosLayer();
							IdentificationsCross identifications = rl.GetIdentificationsCross(type);
							dicts.TryGetValue(key, out var res);
							// A file without a list is written back unchanged.
							if (res != null) identifications.Extract(res.ToArray());
							identifications.Write();
						}
					}
				}
			}
		}

		/// <summary>
		/// Counts per run group, then takes for each type the rounded median over groups of the
		/// positive group values. Example: groups giving 120, 80 and 0 keep 120 and 80, for a
		/// median of 100. A type with no positive group gets int.MinValue.
		/// </summary>
		private static Dictionary<byte, int> CountPepDataNormal(DorleRaParams mqpar, bool[] isRecal, CovarianceCollectorCross cc,
			int nthreads, byte[] allIdTypes) {

			Dictionary<string, int[]> nameMapping = MsmsFileWriting.GetNameMapping(mqpar);

			int[][] runs = nameMapping.Values.ToArray();

			var counts = new Dictionary<byte, List<int>>(allIdTypes.Length);
			foreach (byte idType in allIdTypes) {
				counts.Add(idType, new List<int>());
			}

			var res = new Dictionary<byte, int>(allIdTypes.Length);
			foreach (int[] run in runs) {
				Dictionary<byte, int> ndata = CountPepData2Normal(mqpar, run, isRecal, cc, nthreads, allIdTypes);

				foreach (byte type in ndata.Keys) {
					ndata.TryGetValue(type, out var n);
					// Both zero and int.MinValue group results fail this test and are left out of
					// the median.
					if (n > 0) {
						counts[type].Add(n);
					}
				}
			}

			foreach (byte idType in allIdTypes) {
				counts.TryGetValue(idType, out var count);
				if (count != null) res.Add(idType, count.Count == 0 ? int.MinValue : (int)Math.Round(ArrayUtils.Median(count)));
			}

			return res;
		}

		/// <summary>
		/// Fits every run group, then scales groups 1 onward type by type so that their limit
		/// matches group 0. Example: a group 0 limit of 0.02 and a group 1 limit of 0.04 give a
		/// factor of 0.5, halving every value of that type in group 1's files for all three
		/// queries, or in their split-spectrum sets.
		/// </summary>
		private static Dictionary<byte, double> PepCalcNormal(DorleRaParams mqpar, int nthreads, IList<bool> isRecal,
		    Dictionary<byte, int> ndata, CovarianceCollectorCross cc, Dictionary<byte, double[,]> cov, bool doesSpCrossSearch, byte[] allIdTypes) {

			Dictionary<string, int[]> nameMapping = MsmsFileWriting.GetNameMapping(mqpar);

			int[][] runs = nameMapping.Values.ToArray();

			var pepCalc = new Dictionary<byte, double>[runs.Length];
		    for (int q = 0; q < runs.Length; q++) {
				pepCalc[q] = CalcPep2Normal(mqpar, runs[q], nthreads, isRecal, ndata, cc, cov, doesSpCrossSearch, allIdTypes);
			}

			// Group 0's limits in the order of allIdTypes; a type absent from the dictionary reads
			// as 0.
			var firstDict = new double[allIdTypes.Length];
		    int j = 0;
			foreach (byte id in allIdTypes) {
				pepCalc[0].TryGetValue(id, out double val);
				firstDict[j] = val;
				j++;
			}

			for (int k = 1; k < runs.Length; k++) {
				var otherDict = new double[allIdTypes.Length];
				int m = 0;
				foreach (byte id in allIdTypes) {
					pepCalc[k].TryGetValue(id, out double val);
					otherDict[m] = val;
					m++;
				}

				// The normal path rescales the three query types of the group's files; the
				// split-spectrum path rescales their split-spectrum sets.
				if (!doesSpCrossSearch) {
					for (int q = 0; q < allIdTypes.Length; q++)
						CorrectPepNormal(mqpar, runs[k], firstDict[q] / otherDict[q], nthreads, allIdTypes[q]);
				}
				else {
					for (int q = 0; q < allIdTypes.Length; q++) {
						CorrectPepSpCross(mqpar, runs[k], firstDict[q] / otherDict[q], nthreads, allIdTypes[q]);
					}

				    
				}
				
			}

		    // Group 0's limits are returned and serve as the shared reference.
		    if (pepCalc.Length != 0) {
			    return pepCalc[0];
		    }

		    pepCalc[0] = new Dictionary<byte, double>();
		    foreach (byte type in allIdTypes) {
			    pepCalc[0].Add(type, double.NaN);
		    }
		    return pepCalc[0];

		}

	    /// <summary>
	    /// Splits the group's files by recalibration flag and runs the per-type cut with per-file
	    /// thresholds switched off.
	    /// </summary>
	    private static Dictionary<QueryType, Dictionary<string, List<int>>>[] FdrThresholding2Normal(DorleRaParams mqpar, IEnumerable<int> fileInds, IList<bool> isRecal,
				    int nthreads, byte[] allIdTypes, bool doesSpCross) {
			
			var recalFileInds = new List<int>();
			var nonRecalFileInds = new List<int>();
			foreach (int fileInd in fileInds) {
				if (isRecal[fileInd]) {
					recalFileInds.Add(fileInd);
				} else {
					nonRecalFileInds.Add(fileInd);
				}
			}
			return FdrThresholdingNormal(mqpar, recalFileInds, nonRecalFileInds, false, nthreads, allIdTypes, doesSpCross);
		}

		/// <summary>
		/// Sets each entry's value from the fitted inversion for its key, evaluated at the score
		/// (delta score when useDeltaScore is set, otherwise the top peptide's score) and the
		/// second dimension. The key is built the same way as in PepCalc, so fitted keys and
		/// looked-up keys match. Entries whose scan number has no MS2 index keep their value, and
		/// the whole set is written back once at the end.
		/// </summary>
		private static void SetPep(RawFileLayer rfl, IdentificationsCross identifications, IDictionary<Ms2KeyCross, BayesianInversion2D> inversions, bool useDeltaScore, bool isTims){
		    for (int i = 0; i < identifications.Count; i++) {
			    AndromedaPeptide ap = identifications.GetPeptidesAt(i)[0];
			    int scanNum = identifications.ScanNumbers[i];

			    Ms2KeyCross key;
			    // With TIMS data every entry shares the same analyzer, fragmentation and signal
			    // part of the key, so only the type splits the fit.
			    if (isTims) {
				    key = new Ms2KeyCross(MassAnalyzerEnum.TIMS, FragmentationTypeEnum.TIMS, SignalType.Profile,
					    identifications.GetCrosslinkIdentificationType(i), true);
			    } else {
				    int ms2index = rfl.GetMs2IndexFromScanNumber(scanNum);

				    if (ms2index < 0) continue;

				    key = new Ms2KeyCross(rfl.GetMs2MassAnalyzer(ms2index), rfl.GetMs2FragmentationType(ms2index),
					    rfl.HasMs2Profile(ms2index) ? SignalType.Profile : SignalType.Centroid,
					    identifications.GetCrosslinkIdentificationType(i), true);
			    }

			    // The indexer throws KeyNotFoundException if no inversion was fitted for this key.
			    ap.Pep = inversions[key].GetValue(useDeltaScore ? identifications.GetDeltaScore(i) : ap.Score,
					    ap.GetSecondDimension());
		    }
		    identifications.Write();
	    }

		/// <summary>
		/// Split-spectrum counterpart of SetPep, working on the file's split-spectrum set with the
		/// same key rule and lookup.
		/// </summary>
		private static void SetPepSpCross(RawFileLayer rfl, IdentificationsSpCross identifications, IDictionary<Ms2KeyCross, BayesianInversion2D> inversions, bool useDeltaScore, bool isTims) {
			for (int i = 0; i < identifications.Count; i++) {
				AndromedaPeptide ap = identifications.GetPeptidesAt(i)[0];
				int scanNum = identifications.ScanNumbers[i];

				Ms2KeyCross key;
				if (isTims) {
					key = new Ms2KeyCross(MassAnalyzerEnum.TIMS, FragmentationTypeEnum.TIMS, SignalType.Profile,
						identifications.GetCrosslinkIdentificationType(i), true);
				} else {
					int ms2index = rfl.GetMs2IndexFromScanNumber(scanNum);

					if (ms2index < 0) continue;

					key = new Ms2KeyCross(rfl.GetMs2MassAnalyzer(ms2index), rfl.GetMs2FragmentationType(ms2index),
						rfl.HasMs2Profile(ms2index) ? SignalType.Profile : SignalType.Centroid,
						identifications.GetCrosslinkIdentificationType(i), true);
				}

				ap.Pep = inversions[key].GetValue(useDeltaScore ? identifications.GetDeltaScore(i) : ap.Score, ap.GetSecondDimension());

				
			}
			identifications.Write();
		}

	    /// <summary>
	    /// Returns the indices of entries of this type whose top value is at or below the
	    /// threshold. Other types are left out here and are picked up when the caller runs the same
	    /// cut for their own type, after which FillDicts joins the lists per file. Indices come out
	    /// ascending within one type.
	    /// </summary>
	    private static List<int> ApplyReverseHitThreshold(IdentificationsCross identifications, double pepThreshold, byte idType){
		    int count = identifications.Count;
            
		    List<int> selectedIndices = new List<int>();

		    for (int i = 0; i < count; i++) {
			  
			    AndromedaPeptide bestAndromedePeptide = identifications.GetPeptidesAt(i)[0];
                if (idType == identifications.GetCrosslinkIdentificationType(i).GetDiffCrosslinkIdentificationType()) {
                    if (bestAndromedePeptide.Pep <= pepThreshold)
                        selectedIndices.Add(i);
				}
				

		    }

		    return selectedIndices;
	    }

	    /// <summary>
	    /// Split-spectrum counterpart of ApplyReverseHitThreshold, with the same type filter and
	    /// the same at-or-below rule.
	    /// </summary>
	    private static List<int> ApplyReverseHitThresholdSpCross(IdentificationsSpCross identifications,
		    double pepThreshold, byte idType) {
		    int count = identifications.Count;

		    List<int> selectedIndices = new List<int>();

		    for (int i = 0; i < count; i++) {
			    AndromedaPeptide bestAndromedePeptide = identifications.GetPeptidesAt(i)[0];
			    if (idType == identifications.GetCrosslinkIdentificationType(i).GetDiffCrosslinkIdentificationType()) {
				    if (bestAndromedePeptide.Pep <= pepThreshold)
					    selectedIndices.Add(i);
			    }

		    }

		    return selectedIndices;
	    }

	    /// <summary>
	    /// Cut for one query type and one type code over a list of files. When the target rate is
	    /// below 1, values and correct flags are gathered in parallel, one global threshold is
	    /// found on the pooled values and one per file on each file's own values. At a rate of 1 or
	    /// more, every threshold is double.MaxValue and each entry of the type is kept.
	    /// perFileThreshold chooses which threshold a file uses.
	    /// </summary>
	    private static Dictionary<string, List<int>> FdrThresholdingNormal(DorleRaParams mqpar, IList<int> fileInds, QueryType type, bool perFileThreshold,
		    int nthreads, byte idType){

			string[] rawFiles = ArrayUtils.SubArray(mqpar.FilePaths, fileInds);
			var pepVals = new double[rawFiles.Length][];
            double pepThreshVal;
			double[] pepThreshVals = new double[rawFiles.Length];
			var correct = new bool[rawFiles.Length][];

			var fileNameAndselectedIndices = new Dictionary<string, List<int>>();
			var selected = new Dictionary<string, List<int>>();
			double peptideFdr = mqpar.psmFdrCrosslink;
		    if (peptideFdr < 1) {
		        // preprocessing
		        var preprocessing = new ThreadDistributor(nthreads, rawFiles.Length,
		            i => GetPepVals(i, type, pepVals, correct, rawFiles[i], idType));
		        // Each worker writes only its own slot i of pepVals and correct, so no lock is
		        // needed.
		        preprocessing.Start();

			    pepThreshVal = GetPepThreshVal(ArrayUtils.Concat(pepVals), ArrayUtils.Concat(correct),
		            peptideFdr);
		        for (int i = 0; i < pepThreshVals.Length; i++) {
		            pepThreshVals[i] = GetPepThreshVal(pepVals[i], correct[i], peptideFdr);
		        }
		    }
		    else {
			    for (int i = 0; i < rawFiles.Length; i++) {
				    pepThreshVals[i] = double.MaxValue;
			    }
			    pepThreshVal = double.MaxValue;
		    }

		    // Runs serially because FdrThresholdingNormal2 adds to the shared dictionary without a
		    // lock.
		    for (int i = 0; i < rawFiles.Length; i++) {
		        FdrThresholdingNormal2(type, pepThreshVals[i], perFileThreshold, pepThreshVal, rawFiles[i], idType, fileNameAndselectedIndices);
		    }

		    // Sorting
			foreach (KeyValuePair<string, List<int>> keyValuePair in fileNameAndselectedIndices) {
				// Keys in fileNameAndselectedIndices are unique and selected starts empty, so
				// every pair goes through the Add branch and the result holds the same list
				// objects.
				if (selected.ContainsKey(keyValuePair.Key)) {
					selected.TryGetValue(keyValuePair.Key, out var lst);
					lst?.AddRange(keyValuePair.Value);
				}
				else {
					selected.Add(keyValuePair.Key, keyValuePair.Value);
				}
			}
			return selected;
	    }

		/// <summary>
		/// Split-spectrum cut for one type. A threshold is found per file in parallel, and the
		/// global threshold is their median rather than a pooled value as in the normal path.
		/// Example: per-file thresholds of 0.01, 0.02 and 0.05 give 0.02. At a rate of 1 or more,
		/// every entry of the type passes.
		/// </summary>
		private static Dictionary<string, List<int>> FdrThresholdingSpCross(DorleRaParams mqpar, IList<int> fileInds, bool perFileThreshold, int nthreads, byte idType) {
			string[] rawFiles = ArrayUtils.SubArray(mqpar.FilePaths, fileInds);

			var pepThreshVals = new double[rawFiles.Length];
			double peptideFdr = mqpar.psmFdrCrosslink;

			var fileNameAndselectedIndices = new Dictionary<string, List<int>>();
			var selected = new Dictionary<string, List<int>>();
			double pepThreshVal;
			if (peptideFdr < 1) {
				var distributor2 = new ThreadDistributor(nthreads, rawFiles.Length, i => FdrThresholdingSpCross1(i, mqpar, pepThreshVals, rawFiles, idType));
				distributor2.Start();
				// A file with no entries contributes 1.0, and one with entries but none of this
				// type contributes 0.0; both take part in the median.
				pepThreshVal = ArrayUtils.Median(pepThreshVals);
			} else {				
				for (int i = 0; i < rawFiles.Length; i++) {
					pepThreshVals[i] = double.MaxValue;
				}
				pepThreshVal = double.MaxValue;
			}
			// Application runs in parallel, so FdrThresholdingSpCross2 locks the shared dictionary
			// before adding.
			var distributor = new ThreadDistributor(nthreads, rawFiles.Length, i => FdrThresholdingSpCross2(pepThreshVals[i], perFileThreshold, pepThreshVal, rawFiles[i], idType, fileNameAndselectedIndices));
			distributor.Start();

			// Sorting
			foreach (KeyValuePair<string, List<int>> keyValuePair in fileNameAndselectedIndices) {
				if (selected.ContainsKey(keyValuePair.Key)) {
					selected.TryGetValue(keyValuePair.Key, out var lst);
					lst?.AddRange(keyValuePair.Value);
				} else {
					selected.Add(keyValuePair.Key, keyValuePair.Value);
				}
			}
			return selected;
		}

		/// <summary>
		/// Split-spectrum counterpart of the per-group cut: each file's split-spectrum set is read,
		/// reduced to its kept indices and written back. With the split-spectrum flag, each
		/// selection dictionary holds only the Multiplet key, so a file's list is applied once for
		/// each dictionary that names it.
		/// </summary>
		private static void FdrThresholdingSpCross(DorleRaParams mqpar, IList<bool> isRecal, int nthreads, byte[] allIdTypes) {

			Dictionary<string, int[]> nameMapping = MsmsFileWriting.GetNameMapping(mqpar);

			int[][] runs = nameMapping.Values.ToArray();

			foreach (int[] run in runs) {
			    
			    Dictionary<QueryType, Dictionary<string, List<int>>>[] selected =
			        FdrThresholding2Normal(mqpar, run, isRecal, nthreads, allIdTypes, true);

			    foreach (Dictionary<QueryType, Dictionary<string, List<int>>> sel in selected) {
			        foreach (QueryType type in sel.Keys) {
			            sel.TryGetValue(type, out var dicts);
			            if (dicts == null) continue;
			            foreach (string key in dicts.Keys) {
			                RunLayer rl = new Run(key).GetPosLayer();
			                IdentificationsSpCross identifications = rl.GetIdentificationsSpCross();
			                // The set is read before Extract here, whereas the normal path
			                // extracts directly from the set it gets.
			                identifications.Read();
			                dicts.TryGetValue(key, out var res);
			                if (res != null) identifications.Extract(res.ToArray());
			                identifications.Write();
			            }
			        }
			    }
			}
		}

		/// <summary>
		/// Walks the values in ascending order while counting correct entries. At each rank the
		/// rate is wrong over correct so far, and the largest value at any rank whose rate meets
		/// the target is returned, or 0 if none does. Example: sorted 0.001 T, 0.002 T, 0.003 F,
		/// 0.004 T with target 0.25 give rates 0, 0, 0.5 and 0.33, so the result is 0.002. Leading
		/// wrong entries give 1/0, which is infinity and never qualifies.
		/// </summary>
		private static double GetPepThreshVal(double[] peps, bool[] correct, double peptideFdr){
		    int count = peps.Length;
			int[] order = ArrayUtils.Order(peps);
            
			double nCorrect = 0;
			var pepThresholds = new List<double>();
			for (int i = 0; i < count; i++) {
				int index = order[i];
				bool isCorrect = correct[index];
				if (isCorrect) {
					nCorrect++;
				}
				double nIncorrect = i + 1 - nCorrect;
				double currentFdr = nIncorrect / nCorrect;
				if (currentFdr <= peptideFdr) {
					pepThresholds.Add(peps[index]);
				}

			}
			return pepThresholds.Count > 0 ? ArrayUtils.Max(pepThresholds.ToArray()) : 0.0;
		}

	    /// <summary>
	    /// Fills slot i with this file's values and correct flags for the type, so the parallel
	    /// callers never share a slot.
	    /// </summary>
	    private static void GetPepVals(int i, QueryType type, double[][] pepVals, bool[][] correct, string filename, byte idType) {
			RunLayer rl = new Run(filename).GetPosLayer();
			pepVals[i] = FindReverseHitThresholdValue(rl.GetIdentificationsCross(type), out correct[i], idType);
			rl.Dispose();
	    }

		/// <summary>
		/// Fills slot i with the file's own threshold, computed from its split-spectrum set at the
		/// configured rate.
		/// </summary>
		private static void FdrThresholdingSpCross1(int i, DorleRaParams mqpar, IList<double> pepThreshVals, IList<string> rawFiles, byte idType) {
			RunLayer rl = new Run(rawFiles[i]).GetPosLayer();
			pepThreshVals[i] = FindReverseHitThresholdValueSpCross(rl.GetIdentificationsSpCross(), mqpar.psmFdrCrosslink, idType);
            rl.Dispose();
        }

		/// <summary>
		/// Same walk as GetPepThreshVal, limited to entries of this type. An empty set yields 1.0,
		/// while a set with no entries of this type yields 0.0.
		/// </summary>
		private static double FindReverseHitThresholdValueSpCross(IdentificationsSpCross identifications, double peptideFdr, byte idType) {
			int count = identifications.Count;
			if (count == 0) {
				return 1.0;
			}

			// Only entries of this type take part in the ratio below.
			var peps = new List<double>();
			var correct = new List<bool>();
			for (int i = 0; i < count; i++) {
				if (identifications.GetCrosslinkIdentificationType(i).GetDiffCrosslinkIdentificationType() == idType) {
					peps.Add(identifications.GetPeptidesAt(i)[0].Pep);
					correct.Add(identifications.IsHighestScoringCorrect(i));
				}
			}

			int[] order = ArrayUtils.Order(peps);
            
			double nCorrect = 0;
			var pepThresholds = new List<double>();
			for (int i = 0; i < order.Length; i++) {
			    int index = order[i];
				bool isCorrect = correct[index];
				if (isCorrect) {
					nCorrect++;
				}
				double nIncorrect = i + 1 - nCorrect;
				double currentFdr = nIncorrect / nCorrect;
				if (currentFdr <= peptideFdr) {
					pepThresholds.Add(peps[index]);
				}

			}
			return pepThresholds.Count > 0 ? ArrayUtils.Max(pepThresholds.ToArray()) : 0.0;
		}

		/// <summary>
		/// Collects the value and correct flag of each entry of this type in entry order; the two
		/// arrays stay aligned index by index.
		/// </summary>
		private static double[] FindReverseHitThresholdValue(IdentificationsCross identifications, out bool[] corrects, byte idType){
			int count = identifications.Count;
            
			IList<double> peps = new List<double>();
			IList<bool> correct = new List<bool>();
			for (int i = 0; i < count; i++) {
				if (idType == identifications.GetCrosslinkIdentificationType(i).GetDiffCrosslinkIdentificationType()) {
					peps.Add(identifications.GetBestAndromedePeptide(i).Pep);
					correct.Add(identifications.IsHighestScoringCorrect(i));
				}
			}
			double[] res = peps.ToArray();
			corrects = correct.ToArray();
			return res;
		}

		/// <summary>
		/// Opens the file, selects with either the per-file or the global threshold, and adds the
		/// result under the file path; Add throws if the same path comes twice.
		/// </summary>
		private static void FdrThresholdingNormal2(QueryType type, double pepThreshVals, bool perFileThreshold, double pepThreshVal, string filename, byte idType, Dictionary<string, List<int>> selectedIndices){
			RunLayer rl = new Run(filename).GetPosLayer();
			selectedIndices.Add(filename, ApplyReverseHitThreshold(rl.GetIdentificationsCross(type), perFileThreshold ? pepThreshVals : pepThreshVal, idType));

            rl.Dispose();
        }

		/// <summary>
		/// Same as FdrThresholdingNormal2 for split-spectrum sets, but with a lock because callers
		/// run it in parallel.
		/// </summary>
		private static void FdrThresholdingSpCross2(double pepThreshVals, bool perFileThreshold, double pepThreshVal, string filename, byte idType, Dictionary<string, List<int>> selectedIndices) {
			RunLayer rl = new Run(filename).GetPosLayer();
			List<int> indices = ApplyReverseHitThresholdSpCross(rl.GetIdentificationsSpCross(), perFileThreshold ? pepThreshVals : pepThreshVal, idType);
			lock (selectedIndices) {
				selectedIndices.Add(filename, indices);
			}

			rl.Dispose();
		}

	    /// <summary>
	    /// Collects each file's data serially into its own collector and covariance collector,
	    /// merges the collectors by key, then adds every covariance collector to cc. For each key
	    /// with a positive count, that count is listed under the key's type; the caller takes
	    /// medians of these lists.
	    /// </summary>
	    private static Dictionary<byte, List<int>> CountPepDataNormal(DorleRaParams mqpar, IList<int> fileInds, QueryType type,
		    CovarianceCollectorCross cc, int nthreads, byte[] allIdTypes) {
		    bool useDeltaScore = mqpar.useDeltaScore;

		    int n = fileInds.Count;

		    var dict1 = new Dictionary<Ms2KeyCross, DataCollector>[n];
		    var cc1 = new CovarianceCollectorCross[n];
		    for (int i = 0; i < n; i++) {
			    dict1[i] = new Dictionary<Ms2KeyCross, DataCollector>();
			    cc1[i] = new CovarianceCollectorCross();
		    }

		    for (int i = 0; i < n; i++) {
			    CountPepDataNormal1(type, useDeltaScore, dict1[i], cc1[i], mqpar.FilePaths[fileInds[i]],mqpar.HasTims);
		    }

		    var dict0 = new Dictionary<Ms2KeyCross, DataCollector>();
		    foreach (Dictionary<Ms2KeyCross, DataCollector> dict in dict1) {
			    // On the first sight of a key, that file's collector object itself becomes the
			    // merged one, and later files are added into it.
			    foreach (Ms2KeyCross key in dict.Keys) {
				    if (!dict0.ContainsKey(key)) {
					    dict0.Add(key, dict[key]);
				    }
				    else {
					    dict0[key].Add(dict[key]);
				    }
			    }
		    }

		    foreach (CovarianceCollectorCross cc2 in cc1) {
			    cc.Add(cc2);
		    }

		    var counts = new Dictionary<byte, List<int>>();
		    foreach (byte id in allIdTypes) {
			    counts.Add(id, new List<int>());
		    }

		    foreach (Ms2KeyCross key in dict0.Keys) {
			    dict0[key].GetCounts(out _, out int count);
			    if (count > 0) {
				    // key.IdentificationClass must be one of allIdTypes, or the indexer throws
				    // KeyNotFoundException.
				    counts[key.IdentificationClass].Add(count);
			    }
		    }

		    return counts;
	    }

	    /// <summary>
	    /// For each entry, skips a missing top peptide, a NaN or infinite score, or a scan with no
	    /// MS2 index; otherwise adds the correct flag, score and second dimension to the key's
	    /// collector, and the score pair to cc under the key's type. Two run layers are opened, one
	    /// for the identifications and one for the raw file layer, and both are disposed.
	    /// </summary>
	    private static void CountPepDataNormal1(QueryType type, bool useDeltaScore, IDictionary<Ms2KeyCross, DataCollector> dict,
		    CovarianceCollectorCross cc, string filename, bool hasTims) {
		    RunLayer rl = new Run(filename).GetPosLayer();
		    IdentificationsCross identifications = rl.GetIdentificationsCross(type);
		    RawFileLayer rfl = new Run(filename).GetPosLayer().RawFileLayer;
		    int n = identifications.Count;
		    for (int i = 0; i < n; i++) {
			    if (identifications.GetBestAndromedePeptide(i) == null) continue;

			    bool correct = identifications.IsHighestScoringCorrect(i);

			    double score = useDeltaScore ? identifications.GetDeltaScore(i) : identifications.GetHighestScore(i);
			    double secondDim = identifications.GetSecondDimension(i);

			    if (double.IsNaN(score) || double.IsInfinity(score)) continue;
			    int scanNum = identifications.ScanNumbers[i];

			    Ms2KeyCross key;
			    if (hasTims) {
				    key = new Ms2KeyCross(MassAnalyzerEnum.TIMS, FragmentationTypeEnum.TIMS, SignalType.Profile,
					    identifications.GetCrosslinkIdentificationType(i), true);
			    } else {
				    int ms2index = rfl.GetMs2IndexFromScanNumber(scanNum);

				    if (ms2index < 0) continue;

				    key = new Ms2KeyCross(rfl.GetMs2MassAnalyzer(ms2index), rfl.GetMs2FragmentationType(ms2index),
					    rfl.HasMs2Profile(ms2index) ? SignalType.Profile : SignalType.Centroid,
					    identifications.GetCrosslinkIdentificationType(i), true);
			    }
			    if (!dict.ContainsKey(key)) {
				    dict.Add(key, new DataCollector());
			    }
			    dict[key].Add(correct, score, secondDim);

			    cc.Add(score, secondDim, key.IdentificationClass);
		    }

		    rfl.Dispose();
		    rl.Dispose();
		}

	    /// <summary>
	    /// Fits one query type over a file list: collects per file in parallel into separate
	    /// dictionaries, merges them by key, fits one inversion per key, sets every file's values,
	    /// applies the modification and cleavage correction per type and returns each type's limit.
	    /// With no data at all, every type gets limit 1 and no file is rewritten.
	    /// </summary>
	    private static Dictionary<byte, double> CalcPepNormal(DorleRaParams mqpar, IList<int> fileInds, QueryType type, int nthreads,
		    Dictionary<byte, int> ndata, CovarianceCollectorCross cc, bool doesSpCrosslinkSearch,
		    Dictionary<byte, double[,]> idTypeAndCov, byte[] allIdTypes) {

			var resPeps = new Dictionary<byte, double>();

		    bool useDeltaScore = mqpar.useDeltaScore;
		    var dict0 = new Dictionary<Ms2KeyCross, DataCollector>();
		    var dict1 = new Dictionary<Ms2KeyCross, DataCollector>[fileInds.Count];
		    for (int i = 0; i < fileInds.Count; i++) {
			    dict1[i] = new Dictionary<Ms2KeyCross, DataCollector>();
		    }
		    if (!doesSpCrosslinkSearch) {
			    var distributor = new ThreadDistributor(nthreads, fileInds.Count,
				    i => PepCalc(type, useDeltaScore, dict1[i], mqpar.FilePaths[fileInds[i]], mqpar.HasTims));
			    distributor.Start();
		    }
		    else {
			    var distributor = new ThreadDistributor(nthreads, fileInds.Count,
				    i => PepCalcSpCross1(useDeltaScore, dict1[i], mqpar.FilePaths[fileInds[i]], mqpar.HasTims));
			    distributor.Start();
		    }
			   

		    foreach (Dictionary<Ms2KeyCross, DataCollector> dict in dict1) {
			    foreach (Ms2KeyCross key in dict.Keys) {
				    if (!dict0.ContainsKey(key)) {
					    dict0.Add(key, dict[key]);
				    }
				    else {
					    dict0[key].Add(dict[key]);
				    }
			    }
		    }

		    if (dict0.Count == 0) {
			    foreach (byte id in allIdTypes) {
				    resPeps.Add(id, 1);
			    }
			    return resPeps;
		    }

		    var inversions = new Dictionary<Ms2KeyCross, BayesianInversion2D>();
		    
		    foreach (Ms2KeyCross key in dict0.Keys) {
			    // The normal path takes covariance from cc and the split-spectrum path from the
			    // stored values; a type missing from those leaves cov null.
			    double[,] cov;
			    if (!doesSpCrosslinkSearch) {
				    cov = cc.GetCovariance(key.IdentificationClass);
			    } else {
					idTypeAndCov.TryGetValue(key.IdentificationClass, out cov);
			    }

				// A type missing from ndata passes a count of 0.
				ndata.TryGetValue(key.IdentificationClass, out int n);
			    inversions.Add(key, dict0[key].GetResult(nthreads, n, cov, Utils.BuildType.debug));
		    }

		    // set pep values
		    var distributor1 = new ThreadDistributor(nthreads, fileInds.Count,
			    j => SetPep1(mqpar.useDeltaScore, type, inversions, mqpar.FilePaths[fileInds[j]], mqpar.HasTims, doesSpCrosslinkSearch));
		    // Values must be set before the correction and the limit below, because both read them
		    // back from the files.
		    distributor1.Start();
		    foreach (byte id in allIdTypes) {
			    CorrectNmodsNcleave(mqpar, id, fileInds, type, nthreads, doesSpCrosslinkSearch);
		    }
		    return GetLimitPep(mqpar, fileInds, type, nthreads, doesSpCrosslinkSearch, allIdTypes);
	    }

	    /// <summary>
	    /// Opens the file and sets values either on its split-spectrum set or on its set for the
	    /// query type, using two run layers that are both disposed.
	    /// </summary>
	    private static void SetPep1(bool useDeltaScore, QueryType type,
		    IDictionary<Ms2KeyCross, BayesianInversion2D> inversions, string filename, bool hasTims,
			bool doesSpCrosslinkSearch) {

		    RunLayer rl = new Run(filename).GetPosLayer();
		    RawFileLayer rfl = new Run(filename).GetPosLayer().RawFileLayer;
            
		    if (doesSpCrosslinkSearch) {
			    IdentificationsSpCross identifications = rl.GetIdentificationsSpCross();
			    SetPepSpCross(rfl, identifications, inversions, useDeltaScore, hasTims);
			}
			else {
				IdentificationsCross identifications = rl.GetIdentificationsCross(type);
				SetPep(rfl, identifications, inversions, useDeltaScore, hasTims);
			}
			
		    rfl.Dispose();
		    rl.Dispose();
	    }

	    /// <summary>
	    /// Gathers the correct flag, score and second dimension per key for one file and query
	    /// type. Unlike CountPepDataNormal1, it does not check for a missing top peptide and feeds
	    /// no covariance collector. The key must match the one SetPep builds.
	    /// </summary>
	    private static void PepCalc(QueryType type, bool useDeltaScore, IDictionary<Ms2KeyCross, DataCollector> dict,
		    string filename, bool hasTims) {
		    RunLayer rl = new Run(filename).GetPosLayer();
		    IdentificationsCross identifications = rl.GetIdentificationsCross(type);
		    RawFileLayer rfl = new Run(filename).GetPosLayer().RawFileLayer;

		    for (int j = 0; j < identifications.Count; j++) {
			    bool correct = identifications.IsHighestScoringCorrect(j);

			    double score = useDeltaScore ? identifications.GetDeltaScore(j) : identifications.GetHighestScore(j);

			    double secondDim = identifications.GetSecondDimension(j);

			    if (double.IsNaN(score) || double.IsInfinity(score)) continue;

			    int scanNum = identifications.ScanNumbers[j];

			    Ms2KeyCross key;
			    if (hasTims) {
				    key = new Ms2KeyCross(MassAnalyzerEnum.TIMS, FragmentationTypeEnum.TIMS, SignalType.Profile,
					    identifications.GetCrosslinkIdentificationType(j), true);
			    } else {
				    int ms2index = rfl.GetMs2IndexFromScanNumber(scanNum);

				    if (ms2index < 0) continue;

				    key = new Ms2KeyCross(rfl.GetMs2MassAnalyzer(ms2index), rfl.GetMs2FragmentationType(ms2index),
					    rfl.HasMs2Profile(ms2index) ? SignalType.Profile : SignalType.Centroid,
					    identifications.GetCrosslinkIdentificationType(j), true);
			    }

			    if (!dict.ContainsKey(key)) {
				    dict.Add(key, new DataCollector());
			    }
                
			    dict[key].Add(correct, score, secondDim);
		    }

		    rl.Dispose();
		    rfl.Dispose();
	    }

		/// <summary>
		/// Split-spectrum counterpart of PepCalc, with the same skips and key rule.
		/// </summary>
		private static void PepCalcSpCross1(bool useDeltaScore, IDictionary<Ms2KeyCross, DataCollector> dict,
			string filename, bool hasTims) {
			RunLayer rl = new Run(filename).GetPosLayer();
			IdentificationsSpCross identifications = rl.GetIdentificationsSpCross();
			RawFileLayer rfl = new Run(filename).GetPosLayer().RawFileLayer;

			for (int j = 0; j < identifications.Count; j++) {
				bool correct = identifications.IsHighestScoringCorrect(j);

				double score = useDeltaScore ? identifications.GetDeltaScore(j) : identifications.GetHighestScore(j);

				double secondDim = identifications.GetSecondDimension(j);

				if (double.IsNaN(score) || double.IsInfinity(score)) continue;

				int scanNum = identifications.ScanNumbers[j];

				Ms2KeyCross key;
				if (hasTims) {
					key = new Ms2KeyCross(MassAnalyzerEnum.TIMS, FragmentationTypeEnum.TIMS, SignalType.Profile,
						identifications.GetCrosslinkIdentificationType(j), true);
				} else {
					int ms2index = rfl.GetMs2IndexFromScanNumber(scanNum);

					if (ms2index < 0) continue;

					key = new Ms2KeyCross(rfl.GetMs2MassAnalyzer(ms2index), rfl.GetMs2FragmentationType(ms2index),
						rfl.HasMs2Profile(ms2index) ? SignalType.Profile : SignalType.Centroid, identifications.GetCrosslinkIdentificationType(j), true);
				}
				
				if (!dict.ContainsKey(key)) {
					dict.Add(key, new DataCollector());
				}

				dict[key].Add(correct, score, secondDim);
			}

			rl.Dispose();
			rfl.Dispose();
		}

	    /// <summary>
	    /// Makes two passes over the files for one type. The first gathers each entry's value,
	    /// correct flag and key tuple (modifications, summed cleavage count, charge, mutation byte,
	    /// proteogenomic flag) in parallel into per-file lists. The second builds one
	    /// PepCorrectionCombined from the pooled lists and rewrites each file's values through it.
	    /// With no entries of the type, the second pass is skipped.
	    /// </summary>
	    private static void CorrectNmodsNcleave(DorleRaParams mqpar, byte idType, IList<int> fileInds, QueryType type, int nthreads, bool doesSearchSpCrosslink) {
		    int n = fileInds.Count;
		    var corrects = new List<bool>[n];
		    var peps = new List<double>[n];
		    var nmodsNCleaves = new List<Tuple<ModificationKey, short, short, byte, bool>>[n];
		    for (int i = 0; i < n; i++) {
			    corrects[i] = new List<bool>();
			    peps[i] = new List<double>();
			    nmodsNCleaves[i] = new List<Tuple<ModificationKey, short, short, byte, bool>>();
		    }

		    if (!doesSearchSpCrosslink) {
			    var distributor = new ThreadDistributor(nthreads, n, j => Correct1(type, corrects[j], peps[j],
				    nmodsNCleaves[j], mqpar.GetGroupParamsForFile(fileInds[j]), mqpar.independentEnzymes,
				    mqpar.FilePaths[fileInds[j]], mqpar.mutatedPeptidesSeparately,
				    mqpar.proteogenomicPeptidesSeparately, idType));
			    distributor.Start();
		    }
		    else {
			    var distributor = new ThreadDistributor(nthreads, n, j => CorrectSpCross1(corrects[j], peps[j],
				    nmodsNCleaves[j], mqpar.GetGroupParamsForFile(fileInds[j]), mqpar.independentEnzymes,
				    mqpar.FilePaths[fileInds[j]], mqpar.mutatedPeptidesSeparately,
				    mqpar.proteogenomicPeptidesSeparately, idType));
			    distributor.Start();
		    }

		    var correctX = new List<bool>();
		    var pepX = new List<double>();
		    var nmodsNCleaveX = new List<Tuple<ModificationKey, short, short, byte, bool>>();

		    foreach (List<bool> correct in corrects) {
			    correctX.AddRange(correct);
		    }

		    foreach (List<double> pep in peps) {
			    pepX.AddRange(pep);
		    }

		    foreach (List<Tuple<ModificationKey, short, short, byte, bool>> nmodsNCleave in nmodsNCleaves) {
			    nmodsNCleaveX.AddRange(nmodsNCleave);
		    }

		    if (correctX.Count > 0) {
			    var pc = new PepCorrectionCombined(pepX, correctX, nmodsNCleaveX);
			    if (!doesSearchSpCrosslink) {
				    var distributor = new ThreadDistributor(nthreads, n, j => Correct2(type, pc,
					    mqpar.GetGroupParamsForFile(fileInds[j]),
					    mqpar.independentEnzymes, mqpar.FilePaths[fileInds[j]],
					    mqpar.mutatedPeptidesSeparately,
					    mqpar.proteogenomicPeptidesSeparately, idType));
				    distributor.Start();
			    } else {
				    var distributor = new ThreadDistributor(nthreads, n, j => CorrectSpCross2(pc,
					    mqpar.GetGroupParamsForFile(fileInds[j]),
					    mqpar.independentEnzymes, mqpar.FilePaths[fileInds[j]],
					    mqpar.mutatedPeptidesSeparately,
					    mqpar.proteogenomicPeptidesSeparately, idType));
				    distributor.Start();
			    }
		    }
	    }

	    /// <summary>
	    /// First pass for one file; the worker appends to its own three lists, keeping them aligned
	    /// entry by entry.
	    /// </summary>
	    private static void Correct1(QueryType type, ICollection<bool> correcty, ICollection<double> peps,
		    ICollection<Tuple<ModificationKey, short, short, byte, bool>> nmodsNCleaves, GroupParams gp,
		    bool independentEnzymes, string filename, bool mutatedPeptidesSeparately,
		    bool proteogenomicPeptidesSeparately, byte idType) {
		    RunLayer rl = new Run(filename).GetPosLayer();

		    var identifications = rl.GetIdentificationsCross(type);
		    int n = identifications.Count;
		    EnzymeMode enzymeMode = gp.enzymeMode;
		    Enzyme[] enzymes = Tables.ToEnzymes(gp.enzymes);
		    for (int j = 0; j < n; j++) {
			    AndromedaPeptide a = identifications.GetPeptidesAt(j)[0];
			    if (idType != identifications.GetCrosslinkIdentificationType(j).GetDiffCrosslinkIdentificationType())
				    continue;
			    short nCleaves;
			    // Example: two peptides with 1 and 2 counted cleavages give 3; digestion that is
			    // not specific gives 0.
			    if (enzymeMode == EnzymeMode.Specific) {
				    nCleaves = (short)DigestionUtil.GetNcleave(enzymes, independentEnzymes, a.Peptide1.Sequence,
					    out bool _);
				    if (a.Peptide2 != null) {
					    nCleaves += (short)DigestionUtil.GetNcleave(enzymes, independentEnzymes,
						    a.Peptide2.Sequence, out bool _);
				    }
			    }
			    else {
				    nCleaves = 0;
			    }

			    double pep = a.Pep;
			    peps.Add(pep);
			    ModificationKey m = identifications.GetMods(j);
			    // The mutation byte is 0 unless mutatedPeptidesSeparately is set, and the
			    // proteogenomic flag is false unless proteogenomicPeptidesSeparately is set, so
			    // with an option off those groups are pooled in the correction.
			    nmodsNCleaves.Add(new Tuple<ModificationKey, short, short, byte, bool>(m, nCleaves, (short)a.Charge,
				    mutatedPeptidesSeparately ? a.IsAlwaysMutated : (byte)0,
				    proteogenomicPeptidesSeparately && a.Proteogenomic));

				bool correct = identifications.IsHighestScoringCorrect(j);

			    correcty.Add(correct);
		    }

		    rl.Dispose();
	    }

		/// <summary>
		/// Split-spectrum counterpart of Correct1, building the same tuple from the file's
		/// split-spectrum set.
		/// </summary>
		private static void CorrectSpCross1(ICollection<bool> correcty, ICollection<double> peps,
			ICollection<Tuple<ModificationKey, short, short, byte, bool>> nmodsNCleaves, GroupParams gp,
			bool independentEnzymes, string filename, bool mutatedPeptidesSeparately,
			bool proteogenomicPeptidesSeparately, byte idType) {
			RunLayer rl = new Run(filename).GetPosLayer();

			var identifications = rl.GetIdentificationsSpCross();
			int n = identifications.Count;
			EnzymeMode enzymeMode = gp.enzymeMode;
			Enzyme[] enzymes = Tables.ToEnzymes(gp.enzymes);
			for (int j = 0; j < n; j++) {
				AndromedaPeptide a = identifications.GetPeptidesAt(j)[0];
				if (idType != identifications.GetCrosslinkIdentificationType(j).GetDiffCrosslinkIdentificationType())
					continue;
				short nCleaves;
				if (enzymeMode == EnzymeMode.Specific) {
					nCleaves = (short)DigestionUtil.GetNcleave(enzymes, independentEnzymes, a.Peptide1.Sequence,
						out bool _);
					if (a.Peptide2 != null) {
						nCleaves += (short)DigestionUtil.GetNcleave(enzymes, independentEnzymes,
							a.Peptide2.Sequence, out bool _);
					}
				} else {
					nCleaves = 0;
				}

				double pep = a.Pep;
				peps.Add(pep);
				ModificationKey m = identifications.GetMods(j);
				nmodsNCleaves.Add(new Tuple<ModificationKey, short, short, byte, bool>(m, nCleaves, (short)a.Charge,
					mutatedPeptidesSeparately ? a.IsAlwaysMutated : (byte)0,
					proteogenomicPeptidesSeparately && a.Proteogenomic));

				bool correct = identifications.IsHighestScoringCorrect(j);

				correcty.Add(correct);
			}

			rl.Dispose();
		}

		/// <summary>
		/// Second pass. For specific digestion, it rebuilds the same tuple as Correct1, replaces
		/// each value of this type with the corrected one and writes the set back. For any other
		/// digestion mode it returns before touching the file, so the values stay as fitted.
		/// </summary>
		private static void Correct2(QueryType type, PepCorrectionCombined pc, GroupParams gp, bool independentEnzymes,
		    string filename, bool mutatedPeptidesSeparately, bool proteogenomicPeptidesSeparately, byte idType) {
		    RunLayer rl = new Run(filename).GetPosLayer();
		    var identifications = rl.GetIdentificationsCross(type);
		    EnzymeMode enzymeMode = gp.enzymeMode;
		    if (enzymeMode != EnzymeMode.Specific)
			    return;
		    Enzyme[] enzymes = Tables.ToEnzymes(gp.enzymes);
		    for (int j = 0; j < identifications.Count; j++) {
			    AndromedaPeptide andromedePeptide = identifications.GetPeptidesAt(j)[0];
			    if (idType != identifications.GetCrosslinkIdentificationType(j).GetDiffCrosslinkIdentificationType())
				    continue;
			    double pep = andromedePeptide.Pep;
			    short n;
			    if (enzymeMode == EnzymeMode.Specific) {
				    n = (short)DigestionUtil.GetNcleave(enzymes, independentEnzymes,
					    andromedePeptide.Peptide1.Sequence, out bool _);
				    if (andromedePeptide.Peptide2 != null) {
					    n += (short)DigestionUtil.GetNcleave(enzymes, independentEnzymes,
						    andromedePeptide.Peptide2.Sequence, out bool _);
				    }
			    } else {
				    n = 0;
			    }

			    ModificationKey m = identifications.GetMods(j);

				// The tuple must be built exactly as in Correct1, so each lookup falls into the
				// group the correction was built from.
				andromedePeptide.Pep = pc.CorrectPep(pep, new Tuple<ModificationKey, short, short, byte, bool>(m, n,
				    (short)andromedePeptide.Charge, mutatedPeptidesSeparately ? andromedePeptide.IsAlwaysMutated : (byte)0,
				    proteogenomicPeptidesSeparately && andromedePeptide.Proteogenomic));
		    }

		    identifications.Write();
		    rl.Dispose();
	    }

		/// <summary>
		/// Split-spectrum counterpart of Correct2, with the same early return for digestion that is
		/// not specific.
		/// </summary>
		private static void CorrectSpCross2(PepCorrectionCombined pc, GroupParams gp, bool independentEnzymes,
			string filename, bool mutatedPeptidesSeparately, bool proteogenomicPeptidesSeparately, byte idType) {
			RunLayer rl = new Run(filename).GetPosLayer();
			var identifications = rl.GetIdentificationsSpCross();
			EnzymeMode enzymeMode = gp.enzymeMode;
			if (enzymeMode != EnzymeMode.Specific)
				return;
			Enzyme[] enzymes = Tables.ToEnzymes(gp.enzymes);
			for (int j = 0; j < identifications.Count; j++) {
				AndromedaPeptide andromedePeptide = identifications.GetPeptidesAt(j)[0];
				if (idType != identifications.GetCrosslinkIdentificationType(j).GetDiffCrosslinkIdentificationType())
					continue;
				double pep = andromedePeptide.Pep;
				short n;
				if (enzymeMode == EnzymeMode.Specific) {
					n = (short)DigestionUtil.GetNcleave(enzymes, independentEnzymes,
						andromedePeptide.Peptide1.Sequence, out bool _);
					if (andromedePeptide.Peptide2 != null) {
						n += (short)DigestionUtil.GetNcleave(enzymes, independentEnzymes,
							andromedePeptide.Peptide2.Sequence, out bool _);
					}
				} else {
					n = 0;
				}

				ModificationKey m = identifications.GetMods(j);

				andromedePeptide.Pep = pc.CorrectPep(pep, new Tuple<ModificationKey, short, short, byte, bool>(m, n,
					(short)andromedePeptide.Charge, mutatedPeptidesSeparately ? andromedePeptide.IsAlwaysMutated : (byte)0,
					proteogenomicPeptidesSeparately && andromedePeptide.Proteogenomic));
			}

			identifications.Write();
			rl.Dispose();
		}

		/// <summary>
		/// Gathers each entry's correct flag, value and type code from every file in parallel,
		/// pools them and finds a limit per type; every type gets 1.0 when no file has any entry.
		/// </summary>
		public static Dictionary<byte, double> GetLimitPep(BasicParams mqpar, IList<int> fileInds, QueryType type, int nthreads, bool doesSpCrossSearch, byte[] allIdTypes) {
			int n = fileInds.Count;
			var res = new Dictionary<byte, double>(allIdTypes.Length) ;
		    var corrects = new List<bool>[n];
		    var peps = new List<double>[n];
		    var idTypes = new List<byte>[n];
		    for (int i = 0; i < n; i++) {
			    corrects[i] = new List<bool>();
			    peps[i] = new List<double>();
			    idTypes[i] = new List<byte>();
		    }

			if (!doesSpCrossSearch) {
			    var distributor = new ThreadDistributor(nthreads, n,
				    j => GetLimitPep1(type, corrects[j], peps[j], idTypes[j], mqpar.FilePaths[fileInds[j]]));
			    distributor.Start();
		    }
		    else {
			    var distributor = new ThreadDistributor(nthreads, fileInds.Count,
				    j => GetLimitPepSp1(corrects[j], peps[j], idTypes[j], mqpar.FilePaths[fileInds[j]]));
			    distributor.Start();
		    }

		    var correctX = new List<bool>();
		    var pepX = new List<double>();
		    var idTypeX = new List<byte>();

		    foreach (List<bool> correct in corrects) {
			    correctX.AddRange(correct);
		    }

		    foreach (List<double> pep in peps) {
			    pepX.AddRange(pep);
		    }

		    foreach (List<byte> idtype in idTypes) {
			    idTypeX.AddRange(idtype);
		    }

		    // The guard keeps GetLimitPepPerType from running on an empty list, where the fallback
		    // would index order[-1].
		    foreach(byte id in allIdTypes)
			    res.Add(id, correctX.Count != 0 ?
				    GetLimitPepPerType(pepX, correctX, idTypeX, id) : 1.0);

		    return res;
		}

	    /// <summary>
	    /// Walks all pooled values in ascending order, counting correct and wrong entries of this
	    /// type only. At an entry of this type whose value is not tied with the next value in the
	    /// overall order, it returns that value once wrong entries reach 1% of the correct ones.
	    /// Example: 100 correct then one wrong gives 1 ≥ 1.0 and returns the wrong entry's value; a
	    /// wrong entry first returns at once, since 1 ≥ 0. If this never happens, the largest
	    /// pooled value of any type is returned.
	    /// </summary>
	    private static double GetLimitPepPerType(List<double> pep, List<bool> correct, List<byte> idType, byte id) {
		    int[] order = ArrayUtils.Order(pep);
		    double nCorrect = 0;
		    double nWrong = 0;
		    double limitPep = double.NaN;
		    for (int i = 0; i < order.Length; i++) {
			    int index = order[i];
			    // At the last rank nextIndex is -1, which the test below treats as no tie.
			    int nextIndex = i < order.Length - 1 ? order[i + 1] : -1;
			    if(correct[index] && idType[index] == id)
				    nCorrect++;
			    else if(idType[index] == id)
					nWrong++;

			    if (idType[index] != id) continue;
			    if ((nextIndex < 0 || pep[nextIndex] != pep[index]) && nWrong >= 0.01 * nCorrect) {
				    return pep[index];
			    }
		    }

		    if (double.IsNaN(limitPep)) {
			    limitPep = pep[order[order.Length - 1]];
		    }

		    return limitPep;
	    }

	    /// <summary>
	    /// Collects every entry of one query type in a file, without filtering by type code; the
	    /// code is stored alongside so the per-type walk can filter.
	    /// </summary>
	    private static void GetLimitPep1(QueryType type, ICollection<bool> correcty, ICollection<double> peps, ICollection<byte> idTypes,
		    string filename) {
		    RunLayer rl = new Run(filename).GetPosLayer();
		    var identifications = rl.GetIdentificationsCross(type);
		    for (int j = 0, n = identifications.Count; j < n; j++) {
			    AndromedaPeptide andromedePeptide = identifications.GetPeptidesAt(j)[0];
                
			    bool correct = identifications.IsHighestScoringCorrect(j);

			    double pep = andromedePeptide.Pep;

			    byte idType = identifications.GetCrosslinkIdentificationType(j).GetDiffCrosslinkIdentificationType();
			    correcty.Add(correct);
			    peps.Add(pep);
			    idTypes.Add(idType);
		    }

		    rl.Dispose();
	    }

	    /// <summary>
	    /// Split-spectrum counterpart of GetLimitPep1, likewise unfiltered.
	    /// </summary>
	    private static void GetLimitPepSp1(ICollection<bool> correcty, ICollection<double> peps, ICollection<byte> idTypes,
		    string filename) {
		    RunLayer rl = new Run(filename).GetPosLayer();
		    var identifications = rl.GetIdentificationsSpCross();
		    for (int j = 0, n = identifications.Count; j < n; j++) {
			    AndromedaPeptide andromedePeptide = identifications.GetPeptidesAt(j)[0];

			    bool correct = identifications.IsHighestScoringCorrect(j);

			    double pep = andromedePeptide.Pep;

			    byte idType = identifications.GetCrosslinkIdentificationType(j).GetDiffCrosslinkIdentificationType();
			    correcty.Add(correct);
			    peps.Add(pep);
			    idTypes.Add(idType);
		    }

		    rl.Dispose();

	    }
	    
	    /// <summary>
	    /// Fits the recalibrated and non-recalibrated subgroups separately for Multiplet and
	    /// Isotope, and all files together for Peak, then rescales entries 1 onward type by type to
	    /// match entry zero's limit. Because the Peak entry is added unconditionally, the list
	    /// always has at least one entry.
	    /// </summary>
	    private static Dictionary<byte, double> CalcPepNormal(DorleRaParams mqpar, IList<int> recalFiles, IList<int> nonRecalFiles,
		    int nthreads, Dictionary<byte, int> ndata, CovarianceCollectorCross cc, byte[] allIdTypes) {

		    // Entries are, in order: recalibrated inter and mono, non-recalibrated inter and mono,
		    // then intra over all runs of this group. Index zero is therefore the first non-empty
		    // group and is the reference for the others.
		    var mapRun = new List<Tuple<Dictionary<byte, double>, IList<int>, QueryType>>(allIdTypes.Length);
		    
		    if (recalFiles.Count > 0) {
			    mapRun.Add(new Tuple<Dictionary<byte, double>, IList<int>, QueryType>(CalcPepNormal(mqpar, recalFiles, QueryType.Multiplet, nthreads, ndata, cc, false, null, allIdTypes), recalFiles, QueryType.Multiplet));
			    mapRun.Add(new Tuple<Dictionary<byte, double>, IList<int>, QueryType>(CalcPepNormal(mqpar, recalFiles, QueryType.Isotope, nthreads, ndata, cc, false, null, allIdTypes), recalFiles, QueryType.Isotope));
		    }

		    if (nonRecalFiles.Count > 0) {
			    mapRun.Add(new Tuple<Dictionary<byte, double>, IList<int>, QueryType>(CalcPepNormal(mqpar, nonRecalFiles, QueryType.Multiplet, nthreads, ndata, cc, false, null, allIdTypes), nonRecalFiles, QueryType.Multiplet));
			    mapRun.Add(new Tuple<Dictionary<byte, double>, IList<int>, QueryType>(CalcPepNormal(mqpar, nonRecalFiles, QueryType.Isotope, nthreads, ndata, cc, false, null, allIdTypes), nonRecalFiles, QueryType.Isotope));
			}

		    IList<int> allFiles = ArrayUtils.Concat(recalFiles, nonRecalFiles);
		    mapRun.Add(new Tuple<Dictionary<byte, double>, IList<int>, QueryType>(CalcPepNormal(mqpar, allFiles, QueryType.Peak, nthreads, ndata, cc, false, null, allIdTypes), allFiles, QueryType.Peak));

		    double[] firstDict = new double[allIdTypes.Length];
		    int j = 0;
		    foreach (byte id in allIdTypes) {
			    mapRun[0].Item1.TryGetValue(id, out double val);
			    firstDict[j] = val;
			    j++;
		    }

		    for (int k = 1; k < mapRun.Count; k++) {
			    double[] otherDict = new double[allIdTypes.Length];
			    int m = 0;
			    foreach (byte id in allIdTypes) {
				    mapRun[k].Item1.TryGetValue(id, out double val);
				    otherDict[m] = val;
				    m++;
			    }

					
			    // Example: a reference limit of 0.02 against 0.01 here gives 2, doubling that
			    // type's values in this entry's files for this query type only.
			    for(int q = 0; q < firstDict.Length; q++)
				    CorrectPep(mqpar, mapRun[k].Item2, mapRun[k].Item3, firstDict[q] / otherDict[q], nthreads, allIdTypes[q]);
		    }

		    return mapRun[0].Item1;
	    }

	    /// <summary>
	    /// Split-spectrum counterpart: one Multiplet entry per non-empty subgroup, each fitted with
	    /// the stored covariance and rescaled through CorrectPepSpCross onto the first subgroup's
	    /// limit.
	    /// </summary>
	    private static Dictionary<byte, double> CalcPepSp(DorleRaParams mqpar, IList<int> recalFiles, IList<int> nonRecalFiles,
		    int nthreads, Dictionary<byte, int> ndata, Dictionary<byte, double[,]> cov, byte[] allIdTypes) {

		    var mapRun = new List<Tuple<Dictionary<byte, double>, IList<int>, QueryType>>(allIdTypes.Length);

		    if (recalFiles.Count > 0) {
			    mapRun.Add(new Tuple<Dictionary<byte, double>, IList<int>, QueryType>( CalcPepNormal(mqpar, recalFiles,QueryType.Multiplet, nthreads,ndata, null, true, cov, allIdTypes), recalFiles, QueryType.Multiplet));
		    }

		    if (nonRecalFiles.Count > 0) {
			    mapRun.Add(new Tuple<Dictionary<byte, double>, IList<int>, QueryType>( CalcPepNormal(mqpar, nonRecalFiles, QueryType.Multiplet, nthreads, ndata, null, true, cov, allIdTypes), nonRecalFiles, QueryType.Multiplet));
		    }
		    double[] firstDict = new double[allIdTypes.Length];
		    int j = 0;
		    foreach (byte id in allIdTypes) {
			    mapRun[0].Item1.TryGetValue(id, out double val);
			    firstDict[j] = val;
			    j++;
		    }

		    for (int k = 1; k < mapRun.Count; k++) {

			    double[] otherDict = new double[allIdTypes.Length];
			    int m = 0;
			    foreach (byte id in allIdTypes) {
				    mapRun[k].Item1.TryGetValue(id, out double val);
				    otherDict[m] = val;
				    m++;
			    }

					
			    for(int q = 0; q < firstDict.Length; q++)
				    CorrectPepSpCross(mqpar, mapRun[k].Item2, firstDict[q] / otherDict[q], nthreads, allIdTypes[q]);
		    }


		    return mapRun[0].Item1;

	    }

	    /// <summary>
	    /// Lists, per type, the per-key counts from every subgroup and query (recalibrated
	    /// Multiplet and Isotope, Peak over all files, non-recalibrated Multiplet and Isotope) and
	    /// returns their rounded median, or int.MinValue for a type with none. Each call also feeds
	    /// cc, so covariance is collected over all these queries. Example: counts of 50, 70 and 200
	    /// give 70.
	    /// </summary>
	    private static Dictionary<byte, int> CountPepDataNormal(DorleRaParams mqpar, IList<int> recalFiles, IList<int> nonRecalFiles, CovarianceCollectorCross cc,
		    int nthreads, byte[] allIdTypes) {

		    var counts = new Dictionary<byte, List<int>>();
		    foreach (byte id in allIdTypes) {
			    counts.Add(id, new List<int>());
		    }

		    var res = new Dictionary<byte, int>();

		    if (recalFiles.Count > 0) {
			    Dictionary<byte, List<int>> resRecalInter = CountPepDataNormal(mqpar, recalFiles, QueryType.Multiplet, cc, nthreads, allIdTypes);
			    foreach (byte id in resRecalInter.Keys) {
					resRecalInter.TryGetValue(id, out var reid);
					counts.TryGetValue(id, out var countId);
				    if (reid == null || countId == null) continue;
				    countId.AddRange(reid.ToArray());
			    }

			    Dictionary<byte, List<int>> resRecalMono =  CountPepDataNormal(mqpar, recalFiles, QueryType.Isotope, cc, nthreads, allIdTypes);
			    foreach (byte id in resRecalMono.Keys) {
				    resRecalMono.TryGetValue(id, out var remono);
				    counts.TryGetValue(id, out var countId);
				    if (remono == null || countId == null) continue;
				    countId.AddRange(remono.ToArray());
			    }
			}


		    IList<int> allFiles = ArrayUtils.Concat(recalFiles, nonRecalFiles);

		    // Intra counts cover every run of this group, whatever the recalibration split.
		    Dictionary<byte, List<int>> resInter = CountPepDataNormal(mqpar, allFiles, QueryType.Peak, cc, nthreads, allIdTypes);
		    foreach (byte id in resInter.Keys) {
			    resInter.TryGetValue(id, out var resi);
			    counts.TryGetValue(id, out var countId);
			    if (resi == null || countId == null) continue;
			    countId.AddRange(resi.ToArray());
		    }

		    if (nonRecalFiles.Count > 0) {
			    Dictionary<byte, List<int>> resNonRecalInter = CountPepDataNormal(mqpar, nonRecalFiles, QueryType.Multiplet, cc, nthreads, allIdTypes);
			    foreach (byte id in resNonRecalInter.Keys) {
					resNonRecalInter.TryGetValue(id, out var recin);
				    counts.TryGetValue(id, out var countId);
				    if (recin == null || countId == null) continue;
				    countId.AddRange(recin.ToArray());
				}

				Dictionary<byte, List<int>> resNonRecalMono =
				    CountPepDataNormal(mqpar, nonRecalFiles, QueryType.Isotope, cc, nthreads, allIdTypes);
				foreach (byte id in resNonRecalMono.Keys) {
				    resNonRecalMono.TryGetValue(id, out var recin);
				    counts.TryGetValue(id, out var countId);
				    if (recin == null || countId == null) continue;
				    countId.AddRange(recin.ToArray());
			    }

			}

		    // counts holds a list for every type from the start, so count is not null here.
		    foreach (byte id in counts.Keys) {
			    counts.TryGetValue(id, out var count);
			   
			    if (count != null && count.Count == 0) {
				    res.Add(id, int.MinValue);
			    }
			    else {
				    int n = (int)Math.Round(ArrayUtils.Median(count));
				    res.Add(id, n);
			    }
		    }

		    return res;
	    }

	    /// <summary>
	    /// Scales the values of one type in one query for each listed file, with the files
	    /// processed in parallel.
	    /// </summary>
	    private static void CorrectPep(BasicParams mqpar, IList<int> fileInds, QueryType type, double factor,
		    int nthreads, byte idType) {
		    var distributor = new ThreadDistributor(nthreads, fileInds.Count, j => CorrectPep1(type, factor, mqpar.FilePaths[fileInds[j]], idType));
		    distributor.Start();
	    }

		private static void CorrectPepSpCross(BasicParams mqpar, IList<int> fileInds, double factor,
			int nthreads, byte idType) {
			var distributor = new ThreadDistributor(nthreads, fileInds.Count, j => CorrectPepSpCross1(factor, mqpar.FilePaths[fileInds[j]], idType));
			distributor.Start();
		}

		/// <summary>
		/// Multiplies each value of this type by the factor and writes the set back; entries of
		/// other types keep their values.
		/// </summary>
		private static void CorrectPep1(QueryType type, double factor, string filename, byte idtype){
		    RunLayer rl = new Run(filename).GetPosLayer();
		    IdentificationsCross identifications = rl.GetIdentificationsCross(type);
		    
		    for (int i = 0, n = identifications.Count; i < n; i++) {
			    AndromedaPeptide ap = identifications.GetPeptidesAt(i)[0];
			    if (identifications.GetCrosslinkIdentificationType(i).GetDiffCrosslinkIdentificationType() != idtype)
					continue;
			    double pep = ap.Pep;

			    ap.Pep = pep * factor;
		    }
		    identifications.Write();
		    rl.Dispose();
	    }

		private static void CorrectPepSpCross1(double factor, string filename, byte idType) {
			RunLayer rl = new Run(filename).GetPosLayer();
			IdentificationsSpCross identifications = rl.GetIdentificationsSpCross();

			for (int i = 0, n = identifications.Count; i < n; i++) {
				AndromedaPeptide ap = identifications.GetPeptidesAt(i)[0];
				if (idType != identifications.GetCrosslinkIdentificationType(i).GetDiffCrosslinkIdentificationType())
					continue;
				double pep = ap.Pep;

				ap.Pep = pep * factor;
			}
			identifications.Write();
			rl.Dispose();
		}

		/// <summary>
		/// Sums over every file in the parameters, not over one run group; each worker writes only
		/// its own slots.
		/// </summary>
		private static void CountPep(BasicParams mqpar, QueryType type, ref double sumPep, ref double count, double pepLimit, int nthreads, byte idtype){ // all data

			int n = mqpar.FilePaths.Length;
		    var sumPeps = new double[n];
		    var counts = new double[n];

		    var distributor = new ThreadDistributor(nthreads, n,
				     j => CountPep1(type, idtype, out sumPeps[j], out counts[j], pepLimit, mqpar.FilePaths[j]));
		    distributor.Start();

			// all data:
			sumPep += ArrayUtils.Sum(sumPeps);
			count += ArrayUtils.Sum(counts);
		}

		/*
		 * Calculated the average pep.
		 * To have a pep score that is comparable across different MS experiments
		 */
		private static void CountPep1(QueryType type, byte idType, out double sumPep, out double count,
		    double pepLimit, string filename) {
		    // Sums and counts the values of this type at or below the limit in this file's set for
		    // the query type.
		    RunLayer rl = new Run(filename).GetPosLayer();
		    IdentificationsCross identifications = rl.GetIdentificationsCross(type);
		    int n = identifications.Count;
		    sumPep = 0;
		    count = 0;
		    for (int j = 0; j < n; j++) {
			    AndromedaPeptide ap = identifications.GetPeptidesAt(j)[0];
			    double pep = ap.Pep;
			    if (pep <= pepLimit && idType == identifications.GetCrosslinkIdentificationType(j).GetDiffCrosslinkIdentificationType()) {
				    sumPep += pep;
				    count += 1;
			    }
		    }
		    rl.Dispose();
	    }

	    /// <summary>
	    /// Builds the kept-index lists for one run group. Each type is cut separately, and
	    /// FillDicts joins the per-type lists per file. Index 0 of the result holds recalibrated
	    /// Multiplet and Isotope plus Peak over all files; index 1 holds non-recalibrated Multiplet
	    /// and Isotope. With doesSpCross, Multiplet uses the split-spectrum cut and only the
	    /// Multiplet entries are placed in the result.
	    /// </summary>
	    private static Dictionary<QueryType, Dictionary<string, List<int>>>[] FdrThresholdingNormal(DorleRaParams mqpar, IList<int> recalFiles, IList<int> nonRecalFiles, bool perFileThreshold, int nthreads, byte[] allIdTypes, bool doesSpCross) {

			var selected = new Dictionary<QueryType, Dictionary<string, List<int>>>[2];
			var selectedInter = new Dictionary<QueryType, Dictionary<string, List<int>>>();
			var selectedIntra = new Dictionary<QueryType, Dictionary<string, List<int>>>();

			var interDict = new Dictionary<string, List<int>>();
			var monoDict = new Dictionary<string, List<int>>();
			var intraDict = new Dictionary<string, List<int>>();

		    var interDictNonRecal = new Dictionary<string, List<int>>();
		    var monoDictNonRecal = new Dictionary<string, List<int>>();

			if (recalFiles.Count > 0) {

				foreach (byte id in allIdTypes) {
					Dictionary<string, List<int>> resRecalInter =
						doesSpCross
						? FdrThresholdingSpCross(mqpar, recalFiles, false, nthreads, id)
						: FdrThresholdingNormal(mqpar, recalFiles, QueryType.Multiplet, perFileThreshold, nthreads, id);
					FillDicts(resRecalInter, interDict);
				}

				foreach (byte id in allIdTypes) {
					Dictionary<string, List<int>> resRecalMono =
						FdrThresholdingNormal(mqpar, recalFiles, QueryType.Isotope, perFileThreshold, nthreads, id);
					FillDicts(resRecalMono, monoDict);
				}
			}

		    if (nonRecalFiles.Count > 0) {

			    foreach (byte id in allIdTypes) {
				    Dictionary<string, List<int>> resNonRecalInter =
					    doesSpCross
						    ? FdrThresholdingSpCross(mqpar, nonRecalFiles, false, nthreads, id)
						    : FdrThresholdingNormal(mqpar, nonRecalFiles, QueryType.Multiplet, perFileThreshold, nthreads, id);
				    FillDicts(resNonRecalInter, interDictNonRecal);
			    }

			    foreach (byte id in allIdTypes) {
				    Dictionary<string, List<int>> resNonRecalMono = FdrThresholdingNormal(mqpar, nonRecalFiles,
					    QueryType.Isotope, perFileThreshold, nthreads, id);
				    FillDicts(resNonRecalMono, monoDictNonRecal);
			    }
			}

			int[] allFiles = ArrayUtils.Concat(recalFiles, nonRecalFiles);

			foreach (byte id in allIdTypes) {
				Dictionary<string, List<int>> resIntra =
					FdrThresholdingNormal(mqpar, allFiles, QueryType.Peak, perFileThreshold, nthreads, id);
				FillDicts(resIntra, intraDict);
			}

			if (!doesSpCross) {
				selectedInter.Add(QueryType.Peak, intraDict);
				selectedInter.Add(QueryType.Isotope, monoDict);
				selectedIntra.Add(QueryType.Isotope, monoDictNonRecal);
			}

			selectedInter.Add(QueryType.Multiplet, interDict);
			selectedIntra.Add(QueryType.Multiplet, interDictNonRecal);
			
			selected[0] = selectedInter;
			selected[1] = selectedIntra;
			return selected;
		}

	    /// <summary>
	    /// Merges the per-file lists of res1 into multiRecal. A file's first list is stored by
	    /// reference, so later merges append into the same list object that res1 holds.
	    /// </summary>
	    private static void FillDicts(Dictionary<string, List<int>> res1,
		    Dictionary<string, List<int>> multiRecal) {
		    foreach (string key in res1.Keys) {
			    res1.TryGetValue(key, out var lstInts2);
			    if (multiRecal.ContainsKey(key)) {
				    multiRecal.TryGetValue(key, out var lstInts);
				    if(lstInts != null && lstInts2 != null) lstInts.AddRange(lstInts2);
			    }
			    else {
				    multiRecal.Add(key, lstInts2);
			    }
		    }
	    }

	    /// <summary>
	    /// Classifies a candidate by its flags, and the first match wins. A dipeptide2 flag with
	    /// none of the others gives ProteinCrosslinkedPeptide. A dipeptide whose inter-link text is
	    /// not "-" is inter-protein, unless a protein index of one peptide equals one of the
	    /// other's, which makes it intra-protein; for example, {3,7} and {7} share 7. A monolink
	    /// gives MonolinkedPeptide, or MonoAndLooplinkedPeptide if also looplinked. Anything else,
	    /// including a loop link without a monolink, is SinglePeptide.
	    /// </summary>
	    public static CrosslinkIdentificationType GetCrosslinkIdentificationType(AndromedaPeptide andromedaPeptide) {
			CrosslinkIdentificationType type;
			if (andromedaPeptide.IsDipeptide2 && !andromedaPeptide.IsDipeptide && !andromedaPeptide.IsMonolinkedPeptide && !andromedaPeptide.IsLooplinkedPeptide) {
				type = CrosslinkIdentificationType.ProteinCrosslinkedPeptide;
			} else if (andromedaPeptide.IsDipeptide && !andromedaPeptide.LinkPatternData.InterLinks.Equals("-")) {
				type = CrosslinkIdentificationType.InterProteinCrosslinkedPeptide;
				int[] proteinIndices1 = andromedaPeptide.Peptide1.ProteinIndices;
				int[] proteinIndices2 = andromedaPeptide.Peptide2.ProteinIndices;
				foreach (int i1 in proteinIndices1) {
					foreach (int i2 in proteinIndices2) {
						if (i1 == i2) {
							type = CrosslinkIdentificationType.IntraProteinCrosslinkedPeptide;
							return type;
						}
					}
				}
			} else if (andromedaPeptide.IsMonolinkedPeptide) {
				type = CrosslinkIdentificationType.MonolinkedPeptide;
				if (andromedaPeptide.IsLooplinkedPeptide) {
					type = CrosslinkIdentificationType.MonoAndLooplinkedPeptide;
				}
			} else {
				type = CrosslinkIdentificationType.SinglePeptide;
			}
			return type;
		}

	}
}
