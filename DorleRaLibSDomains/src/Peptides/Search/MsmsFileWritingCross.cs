using BaseLibS.Mol;
using BaseLibS.Num;
using BaseLibS.Parse;
using BaseLibS.Ms;
using BaseLibS.Util;
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BaseLibS.Graph;
using BaseLibS.Param;
using DorleRaLibS.Data;
using DorleRaLibS.Domains.Peptides.Basic;
using DorleRaLibS.Domains.Peptides.Cross;
using DorleRaLibS.Domains.Peptides.Data;
using DorleRaLibS.Domains.Peptides.Data.PlistData;
using DorleRaLibS.Domains.Peptides.Data.RunTypes;
using MsLib;
using MsLib.Analyzer;
using MsLib.Fragment;
using MsLib.Search;
using MsLib.Util;

namespace DorleRaLibS.Domains.Peptides.Search
{
    public static partial class MsmsFileWritingCross
    {

		/// <summary>
		/// Chooses the MS2 scan filter applied before MS3 peak lists are written. With None, as set
		/// here, the filter switch in PrepareMs3Cleavable runs neither filter, and GenerateMs3Apls2
		/// writes every MS3 spectrum that has peaks.
		/// </summary>
		private static PrecursorMassDeterminationApproach PrecursorMassDetermination = PrecursorMassDeterminationApproach.None;

		/// <summary>
		/// Threshold shared by both filters. The delta-mass filter needs at least this many
		/// signature entries. The intensity filter looks at this many of the most intense MS2 peaks
		/// and keeps an MS2 scan once its hit count times two reaches this value.
		/// </summary>
		private static int NumSignaturePeaks = 4;

		private static int TopNForIntensityBasedApproach = 3;

		/// <summary>
		/// Absolute m/z window used to match MS3 precursor values to MS2 peaks and to compare pair
		/// spacings with the expected cross-link delta; both filters receive it as their tolerance.
		/// </summary>
		private static double SignaturePeakMassTolerance = 0.05;

		/// <summary>
		/// Only the cross-link type of the first cross-link group decides the path for all files.
		/// NotCleavable and MS2cleavable go straight to the combined folder step, MS3cleavable
		/// first writes per-run MS3 peak lists, and any other type writes nothing.
		/// </summary>
		public static void WriteCombinedFiles(string mqparFile, string combinedFolder, int nthreads)
        {
            if (!Directory.Exists(combinedFolder))
            {
                Directory.CreateDirectory(combinedFolder);
            }
            string andromedaFolder = Path.Combine(combinedFolder, CrosslinkUtils.CrosslinkAndromedaFolder);
            if (!Directory.Exists(andromedaFolder))
            {
                Directory.CreateDirectory(andromedaFolder);
            }
            else
            {
                // Old apl and apar files are removed so that files from an earlier run are not
                // picked up by the list files written later.
                FileUtils.RemoveFiles(andromedaFolder, Suffix.apl);
                FileUtils.RemoveFiles(andromedaFolder, Suffix.apar);
            }
            DorleRaParams mqpar = DorleRaParams.Read(mqparFile);
            GroupParams[] groups = mqpar.groups;
            int firstGroupIndex = CrosslinkUtils.GetCrosslinkGroupFirstIndex(groups);
            GroupParams group = groups[firstGroupIndex];
            CrossLinkingType clt = group.crossLinkingType;
            switch (clt)
            {
                case CrossLinkingType.NotCleavable:
                    PrepareCrosslinkAndromedaFolder(mqparFile, nthreads, andromedaFolder, clt);
                    break;
                case CrossLinkingType.MS3cleavable:
                    PrepareMs3Cleavable(mqparFile, nthreads, andromedaFolder, clt, false);
                    break;
                case CrossLinkingType.MS2cleavable:
                    PrepareCrosslinkAndromedaFolder(mqparFile, nthreads, andromedaFolder, clt);
                    break;
            }
        }

