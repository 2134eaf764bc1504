/*
 * Gives the desktop program one stateless entry point to the process-wide session. Every member
 * forwards its arguments unchanged to ServerSession.Current, to that session's viewer data, or to
 * the viewer data cast as the shotgun or metabolic viewer. As a MarshalByRefObject it is used by
 * reference across a remoting boundary, so calls run where the session lives. The session and
 * viewer are looked up again on each call, so later calls reach whatever viewer Init installed.
 * Run control and the file and process tables go to the session; spectrum, chromatogram, selection
 * and result-table calls go to the viewer.
 */
using System;
using System.Collections.Generic;
using BaseLibS.Graph;
using BaseLibS.Parse.Uniprot;
using BaseLibS.Table;
using DorleRaLibS.Data;
using DorleRaLibS.Realtime;
using DorleRaLibS.Graph;
using MsLib.Data.Evidence;
using MsLib.Data.Protein;
using MsLib.Data.Sites;

namespace DorleRaLibS.Base
{
    /// <summary>
    /// The desktop program's way to its session, in process or over remoting (DorleRaServer, where
    /// each call is served by a new proxy). It keeps no state: every call goes to the session,
    /// ServerSession.Current, and the viewer members to the session's viewer data.
    /// </summary>
    public class ServerSessionProxy : MarshalByRefObject, IServerSessionProxy, IRtAlignmentViewerData
    {
        /// <summary>
        /// Static and read on each access; Current is created once and never replaced, so every
        /// proxy instance reaches the same session.
        /// </summary>
        private static ServerSession Session => ServerSession.Current;
        /// <summary>
        /// Not cached, because Init installs a new ShotgunViewerData; a stored reference would keep
        /// serving the old viewer after Init.
        /// </summary>
        private static HeatMapData Viewer => Session.ViewerData;
        /// <summary>
        /// The explicit cast runs on each call and throws InvalidCastException when the current
        /// viewer data is not a ViewerData, so the Shotgun members work only with such a viewer.
        /// </summary>
        private static ViewerData Shotgun => (ViewerData) Session.ViewerData;
        /// <summary>
        /// The metabolic tables use the same pattern: the cast throws unless the current viewer
        /// data implements IMetabolicHeatMapData.
        /// </summary>
        private static IMetabolicHeatMapData Metabolic => (IMetabolicHeatMapData) Session.ViewerData;

        /// <summary>
        /// Resets the session on the model: it installs a new viewer and refills the raw-file table
        /// from the model's parameters. Nothing set on the previous viewer, such as
        /// ShowOnlySelectedMsms, carries over.
        /// </summary>
        public void Init(IWorkflowModel wmodel, bool isExpress) => Session.Init(wmodel, isExpress);
        public bool IsExpress { get => Session.IsExpress; set => Session.IsExpress = value; }
        /// <summary>
        /// Polled by the client. The run thread sets Message to the failure reason before it sets
        /// IsDone, so reading Message once IsDone is true sees the error.
        /// </summary>
        public bool IsDone { get => Session.IsDone; set => Session.IsDone = value; }
        /// <summary>
        /// Also set when the completion e-mail cannot be sent; a failure message from the run
        /// written afterwards overwrites it.
        /// </summary>
        public string Message { get => Session.Message; set => Session.Message = value; }
        /// <summary>
        /// Comes from the viewer data, not from the workflow model passed to Init or RunAnalysis,
        /// so it can differ from Wmodel.BasicParams.
        /// </summary>
        public BasicParams BasicParams => Viewer.BasicParams;
        /// <summary>
        /// Stored on the viewer, so it persists across proxies but not across Init.
        /// </summary>
        public bool ShowOnlySelectedMsms { get => Viewer.ShowOnlySelectedMsms; set => Viewer.ShowOnlySelectedMsms = value; }
        public void AbortViewerCalculations() => Session.AbortViewerCalculations();
        /// <summary>
        /// The same table object for the whole session. It is cleared and refilled whenever a job
        /// starts or ends, on StopIt and on SetShowAllActivities, so the running times of running
        /// jobs are as of the last refill.
        /// </summary>
        public DataTable2 GetProcessTable() => Session.GetProcessTable();
        /// <summary>
        /// Also one object for the whole session: Init and ClearRawFileTable empty it in place
        /// rather than replace it.
        /// </summary>
        public DataTable2 GetFileTable() => Session.GetFileTable();
        public string GetTitle() => Session.GetTitle();
        public bool HasParams => Viewer.HasParams;
        /// <summary>
        /// Paths in table row order, read from the File column on each call.
        /// </summary>
        public string[] GetFilenames() => Session.GetFilenames();
        /// <summary>
        /// Clears every Fraction cell only when hasFractions is false and the column exists;
        /// otherwise nothing changes.
        /// </summary>
        public void NoFractions(bool hasFractions) => Session.NoFractions(hasFractions);
        public void ClearRawFileTable() => Session.ClearRawFileTable();
        /// <summary>
        /// combinedFolder is the folder named combined beside the first file, e.g. a first file
        /// data/run1.raw gives data/combined. It is null when the table is empty.
        /// </summary>
        public IEnumerable<string> GetFilenames(out string combinedFolder) => Session.GetFilenames(out combinedFolder);

