/*
 * Reads Thermo .raw files through the RawFileReader library and exposes them as the base RawFile
 * type: scan range, per-scan metadata and peak lists. One reader handle is opened lazily by
 * PreInit, and the scan-range properties, GetInfoForScanNumber and GetSpectrum each call PreInit
 * first while the preInitialized flag is false. GetInfoForScanNumber builds a ScanInfo for one
 * scan from three sources: the scan filter (MS level, polarity, analyzer, signal type,
 * fragmentation), the scan statistics (mass range, TIC, base peak) and the trailer-extra
 * label/value pairs (resolution, injection time, isolation width, FAIMS, diagnostics). GetSpectrum
 * returns centroid or profile peaks through GetMassListFromScanNum, and Dispose closes the handle
 * before the base class disposes.
 */
namespace PluginRawThermo
{
    using System;
    using System.Collections.Generic;
    using BaseLibS.Num;
    using BaseLibS.Util;
    using ThermoFisher.CommonCore.Data;
    using ThermoFisher.CommonCore.Data.Business;
    using ThermoFisher.CommonCore.Data.FilterEnums;
    using ThermoFisher.CommonCore.Data.Interfaces;
    using ThermoFisher.CommonCore.RawFileReader;
    using BaseLibS.Ms;

    public class ThermoRawFile : RawFile
    {
        /// <summary>
        /// Reader handle shared by every method below; it is null until PreInit succeeds, and then
        /// has the MS device with number 1 selected so that later scan queries read that
        /// instrument's data.
        /// </summary>
        private IRawDataPlus rawFile;

