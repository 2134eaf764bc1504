/*
 * Predicts S, O and H atom counts for multiplets from the fine structure of profile-mode MS1
 * isotope peaks, and writes the training data for those predictions. Predict and Train both take
 * the file's peak-list layer, walk its multiplets and call GetPeakData. GetPeakData calls AddPeak
 * once per isotope-cluster member. AddPeak reads each scan's spectrum through a shared cache and
 * refines the peak's m/z window with CatchWholePeak, CheckForMoreMaxima and CheckForMorePeaks, in
 * that order, each taking the bounds the previous one returned. Predict keeps the most intense
 * scan, turns it into normalized features, applies a per-charge, per-element regression model and
 * stores the count and its interval in a CompositionInfo row per multiplet. Train instead writes
 * every scan of multiplets whose best hit has an empty modification list to one text file per
 * element, then converts each file into feature files per allowed charge.
 */
using BaseLibS.Api;
using BaseLibS.Data;
using BaseLibS.Mol;
using BaseLibS.Ms;
using BaseLibS.Num;
using BaseLibS.Util;
using DorleRaLibS.Data;
using DorleRaLibS.Domains.Peptides.Basic;
using DorleRaLibS.Domains.Peptides.Data;
using DorleRaLibS.Domains.Peptides.Data.PlistData;
using MsLib.Peaks;
using System;
using System.Collections.Generic;
using System.IO;

namespace DorleRaLibS.Domains.Peptides.Features
{
    public static class CompositionPrediction
    {
        /// <summary>
        /// Order matters: Train pairs atomTypes[j] with filesToRead[j], so the _S, _O and _H file
        /// names must stay in this same order.
        /// </summary>
        private static readonly List<string> atomTypes = new List<string> { "S", "O", "H" };
        /// <summary>
        /// These are the keys of every per-charge normalization and model dictionary. Predict skips
        /// other charges before indexing those dictionaries, and Train builds one features file per
        /// entry.
        /// </summary>
        private static readonly List<int> allowedCharges = new List<int> { 2, 3 };
        /// <summary>
        /// Must stay sorted ascending, because Predict looks the resolution up with
        /// Array.BinarySearch, which needs sorted input.
        /// </summary>
        private static readonly float[] availableResolutions = { 60000, 120000, 240000 };

        /// <summary>
        /// GetResolution returns this value, and it selects the models, the normalization windows
        /// and the prediction intervals.
        /// </summary>
        private const int currentResolution = 240000;
        /// <summary>
        /// Number of isotope slots kept per scan (isotope indices 0 to 4), and also the number of
        /// profile points CenterMassLightVersion gathers around a maximum.
        /// </summary>
        private const int maxPeaks = 5;
        /// <summary>
        /// Isotope clusters with fewer members than this are skipped in both prediction and
        /// training.
        /// </summary>
        private const int requiredNumPeaks = 3;

        /// <summary>
        /// Thresholds, in units of m/z difference times charge, that CheckForMoreMaxima and
        /// CheckForMorePeaks compare against for the second (peakNum 1) and third (peakNum 2)
        /// cluster member to choose which side of the peak to extend.
        /// </summary>
        private const double literatureMassDiffPmPm1 = 1.0;
        private const double literatureMassDiffPmPm2 = 2.0;

        /// <summary>
        /// Runs the prediction for one raw file, chosen by fileIndex among the file paths in the
        /// parameter file. Results go into a new CompositionInfo sized to the multiplet count and
        /// are written through the peak-list layer. Rows for multiplets that are skipped, or that
        /// fail a check inside PredictS, PredictO or PredictH, are left as CompositionInfo created
        /// them.
        /// </summary>
        public static void Predict(string mqparFile, string combinedFolder, int fileIndex)
        {
            var pars = DorleRaParams.Read(mqparFile);
            var rawPath = pars.FilePaths[fileIndex];

            var expRunLayer = new Run(rawPath);
            var pllRunLayer = expRunLayer.GetPosLayer();

            var pll = pllRunLayer.PeakListLayer;
            var rawFile = pllRunLayer.RawFileLayer;
            var resolution = GetResolution();

            // A negative BinarySearch result means the resolution is not in availableResolutions;
            // in that case no models are loaded and nothing is written.
            if (Array.BinarySearch(availableResolutions, (float)resolution) < 0)
            {
            }
            else
            {
                // Normalization windows and models are loaded once per element and charge, outside
                // the multiplet loop, and looked up by charge for each multiplet.
                var normWindowsS = GetNormWindows("S", resolution);
                var normWindowsO = GetNormWindows("O", resolution);
                var normWindowsH = GetNormWindows("H", resolution);

                var regModelS = GetRegressionModels("S", resolution);
                var regModelO = GetRegressionModels("O", resolution);
                var regModelH = GetRegressionModels("H", resolution);

                // Shared by the three element predictions, which read the same scans for a
                // multiplet, so spectra fetched for S can be served from the cache for O and H.
                var spectrumCache = new Cache<int, Spectrum>() { MaxEntries = 100 };
                var compInfo = new CompositionInfo(pll.MultipletCount);
                for (int i = 0; i < pll.MultipletCount; i++)
                {
                    var multiplet = pll.GetMultiplet(i);
                    var charge = pll.GetMultipletCharge(i);
                    if (!allowedCharges.Contains(charge))
                        continue;

                    // Only the first isotope cluster of the multiplet is used.
                    var cluster = pll.GetIsotopeCluster(multiplet.IsotopeClusterIndices[0]);
                    if (cluster.Members.Length < requiredNumPeaks)
                        continue;

                    // The three calls are independent. Each recomputes peak data for its own
                    // element, because the boundaries AddPeak picks depend on the atom, and each
                    // writes only its own columns of row i.
                    PredictS(pll, cluster, spectrumCache, rawFile, charge, resolution, normWindowsS[charge], regModelS[charge], compInfo,
                        i);
                    PredictO(pll, cluster, spectrumCache, rawFile, charge, resolution, normWindowsO[charge], regModelO[charge], compInfo,
                        i);
                    PredictH(pll, cluster, spectrumCache, rawFile, charge, resolution, normWindowsH[charge], regModelH[charge], compInfo,
                        i);
                }
                pll.CompositionInfo = compInfo;
                pll.WriteCompositionInfo();
            }
        }