		/// <summary>
		/// For each raw file, opens one MS3 peak list writer per fragmentation/analyzer
		/// combination. Only the combination that matches the file's MS2 and MS3 fragmentation and
		/// its MS2 analyzer gets spectra, while every combination gets an apar and its writer
		/// closed. After all files, the combined folder step runs.
		/// </summary>
		private static void PrepareMs3Cleavable(string mqparFile, int nthreads, string andromedaFolder, CrossLinkingType clt, bool isPeakTypeChosen)
        {
            DorleRaParams mqpar = DorleRaParams.Read(mqparFile);
            // True makes PrepareSpectra estimate a single charge per MS3 scan instead of emitting
            // both charge 2 and charge 3 candidates.
            bool doesCorrectChargeRemaining = true;

			for (int i = 0; i < mqpar.FilePaths.Length; i++)
			{
				var groupParams = mqpar.GetGroupParamsForFile(i);
                var lcmsRunType = groupParams.lcmsRunType;

				// A TIMS run returns from the whole method at once, so later files are not
				// processed and the final PrepareCrosslinkAndromedaFolder call is not reached.
				if (lcmsRunType.IsTims)
				     return;

				// The run layer supplies two things: the raw file layer with the MS2/MS3 scan
				// arrays, and the peak list layer whose base path names the MS3 apls.
				var run = new Run(mqpar.RawFilePath(i)).GetLayer(true);
				var rawFile = run.RawFileLayer;

				var ms2FragType = rawFile.GetMs2FragmentationType(i).ToString();
                var ms3FragType = rawFile.GetMs3FragmentationType(i).ToString();
                var msAnal = rawFile.GetMs2MassAnalyzer(i).ToString();

				// With a count of one, the nested loops below visit only
				// FragmentationType.AllTypes[0] for both MS2 and MS3, so the number of files
				// equals the number of mass analyzers.
				int numMs2FragType = 1;
				int numMassAnal = MsmsMassAnalyzer.AllMassAnalyzers.Length;
				// Names are produced in the same nesting order as the loops below, which lets
				// index select the matching name, writer and buffer. Changing either ordering
				// would send spectra into the wrong file.
				string[] ms3ApAName = CreateEmptyApls(run, numMs2FragType, numMassAnal);
				StreamWriter[] ms3AplWriter; ;
				MsLib.Search.AplBuffer[] ms3ApBuffer; ;
				CreatePeakWriterAndPeakBuffer(ms3ApAName, out ms3AplWriter, out ms3ApBuffer);

				// Advances once per innermost iteration and addresses ms3ApAName, ms3AplWriter and
				// ms3ApBuffer in step.
				int index = 0;


				for (int fi = 0; fi < numMs2FragType; fi++)
				{
					var currFrag = FragmentationType.AllTypes[fi].Name;
					for (int si = 0; si < numMs2FragType; si++)
					{
                        var currFrag2 = FragmentationType.AllTypes[si].Name;
					    for (int massAnal = 0; massAnal < numMassAnal; massAnal++)
					    {
					        var currMassAnal = MsmsMassAnalyzer.AllMassAnalyzers[massAnal].Name;
					        // Settings are looked up by the MS3 fragmentation type name and end up
					        // in the apar for this combination.
					        var ft = mqpar.fragmentationSettings[currFrag2];

					        // Case-insensitive match of the table names against the raw file's own
					        // MS2 and MS3 fragmentation and MS2 analyzer. Non-matching
					        // combinations keep an empty peak list but still get an apar below.
					        if (currFrag2.ToLower().Equals(ms3FragType.ToLower()) && currFrag.ToLower().Equals(ms2FragType.ToLower()) && currMassAnal.ToLower().Equals(msAnal.ToLower()))
					        {
					            // Check MS2 spectrum (for signature peak pairs) in order to generate MS3 spectrum
					            ArrayList filteredMs2ScanNum = new ArrayList();

					            {
					                // With None, filteredMs2ScanNum stays an empty list, and
					                // GenerateMs3Apls2 does not consult it.
					                switch (PrecursorMassDetermination)
					                {
					                    case PrecursorMassDeterminationApproach.DeltaMassBased:
					                        filteredMs2ScanNum = FilterMs3AplsDeltaMassBased(mqpar, groupParams, rawFile, SignaturePeakMassTolerance, i);
					                        break;
					                    case PrecursorMassDeterminationApproach.IntensityBased:
					                        filteredMs2ScanNum = FilterMs3AplsIntensityBased(mqpar, groupParams, rawFile, SignaturePeakMassTolerance, i);
					                        break;
					                }
					            }

					            GenerateMs3Apls2(mqpar, groupParams, run, rawFile, ms3AplWriter[index], ms3ApBuffer[index], i, filteredMs2ScanNum, PrecursorMassDetermination, doesCorrectChargeRemaining);
					        }

					        // Written for every combination, matched or not. The analyzer name
					        // selects the spectrum settings in WriteApars.
					        WriteApars(groupParams.GetSearchEngineParams(false, mqpar), ms3ApAName[index], groupParams.GetLabels(),
					            mqpar.msmsParams, false, groupParams.firstSearchTol, mqpar.numberOfCandidatesMsms, ft, currMassAnal);

					        // Each writer is closed exactly once as index walks over all
					        // combinations.
					        ms3AplWriter[index].Close();
					        index++;
					    }
                	}
				}
			}
			PrepareCrosslinkAndromedaFolder(mqparFile, nthreads, andromedaFolder, clt);
		}

		/// <summary>
		/// Returns names only; the files are created when CreatePeakWriterAndPeakBuffer opens
		/// writers on them. The length is fragTypeNum squared times massAnalNum, ordered by MS2
		/// type, then MS3 type, then analyzer.
		/// </summary>
		private static string[] CreateEmptyApls(RunLayer runLayer, int fragTypeNum, int massAnalNum)
		{
			string aplBase = runLayer.PeakListLayer.basePath;
			string[] aplNames = new string[fragTypeNum * fragTypeNum * massAnalNum];
			var index = 0;

			for (int i = 0; i < fragTypeNum; i++)
			{
				string frag = FragmentationType.AllTypes[i].Name;
				for (int j = 0; j < fragTypeNum; j++)
				{
					string frag2 = FragmentationType.AllTypes[j].Name;
					for (int k = 0; k < massAnalNum; k++)
					{
						string massAna = MsmsMassAnalyzer.AllMassAnalyzers[k].Name;
						// The pattern base.frag.frag2.analyzer followed by ms3 and the peak apl
						// suffix must match what GetCombinedFilesNoLabelMs3Cleavable expects for
						// per-run MS3 peak lists.
						aplNames[index] = aplBase + Suffix.dot + frag + Suffix.dot + frag2 + Suffix.dot + massAna + Suffix.dot + Suffix.ms3 + Suffix.peakApl;
						index++;
					}
				}
			}

			return aplNames;
		}

		/// <summary>
		/// Writer i and buffer i belong to aplName[i]. Opening the StreamWriter overwrites any file
		/// already at that name.
		/// </summary>
		private static void CreatePeakWriterAndPeakBuffer(string[] aplName, out StreamWriter[] peakWriter, out AplBuffer[] peakBuffer)
		{
			int count = aplName.Length;
			peakWriter = new StreamWriter[count];
			peakBuffer = new AplBuffer[count];

			for (int i = 0; i < count; i++)
			{
				peakWriter[i] = new StreamWriter(aplName[i]);
				peakBuffer[i] = new AplBuffer();
			}
		}

		/// <summary>
		/// Looks up the spectrum settings by analyzer name, so ma must be a key of msmsParams or
		/// the lookup throws. The writer receives a clone of sp rather than the group's own object,
		/// together with an empty string array.
		/// </summary>
		internal static void WriteApars(AndromedaParams sp, string peakAplName, string[][] labels, Dictionary<string, FragmentSpectrumSettings> msmsParams, bool firstSearch, double firstSearchTol, int numberOfCandidates, FragmentationTypeSettings fts, string ma)
		{
			FragmentSpectrumSettings settings = msmsParams[ma];
			MsmsFileWriting.WriteAndromedaParams(peakAplName, labels, new string[0], (AndromedaParams)sp.Clone(), fts, settings, firstSearch, firstSearchTol, numberOfCandidates, ma);
		}