        public override string Name => "Thermo raw file";
        public override bool NeedsIsolationWindow => false;
        public override bool NeedsBackgroundSubtraction => false;
        public override MsInstrument DefaultInstrument => MsLib.Instrument.MsInstruments.thermoOrbi;
        public override bool IsInstalled => true;
        public override bool IsFolderBased => false;
        public override bool NeedsGrid => false;
        public override bool HasIms => false;
        public override string InstallMessage => "No external components are required to be installed.";
        /// <summary>
        /// Read from the run header after a lazy open; PreInit is tried again on each access while
        /// preInitialized is still false.
        /// </summary>
        public override int FirstScanNumber
        {
            get
            {
                if (!this.preInitialized) this.PreInit();
                return rawFile.RunHeaderEx.FirstSpectrum;
            }
        }
        public override int LastScanNumber
        {
            get
            {
                if (!this.preInitialized) this.PreInit();
                return rawFile.RunHeaderEx.LastSpectrum;
            }
        }
        /// <summary>
        /// Any exception from opening the file or selecting the device is swallowed and leaves
        /// preInitialized false, so the guards in the callers try again on their next call instead
        /// of failing here.
        /// </summary>
        protected override void PreInit()
        {
            try
            {
                rawFile = RawFileReaderAdapter.FileFactory(this.Path);
                rawFile.SelectInstrument(Device.MS, 1);
                preInitialized = true;
            }
            catch (Exception)
            {
                preInitialized = false;
            }
        }
        /// <summary>
        /// Fields are filled in order inside one try block; if any step throws, the catch keeps
        /// whatever was set so far and that partly filled ScanInfo is returned.
        /// </summary>
        protected override ScanInfo GetInfoForScanNumber(int scanNumber)
        {
            if (!this.preInitialized) this.PreInit();
            ScanInfo scanInfo = new ScanInfo();

            try
            {
                IScanFilter filter = XfilterForScanNum(scanNumber);

                object oLabels, oValues;
                string[] labels, values;
                MsLevel msLevel;
                SignalType signalType;
                double min, max, basepeakIntensity, monoisoMz, ms2IsolationWindow;
                int arraySize;
                // Labels and values are parallel arrays: entry i of labels names entry i of
                // values, which each label-scanning helper below relies on.
                GetTrailerExtraForScanNum(scanNumber, out oLabels, out oValues, out arraySize);
                labels = (string[])oLabels;
                values = (string[])oValues;
                // GetMsLevel and GetSignalType throw for MS orders above MS3 or signal types other
                // than centroid and profile; the outer catch then returns the ScanInfo with only
                // its defaults set.
                msLevel = GetMsLevel(filter);
                signalType = GetSignalType(filter);
                if (filter == null)
                {
                    return null;
                }

                // These four values come from a second, trimmed dictionary view of the same
                // trailer, so they are found only by exact label match, colon included.
                GetDiagnosticData(scanNumber, out scanInfo.intenseCompFactor, out scanInfo.emIntenseComp, out scanInfo.rawOvFtT, out scanInfo.agcFill);

                scanInfo.msLevel = msLevel;
                scanInfo.isSim = IsSim(filter);
                // Only Profile marks the scan as profile; the other branch is in practice
                // Centroid, since GetSignalType throws for anything else.
                if (signalType == SignalType.Profile)
                {
                    scanInfo.hasProfile = true;
                    scanInfo.hasCentroid = false;
                }
                else
                {
                    scanInfo.hasProfile = false;
                    scanInfo.hasCentroid = true;
                }
                scanInfo.positiveIonMode = IsPositiveIonMode(filter);
                scanInfo.analyzer = GetMassAnalyzer(filter);

                // MS3 keeps both precursors, reaction 0 in ms2ParentMz and reaction 1 in
                // ms3ParentMz; MS3 and MS1 get energy 0, and MS1 gets NaN parent and Unknown
                // fragmentation.
                switch (scanInfo.msLevel)
                {
                    case MsLevel.MS2:
                        scanInfo.ms2ParentMz = GetMs2ParentMz(scanNumber);
                        GetMs2FragmentationType(filter, out scanInfo.energy, out scanInfo.ms2FragType);
                        break;
                    case MsLevel.MS3:
                        GetMs3ParentMz(scanNumber, out scanInfo.ms2ParentMz, out scanInfo.ms3ParentMz);
                        scanInfo.energy = 0;
                        scanInfo.ms2FragType = GetMs3FragmentationType(filter);

                        break;
                    default:
                        scanInfo.ms2ParentMz = double.NaN;
                        scanInfo.ms2FragType = FragmentationTypeEnum.Unknown;
                        scanInfo.energy = 0;
                        break;
                }

                double tic, basepeakMz;
                // Mass range and base peak intensity come from the scan statistics; tic and
                // basepeakMz read here are not used, as GetTic reads the statistics again below.
                GetScanHeaderInfoForScanNum(scanNumber, out min, out max, out tic, out basepeakMz, out basepeakIntensity);
                scanInfo.min = min;
                scanInfo.max = max;
                scanInfo.basepeakIntensity = (float)basepeakIntensity;
                scanInfo.resolution = GetResolution(labels, values);
                scanInfo.elapsedTime = GetElapsedScanTime(labels, values);
                scanInfo.faimsVoltageOn = GetFaims(labels, values, out scanInfo.faimsCv);
                monoisoMz = GetMonoisotopicMz(labels, values);
                ms2IsolationWindow = GetMs2IsolationWindow(labels, values);
                scanInfo.ionInjectionTime = GetIonInjectionTime(labels, values);
                scanInfo.ms2MonoMz = monoisoMz;
                // The window is centred on ms2ParentMz: parent 500.0 with width 2.0 gives 499.0 to
                // 501.0. For MS1 the parent is NaN, and a missing width label is NaN too, so both
                // bounds become NaN; for MS3 the centre is the first precursor.
                scanInfo.ms2IsolationMin = scanInfo.ms2ParentMz - ms2IsolationWindow / 2;
                scanInfo.ms2IsolationMax = scanInfo.ms2ParentMz + ms2IsolationWindow / 2;
                scanInfo.tic = GetTic(scanNumber);
                scanInfo.rt = GetRt(scanNumber);
            }
            catch (Exception)
            {
            }
            return scanInfo;
        }

