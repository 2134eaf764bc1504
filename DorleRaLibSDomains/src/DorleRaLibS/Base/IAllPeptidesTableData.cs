/*
 * Declares the data contracts that the viewer's tables, plots and sessions read from. Most table
 * interfaces are a pair: a count, and a row getter by long index that returns each row as an
 * untyped object array, so column types and order rest with the implementation. ITableControlData
 * gathers every table interface with the sequence and protein lookups into one provider.
 * IServerSessionProxy covers a whole session: raw-file setup and analysis runs, raw-data maps,
 * chromatograms and MS/MS selection, plus metabolic and Shotgun-prefixed copies of the table
 * getters. Several members repeat with the same parameter types across interfaces
 * (GetChromatogramValues, IsInitialized, GetRtCalibrationFunction, GetMassTraceColors,
 * GetTicOnGrid, SetMassTraces, GetMs1IndexFromRt), so one public method on a class can satisfy all
 * of them.
 */
using DorleRaLibS.Data;
using DorleRaLibS.Graph;

namespace DorleRaLibS.Base
{
  public interface IAllPeptidesTableData
  {
    long GetAllPeptideTableCount();
    /// <summary>
    /// Row indices are long in every table contract here, matching the long counts, so the index
    /// type itself does not cap a table at the int range.
    /// </summary>
    object[] GetAllPeptideTableRow(long row);
  }

  /// <summary>
  /// The same count-and-row pair as the all-peptides table, kept as a separate contract so a
  /// provider can implement one table without the other.
  /// </summary>
  public interface IAllPeptidesTimsTableData
  {
    long GetAllPeptideTimsTableCount();
    object[] GetAllPeptideTimsTableRow(long row);
  }

  /// <summary>
  /// Unlike the plain table contracts, this one also hands out single evidence objects and computes
  /// and accepts m/z trace lists.
  /// </summary>
  public interface IEvidenceTableData
  {
    long GetEvidenceTableCount();
    object[] GetEvidenceTableRow(long row);
    /// <summary>
    /// Takes an int evidence id, not the long row index that GetEvidenceTableRow uses.
    /// </summary>
    MsLib.Data.Evidence.AbstractEvidence GetEvidenceAt(int evidenceId);
    /// <summary>
    /// Works on one raw file, chosen by selectedFileIndex, and one polarity; it returns a list of
    /// the same type that SetMassTraces accepts as mzTraces.
    /// </summary>
    System.Collections.Generic.IList<double> CalcShotgunMzTracesForEvidence(int evidenceId, int selectedFileIndex, bool positive);
    /// <summary>
    /// Sets the traces for the view named by the VisibleData value; IServerSessionProxy declares
    /// the same signature, so one method can serve both interfaces.
    /// </summary>
    void SetMassTraces(VisibleData msRt, System.Collections.Generic.IList<double> mzTraces);
  }

  public interface ICrosslinkMsmsTableData
  {
    long GetCrosslinkMsmsTableCount();
    object[] GetCrosslinkMsmsTableRow(long row);
  }

  public interface IMsmsTableData
  {
    long GetMsmsTableCount();
    object[] GetMsmsTableRow(long row);
  }

  public interface IMzRangeTableData
  {
    long GetMzRangeTableCount();
    object[] GetMzRangeTableRow(long row);
  }

  public interface IModificationSpecificPeptideTableData
  {
    long GetModifiedPeptideTableCount();
    object[] GetModifiedPeptideTableRow(long row);
  }

  public interface IMs3ScansTableData
  {
    long GetMs3ScansTableCount();
    object[] GetMs3ScansTableRow(long row);
  }

  public interface IMsmsScansTableData
  {
    long GetMsmsScansTableCount();
    object[] GetMsmsScansTableRow(long row);
  }
  
  public interface IMsScansTableData
  {
    long GetMsScansTableCount();
    object[] GetMsScansTableRow(long row);
  }

  public interface IPeptideTableDataProvider
  {
    /// <summary>
    /// Peptide table
    /// </summary>
    long GetPeptideTableCount();

