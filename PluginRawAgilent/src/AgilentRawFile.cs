/*
 * Reads spectra and per-scan metadata from a folder-based raw data set through the vendor
 * MassSpecDataReader. The reader is opened lazily. The scan count, spectrum and scan-info paths
 * each call PreInit if it has not yet run, and PreInit opens the data at Path so that later calls
 * reuse the same reader. Scan numbers are zero-based, from 0 to the total scan count minus one.
 * Scan info combines values read from the spectrum with fixed settings for analyzer, fragmentation
 * and a ±2 isolation window around the first precursor.
 */
using BaseLibS.Num;
using System;
using System.IO;
using Agilent.MassSpectrometry.DataAnalysis;
using BaseLibS.Ms;
using C = MsLib.Instrument.MsInstruments;

namespace PluginRawAgilent
{
    public class AgilentRawFile : RawFile
    {
        private IMsdrDataReader reader;

        /// <summary>
        /// preInitialized is set only after OpenDataFile returns, so an open that throws leaves it
        /// false and the next access tries to open again.
        /// </summary>
        protected override void PreInit()
        {
            reader = new MassSpecDataReader();
            reader.OpenDataFile(Path);
            preInitialized = true;
        }

        public override string Suffix => ".d";
        public override string Name => "Agilent folder";
        public override bool NeedsIsolationWindow => false;
        public override bool NeedsBackgroundSubtraction => false;
        public override MsInstrument DefaultInstrument => C.agilentTof;
        public override bool IsInstalled => true;
        public override bool IsFolderBased => true;
        public override bool NeedsGrid => false;
        public override bool HasIms => false;
        public override string InstallMessage => "Something went wrong with AgilentRawFile. Should never be accessed since IsInstalled is always true.";
        public override int FirstScanNumber => 0;
        public override int LastScanNumber
        {
            get
            {
                if (!preInitialized)
                {
                    PreInit();
                }
                // TotalScansPresent is a count, so one is subtracted to give the last zero-based
                // index; for example, 120 scans give LastScanNumber 119.
                return (int)reader.MSScanFileInformation.TotalScansPresent - 1;
            }
        }

        public override bool IsSuitableFile(string path)
        {
            if (!PathIsValid(path))
            {
                return false;
            }
            // A path qualifies only if it passes PathIsValid and contains an AcqData subfolder; no
            // file inside that folder is checked.
            string acquPath = System.IO.Path.Combine(path, "AcqData");
            return Directory.Exists(acquPath);
        }

        protected override void GetSpectrum(int scanNumberMin, int scanNumberMax, int imsIndexMin, int imsIndexMax, bool readCentroids, out double[] masses, out float[] intensities, double resolution, double mzMin, double mzMax, bool isMs1)
        {
            if (!preInitialized)
            {
                PreInit();
            }
            // Centroid requests read peak-type storage; all others read profile data.
            var st = readCentroids ? DesiredMSStorageType.Peak : DesiredMSStorageType.Profile;
            try
            {
                // Reads the single spectrum at scanNumberMin with empty peak filters and hands
                // back the reader's x and y arrays directly.
                var spec = reader.GetSpectrum(scanNumberMin, new MsdrPeakFilter(), new MsdrPeakFilter(), st);
                masses = spec.XArray;
                intensities = spec.YArray;
            }
            catch (Exception)
            {
                // If the read fails for any reason, callers get two zero-intensity points at 300
                // and 301 instead of an exception.
                masses = new[] { 300.0, 301 };
                intensities = new float[2];
            }
        }

        protected override ScanInfo GetInfoForScanNumber(int scanNumber)
        {
            if (!preInitialized)
            {
                PreInit();
            }
            var scan = reader.GetSpectrum(scanNumber, null, null);
            var precursors = scan.GetPrecursorIon(out var size);
            // Takes the first precursor m/z, or 0 when there is none; for example, 500.25 gives an
            // isolation range of 498.25 to 502.25.
            var parentMz = size > 0 ? precursors[0] : 0;
            // Polarity value 0 counts as positive mode, and every level other than MS maps to MS2.
            // TIC is the sum of all y values, and RT is the start of the first acquired time
            // range.
            var res = new ScanInfo
            {
                positiveIonMode = scan.IonPolarity == 0,
                msLevel = scan.MSLevelInfo == MSLevel.MS ? MsLevel.MS1 : MsLevel.MS2,
                min=scan.MeasuredMassRange.Start, 
                max = scan.MeasuredMassRange.End,
                ms2ParentMz = parentMz,
                tic = (float)ArrayUtils.Sum(scan.YArray),
                rt = (float)scan.AcquiredTimeRange[0].Start,
                hasProfile = true, hasCentroid = true,
                isSim = false,
                ms2IsolationMin = parentMz - 2,
                ms2IsolationMax = parentMz + 2,
                analyzer = MassAnalyzerEnum.Tof,
                resolution = double.NaN,
                basepeakIntensity = ArrayUtils.Max(scan.YArray),
                intenseCompFactor = double.NaN, emIntenseComp = double.NaN, rawOvFtT = double.NaN,
                ms2FragType = FragmentationTypeEnum.Cid,
                summations = 1, ionInjectionTime = 1
            };
            // Collision energy is copied only for non-MS1 scans; MS1 scans keep the default.
            if (res.msLevel != MsLevel.MS1)
            {
                res.energy = (float)scan.CollisionEnergy;
            }

            return res;
        }

        /// <summary>
        /// No ion mobility conversion exists here, consistent with HasIms being false.
        /// </summary>
        protected override double[] Index2K0(int scanNumber, double[] imsInds)
        {
            return null;
        }
    }
}