        /// <summary>
        /// Checks every label; the flag becomes true only when a "FAIMS Voltage On" value starts
        /// with "Yes", and faimsCv takes the last "FAIMS CV" value found, staying NaN when none
        /// exists.
        /// </summary>
        private bool GetFaims(string[] labels, string[] values, out double faimsCv)
        {
            bool faimsVoltageOn = false;
            faimsCv = double.NaN;
            for (int i = 0; i < labels.Length; i++)
            {
                if (labels[i].StartsWith("FAIMS Voltage On"))
                {
                    if (values[i].StartsWith("Yes"))
                    {
                        faimsVoltageOn = true;
                    }
                }
                if (labels[i].StartsWith("FAIMS CV"))
                {
                    faimsCv = Parser.Double(values[i]);
                }
            }
            return faimsVoltageOn;
        }

        /// <summary>
        /// No ion-mobility conversion is available, matching HasIms being false.
        /// </summary>
        protected override double[] Index2K0(int scanNumber, double[] imsInds)
        {
            return null;
        }

        /// <summary>
        /// Does not call PreInit itself, so the file must already be open when this runs.
        /// </summary>
        public void GetScanHeaderInfoForScanNum(int scanNumber, out double pdLowMass, out double pdHighMass, out
            double pdTic, out double pdBasePeakMass, out double pdBasePeakIntensity)
        {
            // This function returns information about the spectra such as 
            // the low and high mass, TIC value and base peak information 
            ScanStatistics scanStatistics = this.rawFile.GetScanStatsForScanNumber(scanNumber);

            // Return the low mass used in the scan
            pdLowMass = scanStatistics.LowMass;

            // Return the high mass used in the scan
            pdHighMass = scanStatistics.HighMass;

            // Return the total ion current for the scan as a double
            pdTic = scanStatistics.TIC;

            // Return the base peak mass for the scan
            pdBasePeakMass = scanStatistics.BasePeakMass;

            // Return the base peak intensity for the scan
            pdBasePeakIntensity = scanStatistics.BasePeakIntensity;
        }

        /// <summary>
        /// Labels and values are handed out as object and cast to string[] by each caller;
        /// arraySize is the trailer's entry count and bounds the loop in the dictionary overload.
        /// </summary>
        public void GetTrailerExtraForScanNum(int scanNumber, out object labels, out object values, out int arraySize)
        {
            // This function returns the trailer extra labels and values of the scan

            LogEntry trailer = rawFile.GetTrailerExtraInformation(scanNumber);
            labels = trailer.Labels;
            values = trailer.Values;
            arraySize = trailer.Length;
        }

        /// <summary>
        /// The first label starting with "FT Resolution" or "Orbitrap Resolution" wins; its value
        /// is parsed as float and rounded, so "60000.4" gives 60000. With neither label the result
        /// is 0, not NaN, since the return type is int.
        /// </summary>
        private static int GetResolution(IList<string> labels, IList<string> values)
        {
            for (int i = 0; i < labels.Count; i++)
            {
                if (labels[i].StartsWith("FT Resolution"))
                {
                    return (int)Math.Round(Parser.Float(values[i]));
                }
                if (labels[i].StartsWith("Orbitrap Resolution"))
                {
                    return (int)Math.Round(Parser.Float(values[i]));
                }
            }

            return 0;
        }

        /// <summary>
        /// Only scanNumberMin is used, so each call reads exactly one scan; the upper scan number,
        /// IMS indices, resolution, m/z limits and isMs1 have no effect here.
        /// </summary>
        protected override void GetSpectrum(int scanNumberMin, int scanNumberMax, int imsIndexMin, int imsIndexMax, bool readCentroids, out double[] masses, out float[] intensities, double resolution = 0.0, double mzMin = 0.0, double mzMax = 0.0, bool isMs1 = false)
        {
            if (!this.preInitialized) this.PreInit();
            GetMassListFromScanNum(ref scanNumberMin, readCentroids, out masses, out intensities);
        }
        /// <summary>
        /// Errors while closing the reader are ignored so that base.Dispose still runs.
        /// </summary>
        public override void Dispose()
        {
            try
            {
                rawFile?.Dispose();
            }
            catch (Exception)
            {
            }
            base.Dispose();
        }

