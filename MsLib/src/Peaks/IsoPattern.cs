/*
 * Reads an isotope-pattern text file into one best isotope pattern per peptide sequence, then
 * turns those patterns into regression features written as tab-separated rows.
 * ReadAndFilterIsoPatternFile returns a dictionary from sequence to (charge, scan number,
 * spectra), and PeaksToFeatures and PeaksToFeaturesAll30 iterate over it. The feature builders
 * read the spectra at positions 0, 1 and 2 of a pattern (H reads only position 0) and fill a
 * RegressionFeatures through FeatureCalc. PeaksToFeatures picks its builder from the element
 * letter in the pattern file name. Both writers add two columns to each valid row: the element
 * count divided by the rounded center mass, and the raw element count.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using BaseLibS.Ms;
using BaseLibS.Mol;
using BaseLibS.Num.Vector;
using BaseLibS.Param;
using BaseLibS.Util;

namespace MsLib.Peaks
{
    public static class IsoPattern
    {
        /// <summary>
        /// Parses the file in one pass. A header line of the form "&gt;SEQ|charge" opens a block,
        /// and each tab-separated "scan_N" line in that block holds three columns of
        /// "masses|intensities" with ';'-separated numbers. Only blocks whose charge equals
        /// allowedCharge are read. Within a block, the scan whose spectra hold the highest single
        /// intensity is kept. Across blocks with the same sequence, the block with the higher top
        /// intensity wins, and a tie keeps the earlier block. The returned charge is therefore
        /// always allowedCharge, and each spectrum list holds three spectra in column order.
        /// </summary>
        public static Dictionary<string, Tuple<int, int,
            List<Spectrum>>> ReadAndFilterIsoPatternFile(string isoPatternFilePath,
            int allowedCharge, string atom)
        {
            // Keyed by sequence, so a later block for the same sequence can only replace an entry,
            // never add a second one.
            var filteredIsopatterns = new Dictionary<string, Tuple<int, int,
                List<Spectrum>>>();
            // Spectra of the best scan so far in the current block. It stays empty until a
            // qualifying scan is seen, and an empty list prevents a commit.
            var allIsoPatterns = new List<Spectrum>();
            var currSequence = "";
            var currCharge = 0;
            var currScan = 0;
            // Running maximum intensity over every scan read in the current block. A scan is
            // adopted only when it raises this value, so it always equals the top intensity of
            // allIsoPatterns.
            var currIntensity = 0.0;
            // True until the first header line is seen, so that the first header does not try to
            // commit a block that never existed.
            var fillData = true;
            // Group 1 is the upper-case sequence and group 2 the digits of the charge, e.g.
            // ">PEPTIDE|2" gives "PEPTIDE" and 2.
            var seqRegex = new Regex("^>([A-Z]*)\\|([0-9]*)");
            var scanRegex = new Regex("^scan_([0-9]*)");

            string line;
            var file = new StreamReader(isoPatternFilePath);
            while ((line = file.ReadLine()) != null)
            {
                line = line.Replace("\n", "");
                var seqID = seqRegex.Match(line);
                var scanID = scanRegex.Match(line);

                // A new header closes the previous block, so that block's kept pattern must be
                // committed before the current-block state below is overwritten.
                if (seqID.Success)
                {
                    // allIsoPatterns is non-empty only when the previous block had the allowed
                    // charge and at least one scan with a positive intensity.
                    if (!fillData && (allIsoPatterns.Count > 0))
                    {
                        if (!filteredIsopatterns.ContainsKey(currSequence))
                        {
                            filteredIsopatterns.Add(currSequence,
                                new Tuple<int, int, List<Spectrum>>(currCharge, currScan, allIsoPatterns));
                        }
                        else
                        {
                            // The same sequence was stored before, so the method finds the stored
                            // entry's top intensity across all its spectra and keeps the higher
                            // block. Example: a stored top of 500 and a new top of 800 replaces
                            // the entry; a new top of exactly 500 keeps the stored one, because
                            // the test is strict.
                            var spectra = filteredIsopatterns[currSequence].Item3;
                            var max = 0.0;
                            foreach (var spectrum in spectra)
                            {
                                if (max < spectrum.CopyIntensities().Max())
                                {
                                    max = spectrum.CopyIntensities().Max();
                                }
                            }
                            var newValue = currIntensity;
                            if (newValue > max)
                            {
                                filteredIsopatterns.Remove(currSequence);
                                filteredIsopatterns.Add(currSequence,
                                    new Tuple<int, int, List<Spectrum>>(currCharge, currScan, allIsoPatterns));
                            }                            
                        }
                        // Reset only after a commit. currIntensity is reset for every header just
                        // below.
                        allIsoPatterns = new List<Spectrum>();
                        currScan = 0;
                    }

                    // From here on, header lines commit. The charge of the new block decides
                    // whether its scan lines are read.
                    fillData = false;
                    currSequence = seqID.Groups[1].ToString();
                    currCharge = Convert.ToInt32(seqID.Groups[2].ToString());
                    currIntensity = 0.0;
                }

                // Header lines and lines from blocks of other charges stop here; only scan lines
                // of an allowed-charge block go on.
                if (currCharge != allowedCharge)
                {
                    continue;
                }
                if (!scanID.Success)
                {
                    continue;
                }
                // Column 0 holds the scan_N tag and columns 1 to 3 the three spectra, so a scan
                // line needs at least four tab-separated columns.
                var section = line.Split('\t');
                var currScanNew = Convert.ToInt32(scanID.Groups[1].ToString());
                // A scan missing any of the three spectra is ignored entirely, so every kept
                // pattern has exactly three spectra.
                if ((section[1] == "") || (section[2] == "") || (section[3] == ""))
                {
                    continue;
                }
                var newIsoPatterns = new List<Spectrum>();
                var hasPeaks = false;
                // Each column is "m1;m2;...|i1;i2;...", with masses before the bar and intensities
                // after it, parsed by Convert with the current culture. Example: "100.1;100.2|5;9"
                // gives masses 100.1 and 100.2 and intensities 5 and 9.
                for (var i = 1; i < 4; i++)
                {
                    if (section[i] != "")
                    {
                        var masses = section[i].Split('|');
                        var masses1 = masses[0].Split(';');
                        var intens = masses[1].Split(';');
                        var mass = new double[masses1.Length];
                        for (var m = 0; m < masses1.Length; m++)
                        {
                            mass[m] = Convert.ToDouble(masses1[m]);
                        }
                        var intensity = new float[intens.Length];
                        for (var ii = 0; ii < intens.Length; ii++)
                        {
                            intensity[ii] = Convert.ToSingle(intens[ii]);
                            // hasPeaks becomes true only if some intensity in this scan beats the
                            // block's running maximum. The maximum is tracked across all three
                            // columns together.
                            if(intensity[ii] > currIntensity)
                            {
                                currIntensity = intensity[ii] ;
                                hasPeaks = true;
                            }
                        }
                        newIsoPatterns.Add(new Spectrum(mass, intensity));
                    }
                    else
                    {
                        break;
                    }
                }
                // The scan is adopted only if it raised the running maximum. Example: scans with
                // tops 500, 300 and 800 leave scan 3 kept, and 300 never replaces 500.
                if (hasPeaks)
                {
                    allIsoPatterns = newIsoPatterns;
                    currScan = currScanNew;
                }
            }
            
            // The last block has no following header to trigger its commit, so it is committed
            // here with the same keep-the-higher rule.
            if (!fillData && (currCharge == allowedCharge) && (allIsoPatterns.Count > 0))
            {
                if (!filteredIsopatterns.ContainsKey(currSequence))
                {
                    filteredIsopatterns.Add(currSequence,
                        new Tuple<int, int, List<Spectrum>>(currCharge, currScan, allIsoPatterns));
                }
                else
                {
                    var spectra = filteredIsopatterns[currSequence].Item3;
                    var max = 0.0;
                    foreach (var spectrum in spectra)
                    {
                        if (max < spectrum.CopyIntensities().Max())
                        {
                            max = spectrum.CopyIntensities().Max();
                        }
                    }
                    var newValue = currIntensity;
                    if (newValue > max)
                    {
                        filteredIsopatterns.Remove(currSequence);
                        filteredIsopatterns.Add(currSequence,
                            new Tuple<int, int, List<Spectrum>>(currCharge, currScan, allIsoPatterns));
                    }
                }
            }
            file.Close();
            
            return filteredIsopatterns;
        }

        /// <summary>
        /// Builds S-variant features from the spectra at positions 0, 1 and 2. Positions 0 and 2
        /// get full shape statistics (center, stddev, height, skewness, kurtosis), while position 1
        /// gives only its height. It also computes the absolute differences between positions 2 and
        /// 0, the three-height proportion, and the mass deficit of position 0's center. If any of
        /// the three entries is null, it returns null and sets allValuesAreValid to false; peaks
        /// needs at least three entries. Otherwise the flag comes from IsValidS.
        /// </summary>
        public static RegressionFeatures PeaksToFeaturesS(IList<Spectrum> peaks, int scanNumber, out bool allValuesAreValid)
        {
            var regFeatures = new RegressionFeatures();
            var pm = peaks[0];            
            if (pm == null)
            {
                allValuesAreValid = false;
                return null;
            }
            var massesPm = pm.CopyMasses();
            // The center index uses integer division: 5 masses give center 2, last index 4 and
            // count 5; 4 masses give center 2 and last index 3.
            int indexOfPeakCenterPm = massesPm.Length / 2;
            int indexOfLastPeakPm = massesPm.Length - 1;
            int numberOfPeaksPm = massesPm.Length;
            
            regFeatures.centerMassPm = FeatureCalc.CenterMass(0, indexOfPeakCenterPm, indexOfLastPeakPm, pm, numberOfPeaksPm, CentroidPosition.IsolationScan, scanNumber);
            regFeatures.centerMassPmRounded = Math.Round(regFeatures.centerMassPm, 2);
            regFeatures.stddevPm = FeatureCalc.StandardDeviation(pm, regFeatures.centerMassPm);
            regFeatures.heightPm = FeatureCalc.Height(pm);
            regFeatures.skewnessPm = FeatureCalc.Skewness(pm, regFeatures.centerMassPm);
            regFeatures.kurtosisPm = FeatureCalc.Kurtosis(pm, regFeatures.centerMassPm);
            regFeatures.massDeficitFeature = FeatureCalc.MassDeficit(regFeatures.centerMassPm);

            var pmp1 = peaks[1];            
            if (pmp1 == null)
            {
                allValuesAreValid = false;
                return null;
            }
            // Only the height is taken from position 1 here; it feeds factorProportion below.
            regFeatures.heightPm1 = FeatureCalc.Height(pmp1);

            var pmp2 = peaks[2];
            if (pmp2 == null)
            {
                allValuesAreValid = false;
                return null;
            }
            var massesPm2 = pmp2.CopyMasses();
            regFeatures.centerIndPm2 = massesPm2.Length / 2;
            regFeatures.maxIndPm2 = massesPm2.Length - 1;
            regFeatures.npointsPm2 = massesPm2.Length;

            regFeatures.centerMassPm2 = FeatureCalc.CenterMass(0, regFeatures.centerIndPm2, regFeatures.maxIndPm2, pmp2, regFeatures.npointsPm2, CentroidPosition.IsolationScan, scanNumber);
            regFeatures.stddevPm2 = FeatureCalc.StandardDeviation(pmp2, regFeatures.centerMassPm2);
            regFeatures.heightPm2 = FeatureCalc.Height(pmp2);
            regFeatures.skewnessPm2 = FeatureCalc.Skewness(pmp2, regFeatures.centerMassPm2);
            regFeatures.kurtosisPm2 = FeatureCalc.Kurtosis(pmp2, regFeatures.centerMassPm2);
            // Needs all three heights, so it can run only after the position 2 null check.
            regFeatures.factorProportion = FeatureCalc.PeakFactorProportion(regFeatures.heightPm, regFeatures.heightPm1, regFeatures.heightPm2);
            // The differences are absolute, so they do not record which spectrum has the larger
            // value.
            regFeatures.dMassPm2 = Math.Abs(regFeatures.centerMassPm2 - regFeatures.centerMassPm);
            regFeatures.dStddevPm2 = Math.Abs(regFeatures.stddevPm2 - regFeatures.stddevPm);
            regFeatures.dHeightPm2 = Math.Abs(regFeatures.heightPm2 - regFeatures.heightPm);
            regFeatures.dSkewnessPm2 = Math.Abs(regFeatures.skewnessPm2 - regFeatures.skewnessPm);
            regFeatures.dKurtosisPm2 = Math.Abs(regFeatures.kurtosisPm2 - regFeatures.kurtosisPm);

            allValuesAreValid = regFeatures.IsValidS();
            return regFeatures;
        }

        /// <summary>
        /// Works like the S variant, but also computes full shape statistics for position 1. It
        /// adds the height, skewness and kurtosis differences between positions 1 and 0. The flag
        /// comes from IsValidO.
        /// </summary>
        public static RegressionFeatures PeaksToFeaturesO(IList<Spectrum> peaks, int scanNumber, out bool allValuesAreValid)
        {
            var regFeatures = new RegressionFeatures();

            var pm = peaks[0];
            if (pm == null)
            {
                allValuesAreValid = false;
                return null;
            }
            var massesPm = pm.CopyMasses();
            int indexOfPeakCenterPm = massesPm.Length / 2;
            int indexOfLastPeakPm = massesPm.Length - 1;
            int numberOfPeaksPm = massesPm.Length;

            regFeatures.centerMassPm = FeatureCalc.CenterMass(0, indexOfPeakCenterPm, indexOfLastPeakPm, pm, numberOfPeaksPm, CentroidPosition.IsolationScan, scanNumber);
            regFeatures.centerMassPmRounded = Math.Round(regFeatures.centerMassPm, 2);
            regFeatures.stddevPm = FeatureCalc.StandardDeviation(pm, regFeatures.centerMassPm);
            regFeatures.heightPm = FeatureCalc.Height(pm);
            regFeatures.skewnessPm = FeatureCalc.Skewness(pm, regFeatures.centerMassPm);
            regFeatures.kurtosisPm = FeatureCalc.Kurtosis(pm, regFeatures.centerMassPm);

            var pmp1 = peaks[1];
            if (pmp1 == null)
            {
                allValuesAreValid = false;
                return null;
            }

            var massesPmp1 = pmp1.CopyMasses();
            var indexOfPeakCenterPmp1 = massesPmp1.Length / 2;
            var indexOfLastPeakPmp1 = massesPmp1.Length - 1;
            var numberOfPeaksPmp1 = massesPmp1.Length;

            regFeatures.centerMassPm1 = FeatureCalc.CenterMass(0, indexOfPeakCenterPmp1, indexOfLastPeakPmp1, pmp1, numberOfPeaksPmp1, CentroidPosition.IsolationScan, scanNumber);
            regFeatures.stddevPm1 = FeatureCalc.StandardDeviation(pmp1, regFeatures.centerMassPm1);
            regFeatures.heightPm1 = FeatureCalc.Height(pmp1);
            regFeatures.skewnessPm1 = FeatureCalc.Skewness(pmp1, regFeatures.centerMassPm1);
            regFeatures.kurtosisPm1 = FeatureCalc.Kurtosis(pmp1, regFeatures.centerMassPm1);

            // Only three of the position-1 differences are filled here; the mass and stddev
            // differences for position 1 are not set in this variant.
            regFeatures.dHeightPm1 = Math.Abs(regFeatures.heightPm1 - regFeatures.heightPm);
            regFeatures.dSkewnessPm1 = Math.Abs(regFeatures.skewnessPm1 - regFeatures.skewnessPm);
            regFeatures.dKurtosisPm1 = Math.Abs(regFeatures.kurtosisPm1 - regFeatures.kurtosisPm);

            var pmp2 = peaks[2];
            if (pmp2 == null)
            {
                allValuesAreValid = false;
                return null;
            }
            var massesPm2 = pmp2.CopyMasses();
            regFeatures.centerIndPm2 = massesPm2.Length / 2;
            regFeatures.maxIndPm2 = massesPm2.Length - 1;
            regFeatures.npointsPm2 = massesPm2.Length;

            regFeatures.centerMassPm2 = FeatureCalc.CenterMass(0, regFeatures.centerIndPm2, regFeatures.maxIndPm2, pmp2, regFeatures.npointsPm2, CentroidPosition.IsolationScan, scanNumber);
            regFeatures.stddevPm2 = FeatureCalc.StandardDeviation(pmp2, regFeatures.centerMassPm2);
            regFeatures.heightPm2 = FeatureCalc.Height(pmp2);
            regFeatures.skewnessPm2 = FeatureCalc.Skewness(pmp2, regFeatures.centerMassPm2);
            regFeatures.kurtosisPm2 = FeatureCalc.Kurtosis(pmp2, regFeatures.centerMassPm2);

            regFeatures.dMassPm2 = Math.Abs(regFeatures.centerMassPm2 - regFeatures.centerMassPm);
            regFeatures.dStddevPm2 = Math.Abs(regFeatures.stddevPm2 - regFeatures.stddevPm);
            regFeatures.dHeightPm2 = Math.Abs(regFeatures.heightPm2 - regFeatures.heightPm);
            regFeatures.dSkewnessPm2 = Math.Abs(regFeatures.skewnessPm2 - regFeatures.skewnessPm);
            regFeatures.dKurtosisPm2 = Math.Abs(regFeatures.kurtosisPm2 - regFeatures.kurtosisPm);

            regFeatures.massDeficitFeature = FeatureCalc.MassDeficit(regFeatures.centerMassPm);
            regFeatures.factorProportion = FeatureCalc.PeakFactorProportion(regFeatures.heightPm, regFeatures.heightPm1, regFeatures.heightPm2);
            
            allValuesAreValid = regFeatures.IsValidO();
            return regFeatures;
        }

        /// <summary>
        /// Reads only the spectrum at position 0 and sets just the rounded center mass and the mass
        /// deficit. The unrounded center stays in a local and is not stored. PeaksToFeatures
        /// divides the element count by the rounded value. The flag comes from IsValidH.
        /// </summary>
        public static RegressionFeatures PeaksToFeaturesH(IList<Spectrum> peaks, int scanNumber, out bool allValuesAreValid)
        {
            var regFeatures = new RegressionFeatures();
            var pm = peaks[0];
            if (pm == null)
            {
                allValuesAreValid = false;
                return null;
            }
            var massesPm = pm.CopyMasses();
            int indexOfPeakCenterPm = massesPm.Length / 2;
            int indexOfLastPeakPm = massesPm.Length - 1;
            int numberOfPeaksPm = massesPm.Length;

            var centerMassPm = FeatureCalc.CenterMass(0, indexOfPeakCenterPm, indexOfLastPeakPm, pm, numberOfPeaksPm, CentroidPosition.IsolationScan, scanNumber);
            regFeatures.centerMassPmRounded = Math.Round(centerMassPm, 2);

            regFeatures.massDeficitFeature = FeatureCalc.MassDeficit(centerMassPm);

            allValuesAreValid = regFeatures.IsValidH();
            return regFeatures;
        }

        /// <summary>
        /// Fills every feature, including all five differences for positions 1 and 2. It has no
        /// null checks, so a null among the first three entries throws NullReferenceException
        /// instead of returning null. The flag comes from IsValidAll.
        /// </summary>
        private static RegressionFeatures PeaksToFeaturesAll(IList<Spectrum> peaks, int scanNumber, out bool allValuesAreValid)
        {
            var regFeatures = new RegressionFeatures();
            var pm = peaks[0];
            var massesPm = pm.CopyMasses();
            int indexOfPeakCenterPm = massesPm.Length / 2;
            int indexOfLastPeakPm = massesPm.Length - 1;
            int numberOfPeaksPm = massesPm.Length;

            regFeatures.centerMassPm = FeatureCalc.CenterMass(0, indexOfPeakCenterPm, indexOfLastPeakPm, pm, numberOfPeaksPm, CentroidPosition.IsolationScan, scanNumber);
            regFeatures.centerMassPmRounded = Math.Round(regFeatures.centerMassPm, 2);
            regFeatures.stddevPm = FeatureCalc.StandardDeviation(pm, regFeatures.centerMassPm);
            regFeatures.heightPm = FeatureCalc.Height(pm);
            regFeatures.skewnessPm = FeatureCalc.Skewness(pm, regFeatures.centerMassPm);
            regFeatures.kurtosisPm = FeatureCalc.Kurtosis(pm, regFeatures.centerMassPm);

            var pmp1 = peaks[1];
            var massesPmp1 = pmp1.CopyMasses();
            var indexOfPeakCenterPmp1 = massesPmp1.Length / 2;
            var indexOfLastPeakPmp1 = massesPmp1.Length - 1;
            var numberOfPeaksPmp1 = massesPmp1.Length;

            regFeatures.centerMassPm1 = FeatureCalc.CenterMass(0, indexOfPeakCenterPmp1, indexOfLastPeakPmp1, pmp1, numberOfPeaksPmp1, CentroidPosition.IsolationScan, scanNumber);
            regFeatures.stddevPm1 = FeatureCalc.StandardDeviation(pmp1, regFeatures.centerMassPm1);
            regFeatures.heightPm1 = FeatureCalc.Height(pmp1);
            regFeatures.skewnessPm1 = FeatureCalc.Skewness(pmp1, regFeatures.centerMassPm1);
            regFeatures.kurtosisPm1 = FeatureCalc.Kurtosis(pmp1, regFeatures.centerMassPm1);

            regFeatures.dMassPm1 = Math.Abs(regFeatures.centerMassPm1 - regFeatures.centerMassPm);
            regFeatures.dStddevPm1 = Math.Abs(regFeatures.stddevPm1 - regFeatures.stddevPm);
            regFeatures.dHeightPm1 = Math.Abs(regFeatures.heightPm1 - regFeatures.heightPm);
            regFeatures.dSkewnessPm1 = Math.Abs(regFeatures.skewnessPm1 - regFeatures.skewnessPm);
            regFeatures.dKurtosisPm1 = Math.Abs(regFeatures.kurtosisPm1 - regFeatures.kurtosisPm);

            var pmp2 = peaks[2];
            var massesPm2 = pmp2.CopyMasses();
            var indexOfPeakCenterPm2 = massesPm2.Length / 2;
            var indexOfLastPeakPm2 = massesPm2.Length - 1;
            var numberOfPeaksPm2 = massesPm2.Length;

            regFeatures.centerMassPm2 = FeatureCalc.CenterMass(0, indexOfPeakCenterPm2, indexOfLastPeakPm2, pmp2, numberOfPeaksPm2, CentroidPosition.IsolationScan, scanNumber);
            regFeatures.stddevPm2 = FeatureCalc.StandardDeviation(pmp2, regFeatures.centerMassPm2);
            regFeatures.heightPm2 = FeatureCalc.Height(pmp2);
            regFeatures.skewnessPm2 = FeatureCalc.Skewness(pmp2, regFeatures.centerMassPm2);
            regFeatures.kurtosisPm2 = FeatureCalc.Kurtosis(pmp2, regFeatures.centerMassPm2);

            regFeatures.dMassPm2 = Math.Abs(regFeatures.centerMassPm2 - regFeatures.centerMassPm);
            regFeatures.dStddevPm2 = Math.Abs(regFeatures.stddevPm2 - regFeatures.stddevPm);
            regFeatures.dHeightPm2 = Math.Abs(regFeatures.heightPm2 - regFeatures.heightPm);
            regFeatures.dSkewnessPm2 = Math.Abs(regFeatures.skewnessPm2 - regFeatures.skewnessPm);
            regFeatures.dKurtosisPm2 = Math.Abs(regFeatures.kurtosisPm2 - regFeatures.kurtosisPm);

            regFeatures.massDeficitFeature = FeatureCalc.MassDeficit(regFeatures.centerMassPm);
            regFeatures.factorProportion = FeatureCalc.PeakFactorProportion(regFeatures.heightPm, regFeatures.heightPm1, regFeatures.heightPm2);

            allValuesAreValid = regFeatures.IsValidAll();
            return regFeatures;
        }

        /// <summary>
        /// Writes one feature file for the element named in isoPatternFilename. The header is the
        /// element's entry in ElementSpecificFeatures.element2IndependentFeatureHeader followed by
        /// two target columns. Each sequence with valid features gets a row from the matching
        /// GetString method, followed by the element count divided by the rounded center mass and
        /// then the element count itself.
        /// </summary>
        public static void PeaksToFeatures(Dictionary<string, Tuple<int, int, List<Spectrum>>> filteredIsoPatterns, string featureFilename, string isoPatternFilename)
        {
            var featureFile = new StreamWriter(featureFilename);
            // Element letters whose atoms are counted per sequence. The file's element must be
            // among them for the count lookups below.
            var elements = new List<string> { "S", "O", "H", "C", "N" };
            var elements1 = ChemElements.Elements;
            // The greedy ".*_" takes the last underscore-letter before "isoPattern", e.g.
            // "run_2_O.isoPattern" gives "O". The character class also admits a comma, and the
            // unescaped dot matches any character.
            var isotopeRegex = new Regex(".*_([S,O,H]).isoPattern");
            var isoMatch = isotopeRegex.Match(isoPatternFilename);
            var element = isoMatch.Groups[1].ToString();
            // Shared across loop iterations, and reset after each written row. This ensures a
            // sequence that reaches none of the branches below cannot reuse an earlier true.
            var allValuesAreValid = false;
            featureFile.Write(ElementSpecificFeatures.element2IndependentFeatureHeader[element]);
            featureFile.Write("#" + element + "/mass center pm\t"
                + "#" + element + "\n");

            foreach (var sequence in filteredIsoPatterns.Keys)
            {
                var charge = filteredIsoPatterns[sequence].Item1;
                var scanNumber = filteredIsoPatterns[sequence].Item2;
                var isoPatterns = filteredIsoPatterns[sequence].Item3;
                // Gives the count per element letter from the sequence, plus the composition
                // string that goes into the row.
                var atomsCountDic = Atom.CountAtomTypes(sequence, elements, elements1);
                var atomicComposition = Atom.GetAtomicComposition(sequence, elements1);
                RegressionFeatures features = null;
                if (element.Equals("S"))
                {
                    features = PeaksToFeaturesS(isoPatterns, scanNumber, out allValuesAreValid);
                    if (allValuesAreValid)
                    {
                        featureFile.Write(features.GetStringS(sequence, atomicComposition, charge, scanNumber));
                    }
                }
                else if (element.Equals("O"))
                {
                    features = PeaksToFeaturesO(isoPatterns, scanNumber, out allValuesAreValid);
                    if (allValuesAreValid)
                    {
                        featureFile.Write(features.GetStringO(sequence, atomicComposition, charge, scanNumber));
                    }
                }
                else if (element.Equals("H"))
                {
                    features = PeaksToFeaturesH(isoPatterns, scanNumber, out allValuesAreValid);
                    if (allValuesAreValid)
                    {
                        featureFile.Write(features.GetStringH(sequence, atomicComposition, charge, scanNumber));
                    }
                }
                // The target columns are written only after a valid feature row, so they stay on
                // the same line. The row's newline is written only here.
                if ((atomsCountDic.Keys.Count > 0) & allValuesAreValid)
                {
                    if (isoMatch.Success)
                    {
                        var numberElements = Convert.ToDouble(atomsCountDic[element]);
                        // Divides the element count by the center mass rounded to two decimals,
                        // then rounds to seven decimals. Example: 3 atoms at 1500.12 give
                        // 0.0019998.
                        featureFile.Write(Math.Round(numberElements / features.centerMassPmRounded, 7) + "\t");
                    }
                    // Writes only the count of the file's element, and only once, since the list
                    // has no duplicates.
                    foreach (var atom in elements)
                    {
                        if (atom.Equals(element))
                        {
                            featureFile.Write(Parser.ToString(atomsCountDic[atom]));
                        }
                    }
                    featureFile.Write("\n");
                    allValuesAreValid = false;
                }
            }
            featureFile.Close();
        }

        /// <summary>
        /// Writes the all-feature layout for every sequence, whatever the element. The columns are
        /// four identifiers, five statistics each for positions 0, 1 and 2, and five differences
        /// each for positions 1 and 2 against 0. These are followed by the mass deficit, the height
        /// proportion, and the same two target columns as PeaksToFeatures. The element still comes
        /// from the file name and only chooses which count is written.
        /// </summary>
        public static void PeaksToFeaturesAll30(Dictionary<string, Tuple<int, int, List<Spectrum>>> filteredIsoPatterns, string featureFileName, string isoPatternFilename)
        {
            var featureFile = new StreamWriter(featureFileName);
            var elements = new List<string> { "S", "O", "H", "C", "N" };
            var elements1 = ChemElements.Elements;
            var isotopeRegex = new Regex(".*_([S,O,H]).isoPattern");
            var isoMatch = isotopeRegex.Match(isoPatternFilename);
            var element = isoMatch.Groups[1].ToString();

            featureFile.Write("sequence\t" +
                    "atomic composition\t"+
                    "charge\t" +
                    "scan number\t" +

                    "mass center pm\tstddev pm\theight pm\tskewness pm\tkurtosis pm\t" +
                    "mass center pm+1\tstddev pm+1\theight pm+1\tskewness pm+1\tkurtosis pm+1\t" +
                    "D mass center pmpm+1\tD stddev pmpm+1\tD height pmpm+1\tD skewness pmpm+1\tD kurtosis pmpm+1\t" +
                    "mass center pm+2\tstddev pm+2\theight pm+2\tskewness pm+2\tkurtosis pm+2\t" +
                    "D mass center pmpm+2\tD stddev pmpm+2\tD height pmpm+2\tD skewness pmpm+2\tD kurtosis pmpm+2\t" +
                    "MDF\t"  +
                    "X+2/X+1\t");
            featureFile.Write("#" + element + "/mass center pm\t" + "#" + element + "\n");

            foreach (var sequence in filteredIsoPatterns.Keys)
            {
                var charge = filteredIsoPatterns[sequence].Item1;
                var scanNumber = filteredIsoPatterns[sequence].Item2;
                var isoPatterns = filteredIsoPatterns[sequence].Item3;
                var atomsCountDic = Atom.CountAtomTypes(sequence, elements, elements1);
                var atomicComposition = Atom.GetAtomicComposition(sequence, elements1);

                // Calls the private builder, which has no null checks, so every pattern must hold
                // three non-null spectra.
                var features = PeaksToFeaturesAll(isoPatterns, scanNumber, out var allValuesAreValid);
                if (allValuesAreValid)
                {
                    featureFile.Write(features.GetStringAll(sequence, atomicComposition, charge, scanNumber));
                }
                // Writes the same two target columns and newline as PeaksToFeatures. Here
                // allValuesAreValid is a fresh out variable on each iteration, so no reset is
                // needed.
                if ((atomsCountDic.Keys.Count > 0) & allValuesAreValid)
                {
                    if (isoMatch.Success)
                    {
                        var numberElements = Convert.ToDouble(atomsCountDic[element]);
                        featureFile.Write(Math.Round(numberElements / features.centerMassPmRounded, 7) + "\t");
                    }
                    foreach (var atom in elements)
                    {
                        if (atom.Equals(element))
                        {
                            featureFile.Write(atomsCountDic[atom]);
                        }
                    }
                    featureFile.Write("\n");
                }
            }
            featureFile.Close();
        }
    }
}