        /// <summary>
        /// Adds the Fraction, PTM and Reference channels columns on demand; pass short.MaxValue as
        /// frac for a row whose fraction should stay empty.
        /// </summary>
        public void AddRawFile(string path, int group, string exp, short frac, bool hasFractions, bool ptm, bool hasPtm, string commonChannel,
            bool hasCommonChannel) => Session.AddRawFile(path, group, exp, frac, hasFractions, ptm, hasPtm, commonChannel, hasCommonChannel);

        /// <summary>
        /// Each path must exist as a file or as a folder; an empty table gives true.
        /// </summary>
        public bool CheckIfFilesExist() => Session.CheckIfFilesExist();
        /// <summary>
        /// Sets the stop flag before aborting the running job, so the run thread starts no further
        /// job. Unfinished jobs show stopped. A run thread that sees the flag returns without
        /// setting IsDone or sending e-mail.
        /// </summary>
        public void StopIt() => Session.StopIt();

        /// <summary>
        /// Returns the exception message when writing the parameter file or building the jobs
        /// fails, else null once the run thread has started. jobInds picks from the full job list
        /// by position, e.g. {0, 2} runs only the first and third jobs; null runs them all.
        /// </summary>
        public string RunAnalysis(int numThreads, int[] jobInds, IWorkflowModel wmodel, string fileName, string password) =>
            Session.RunAnalysis(numThreads, jobInds, wmodel, fileName, password);

        /// <summary>
        /// Only the folder part of the selected rows' paths changes, e.g. folder new and file
        /// old/x.raw gives new/x.raw. sel holds row indices of the file table, and no file is moved
        /// on disk.
        /// </summary>
        public void ChangeFolder(int[] sel, string path, IWorkflowModel wmodel) => Session.ChangeFolder(sel, path, wmodel);
        /// <summary>
        /// Matches each Name cell against the table's file names without extension, and every row
        /// with that name is updated. Fraction is read only when hasFractions is true. Returns null
        /// on success, or a message for a missing Name column or for unmatched names.
        /// </summary>
        public string ReadFromFile(string filename, bool hasFractions) => Session.ReadFromFile(filename, hasFractions);
        /// <summary>
        /// True lists finished jobs as well; the process table is refilled at once.
        /// </summary>
        public void SetShowAllActivities(bool b) => Session.SetShowAllActivities(b);

        /// <summary>
        /// From here on, each call forwards its arguments in the same order to the viewer data that
        /// is current at the time of the call.
        /// </summary>
        public bool IsProcessed1(int runIndex, bool positive) => Viewer.IsProcessed1(runIndex, positive);
        public string GetRawFilePath(int runIndex) => Viewer.GetRawFilePath(runIndex);

        /// <summary>
        /// Arguments pass by position, so a parameter added to or moved in the viewer's signature
        /// must be added or moved here in the same place. Otherwise values of the same type land in
        /// the wrong slot without a compile error.
        /// </summary>
        public double[,] GetValuesAt(int width, int height, double zoomXMin, double zoomXMax, double zoomYMin, double zoomYMax, int blur,
            bool recalMasses, bool recalTimes, bool readCentroids, int runIndex, bool positive, int iresolution, VisibleData multiMapVisibleData,
            double zIndMin, double zIndMax, double resolution, bool dotNetCore, int diaIndex) =>
            Viewer.GetValuesAt(width, height, zoomXMin, zoomXMax, zoomYMin, zoomYMax, blur, recalMasses, recalTimes, readCentroids, runIndex,
                positive, iresolution, multiMapVisibleData, zIndMin, zIndMax, resolution, dotNetCore, diaIndex);

        public bool IsInitialized() => Viewer.IsInitialized();