        public override string Suffix
        {
            get { return ".raw"; }
        }

        #region Gathering Information Data

        /// <summary>
        /// Retention time from the library for this scan, narrowed to float.
        /// </summary>
        private float GetRt(int scanNumber)
        {
            if (!this.preInitialized) this.PreInit();
            return (float)rawFile.RetentionTimeFromScanNumber(scanNumber);
        }

        /// <summary>
        /// Re-reads the scan statistics and keeps only the TIC, narrowed to float.
        /// </summary>
        private float GetTic(int scanNumber)
        {
            if (!this.preInitialized) this.PreInit();
            double tic, min, max, basepeakMz, basepeakIntensity;
            GetScanHeaderInfoForScanNum(scanNumber, out min, out max, out tic, out basepeakMz, out basepeakIntensity);
            return (float)tic;
        }

        /// <summary>
        /// The energy always comes from reaction 0, including for the two-step ETD cases.
        /// </summary>
        private static void GetMs2FragmentationType(IScanFilter filter, out double energy, out FragmentationTypeEnum frag)
        {
            frag = GetMs2FragmentationType(filter);
            energy = (float)filter.GetEnergy(0);
        }

        /// <summary>
        /// Maps the activation of reaction 0. For ETD the second reaction decides: CID gives Etcid,
        /// HCD gives Ethcd, and any other second type throws, which GetInfoForScanNumber catches.
        /// MPD and ECD share the Unknown result with every unlisted type.
        /// </summary>
        private static FragmentationTypeEnum GetMs2FragmentationType(IScanFilter filter)
        {
            ActivationType activationType = filter.GetReaction(0).ActivationType;
            switch (activationType)
            {
                case ActivationType.CollisionInducedDissociation:
                    return FragmentationTypeEnum.Cid;
                case ActivationType.HigherEnergyCollisionalDissociation:
                    return FragmentationTypeEnum.Hcd;
                case ActivationType.ElectronTransferDissociation:
                    ActivationType secondType;
                    // If reaction 1 cannot be read, the scan is treated as plain ETD.
                    try
                    {
                        secondType = filter.GetReaction(1).ActivationType;
                    }
                    catch (Exception)
                    {
                        return FragmentationTypeEnum.Etd;
                    }
                    switch (secondType)
                    {
                        case ActivationType.CollisionInducedDissociation:
                            return FragmentationTypeEnum.Etcid;
                        case ActivationType.HigherEnergyCollisionalDissociation:
                            return FragmentationTypeEnum.Ethcd;
                        default:
                            throw new Exception("Unknown fragmentation type:" + secondType.ToString());
                    }
                case ActivationType.PQD:
                    return FragmentationTypeEnum.Pqd;
                case ActivationType.UltraVioletPhotoDissociation:
                    return FragmentationTypeEnum.Uvpd;
                case ActivationType.MultiPhotonDissociation:
                case ActivationType.ElectronCaptureDissociation:
                default:
                    return FragmentationTypeEnum.Unknown;
            }
        }