        /// <summary>
        /// For one raw file, writes per-element isotope-pattern files (BasePath plus _S, _O or _H
        /// and .isoPatterns). Then, for each charge in allowedCharges, it builds a features file
        /// from them, for example BasePath_S_charge2.features.txt.
        /// </summary>
        public static void Train(string mqparFile, string combinedFolder, int fileIndex)
        {
            var pars = DorleRaParams.Read(mqparFile);
            var rawPath = pars.FilePaths[fileIndex];

            var expRunLayer = new Run(rawPath);
            var pllRunLayer = expRunLayer.GetPosLayer();

            var pll = pllRunLayer.PeakListLayer;
            var rawFile = pllRunLayer.RawFileLayer;

            // Reused across the three element passes, which visit the same multiplets and
            // therefore the same scans.
            var spectrumCache = new Cache<int, Spectrum>() { MaxEntries = 100 };
            var filesToRead = new List<string> { pllRunLayer.BasePath + "_S.isoPatterns", pllRunLayer.BasePath + "_O.isoPatterns", pllRunLayer.BasePath + "_H.isoPatterns" };
            for (int j = 0; j < atomTypes.Count; j++)
            {
                var isoPatternFile = filesToRead[j];
                var atom = atomTypes[j];
                var sw = new StreamWriter(isoPatternFile);
                for (int i = 0; i < pll.MultipletCount; i++)
                {
                    var bestHits = pllRunLayer.GetBestHitForMultiplet(i, out _, out _);
                    if (bestHits == null)
                        continue;
                    var bestHit = bestHits[0];
                    // Multiplets with no hit list are skipped. A null first hit makes mod null,
                    // and null != 0 is true, so those are skipped as well. Only hits whose
                    // modification list is empty go on.
                    var mod = bestHit?.GetTrueModifications();
                    if (mod?.Count != 0)
                        continue;

                    var multiplet = pll.GetMultiplet(i);
                    // Charge isn't filtered here; every charge is written, and
                    // ReadAndFilterIsoPatternFile is called once per allowed charge afterwards.
                    var charge = pll.GetMultipletCharge(i);
                    var cluster = pll.GetIsotopeCluster(multiplet.IsotopeClusterIndices[0]);
                    if (cluster.Members.Length < requiredNumPeaks)
                        continue;

                    // Peak boundaries depend on the atom, so each element's file holds its own cut
                    // of the same scans.
                    var data = GetPeakData(pll, cluster, spectrumCache, rawFile, charge, atom);
                    // Each multiplet becomes one record, and flushing after each one keeps
                    // finished records on disk as the loop goes on.
                    Append(data, bestHit.Peptide1.Sequence, charge, sw);
                    sw.Flush();
                }
                // The file has to be closed before ReadAndFilterIsoPatternFile reads it back
                // below.
                sw.Close();
                foreach (var item in allowedCharges)
                {
                    var isoPatterns = IsoPattern.ReadAndFilterIsoPatternFile(isoPatternFile, item, atom);
                    var featuresFile = pllRunLayer.BasePath + "_" + atom + "_charge" + Convert.ToString(item) + ".features.txt";
                    IsoPattern.PeaksToFeatures(isoPatterns, featuresFile, isoPatternFile);
                }

            }
        }

        /// <summary>
        /// Builds a map from MS1 scan number to a maxPeaks-long array whose slot k holds the
        /// profile masses and intensities of isotope k in that scan; slots for isotopes not seen in
        /// a scan stay null. A member's position plus IsotopePatternStart gives its slot. With
        /// IsotopePatternStart = -1, the first member maps to -1 and is dropped, the second fills
        /// slot 0, and any member past slot 4 is dropped too.
        /// </summary>
        private static Dictionary<int, Tuple<double[], float[]>[]> GetPeakData(PeakListLayerData pll, IsotopeCluster c,
            ICache<int, Spectrum> spectrumCache, RawFileLayer rawFile, int charge, string atom)
        {
            var eachScanInd = new Dictionary<int, Tuple<double[], float[]>[]>();
            // The first member's center m/z is the reference passed to AddPeak for every isotope,
            // even when that member is itself dropped by the slot range check.
            var basePeakCenterMz = pll.CenterMz[c.Members[0]];
            for (int i = 0; i < c.Members.Length; i++)
            {
                var peakNum = i;
                var peakInd = c.Members[i];
                var isoInd = i + c.IsotopePatternStart;
                if (isoInd < 0 || isoInd >= maxPeaks)
                    continue;

                AddPeak(pll.GetPeak(peakInd), spectrumCache, rawFile, pll, charge, eachScanInd, isoInd, atom, peakNum,
                    basePeakCenterMz);
            }
            return eachScanInd;
        }

