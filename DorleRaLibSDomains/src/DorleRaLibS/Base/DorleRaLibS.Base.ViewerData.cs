/*
 * Serves the data behind a mass-spectrometry viewer. It keeps a list of raw files, each with
 * layers the user can switch between, and a CombinedData loaded from a "combined" folder next to
 * the raw files. Heat-map, chromatogram and MS2 requests turn a file index into the selected Run,
 * lock its raw file layer and run a GridValues or MassTraceValues job, first aborting the earlier
 * job held under the same key. Parameters read from the combined folder supply per-file settings,
 * and table, peptide, protein and evidence lookups are passed on to CombinedData. AddRun must come
 * before any file-indexed call, and InitCombinedData or LoadCombinedFolder before the
 * CombinedData-backed members.
 */
namespace DorleRaLibS.Base
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Linq;
    using System.Text.RegularExpressions;
    
    using WorkDispatcher        = QueueingSystem.WorkDispatcher;
    using ModifiedPeptide       = MsLib.Data.ModPep.ModificationSpecificPeptide;
    using AbstractEvidence      = MsLib.Data.Evidence.AbstractEvidence;
    using MultipletEvidence     = MsLib.Data.Evidence.MultipletEvidence;
    using IsotopeEvidence       = MsLib.Data.Evidence.IsotopeEvidence;
    using PeakMsmsEvidence      = MsLib.Data.Evidence.PeakMsmsEvidence;
    using IdentifiedPeptide     = MsLib.Data.Peptide.IdentifiedPeptide;
    using ProteinGroup          = MsLib.Data.Protein.ProteinGroup;
    using Site                  = MsLib.Data.Sites.Site;
    using FeatureType           = BaseLibS.Parse.Uniprot.FeatureType;
    using MsmsHit               = MsLib.Data.Psm.MsmsHit;
    using IProteinQuantData     = MsLib.Search.IProteinQuantData;
    using MsmsMassAnalyzer      = MsLib.Analyzer.MsmsMassAnalyzer;
    using FragmentationType     = MsLib.Fragment.FragmentationType;

    using GraphBase             = DorleRaLibS.Graph;
    using VisibleData           = DorleRaLibS.Data.VisibleData;
    using Peptides              = DorleRaLibS.Domains.Peptides;
    using DorleRaParams        = DorleRaLibS.Domains.Peptides.Basic.DorleRaParams;
    using GroupParams           = DorleRaLibS.Domains.Peptides.Basic.GroupParams;
    using CombinedData          = DorleRaLibS.Domains.Peptides.Data.CombinedData;
    using PeakListLayerData     = DorleRaLibS.Domains.Peptides.Data.PlistData.PeakListLayerData;
    using ReQuantification      = DorleRaLibS.Domains.Peptides.Features.ReQuantification;
    using Multiplet             = DorleRaLibS.Data.Multiplet;
    using IsotopeCluster        = DorleRaLibS.Data.IsotopeCluster;
    using Run                   = DorleRaLibS.Domains.Peptides.Data.Run;
    using RunLayer              = DorleRaLibS.Domains.Peptides.Data.RunLayer;
    using GenericRunLayer       = DorleRaLibS.Domains.Peptides.Data.GenericRunLayer;
    using PeakListData          = DorleRaLibS.Domains.Peptides.Data.PlistData;

    using MsLib.Data.Psm;
    using MsLib.Data.Peptide;

    /// <summary>
    /// Abstract base that fills many viewer-facing interfaces from one object. The positional file
    /// index used by nearly every method is the position of the file in runs, so adding runs in a
    /// different order changes which file each index refers to.
    /// </summary>
    public abstract class ViewerData : GraphBase.HeatMapData,
        IShotgunHeatMapData,
        Domains.Peptides.Basic.IMs2SpectrumData,
        ITableControlData,
        IProteinGroupTableDataProvider,
        IPeptideTableDataProvider,
        IModificationSpecificPeptideTableData,
        IEvidenceTableData,
        IMsmsTableData,
        ICrosslinkMsmsTableData,
        IFragmentTableData,
        IAllPeptidesTimsTableData,
        IAllPeptidesTableData,
        IMsScansTableData,
        IMsmsScansTableData,
        IMs3ScansTableData,
        ISiteTableData,
        IParameterTableData,
        ISummaryTableData,
        IMzRangeTableData,
        ISequenceDisplayModelData,
        MsLib.Data.Protein.ICombinedDataProvider,
        IIsotopicClusterTableData,
        IChromatogramData,
        IRtAlignmentViewerData,
        DorleRaLibS.Domains.Peptides.Basic.IThreeDViewerData
    {
        /// <summary>
        /// Parameters taken from the combined folder. In this class only InitCombinedData sets
        /// them, and they stay null until then. The NeuCode, IMS-step and box-car getters fall back
        /// to defaults while it is null, but CalcShotgunMzTracesForEvidence dereferences it
        /// directly.
        /// </summary>
        protected DorleRaParams mqpar;
        /// <summary>
        /// Holds one entry per AddRun call, in call order, and the list index is the file index.
        /// Entries are never removed here.
        /// </summary>
        public readonly List<RawFileRunsWithLayers> runs = new List<RawFileRunsWithLayers>();

        /// <summary>
        /// Set by InitCombinedData, LoadCombinedFolder and LoadCombinedData. Most delegating
        /// members below have no null guard, so they need one of those calls first.
        /// </summary>
        public CombinedData CombinedData { get; private set; }

        /// <summary>
        /// Pairs a raw file with the alternative mzXML files that sit in a folder named after it.
        /// It exposes whichever one is selected as SelectedRun.
        /// </summary>
        public class RawFileRunsWithLayers
        {
            /// <summary>
            /// Parallel to AvailableLayers: runList[i] is the Run opened for the layer name at
            /// position i.
            /// </summary>
            private readonly Run[] runList;

            /// <summary>
            /// For a file at "D:\data\sample.raw", the constructor looks in the folder
            /// "D:\data\sample" for "*.mzXML" files. Each file found becomes an extra layer after
            /// the raw file itself, which is always layer 0.
            /// </summary>
            public RawFileRunsWithLayers(string filePath)
            {
                FileName = filePath;
                var paths = new List<string>();
                // Builds the sibling folder path: the directory of the file combined with the file
                // name stripped of its extension.
                var mqRunFolder = Path.Combine(Path.GetDirectoryName(filePath), // Get Directory
                                                                                // See: https://stackoverflow.com/questions/141515/how-to-get-folder-path-from-file-path-with-net
                    Path.GetFileNameWithoutExtension(filePath)); // Get filename without extension
                // When the folder is missing, paths stays empty and the only layer is the raw
                // file.
                if (Directory.Exists(mqRunFolder))
                    paths.AddRange(Directory.GetFiles(mqRunFolder, "*.mzXML"));

                // One slot more than the mzXML count, so that index 0 can hold the raw file and
                // the mzXML files take slots 1 to n.
                AvailableLayers = new string[paths.Count + 1];
                runList = new Run[paths.Count + 1];
                // This fixed name is the default selection and the key SelectedRun uses to find
                // runList[0].
                AvailableLayers[0] = "m/z spectrum [raw]";
                runList[0] = new Run(filePath);

                var i = 1;
                foreach (var path in paths)
                {
                    var name = Path.GetFileNameWithoutExtension(Path.GetFileName(path));
                    // Removes a leading two-digit prefix with an underscore, so "01_centroid"
                    // becomes "centroid". "123_x" is left unchanged, because its third character
                    // is not an underscore.
                    name = Regex.Replace(name, @"^\d\d_", "");
                    AvailableLayers[i] = name;
                    runList[i] = new Run(path);
                    i++;
                }
                // Selecting the raw layer by default means SelectedRun is never null right after
                // construction.
                SelectedLayer = AvailableLayers[0];
            }

            public string FileName { get; set; }

            public string SelectedLayer { get; set; }

            public string[] AvailableLayers { get; }

            /// <summary>
            /// Returns null when SelectedLayer has been set to a name that is not in
            /// AvailableLayers. GetRun and everything built on it then receive null.
            /// </summary>
            public Run SelectedRun
            {
                get
                {
                    // IndexOf returns the first match, so if two mzXML files reduce to the same
                    // name after the prefix is stripped, the later one can never be selected.
                    var index = AvailableLayers.ToList().IndexOf(SelectedLayer);

                    return index == -1 ? null : runList[index];
                }
            }
        }

        /// <summary>
        /// Computes a heat-map grid for one run, keyed by run index. Only a short lock on
        /// gridValuesMulti is held, so different runs can compute at the same time, while calls on
        /// the same raw file layer still wait for each other. The per-pixel step is the zoom span
        /// divided by the pixel count: m/z 400 to 1400 over 500 rows gives 2 per row.
        /// </summary>
        public override double[,] GetValuesAt(int width, int height, double zoomXMin, double zoomXMax, double zoomYMin,
            double zoomYMax, int blur, bool recalMasses, bool recalTimes, bool readCentroids, int runIndex,
            bool positive, int iresolution, VisibleData visibleData, double imsIndMin, double imsIndMax,
            double resolution, bool dotNetCore, int diaIndex)
        {
            // Aborts a still-running grid for this run before starting a new one, so that only the
            // latest zoom request keeps working. The finished entry from the previous call is also
            // removed here.
            lock (gridValuesMulti)
            {
                if (gridValuesMulti.ContainsKey(runIndex))
                {
                    if (gridValuesMulti[runIndex] != null)
                        gridValuesMulti[runIndex].Abort();
                    gridValuesMulti.Remove(runIndex);
                }
            }

            // GetRun returns null when no runs exist, and the next line would then throw before
            // any grid is built.
            var run = GetRun(runIndex);
            var rawFile = run.GetLayer(positive).RawFileLayer;
            lock (rawFile)
            {
                // The raw file layer's MS1 resolution count and the NeuCode settings for this run
                // are passed into the job, so mqpar affects the result when it is loaded.
                var gvalues = new Peptides.Work.GridValues(run.RawFilePath, zoomYMin, (zoomYMax - zoomYMin) / height, height,
                    zoomXMin, (zoomXMax - zoomXMin) / width, width, blur, visibleData, positive,
                    iresolution, rawFile.Ms1ResolutionValues.Length, recalMasses, recalTimes, readCentroids,
                    random, imsIndMin, imsIndMax, resolution,
                    NeucodeInSilicoLowRes(runIndex), NeucodeResolution(runIndex), NeucodeResolutionInMda(runIndex), dotNetCore,
                    diaIndex);
                // Any failure inside the job, including an abort caused by a newer request, is
                // reported to the caller as a null grid.
                try
                {
                    lock (gridValuesMulti)
                    {
                        gridValuesMulti.Add(runIndex, gvalues);
                    }
                    gvalues.Start();
                    return gvalues.GetValues();
                }
                catch (Exception)
                {
                    return null;
                }
                finally
                {
                    // Runs on success and on failure alike, so the job's resources are released
                    // even when null is returned.
                    gvalues.TryClose();
                }
            }
        }

        /// <summary>
        /// Same grid computation as GetValuesAt, but keyed by calcInd, with the file chosen
        /// separately by selectedFileIndex.
        /// </summary>
        public override double[,] GetValues(int width, int height, double zoomXMin, double zoomXMax, double zoomYMin, double zoomYMax,
            int blur, bool recalMasses, bool recalTimes, bool readCentroids, int calcInd, int selectedFileIndex,
            bool positive, int iresolution, VisibleData visibleData, double imsIndMin, double imsIndMax,
            double resolution, bool dotNetCore, int diaIndex)
        {
            // The locker lock is held for the whole computation, so all calls to this method run
            // one after another. An abort issued here only reaches a job started by GetValuesAt's
            // map, not one running in parallel through this method.
            lock (locker)
            {
                if (gridValues.ContainsKey(calcInd))
                {
                    gridValues[calcInd].Abort();
                    gridValues.Remove(calcInd);
                }

                var run = GetRun(selectedFileIndex);
                var rawFile = run.GetLayer(positive).RawFileLayer;
                lock (rawFile)
                {
                    // Time and m/z steps are derived the same way as in GetValuesAt: zoom span
                    // divided by pixel count.
                    var gvalues = new Peptides.Work.GridValues(run.RawFilePath, zoomYMin, (zoomYMax - zoomYMin) / height,
                        height,
                        zoomXMin, (zoomXMax - zoomXMin) / width, width, blur,
                        visibleData, positive, iresolution, rawFile.Ms1ResolutionValues.Length, recalMasses, recalTimes,
                        readCentroids, random, imsIndMin, imsIndMax, resolution,
                        NeucodeInSilicoLowRes(selectedFileIndex), NeucodeResolution(selectedFileIndex),
                        NeucodeResolutionInMda(selectedFileIndex), dotNetCore, diaIndex);
                    try
                    {
                        gridValues.Add(calcInd, gvalues);
                        gvalues.Start();
                        
                        var gridValuesCopy = gvalues.GetValues();
                        return gridValuesCopy;
                    }
                    catch (Exception)
                    {
                        return null;
                    }
                    finally
                    {
                        gvalues.TryClose();
                    }
                }
            }
        }

        /// <summary>
        /// Builds a chromatogram over [minTime, maxTime] split into bins: 10 to 70 over 600 bins
        /// gives a step of 0.1. A single massTraceValues slot is shared by all files and
        /// polarities.
        /// </summary>
        public override double[,] GetChromatogramValues(int blur, bool recalTimes, bool readCentroids, double minTime, double maxTime,
            int bins, int selectedFileIndex, bool positive, VisibleData visibleData, double imsIndMin, double imsIndMax,
            double resolution, int diaWindowIndex, bool dotNetCore)
        {
            // Any earlier chromatogram job is aborted, whichever file it belonged to, so only the
            // newest request keeps running.
            if (massTraceValues != null)
            {
                massTraceValues.Abort();
                massTraceValues = null;
            }

            // The m/z traces come from GetMassTraces for the current visible data. Unlike the grid
            // methods, no lock on the raw file layer is taken here.
            var raw = new Peptides.Work.MassTraceValues(GetRawFilePath(selectedFileIndex), minTime, (maxTime - minTime) / bins, bins,
                GetMassTraces(visibleData).ToArray(), blur, visibleData, positive, recalTimes, readCentroids,
                random, imsIndMin, imsIndMax, resolution, diaWindowIndex, dotNetCore);
            try
            {
                massTraceValues = raw;
                raw.Start();
                return raw.GetValues();
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>
        /// Reads runs directly, so an empty list or an index out of range throws rather than
        /// returning null as GetRun does.
        /// </summary>
        public override BaseLibS.Ms.RawFile GetRawFile(int fileIndex)
        {
            return runs[fileIndex].SelectedRun.RawFile;
        }

        /// <summary>
        /// Static, so the cached combined-folder path is shared by every ViewerData instance while
        /// each instance keeps its own CombinedData.
        /// </summary>
        private static string combinedPath;
        /// <summary>
        /// Returns the derived combined folder the first time parameters are loaded. It returns
        /// null when parameters are already present or the list is empty.
        /// </summary>
        public override string InitCombinedData(IList<string> fileNames)
        {
            string combinedFolder = null;
            // Check that mqpar and params are initialized only once.
            if (mqpar == null && fileNames.Any())
            {
                string firstFile = fileNames.First();
                // The combined folder is the first file's directory plus "combined": "/data/a.raw"
                // gives "/data/combined". The first name must contain a directory separator,
                // otherwise LastIndexOf yields -1 and Substring throws.
                combinedFolder = firstFile.Substring(0, firstFile.LastIndexOf(Path.DirectorySeparatorChar.ToString(), StringComparison.Ordinal)) +
                                 Path.DirectorySeparatorChar + "combined";
                var cData = new CombinedData(combinedFolder);
                CombinedData = cData;
                mqpar = cData.GetMqParams();
            }

            // This method does not set the static combinedPath, so the first LoadCombinedData call
            // afterwards builds a new CombinedData.
            return combinedFolder;
        }

        /// <summary>
        /// True once at least one run exists and run 0's selected layer name is one of its layers.
        /// </summary>
        public override bool IsInitialized()
        {
            return GetRun(0) != null;
        }

        /// <summary>
        /// The new file gets the next file index, which is runs.Count before the call.
        /// </summary>
        public override void AddRun(string path)
        {
            runs.Add(new RawFileRunsWithLayers(path));
        }

        /// <summary>
        /// Lists the layer names in the order SetSelectedLayer accepts them, with the raw layer
        /// first.
        /// </summary>
        public override string[] GetLayerInfos(int fileIndex)
        {
            return runs?[fileIndex].AvailableLayers;
        }

        /// <summary>
        /// Returns false without changing anything when the index is past the end or the name is
        /// unknown. On success, every later file-indexed call for that file uses the newly selected
        /// Run.
        /// </summary>
        public override bool SetSelectedLayer(int fileIndex, string layerName)
        {
            if (runs.Count <= fileIndex)
                return false;
            if (!runs[fileIndex].AvailableLayers.Contains(layerName))
                return false;

            runs[fileIndex].SelectedLayer = layerName;
            return true;
        }

        /// <summary>
        /// Matches by exact, case-sensitive equality with the path given to AddRun, and returns the
        /// selected layer's raw file.
        /// </summary>
        public override BaseLibS.Ms.RawFile GetRawFile(string filename)
        {
            return GetRun(filename).RawFile;
        }

        /// <summary>
        /// Returns null when there are no runs or when the run has no layer for that polarity.
        /// </summary>
        public override BaseLibS.Ms.RawFileLayer GetRawFileLayer(int fileIndex, bool positive)
        {
            return GetRun(fileIndex)?.GetLayer(positive)?.RawFileLayer;
        }

        /// <summary>
        /// The peak list layer fills both arrays through out parameters, and they are returned as a
        /// pair.
        /// </summary>
        public override Tuple<double[], double[]> GetRtCalibrationFunction(int i, bool positive)
        {
            var pl = GetPeakListLayer(i, positive);
            pl.GetRtCalibrationFunction(out var x, out var y);
            return new Tuple<double[], double[]>(x, y);
        }

        /// <summary>
        /// Needs CombinedData to be loaded, as do the other CombinedData-backed properties below.
        /// </summary>
        public override MsLib.Data.Protein.LabelFreeQuantResult[] LabelFreeResult => CombinedData.LabelFreeResult;

        /// <summary>
        /// Falls back to 0 when no parameters are loaded.
        /// </summary>
        public override int GetImsStep(int index)
        {
            return mqpar?.GetGroupParamsForFile(index).timsStep ?? 0;
        }

        /// <summary>
        /// False when no parameters are loaded; otherwise it compares the file's group run type
        /// with the box-car type.
        /// </summary>
        public override bool IsBoxCar(int index)
        {
            return mqpar != null && mqpar.GetGroupParamsForFile(index).lcmsRunType.Equals(Peptides.Data.RunTypes.LcmsRunTypes.boxCar);
        }

        public override bool NeucodeInSilicoLowRes(int index)
        {
            return mqpar?.GetGroupParamsForFile(index).neucodeInSilicoLowRes ?? false;
        }

        /// <summary>
        /// Without parameters, the default 30000 is used in place of the group setting.
        /// </summary>
        public override double NeucodeResolution(int index)
        {
            return mqpar?.GetGroupParamsForFile(index).neucodeResolution ?? 30000;
        }

        public override bool NeucodeResolutionInMda(int index)
        {
            return mqpar?.GetGroupParamsForFile(index).neucodeResolutionInMda ?? false;
        }

        public override string GetRawFileName(int index)
        {
            return GetRun(index).RawFileName;
        }

        public override string GetRawFilePath(int index)
        {
            return GetRun(index).RawFilePath;
        }

        /// <summary>
        /// A file counts as processed for a polarity when its selected Run has a layer for it.
        /// </summary>
        public override bool IsProcessed1(int fileIndex, bool positive)
        {
            return GetRunLayer(fileIndex, positive) != null;
        }

        /// <summary>
        /// Both conversions go through the peak list layer of the selected Run, so they throw when
        /// that polarity has not been processed.
        /// </summary>
        public override double GetCalibratedRtFromRt(double time, int fileIndex, bool positive)
        {
            return GetPeakListLayer(fileIndex, positive).GetCalibratedRtFromRt(time);
        }

        public override double GetDecalibratedRt(double time, int fileIndex, bool positive)
        {
            return GetPeakListLayer(fileIndex, positive).GetDecalibratedRt(time);
        }

        /// <summary>
        /// HasParams and BasicParams read mqpar, while the properties that follow read
        /// CombinedData, so they can disagree before InitCombinedData has run.
        /// </summary>
        public override bool HasParams => mqpar != null;

        public override BasicParams BasicParams => mqpar;

        /// <summary>
        /// Each of these flags and lists is read straight from CombinedData with no null guard.
        /// </summary>
        public override bool HasGeneNames => CombinedData.HasGeneNames;

        public override bool HasProteinNames => CombinedData.HasProteinNames;

        public override byte MaxMultiplicity => CombinedData.MaxMultiplicity;

        public override int TotalMaxCharge => CombinedData.TotalMaxCharge;

        public override BaseLibS.Data.EquatableArray<string>[] AllEnzymes => CombinedData.AllEnzymes;

        public override char[] AllAas => CombinedData.AllAas;

        public override string[] AllVarMods => CombinedData.AllVarMods;

        public override bool HasMsms => CombinedData.HasMsms;

        public override bool HasTims => CombinedData.HasTims;

        public override bool IsCustomQuantification => CombinedData.IsCustomQuantification;

        /// <summary>
        /// False when no CombinedData is loaded or when that scan has no hit.
        /// </summary>
        public override bool MsmsFound(int fileIndex, int scanNumber)
        {
            return GetMsmsHit(fileIndex, scanNumber) != null;
        }

        /// <summary>
        /// Returns the m/z values to trace for one evidence row. The evidence type, checked in the
        /// order written, picks how they are computed, and an evidence of none of the three types
        /// gives null.
        /// </summary>
        public IList<double> CalcShotgunMzTracesForEvidence(int evidenceId, int fileIndex, bool positive)
        {
            var pll = GetPeakListLayer(fileIndex, positive);
            var evidence = CombinedData.GetEvidenceAt(evidenceId);
            // Read before the type checks, so mqpar must be loaded even for multiplet evidence,
            // which does not use it.
            var groupParams = mqpar.GetGroupParamsForFile(fileIndex);
            // Multiplet evidence uses observed peaks only, and labels play no part.
            if (evidence is MultipletEvidence multiEvidence)
            {
                return CalcMzTracesMulti(multiEvidence, pll);
            }
            else
            {
                if (evidence is IsotopeEvidence isoEvidence)
                {
                    return CalcMzTracesIso(isoEvidence, CombinedData, pll, groupParams.GetLabels());
                }

                // Peak evidence is computed from the sequence alone, so no peak list layer is
                // used.
                if (evidence is PeakMsmsEvidence)
                {
                    return CalcMzTracesPeak(groupParams.GetLabels(), evidence, CombinedData,
                        groupParams.fixedModifications);
                }
            } 
            // Reached only when the evidence matched none of the three types.
            return null;
        }

        /// <summary>
        /// The members from here to GetEvidenceAt forward to CombinedData unchanged.
        /// </summary>
        public ProteinGroup GetProteinGroupAt(int id)
        {
            return CombinedData.GetProteinGroupAt(id);
        }

        public string GetPeptideSequenceAt(int pepId)
        {
            return CombinedData.GetPeptideSequenceAt(pepId);
        }

        public bool PeptideIsUniqueGroup(int pepId)
        {
            return CombinedData.PeptideIsUniqueGroup(pepId);
        }

        public bool PeptideIsUniqueProtein(int pepId)
        {
            return CombinedData.PeptideIsUniqueProtein(pepId);
        }

        public Site GetSiteAt(int sid, int i)
        {
            return CombinedData.GetSiteAt(sid, i);
        }

        public BasicParams GetMqParams()
        {
            return CombinedData.GetMqParams();
        }

        public FeatureType[] GetAllFeatureTypes()
        {
            return CombinedData.GetAllFeatureTypes();
        }

        public AbstractEvidence GetEvidenceAt(int index)
        {
            return CombinedData.GetEvidenceAt(index);
        }

        /// <summary>
        /// Null when there are no runs or no layer for the polarity. The callers of this method
        /// dereference the result directly.
        /// </summary>
        protected PeakListLayerData GetPeakListLayer(int fileIndex, bool positive)
        {
            return GetRun(fileIndex)?.GetLayer(positive)?.PeakListLayer;
        }

        /// <summary>
        /// With TIMS data, MS2 entries are counted from the run layer's MSMS data rather than the
        /// raw file. GetMs2ScanNumber must follow the same switch so that the two stay consistent.
        /// </summary>
        public override int GetMs2Count(int index, bool positive)
        {
            return HasTims ? GetRunLayer(index, positive).MsmsData.Count : GetRawFileLayer(index, positive).Ms2Count;
        }

        /// <summary>
        /// With TIMS data, the position itself serves as the scan number. Otherwise it indexes the
        /// raw file's MS2 scan number table.
        /// </summary>
        public override int GetMs2ScanNumber(int index, bool positive, int ind)
        {
            return HasTims ? ind : GetRawFileLayer(index, positive).Ms2ScanNumbers[ind];
        }

        /// <summary>
        /// Computes theoretical m/z traces for every label state from the sequence, its fixed
        /// modifications and the peptide's mass delta. Each state contributes the monoisotopic peak
        /// and the first isotope, and the states are listed one after another.
        /// </summary>
        private static IList<double> CalcMzTracesPeak(IList<string[]> labels, AbstractEvidence evidence,
            MsLib.Search.IProteinQuantData cdata, string[] fixedMods)
        {
            var modPep = cdata.GetModifiedPeptideAt(evidence.ModifiedPeptideId);
            var pep = cdata.GetPeptideAt(modPep.PeptideId);
            var charge = evidence.Charge;
            // m/z = (neutral mass + modification delta) / charge + proton mass, so a mass of 998
            // at charge 2 gives 499 plus the proton mass.
            var peakMz = (BaseLibS.Mol.AminoAcids.CalcMonoisotopicMass(pep.Sequence, fixedMods) + modPep.DeltaMass) /
                charge + BaseLibS.Mol.Molecule.massProton;
            // The second trace lies one C13–C12 difference divided by the charge above the first,
            // which is half that difference at charge 2.
            var res = new List<double>() {peakMz, peakMz + BaseLibS.Mol.Molecule.c13C12Diff / charge};
            var hit = evidence.GetBestPepMsmsHit();
            // Read before the label check. A negative value later cuts the output down to the
            // first label state.
            var ind = hit.MultipletIndexArray[0];
            var numLabels = labels.Count;
            // With fewer than two labels, only the unshifted pair of traces is returned.
            if (numLabels < 2)
            {
                return res;
            }

            var offsets = new double[numLabels];
            var modDeltas = new double[numLabels][];

            // Splits each label's modifications. Internal ones keep their delta per residue,
            // scaled later by the residue count, while the others are summed once into
            // offsets[tp], and their per-residue slot is set to NaN.
            for (var tp = 0; tp < numLabels; tp++)
            {
                offsets[tp] = 0.0;
                modDeltas[tp] = new double[labels[tp].Length];
                for (var ip = 0; ip < labels[tp].Length; ip++)
                {
                    var mod = BaseLibS.Mol.Tables.Modifications[labels[tp][ip]];
                    if (mod.IsInternal)
                    {
                        modDeltas[tp][ip] = mod.DeltaMass;
                    }
                    else
                    {
                        modDeltas[tp][ip] = double.NaN;
                        offsets[tp] += mod.DeltaMass;
                    }
                }
            }

            // Total mass added per label state: the fixed offset plus, for each labelled amino
            // acid, its delta times its count in the sequence. A delta of 8 on K with two K in the
            // peptide adds 16.
            var addedMasses = new double[numLabels];
            for (var tp = 0; tp < numLabels; tp++)
            {
                addedMasses[tp] = offsets[tp];
                for (var ip = 0; ip < labels[tp].Length; ip++)
                {
                    var aa = BaseLibS.Mol.LabelModification.GetAminoAcidFromLabel(labels[tp][ip]);
                    if (aa != null)
                    {
                        // The count is taken on the unmodified peptide sequence.
                        var num = ReQuantification.GetAaCount(aa.Letter, pep.Sequence);
                        addedMasses[tp] += modDeltas[tp][ip] * num;
                    }
                }
            }

            // For each state, the added mass over the charge shifts both traces. Adding 16 at
            // charge 2 moves both traces up by 8 m/z.
            var mzs = new List<double>();
            foreach (var mass in addedMasses)
            {
                foreach (var mz in res)
                {
                    mzs.Add(mass / charge + mz);
                }

                // A negative multiplet index stops after the first label state, so only its two
                // traces are returned.
                if (ind < 0) break;
            }

            return mzs;
        }

        /// <summary>
        /// Starts from the observed centroid m/z of every peak in the evidence's isotope cluster
        /// and, when labels apply, repeats that set shifted for each partner mass.
        /// </summary>
        private static IList<double> CalcMzTracesIso(IsotopeEvidence evidence, IProteinQuantData cdata, PeakListLayerData pll,
            IList<string[]> labels)
        {
            var isoIndex = evidence.IsotopeId;
            var charge = evidence.Charge;
            // The cluster is looked up in the peak list layer of the chosen file and polarity, so
            // the evidence must come from that file.
            var cluster = pll.GetIsotopeCluster(isoIndex);
            var res = new List<double>();
            foreach (var ip in cluster.Members)
            {
                var peakMz = pll.GetPeak(ip).MzCentroidAvg;
                res.Add(peakMz);
            }

            // With no best hit, a negative multiplet index, or fewer than two labels, the observed
            // peaks are returned unshifted.
            var hit = evidence.GetBestPepMsmsHit();
            if (hit == null) return res;
            var ind = hit.MultipletIndexArray[0];
            if (ind < 0) return res;
            var numLabels = labels.Count;
            // The offset and delta split that follows matches CalcMzTracesPeak.
            if (numLabels < 2) return res;
            var offsets = new double[numLabels];
            var modDeltas = new double[numLabels][];

            for (var tp = 0; tp < numLabels; tp++)
            {
                offsets[tp] = 0.0;
                modDeltas[tp] = new double[labels[tp].Length];
                for (var ip = 0; ip < labels[tp].Length; ip++)
                {
                    var mod = BaseLibS.Mol.Tables.Modifications[labels[tp][ip]];
                    if (mod.IsInternal)
                    {
                        modDeltas[tp][ip] = mod.DeltaMass;
                    }
                    else
                    {
                        modDeltas[tp][ip] = double.NaN;
                        offsets[tp] += mod.DeltaMass;
                    }
                }
            }

            var modPep = cdata.GetModifiedPeptideAt(evidence.ModifiedPeptideId);
            var pep = cdata.GetPeptideAt(modPep.PeptideId);
            var noModSeq = pep.Sequence;
            var addedMasses = new double[numLabels];
            for (var tp = 0; tp < numLabels; tp++)
            {
                addedMasses[tp] = offsets[tp];
                for (var ip = 0; ip < labels[tp].Length; ip++)
                {
                    var aa = BaseLibS.Mol.LabelModification.GetAminoAcidFromLabel(labels[tp][ip]);
                    if (aa != null)
                    {
                        var num = ReQuantification.GetAaCount(aa.Letter, noModSeq);
                        addedMasses[tp] += modDeltas[tp][ip] * num;
                    }
                }
            }

            // The label masses and the multiplet index of the best hit are turned into the mass
            // shifts to apply.
            var masses = ReQuantification.CalcDeltasForNplets(ind, addedMasses);
            var mzs = new List<double>();
            // The output has one block per shift, each holding every observed peak moved by
            // shift/charge, so its size is shifts times cluster members.
            foreach (var mass in masses)
            {
                foreach (var mz in res)
                {
                    mzs.Add(mass / charge + mz);
                }
            }

            return mzs;
        }

        /// <summary>
        /// Concatenates the centroid m/z of every peak in every isotope cluster of the multiplet,
        /// in cluster order. Nothing is shifted.
        /// </summary>
        private static IList<double> CalcMzTracesMulti(MultipletEvidence evidence, PeakListLayerData pll)
        {
            var isoIndex = evidence.MultipletId;
            var multiplet = pll.GetMultiplet(isoIndex);
            var res = new List<double>();
            foreach (var iIndex in multiplet.IsotopeClusterIndices)
            {
                var cluster = pll.GetIsotopeCluster(iIndex);
                foreach (var ip in cluster.Members)
                {
                    var peakMz = pll.GetPeak(ip).MzCentroidAvg;
                    res.Add(peakMz);
                }
            }

            return res;
        }

        /// <summary>
        /// Uses layer 0 of the requested polarity in the selected Run's raw file.
        /// </summary>
        public override bool CheckIfDia(int index, bool positiveMode)
        {
            var rawFileLayer = GetRawFile(index).GetLayer(positiveMode, 0);

            return rawFileLayer.CheckIfDia();
        }

        /// <summary>
        /// Returns one (min, max) m/z window for each DIA MS2 index of layer 0, so the window
        /// arrays must hold at least that many entries.
        /// </summary>
        public override (double, double)[] GetDiaIndices(int index, bool positiveMode)
        {
            var rawFile = GetRawFile(index);
            var rawFileLayer = rawFile.GetLayer(positiveMode, 0);
            var diaIndices = rawFileLayer.GetDiaMs2Indices();
            var n = diaIndices.Length;
            double[] mzMins;
            double[] mzMaxes;
            // When the raw file needs isolation windows, they are read from a ".windows" file at
            // the run's positive-layer base path; otherwise the raw layer supplies them.
            if (rawFile.NeedsIsolationWindow)
            {
                var runFolder = Peptides.Basic.DorleRaTasks.GetPosLayerBasePath(GetRun(index).RawFilePath);
                (mzMins, mzMaxes) = Peptides.Dia.Activities.DiaPreparation.ReadWindows( runFolder + ".windows");
            }
            else
            {
                rawFileLayer.GetDiaRanges(out mzMins, out mzMaxes);
            }
            // Pairs the i-th min and max for i = 0 to n-1.
            return Enumerable.Range(0, n)
                .Select(i => (mzMins[i], mzMaxes[i]))
                .ToArray();
        }

        /// <summary>
        /// Null only when no runs exist; an index out of range still throws.
        /// </summary>
        private Run GetRun(int index)
        {
            return runs.Count == 0 ? null : runs[index].SelectedRun;
        }

        /// <summary>
        /// FirstOrDefault returns null when no file name matches, and reading SelectedRun from it
        /// then throws.
        /// </summary>
        private Run GetRun(string filename)
        {
            return runs.FirstOrDefault(run=>run.FileName.Equals(filename)).SelectedRun;
        }

        private MsmsHit GetMsmsHit(int rawFileIndex, int scanNumber)
        {
            return CombinedData?.GetMsmsHit(rawFileIndex, scanNumber);
        }

        /// <summary>
        /// Null when there are no runs or no layer for the polarity.
        /// </summary>
        public RunLayer GetRunLayer(int index, bool positive)
        {
            return GetRun(index)?.GetLayer(positive);
        }

        /// <summary>
        /// Gathers everything shown for one MS2 scan: peaks, analyzer and fragmentation, fragment
        /// settings, fixed modifications and up to two peptide hits. Steps that fail are skipped,
        /// and the matching fields stay unset.
        /// </summary>
        public override GraphBase.SpectrumInfo ProvideMs2Data(int fileIndex, bool positive, int selected)
        {
            var scanNumber = GetMs2ScanNumber(fileIndex, positive, selected);
            GenericRunLayer run = GetRunLayer(fileIndex, positive);
            var rawFile = run.RawFileLayer;
            var msmsData = run.MsmsData;
            var rawFilePath = GetRawFilePath(fileIndex);
            // The combined folder is always derived from file 0, whichever file is shown.
            var firstRawFilePath = GetRawFilePath(0);
            var combinedFolder = Path.GetDirectoryName(firstRawFilePath);
            // GetDirectoryName returns null for a root path, and no spectrum is returned then.
            if (combinedFolder == null)
            {
                return null;
            }
            var combinedPath = Path.Combine(combinedFolder, "combined");

            // Reuses the cached CombinedData when the path matches the last one loaded; otherwise
            // it reloads.
            var cdata = LoadCombinedData(combinedPath);
            var pars = cdata.GetMqParams();

            // added for crosslinks:
            var isCrosslink = this.isCrosslink(run, scanNumber);

            // The crosslink flag computed above is stored together with the scan number.
            var spectrumInfo = new GraphBase.SpectrumInfo() { ScanNumber = scanNumber };
            spectrumInfo.IsCrosslink = isCrosslink;

            // A scan missing from the MSMS data leaves spectrum unset and does not end the method.
            try
            {
                spectrumInfo.spectrum = msmsData.GetSpectrumFromScanNumber(scanNumber);
            }
            catch (Exception)
            {
                // ignored
            }
            // The raw layer is shared with the grid jobs, so reading it takes the same lock they
            // use.
            lock (rawFile)
            {
                GetRawData(rawFile, spectrumInfo);
            }
            // Add fragment settings from mqpar
            if (pars != null && spectrumInfo.MassAnalyzer != null)
            {
                // GetRawData may leave MassAnalyzer unset when its lookup fails, in which case
                // no fragment settings are added.
                spectrumInfo.FragmentSpectrumSettings = pars.GetFragmentSpectrumSettings(spectrumInfo.MassAnalyzer.ToString());
            }
            // The display name is the raw file name without its extension, and it is also the key
            // used for the hit lookups below.
            spectrumInfo.RawFileName = Path.GetFileNameWithoutExtension(rawFilePath);
            spectrumInfo.RawFilePath = rawFilePath;
            spectrumInfo.CombinedPath = combinedPath;
            // An empty modification list stands in when parameters are missing, so that
            // FixedModifications is never null.
            if (pars != null)
            {
                var gps = pars.GetGroupParamsForFile(fileIndex);
                spectrumInfo.FixedModifications = gps.fixedModifications;
            }
            else
            {
                spectrumInfo.FixedModifications = new string[0];
            }

            // Looks up the primary identification for this file and scan. Any failure, including
            // missing parameters, leaves MainHit unset.
            try
            {
                var toShow = cdata.GetMsmsHit(pars, spectrumInfo.RawFileName, spectrumInfo.ScanNumber);
                var gps = pars.GetGroupParamsForFile(fileIndex);
                var peptideHit = AddToSpectra(cdata, toShow, gps);
                if (peptideHit != null)
                    spectrumInfo.MainHit = peptideHit;
            }
            catch (Exception)
            {
                //does not find peptide hit
            }

            // Handled the same way for the second identification, which fills SecondPeptideHit.
            try
            {
                var toShow = cdata.GetSecondMsmsHit(pars, spectrumInfo.RawFileName, spectrumInfo.ScanNumber);
                var gps = pars.GetGroupParamsForFile(fileIndex);
                var peptideHit = AddToSpectra(cdata, toShow, gps);
                if (peptideHit != null)
                    spectrumInfo.SecondPeptideHit = peptideHit;
            }
            catch (Exception)
            {
                //does not find second peptide hit
            }

            // Improved garbage collection
            // https://stackoverflow.com/questions/580096/running-garbage-collection-in-c-sharp-after-clearing-list-of-large-objects
            GC.Collect();

            // MainHit and SecondPeptideHit may each be null here.
            return spectrumInfo;
        }

        /// <summary>
        /// True when the scan number appears in any of the layer's three crosslink identification
        /// sets.
        /// </summary>
        private bool isCrosslink(GenericRunLayer run, int scanNumber)
        {
            if (run.MultiIdentificationsCross.ScanNumbers.Contains(scanNumber))
                return true;
            if (run.IsotopeIdentificationsCross.ScanNumbers.Contains(scanNumber))
                return true;
            if (run.PeakIdentificationsCross.ScanNumbers.Contains(scanNumber))
                return true;
            return false;
        }

        /// <summary>
        /// Both are skipped when no CombinedData is loaded.
        /// </summary>
        public override void ClearTables() => CombinedData?.ClearRowReaders();
        public override void ReadFileInfo() => CombinedData?.ReadFileInfo();

        /// <summary>
        /// Fills the mass analyzer and fragmentation type from the raw layer's metadata for the
        /// scan. A null layer makes it open the file from spectrumInfo instead.
        /// </summary>
        public static void GetRawData(BaseLibS.Ms.RawFileLayer rawFile, GraphBase.SpectrumInfo spectrumInfo)
        {
            // The fallback needs spectrumInfo.RawFilePath to be set already.
            if (rawFile == null)
            {
                GetRawData(spectrumInfo);
                return;
            }

            // A scan missing from the layer, or an unknown enum value, leaves both fields as they
            // were.
            try
            {
                var specIndex = rawFile.GetMs2IndexFromScanNumber(spectrumInfo.ScanNumber);
                spectrumInfo.MassAnalyzer = MsmsMassAnalyzer.FromEnum(rawFile.GetMs2MassAnalyzer(specIndex));
                spectrumInfo.FragmentationType =
                    FragmentationType.FromEnum(rawFile.GetMs2FragmentationType(specIndex));
            }
            catch (Exception)
            {
                // ignored
            }
        }

        // extraction of raw data according to scan number from run
        private static void GetRawData(GraphBase.SpectrumInfo spectrumInfo)
        {
            // Opens a separate Run and disposes of its positive layer afterwards, so no open file
            // is kept between calls.
            if (spectrumInfo == null) return;
            // The path comes from spectrumInfo, so only the positive layer of that file is read.
            var run = new Run(spectrumInfo.RawFilePath);
            var posLayer = run.GetPosLayer();
            var rawFile = posLayer.RawFileLayer;
            lock (rawFile)
            {
                GetRawData(rawFile, spectrumInfo);
                // Disposed inside the lock so that no other holder of the lock can use it
                // half-closed.
                rawFile.Dispose();
            }
        }

        /// <summary>
        /// Wraps an MSMS hit in a PeptideHit with its sequence and the group's fixed modifications.
        /// A null hit gives null.
        /// </summary>
        private static GraphBase.PeptideHit AddToSpectra( CombinedData combined, MsmsHit hit, 
            GroupParams gp)
        {
            // This is how a missing main or second hit reaches ProvideMs2Data.
            if (hit == null)
                return null;
            var pep = combined.GetPeptide(hit);
            var peptTool = new GraphBase.PeptideHit(pep.Sequence, hit, gp.fixedModifications);

            // Protein IDs, protein names and gene names are filled on a best-effort basis, and a
            // failure leaves the ones not yet set empty.
            try
            {
                peptTool.ProteinIDs = Peptides.Table.PeptideTable.GetProteinIds(pep, combined);
                peptTool.ProteinNames = Peptides.Table.PeptideTable.GetProteinNames(pep, combined);
                peptTool.GeneNames = Peptides.Table.PeptideTable.GetGeneNames(pep, combined);
            }
            catch (Exception)
            {
                // ignored
            }

            return peptTool;
        }

        /// <summary>
        /// Null when no CombinedData is loaded.
        /// </summary>
        public override string[] GetInternalModifications() => CombinedData?.GetInternalModifications();

        /// <summary>
        /// Replaces the shared cached path and this instance's data unconditionally, so the next
        /// LoadCombinedData with the same folder reuses this instance.
        /// </summary>
        public override void LoadCombinedFolder(string combinedFolder)
        {
            combinedPath = combinedFolder;
            CombinedData = new CombinedData(combinedPath);
        }

        /// <summary>
        /// Caches one CombinedData for the last path requested. Asking for a different folder drops
        /// the current instance and builds a new one.
        /// </summary>
        private CombinedData LoadCombinedData(string combinedFolder)
        {
            // wenn letzter Combined folder nicht gecached ist dann initalisiert wird
            if (string.IsNullOrEmpty(combinedPath) || combinedPath != combinedFolder)
            {
                combinedPath = combinedFolder;
                CombinedData = null;
            }

            // Builds the data only when none is cached, then stores it in the property for the
            // table accessors below.
            return CombinedData ?? (CombinedData = new CombinedData(combinedPath));
        }

        /// <summary>
        /// Every row and count accessor from here to the end forwards to CombinedData without a
        /// null check, so a folder must be loaded first.
        /// </summary>
        public object[] GetProteinGroupTableRow(long row) => CombinedData.GetProteinGroupTableRow(row);
        public long GetProteinGroupTableCount() => CombinedData.GetProteinGroupTableCount();

        public object[] GetMsScansTableRow(long row) => CombinedData.GetMsScansTableRow(row);
        public object[] GetMsmsTableRow(long row) => CombinedData.GetMsmsTableRow(row);
        public object[] GetCrosslinkMsmsTableRow(long row) => CombinedData.GetCrosslinkMsmsTableRow(row);
        public object[] GetFragmentTableRow(long row) => CombinedData.GetFragmentTableRow(row);
        public object[] GetSummaryTableRow(long row) => CombinedData.GetSummaryTableRow(row);
        public object[] GetMzRangeTableRow(long row) => CombinedData.GetMzRangeTableRow(row);
        public object[] GetAllPeptideTableRow(long row) => CombinedData.GetAllPeptideTableRow(row);
        public object[] GetAllPeptideTimsTableRow(long row) => CombinedData.GetAllPeptideTimsTableRow(row);
        public object[] GetEvidenceTableRow(long row) => CombinedData.GetEvidenceTableRow(row);
        public object[] GetLibraryMatchTableRow(long row) => CombinedData.GetLibraryMatchTableRow(row);
        public object[] GetMatchedFeaturesTableRow(long row) => CombinedData.GetMatchedFeaturesTableRow(row);
        public object[] GetModifiedPeptideTableRow(long row) => CombinedData.GetModifiedPeptideTableRow(row);
        public object[] GetMs3ScansTableRow(long row) => CombinedData.GetMs3ScansTableRow(row);
        public object[] GetMsmsScansTableRow(long row) => CombinedData.GetMsmsScansTableRow(row);
        public object[] GetPasefMsmsScansTableRow(long row) => CombinedData.GetPasefMsmsScansTableRow(row);
        public object[] GetAccumulatedPasefMsmsScansTableRow(long row) => CombinedData.GetAccumulatedPasefMsmsScansTableRow(row);
        public object[] GetPeptideTableRow(long row) => CombinedData.GetPeptideTableRow(row);
        public object[] GetParametersTableRow(long row) => CombinedData.GetParametersTableRow(row);
        public long GetAllPeptideTimsTableCount() => CombinedData.GetAllPeptideTimsTableCount();
        public long GetEvidenceTableCount() => CombinedData.GetEvidenceTableCount();
        public long GetLibraryMatchTableCount() => CombinedData.GetLibraryMatchTableCount();
        public long GetMatchedFeaturesTableCount() => CombinedData.GetMatchedFeaturesTableCount();
        public long GetModifiedPeptideTableCount() => CombinedData.GetModifiedPeptideTableCount();
        public long GetPeptideTableCount() => CombinedData.GetPeptideTableCount();
        public long GetParametersTableCount() => CombinedData.GetParametersTableCount();
        public long GetSummaryTableCount() => CombinedData.GetSummaryTableCount();
        public long GetMsmsTableCount() => CombinedData.GetMsmsTableCount();
        public long GetCrosslinkMsmsTableCount() => CombinedData.GetCrosslinkMsmsTableCount();
        public long GetFragmentTableCount() => CombinedData.GetFragmentTableCount();
        /// <summary>
        /// Site rows take the modification name and index, and counts are kept per modification
        /// index.
        /// </summary>
        public object[] GetSiteTableRow(long row, string modName, int imod) => CombinedData.GetSiteTableRow(row, modName, imod);
        public long GetSiteTableCount(int imod) => CombinedData.GetSiteCount(imod);
        public long GetMzRangeTableCount() => CombinedData.GetMzRangeTableCount();
        public long GetAllPeptideTableCount() => CombinedData.GetAllPeptideTableCount();
        public long GetMs3ScansTableCount() => CombinedData.GetMs3ScansTableCount();
        public long GetMsmsScansTableCount() => CombinedData.GetMsmsScansTableCount();
        public long GetPasefMsmsScansTableCount() => CombinedData.GetPasefMsmsScansTableCount();

        /// <summary>
        /// The PASEF counts go with the PASEF row accessors above.
        /// </summary>
        public long GetAccumulatedPasefMsmsScansTableCount() => CombinedData.GetAccumulatedPasefMsmsScansTableCount();
        public long GetMsScansTableCount() => CombinedData.GetMsScansTableCount();
        public long GetIsotopicClusterTableCount() => CombinedData.GetIsotopicClusterTableCount();
        public object[] GetIsotopicClusterTableRow(long row) => CombinedData.GetIsotopicClusterTableRow(row);
    }
}