        /// <summary>
        /// Both reactions are read up front, so a filter with fewer than two reactions throws here.
        /// The first reaction picks the family: after CID or HCD, an ETD second step gives Etd and
        /// any other second step keeps the first type; after ETD the second step must be CID or HCD
        /// or an exception is thrown.
        /// </summary>
        private static FragmentationTypeEnum GetMs3FragmentationType(IScanFilter filter)
        {
            ActivationType activationTypeMsn1 = filter.GetReaction(0).ActivationType;
            ActivationType activationTypeMsn2 = filter.GetReaction(1).ActivationType;

            switch (activationTypeMsn1)
            {
                case ActivationType.CollisionInducedDissociation:
                    switch (activationTypeMsn2)
                    {
                        case ActivationType.CollisionInducedDissociation:
                            return FragmentationTypeEnum.Cid;
                        case ActivationType.ElectronTransferDissociation:
                            return FragmentationTypeEnum.Etd;
                        default:
                            return FragmentationTypeEnum.Cid;
                    }
                case ActivationType.HigherEnergyCollisionalDissociation:
                    switch (activationTypeMsn2)
                    {
                        case ActivationType.HigherEnergyCollisionalDissociation:
                            return FragmentationTypeEnum.Hcd;
                        case ActivationType.ElectronTransferDissociation:
                            return FragmentationTypeEnum.Etd;
                        default:
                            return FragmentationTypeEnum.Hcd;
                    }
                case ActivationType.ElectronTransferDissociation:
                    switch (activationTypeMsn2)
                    {
                        case ActivationType.CollisionInducedDissociation:
                            return FragmentationTypeEnum.Etcid;
                        case ActivationType.HigherEnergyCollisionalDissociation:
                            return FragmentationTypeEnum.Ethcd;
                        default:
                            throw new Exception("Unknown fragmentation type:" + activationTypeMsn2.ToString());
                    }
                case ActivationType.PQD:
                    return FragmentationTypeEnum.Pqd;
                case ActivationType.UltraVioletPhotoDissociation:
                    return FragmentationTypeEnum.Uvpd;
                case ActivationType.MultiPhotonDissociation:
                case ActivationType.ElectronCaptureDissociation:
                default:
                    return FragmentationTypeEnum.Unknown;
            }
        }

        /// <summary>
        /// Prefers "Multi Inject Info": the text after the first '=' is split on ';' and the first
        /// piece is parsed, so a value like "IT=12.5;3.1" gives 12.5. Without '=', IndexOf returns
        /// -1 and the whole value is split. An unparsable first piece gives NaN rather than falling
        /// back.
        /// </summary>
        private static float GetIonInjectionTime(string[] labels, string[] values)
        {
            for (int i = 0; i < labels.Length; i++)
            {
                if (labels[i].StartsWith("Multi Inject Info"))
                {
                    string[] strings = values[i].Substring(values[i].IndexOf('=') + 1).Split(';');
                    List<float> inttimes = new List<float>();
                    foreach (var str in strings)
                    {
                        float temp;
                        if (!Parser.TryFloat(str, out temp))
                        {
                            temp = float.NaN;
                        }
                        inttimes.Add(temp);
                    }
                    // Split always yields at least one piece, so a matching "Multi Inject Info"
                    // label always returns from this loop.
                    if (inttimes.Count > 0)
                    {
                        return inttimes[0];
                    }
                }
            }
            // Fallback used only when no "Multi Inject Info" label exists; NaN when neither label
            // is present.
            for (int i = 0; i < labels.Length; i++)
            {
                if (labels[i].StartsWith("Ion Injection Time (ms)"))
                {
                    return Parser.Float(values[i]);
                }
            }
            return float.NaN;
        }

        /// <summary>
        /// First label starting with "Elapsed Scan Time (sec)" is parsed; NaN when absent.
        /// </summary>
        private static float GetElapsedScanTime(string[] labels, string[] values)
        {
            for (int i = 0; i < labels.Length; i++)
            {
                if (labels[i].StartsWith("Elapsed Scan Time (sec)"))
                {
                    return Parser.Float(values[i]);
                }
            }
            return float.NaN;
        }
        /// <summary>
        /// Matches by prefix against the constant including its colon, on labels that are not
        /// trimmed here; NaN when absent.
        /// </summary>
        private static double GetMonoisotopicMz(string[] labels, string[] values)
        {
            for (int i = 0; i < labels.Length; i++)
            {
                if (labels[i].StartsWith(RawfileConstants.TRAILER_LBL_MONOMZ))
                {
                    return Parser.Double(values[i]);
                }
            }
            return double.NaN;
        }