    object[] GetPeptideTableRow(long row);
  }

  public interface IProteinGroupTableDataProvider
  {
    long GetProteinGroupTableCount();
    object[] GetProteinGroupTableRow(long row);
  }

  /// <summary>
  /// Adds to ICombinedDataProvider int-id lookups of protein groups, sites and peptide sequences,
  /// plus two uniqueness tests per peptide id.
  /// </summary>
  public interface ISequenceDisplayModelData : MsLib.Data.Protein.ICombinedDataProvider
  {
    MsLib.Data.Protein.ProteinGroup GetProteinGroupAt(int proteinGroupId);
    /// <summary>
    /// Takes two int arguments, sid and i; ShotgunGetSiteAt on IServerSessionProxy has the same
    /// shape and return type.
    /// </summary>
    MsLib.Data.Sites.Site GetSiteAt(int sid, int i);
    string GetPeptideSequenceAt(int pepId);
    bool PeptideIsUniqueGroup(int pepId);
    bool PeptideIsUniqueProtein(int pepId);
  }

  /// <summary>
  /// The site table is split per modification: the count needs the modification index imod, and the
  /// row getter takes both the modification name and imod along with the row.
  /// </summary>
  public interface ISiteTableData
  {
    long GetSiteTableCount(int imod);
    object[] GetSiteTableRow(long rowModel, string modName, int imod);
  }

  public interface IParameterTableData
  {
    long GetParametersTableCount();
    object[] GetParametersTableRow(long row);
  }

  public interface ISummaryTableData
  {
    long GetSummaryTableCount();
    object[] GetSummaryTableRow(long row);
  }

  public interface IFragmentTableData
  {
    /// <summary>
    /// Fragment details table
    /// </summary>
    long GetFragmentTableCount();
    object[] GetFragmentTableRow(long row);
  }

  public interface IIsotopicClusterTableData
  {
    /// <summary>
    /// Isotope cluster table
    /// </summary>
    long GetIsotopicClusterTableCount();

    object[] GetIsotopicClusterTableRow(long row);
  }

  /// <summary>
  /// One provider for every table contract above plus the sequence lookups; ICombinedDataProvider
  /// also comes in through ISequenceDisplayModelData, so naming it again adds no members.
  /// </summary>
  public interface ITableControlData : IProteinGroupTableDataProvider, IPeptideTableDataProvider, IModificationSpecificPeptideTableData, IEvidenceTableData,
    IMsmsTableData, ICrosslinkMsmsTableData, IFragmentTableData, IAllPeptidesTimsTableData, IAllPeptidesTableData, IMsScansTableData, IMsmsScansTableData, IMs3ScansTableData, ISiteTableData, IParameterTableData, ISummaryTableData,
    IMzRangeTableData, ISequenceDisplayModelData, MsLib.Data.Protein.ICombinedDataProvider, IIsotopicClusterTableData 
  {
    /// <summary>
    /// IServerSessionProxy exposes the same type through its BasicParams property and
    /// GetShotgunMqParams.
    /// </summary>
    BasicParams GetMqParams();
    /// <summary>
    /// return relevant feature types from uniprot, used for feature site detection
    /// </summary>
    BaseLibS.Parse.Uniprot.FeatureType[] GetAllFeatureTypes();
    /// <summary>
    /// Takes a file index, a polarity flag and a double time value f, and returns an MS1 index;
    /// IServerSessionProxy declares the identical signature.
    /// </summary>
    int GetMs1IndexFromRt(int selectedFileIndex, bool positive, double f);
  }