        /// <summary>
        /// Predicts the S count for multiplet ind from the single most intense scan. That scan's
        /// isotope slots become Spectrum objects (null slots stay null) and are turned into
        /// features. The features are min-max normalized with the charge's windows, fed to the
        /// regression model and mapped back. A missing scan, a null feature set or a NaN or
        /// infinite input leaves the row untouched.
        /// </summary>
        private static void PredictS(PeakListLayerData pll, IsotopeCluster c, Cache<int, Spectrum> spectrumCache,
            RawFileLayer rawFile, int charge, int resolution, Dictionary<string, Tuple<double, double>> norm, RegressionModel reg, CompositionInfo compInfo, int ind)
        {
            var eachScanInd = GetPeakData(pll, c, spectrumCache, rawFile, charge, "S");
            var bestInd = GetBestScanIndex(eachScanInd);
            if (bestInd < 0)
                return;
            var peaksArray = eachScanInd[bestInd];
            var spectrumArray = new Spectrum[peaksArray.Length];

            for (int i = 0; i < spectrumArray.Length; i++)
            {
                if (peaksArray[i] != null)
                    spectrumArray[i] = new Spectrum(peaksArray[i].Item1, peaksArray[i].Item2);
            }
            var features = IsoPattern.PeaksToFeaturesS(spectrumArray, bestInd, out _);
            if (features == null)
                return;

            features.NormalizeMinMax(norm);
            var input = features.GetSvmInputS();
            if (input.ContainsNaNOrInf())
                return;

            var pred = reg.Predict(input);
            // The model works in normalized units, so its output is mapped back with the same
            // windows before it becomes an atom count.
            pred = features.DenormalizeOutputS(pred, norm);

            // The denormalized prediction is combined with the feature set's center mass to give
            // the count. The interval bounds then depend on that count, the charge, the element
            // and the resolution.
            var comp = PredictionInterpretation.PredictionToAtomCount(features.centerMassPm, pred);
            PredictionInterpretation.GetPredictionInterval(comp, charge, "S", resolution, out int min, out int max);
            compInfo.countS[ind] = comp;
            compInfo.minS[ind] = min;
            compInfo.maxS[ind] = max;
        }

        /// <summary>
        /// Same pipeline as PredictS, but with O-specific peak boundaries, feature extraction,
        /// model input and output mapping; results go to the O columns of row ind.
        /// </summary>
        private static void PredictO(PeakListLayerData pll, IsotopeCluster c, Cache<int, Spectrum> spectrumCache,
            RawFileLayer rawFile, int charge, int resolution, Dictionary<string, Tuple<double, double>> norm, RegressionModel reg, CompositionInfo compInfo, int ind)
        {
            var eachScanInd = GetPeakData(pll, c, spectrumCache, rawFile, charge, "O");
            var bestInd = GetBestScanIndex(eachScanInd);
            if (bestInd < 0)
                return;
            var peaksArray = eachScanInd[bestInd];
            var spectrumArray = new Spectrum[peaksArray.Length];

            for (int i = 0; i < spectrumArray.Length; i++)
            {
                if (peaksArray[i] != null)
                    spectrumArray[i] = new Spectrum(peaksArray[i].Item1, peaksArray[i].Item2);
            }
            var features = IsoPattern.PeaksToFeaturesO(spectrumArray, bestInd, out _);
            if (features == null)
                return;

            features.NormalizeMinMax(norm);
            var input = features.GetSvmInputO();
            if (input.ContainsNaNOrInf())
                return;

            var pred = reg.Predict(input);
            pred = features.DenormalizeOutputO(pred, norm);

            var comp = PredictionInterpretation.PredictionToAtomCount(features.centerMassPm, pred);
            PredictionInterpretation.GetPredictionInterval(comp, charge, "O", resolution, out int min, out int max);
            compInfo.countO[ind] = comp;
            compInfo.minO[ind] = min;
            compInfo.maxO[ind] = max;
        }

        /// <summary>
        /// Same pipeline as PredictS, but with H-specific peak boundaries, feature extraction,
        /// model input and output mapping; results go to the H columns of row ind.
        /// </summary>
        private static void PredictH(PeakListLayerData pll, IsotopeCluster c, Cache<int, Spectrum> spectrumCache,
            RawFileLayer rawFile, int charge, int resolution, Dictionary<string, Tuple<double, double>> norm, RegressionModel reg, CompositionInfo compInfo, int ind)
        {
            var eachScanInd = GetPeakData(pll, c, spectrumCache, rawFile, charge, "H");
            var bestInd = GetBestScanIndex(eachScanInd);
            if (bestInd < 0)
                return;
            var peaksArray = eachScanInd[bestInd];
            var spectrumArray = new Spectrum[peaksArray.Length];

            for (int i = 0; i < spectrumArray.Length; i++)
            {
                if (peaksArray[i] != null)
                    spectrumArray[i] = new Spectrum(peaksArray[i].Item1, peaksArray[i].Item2);
            }
            var features = IsoPattern.PeaksToFeaturesH(spectrumArray, bestInd, out _);
            if (features == null)
                return;

            features.NormalizeMinMax(norm);
            var input = features.GetSvmInputH();
            if (input.ContainsNaNOrInf())
                return;

            var pred = reg.Predict(input);
            pred = features.DenormalizeOutputH(pred, norm);

            var comp = PredictionInterpretation.PredictionToAtomCount(features.centerMassPm, pred);
            PredictionInterpretation.GetPredictionInterval(comp, charge, "H", resolution, out int min, out int max);
            compInfo.countH[ind] = comp;
            compInfo.minH[ind] = min;
            compInfo.maxH[ind] = max;
        }