        /// <summary>
        /// NaN when the label is absent, which then makes both isolation bounds NaN in
        /// GetInfoForScanNumber.
        /// </summary>
        private static double GetMs2IsolationWindow(string[] labels, string[] values)
        {
            for (int i = 0; i < labels.Length; i++)
            {
                if (labels[i].StartsWith("MS2 Isolation Width"))
                {
                    return Parser.Double(values[i]);
                }
            }
            return double.NaN;
        }

        /// <summary>
        /// A scan counts as SIM if its scan mode is SIM or its filter marks it as multiplexed.
        /// </summary>
        private static bool IsSim(IScanFilter filter)
        {
            return filter.ScanMode == ScanModeType.Sim || filter.Multiplex == TriState.On;
        }

        /// <summary>
        /// Reads the centroid stream or the segmented profile scan; exceptions from either read are
        /// swallowed. If either array is missing or their lengths differ, single-element arrays
        /// holding 0 are returned instead of empty ones. scanNumber is passed by ref but is not
        /// changed.
        /// </summary>
        public void GetMassListFromScanNum(ref int scanNumber, bool readCentroids, out double[] massList1, out float[] massList2)
        {
            double[] masses = null;
            double[] intensities = null;
            if (readCentroids)
            {
                try
                {
                    CentroidStream centroidStream = rawFile.GetCentroidStream(scanNumber, false);
                    masses = centroidStream.Masses;
                    intensities = centroidStream.Intensities;
                }
                catch (Exception)
                {
                }
            }
            else
            {
                try
                {
                    ScanStatistics statistics = rawFile.GetScanStatsForScanNumber(scanNumber);
                    // The segmented-scan read takes the scan statistics as an argument, so they
                    // are fetched first.
                    SegmentedScan scan = rawFile.GetSegmentedScanFromScanNumber(scanNumber, statistics);

                    masses = scan.Positions;
                    intensities = scan.Intensities;
                }
                catch (Exception)
                {
                }
            }

            if (!(masses != null && intensities != null) || !(masses.Length == intensities.Length))
            {
                massList1 = new double[1];
                massList2 = new float[1];
            }
            else
            {
                massList1 = masses;
                // Intensities arrive as double and are converted to float for the out array.
                massList2 = ArrayUtils.ToFloats(intensities);
            }
        }

        /// <summary>
        /// Opens the file if needed before asking for this scan's filter.
        /// </summary>
        private IScanFilter XfilterForScanNum(int scanNumber)
        {
            if (!this.preInitialized) this.PreInit();
            return rawFile.GetFilterForScanNumber(scanNumber);
        }

        /// <summary>
        /// Only MS1 to MS3 are supported; any other order throws, which ends GetInfoForScanNumber
        /// early through its catch.
        /// </summary>
        private static MsLevel GetMsLevel(IScanFilter filter)
        {
            switch (filter.MSOrder)
            {
                case MSOrderType.Ms:
                    return MsLevel.MS1;
                case MSOrderType.Ms2:
                    return MsLevel.MS2;
                case MSOrderType.Ms3:
                    return MsLevel.MS3;
                default:
                    throw new Exception("Unknown MS level: " + filter);
            }
        }