  /// <summary>
  /// GetChromatogramValues, IsInitialized, GetRtCalibrationFunction and GetMassTraceColors here
  /// match IServerSessionProxy's signatures, so a class implementing that interface can satisfy
  /// these with the same methods.
  /// </summary>
  public interface IRtAlignmentViewerData
  {
    bool IsInitialized();
    /// <summary>
    /// Returns a pair of double arrays for file index i and one polarity.
    /// </summary>
    System.Tuple<double[], double[]> GetRtCalibrationFunction(int i, bool positive);
    /// <summary>
    /// Parameter types match IServerSessionProxy.GetChromatogramValues and IChromatogramData's;
    /// only the mobility bounds are named imsIndMin and imsIndMax here rather than zIndMin and
    /// zIndMax.
    /// </summary>
    double[,] GetChromatogramValues(int blur, bool recalTimes, bool readCentroids, double minTime, double maxTime, int bins, 
      int selectedFileIndex, bool positive, VisibleData visibleData,
      double imsIndMin, double imsIndMax, double resolution, int diaWindowIndex, bool dotNetCore);
    System.Collections.Generic.List<BaseLibS.Graph.Color2> GetMassTraceColors(VisibleData chromatogramSettingsVisibleData);
  }

  /// <summary>
  /// The full session surface: run setup and analysis, raw-data maps, MS/MS selection, and table
  /// getters mirrored for metabolic and shotgun data.
  /// </summary>
  public interface IServerSessionProxy
  {
    /// <summary>
    /// The express flag passed here is also exposed as the settable IsExpress property, so it can
    /// be read back or changed after Init.
    /// </summary>
    void Init(IWorkflowModel wmodel, bool isExpress);
    bool IsExpress { get; set; }
    bool IsDone { get; set; }
    string Message { get; set; }
    BasicParams BasicParams { get; }
    bool ShowOnlySelectedMsms { get; set; }
    
    void AbortViewerCalculations();
    // ReSharper disable once InconsistentNaming
    BaseLibS.Table.DataTable2 GetProcessTable();
    // ReSharper disable once InconsistentNaming
    BaseLibS.Table.DataTable2 GetFileTable();
    // ReSharper disable once InconsistentNaming
    string GetTitle();
    bool HasParams { get; }
    // ReSharper disable once InconsistentNaming
    string [] GetFilenames();
    // ReSharper disable once InconsistentNaming
    void NoFractions(bool hasFractions);
    // ReSharper disable once InconsistentNaming
    void ClearRawFileTable();
    /// <summary>
    /// Overload of GetFilenames that yields an enumerable instead of an array and also reports the
    /// combined folder through an out parameter.
    /// </summary>
    System.Collections.Generic.IEnumerable<string> GetFilenames(out string combinedFolder);
    // ReSharper disable once InconsistentNaming
    void AddRawFile(string path, int group, string exp, short frac, bool hasFractions, bool ptm, bool hasPtm, string commonChannel, bool hasCommonChannel);