        /// <summary>
        /// The same positional rule holds; here diaWindowIndex comes before dotNetCore, whereas
        /// GetValuesAt passes diaIndex after it.
        /// </summary>
        public double[,] GetChromatogramValues(int blur, bool recalTimes, bool readCentroids, double minTime, double maxTime, int bins,
            int selectedFileIndex, bool positive, VisibleData visibleData, double zIndMin, double zIndMax, double resolution, int diaWindowIndex,
            bool dotNetCore) =>
            Viewer.GetChromatogramValues(blur, recalTimes, readCentroids, minTime, maxTime, bins, selectedFileIndex, positive, visibleData,
                zIndMin, zIndMax, resolution, diaWindowIndex, dotNetCore);

        public List<Color2> GetMassTraceColors(VisibleData visibleData) => Viewer.GetMassTraceColors(visibleData);
        public List<double> GetMassTraces(VisibleData visibleData) => Viewer.GetMassTraces(visibleData);
        public void SetShowPeakMode(ShowPeakMode showPeakMode, VisibleData visibleData) => Viewer.SetShowPeakMode(showPeakMode, visibleData);
        public void SetPeakColorMode(PeakColorMode peakColorMode, VisibleData visibleData) => Viewer.SetPeakColorMode(peakColorMode, visibleData);
        public string GetRawFileName(int index) => Viewer.GetRawFileName(index);
        public int GetPeakLineWidth(VisibleData visibleData) => Viewer.GetPeakLineWidth(visibleData);
        public void SetPeakLineWidth(int newVal, VisibleData visibleData) => Viewer.SetPeakLineWidth(newVal, visibleData);

        public List<int> GetMs2InRectangle(int fileIndex, bool positive, double minMass, double maxMass, double minRt, double maxRt,
            double ms2PrecShift) => Viewer.GetMs2InRectangle(fileIndex, positive, minMass, maxMass, minRt, maxRt, ms2PrecShift);

        public void ClearMs2Selection() => Viewer.ClearMs2Selection();

        /// <summary>
        /// Differs from GetValuesAt by taking both i and selectedFileIndex, passed to the viewer in
        /// that order.
        /// </summary>
        public double[,] GetValues(int width, int height, double zoomXMin, double zoomXMax, double zoomYMin, double zoomYMax, int blur,
            bool recalMasses, bool recalTimes, bool readCentroids, int i, int selectedFileIndex, bool positive, int iresolution,
            VisibleData visibleData, double zIndMin, double zIndMax, double resolution, bool dotNetCore, int diaIndex) =>
            Viewer.GetValues(width, height, zoomXMin, zoomXMax, zoomYMin, zoomYMax, blur, recalMasses, recalTimes, readCentroids, i,
                selectedFileIndex, positive, iresolution, visibleData, zIndMin, zIndMax, resolution, dotNetCore, diaIndex);

        public int GetSelectedMs2Index() => Viewer.GetSelectedMs2Index();
        public int GetMs1Count(int selectedFileIndex, bool positive) => Viewer.GetMs1Count(selectedFileIndex, positive);
        public int GetIndexFromMs1ScanNumber(int selectedFileIndex, bool positive, int snum) => Viewer.GetIndexFromMs1ScanNumber(selectedFileIndex, positive, snum);
        /// <summary>
        /// Of the two GetMs1Rt overloads, this two-argument one returns an array; the one below
        /// returns a single value for one MS1 index.
        /// </summary>
        public double[] GetMs1Rt(int fileIndex, bool v) => Viewer.GetMs1Rt(fileIndex, v);
        /// <summary>
        /// Of the two SelectMs2 overloads, this one takes add and toggle flags with a count and
        /// returns nothing; the one taking a file index returns a bool.
        /// </summary>
        public void SelectMs2(List<int> ints, bool add, bool toggle, int ms2Count) => Viewer.SelectMs2(ints, add, toggle, ms2Count);
        public double GetMs1Rt(int selectedFileIndex, bool positive, int selectedMs1Index) => Viewer.GetMs1Rt(selectedFileIndex, positive, selectedMs1Index);

        public int[] GetScanIndices(int selectedFileIndex, bool positive, int getLength, VisibleData visibleData, double zIndMin, double zIndMax,
            bool horizontal, double zoomYMin, double zoomYMax, double resolution) =>
            Viewer.GetScanIndices(selectedFileIndex, positive, getLength, visibleData, zIndMin, zIndMax, horizontal, zoomYMin, zoomYMax, resolution);