        /// <summary>
        /// Returns one model per allowed charge (keys 2 and 3) for the given element and
        /// resolution.
        /// </summary>
        private static Dictionary<int, RegressionModel> GetRegressionModels(string elem, int resolution)
        {
            var regModels = new Dictionary<int, RegressionModel>();
            foreach (var z in allowedCharges)
            {
                regModels.Add(z, CreateFiles.GetRegressionModel(z, elem, resolution));
            }
            return regModels;
        }

        /// <summary>
        /// Returns, per allowed charge, the string-keyed min-max windows that NormalizeMinMax and
        /// the Denormalize methods use for this element and resolution.
        /// </summary>
        private static Dictionary<int, Dictionary<string, Tuple<double, double>>> GetNormWindows(string elem, int resolution)
        {
            var normWindows = new Dictionary<int, Dictionary<string, Tuple<double, double>>>();
            foreach (var z in allowedCharges)
            {
                normWindows.Add(z, Normalization.GetFeaturesMinMaxDict(z, elem, resolution));
            }
            return normWindows;
        }

        private static int GetResolution()
        {
            return currentResolution;
        }

        /// <summary>
        /// Picks the scan whose highest intensity across all isotope slots is largest, and returns
        /// -1 for an empty map. Ties keep the first scan met in dictionary order, because the
        /// comparison is strict. Example: scan 10 with slot maxima 5 and 9 against scan 11 with 7
        /// gives scan 10, since 9 &gt; 7.
        /// </summary>
        private static int GetBestScanIndex(Dictionary<int, Tuple<double[], float[]>[]> data)
        {
            var maxScoreScanInd = Double.MinValue;
            int maximumScoreScanNum = -1;
            foreach (var scanNum in data.Keys)
            {
                var maxInten = GetMax(data[scanNum]);
                if (maxInten > maxScoreScanInd)
                {
                    maxScoreScanInd = maxInten;
                    maximumScoreScanNum = scanNum;
                }
            }
            return maximumScoreScanNum;
        }

        private static double GetMax(IEnumerable<Tuple<double[], float[]>> x)
        {
            // A scan whose slots are all null yields Double.MinValue, which never passes the
            // strict comparison in GetBestScanIndex, so such a scan is never chosen.
            var max = Double.MinValue;
            foreach (var i in x)
            {
                if (i == null)
                    continue;
                var curMax = ArrayUtils.Max(i.Item2);
                if (curMax > max)
                    max = curMax;
            }

            return max;
        }

        /// <summary>
        /// Writes one record: a header line "&gt;sequence|charge", then one line per scan in
        /// ascending scan order. Each line is "scan_N" and a tab, then for each slot the masses
        /// joined by ';', a '|', the intensities joined by ';' and a tab; a null slot writes only
        /// the tab. For example, masses 1001.1 and 1001.2 with intensities 5 and 7 give
        /// "1001.1;1001.2|5;7" and a tab. Numbers go through StreamWriter.Write, so they follow the
        /// current culture's formatting.
        /// </summary>
        private static void Append(Dictionary<int, Tuple<double[], float[]>[]> data, string sequence, int charge, StreamWriter writer)
        {
            // A null sequence gives a header with nothing between '>' and '|'.
            if (sequence == null)
                sequence = "";
            writer.WriteLine(">" + sequence + "|" + Parser.ToString(charge));

            var scanNumbers = new List<int>(data.Keys);
            scanNumbers.Sort();

            foreach (var scanNum in scanNumbers)
            {
                var curPeaks = data[scanNum];
                // A null entry gets only the line break below, with no scan label.
                if (curPeaks != null)
                {
                    writer.Write("scan_" + scanNum + "\t");
                    foreach (var iso in curPeaks)
                    {
                        bool first = true;
                        if (iso != null)
                        {
                            foreach (double x in iso.Item1)
                            {
                                if (first)
                                {
                                    writer.Write(x);
                                    first = false;
                                }
                                else
                                    writer.Write(";" + x);
                            }

                            first = true;
                            writer.Write("|");
                            foreach (var x in iso.Item2)
                            {
                                if (first)
                                {
                                    writer.Write(x);
                                    first = false;
                                }
                                else
                                    writer.Write(";" + x);
                            }
                        }

                        writer.Write("\t");
                    }
                }
                writer.Write("\n");
            }
        }