    bool CheckIfFilesExist();
    // ReSharper disable once InconsistentNaming
    void StopIt();
    // ReSharper disable once InconsistentNaming
    string RunAnalysis(int numThreads, int[] jobInds, IWorkflowModel wmodel, string fileName, string password);
    // ReSharper disable once InconsistentNaming
    void ChangeFolder(int[] sel, string path, IWorkflowModel wmodel);
    // ReSharper disable once InconsistentNaming
    string ReadFromFile(string filename, bool hasFractions);
    /// <summary>
    /// A run is identified by an int index together with the positive flag, the same pairing the
    /// map, chromatogram and scan methods below use.
    /// </summary>
    bool IsProcessed1(int runIndex, bool positive);
    string GetRawFilePath(int runIndex);
    /// <summary>
    /// Unlike GetValues below, the run is named by a single runIndex and there is no separate i
    /// argument.
    /// </summary>
    double[,] GetValuesAt(int width, int height, double zoomXMin, double zoomXMax, double zoomYMin, double zoomYMax, int blur, bool recalMasses,
      bool recalTimes, bool readCentroids, int runIndex, bool positive, int iresolution, VisibleData multiMapVisibleData, 
      double zIndMin, double zIndMax, double resolution, bool dotNetCore, int diaIndex);
    bool IsInitialized();
    /// <summary>
    /// Same parameter types as IRtAlignmentViewerData.GetChromatogramValues and
    /// IChromatogramData.GetChromatogramValues.
    /// </summary>
    double[,] GetChromatogramValues(int blur, bool recalTimes, bool readCentroids, double minTime, double maxTime, int bins, 
      int selectedFileIndex, bool positive, VisibleData visibleData, 
      double zIndMin, double zIndMax, double resolution, int diaWindowIndex, bool dotNetCore);
    System.Collections.Generic.List<BaseLibS.Graph.Color2> GetMassTraceColors(VisibleData visibleData);
    /// <summary>
    /// Masstraces for singe mz in 2d spectrum
    /// </summary>
    System.Collections.Generic.List<double> GetMassTraces(VisibleData visibleData);
    /// <summary>
    /// Peak display settings are kept per VisibleData view: this setter, SetPeakColorMode and the
    /// line-width getter and setter each take the view they apply to.
    /// </summary>
    void SetShowPeakMode(ShowPeakMode showPeakMode, VisibleData visibleData);
    void SetPeakColorMode(PeakColorMode peakColorMode, VisibleData visibleData);
    string GetRawFileName(int index);
    int GetPeakLineWidth(VisibleData visibleData);
    void SetPeakLineWidth(int newVal, VisibleData visibleData);
    /// <summary>
    /// The rectangle is given as minMass to maxMass and minRt to maxRt for one file and polarity;
    /// ms2PrecShift is passed alongside those bounds.
    /// </summary>
    System.Collections.Generic.List<int> GetMs2InRectangle(int fileIndex, bool positive, double minMass, double maxMass, double minRt, double maxRt, double ms2PrecShift);

    /// <summary>
    /// This method, the SelectMs2 overloads, the Select...Ms2Scan steps, HasMs2Selected and
    /// GetSelectedMs2Index act on selection state held by the implementation, since several of them
    /// take no arguments at all.
    /// </summary>
    void ClearMs2Selection();
    double[,] GetValues(int width, int height, double zoomXMin, double zoomXMax, double zoomYMin, double zoomYMax, int blur, bool recalMasses, bool recalTimes, bool readCentroids,
      int i, int selectedFileIndex, bool positive, 
      int iresolution, VisibleData visibleData,
     double zIndMin, double zIndMax, double resolution, bool dotNetCore, int diaIndex);

    int GetSelectedMs2Index();
    int GetMs1Count(int selectedFileIndex, bool positive);

    /// <summary>
    /// Turns a scan number snum into an index; GetMs1ScanNumber and GetMs2ScanNumber take an index
    /// and return a scan number.
    /// </summary>
    int GetIndexFromMs1ScanNumber(int selectedFileIndex, bool positive, int snum);
    // ReSharper disable once InconsistentNaming
    double[] GetMs1Rt(int fileIndex, bool v);
    /// <summary>
    /// This overload takes a list of indices with add and toggle flags and an MS/MS count; the
    /// other SelectMs2 overload takes a file and polarity and returns a bool.
    /// </summary>
    void SelectMs2(System.Collections.Generic.List<int> ints, bool add, bool toggle, int ms2Count);
    /// <summary>
    /// Overload of GetMs1Rt: given an MS1 index it returns a single double, while the two-argument
    /// form returns an array.
    /// </summary>
    double GetMs1Rt(int selectedFileIndex, bool positive, int selectedMs1Index);
    int[] GetScanIndices(int selectedFileIndex, bool positive, int getLength, VisibleData visibleData, double zIndMin, double zIndMax, bool horizontal, double zoomYMin, double zoomYMax, double resolution);
    int GetIndexFromRt(int selectedFileIndex, bool positive, VisibleData visibleData, double f);
    int GetMs2Count(int selectedFileIndex, bool positive);
    bool[] GetMs1SelectionOnGrid(int selectedFileIndex, bool positive, double zoomYMin, double d, int getLength, int selectedMs1Index);
    int GetMs1IndexFromRt(int selectedFileIndex, bool positive, double f);
    bool[] GetMs2SelectionOnGrid(int selectedFileIndex, bool positive, double zoomYMin, double d, int getLength, int getSelectedMs2Index);
    double[][] GetTicOnGrid(int selectedFileIndex, bool positive, double minTime, double maxTime, int bins);
    System.Tuple<double[], double[]> GetRtCalibrationFunction(int selectedFileIndex, bool positive);