        public int GetIndexFromRt(int selectedFileIndex, bool positive, VisibleData visibleData, double f) =>
            Viewer.GetIndexFromRt(selectedFileIndex, positive, visibleData, f);

        public int GetMs2Count(int selectedFileIndex, bool positive) => Viewer.GetMs2Count(selectedFileIndex, positive);

        public bool[] GetMs1SelectionOnGrid(int selectedFileIndex, bool positive, double zoomYMin, double d, int getLength, int selectedMs1Index) =>
            Viewer.GetMs1SelectionOnGrid(selectedFileIndex, positive, zoomYMin, d, getLength, selectedMs1Index);

        public int GetMs1IndexFromRt(int selectedFileIndex, bool positive, double f) => Viewer.GetMs1IndexFromRt(selectedFileIndex, positive, f);

        public bool[] GetMs2SelectionOnGrid(int selectedFileIndex, bool positive, double zoomYMin, double d, int getLength, int getSelectedMs2Index) =>
            Viewer.GetMs2SelectionOnGrid(selectedFileIndex, positive, zoomYMin, d, getLength, getSelectedMs2Index);

        public double[][] GetTicOnGrid(int selectedFileIndex, bool positive, double minTime, double maxTime, int bins) =>
            Viewer.GetTicOnGrid(selectedFileIndex, positive, minTime, maxTime, bins);

        public Tuple<double[], double[]> GetRtCalibrationFunction(int selectedFileIndex, bool positive) =>
            Viewer.GetRtCalibrationFunction(selectedFileIndex, positive);

        public double[][] GetMs1SpectrumOnGrid(int fileIndex, bool positive, int selectedMs1Index, bool readCentroids, double minMz, double maxMz,
            int bins, double zIndMin, double zIndMax, double resolution) =>
            Viewer.GetMs1SpectrumOnGrid(fileIndex, positive, selectedMs1Index, readCentroids, minMz, maxMz, bins, zIndMin, zIndMax, resolution);

        public double GetMs2Mz(int selectedFileIndex, bool positive, int i) => Viewer.GetMs2Mz(selectedFileIndex, positive, i);
        public double GetMs2Rt(int selectedFileIndex, bool positive, int i) => Viewer.GetMs2Rt(selectedFileIndex, positive, i);
        public int GetMs1ScanNumber(int selectedFileIndex, bool positive, int selectedMs1Index) => Viewer.GetMs1ScanNumber(selectedFileIndex, positive, selectedMs1Index);

        public Bitmap2 PaintRealTimePeaks(RealTimePeak[] realTimePeaks, int realTimeColoring, int width, int height, double zoomXMin,
            double zoomXMax, double zoomYMin, double zoomYMax, int selectedFileIndex, bool positive) =>
            Viewer.PaintRealTimePeaks(realTimePeaks, realTimeColoring, width, height, zoomXMin, zoomXMax, zoomYMin, zoomYMax, selectedFileIndex,
                positive);