        /// <summary>
        /// For every scan the peak spans, cuts this isotope's profile points out of the MS1
        /// spectrum and stores them in data[scan][isoInd]. A scan gets no entry from this isotope
        /// when its window edges don't map to spectrum indices or its window is all zero.
        /// </summary>
        private static void AddPeak(Peak peak, ICache<int, Spectrum> spectrumCache, RawFileLayer rawFile, IRecalibrationData pll,
            int charge, IDictionary<int, Tuple<double[], float[]>[]> data, int isoInd, string atom, int peakNum, double monoisotopicMass)
        {
            var scanIndices = peak.ScanIndices;

            // Calibration is loaded on demand, once, before any scan is processed.
            if (pll.MzDependentCalibration == null)
                pll.ReadCalibration();

            for (int j = 0; j < scanIndices.Length; j++)
            {
                int scanNum = scanIndices[j];
                Spectrum spectrum;
                // Spectra come from the shared cache when present. Otherwise they are read from
                // the raw file and added, so later isotopes, elements and multiplets touching the
                // same scan can reuse them.
                if (!spectrumCache.ContainsKey(scanNum))
                {
                    spectrum = rawFile.GetMs1Spectrum(scanNum, false);
                    spectrumCache.Add(scanNum, spectrum);
                }
                else
                    spectrum = spectrumCache[scanNum];

                var minMz = peak.GetMinMz(j);
                var maxMz = peak.GetMaxMz(j);

                int minInd = spectrum.GetClosestIndex(minMz, false);
                int maxInd = spectrum.GetClosestIndex(maxMz, false);

                if (minInd < 0 || maxInd < 0)
                    continue;

                bool intCheck = false;
                // The maximum is found on the raw window before CatchWholePeak widens it, and this
                // index anchors both later checks.
                var maximumIntensityInd = GetMaximumIntensityInd(spectrum, minInd, maxInd);
                // With both edges at zero, the window may hold no signal at all. The scan is
                // skipped unless some point inside is nonzero, which CatchWholePeak needs so that
                // its inward walks stop.
                if (spectrum.GetIntensity(minInd).Equals(0f) && spectrum.GetIntensity(maxInd).Equals(0f))
                {
                    for (int i = minInd; i <= maxInd; i++)
                    {
                        if (!spectrum.GetIntensity(i).Equals(0f))
                        {
                            intCheck = true;
                            break;
                        }
                    }

                    if (!intCheck)
                        continue;

                    // Both branches run the same refinement: CatchWholePeak grows the window to
                    // its zero-bounded run, CheckForMoreMaxima trims or extends it by sub-maxima,
                    // and CheckForMorePeaks may push one side out to a neighbouring peak.
                    CatchWholePeak(spectrum, minInd, maxInd, out minInd, out maxInd);
                    CheckForMoreMaxima(spectrum, minInd, maxInd, maximumIntensityInd, charge, atom, monoisotopicMass, peakNum, out minInd, out maxInd);
                    CheckForMorePeaks(spectrum, minInd, maxInd, maximumIntensityInd, charge, atom, monoisotopicMass, peakNum, out minInd, out maxInd);
                }
                else
                {
                    CatchWholePeak(spectrum, minInd, maxInd, out minInd, out maxInd);
                    CheckForMoreMaxima(spectrum, minInd, maxInd, maximumIntensityInd, charge, atom, monoisotopicMass, peakNum, out minInd, out maxInd);
                    CheckForMorePeaks(spectrum, minInd, maxInd, maximumIntensityInd, charge, atom, monoisotopicMass, peakNum, out minInd, out maxInd);
                }

                // Masses are m/z times charge minus one proton mass; for example, m/z 500.5 at
                // charge 2 gives 1001.0 minus the proton mass.
                var intensities = new float[maxInd - minInd + 1];
                var masses = new double[maxInd - minInd + 1];
                for (int i = minInd; i <= maxInd; i++)
                {
                    intensities[i - minInd] = spectrum.GetIntensity(i);
                    masses[i - minInd] = spectrum.GetMass(i) * charge - Molecule.massProton;
                }

                // The slot array is created the first time a scan is seen, so each isotope fills
                // only its own slot and leaves the others as they are.
                if (!data.ContainsKey(scanNum))
                    data.Add(scanNum, new Tuple<double[], float[]>[maxPeaks]);
                data[scanNum][isoInd] = new Tuple<double[], float[]>(masses, intensities);
            }
        }

        /// <summary>
        /// Finds the first highest point in [minInd, maxInd]. If the point just after it is higher,
        /// it climbs right while intensity keeps rising; otherwise, if the point just before is
        /// higher, it climbs left. The result can therefore lie outside the window. Example:
        /// intensities 3, 6, 8 at indices 10 to 12, with 9 at 13 and 4 at 14. The highest point in
        /// the window is 12, index 13 is higher, so the climb stops at 13.
        /// </summary>
        private static int GetMaximumIntensityInd(Spectrum spectrum, int minInd, int maxInd)
        {
            var maximumIntensity = spectrum.GetIntensity(minInd);
            int maximumIntensityInd = minInd;
            for (var i = minInd + 1; i <= maxInd; i++)
            {
                if (spectrum.GetIntensity(i).CompareTo(maximumIntensity) > 0)
                {
                    maximumIntensity = spectrum.GetIntensity(i);
                    maximumIntensityInd = i;
                }
            }

            double maximumIntensityValue = spectrum.GetIntensity(maximumIntensityInd);
            double previousMaximumIntensityValue = spectrum.GetIntensity(maximumIntensityInd + 1);
            double nextMaximumIntensityValue = spectrum.GetIntensity(maximumIntensityInd - 1);

            // The point at index + 1 is tested first, so a rising right side wins over a rising
            // left side.
            if (maximumIntensityValue.CompareTo(previousMaximumIntensityValue) < 0)
            {
                while (spectrum.GetIntensity(maximumIntensityInd).CompareTo(spectrum.GetIntensity(maximumIntensityInd + 1)) < 0)
                {
                    maximumIntensityInd++;
                }
            }
            else if (maximumIntensityValue.CompareTo(nextMaximumIntensityValue) < 0)
            {
                while (spectrum.GetIntensity(maximumIntensityInd).CompareTo(spectrum.GetIntensity(maximumIntensityInd - 1)) < 0)
                {
                    maximumIntensityInd--;
                }
            }

            return maximumIntensityInd;
        }