    double[][] GetMs1SpectrumOnGrid(int fileIndex, bool positive, int selectedMs1Index, bool readCentroids, double minMz, double maxMz, int bins, 
      double zIndMin, double zIndMax, double resolution);
    double GetMs2Mz(int selectedFileIndex, bool positive, int i);
    double GetMs2Rt(int selectedFileIndex, bool positive, int i);
    int GetMs1ScanNumber(int selectedFileIndex, bool positive, int selectedMs1Index);

    /// <summary>
    /// Renders the given real-time peaks into a Bitmap2 of width by height for the zoom window of
    /// one file and polarity.
    /// </summary>
    BaseLibS.Graph.Bitmap2 PaintRealTimePeaks(Realtime.RealTimePeak[] realTimePeaks, int realTimeColoring, int width, int height, double zoomXMin, double zoomXMax, double zoomYMin, 
      double zoomYMax, int selectedFileIndex, bool positive);
    // ReSharper disable once InconsistentNaming
    string InitCombinedData(System.Collections.Generic.IList<string> fileNames);
    void AddRun(string path);
    /// <summary>
    /// Returns seven doubles packed in one tuple; their meaning and order are fixed by the
    /// implementation.
    /// </summary>
    System.Tuple<double, double, double, double, double, double, double> GetRanges(int fileIndex);
    bool HasIms(int fileIndex);
    bool HasMultipleResolutions(int fileIndex, bool positive);
    int GetMs1MaxNumIms(int fileIndex, bool positive);
    int[] GetMs1ScanNumbers(int fileIndex, bool positive);
    System.Tuple<int[], int[], double[], int[][]> GetFrameInfo(int fileIndex, bool positive);
    double GetMs2IsolationDelta(int fileIndex, bool positive, int i);
    int GetMs2ScanNumber(int selectedFileIndex, bool positive, int ind);
    bool SelectMs2(System.Collections.Generic.List<int> scanIndices, int selectedFileIndex, bool positive);
    bool HasMs2Selected();
    /// <summary>
    /// SelectFirstMs2Scan and SelectPreviousMs2Scan take no file or polarity, unlike
    /// SelectLastMs2Scan and SelectNextMs2Scan, which need both.
    /// </summary>
    void SelectFirstMs2Scan();
    void SelectLastMs2Scan(int selectedFileIndex, bool positive);
    void SelectNextMs2Scan(int selectedFileIndex, bool positive);
    void SelectPreviousMs2Scan();
    int GetIndexFromMs2ScanNumber(int selectedFileIndex, bool positive, int snum);
    /// <summary>
    /// Same signature as IMs2SpectrumData.ProvideMs2Data, and GetMs2Count matches that interface
    /// too, so a session class can also serve as that spectrum source.
    /// </summary>
    SpectrumInfo ProvideMs2Data(int selectedFileIndex, bool positive, int ind);
    void ClearTables();
    //for metabolic
    // ReSharper disable once InconsistentNaming
    object[] GetMetabolicPeaksTableRow(long row);
    // ReSharper disable once InconsistentNaming
    long GetMetabolicPeaksTableCount();
    // ReSharper disable once InconsistentNaming
    object[] GetMetabolicIsotopePatternTableRow(long row);
    // ReSharper disable once InconsistentNaming
    long GetMetabolicIsotopePatternTableCount();
    // ReSharper disable once InconsistentNaming
    object[] GetMetabolicIdentifiedFeaturesTableRow(long row);
    // ReSharper disable once InconsistentNaming
    long GetMetabolicIdentifiedFeaturesTableCount();
    // ReSharper disable once InconsistentNaming
    object[] GetMetabolicMsScansTableRow(long row);
    // ReSharper disable once InconsistentNaming
    long GetMetabolicMsScansTableCount();
    // ReSharper disable once InconsistentNaming
    object[] GetMetabolicMatchedFeaturesTableRow(long row);
    // ReSharper disable once InconsistentNaming
    long GetMetabolicMatchedFeaturesTableCount();
    // ReSharper disable once InconsistentNaming
    object[] GetMetabolicMsmsScansTableRow(long row);
    // ReSharper disable once InconsistentNaming
    long GetMetabolicMsmsScansTableCount();

