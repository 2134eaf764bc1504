/*
 * Extracts isobaric reporter-ion intensities from every MS2, MS3 or timsDDA spectrum of one raw
 * file and stores them per scan number in a ReporterQuantResult. The public Quantify loads the
 * parameters and builds one mass window per reporter channel. It then picks an acquisition path;
 * each path loops over its scans and calls the private per-spectrum Quantify. That method gets
 * channel intensities through Quant and QuantImpl, can refine them with fragment-series reporters,
 * and applies the correction matrix through Correct. The windows and the correction matrix are
 * indexed by channel and shared by every call, and results.Write runs once after all scans.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BaseLibS.Mol;
using BaseLibS.Ms;
using BaseLibS.Num;
using BaseLibS.Param;
using BaseLibS.Util;
using DorleRaLibS.Domains.Peptides.Basic;
using DorleRaLibS.Domains.Peptides.Data;
using DorleRaLibS.Domains.Peptides.Data.PlistData;
using DorleRaLibS.Domains.Peptides.Data.RunTypes;
using MsLib.Data.Protein;
using MsLib.Fragment;
using MsLib.Search;
using MsLib.Util;
using Utils.Num;
using Run = DorleRaLibS.Domains.Peptides.Data.Run;

namespace DorleRaLibS.Domains.Peptides.ProteinTasks
{
    public static class ReporterQuantification
    {
        /// <summary>
        /// Entry point for the file at fileIndex in the parameter file. It returns without writing
        /// any output when the run type is neither a reporter-quant type nor timsDda, or when it is
        /// timsDda without isobaric labels.
        /// </summary>
        public static void Quantify(string mqparFile, int fileIndex)
        {
            DorleRaParams mqpar = DorleRaParams.Read(mqparFile);
            bool useSeriesReporters = mqpar.useSeriesReporters;

            string paramFileName = mqpar.FilePaths[fileIndex];
            RunLayer run = new Run(paramFileName).GetPosLayer();
            // Output path is the run's base path plus the reporter-quant suffix; nothing is
            // written to it until results.Write at the end.
            ReporterQuantResult results = new ReporterQuantResult(run.BasePath + Suffix.repQuant);
            GroupParams gp = mqpar.GetGroupParamsForFile(fileIndex);

            // Both early returns happen before results.Write, so skipped runs leave no result
            // file.
            if (!gp.lcmsRunType.IsReporterQuant && !gp.lcmsRunType.Equals(LcmsRunTypes.timsDda)) return;

            if (gp.lcmsRunType.Equals(LcmsRunTypes.timsDda) && !gp.timsIsobaricLabels)
            {
                return;
            }

            // allMasses holds one nominal mass per reporter channel, and cfactors is the
            // channel-by-channel matrix later handed to Correct.
            gp.GetIsobaricLabels(out var allMasses, out var reporterNames, out var labelMods, out var cfactors);

            // n must be at least one, because index 0 of the window arrays is written
            // unconditionally below.
            int n = allMasses.Length;
            double[] allMassesMin = new double[n];
            double[] allMassesMax = new double[n];

            // Do not use mean of deltaMasses as substitute, since there is clear tendency for the masses to be larger for larger allMasses

            GroupParams groupParams = mqpar.GetGroupParamsForFile(fileIndex);
            double reporterMassTolerance = groupParams.reporterMassTolerance;
            // Each window is the reporter mass plus or minus the tolerance, clamped to the
            // midpoint of its neighbours. For masses 126.0 and 127.0, a tolerance of 0.003 gives
            // [126.997, 127.003] for the second channel, while a tolerance of 0.8 clamps its lower
            // bound to 126.5. Windows stay disjoint only when allMasses is ascending.
            allMassesMin[0] = allMasses[0] - reporterMassTolerance;

            for (int j = 1; j < n; j++)
            {
                double minBetweenMasses = (allMasses[j] + allMasses[j - 1])*0.5;
                allMassesMin[j] = Math.Max(allMasses[j] - reporterMassTolerance, minBetweenMasses);
            }
            for (int j = 0; j < n - 1; j++)
            {
                double maxBetweenMasses = (allMasses[j]+allMasses[j+1])*0.5;
                allMassesMax[j] = Math.Min(allMasses[j] + reporterMassTolerance, maxBetweenMasses);
            }
            // The first channel's lower bound and the last channel's upper bound have no
            // neighbour, so only the tolerance applies to them.
            allMassesMax[n-1] = allMasses[n-1] + reporterMassTolerance;

            string[] fixedMods = gp.fixedModifications;

            // The lightest reporter modifications are appended as fixed mods; fixedMods is used
            // only to compute fragment-series masses in the per-spectrum Quantify.
            if (gp.IsReporterIon())
            {
                string[] lightestReporterMods = Modification.ToStrings(gp.GetLightestReporterMods());
                fixedMods = ArrayUtils.Concat(fixedMods, lightestReporterMods);
            }

            // Only the MS2 path receives a complementary reporter type. Any run type that passed
            // the checks above but is neither MS2 nor MS3 goes through the tims path.
            if (gp.lcmsRunType.Equals(LcmsRunTypes.reporterIonMs2))
            {
                QuantifyMs2(
                    run, allMasses, allMassesMin, allMassesMax, cfactors, results,
                    gp.complementaryReporterType, mqpar.complementaryIonPpm, fixedMods, useSeriesReporters,
                    groupParams.isobaricSumOverWindow);
            }
            else if (gp.lcmsRunType.Equals(LcmsRunTypes.reporterIonMs3))
            {
                QuantifyMs3(run.RawFileLayer, run.Ms3Data, allMasses, allMassesMin, allMassesMax, cfactors, results, mqpar.complementaryIonPpm, fixedMods, useSeriesReporters,
                    groupParams.isobaricSumOverWindow);
            }
            else
            {
                QuantifyTimsDda(mqpar.FilePaths[fileIndex], allMasses, allMassesMin, allMassesMax, cfactors, results, mqpar.complementaryIonPpm, fixedMods, useSeriesReporters,
                    groupParams.isobaricSumOverWindow);
            }
            results.Write();
        }

        /// <summary>
        /// Handles one spectrum and adds exactly one entry for snum to result, even when the
        /// spectrum is missing.
        /// </summary>
        private static void Quantify(MsmsSpectrum s, IList<double> allMasses, IList<double> allMassesMin,
            IList<double> allMassesMax, double[,] correction, ReporterQuantResult result, int snum, double iit, double tic, bool isEtd,
            ComplementaryReporterType reporterType, double mass, int charge,
            double complementaryIonPpm, AndromedaPeptide apep,
            string[] fixedMod, bool useSeriesReporters,
            int isotopeIndex, bool sumOverWindow)
        {
            // With && binding tighter than ||, zero arrays are recorded when the spectrum is null,
            // or when complementary quantification is requested without a precursor mass.
            if (s == null || reporterType != ComplementaryReporterType.None && double.IsNaN(mass))
            {
                result.Add(snum, new double[allMassesMin.Count], new double[allMassesMin.Count], new double[allMassesMin.Count], 0, 0);
                return;
            }

            double[] masses = s.masses;
            if (masses == null)
            {
                result.Add(snum, new double[allMassesMin.Count], new double[allMassesMin.Count], new double[allMassesMin.Count], 0, 0);
                return;
            }

            // For charged-loss complementary ions, the fragment carries one charge fewer than the
            // precursor, so the window formula divides by charge minus one.
            if (reporterType == ComplementaryReporterType.ChargedLoss)
            {
                charge -= 1;
            }

            Quant(s, allMasses, allMassesMin, allMassesMax, isEtd, reporterType, mass, charge, complementaryIonPpm, iit, tic, out var intens, out var dm, out var valids,
                out var reporterFraction,
                sumOverWindow);

            // Series reporters need a complementary mode and an identified peptide, because the y
            // and b fragment masses come from its sequence and modifications.
            if (reporterType != ComplementaryReporterType.None && useSeriesReporters && apep != null)
            {
                // Estimate ratios also using series reporters
                AndromedaMonoPeptide pep = apep.Peptide1;
                var mods = new Modification2[fixedMod.Length];

                // Fixed-mod strings are parsed into Modification2 objects so the fragment ladders
                // include them.
                for (int j = 0; j < fixedMod.Length; j++)
                {
                    mods[j] = new Modification2(fixedMod[j]);
                }

                PeptideModificationInfo mi = new PeptideModificationInfo(mods, pep.Sequence, false, false);
                var pepMods = pep.Modifications;

                var zero = 0; int included = 0;
                // zero and included are out arguments that these calls set, so they need to be
                // variables rather than literals.
                double[] cMasses = FragmentSeries.GetCtermMasses(pep.Sequence, null, null, out zero, mi, pepMods, new double[0], new char[0], null, null, new Dictionary<ushort, Modification2>());
                double[] nMasses = FragmentSeries.GetNtermMasses(pep.Sequence, null, null, out zero, out included, mi, pepMods, new double[0], new char[0], null, null, new Dictionary<ushort, Modification2>());
                // y and b series masses are the starting points for extra complementary reporter
                // clusters.
                var y = FragmentSeries.GetYSeries(cMasses);
                var b = FragmentSeries.GetBSeries(nMasses);

                double[][] ys = new double[y.Length][];
                double[][] bs = new double[b.Length][];

                for (int i = 0; i < y.Length; i++)
                {
                    // Each fragment mass minus a proton is passed as the neutral mass with charge
                    // 1. Its reporter cluster is then looked up just as the precursor's would be,
                    // giving one intensity vector per fragment.
                    Quant(s, allMasses, allMassesMin, allMassesMax, isEtd, reporterType, y[i] - Molecule.massProton, 1, complementaryIonPpm, iit, tic, out ys[i], out _, out _, out _, sumOverWindow);
                }

                for (int i = 0; i < b.Length; i++)
                {
                    Quant(s, allMasses, allMassesMin, allMassesMax, isEtd, reporterType, b[i] - Molecule.massProton, 1, complementaryIonPpm, iit, tic, out bs[i], out _, out _, out _, sumOverWindow);
                }

                // Triangular layout: row i holds log ratios of channel i against each channel j <
                // i.
                double[][] lratios = new double[allMassesMin.Count][];

                for (int i = 0; i < allMassesMin.Count; i++)
                {
                    lratios[i] = new double[i];
                }

                for (int i = 0; i < allMassesMin.Count; i++)
                {
                    for (int j = 0; j < i; j++)
                    {
                        List<double> ratios = new List<double>();

                        // take every non-zero intensity ratio pair available only!
                        if (intens[i] > 0 && intens[j] > 0)
                        {
                            for (int rep = 0; rep < 2; rep++) // double weight for real reporters
                            {
                                ratios.Add(Math.Log(intens[i] / intens[j]));
                            }
                        }

                        for (int yInd = 0; yInd < y.Length; yInd++)
                        {
                            if (ys[yInd][i] > 0 && ys[yInd][j] > 0)
                            {
                                ratios.Add(Math.Log(ys[yInd][i] / ys[yInd][j]));
                            }
                        }

                        for (int bInd = 0; bInd < b.Length; bInd++)
                        {
                            if (bs[bInd][i] > 0 && bs[bInd][j] > 0)
                            {
                                ratios.Add(Math.Log(bs[bInd][i] / bs[bInd][j]));
                            }
                        }

                        // A median is taken only over at least two log ratios. A positive
                        // precursor pair alone already provides two entries, so NaN means neither
                        // that pair nor enough fragment pairs were usable.
                        lratios[i][j] = ratios.Count >= 2 ? ArrayUtils.Median(ratios) : Double.NaN;
                    }
                }

                // Only channels inside one connected block of defined ratios are used to rebuild
                // the intensities.
                int[] quantBlock = GetQuantificationBlock(lratios, intens);

                // The raw channel intensities are replaced by values reconciled from the median
                // log ratios within the chosen block.
                intens = ProteinRatiosAndSignificance.CalcResultIntensitiesWeights(quantBlock, lratios.Length, lratios, intens);
            }

            // Isotope correction needs at least two found channels; otherwise the uncorrected
            // intensities are stored as the corrected values too.
            double[] q = valids.Count < 2 ? intens : Correct(intens, correction, valids);
            result.Add(snum, q, intens, dm, reporterFraction, isotopeIndex);
        }

        /// <summary>
        /// Picks the channel block used for series-reporter reconciliation. When several largest
        /// blocks remain, the one with the highest summed intensity wins.
        /// </summary>
        private static int[] GetQuantificationBlock(IList<double[]> lratios, IList<double> intens)
        {
            int[] quantificationBlock;
            int[][] blocks = ProteinRatiosAndSignificance.GetBlocks(lratios);
            blocks = ProteinRatiosAndSignificance.GetLargestBlocks(blocks);
            if (blocks.Length == 1)
            {
                quantificationBlock = blocks[0];
            }
            else
            {
                double[] blockInts = new double[blocks.Length];
                for (int i = 0; i < blocks.Length; i++)
                {
                    blockInts[i] = ArrayUtils.Sum(ArrayUtils.SubArray(intens, blocks[i]));
                }

                quantificationBlock = blocks[ArrayUtils.MaxInd(blockInts)];
            }

            return quantificationBlock;
        }

        /// <summary>
        /// Wraps QuantImpl, scales intensities by ion injection time and reports the share of the
        /// spectrum's total intensity found in the reporter windows.
        /// </summary>
        private static void Quant(MsmsSpectrum s, IList<double> allMasses, IList<double> allMassesMin, IList<double> allMassesMax, bool isEtd,
            ComplementaryReporterType reporterType, double mass, int charge, double complementaryIonPpm,
            double iit,
            double tic,
            out double[] intens,
            out double[] dm,
            out List<int> valids,
            out double reporterFraction,
            bool sumOverWindow)
        {
            // Neutral-loss mode adds up two windows per channel: the first loses one reporter mass
            // and the second loses it twice (NeutralLoss2). dm comes from the first window only,
            // and valids is the union of both channel lists.
            if (reporterType == ComplementaryReporterType.NeutralLoss)
            {
                QuantImpl(s, allMasses, allMassesMin, allMassesMax, isEtd, ComplementaryReporterType.NeutralLoss, mass, charge, complementaryIonPpm, out var intensCPlus1, out dm, out var validsCPlus1, sumOverWindow);
                QuantImpl(s, allMasses, allMassesMin, allMassesMax, isEtd, ComplementaryReporterType.NeutralLoss2, mass, charge, complementaryIonPpm, out var intensCPlus2, out _, out var validsCPlus2, sumOverWindow);
                intens = new double[intensCPlus1.Length];
                for (int i = 0; i < intens.Length; i++)
                {
                    intens[i] = intensCPlus1[i] + intensCPlus2[i];
                }
                valids = new List<int>(ArrayUtils.UniqueValues(ArrayUtils.Concat(validsCPlus1, validsCPlus2)));
            }
            else
            {
                QuantImpl(s, allMasses, allMassesMin, allMassesMax, isEtd, reporterType, mass, charge, complementaryIonPpm, out intens, out dm, out valids, sumOverWindow);
            }

            
            // Summed before the injection-time scaling below, so reporterFraction is a ratio of
            // unscaled intensities.
            double reporterIntens = ArrayUtils.Sum(intens);
            double sum = ArrayUtils.Sum(s.intensities);

            for (int i = 0; i < intens.Length; i++)
            {
                // Correct for ion injection time. The sum over all reporter intensities at instrument set injection time should be equal to the tic of the MS2
                double corFac = iit * tic / sum / 1000;
                // Ion injetion times are negative for HCC. In that case, no correction is applied
                if (corFac > 0)
                {
                    intens[i] *= corFac;
                }
            }

            // Fraction of the spectrum's total intensity that lies in the reporter windows,
            // measured before scaling.
            reporterFraction = reporterIntens / sum;
        }

        /// <summary>
        /// For each channel, finds the peaks inside its mass window. A channel with no peak keeps
        /// intensity 0 and dm NaN, and stays out of valids.
        /// </summary>
        private static void QuantImpl(MsmsSpectrum s, IList<double> allMasses, IList<double> allMassesMin, IList<double> allMassesMax, bool isEtd,
            ComplementaryReporterType reporterType, double mass, int charge, double complementaryIonPpm, out double[] intens, out double[] dm, out List<int> valids,
            bool sumOverWindow)
        {
            intens = new double[allMassesMin.Count];
            dm = ArrayUtils.FillArray(Double.NaN, allMassesMin.Count);
            valids = new List<int>();

            for (int j = 0; j < allMassesMin.Count; j++)
            {
                GetMinMaxMass(out double minMass, out double maxMass, allMassesMin[j], allMassesMax[j], allMasses[j], isEtd, reporterType, mass, charge, complementaryIonPpm);
                int lowInd = ArrayUtils.CeilIndex(s.masses, minMass);
                // A negative index or a crossed range means the window holds no peak.
                int highInd = ArrayUtils.FloorIndex(s.masses, maxMass);

                if (lowInd < 0 || highInd < 0 || lowInd > highInd)
                {
                    continue;
                }

                // dm is the distance from the chosen peak to the window centre, which equals the
                // reporter mass only when the window is symmetric.
                GetMinDist(out var minDist, out var minDistInd, lowInd, highInd, minMass, maxMass, s.masses);

                dm[j] = minDist;
                valids.Add(j);

                // Either all peaks in the window are summed, or only the peak closest to the
                // centre is taken.
                if (sumOverWindow)
                {
                    for (int k = lowInd; k <= highInd; k++)
                    {
                        intens[j] += s.intensities[k];
                    }
                }
                else
                {
                    // minDistInd is non-negative whenever the range is non-empty, so the zero
                    // branch is only a guard.
                    intens[j] = (minDistInd >= 0 ? s.intensities[minDistInd] : 0);
                }
            }
        }

        /// <summary>
        /// Scans the index range for the peak nearest the window centre; the strict &lt; keeps the
        /// lower index on ties.
        /// </summary>
        private static void GetMinDist(out double minDist, out int minDistInd, int indLow, int indHigh, double minMass, double maxMass, double[] masses)
        {
            minDistInd = -1;
            minDist = Double.MaxValue;
            for (int k = indLow; k <= indHigh; k++)
            {
                double dist = Math.Abs(masses[k] - 0.5 * (minMass + maxMass));
                if (dist < minDist)
                {
                    minDist = dist;
                    minDistInd = k;
                }
            }
        }

        private static void GetMinMaxMass(out double minMass, out double maxMass, double allMassesMinJ, double allMassesMaxJ, double allMassesJ, bool isEtd,
            ComplementaryReporterType reporterType, double mass, int charge, double complementaryIonPpm)
        {
            // ETD spectra shift both bounds down by 12.
            minMass = allMassesMinJ - (isEtd ? 12 : 0);
            maxMass = allMassesMaxJ - (isEtd ? 12 : 0);

            // In complementary modes the channel window is replaced by a ppm window around the
            // complementary fragment m/z.
            if (reporterType != ComplementaryReporterType.None)
            {
                // The tolerance scales with m/z, so a mass of 2000, charge 2 and 10 ppm give dal =
                // 0.01.
                double dal = complementaryIonPpm * mass / charge * 1e-6;
                double allMass = allMassesJ - (isEtd ? 12 : 0);
                if (reporterType == ComplementaryReporterType.NeutralLoss2)
                {
                    // The second neutral-loss window subtracts the reporter mass twice.
                    allMass += allMassesJ;
                }

                if (reporterType == ComplementaryReporterType.ChargedLoss)
                {
                    // Centre is (mass - reporter mass + proton) / charge + proton, i.e. the
                    // protonated complementary ion at the given charge, widened by plus or minus
                    // dal.
                    minMass = (mass - allMass + Molecule.massProton) / charge + Molecule.massProton - dal;
                    maxMass = (mass - allMass + Molecule.massProton) / charge + Molecule.massProton + dal;
                }
                else
                {
                    minMass = (mass - allMass + Molecule.massProton) / charge + Molecule.massProton - dal;
                    maxMass = (mass - allMass + Molecule.massProton) / charge + Molecule.massProton + dal;
                }
            }
        }

        /// <summary>
        /// Reads the tims peak-list binary and index for the file and quantifies every indexed
        /// scan. There is no complementary mode, injection time and TIC are NaN so no scaling
        /// applies, and isotopeIndex is 0.
        /// </summary>
        private static void QuantifyTimsDda(string filename, IList<double> allMasses, IList<double> allMassesMin,
            IList<double> allMassesMax, double[,] correction, ReporterQuantResult result,
            double complementaryIonPpm, string[] fixedMods, bool useSeriesReporters,
            bool sumOverWindow)
        {
            TimsRun run = new TimsRun(filename);
            TimsRunLayer layer = run.GetPosLayer();
            string baseFilePath = layer.BasePath;
            string baseFilePlistBin = baseFilePath + Suffix.aplBin;
            string baseFilePlistInd = baseFilePath + Suffix.aplInd;
            
            MsmsData msmsData = new MsmsData(baseFilePlistBin, baseFilePlistInd);
            // The index must be read before ScanNumbers or any spectrum lookup is used.
            msmsData.ReadIndex();
            int[] scanNumbers = msmsData.ScanNumbers;
            foreach (int snum in scanNumbers)
            {
                MsmsSpectrum spectrum = msmsData.GetSpectrumFromScanNumber(snum);
                Quantify(spectrum, allMasses, allMassesMin, allMassesMax, correction, result, snum, double.NaN,
                    double.NaN, false, ComplementaryReporterType.None, double.NaN, 0, complementaryIonPpm, null,
                    fixedMods, useSeriesReporters, 0, sumOverWindow);
            }
        }

        /// <summary>
        /// Walks every MS2 scan of the raw file with its injection time, TIC and fragmentation
        /// type, and adds complementary-mode inputs when requested.
        /// </summary>
        private static void QuantifyMs2(RunLayer run, IList<double> allMasses, IList<double> allMassesMin,
            IList<double> allMassesMax, double[,] correction, ReporterQuantResult result,
            ComplementaryReporterType reporterType, double complementaryIonPpm, string[] fixedMods, bool useSeriesReporters, bool sumOverWindow)
        {
            RawFileLayer rawFile = run.RawFileLayer;
            MsmsData s = run.MsmsData;
            PeakListLayerData peakList = run.PeakListLayer;

            for (int i = 0; i < rawFile.Ms2Count; i++)
            {
                int snum = rawFile.Ms2ScanNumbers[i];
                double iit = rawFile.Ms2IonInjectionTimes[i];
                double tic = rawFile.Ms2Tic[i];
                bool isEtd = rawFile.ms2FragmentationTypes[i] == FragmentationTypeEnum.Etd;
                double mass = Double.NaN;
                int charge = 0;

                AndromedaPeptide apep = null;
                int isotopeIndex = 0;
                if (reporterType != ComplementaryReporterType.None)
                {
                    // The precursor mass and charge come from the peak list's multiplet; a NaN
                    // mass makes Quantify record zeros for the scan.
                    mass = GetMass(peakList, snum, out charge);
                    apep = run.GetPeptide(snum);
                    // isotopeIndex is the rounded offset between the isolated precursor and the
                    // identified peptide. For example, m/z 500.5 at charge 2 gives about 998.99,
                    // which against a peptide mass of 997.98 yields 1.
                    double precursorMass = (rawFile.Ms2Mz[i] - Molecule.massProton) * charge;
                    isotopeIndex = apep != null ? (int) Math.Round(precursorMass - apep.Mass) : 0;
                }

                MsmsSpectrum spectrum = s.GetSpectrumFromScanNumber(snum);
                Quantify(spectrum, allMasses, allMassesMin, allMassesMax, correction, result, snum, iit, tic, isEtd,
                    reporterType, mass, charge, complementaryIonPpm, apep, fixedMods, useSeriesReporters,
                    isotopeIndex, sumOverWindow);
            }
        }

        /// <summary>
        /// Returns the uncalibrated multiplet mass for the scan and sets its charge, or returns NaN
        /// with charge 0 when the scan has no multiplet.
        /// </summary>
        private static double GetMass(GenericPeakListLayerData peakList, int snum, out int charge)
        {
            int[] multipletInfo = peakList.GetMultipletInfoForMsmsScanNumber(snum);

            charge = multipletInfo == null ? 0 : peakList.GetMultipletCharge(multipletInfo[0]);

            return multipletInfo == null
                ? Double.NaN
                : peakList.GetMultipletMassUncalibrated(multipletInfo[0], multipletInfo[1]);
        }

        /// <summary>
        /// Quantifies every MS3 scan from the MS3 data without complementary reporters or series
        /// refinement.
        /// </summary>
        private static void QuantifyMs3(RawFileLayer rawFile, Ms3Data ms3Data, IList<double> allMasses,
            IList<double> allMassesMin, IList<double> allMassesMax, double[,] correction,
            ReporterQuantResult result, double complementaryIonPpm, string[] fixedMods, bool useSeriesReporters, bool sumOverWindow)
        {
            for (int i = 0; i < rawFile.Ms3Count; i++)
            {
                int snum = rawFile.Ms3ScanNumbers[i];
                double iit = rawFile.Ms3IonInjectionTimes[i];
                double tic = rawFile.Ms3Tic[i];
                bool isEtd = rawFile.ms3FragmentationTypes[i] == FragmentationTypeEnum.Etd;
                MsmsSpectrum spectrum = ms3Data.GetSpectrumFromScanNumber(snum);
                Quantify(spectrum, allMasses, allMassesMin, allMassesMax, correction, result, snum, iit, tic, isEtd,
                    ComplementaryReporterType.None, double.NaN, 0, complementaryIonPpm, null,
                    fixedMods, useSeriesReporters, 0, sumOverWindow);
            }
        }

        /// <summary>
        /// Restricts the vector and matrix to valid channels, solves, then scatters results back to
        /// full length. With valids [0, 2] out of three channels, a 2x2 system is solved and
        /// channel 1 stays 0.
        /// </summary>
        private static double[] Correct(double[] q, double[,] correction, IList<int> valids)
        {
            int n = q.Length;
            q = ArrayUtils.SubArray(q, valids);
            correction = SubMatrix(correction, valids);
            double[] result = Correct(q, correction);
            double[] newRes = new double[n];
            for (int i = 0; i < valids.Count; i++)
            {
                newRes[valids[i]] = result[i];
            }

            return newRes;
        }

        /// <summary>
        /// Takes both rows and columns at the valid indices, so the result is square.
        /// </summary>
        private static double[,] SubMatrix(double[,] x, IList<int> valids)
        {
            double[,] y = new double[valids.Count, valids.Count];
            for (int i = 0; i < valids.Count; i++)
            {
                for (int j = 0; j < valids.Count; j++)
                {
                    y[i, j] = x[valids[i], valids[j]];
                }
            }

            return y;
        }


        /// <summary>
        /// Solves correction * res = q for the true channel intensities and clamps negative
        /// solutions to zero.
        /// </summary>
        private static double[] Correct(double[] q, double[,] correction)
        {
            double[] res = NumUtil.SolveLinearEquation(correction, q);
            for (int i = 0; i < res.Length; i++)
            {
                if (res[i] < 0)
                {
                    res[i] = 0;
                }
            }

            return res;
        }
    }
}