        /// <summary>
        /// Returns the viewer's string result unchanged. Combined data and runs are loaded into the
        /// viewer that is current now, and are lost when Init replaces it.
        /// </summary>
        public string InitCombinedData(IList<string> fileNames) => Viewer.InitCombinedData(fileNames);
        public void AddRun(string path) => Viewer.AddRun(path);
        public Tuple<double, double, double, double, double, double, double> GetRanges(int fileIndex) => Viewer.GetRanges(fileIndex);
        public bool HasIms(int fileIndex) => Viewer.HasIms(fileIndex);
        public bool HasMultipleResolutions(int fileIndex, bool positive) => Viewer.HasMultipleResolutions(fileIndex, positive);
        public int GetMs1MaxNumIms(int fileIndex, bool positive) => Viewer.GetMs1MaxNumIms(fileIndex, positive);
        public int[] GetMs1ScanNumbers(int fileIndex, bool positive) => Viewer.GetMs1ScanNumbers(fileIndex, positive);
        public Tuple<int[], int[], double[], int[][]> GetFrameInfo(int fileIndex, bool positive) => Viewer.GetFrameInfo(fileIndex, positive);
        public double GetMs2IsolationDelta(int fileIndex, bool positive, int i) => Viewer.GetMs2IsolationDelta(fileIndex, positive, i);
        public int GetMs2ScanNumber(int selectedFileIndex, bool positive, int ind) => Viewer.GetMs2ScanNumber(selectedFileIndex, positive, ind);
        public bool SelectMs2(List<int> scanIndices, int selectedFileIndex, bool positive) => Viewer.SelectMs2(scanIndices, selectedFileIndex, positive);
        public bool HasMs2Selected() => Viewer.HasMs2Selected();
        public void SelectFirstMs2Scan() => Viewer.SelectFirstMs2Scan();
        public void SelectLastMs2Scan(int selectedFileIndex, bool positive) => Viewer.SelectLastMs2Scan(selectedFileIndex, positive);
        public void SelectNextMs2Scan(int selectedFileIndex, bool positive) => Viewer.SelectNextMs2Scan(selectedFileIndex, positive);
        public void SelectPreviousMs2Scan() => Viewer.SelectPreviousMs2Scan();
        public int GetIndexFromMs2ScanNumber(int selectedFileIndex, bool positive, int snum) => Viewer.GetIndexFromMs2ScanNumber(selectedFileIndex, positive, snum);
        /// <summary>
        /// SpectrumInfo and PeptideHit are marked Serializable, so across a remoting boundary the
        /// caller gets a copy; changing it does not change the viewer's data.
        /// </summary>
        public SpectrumInfo ProvideMs2Data(int selectedFileIndex, bool positive, int ind) => Viewer.ProvideMs2Data(selectedFileIndex, positive, ind);
        public void ClearTables() => Viewer.ClearTables();
        public void LoadCombinedFolder(string combinedFolder) => Viewer.LoadCombinedFolder(combinedFolder);
        public void SetMassTraces(VisibleData msRt, IList<double> mzTraces) => Viewer.SetMassTraces(msRt, mzTraces);

        /// <summary>
        /// Each metabolic table is read as a count, then one row at a time by a long index; every
        /// call goes through the IMetabolicHeatMapData cast.
        /// </summary>
        public object[] GetMetabolicPeaksTableRow(long row) => Metabolic.GetPeaksTableRow(row);
        public long GetMetabolicPeaksTableCount() => Metabolic.GetPeaksTableCount();
        public object[] GetMetabolicIsotopePatternTableRow(long row) => Metabolic.GetIsotopePatternTableRow(row);
        public long GetMetabolicIsotopePatternTableCount() => Metabolic.GetIsotopePatternTableCount();
        public object[] GetMetabolicIdentifiedFeaturesTableRow(long row) => Metabolic.GetIdentifiedFeaturesTableRow(row);
        public long GetMetabolicIdentifiedFeaturesTableCount() => Metabolic.GetIdentifiedFeaturesTableCount();
        public object[] GetMetabolicMsScansTableRow(long row) => Metabolic.GetMsScansTableRow(row);
        public long GetMetabolicMsScansTableCount() => Metabolic.GetMsScansTableCount();
        public object[] GetMetabolicMatchedFeaturesTableRow(long row) => Metabolic.GetMatchedFeaturesTableRow(row);
        public long GetMetabolicMatchedFeaturesTableCount() => Metabolic.GetMatchedFeaturesTableCount();
        public object[] GetMetabolicMsmsScansTableRow(long row) => Metabolic.GetMsmsScansTableRow(row);
        public long GetMetabolicMsmsScansTableCount() => Metabolic.GetMsmsScansTableCount();