    //for shotgun
    // ReSharper disable once InconsistentNaming
    object[] GetShotgunProteinGroupTableRow(long row);
    // ReSharper disable once InconsistentNaming
    long GetShotgunProteinGroupTableCount();
    // ReSharper disable once InconsistentNaming
    object[] GetShotgunAllPeptideTableRow(long row);
    // ReSharper disable once InconsistentNaming
    long GetShotgunAllPeptideTableCount();
    // ReSharper disable once InconsistentNaming
    object[] GetShotgunAllPeptideTimsTableRow(long row);
    // ReSharper disable once InconsistentNaming
    long GetShotgunAllPeptideTimsTableCount();
    // ReSharper disable once InconsistentNaming
    object[] GetShotgunEvidenceTableRow(long row);
    // ReSharper disable once InconsistentNaming
    long GetShotgunEvidenceTableCount();
    // ReSharper disable once InconsistentNaming
    object[] GetShotgunMatchedFeaturesTableRow(long row);
    // ReSharper disable once InconsistentNaming
    long GetShotgunMatchedFeaturesTableCount();
    // ReSharper disable once InconsistentNaming
    object[] GetShotgunModifiedPeptideTableRow(long row);
    // ReSharper disable once InconsistentNaming
    long GetShotgunModifiedPeptideTableCount();
    // ReSharper disable once InconsistentNaming
    object[] GetShotgunMs3ScansTableRow(long row);
    // ReSharper disable once InconsistentNaming
    long GetShotgunMs3ScansTableCount();
    // ReSharper disable once InconsistentNaming
    object[] GetShotgunMsmsScansTableRow(long row);
    // ReSharper disable once InconsistentNaming
    long GetShotgunMsmsScansTableCount();
    // ReSharper disable once InconsistentNaming
    object[] GetShotgunPasefMsmsScansTableRow(long row);
    // ReSharper disable once InconsistentNaming
    long GetShotgunPasefMsmsScansTableCount();
    // ReSharper disable once InconsistentNaming
    object[] GetShotgunAccumulatedPasefMsmsScansTableRow(long row);
    // ReSharper disable once InconsistentNaming
    long GetShotgunAccumulatedPasefMsmsScansTableCount();
    // ReSharper disable once InconsistentNaming
    object[] GetShotgunPeptideTableRow(long row);
    // ReSharper disable once InconsistentNaming
    long GetShotgunPeptideTableCount();
    // ReSharper disable once InconsistentNaming
    object[] GetShotgunParametersTableRow(long row);
    // ReSharper disable once InconsistentNaming
    long GetShotgunParametersTableCount();
    // ReSharper disable once InconsistentNaming
    object[] GetShotgunSiteTableRow(long row, string modName, int imod);
    // ReSharper disable once InconsistentNaming
    long GetShotgunSiteTableCount(int imod);
    // ReSharper disable once InconsistentNaming
    object[] GetShotgunSummaryTableRow(long row);
    // ReSharper disable once InconsistentNaming
    long GetShotgunSummaryTableCount();
    // ReSharper disable once InconsistentNaming
    object[] GetShotgunMsmsTableRow(long row);
    // ReSharper disable once InconsistentNaming
    long GetShotgunMsmsTableCount();
    // ReSharper disable once InconsistentNaming
    object[] GetShotgunMsScansTableRow(long row);
    // ReSharper disable once InconsistentNaming
    long GetShotgunMsScansTableCount();
    // ReSharper disable once InconsistentNaming
    object[] GetShotgunMzRangeTableRow(long row); 
    // ReSharper disable once InconsistentNaming
    long GetShotgunMzRangeTableCount();
    // ReSharper disable once InconsistentNaming
    MsLib.Data.Evidence.AbstractEvidence GetShotgunEvidenceAt(int evidenceId);
    // ReSharper disable once InconsistentNaming
    System.Collections.Generic.IList<double> ShotgunCalcMzTracesForEvidence(int evidenceId, int selectedFileIndex, bool positive);
    /// <summary>
    /// Same signature as IEvidenceTableData.SetMassTraces, so a class implementing both interfaces
    /// satisfies both with one method.
    /// </summary>
    void SetMassTraces(VisibleData msRt, System.Collections.Generic.IList<double> mzTraces);
    MsLib.Data.Protein.ProteinGroup GetShotgunProteinGroupAt(int proteinGroupId);
    // ReSharper disable once InconsistentNaming
    string GetShotgunPeptideSequenceAt(int pepId);
    // ReSharper disable once InconsistentNaming
    bool ShotgunPeptideIsUniqueGroup(int pepId);
    // ReSharper disable once InconsistentNaming
    bool ShotgunPeptideIsUniqueProtein(int pepId);
    // ReSharper disable once InconsistentNaming
    MsLib.Data.Sites.Site ShotgunGetSiteAt(int sid, int i);
    void LoadCombinedFolder(string combinedFolder);
    /// <summary>
    /// Shotgun counterpart of ITableControlData.GetMqParams, with the same return type;
    /// ShotgunGetAllFeatureTypes below mirrors GetAllFeatureTypes likewise.
    /// </summary>
    BasicParams GetShotgunMqParams();
    BaseLibS.Parse.Uniprot.FeatureType[] ShotgunGetAllFeatureTypes();