        /// <summary>
        /// Moves each bound onto the zero point bordering the nonzero run that holds it. minInd
        /// skips zeros rightward, moves left to the run's first nonzero, then steps onto the zero
        /// before it; maxInd does the mirror image. Example: intensities 0, 0, 4, 7, 3, 0, 0 at
        /// indices 5 to 11, with bounds 5 and 11. minInd goes to 7 then 6, and maxInd to 9 then 10,
        /// giving [6, 10]. Bounds that start in different runs end up spanning both runs and the
        /// zeros between.
        /// </summary>
        private static void CatchWholePeak(Spectrum spectrum, int minInd, int maxInd, out int newMinInd, out int newMaxInd)
        {
            bool intensityCheckForWholePeak = false;
            while (!intensityCheckForWholePeak)
            {
                while (spectrum.GetIntensity(minInd).Equals(0f))
                {
                    minInd++;
                }

                while (!spectrum.GetIntensity(minInd - 1).Equals(0f))
                {
                    minInd--;
                }

                while (spectrum.GetIntensity(maxInd).Equals(0f))
                {
                    maxInd--;
                }

                while (!spectrum.GetIntensity(maxInd + 1).Equals(0f))
                {
                    maxInd++;
                }

                if (!spectrum.GetIntensity(minInd).Equals(0f) && spectrum.GetIntensity(minInd - 1).Equals(0f))
                {
                    minInd--;
                }

                if (!spectrum.GetIntensity(maxInd).Equals(0f) && spectrum.GetIntensity(maxInd + 1).Equals(0f))
                {
                    maxInd++;
                }

                // The loop stops once both bounds sit on zeros with nonzero points just inside
                // them.
                if (spectrum.GetIntensity(minInd).Equals(0f) && !spectrum.GetIntensity(minInd + 1).Equals(0f) &&
                    !spectrum.GetIntensity(maxInd - 1).Equals(0f) && spectrum.GetIntensity(maxInd).Equals(0f))
                {
                    intensityCheckForWholePeak = true;
                }
            }
            newMinInd = minInd;
            newMaxInd = maxInd;
            return;
        }

        /// <summary>
        /// Splits the window into hills. Each climb's top is recorded in maximumInt and each
        /// descent's end in midScanBoundariesInd, so hill n spans boundaries n to n+1. With one
        /// hill, the bounds come back unchanged. With several, the bounds shrink to the hill whose
        /// top is maximumIntensityInd, then widen hill by hill toward one or both sides while hill
        /// tops stay within GetWindowSizeBtwTwoPeaks of the main maximum in m/z.
        /// </summary>
        private static void CheckForMoreMaxima(Spectrum spectrum, int minInd, int maxInd, int maximumIntensityInd, int charge, string atom, double monoisotopicMass, int peakNum, out int newMinInd, out int newMaxInd)
        {
            bool moreMaxima = false;
            var midScanBoundariesInd = new List<int>() { minInd };
            var maximumInt = new List<int>();
            var k = minInd;
            while (k < maxInd)
            {
                // Equal neighbouring intensities are stepped over without starting a hill.
                if (!spectrum.GetIntensity(k).Equals(spectrum.GetIntensity(k + 1)))
                {
                    while (spectrum.GetIntensity(k) < spectrum.GetIntensity(k + 1))
                    {
                        k++;
                    }

                    maximumInt.Add(k);
                    while (spectrum.GetIntensity(k) > spectrum.GetIntensity(k + 1) && k < maxInd)
                    {
                        k++;
                    }

                    midScanBoundariesInd.Add(k);

                    // The boundary list starts with minInd, so a third entry means a second hill
                    // was found.
                    if (midScanBoundariesInd.Count > 2)
                        moreMaxima = true;
                }
                else
                {
                    k++;
                }
            }

            if (moreMaxima)
            {
                var isotopePeakWindowSizeSpectrum = GetWindowSizeBtwTwoPeaks(atom, charge);
                var maxIntCenterMass = CenterMassLightVersion(maximumIntensityInd, spectrum, CentroidPosition.Mode);

                var isotopePeakDifference = Math.Abs(monoisotopicMass - maxIntCenterMass) * charge;

                var mzMaxIntensityValue = spectrum.GetMass(maximumIntensityInd);
                var maximumIntInd = maximumInt.IndexOf(maximumIntensityInd);
                minInd = midScanBoundariesInd[maximumIntInd];
                maxInd = midScanBoundariesInd[maximumIntInd + 1];
                var backMinInd = minInd;
                var backMaxInd = maxInd;
                bool pep1 = false;
                bool pep2 = false;
                bool backMinIndUpdate = false;
                bool backMaxIndUpdate = false;

                // Side choice: S extends only to the left. For O and H, the first member extends
                // both ways. The second and third members compare isotopePeakDifference with 1.0
                // and 2.0: below the threshold extends right, otherwise left. Later members extend
                // neither way.
                if (atom.Equals("S"))
                {
                    pep1 = true;
                }
                else
                {
                    if (peakNum == 0)
                    {
                        pep1 = true;
                        pep2 = true;
                    }
                    else if (peakNum == 1)
                    {
                        if (isotopePeakDifference.CompareTo(literatureMassDiffPmPm1) < 0)
                            pep2 = true;
                        else
                            pep1 = true;
                    }
                    else if (peakNum == 2)
                    {
                        if (isotopePeakDifference.CompareTo(literatureMassDiffPmPm2) < 0)
                            pep2 = true;
                        else
                            pep1 = true;
                    }
                }

                if (pep1)
                {
                    // The walk stops at the first hill whose top is too far away, so only adjacent
                    // nearby hills merge. Example for S at charge 2, with a window of 0.007: a top
                    // 0.005 below the main maximum is taken, while one 0.010 below ends the walk.
                    for (int i = maximumIntInd - 1; i >= 0; i--)
                    {
                        var additionalMaximumInd = maximumInt[i];
                        double mzOfMaximumAdditional = spectrum.GetMass(additionalMaximumInd);
                        double mzDifference = Math.Abs(mzMaxIntensityValue - mzOfMaximumAdditional);
                        var windowsInd = midScanBoundariesInd[i];
                        if (mzDifference.CompareTo(isotopePeakWindowSizeSpectrum) < 0 || mzDifference.Equals(isotopePeakWindowSizeSpectrum))
                        {
                            minInd = windowsInd;
                            backMinIndUpdate = true;
                        }
                        else
                            break;
                    }
                }

                if (pep2)
                {
                    for (int i = maximumIntInd + 1; i < maximumInt.Count; i++)
                    {
                        var additionalMaximumInd = maximumInt[i];
                        double mzOfMaximumAdditional = spectrum.GetMass(additionalMaximumInd);

                        double mzDifference = Math.Abs(mzMaxIntensityValue - mzOfMaximumAdditional);

                        var windowsInd = midScanBoundariesInd[i + 1];
                        if (mzDifference.CompareTo(isotopePeakWindowSizeSpectrum) < 0 || mzDifference.Equals(isotopePeakWindowSizeSpectrum))
                        {
                            maxInd = windowsInd;
                            backMaxIndUpdate = true;
                        }
                        else
                            break;
                    }
                }

                // If both sides grew and the span exceeds the window, only the extension whose new
                // edge is nearer to the main maximum is kept. Example: lower edge 0.004 away,
                // upper edge 0.006 away, span 0.010 > 0.007, so maxInd reverts.
                if (pep1 && pep2 && backMinIndUpdate && backMaxIndUpdate)
                {
                    var minIndMass = spectrum.GetMass(minInd);
                    var maxIndMass = spectrum.GetMass(maxInd);

                    var mzMaximumIntLowerWindow = Math.Abs(minIndMass - mzMaxIntensityValue);
                    var mzMaximumIntUpperWindow = Math.Abs(maxIndMass - mzMaxIntensityValue);

                    if (Math.Abs(maxIndMass - minIndMass).CompareTo(isotopePeakWindowSizeSpectrum) > 0)
                    {
                        if (mzMaximumIntLowerWindow.CompareTo(mzMaximumIntUpperWindow) < 0)
                        {
                            maxInd = backMaxInd;
                        }
                        else
                        {
                            minInd = backMinInd;
                        }
                    }
                }
            }
            newMinInd = minInd;
            newMaxInd = maxInd;
            return;
        }