        /// <summary>
        /// The shotgun tables follow the same count-and-row pattern through the ViewerData cast.
        /// </summary>
        public object[] GetShotgunProteinGroupTableRow(long row) => Shotgun.GetProteinGroupTableRow(row);
        public long GetShotgunProteinGroupTableCount() => Shotgun.GetProteinGroupTableCount();
        public object[] GetShotgunAllPeptideTableRow(long row) => Shotgun.GetAllPeptideTableRow(row);
        public long GetShotgunAllPeptideTableCount() => Shotgun.GetAllPeptideTableCount();
        public object[] GetShotgunAllPeptideTimsTableRow(long row) => Shotgun.GetAllPeptideTimsTableRow(row);
        public long GetShotgunAllPeptideTimsTableCount() => Shotgun.GetAllPeptideTimsTableCount();
        public object[] GetShotgunEvidenceTableRow(long row) => Shotgun.GetEvidenceTableRow(row);
        public long GetShotgunEvidenceTableCount() => Shotgun.GetEvidenceTableCount();
        public object[] GetShotgunMatchedFeaturesTableRow(long row) => Shotgun.GetMatchedFeaturesTableRow(row);
        public long GetShotgunMatchedFeaturesTableCount() => Shotgun.GetMatchedFeaturesTableCount();
        public object[] GetShotgunModifiedPeptideTableRow(long row) => Shotgun.GetModifiedPeptideTableRow(row);
        public long GetShotgunModifiedPeptideTableCount() => Shotgun.GetModifiedPeptideTableCount();
        public object[] GetShotgunMs3ScansTableRow(long row) => Shotgun.GetMs3ScansTableRow(row);
        public long GetShotgunMs3ScansTableCount() => Shotgun.GetMs3ScansTableCount();
        public object[] GetShotgunMsmsScansTableRow(long row) => Shotgun.GetMsmsScansTableRow(row);
        public long GetShotgunMsmsScansTableCount() => Shotgun.GetMsmsScansTableCount();
        public object[] GetShotgunPasefMsmsScansTableRow(long row) => Shotgun.GetPasefMsmsScansTableRow(row);
        public long GetShotgunPasefMsmsScansTableCount() => Shotgun.GetPasefMsmsScansTableCount();
        public object[] GetShotgunAccumulatedPasefMsmsScansTableRow(long row) => Shotgun.GetAccumulatedPasefMsmsScansTableRow(row);
        public long GetShotgunAccumulatedPasefMsmsScansTableCount() => Shotgun.GetAccumulatedPasefMsmsScansTableCount();
        public object[] GetShotgunPeptideTableRow(long row) => Shotgun.GetPeptideTableRow(row);
        public long GetShotgunPeptideTableCount() => Shotgun.GetPeptideTableCount();
        public object[] GetShotgunParametersTableRow(long row) => Shotgun.GetParametersTableRow(row);
        public long GetShotgunParametersTableCount() => Shotgun.GetParametersTableCount();
        /// <summary>
        /// Site tables need a modification: the row call takes its name and index imod, while the
        /// count call takes only imod.
        /// </summary>
        public object[] GetShotgunSiteTableRow(long row, string modName, int imod) => Shotgun.GetSiteTableRow(row, modName, imod);
        public long GetShotgunSiteTableCount(int imod) => Shotgun.GetSiteTableCount(imod);
        public object[] GetShotgunSummaryTableRow(long row) => Shotgun.GetSummaryTableRow(row);
        public long GetShotgunSummaryTableCount() => Shotgun.GetSummaryTableCount();
        public object[] GetShotgunMsmsTableRow(long row) => Shotgun.GetMsmsTableRow(row);
        public long GetShotgunMsmsTableCount() => Shotgun.GetMsmsTableCount();
        public object[] GetShotgunMsScansTableRow(long row) => Shotgun.GetMsScansTableRow(row);
        public long GetShotgunMsScansTableCount() => Shotgun.GetMsScansTableCount();
        public object[] GetShotgunMzRangeTableRow(long row) => Shotgun.GetMzRangeTableRow(row);
        public long GetShotgunMzRangeTableCount() => Shotgun.GetMzRangeTableCount();
        /// <summary>
        /// These return whole objects by ID rather than table rows.
        /// </summary>
        public AbstractEvidence GetShotgunEvidenceAt(int evidenceId) => Shotgun.GetEvidenceAt(evidenceId);

        public IList<double> ShotgunCalcMzTracesForEvidence(int evidenceId, int selectedFileIndex, bool positive) =>
            Shotgun.CalcShotgunMzTracesForEvidence(evidenceId, selectedFileIndex, positive);

        public ProteinGroup GetShotgunProteinGroupAt(int proteinGroupId) => Shotgun.GetProteinGroupAt(proteinGroupId);
        public string GetShotgunPeptideSequenceAt(int pepId) => Shotgun.GetPeptideSequenceAt(pepId);
        public bool ShotgunPeptideIsUniqueGroup(int pepId) => Shotgun.PeptideIsUniqueGroup(pepId);
        public bool ShotgunPeptideIsUniqueProtein(int pepId) => Shotgun.PeptideIsUniqueProtein(pepId);
        public Site ShotgunGetSiteAt(int sid, int i) => Shotgun.GetSiteAt(sid, i);
        /// <summary>
        /// Read through the ViewerData cast, unlike the BasicParams property, which reads the same
        /// viewer without a cast.
        /// </summary>
        public BasicParams GetShotgunMqParams() => Shotgun.GetMqParams();
        public FeatureType[] ShotgunGetAllFeatureTypes() => Shotgun.GetAllFeatureTypes();
    }
}