        /// <summary>
        /// The precursor is taken from reaction 0 of the scan event rather than from the filter.
        /// </summary>
        private double GetMs2ParentMz(int scanNumber)
        {
            IScanEvent scanEvent = rawFile.GetScanEventForScanNumber(scanNumber);
            IReaction reaction = scanEvent.GetReaction(0);
            return reaction.PrecursorMass;
        }
        /// <summary>
        /// Reaction 0 gives the MS2 precursor and reaction 1 the MS3 precursor; a scan event with
        /// one reaction throws here.
        /// </summary>
        private void GetMs3ParentMz(int scanNumber, out double mz1, out double mz2)
        {
            IScanEvent scanEvent = rawFile.GetScanEventForScanNumber(scanNumber);
            mz1 = scanEvent.GetReaction(0).PrecursorMass;
            mz2 = scanEvent.GetReaction(1).PrecursorMass;
        }
        /// <summary>
        /// Any polarity other than Positive is reported as negative mode.
        /// </summary>
        private static bool IsPositiveIonMode(IScanFilter filter)
        {
            return filter.Polarity == PolarityType.Positive;
        }
        private static SignalType GetSignalType(IScanFilter filter)
        {
            switch (filter.ScanData)
            {
                case ScanDataType.Centroid:
                    return SignalType.Centroid;
                case ScanDataType.Profile:
                    return SignalType.Profile;
                default:
                    throw new Exception("Unknown spectrum type: " + filter);
            }
        }
        /// <summary>
        /// Analyzer types without a case map to Unknown instead of throwing.
        /// </summary>
        private static MassAnalyzerEnum GetMassAnalyzer(IScanFilter filter)
        {
            switch (filter.MassAnalyzer)
            {
                case MassAnalyzerType.MassAnalyzerFTMS:
                    return MassAnalyzerEnum.FTMS;
                case MassAnalyzerType.MassAnalyzerITMS:
                    return MassAnalyzerEnum.ITMS;
                case MassAnalyzerType.MassAnalyzerTOFMS:
                    return MassAnalyzerEnum.Tof;
                case MassAnalyzerType.MassAnalyzerSector:
                    return MassAnalyzerEnum.DS;
                case MassAnalyzerType.MassAnalyzerSQMS:
                    return MassAnalyzerEnum.SQ;
                case MassAnalyzerType.MassAnalyzerTQMS:
                    return MassAnalyzerEnum.TQ;
                default:
                    return MassAnalyzerEnum.Unknown;
            }
        }
        /// <summary>
        /// Missing labels give NaN. emIntenseComp prefers "CTCD Comp:" over "EM Intens Comp:" when
        /// both exist. agcFill is parsed as float and widened to double, and float.NaN widens to
        /// NaN.
        /// </summary>
        private void GetDiagnosticData(int scanNumber, out double intenseCompFactor, out double emIntenseComp, out double rawOvFtT, out double agcFill)
        {
            Dictionary<string, string> trailerInfo = GetTrailerExtraForScanNum(scanNumber);
            intenseCompFactor = trailerInfo.ContainsKey(RawfileConstants.TRAILER_LBL_INTENSE_COMP_FACTOR) ? Parser.Double(trailerInfo[RawfileConstants.TRAILER_LBL_INTENSE_COMP_FACTOR]) : double.NaN;
            emIntenseComp = trailerInfo.ContainsKey(RawfileConstants.TRAILER_LBL_CTCD_COMP) ? Parser.Double(trailerInfo[RawfileConstants.TRAILER_LBL_CTCD_COMP]) : trailerInfo.ContainsKey(RawfileConstants.TRAILER_LBL_EM_INTENSE_COMP) ? Parser.Double(trailerInfo[RawfileConstants.TRAILER_LBL_EM_INTENSE_COMP]) : double.NaN;
            rawOvFtT = trailerInfo.ContainsKey(RawfileConstants.TRAILER_LBL_RAW_OV_FT_T) ? Parser.Double(trailerInfo[RawfileConstants.TRAILER_LBL_RAW_OV_FT_T]) : double.NaN;
            agcFill = trailerInfo.ContainsKey(RawfileConstants.TRAILER_LBL_AGC_FILL) ? Parser.Float(trailerInfo[RawfileConstants.TRAILER_LBL_AGC_FILL]) : float.NaN;
        }
        /// <summary>
        /// Labels and values are trimmed before insertion; two labels equal after trimming make
        /// Dictionary.Add throw, and that exception reaches the caller.
        /// </summary>
        public Dictionary<string, string> GetTrailerExtraForScanNum(int scanNumber)
        {
            object labels, values;
            int arraySize;
            GetTrailerExtraForScanNum(scanNumber, out labels, out values, out arraySize);
            Dictionary<string, string> dictionary = new Dictionary<string, string>();
            for (int i = 0; i < arraySize; i++)
            {
                dictionary.Add(((string[])labels)[i].Trim(), ((string[])values)[i].Trim());
            }
            return dictionary;
        }
        #endregion
    }
}