        /// <summary>
        /// Looks for a separate neighbouring peak one window (GetWindowSizeBtwTwoPeaks) from the
        /// main maximum and, if found, moves one bound out to the zero before it. The side choice
        /// sets only one of pep1 and pep2, so at most one side is searched and at most one bound
        /// changes.
        /// </summary>
        private static void CheckForMorePeaks(Spectrum spectrum, int minInd, int maxInd, int maximumIntensityInd, int charge, string atom, double monoisotopicMass, int peakNum, out int newMinInd, out int newMaxInd)
        {
            newMinInd = minInd;
            newMaxInd = maxInd;
            var maxIntensityMass = spectrum.GetMass(maximumIntensityInd);
            var isotopeDifferenceMin = GetWindowSizeBtwTwoPeaks(atom, charge);

            var isotopePeakDifference = Math.Abs(monoisotopicMass - maxIntensityMass) * charge;
            bool pep1 = false;
            bool pep2 = false;
            var backMinIndUpdate = -1;
            var backMaxIndUpdate = -1;
            var intensityCheckMinInd = false;
            var intensityCheckMaxInd = false;
            var isChange = -1;
            var isChange2 = -1;
            bool intCheck1 = false;
            bool intCheck2 = false;
            bool start = false;
            if (atom.Equals("S"))
            {
                pep1 = true;
            }
            else
            {
                // Unlike CheckForMoreMaxima, the first member here searches only to the left.
                if (peakNum == 0)
                {
                    pep1 = true;
                }
                else if (peakNum == 1)
                {
                    if (isotopePeakDifference.CompareTo(literatureMassDiffPmPm1) < 0)
                        pep2 = true;
                    else
                        pep1 = true;
                }
                else if (peakNum == 2)
                {
                    if (isotopePeakDifference.CompareTo(literatureMassDiffPmPm2) < 0)
                        pep2 = true;
                    else
                        pep1 = true;
                }
            }

            if (pep1)
            {
                // The target m/z lies one window below the maximum, and the search runs only when
                // that target maps left of the current lower bound.
                var mzWindowLowerBound = Math.Abs(maxIntensityMass - isotopeDifferenceMin);
                int intensityIndMin = spectrum.GetClosestIndex(mzWindowLowerBound, false);

                if (intensityIndMin < minInd)
                {
                    // From a zero target, scans right toward minInd for a zero followed by nonzero
                    // points that fall back to zero. The zero before that run becomes the new
                    // bound, but only if the run's end was also found.
                    if (spectrum.GetIntensity(intensityIndMin).Equals(0f))
                    {
                        for (int i = intensityIndMin; i <= minInd; i++)
                        {
                            if (spectrum.GetIntensity(i).Equals(0f) && !spectrum.GetIntensity(i + 1).Equals(0f))
                            {
                                backMinIndUpdate = i;
                                intCheck1 = true;
                            }

                            if (!spectrum.GetIntensity(i).Equals(0f) && spectrum.GetIntensity(i + 1).Equals(0f) && intCheck1)
                            {
                                isChange = i + 1;
                                break;
                            }
                        }

                        if (backMinIndUpdate > 0 && isChange > 0)
                            intensityCheckMinInd = true;
                    }
                    else
                    {
                        // From a nonzero target, walks left while intensity keeps falling; if it
                        // moved and landed on a zero, that zero becomes the new lower bound.
                        while (!spectrum.GetIntensity(intensityIndMin).Equals(0f) && spectrum.GetIntensity(intensityIndMin).CompareTo(spectrum.GetIntensity(intensityIndMin - 1)) > 0 && intensityIndMin > 0)
                        {
                            intensityIndMin--;
                            start = true;
                        }

                        if (start && spectrum.GetIntensity(intensityIndMin).Equals(0f))
                        {
                            intensityCheckMinInd = true;
                            backMinIndUpdate = intensityIndMin;
                        }
                    }
                }
            }
            start = false;
            if (pep2)
            {
                // Mirror of the left-side search: the target is one window above the maximum, and
                // a zero-target scan runs leftward toward maxInd.
                var mzWindowUpperBound = maxIntensityMass + isotopeDifferenceMin;
                int intensityIndMax = spectrum.GetClosestIndex(mzWindowUpperBound, false);
                if (maxInd < intensityIndMax)
                {
                    if (spectrum.GetIntensity(intensityIndMax).Equals(0f))
                    {
                        for (int i = intensityIndMax; i >= maxInd; i--)
                        {
                            if (spectrum.GetIntensity(i).Equals(0f) && !spectrum.GetIntensity(i - 1).Equals(0f))
                            {
                                backMaxIndUpdate = i;
                                intCheck2 = true;
                            }

                            if (!spectrum.GetIntensity(i).Equals(0f) && spectrum.GetIntensity(i - 1).Equals(0f) && intCheck2)
                            {
                                isChange2 = i - 1;
                                break;
                            }
                        }

                        if (isChange2 > 0 && backMaxIndUpdate > 0)
                            intensityCheckMaxInd = true;
                    }
                    else
                    {
                        while (!spectrum.GetIntensity(intensityIndMax).Equals(0f) && spectrum.GetIntensity(intensityIndMax).CompareTo(spectrum.GetIntensity(intensityIndMax + 1)) > 0 && intensityIndMax > 0)
                        {
                            intensityIndMax++;
                            start = true;
                        }

                        if (start && spectrum.GetIntensity(intensityIndMax).Equals(0f))
                        {
                            intensityCheckMaxInd = true;
                            backMaxIndUpdate = intensityIndMax;
                        }
                    }
                }
            }

            // An accepted left bound wins; otherwise an accepted right bound is used; otherwise
            // both bounds stay as given.
            if (!intensityCheckMinInd && !intensityCheckMaxInd)
            {
                newMinInd = minInd;
                newMaxInd = maxInd;
            }
            else if (!intensityCheckMinInd)
            {
                newMinInd = minInd;
                newMaxInd = backMaxIndUpdate;
            }
            else
            {
                newMinInd = backMinIndUpdate;
                newMaxInd = maxInd;
            }
        }