		/// <summary>
		/// Collects candidate spectra for every MS3 scan, sorts them by neutral mass and writes
		/// each as an apl block. Empty spectra are skipped, and when a filter approach is set, so
		/// are spectra whose parent MS2 scan number is not in filteredMs2ScanNum. Nothing is
		/// written for DIA runs.
		/// </summary>
		private static void GenerateMs3Apls2(DorleRaParams mqpar, GroupParams param, RunLayer run, RawFileLayer rawFile,
      StreamWriter ms3AplWriter, AplBuffer ms3AplBuffer, int fileIndex, ArrayList filteredMs2ScanNum, PrecursorMassDeterminationApproach precursorMassDeterminationApproach, bool doesCorrectCharge)
        {
            var peakList = run.PeakListLayer;

            if (!param.lcmsRunType.IsDia)
            {
                // This layer is used only for the raw file name in each block's comment.
                var rawRun = new Run(mqpar.FilePaths[fileIndex]).GetPosLayer();
                var ms3ScanNumbers = rawFile.Ms3ScanNumbers;

                List<SpectrumInfo> spectra = new List<SpectrumInfo>();

                // i is the position in the MS3 arrays, not a scan number. PrepareSpectra returns
                // null for an empty spectrum, and that scan is skipped.
                for (int i = 0; i < ms3ScanNumbers.Length; i++)
                {
                    List<SpectrumInfo> currSpec = PrepareSpectra(param, rawFile, doesCorrectCharge, peakList, i);
                    if (currSpec == null)
                        continue;
                    foreach (var elem in currSpec)
                        spectra.Add(elem);
                }

                // Sorted by ascending neutral mass. When a scan has several charge candidates, the
                // same spectrum appears once per charge at different positions.
                List<SpectrumInfo> orderedSpectra = spectra.OrderBy(o => o.Mass).ToList();

                int cnt = 0;

                foreach (var entry in orderedSpectra)
                {
					if (entry == null)
						continue;

					if (entry.Masses.Length == 0)
						continue;

					if (precursorMassDeterminationApproach != PrecursorMassDeterminationApproach.None)
					{
						if (!filteredMs2ScanNum.Contains(entry.ScanNumberMs2))
							continue; // Only write to ms3.apl if at least one candidate pair (of signature peaks in MS2 scans) is found
					}

					string rawFileName;
                    List<double> masses;

                    rawFileName = rawRun.RawFileName;

                    masses = entry.Masses.ToList();
                    // The header records the raw file, the MS3 scan number, the parent MS2 scan
                    // number and the charge-assignment type between underscores.
                    string comment = "RawFile: " + rawFileName
                                     + " Index: " + entry.ScanNumber + " Precursor: " + entry.ScanNumberMs2 + " _" + entry.Type + "_";
                    AplParser.WriteBlock(ms3AplWriter, entry.Mz, entry.Fte, entry.Charge, comment, masses.ToArray(), entry.Intensities);
                    cnt++;

                    // The buffer is flushed into the writer after every 100 written blocks.
                    if ((cnt % 100 == 0))
                    {
                        if (cnt > 0)
                        {
                            ms3AplBuffer.Flush(ms3AplWriter);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Builds one SpectrumInfo per candidate charge for the MS3 scan at position index; all of
        /// them share masses, intensities and the parent MS2 scan. Returns null when the spectrum
        /// has no peaks.
        /// </summary>
        private static List<SpectrumInfo> PrepareSpectra(GroupParams param, RawFileLayer rawFile, bool doesCorrectCharge, PeakListLayerData peakList, int index)
        {
            var scanNumber = rawFile.Ms3ScanNumbers[index];
            double[] masses;
            float[] intensities;
            rawFile.GetMs3SpectrumArray(index, false, out masses, out intensities);
            // The monoisotopic m/z is preferred. A value of 0 there means none was set, and Ms3Mz2
            // is used instead.
            double mz = rawFile.Ms3MonoisotopicMz[index] == 0 ? rawFile.Ms3Mz2[index] : rawFile.Ms3MonoisotopicMz[index];
            int[] charges = GetParentChargeMs3(peakList, scanNumber, masses, mz, param.maxCharge, doesCorrectCharge, out string type);

            // -1 is the empty-spectrum marker returned by GetParentChargeMs3.
            if (charges[0] == -1)
                return null;

            List<SpectrumInfo> spectraForMassRange = new List<SpectrumInfo>();

            foreach	(int ch in charges)
            {
                // Example: mz 500.5 at charge 2 gives 1001 minus two proton masses, about 998.985.
                double mass = CalcMass(mz, ch);
                // Ms3PrevMs2Index holds an MS2 index. It is converted to a scan number so the
                // spectrum can be compared with the filter results.
                int prevMs2Index = rawFile.Ms3PrevMs2Index[index];
                int ms2ScanNumber = rawFile.GetScanNumberFromMs2Index(prevMs2Index);
                FragmentationTypeEnum fte = rawFile.ms3FragmentationTypes[index];
                var spectrum = new SpectrumInfo(masses, intensities, fte, mass, mz, ch, scanNumber, ms2ScanNumber, type);
                spectraForMassRange.Add(spectrum);
            }

            return spectraForMassRange;
        }

        /// <summary>
        /// Produces the same kind of output as GenerateMs3Apls2, but with one charge per scan
        /// computed inline and a fixed type tag: "peak" when isPeakTypeChosen, otherwise "multi".
        /// </summary>
        private static void GenerateMs3Apls(DorleRaParams mqpar, GroupParams param, RunLayer run, RawFileLayer rawFile,
            StreamWriter ms3AplWriter, AplBuffer ms3AplBuffer, int fileIndex, System.Collections.ArrayList filteredMs2ScanNum, bool isPeakTypeChosen, PrecursorMassDeterminationApproach precursorMassDeterminationApproach)
        {
            string generateMs3 = "multi";
            if (isPeakTypeChosen)
                generateMs3 = "peak";

            if (!param.lcmsRunType.IsDia)
            {
                var rawRun = new Run(mqpar.FilePaths[fileIndex]).GetPosLayer();
                var ms3ScanNumbers = rawFile.Ms3ScanNumbers;
                // index is advanced inside the lambda, so the projection depends on being
                // enumerated once, in source order. OrderBy does that when the foreach starts.
                int index = 0;
                var spectra = ms3ScanNumbers.Select(scanNumber =>
                {
                    double[] specMasses;
                    float[] intensities;
                    rawFile.GetMs3SpectrumArray(index, false, out specMasses, out intensities);
                    double mz = rawFile.Ms3MonoisotopicMz[index];
                    int charge = GetParentChargeMs3(specMasses, mz, param.maxCharge);
                    if (mz == 0)
                    {
                        mz = rawFile.Ms3Mz2[index];
                        if (charge > 1)
                        {
                            mz -= Molecule.massProton / charge;
                        }
                    }
                    double mass = CalcMass(mz, charge);
                    int prevMs2Index = rawFile.Ms3PrevMs2Index[index];
                    int ms2ScanNumber = rawFile.GetScanNumberFromMs2Index(prevMs2Index);
                    FragmentationTypeEnum fte = rawFile.ms3FragmentationTypes[index];
                    index++;
                    return new { Masses = specMasses, Intensities = intensities, FragmentationType = fte,
                        Mass = mass, Mz = mz, Charge = charge, ScanNum = scanNumber, ScanNumberMs2 = ms2ScanNumber };
                }).OrderBy(o => o.Mass);

                int cnt = 0;

                foreach (var entry in spectra)
                {
                    if (entry.Masses.Length == 0)
                        continue;

					if (precursorMassDeterminationApproach != PrecursorMassDeterminationApproach.None)
					{
						if (!filteredMs2ScanNum.Contains(entry.ScanNumberMs2))
							continue; // Only write to ms3.apl if at least one candidate pair (of signature peaks in MS2 scans) is found
					}

					string rawFileName;
                    List<double> masses;

                    rawFileName = rawRun.RawFileName;
                    
                    masses = entry.Masses.ToList();
                    string comment = "RawFile: " + rawFileName
                                     + " Index: " + entry.ScanNum + " Precursor: " + entry.ScanNumberMs2 + " _" + generateMs3 + "_";
                    AplParser.WriteBlock(ms3AplWriter, entry.Mz, entry.FragmentationType, entry.Charge, comment, masses.ToArray(), entry.Intensities);
                    cnt++;

                    if ((cnt % 100 == 0))
                    {
                        if (cnt > 0)
                        {
                            ms3AplBuffer.Flush(ms3AplWriter);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Walks the MS3 scans in order, grouping consecutive scans that share the same previous
        /// MS2 index. Whenever that index changes, the finished group is tested against its MS2
        /// spectrum with IsMs2SpectrumTarget. Returns an empty list for DIA runs.
        /// </summary>
        private static ArrayList FilterMs3AplsDeltaMassBased(DorleRaParams mqpar, GroupParams param, RawFileLayer rawFile, double tolerance, int fileIndex)
        {
            CrossLinker linker = Tables.CrossLinkers[param.crossLinker];
            // Expected spacing of a signature pair as a neutral mass, the long minus the short
            // fragment mass of the group's cross-linker; IsMs2SpectrumTarget divides it by charge.
            double deltaMassCrosslink = linker.CrossFragmentLongMass - linker.CrossFragmentShortMass;

            // to count how often being inlcuded in apls
            ArrayList filteredMs2ScanNumbers = new ArrayList();
            int numMs2SpectraWithSignaturePeakPairs = 0; // Signature peak pair mode: "PrecursorFromFragments" stating number of possible scan as pairs of ms2’ scans acting as precursors of ms3 scans for which exists at least one signature peak pair
            int numMs2SpectraWithSignaturePeakPairsForMS3Spectra = 0; // Signature peak pair mode: "PrecursorFromFragments" stating number of possible scan as pairs of ms2’ scans acting as precursors of ms3 scans for which exists at least one signature peak pair

            if (!param.lcmsRunType.IsDia)
            {
                var rawRun = new Run(mqpar.FilePaths[fileIndex]).GetPosLayer();
                var ms3ScanNumbers = rawFile.Ms3ScanNumbers;
                ArrayList ms2SpectraWithPotentialPrecursorFromMs3Spec = new ArrayList();
                ArrayList ms3MzList = new ArrayList();

                // Holds MS2 indices rather than scan numbers. It is seeded with the first MS3
                // scan's value so that the first scan does not count as a change.
                int ms2CurrentScanNumberPrev = rawFile.Ms3PrevMs2Index[0];
                for (int runIndex = 0; runIndex < ms3ScanNumbers.Length; runIndex++)
                {
                    numMs2SpectraWithSignaturePeakPairs++;

                    int ms2CurrentScanNumber = rawFile.Ms3PrevMs2Index[runIndex];

                    if (ms2CurrentScanNumberPrev != ms2CurrentScanNumber)
                    {
                        if (ms2SpectraWithPotentialPrecursorFromMs3Spec.Count > 0) // for each ms2 Index make sure that at least two ms3 mz fit or fit*2 to the crosslink mass
                        {
                            int ms2ScanNumber = rawFile.GetScanNumberFromMs2Index(ms2CurrentScanNumberPrev);
                            // The MS2 spectrum is fetched for the group just finished, using its
                            // index converted to a scan number.
                            MsmsSpectrum ms2spec = rawRun.MsmsData.GetSpectrumFromScanNumber(ms2ScanNumber);
                            ArrayList filterSignaturePeaks = IsMs2SpectrumTarget(ms2spec, ms2SpectraWithPotentialPrecursorFromMs3Spec, ms3MzList, PrecursorMassDetermination, deltaMassCrosslink, tolerance, param);

                            // Every matching pair adds two entries, so a threshold of 4 means at
                            // least two pairs, or one pair counted twice.
                            if (filterSignaturePeaks.Count >= NumSignaturePeaks)
                            {
                                filteredMs2ScanNumbers.Add(ms2ScanNumber);
                                numMs2SpectraWithSignaturePeakPairsForMS3Spectra += 4;
                            }
                        }
                        ms2CurrentScanNumberPrev = ms2CurrentScanNumber;
                        ms2SpectraWithPotentialPrecursorFromMs3Spec = new ArrayList();
                        ms3MzList = new ArrayList();
                    }
                    int ms3Scan = rawFile.Ms3ScanNumbers[runIndex];
                    MsmsSpectrum ms3MassesForCurrentSpec = rawRun.Ms3Data.GetSpectrumFromScanNumber(ms3Scan);
                    // Scans without stored MS3 data are left out, which keeps the spectra list and
                    // the m/z list aligned by position.
                    if (ms3MassesForCurrentSpec != null)
                    {
                        double mz = rawFile.GetMs3ParentMz2(runIndex);
                        ms2SpectraWithPotentialPrecursorFromMs3Spec.Add(ms3MassesForCurrentSpec);
                        ms3MzList.Add(mz);
                    }
                }
            }
            return filteredMs2ScanNumbers;
        }

        /// <summary>
        /// Returns the MS2 scan numbers whose MS3 scans were taken on intense peaks: at least half
        /// of NumSignaturePeaks of the MS3 precursor m/z values must lie, within tolerance, on one of
        /// the NumSignaturePeaks most intense peaks of the MS2 spectrum.
        /// </summary>
        private static ArrayList FilterMs3AplsIntensityBased(DorleRaParams mqpar, GroupParams param, RawFileLayer rawFile, double tolerance, int fileIndex)
        {
            ArrayList filteredMs2ScanNumbers = new ArrayList();
            if (param.lcmsRunType.IsDia)
            {
                return filteredMs2ScanNumbers;
            }
            var rawRun = new Run(mqpar.FilePaths[fileIndex]).GetPosLayer();
            var hits = new Dictionary<int, int>();
            for (int runIndex = 0; runIndex < rawFile.Ms3ScanNumbers.Length; runIndex++)
            {
                int ms2ScanNumber = rawFile.GetScanNumberFromMs2Index(rawFile.Ms3PrevMs2Index[runIndex]);
                MsmsSpectrum ms2spec = rawRun.MsmsData.GetSpectrumFromScanNumber(ms2ScanNumber);
                if (ms2spec == null || ms2spec.masses.Length == 0)
                {
                    continue;
                }
                double mz = rawFile.GetMs3ParentMz2(runIndex);
                // Order() yields indices sorted by ascending intensity. Reversing them and taking
                // NumSignaturePeaks gives the positions of the most intense MS2 peaks.
                int[] intense = ms2spec.intensities.Order().AsEnumerable().Reverse().Take(NumSignaturePeaks).ToArray();
                if (intense.Any(i => Math.Abs(ms2spec.masses[i] - mz) < tolerance))
                {
                    // Counts matching MS3 scans per MS2 scan number; TryGetValue leaves n at 0 on
                    // the first hit.
                    hits.TryGetValue(ms2ScanNumber, out int n);
                    hits[ms2ScanNumber] = n + 1;
                }
            }
            // With NumSignaturePeaks 4, an MS2 scan needs two matching MS3 scans (2 × 2 ≥ 4); a
            // single hit gives 2 and is dropped. Results come out in ascending scan number.
            foreach (var hit in hits.Where(h => h.Value * 2 >= NumSignaturePeaks).OrderBy(h => h.Key))
            {
                filteredMs2ScanNumbers.Add(hit.Key);
            }
            return filteredMs2ScanNumbers;
        }

        /// <summary>
        /// Returns the m/z values of signature peak pairs. First, each MS3 precursor is confirmed
        /// as a peak in the MS2 spectrum, and its m/z is recorded with the charge at which it
        /// matched. Then any two confirmed values with equal charge contribute both m/z values if
        /// their spacing is within delta of deltaMassCrosslink divided by that charge. A value can
        /// appear several times when it pairs more than once.
        /// </summary>
        private static ArrayList IsMs2SpectrumTarget(MsmsSpectrum msmsSpectrum, ArrayList ms3Spectra, ArrayList ms3Mzs, PrecursorMassDeterminationApproach precursorMassDeterminationApproach, double deltaMassCrosslink, double delta, GroupParams param)
        {
            ArrayList currMs3Mzs = new ArrayList();
            ArrayList currCharges = new ArrayList();
            ArrayList signaturePeaks = new ArrayList();
            double[] ms2MassesArray = msmsSpectrum.masses;

            for (int spectrumIndex = 0; spectrumIndex < ms3Spectra.Count; spectrumIndex++)
            {
                MsmsSpectrum ms3Masses = (MsmsSpectrum)ms3Spectra[spectrumIndex];
                double ms3Mz = (double)ms3Mzs[spectrumIndex];
                // Charge is estimated from the MS3 fragment masses with the overload of
                // GetParentChargeMs3.
                int ms3Charge = GetParentChargeMs3(ms3Masses.masses, ms3Mz, param.MaxCharge);

                if (ms3Charge > 1)
                {
                    // Example with a proton mass of about 1.00728: ms3Mz 600 at charge 2 shifts to
                    // 599.49636, and massPlusOneProton becomes 1196.97816. Step k=1 proposes
                    // 1197.98544 and k=2 proposes 599.49636. The shifted m/z is stored, not the
                    // proposed one.
                    ms3Mz -= Molecule.massProton / ms3Charge;
                    double massPlusOneProton = ms3Mz * ms3Charge - ms3Charge * Molecule.massProton;
                    for (int addedChargeUnits = 1; addedChargeUnits <= ms3Charge; addedChargeUnits++)
                    {
                        double proposedNewMz = (massPlusOneProton + addedChargeUnits * Molecule.massProton) / addedChargeUnits;
                        // The index returned by ClosestIndexM is used as the nearest MS2 peak to
                        // the proposed m/z.
                        int indexMin = AndromedaScore.ClosestIndexM(ms2MassesArray, ms2MassesArray.Length, proposedNewMz);
                        double deltaMin = Math.Abs(proposedNewMz - ms2MassesArray[indexMin]);
                        if (deltaMin < delta)
                        {
                            currMs3Mzs.Add(ms3Mz);
                            currCharges.Add(addedChargeUnits); 
                            break; // Only find one monoisotopic mass of a precursor that was fragmented to ms3Precursors
                        }
                    }
                }
                else
                {
                    // search mz in MS2 spec
                    int indexMin = AndromedaScore.ClosestIndexM(ms2MassesArray, ms2MassesArray.Length, ms3Mz);
                    // search ms2-mz-fragement masses (not new mass that resulted in split in ms3)
                    double deltaMin = Math.Abs(ms3Mz - ms2MassesArray[indexMin]);
                    if (deltaMin < delta)
                    {
                        currMs3Mzs.Add(ms3Mz);
                        currCharges.Add(1);
                    }
                }
            }

            // Each unordered pair of confirmed values is checked once, and only values recorded
            // with the same charge can pair. Example: a delta of 32.0 at charge 2 expects 16.0 m/z
            // apart. 600.00 and 616.02 differ by 16.02, which is 0.02 off and inside a 0.05
            // window, so both are added.
            for (int shortIndex = 0; shortIndex < currMs3Mzs.Count - 1; shortIndex++)
            {
                double mz = (double)currMs3Mzs[shortIndex];
                int ms3Charge = (int)currCharges[shortIndex];

                for (int longIndex = shortIndex + 1; longIndex < currMs3Mzs.Count; longIndex++)
                {
                    double deltaMassBetweenShortAndLongPair = deltaMassCrosslink / ms3Charge; // delta-mass in m/z
                    double mzLonger = (double)currMs3Mzs[longIndex]; // m/z from longer peptide pool
                    int ms3ChargeLonger = (int)currCharges[longIndex];
                    if (ms3Charge == ms3ChargeLonger)
                    {
                        double delta1 = Math.Abs(mz - mzLonger);
                        double delta2 = Math.Abs(delta1 - deltaMassBetweenShortAndLongPair);

                        if (delta2 < delta)
                        {
                            signaturePeaks.Add(mz);
                            signaturePeaks.Add(mzLonger);
                        }
                    }
                }
            }

            return signaturePeaks;
        }

        /// <summary>
        /// Neutral mass from m/z and charge: m/z·z minus z proton masses.
        /// </summary>
        private static double CalcMass(double mz, int charge)
        {
            return mz * charge - Molecule.massProton * charge;
        }

        /// <summary>
        /// Returns candidate charges with a type tag: {-1} with "null" for an empty spectrum, {2,
        /// 3} with "peak" when charge correction is off, and otherwise the single estimate from the
        /// overload with "peak".
        /// </summary>
        internal static int[] GetParentChargeMs3(PeakListLayerData peakList, int scanNumber, double[] spectrumMasses, double precMz, int maxPrecCharge, bool doesCorrectCharge, out string type)
        {
            type = "null";
            if (spectrumMasses.Length == 0)
            {
                return new int[] { -1 };
            }

            type = "peak";
            if (!doesCorrectCharge)
            {
                return new int[] { 2, 3 };
            }

            int charge = GetParentChargeMs3(spectrumMasses, precMz, maxPrecCharge);
            return new int[] { charge };
        }

        /// <summary>
        /// Returns the smallest charge i from 1 to maxPrecCharge whose mass precMz·i − i·massH
        /// exceeds the last entry of spectrumMasses, which is treated as the highest fragment mass.
        /// It returns 1 if no charge qualifies and -1 for an empty spectrum. Example: precMz 500
        /// with a highest fragment of 700. i=1 gives about 499, which is not above 700; i=2 gives
        /// about 998, so 2 is returned.
        /// </summary>
        internal static int GetParentChargeMs3(double[] spectrumMasses, double precMz, int maxPrecCharge)
        {
            if (spectrumMasses.Length == 0)
            {
                return -1;
            }
            double maxMass = spectrumMasses[spectrumMasses.Length - 1];
            for (int i = 1; i <= maxPrecCharge; i++)
            {
                double mass = precMz * i - Molecule.massH * i;
                if (maxMass < mass)
                {
                    return i;
                }
            }
            return 1;
        }

        /// <summary>
        /// For every settings group from GetNameMapping, copies parameters into combined-name
        /// apars, adding the MS3 ones for MS3cleavable. It then writes the apl list file, plus a
        /// second ms3 list for MS3cleavable. A group whose multiplicity is not 1 throws.
        /// </summary>
        private static void PrepareCrosslinkAndromedaFolder(string mqparFile, int nthreads, string andromedaFolder, CrossLinkingType clt)
        {
            DorleRaParams mqpar = DorleRaParams.Read(mqparFile);
            Dictionary<string, int[]> nameMapping = GetNameMapping(mqpar);
            foreach (KeyValuePair<string, int[]> entry in nameMapping)
            {
                string name = entry.Key;
                int[] subset = entry.Value;
                string[] currFileList = mqpar.FilePaths.SubArray(subset);
                // Multiplicity is read from the first file of the subset only.
                byte multiplicity = mqpar.GetGroupParamsForFile(subset[0]).Multiplicity;

                if (multiplicity != 1)
                {
                    throw new Exception("Labeled cross linkers are not supported.");
                }

                // The combined base name comes from the group name after
                // MsUtil.ReplaceBadCharacters. For the single default group the name is empty.
                string andromedaAllSpectraBase = Path.Combine(andromedaFolder, Suffix.AppendAllSpectra(MsUtil.ReplaceBadCharacters(name)));

                switch (clt)
                {
                    case CrossLinkingType.NotCleavable:
                        MsmsFileWriting.CopyCombinedParametersNoLabel(currFileList, andromedaAllSpectraBase);
                        break;
                    case CrossLinkingType.MS3cleavable:
                        MsmsFileWriting.CopyCombinedParametersNoLabel(currFileList, andromedaAllSpectraBase);
                        CopyCombinedParametersNoLabelMs3Cleavable(currFileList, andromedaAllSpectraBase);
                        break;
                    case CrossLinkingType.MS2cleavable:
                        MsmsFileWriting.CopyCombinedParametersNoLabel(currFileList, andromedaAllSpectraBase);
                        break;
                }
            }
            WriteAplsAndromeda2(andromedaFolder, mqpar, nthreads, nameMapping, false);
            if (clt.Equals(CrossLinkingType.MS3cleavable))
            {
                WriteAplsAndromeda2(andromedaFolder, mqpar, nthreads, nameMapping, true);
            }
        }

        /// <summary>
        /// Writes one line per combined peak list: its path and the paired parameter string,
        /// separated by a tab. hasMs3 selects the MS3 combination writer and a list file name with
        /// the ms3 prefix.
        /// </summary>
        private static void WriteAplsAndromeda2(string andromedaFolder, DorleRaParams mqpar, int nthreads, Dictionary<string, int[]> nameMapping, bool hasMs3)
        {
            Dictionary<string, string> parms;
            StreamWriter fileListWriter;
            if (!hasMs3)
            {
                parms = MsmsFileWriting.WriteCombinedFiles(nameMapping, andromedaFolder, mqpar, nthreads);
                fileListWriter = GetStreamWriter(andromedaFolder, Suffix.aplFiles);
            }
            else
            {
                parms = WriteCombinedFilesMs3Cleavable(nameMapping, andromedaFolder, mqpar, nthreads);
                fileListWriter = GetStreamWriter(andromedaFolder, Suffix.ms3 + Suffix.aplFiles);
            }
            foreach (string filepath in parms.Keys)
            {
                fileListWriter.WriteLine(filepath + "\t" + parms[filepath]);
            }
            fileListWriter.Close();
        }

        /// <summary>
        /// Any earlier file is deleted before a new writer is opened; the caller must close the
        /// writer.
        /// </summary>
        private static StreamWriter GetStreamWriter(string andromedaFolder, string name)
        {
            string fileName = Path.Combine(andromedaFolder, name);
            if (File.Exists(fileName))
            {
                File.Delete(fileName);
            }
            return new StreamWriter(fileName);
        }

        /// <summary>
        /// Collects write jobs for every group except quantification-only run types: one job per
        /// mass analyzer for the cid/cid combination. Each job combines the per-run MS3 peak lists
        /// of the group's files, and all jobs run through MsmsFileWriting.WriteCombinedFiles with
        /// nthreads.
        /// </summary>
        internal static Dictionary<string, string> WriteCombinedFilesMs3Cleavable(Dictionary<string, int[]> nameMapping, string andromedaFolder, DorleRaParams mqpar, int nthreads)
        {
            List<CombinedAplWriteData> all = new List<CombinedAplWriteData>();

            foreach (KeyValuePair<string, int[]> entry in nameMapping)
            {
                string andromedaAllSpectraBase = Path.Combine(andromedaFolder,
                    Suffix.AppendAllSpectra(MsUtil.ReplaceBadCharacters(entry.Key)));
                int[] subset = entry.Value;
                string[] rawFileList = mqpar.FilePaths.SubArray(subset);
                GroupParams param = mqpar.GetGroupParamsForFile(subset[0]);
                var lcmsRunType = param.lcmsRunType;

                if (Equals(lcmsRunType, LcmsRunTypes.quantificationOnly) || Equals(lcmsRunType, LcmsRunTypes.quantificationOnlyNoCalib))
                    continue;

                byte multiplicity = param.Multiplicity;
                // Size limit handed to each combined job: 5,242,880 for non-specific enzyme modes
                // and ten times that for specific digestion.
                long mmaxSize = param.enzymeMode != EnzymeMode.Specific ? 5242880 : 52428800;

                if (multiplicity == 1) // no sililation
                {
                    // Only cid is combined for both MS2 and MS3, while the per-run files and apars
                    // are named from FragmentationType.AllTypes[0]. The names meet only when both
                    // give the same Name.
                    var combinationList = (from type in new[] { FragmentationType.cid }
                                           from type2 in new[] { FragmentationType.cid }
                                           from ma in MsmsMassAnalyzer.AllMassAnalyzers
                                           select new { type, type2, ma });
                    all.AddRange(combinationList.ToList().
                        Select(a => GetCombinedFilesNoLabelMs3Cleavable(rawFileList,
                        andromedaAllSpectraBase, mmaxSize, a.type.Name, a.type2.Name, a.ma.Name)));
                }
                else
                {
                    throw new Exception("Labeled cross linkers are not supported.");
                }
            }

            return MsmsFileWriting.WriteCombinedFiles(all, nthreads);
        }

        internal static void CopyCombinedParametersNoLabelMs3Cleavable(IEnumerable<string> rawFileList, string andromedaAllSpectraBase)
        {
            int fragTypelength = 1;
            int massAnLength = MsmsMassAnalyzer.AllMassAnalyzers.Length;

            // Analogous to the concatination in WriteCombinedFilesMs3Cleavable()
            for (int i = 0; i < fragTypelength; i++)
            {
                string ms2MainFragType = FragmentationType.AllTypes[i].Name;

                for (int j = 0; j < fragTypelength; j++)
                {
                    string ms3MainFragType = FragmentationType.AllTypes[j].Name;

                    for (int ana = 0; ana < massAnLength; ana++)
                    {
                        MsmsMassAnalyzer ma = MsmsMassAnalyzer.AllMassAnalyzers[ana];
                        CopyCombinedParamsNoLabelMs3Cleavable(rawFileList, andromedaAllSpectraBase, ms2MainFragType, ms3MainFragType, ma.Name);
                    }
                }
            }
        }

        /// <summary>
        /// Builds the job for one combination: the combined apl and apar names under the group
        /// base, and the per-run MS3 peak list paths. These paths follow the same
        /// base.frag.frag.analyzer.ms3 pattern that CreateEmptyApls uses.
        /// </summary>
        private static CombinedAplWriteData GetCombinedFilesNoLabelMs3Cleavable(IEnumerable<string> rawFileList, string andromedaAllSpectraBase, long maxSize, string fragMs2Name, string fragMs3Name, string maName)
        {
            string suffixForFrag = Suffix.dot + fragMs2Name + Suffix.dot + fragMs3Name + Suffix.dot + maName;
            string aplName = andromedaAllSpectraBase + suffixForFrag + Suffix.isoUnderscore;
            string aparName = andromedaAllSpectraBase + suffixForFrag + Suffix.isoApar;

            List<string> peakApls = new List<string>();
            foreach (string filepath in rawFileList)
            {
                string peakApl = Suffix.ms3 + Suffix.peakApl;
                peakApls.Add(MsmsFileWriting.LayerBase(filepath)
                             + suffixForFrag + Suffix.dot + peakApl);
            }

            return new CombinedAplWriteData(aplName, aparName, peakApls, maxSize);
            
        }

        /// <summary>
        /// Deletes any existing combined apar, then copies the apar of the first raw file that has
        /// one. Later files are not checked, and if no file has one, no combined apar exists
        /// afterwards.
        /// </summary>
        private static void CopyCombinedParamsNoLabelMs3Cleavable(IEnumerable<string> rawFileList, string andromedaAllSpectraBase,
            string fragTypeMs2Name, string fragTypeMs3Name, string massAnalyzerName)
        {
            // The per-run apar name is built from the combination, then ms3 followed by the peak
            // and apar suffixes.
            string dotMassAn = Suffix.dot + fragTypeMs2Name + Suffix.dot + fragTypeMs3Name + Suffix.dot + massAnalyzerName + Suffix.dot + Suffix.ms3 + Suffix.peak + Suffix.apar;
            string isoApar = Suffix.dot + fragTypeMs2Name + Suffix.dot + fragTypeMs3Name + Suffix.dot + massAnalyzerName + Suffix.isoApar;
            string aparPath = andromedaAllSpectraBase + isoApar;
            if (File.Exists(aparPath))
            {
                File.Delete(aparPath);
            }
            foreach (string filepath in rawFileList)
            {
                string path = MsmsFileWriting.LayerBase(filepath) + dotMassAn;
                if (!File.Exists(path))
                {
                    continue;
                }
                File.Copy(path, aparPath);
                return;
            }
        }

        /// <summary>
        /// Groups file indices by a key built from each file's search settings and group index,
        /// joined with "§$%", skipping files without a cross-linking type. A single distinct key
        /// yields one entry with an empty name. Otherwise the keys pass through
        /// MsmsFileWriting.ReduceKeys and become the group names.
        /// </summary>
        public static Dictionary<string, int[]> GetNameMapping(DorleRaParams mqpar)
        {
            Dictionary<string, List<int>> dict = new Dictionary<string, List<int>>();
            int fileCount = mqpar.FilePaths.Length;

            for (int i = 0; i < fileCount; i++)
            {
                // Including groupIndex in the key keeps files of different parameter groups apart
                // even when all other settings match.
                int groupIndex = mqpar.ParamGroupIndices[i];
                var param = mqpar.GetGroupParamsForFile(i);

                if (param.crossLinkingType == CrossLinkingType.None)
                {
                    continue;
                }
                string[] enzymes = param.enzymes;
                EnzymeMode enzymeMode = param.enzymeMode;
                int maxMissedCleavages = param.maxMissedCleavages;
                byte multiplicity = param.Multiplicity;
                string[] varMods = param.variableModifications;
                string[] fixMods = param.variableModifications;
                bool modPep = param.hasAdditionalVariableModifications;
                string[][] addVarMods = param.additionalVariableModifications;
                string[][] addVarModProts = param.additionalVariableModificationProteins;
                string[][] labels = param.GetLabels();
                string msInstrument = param.msInstrument.Name;

                string[] labelStrings = new string[labels.Length];
                for (int j = 0; j < labelStrings.Length; j++)
                {
                    labelStrings[j] = StringUtils.Concat(",", labels[j]);
                }
                var equals = new string[]
                                 {StringUtils.Concat(",", enzymes), enzymeMode.ToString(), maxMissedCleavages.ToString(),
                                  multiplicity.ToString(), StringUtils.Concat(",", varMods),
                                  StringUtils.Concat(",", fixMods), modPep.ToString(),
                                  StringUtils.Concat("\t", ",", addVarMods), StringUtils.Concat("\t", ",", addVarModProts),
                                  StringUtils.Concat(",", labelStrings), msInstrument, groupIndex.ToString()};
                string equalsString = StringUtils.Concat("§$%", equals);
                if (!dict.ContainsKey(equalsString))
                {
                    dict.Add(equalsString, new List<int>());
                }
                dict[equalsString].Add(i);
            }

            // The default entry lists every file index from 0 to fileCount−1, including files
            // skipped above for having no cross-linking type.
            if (dict.Count == 1) // no multiple parameter groups found -> default case
            {
                return new Dictionary<string, int[]>()
                           {{"", ArrayUtils.ConsecutiveInts(0, fileCount)}};
            }

            dict = MsmsFileWriting.ReduceKeys(dict, "§$%");
            Dictionary<string, int[]> result = new Dictionary<string, int[]>();
            foreach (KeyValuePair<string, List<int>> entry in dict)
            {
                result.Add(entry.Key, entry.Value.ToArray());
            }
            return result;
        }
    }
}