    void SetShowAllActivities(bool b);
  }

  /// <summary>
  /// Metabolic tables as count-and-row pairs; all six also appear on IServerSessionProxy with a
  /// GetMetabolic prefix.
  /// </summary>
  public interface IMetabolicHeatMapData
  {
    //for metabolic
    object[] GetPeaksTableRow(long row);
    long GetPeaksTableCount();
    object[] GetIsotopePatternTableRow(long row);
    long GetIsotopePatternTableCount();
    object[] GetIdentifiedFeaturesTableRow(long row);
    long GetIdentifiedFeaturesTableCount();
    object[] GetMsScansTableRow(long row);
    long GetMsScansTableCount();
    object[] GetMatchedFeaturesTableRow(long row);
    long GetMatchedFeaturesTableCount();
    object[] GetMsmsScansTableRow(long row);
    long GetMsmsScansTableCount();
  }

  /// <summary>
  /// The heat-map data of shotgun (peptide) runs.
  /// </summary>
  public interface IShotgunHeatMapData : IHeatMapData
  {
  }

  /// <summary>
  /// What the chromatogram viewer reads: mass-trace chromatograms or the total ion current.
  /// </summary>
  public interface IChromatogramData
  {
    bool IsInitialized();
    /// <summary>
    /// The type has the same parameter types as the session's and the alignment viewer's
    /// GetChromatogramValues.
    /// </summary>
    double[,] GetChromatogramValues(int blur, bool recalTimes, bool readCentroids, double minTime, double maxTime, int bins,
      int selectedFileIndex, bool positive, VisibleData visibleData, double imsIndMin, double imsIndMax, double resolution,
      int diaWindowIndex, bool dotNetCore);
    /// <summary>
    /// Takes the time window minTime to maxTime split into bins and returns a jagged array;
    /// IServerSessionProxy declares the same signature.
    /// </summary>
    double[][] GetTicOnGrid(int selectedFileIndex, bool positive, double minTime, double maxTime, int bins);
  }
}