        /// <summary>
        /// The window is the element's reference difference divided by charge. For example, S at
        /// charge 2 gives 0.014 / 2 = 0.007, and O at charge 3 gives 0.004. H gives a zero-width
        /// window. Any other atom string throws KeyNotFoundException.
        /// </summary>
        private static double GetWindowSizeBtwTwoPeaks(string atom, int charge)
        {
            var referenceIsotopeDifferences = new Dictionary<string, double>
            {
                {"S" , 0.014},
                {"O" , 0.012},
                {"H" , 0}
            };
            return referenceIsotopeDifferences[atom] / charge;
        }
        /// <summary>
        /// Collects up to five profile points centered on maximumIntensityInd (offsets -2 to +2),
        /// dropping offsets outside the spectrum; for example, index 1 gives indices 0 to 3.
        /// CentroidPosition values other than Mode and Weight throw.
        /// </summary>
        public static double CenterMassLightVersion(int maximumIntensityInd, Spectrum spectrum, CentroidPosition centroidPosition)
        {
            var mz = new List<double>();
            var inten = new List<double>();

            for (int i = 0; i < maxPeaks; i++)
            {
                if (maximumIntensityInd - 2 + i >= 0 && maximumIntensityInd - 2 + i < spectrum.CopyMasses().Length)
                {
                    mz.Add(spectrum.GetMass(maximumIntensityInd - 2 + i));
                    inten.Add(spectrum.GetIntensity(maximumIntensityInd - 2 + i));
                }
            }

            var mzArray = mz.ToArray();
            var intenArray = inten.ToArray();

            switch (centroidPosition)
            {
                case CentroidPosition.Mode:
                    var half = Convert.ToInt32(Math.Floor(Convert.ToDouble(mzArray.Length / 2)));
                    return 0;
                case CentroidPosition.Weight:
                    return 0;
                default:
                    throw new Exception("Never get here.");
            }
        }
    }
}
