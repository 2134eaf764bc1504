/*
 * Holds the settings for one parameter group of a peptide search and quantification run: feature
 * detection, labels, enzymes and modifications, search tolerances, isobaric reporters,
 * crosslinking and DIA options. Public fields carry the values. The vals list describes each
 * setting with two names and an optional default, and the constructor indexes that list into map.
 * Int-typed and string-typed properties convert enum and object fields to and from plain values.
 * Derived views are recomputed from the fields on each call: label sets (with a separate NeuCode
 * path that groups and averages labels), search-engine parameters for the first and main search,
 * and the isobaric reporter table with its isotope correction matrix.
 */
using BaseLibS.Mol;
using BaseLibS.Ms;
using BaseLibS.Ms.Decoy;
using BaseLibS.Ms.Search;
using BaseLibS.Num;
using BaseLibS.Param;
using BaseLibS.Util;
using DorleRaLibS.Base;
using DorleRaLibS.Domains.Peptides.Data.RunTypes;
using DorleRaLibS.Domains.Peptides.Neucode;
using MsLib.Data.Protein;
using MsLib.Instrument;
using MsLib.Search;
using MsLib.Search.Crosslink;
using MsLib.Util;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace DorleRaLibS.Domains.Peptides.Basic {
    /// <summary>
    /// Parameter group that extends BasicGroupParams by overriding its feature-detection getters
    /// with the fields below. The vals list, map and the lazily built label-info map hang off each
    /// instance.
    /// </summary>
    [Serializable]
    public class GroupParams: BasicGroupParams {
        /// <summary>
        /// Every entry of vals keyed by its first name argument. Built in the constructor, so
        /// Dictionary.Add throws if two entries ever share a name.
        /// </summary>
        internal readonly Dictionary<string, InputParameter> map;
        /// <summary>
        /// Subset of map holding only the parameters whose IsIsobaricLabelInfo flag is set, under
        /// the same keys.
        /// </summary>
        internal readonly Dictionary<string, InputParameter> mapIsobaricLabels;
        /// <summary>
        /// One string per label channel, holding that channel's label modification names joined
        /// with ';'. An empty string means an unlabeled channel. GetLabels and GetLmods split it,
        /// and SetLabels writes it.
        /// </summary>
        public string[] labelMods;
        public bool reQuantify;
        public LfqNormType lfqNormType;
        public bool lfqRestrictFeatures;
        public int maxLabeledAa;
        public int maxNmods;
        /// <summary>
        /// Stored channel count. For NeuCode runs the Multiplicity property ignores it and counts
        /// label groups instead, but GetLabeledAAs and FilterAacounts read this field directly.
        /// </summary>
        public byte multiplicity;
        public bool peakRefinement;
        /// <summary>
        /// Enzyme names looked up in Tables.Enzymes by SpecialAas. They also go to the search
        /// engine unless a first search swaps in enzymesFirstSearch.
        /// </summary>
        public string[] enzymes;
        public string[] enzymesFirstSearch;
        public bool useEnzymeFirstSearch;
        public bool useVariableModificationsFirstSearch;
        public string[] variableModifications;
        public bool useMultiModification;
        /// <summary>
        /// Source of the reporter label table and of the label-info map. The map is built from this
        /// array only once, on first request.
        /// </summary>
        public IsobaricLabelInfo[] isobaricLabels;
        public string[] variableModificationsFirstSearch;
        public bool hasAdditionalVariableModifications;
        public string[][] additionalVariableModifications;
        public string[][] additionalVariableModificationProteins;
        public bool matchLibraryFromFile;
        public string libraryFile;
        public double matchLibraryMassTolPpm;
        public double matchLibraryTimeTolMin;
        public double matchLabelTimeTolMin;
        public double reporterMassTolerance;
        public bool filterPif;
        public double reporterFraction;
        public double reporterBasePeakRatio;
        public int timsHalfWidth;
        public int timsStep;
        public double timsResolution;
        public bool timsIsobaricLabels;
        public BaseLibS.Ms.CrossLinkingType crossLinkingType;
        public string crossLinker;
        public int minMatchXl;
        public bool crosslinkOnlyIntraProtein;
        public int crosslinkMaxMonoUnsaturated;
        public int crosslinkMaxMonoSaturated;
        public int crosslinkMaxDiUnsaturated;
        public int crosslinkMaxDiSaturated;
        public string[] crosslinkModifications;
        /// <summary>
        /// Held as text so it serializes as a name. The CrosslinkMode property parses it
        /// case-insensitively and falls back to AllProteinsXAllProteins for unknown text.
        /// </summary>
        public string crosslinkMode;
        public string[] crosslinkSites;
        public string[] crosslinkNetworkFiles;
        public ComplementaryReporterType complementaryReporterType;
        /// <summary>
        /// Zero means one library per entry of diaEvidencePaths. Any other value counts as a single
        /// library in GetDiaLibraryCount.
        /// </summary>
        public int diaLibraryType;
        public string[] diaLibraryPaths;
        public string[] diaPeptidePaths;
        public string[] diaEvidencePaths;
        public string[] diaMsmsPaths;
        public double diaInitialPrecMassTolPpm;
        public double diaInitialFragMassTolPpm;
        public double diaCorrThresholdFeatureClustering;
        public double diaPrecTolPpmFeatureClustering;
        public double diaFragTolPpmFeatureClustering;
        public int diaScoreN;
        public double diaMinScore;
        public double diaXgBoostBaseScore;
        public double diaXgBoostSubSample;
        public DiaQuantMethod diaQuantMethod;
        public DiaFeatureQuantMethod diaFeatureQuantMethod;
        public int diaTopNForQuant;
        public double diaMinMsmsIntensityForQuant;
        public double diaTopMsmsIntensityQuantileForQuant;
        public PrecursorFilterType diaPrecursorFilterType;
        public bool diaRtPrediction;
        public bool diaRtPredictionSecondRound;
        public bool diaNoMl;
        public bool diaPermuteRt;
        public bool diaPermuteCcs;
        public bool diaBackgroundSubtraction;
        public double diaBackgroundSubtractionQuantile;
        public double diaBackgroundSubtractionFactor;
        public bool diaLfqWeightedMedian;
        public DiaXgBoostLearningObjective diaXgBoostLearningObjective;
        public int diaMinFragmentOverlapScore;
        public double diaMinPrecursorScore;
        public double diaMinProfileCorrelation;
        public int diaXgBoostMinChildWeight;
        public int diaXgBoostMaximumTreeDepth;
        public int diaXgBoostEstimators;
        public double diaXgBoostGamma;
        public int diaXgBoostMaxDeltaStep;
        public bool diaGlobalMl;
        public bool diaAdaptiveMassAccuracy;
        public double diaMassWindowFactor;

        /// <summary>
        /// Field initializers run before this body, so vals is already filled when the loop indexes
        /// it. A duplicate name in vals therefore fails at construction.
        /// </summary>
        public GroupParams() {
            map = new Dictionary<string, InputParameter>();
            mapIsobaricLabels = new Dictionary<string, InputParameter>();
            // Each parameter goes into map. Those flagged as isobaric label info also go into
            // mapIsobaricLabels.
            foreach (InputParameter ip in vals) {
                map.Add(ip.Name, ip);
                if(ip.IsIsobaricLabelInfo) {
                    mapIsobaricLabels.Add(ip.Name, ip);
                }
            }
        }
        /// <summary>
        /// Parameter descriptors. The first argument is the key used in map, and the second matches
        /// a member of this class, often the int property that wraps an enum field (EnzymeMode,
        /// LfqMode). Many defaults here repeat field initializers below, such as maxCharge 7 and
        /// firstSearchTol 20. Some, such as LfqNormType 1 and DiaQuantMethod 2, have no matching
        /// initializer on their fields, so a freshly constructed object holds 0 there until a value
        /// is assigned.
        /// </summary>
        internal readonly List<InputParameter> vals = new List<InputParameter>() { new InputParameter<int>("msInstrument", "MsInstrument"), new InputParameter<int>("maxCharge", "maxCharge", 7), new InputParameter<int>("minPeakLen", "minPeakLen", 2), new InputParameter<int>("diaMinPeakLen", "diaMinPeakLen", 1),
            new InputParameter<bool>("useMs1Centroids", "useMs1Centroids", true), new InputParameter<bool>("useMs2Centroids", "useMs2Centroids", true), new InputParameter<bool>("cutPeaks", "cutPeaks",true), new InputParameter<int>("gapScans", "gapScans", 1),
            new InputParameter<double>("minTime", "minTime",double.NaN), new InputParameter<double>("maxTime", "maxTime", double.NaN), new InputParameter<string>("matchType", "matchType", "MatchFromAndTo"), new InputParameter<int>("intensityDetermination", "IntensityDetermination") , new InputParameter<double>("centroidMatchTol", "centroidMatchTol", 7.5), new InputParameter<bool>("centroidMatchTolInPpm", "centroidMatchTolInPpm", true), new InputParameter<double>("centroidHalfWidth", "centroidHalfWidth", 7.5),
            new InputParameter<bool>("centroidHalfWidthInPpm", "centroidHalfWidthInPpm", true), new InputParameter<double>("valleyFactor", "valleyFactor", 1.4 ), new InputParameter<double>("isotopeValleyFactor", "isotopeValleyFactor", 1.4), new InputParameter<bool>("advancedPeakSplitting", "advancedPeakSplitting", true), new InputParameter<double>("intensityThresholdMs1", "intensityThresholdMs1", 500), new InputParameter<double>("intensityThresholdMs2", "intensityThresholdMs2", 500 ),
            new InputParameter<string[]>("labelMods", "labelMods"), new InputParameter<string>("lcmsRunType", "LcMsRunType"), new InputParameter<bool>("reQuantify", "reQuantify"), new InputParameter<int>("lfqMode", "LfqMode" ), new InputParameter<int>("lfqNormClusterSize", "lfqNormClusterSize", 80), new InputParameter<int>("lfqMinEdgesPerNode", "lfqMinEdgesPerNode", 3), new InputParameter<int>("lfqAvEdgesPerNode", "lfqAvEdgesPerNode", 6),
            new InputParameter<int>("lfqMaxFeatures", "lfqMaxFeatures", 1000), new InputParameter<double>("neucodeMaxPpm", "neucodeMaxPpm", 2), new InputParameter<double>("neucodeResolution", "neucodeResolution", 10), new InputParameter<bool>("neucodeResolutionInMda", "neucodeResolutionInMda", true),
            new InputParameter<bool>("neucodeInSilicoLowRes", "neucodeInSilicoLowRes", true), new InputParameter<bool>("fastLfq", "fastLfq", true), new InputParameter<bool>("lfqRestrictFeatures", "lfqRestrictFeatures" ), new InputParameter<int>("lfqMinRatioCount", "lfqMinRatioCount", 2),
            new InputParameter<int>("maxLabeledAa", "maxLabeledAa" ), new InputParameter<int>("maxNmods", "maxNmods"), new InputParameter<int>("maxMissedCleavages", "maxMissedCleavages", 2), new InputParameter<byte>("multiplicity", "multiplicity"), new InputParameter<int>("enzymeMode", "EnzymeMode"),

            new InputParameter<int>("complementaryReporterType", "ComplementaryReporterType"), new InputParameter<int>("reporterNormalization", "ReporterNormalization"), new InputParameter<int>("neucodeIntensityMode", "NeucodeIntensityMode"), new InputParameter<string[]>("fixedModifications", "fixedModifications", new string[] {"Carbamidomethyl (C)"}),
            new InputParameter<string[]>("enzymes", "enzymes"), new InputParameter<string[]>("enzymesFirstSearch", "enzymesFirstSearch"), new InputParameter<int>("enzymeModeFirstSearch", "EnzymeModeFirstSearch" ), new InputParameter<bool>("useEnzymeFirstSearch", "useEnzymeFirstSearch"), new InputParameter<bool>("useVariableModificationsFirstSearch", "useVariableModificationsFirstSearch" ),

            new InputParameter<string[]>("variableModifications", "variableModifications"), new InputParameter<bool>("useMultiModification", "useMultiModification"), new InputParameter<string[]>("multiModifications", "multiModifications", new string[0]), new InputParameter<IsobaricLabelInfo[]>("isobaricLabels", "isobaricLabels"), 
            new InputParameter<string[]>("neucodeLabels", "neucodeLabels", new string[0]),new InputParameter<string[]>("variableModificationsFirstSearch", "variableModificationsFirstSearch"), new InputParameter<bool>("hasAdditionalVariableModifications", "hasAdditionalVariableModifications" ), new InputParameter<string[][]>("additionalVariableModifications", "additionalVariableModifications"), new InputParameter<string[][]>("additionalVariableModificationProteins", "additionalVariableModificationProteins" ), 
            new InputParameter<bool>("doMassFiltering", "doMassFiltering", true), new InputParameter<double>("firstSearchTol", "firstSearchTol", 20 ), new InputParameter<double>("mainSearchTol", "mainSearchTol", 4.5), new InputParameter<bool>("searchTolInPpm", "searchTolInPpm", true), new InputParameter<double>("isotopeMatchTol", "isotopeMatchTol", 2), new InputParameter<bool>("isotopeMatchTolInPpm", "isotopeMatchTolInPpm", true), new InputParameter<double>("isotopeTimeCorrelation", "isotopeTimeCorrelation", 0.6 ),
            new InputParameter<double>("theorIsotopeCorrelation", "theorIsotopeCorrelation", 0.6), new InputParameter<bool>("checkMassDeficit", "checkMassDeficit", true), new InputParameter<bool>("recalibrationInPpm", "recalibrationInPpm", true), new InputParameter<bool>("intensityDependentCalibration", "intensityDependentCalibration", true ), new InputParameter<double>("minScoreForCalibration", "minScoreForCalibration", 70 ), new InputParameter<bool>("matchLibraryFile", "matchLibraryFromFile"), new InputParameter<string>("libraryFile", "libraryFile"), new InputParameter<double>("matchLibraryMassTolPpm", "matchLibraryMassTolPpm"), new InputParameter<double>("matchLibraryTimeTolMin", "matchLibraryTimeTolMin"), new InputParameter<double>("matchLabelTimeTolMin", "matchLabelTimeTolMin"),
            new InputParameter<double>("reporterMassTolerance", "reporterMassTolerance"), new InputParameter<double>("reporterPif", "reporterPif", 0.75), new InputParameter<bool>("filterPif", "filterPif"), new InputParameter<double>("reporterFraction", "reporterFraction"), new InputParameter<double>("reporterBasePeakRatio", "reporterBasePeakRatio"), new InputParameter<int>("timsHalfWidth", "timsHalfWidth"), 
            new InputParameter<int>("timsStep", "timsStep"), new InputParameter<double>("timsResolution", "timsResolution"),
            new InputParameter<double>("timsMinMsmsIntensity", "timsMinMsmsIntensity", 1.5), new InputParameter<bool>("timsRemovePrecursor", "timsRemovePrecursor", true), new InputParameter<bool>("timsIsobaricLabels", "timsIsobaricLabels"), new InputParameter<bool>("timsCollapseMsms", "timsCollapseMsms", true),
            
            new InputParameter<int>("crossLinkingType", "CrossLinkingType", 0), new InputParameter<string>("crossLinker", "crossLinker"), new InputParameter<int>("minMatchXl", "minMatchXl"), new InputParameter<int>("minPairedPepLenXl", "minPairedPepLenXl", 6), new InputParameter<bool>("crosslinkOnlyIntraProtein", "crosslinkOnlyIntraProtein"), new InputParameter<int>("crosslinkMaxMonoUnsaturated", "crosslinkMaxMonoUnsaturated"), new InputParameter<int>("crosslinkMaxMonoSaturated", "crosslinkMaxMonoSaturated"),
            new InputParameter<int>("crosslinkMaxDiUnsaturated", "crosslinkMaxDiUnsaturated"), new InputParameter<int>("crosslinkMaxDiSaturated", "crosslinkMaxDiSaturated"), new InputParameter<string[]>("crosslinkModifications", "crosslinkModifications"), 
            new InputParameter<FastaFileInfo[]>("crosslinkFastaFiles", "crosslinkFastaFiles", new FastaFileInfo[0]), new InputParameter<string[]>("crosslinkSites", "crosslinkSites"), new InputParameter<string[]>("crosslinkNetworkFiles", "crosslinkNetworkFiles"),
            new InputParameter<string>("crosslinkMode", "crosslinkMode", "PeptidesWithCleavedLinker"),

            new InputParameter<bool>("peakRefinement", "peakRefinement", false), new InputParameter<bool>("isobaricSumOverWindow", "isobaricSumOverWindow", true), new InputParameter<double>("isobaricWeightExponent", "isobaricWeightExponent", 0.75),

            new InputParameter<int>("diaLibraryType", "diaLibraryType", 0), new InputParameter<string[]>("diaLibraryPaths", "diaLibraryPaths"), new InputParameter<string[]>("diaPeptidePaths", "diaPeptidePaths"), new InputParameter<string[]>("diaEvidencePaths", "diaEvidencePaths"), new InputParameter<string[]>("diaMsmsPaths", "diaMsmsPaths"), 
            new InputParameter<double>("diaInitialPrecMassTolPpm", "diaInitialPrecMassTolPpm"), new InputParameter<double>("diaInitialFragMassTolPpm", "diaInitialFragMassTolPpm"), new InputParameter<double>("diaCorrThresholdFeatureClustering", "diaCorrThresholdFeatureClustering"), new InputParameter<double>("diaPrecTolPpmFeatureClustering", "diaPrecTolPpmFeatureClustering"), new InputParameter<double>("diaFragTolPpmFeatureClustering", "diaFragTolPpmFeatureClustering"), new InputParameter<int>("diaScoreN", "diaScoreN"), new InputParameter<double>("diaMinScore", "diaMinScore"), 
            new InputParameter<double>("diaXgBoostBaseScore", "diaXgBoostBaseScore"), new InputParameter<double>("diaXgBoostSubSample", "diaXgBoostSubSample"),


            new InputParameter<int>("centroidPosition", "CentroidPosition", 0), new InputParameter<int>("diaQuantMethod", "DiaQuantMethod", 2), new InputParameter<int>("diaFeatureQuantMethod", "DiaFeatureQuantMethod", 2), new InputParameter<int>("lfqNormType", "LfqNormType", 1), 
            new InputParameter<int>("diaTopNForQuant", "diaTopNForQuant"), new InputParameter<double>("diaMinMsmsIntensityForQuant", "diaMinMsmsIntensityForQuant"), new InputParameter<double>("diaTopMsmsIntensityQuantileForQuant", "diaTopMsmsIntensityQuantileForQuant"), new InputParameter<int>("diaPrecursorFilterType", "DiaPrecursorFilterType", 1), new InputParameter<int>("diaMinFragmentOverlapScore", "diaMinFragmentOverlapScore"), 
            new InputParameter<double>("diaMinPrecursorScore", "diaMinPrecursorScore"), new InputParameter<double>("diaMinProfileCorrelation", "diaMinProfileCorrelation"), 
            new InputParameter<int>("diaXgBoostMinChildWeight", "diaXgBoostMinChildWeight"), new InputParameter<int>("diaXgBoostMaximumTreeDepth", "diaXgBoostMaximumTreeDepth"), new InputParameter<int>("diaXgBoostEstimators", "diaXgBoostEstimators"), new InputParameter<double>("diaXgBoostGamma", "diaXgBoostGamma"), new InputParameter<int>("diaXgBoostMaxDeltaStep", "diaXgBoostMaxDeltaStep"), 
            new InputParameter<bool>("diaGlobalMl", "diaGlobalMl"), new InputParameter<bool>("diaAdaptiveMassAccuracy", "diaAdaptiveMassAccuracy"), new InputParameter<double>("diaMassWindowFactor", "diaMassWindowFactor"),
            new InputParameter<bool>("diaRtPrediction", "diaRtPrediction"), new InputParameter<bool>("diaRtPredictionSecondRound", "diaRtPredictionSecondRound"), new InputParameter<bool>("diaNoMl", "diaNoMl"), new InputParameter<bool>("diaPermuteRt", "diaPermuteRt"), new InputParameter<bool>("diaPermuteCcs", "diaPermuteCcs"), new InputParameter<bool>("diaBackgroundSubtraction", "diaBackgroundSubtraction"),
            new InputParameter<double>("diaBackgroundSubtractionQuantile", "diaBackgroundSubtractionQuantile"), new InputParameter<double>("diaBackgroundSubtractionFactor", "diaBackgroundSubtractionFactor"), new InputParameter<bool>("diaLfqWeightedMedian", "diaLfqWeightedMedian"),

        };

        /// <summary>
        /// Field defaults for settings that vals also lists with a default. A change to one of
        /// these values should be mirrored in the matching vals entry.
        /// </summary>
        public int lfqMinEdgesPerNode = 3;
        public int lfqAvEdgesPerNode = 6;
        public int lfqMaxFeatures = 1000;
        public double neucodeMaxPpm = 2;
        public double neucodeResolution = 10;
        public bool neucodeResolutionInMda = true;
        public bool neucodeInSilicoLowRes = true;
        public bool fastLfq = true;
        public int lfqNormClusterSize = 80;
        public int lfqMinRatioCount = 2;
        public int maxMissedCleavages = 2;
        public bool isobaricSumOverWindow = true;
        public string[] fixedModifications = new string[] { "Carbamidomethyl (C)" };
        public string[] multiModifications = new string[0];
        public string[] neucodeLabels = new string[0];
        public bool doMassFiltering = true;
        public double firstSearchTol = 20;
        public double mainSearchTol = 4.5;
        public bool searchTolInPpm = true;
        public double isotopeMatchTol = 2;
        public bool isotopeMatchTolInPpm = true;
        public double isotopeTimeCorrelation = 0.6;
        public double theorIsotopeCorrelation = 0.6;
        public bool checkMassDeficit = true;
        public bool recalibrationInPpm = true;
        public bool intensityDependentCalibration = true;
        public double minScoreForCalibration = 70;
        public double reporterPif = 0.75;
        public double timsMinMsmsIntensity = 1.5;
        public bool timsRemovePrecursor = true;
        public bool timsCollapseMsms = true;
        public int minPairedPepLenXl = 6;
        public FastaFileInfo[] crosslinkFastaFiles = new FastaFileInfo[0];
        /// <summary>
        /// Enum fields from here on are exposed as ints through the properties below, for callers
        /// that store plain values.
        /// </summary>
        public ReporterNormalization reporterNormalization = MsLib.Data.Protein.ReporterNormalization.None;
        public double isobaricWeightExponent = 0.75;
        public LfqMode lfqMode = MsLib.Data.Protein.LfqMode.Lfq;
        public EnzymeMode enzymeMode = BaseLibS.Mol.EnzymeMode.Specific;
        public NeucodeIntensityMode neucodeIntensityMode = DorleRaLibS.Domains.Peptides.Neucode.NeucodeIntensityMode.MaxElution;
        public EnzymeMode enzymeModeFirstSearch = BaseLibS.Mol.EnzymeMode.Specific;
        /// <summary>
        /// Selected run type. Several members branch on equality with LcmsRunTypes.neuCode, and
        /// IsReporterIon and HasMultipleIntensities branch on its flags.
        /// </summary>
        public LcmsRunType lcmsRunType = LcmsRunTypes.standard;
        public int maxCharge = 7;
        public int minPeakLen = 2;
        public int diaMinPeakLen = 1;
        public bool useMs1Centroids = true;
        public bool useMs2Centroids = true;
        public bool cutPeaks = true;
        public int gapScans = 1;
        public double minTime = double.NaN;
        public double maxTime = double.NaN;
        public string matchType = "MatchFromAndTo";
        public double centroidMatchTol = 7.5;
        public bool centroidMatchTolInPpm = true;
        public double centroidHalfWidth = 7.5;
        public bool centroidHalfWidthInPpm = true;
        public double valleyFactor = 1.4;
        public double isotopeValleyFactor = 1.4;
        public bool advancedPeakSplitting = true;
        public double intensityThresholdMs1 = 500;
        public double intensityThresholdMs2 = 500;
        public IntensityDetermination intensityDetermination = BaseLibS.Ms.IntensityDetermination.Sum;
        public CentroidPosition centroidPosition = BaseLibS.Ms.CentroidPosition.Center;
        public MsInstrument msInstrument = MsInstruments.thermoOrbi;

        /// <summary>
        /// Guards the one-time build of labelInfoMap in GetLabelInfoMap.
        /// </summary>
        private readonly object locker = new object();

        /// <summary>
        /// Exposes the run type by name. An unknown name is not an error: the setter falls back to
        /// LcmsRunTypes.standard.
        /// </summary>
        public string LcMsRunType {
            get { return lcmsRunType.Name; }
            set { lcmsRunType = LcmsRunTypes.GetTypeFromName(value) ?? LcmsRunTypes.standard; }
        }
        /// <summary>
        /// These int wrappers cast both ways without range checks, so any integer is accepted and
        /// stored even if it matches no named enum member.
        /// </summary>
        public int LfqMode {
            get {
                return (int)lfqMode;
            }
            set {
                lfqMode = (LfqMode)value;
            }
        }
        public int DiaQuantMethod {
            get {
                return (int)diaQuantMethod;
            }
            set {
                diaQuantMethod = (DiaQuantMethod)value;
            }
        }
        public int DiaFeatureQuantMethod {
            get {
                return (int)diaFeatureQuantMethod;
            }
            set {
                diaFeatureQuantMethod = (DiaFeatureQuantMethod)value;
            }
        }

        public int CrossLinkingType {
            get {
                return (int)crossLinkingType;
            }
            set {
                crossLinkingType = (BaseLibS.Ms.CrossLinkingType)value;
            }
        }
        public int LfqNormType {
            get {
                return (int)lfqNormType;
            }
            set {
                lfqNormType = (LfqNormType)value;
            }
        }
        public int DiaPrecursorFilterType {
            get {
                return (int)diaPrecursorFilterType;
            }
            set {
                diaPrecursorFilterType = (PrecursorFilterType)value;
            }
        }
        public int DiaXgBoostLearningObjective {
            get {
                return (int)diaXgBoostLearningObjective;
            }
            set {
                diaXgBoostLearningObjective = (DiaXgBoostLearningObjective)value;
            }
        }
        public int EnzymeMode {
            get {
                return (int)enzymeMode;
            }
            set {
                enzymeMode = (EnzymeMode)value;
            }
        }
        public int ComplementaryReporterType {
            get {
                return (int)complementaryReporterType;
            }
            set {
                complementaryReporterType = (ComplementaryReporterType)value;
            }
        }
        public int ReporterNormalization {
            get {
                return (int)reporterNormalization;
            }
            set {
                reporterNormalization = (ReporterNormalization)value;
            }
        }
        public double IsobaricWeightExponent {
            get {
                return isobaricWeightExponent;
            }
            set {
                isobaricWeightExponent = value;
            }
        }
        public int NeucodeIntensityMode {
            get {
                return (int)neucodeIntensityMode;
            }
            set {
                neucodeIntensityMode = (NeucodeIntensityMode)value;
            }
        }
        public int EnzymeModeFirstSearch {
            get {
                return (int)enzymeModeFirstSearch;
            }
            set {
                enzymeModeFirstSearch = (EnzymeMode)value;
            }
        }
        /// <summary>
        /// For NeuCode runs, the channel count is the number of label groups from GetNeucodeLabels
        /// (distinct rounded delta masses). Otherwise it is the stored multiplicity field.
        /// </summary>
        public byte Multiplicity {
            get {
                if (Equals(lcmsRunType, LcmsRunTypes.neuCode)) {
                    return (byte)GetNeucodeLabels().Length;
                }
                return multiplicity;
            }
        }
        /// <summary>
        /// Round-trips through the crosslinkMode string using the two converters at the end of this
        /// class.
        /// </summary>
        public CrosslinkMode CrosslinkMode {
            get {
                return StringToCrosslinkMode(crosslinkMode);
            }
            set {
                crosslinkMode = CrosslinkModeToString(value);
            }
        }

        /// <summary>
        /// True except in one case: a two-channel setup whose second label set (index 1) holds two
        /// or more labels with exactly the same DeltaMass. For example, heavy labels with delta
        /// masses 8.0 and 8.0 give false, while 8.0 and 10.0 give true. For a two-channel setup it
        /// reads GetLmods()[1], so the label array must have at least two rows.
        /// </summary>
        public bool FilterAacounts {
            get {
                if (multiplicity != 2) {
                    return true;
                }
                LabelModification[][] labs = GetLmods();
                LabelModification[] l = labs[1];
                if (l.Length < 2) {
                    return true;
                }
                HashSet<double> labelMasses = new HashSet<double>();
                foreach (LabelModification lab in l) {
                    double mass = lab.DeltaMass;
                    if (labelMasses.Contains(mass)) {
                        return false;
                    }
                    labelMasses.Add(mass);
                }
                return true;

            }
        }
        /// <summary>
        /// Number of distinct reporter masses in the validated isobaric table. Invalid label
        /// definitions make it throw rather than return 0.
        /// </summary>
        public int ReporterMultiplicity {
            get {
                double[] masses;
                string[] spec;
                Modification[][] reprMods;
                double[,] corrections;
                GetIsobaricLabels(out masses, out spec, out reprMods, out corrections);
                return masses.Length;
            }
        }
        /// <summary>
        /// Empty unless useMultiModification is set. Otherwise it returns multiModifications in
        /// their original order, minus any name already present in variableModifications, so no
        /// modification is passed to the search both ways.
        /// </summary>
        public string[] MultiModifications {
            get {
                if (!useMultiModification) {
                    return new string[0];
                };
                // Building a set from variableModifications throws if that array is null.
                HashSet<string> varMods = new HashSet<string>(variableModifications);
                List<string> l = new List<string>();
                foreach (string s in multiModifications) {
                    if (!varMods.Contains(s)) {
                        l.Add(s);
                    }
                }
                return l.ToArray();
            }
        }


        /// <summary>
        /// Union of the special amino acid letters reported by each selected enzyme. An enzyme name
        /// missing from Tables.Enzymes fails at the indexer.
        /// </summary>
        public IEnumerable<char> SpecialAas {
            get {
                HashSet<char> set = new HashSet<char>();
                foreach (string enz in enzymes) {
                    Enzyme e = Tables.Enzymes[enz];
                    string special = e.GetSpecialAas();
                    for (int i = 0; i < special.Length; i++) {
                        char c = special[i];
                        set.Add(c);
                    }
                }
                return set;
            }
        }

        /// <summary>
        /// Wraps each label name of channel ind in a Modification2. GetLabels is rebuilt on every
        /// access here, so for NeuCode runs the names are the synthetic Mass: names.
        /// </summary>
        public Modification2[] GetModificationsByLabels(int ind) {
            Modification2[] mods = new Modification2[GetLabels()[ind].Length];
            for (int i = 0; i < GetLabels()[ind].Length; i++) {
                mods[i] = new Modification2(GetLabels()[ind][i]);
            }
            return mods;
        }

        /// <summary>
        /// Builds the search-engine parameters. Most values come from this group or from the
        /// run-wide mqpar. When firstSearch is set, the search is narrowed: variable modifications
        /// may be dropped or swapped, enzymes may be swapped, the first-search FASTA list is used
        /// without proteogenomics files, modification count and peptide mass are capped, the
        /// first-search tolerance and combination limit apply, and multi and additional variable
        /// modifications are left out.
        /// </summary>
        public AndromedaParams GetSearchEngineParams(bool firstSearch, DorleRaParams mqpar) {
            string[] varMods = variableModifications;

            // Variable modifications are cleared for the first search whenever the main enzymeMode
            // is not Specific, even if useVariableModificationsFirstSearch is set. That branch is
            // checked first.
            if (firstSearch) {
                if (enzymeMode != BaseLibS.Mol.EnzymeMode.Specific) {
                    varMods = new string[0];
                } else if (useVariableModificationsFirstSearch) {
                    varMods = variableModificationsFirstSearch;
                }
            }
            string[] enz = enzymes;
            EnzymeMode enzymeMode1 = enzymeMode;
            // The first-search enzymes and mode replace the main ones only when
            // useEnzymeFirstSearch is set. Otherwise the first search uses the same digestion as
            // the main search.
            if (firstSearch) {
                if (useEnzymeFirstSearch) {
                    enz = enzymesFirstSearch;
                    enzymeMode1 = enzymeModeFirstSearch;
                }
            }
            BaseLibS.Mol.FastaFileInfo[] files = mqpar.fastaFiles;
            BaseLibS.Mol.FastaFileInfo[] filesProt = mqpar.fastaFilesProteogenomics;
            if (firstSearch) {
                files = mqpar.FastaFilesFirstSearch;
                filesProt = new FastaFileInfo[0];
            }
            int maxNmods = this.maxNmods;
            // Capped at 2 for the first search. For example, maxNmods 5 becomes 2, and maxNmods 1
            // stays 1.
            if (firstSearch) {
                maxNmods = Math.Min(2, maxNmods);
            }
            double mainSearchTol = this.mainSearchTol;
            if (firstSearch) {
                mainSearchTol = this.firstSearchTol;
            }
            bool massInPpm = searchTolInPpm;
            // The NeuCode override comes after the first-search swap, so it applies to both
            // searches and also forces ppm units.
            if (Equals(lcmsRunType, LcmsRunTypes.neuCode)) {
                mainSearchTol = 100;//do not filter here, only in neucodeintput, thats because quant dimensions not known yet
                massInPpm = true;
            }
            int maxCombi = mqpar.mainSearchMaxCombinations;
            if (firstSearch) {
                maxCombi = DorleRaPConstants.firstSearchMaxCombinations;
            }
            double maxPepMass = mqpar.maxPeptideMass;
            if (firstSearch) {
                // A main-search limit of 6000 becomes 4000 for the first search, while 3000 stays
                // 3000.
                maxPepMass = Math.Min(4000, maxPepMass);
            }
            string[] fixedMods = fixedModifications;
            // For reporter-ion runs the lightest reporter labels are searched as extra fixed
            // modifications appended to the configured ones. Invalid isobaric labels throw here.
            if (IsReporterIon()) {
                string[] reporters = Modification.ToStrings(GetLightestReporterMods());
                fixedMods = ArrayUtils.Concat(fixedMods, reporters);
            }
            // The first search always uses reverted decoys, whatever decoy mode mqpar selects.
            DecoyMode decoyMode = mqpar.DecoyMode;
            if (firstSearch) {
                decoyMode = DecoyMode.revert;//bug in andromeda
            }
            VariationMode variationMode = mqpar.variationMode;
            if (firstSearch) {
                variationMode = VariationMode.none;
            }

            // Argument order must match the AndromedaParams constructor. The flag for additional
            // variable modifications is forced off for the first search, and the matching arrays
            // are passed as empty.
            return new AndromedaParams(enz, enzymeMode1, mqpar.independentEnzymes, maxMissedCleavages, varMods, firstSearch ? new string[0] : MultiModifications, fixedMods, files, filesProt, decoyMode, mqpar.includeContaminants, mqpar.SpecialAas, mainSearchTol, massInPpm, maxCombi, hasAdditionalVariableModifications && !firstSearch, firstSearch ? new string[0][] : additionalVariableModifications, firstSearch ? new string[0][] : additionalVariableModificationProteins, maxPepMass, maxNmods, mqpar.minPeptideLengthForUnspecificSearch, mqpar.maxPeptideLengthForUnspecificSearch, maxCharge, variationMode, mqpar.disableMd5, crossLinker, mqpar.andromedaCacheSize, mqpar.cacheBinInds, mqpar.etdIncludeB, mqpar.intensityPredictionsFile, mqpar.intensPred, mqpar.intensPredModelReTrain);
        }

        /// <summary>
        /// Reporter quantification is on for run types flagged IsReporterQuant, and for timsDda
        /// runs when timsIsobaricLabels is set.
        /// </summary>
        public bool IsReporterIon() {
            if (lcmsRunType.IsReporterQuant)
                return true;
            return lcmsRunType.Equals(LcmsRunTypes.timsDda) && timsIsobaricLabels;
        }
        /// <summary>
        /// Variable modifications that target at least one amino acid and are flagged internal.
        /// Unknown names fail at the Tables.Modifications indexer.
        /// </summary>
        public Modification[] GetInternalModifications() {
            List<Modification> mods = new List<Modification>();
            foreach (string s in variableModifications) {
                Modification m = Tables.Modifications[s];
                if (m.AaCount > 0 && m.IsInternal) {
                    mods.Add(m);
                }
            }
            return mods.ToArray();
        }
        /// <summary>
        /// Variable modifications flagged as N-terminal step modifications, in configured order.
        /// </summary>
        public Modification[] GetNtermStepModifications() {
            List<Modification> mods = new List<Modification>();
            foreach (string s in variableModifications) {
                Modification m = Tables.Modifications[s];
                if (m.IsNterminalStep) {
                    mods.Add(m);
                }
            }
            return mods.ToArray();
        }
        /// <summary>
        /// Variable modifications flagged as C-terminal step modifications, in configured order.
        /// </summary>
        public Modification[] GetCtermStepModifications() {
            List<Modification> mods = new List<Modification>();
            foreach (string s in variableModifications) {
                Modification m = Tables.Modifications[s];
                if (m.IsCterminalStep) {
                    mods.Add(m);
                }
            }
            return mods.ToArray();
        }

        /// <summary>
        /// Letters of the labeled amino acids from GetLabeledAAs, in the same order.
        /// </summary>
        public char[] GetCharLabeledAAs() {
            AminoAcid[] aas = GetLabeledAAs();
            char[] chars = new char[aas.Length];
            for (int i = 0; i < aas.Length; i++) {
                chars[i] = aas[i].Letter;
            }
            return chars;
        }

        /// <summary>
        /// Scans the first multiplicity label channels and collects the amino acid each label
        /// names. The result follows HashSet enumeration order, so callers should not rely on it.
        /// </summary>
        private AminoAcid[] GetLabeledAAs() {
            HashSet<AminoAcid> set = new HashSet<AminoAcid>();
            for (int i = 0; i < multiplicity; i++) {
                foreach (string lab in GetLabels()[i]) {
                    AminoAcid aa = LabelModification.GetAminoAcidFromLabel(lab);
                    if (!set.Contains(aa)) {
                        set.Add(aa);
                    }
                }
            }
            return set.ToArray();
        }
        /// <summary>
        /// Delegates to MolUtil.CalcAllAas with the current label sets, so NeuCode runs pass the
        /// synthetic Mass: names.
        /// </summary>
        public AminoAcid[] GetAllAas() {
            return MolUtil.CalcAllAas(GetLabels());
        }
        /// <summary>
        /// Row 0 of the representative blocks. CalcModificationBlocks sorts those rows by the
        /// column-0 delta mass, so this is the lightest label of each specificity.
        /// </summary>
        public BaseLibS.Mol.Modification[] GetLightestReporterMods() {
            Modification[][] reprMods;
            double[] masses;
            string[] spec;
            double[,] corrections;
            GetIsobaricLabels(out masses, out spec, out reprMods, out corrections);
            return reprMods[0];
        }

        /// <summary>
        /// Reporter m/z values (reporter mass plus a proton) sorted ascending. Returns null instead
        /// of throwing when the label definitions fail validation or lookup.
        /// </summary>
        public double[] GetIsobaricLabelMasses() {
            try {
                double[] masses;
                string[] spec;
                Modification[][] reprMods;
                double[,] corrections;

                GetIsobaricLabels(out masses, out spec, out reprMods, out corrections);
                return masses;
            } catch (Exception) {
                return null;
            }
        }
        /// <summary>
        /// Instance entry point that supplies this group's isobaricLabels and label-info map to the
        /// static overloads.
        /// </summary>
        public Modification[,] GetIsobaricLabels(out double[] allMasses, out string[] allSpecificities, out Modification[][] representativeMods, out double[,] correction) {
            return GetIsobaricLabels(out allMasses, out allSpecificities, out representativeMods, out correction, isobaricLabels, GetLabelInfoMap());
        }
        /// <summary>
        /// Converts the IsobaricLabelInfo entries to modifications through Tables.ToModifications,
        /// then runs the full validation.
        /// </summary>
        public static Modification[,] GetIsobaricLabels(out double[] allMasses, out string[] allSpecificities, out Modification[][] representativeMods, out double[,] correction, IsobaricLabelInfo[] isobaricLabels, Dictionary<string, IsobaricLabelInfo> labelInfo) {
            return GetIsobaricLabels(out allMasses, out allSpecificities, out representativeMods, out correction, Tables.ToModifications(isobaricLabels), labelInfo);
        }
        /// <summary>
        /// Same as above, starting from modification names.
        /// </summary>
        public static Modification[,] GetIsobaricLabels(out double[] allMasses, out string[] allSpecificities, out Modification[][] representativeMods, out double[,] correction, string[] isoLabels, Dictionary<string, IsobaricLabelInfo> labelInfo) {
            Modification[] mods = Tables.ToModifications(isoLabels);
            return GetIsobaricLabels(out allMasses, out allSpecificities, out representativeMods, out correction, mods, labelInfo);
        }
        /// <summary>
        /// Short form for callers that only need the table. No labels gives an empty 0-by-2 array
        /// without validating anything.
        /// </summary>
        public static Modification[,] GetIsobaricLabels(string[] isoLabels, Dictionary<string, BaseLibS.Mol.IsobaricLabelInfo> labelInfo) {
            if (isoLabels.Length == 0) {
                return new BaseLibS.Mol.Modification[0, 2];
            }
            Modification[] mods = Tables.ToModifications(isoLabels);
            double[] allMasses; string[] allSpecificities; BaseLibS.Mol.Modification[][] representativeMods; double[,] correction;
            return GetIsobaricLabels(out allMasses, out allSpecificities, out representativeMods, out correction, mods, labelInfo);
        }
        /// <summary>
        /// Checks the isobaric labels and lays them out as a table with one row per distinct
        /// reporter mass and one column per distinct specificity (an amino acid letter, "-N" or
        /// "-C"). Each label must have an Anywhere, AnyNterm or AnyCterm position, exactly
        /// one site, exactly one diagnostic ion and no neutral losses. Anything else throws.
        /// </summary>
        public static Modification[,] GetIsobaricLabels(out double[] allMasses, out string[] allSpecificities, out Modification[][] representativeMods, out double[,] correction, Modification[] isoLabels, Dictionary<string, IsobaricLabelInfo> labelInfo) {
            // First pass: validates each label and records its specificity and reporter mass at
            // the label's index.
            string[] specificities = new string[isoLabels.Length];
            double[] reporterMasses = new double[isoLabels.Length];
            for (int i = 0; i < isoLabels.Length; i++) {
                Modification label = isoLabels[i];
                if (label.Position != BaseLibS.Mol.ModificationPosition.Anywhere && label.Position != BaseLibS.Mol.ModificationPosition.AnyNterm && label.Position != BaseLibS.Mol.ModificationPosition.AnyCterm) {
                    throw new Exception("Illegal isobaric label: " + label.Name);
                }
                if (label.Sites.Length != 1) {
                    throw new Exception("Illegal isobaric label: " + label.Name);
                }
                ModificationSite site = label.Sites[0];
                if (site.diagnostic_collection.Length != 1) {
                    throw new Exception("Illegal isobaric label: " + label.Name);
                }
                // Specificity is taken before the neutral-loss check. Either way a label with
                // neutral losses still throws before its mass is read.
                specificities[i] = GetSpecificity(label);
                if (site.neutralloss_collection != null && site.neutralloss_collection.Length > 0) {
                    throw new Exception("Illegal isobaric label: " + label.Name);
                }
                reporterMasses[i] = GetReporterMass(label);
            }
            // Both arrays are later searched with Array.BinarySearch, which needs ascending order,
            // so this code relies on UniqueValues returning sorted distinct values.
            allSpecificities = specificities.UniqueValues();
            allMasses = reporterMasses.UniqueValues();
            // Every reporter mass must exist for every specificity. For example, 6 masses on K and
            // N-term need exactly 12 labels. Any other count throws.
            if (allSpecificities.Length * allMasses.Length != isoLabels.Length) {
                throw new Exception("Illegal isobaric labels.");
            }
            // Rows are reporter masses and columns are specificities. Each label is placed by the
            // sorted position of its mass and specificity.
            Modification[,] mods = new Modification[allMasses.Length, allSpecificities.Length];
            foreach (Modification label in isoLabels) {
                string spec = GetSpecificity(label);
                double reporterMass = GetReporterMass(label);
                int indMass = Array.BinarySearch(allMasses, reporterMass);
                int indSpec = Array.BinarySearch(allSpecificities, spec);
                mods[indMass, indSpec] = label;
            }
            // The count check does not rule out two labels landing in the same cell, which would
            // leave another cell empty, so the table is scanned for gaps. Within a column, each
            // label's delta mass must also stay within 0.1 of row 0, which keeps the labels of one
            // specificity isobaric.
            for (int j = 0; j < mods.GetLength(1); j++) {
                for (int i = 0; i < mods.GetLength(0); i++) {
                    if (mods[i, j] == null) {
                        throw new Exception("Illegal isobaric labels.");
                    }
                    if (i > 0) {
                        if (Math.Abs(mods[i, j].DeltaMass - mods[0, j].DeltaMass) > 0.1) {
                            throw new Exception("Illegal isobaric labels.");
                        }
                    }
                }
            }
            // The returned reporter masses become singly protonated ions. They are then truncated
            // to integer nominal masses. For example, 130.2 plus about 1.007 gives 131.207, and
            // the nominal mass is 131.
            for (int i = 0; i < allMasses.Length; i++) {
                allMasses[i] += BaseLibS.Mol.Molecule.massProton;
            }
            int[] massesRounded = new int[allMasses.Length];
            for (int i = 0; i < massesRounded.Length; i++) {
                massesRounded[i] = (int)allMasses[i];
            }
            // Derives each row's family letter, the representative label blocks and the isotope
            // correction matrix from the filled table.
            var nc = GetNc(mods);
            representativeMods = CalcModificationBlocks(mods);
            // The tmtLike flag comes from the label info of the label at row 0, column 0. It
            // defaults to true when labelInfo is null or there are no rows. With labelInfo given,
            // that label's name must be a key in it.
            correction = GetCorrection(mods, massesRounded, nc, (mods.GetLength(0) > 0 ? labelInfo?[mods[0, 0].Name] : null)?.tmtLike ?? true, labelInfo);
            return mods;
        }

        /// <summary>
        /// One family letter per row. If every row's column-0 label name ends in C or N
        /// (case-insensitive), that last letter is used. Otherwise every row gets 'C'. Corrections
        /// are linked only between rows that share a letter.
        /// </summary>
        private static char[] GetNc(Modification[,] mods) {
            bool isNcMod = CalcIsNcMod(mods);
            char[] nc = new char[mods.GetLength(0)];
            for (int i = 0; i < nc.Length; i++) {
                if (isNcMod) {
                    string name = mods[i, 0].Name.ToUpper();
                    nc[i] = name[name.Length - 1];
                } else {
                    nc[i] = 'C';
                }
            }
            return nc;
        }

        /// <summary>
        /// True only if every column-0 label name ends with C or N after upper-casing. It is also
        /// true when there are no rows.
        /// </summary>
        private static bool CalcIsNcMod(Modification[,] mods) {
            for (int i = 0; i < mods.GetLength(0); i++) {
                string name = mods[i, 0].Name.ToUpper();
                if (!name.EndsWith("C") && !name.EndsWith("N")) {
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Builds a square matrix over the reporter rows. Column i spreads channel i's signal over
        /// the channels at nominal masses -2, -1, +1 and +2 in the same family, with the remainder
        /// on the diagonal. Percent factors come from labelInfo, or stay zero without it.
        /// </summary>
        private static double[,] GetCorrection(Modification[,] mods, int[] nominalMasses, char[] nc, bool tmtLike, Dictionary<string, IsobaricLabelInfo> labelInfo) {
            int lex = mods.GetLength(0);
            double[,] cor = new double[lex, lex];
            if (lex == 0) {
                return cor;
            }
            for (int i = 0; i < lex; i++) {
                Modification mod = mods[i, 0];
                double correctionFactorM2 = 0, correctionFactorM1 = 0, correctionFactorP1 = 0, correctionFactorP2 = 0;
                if (labelInfo != null) {
                    var m = labelInfo[mod.Name];
                    correctionFactorM2 = m.correctionFactorM2 / 100.0;
                    correctionFactorM1 = m.correctionFactorM1 / 100.0;
                    correctionFactorP1 = m.correctionFactorP1 / 100.0;
                    correctionFactorP2 = m.correctionFactorP2 / 100.0;
                }
                double correctionFactor0;
                // With tmtLike, all five factors are scaled so they sum to 1. For example, M1 = 1%
                // and P1 = 5% give a sum of 1.06, so the diagonal is 1/1.06 ≈ 0.943, M1 ≈ 0.0094
                // and P1 ≈ 0.0472. Otherwise the given fractions stay as they are and the diagonal
                // takes what is left: 1 - 0.06 = 0.94.
                if (tmtLike) {
                    correctionFactor0 = 1;
                    double sum = correctionFactorM2 + correctionFactorM1 + correctionFactorP1 + correctionFactorP2 + correctionFactor0;
                    correctionFactor0 /= sum;
                    correctionFactorM2 /= sum; correctionFactorM1 /= sum; correctionFactorP1 /= sum; correctionFactorP2 /= sum;
                } else {
                    correctionFactor0 = 1 - correctionFactorM2 - correctionFactorM1 - correctionFactorP1 - correctionFactorP2;
                }
                //fraction of peptides merging into i as specified by [i]
                int[] inds = nominalMasses.IndicesOf(nominalMasses[i] - 2);
                if (inds.Length > 0) {
                    int j = GetCorrectIndex(inds, nc, nc[i]);
                    if (j >= 0) {
                        cor[j, i] = correctionFactorM2;
                    }
                }
                inds = nominalMasses.IndicesOf(nominalMasses[i] - 1);
                if (inds.Length > 0) {
                    int j = GetCorrectIndex(inds, nc, nc[i]);
                    if (j >= 0) {
                        cor[j, i] = correctionFactorM1;
                    }
                }
                inds = nominalMasses.IndicesOf(nominalMasses[i] + 1);
                if (inds.Length > 0) {
                    int j = GetCorrectIndex(inds, nc, nc[i]);
                    if (j >= 0) {
                        cor[j, i] = correctionFactorP1;
                    }
                }
                inds = nominalMasses.IndicesOf(nominalMasses[i] + 2);
                if (inds.Length > 0) {
                    int j = GetCorrectIndex(inds, nc, nc[i]);
                    if (j >= 0) {
                        cor[j, i] = correctionFactorP2;
                    }
                }
                cor[i, i] = correctionFactor0;
            }
            return cor;
        }

        /// <summary>
        /// First candidate index whose family letter equals c, or -1 if there is none.
        /// </summary>
        private static int GetCorrectIndex(int[] inds, char[] nc, char c) {
            foreach (int m in inds) {
                if (nc[m] == c) {
                    return m;
                }
            }
            return -1;
        }

        /// <summary>
        /// Groups the reporter rows by their pattern of delta masses across columns and returns one
        /// representative row per group, ordered by column-0 delta mass. For example, rows whose
        /// (column 0, column 1) delta masses are (A, X), (A, X) and (B, Y) with A &lt; B get ranks
        /// (0,0), (0,0) and (1,1), so keys 0, 0 and 11. Rows 0 and 2 come back as the
        /// representatives.
        /// </summary>
        private static Modification[][] CalcModificationBlocks(Modification[,] mods) {
            int[,] ints = new int[mods.GetLength(0), mods.GetLength(1)];
            // Each column's delta masses are replaced by their rank among that column's distinct
            // values.
            for (int j = 0; j < mods.GetLength(1); j++) {
                double[] masses = new double[mods.GetLength(0)];
                for (int i = 0; i < mods.GetLength(0); i++) {
                    masses[i] = mods[i, j].DeltaMass;
                }
                double[] specificMasses = masses.UniqueValues();
                for (int i = 0; i < mods.GetLength(0); i++) {
                    ints[i, j] = Array.BinarySearch(specificMasses, masses[i]);
                }
            }
            // Column ranks are combined into one key per row, with the rank of column j weighted
            // by 10^j.
            int[] ind = new int[mods.GetLength(0)];
            for (int i = 0; i < mods.GetLength(0); i++) {
                for (int j = 0; j < mods.GetLength(1); j++) {
                    ind[i] += (int)Math.Pow(10, j) * ints[i, j];
                }
            }
            int[] uniqueModifications = ind.UniqueValues();
            int[] indInds = new int[mods.GetLength(0)];
            for (int i = 0; i < indInds.Length; i++) {
                indInds[i] = Array.BinarySearch(uniqueModifications, ind[i]);
            }
            HashSet<int> isIn = new HashSet<int>();
            List<int> ji = new List<int>();
            // Keeps the first row seen for each distinct key, in row order.
            for (int j = 0; j < indInds.Length; j++) {
                if (!isIn.Contains(indInds[j])) {
                    isIn.Add(indInds[j]);
                    ji.Add(j);
                }
            }
            double[] allMasses = new double[ji.Count];
            for (int i = 0; i < allMasses.Length; i++) {
                allMasses[i] = mods[ji[i], 0].DeltaMass;
            }
            // Reorders the kept rows by ascending column-0 delta mass, which is why element 0 is
            // the lightest block.
            int[] os = allMasses.Order();
            ji = ji.SubList(os);
            Modification[][] representativeMods = new Modification[ji.Count][];
            for (int i = 0; i < ji.Count; i++) {
                representativeMods[i] = new Modification[mods.GetLength(1)];
                for (int j = 0; j < mods.GetLength(1); j++) {
                    representativeMods[i][j] = mods[ji[i], j];
                }
            }
            return representativeMods;

        }

        /// <summary>
        /// Mass of the single diagnostic ion of the label's single site. Validation guarantees that
        /// there is exactly one of each.
        /// </summary>
        private static double GetReporterMass(Modification label) {
            BaseLibS.Mol.ModificationSite site = label.Sites[0];
            return site.diagnostic_collection[0].Mass;
        }

        /// <summary>
        /// Terminal labels are keyed "-N" or "-C" whatever their site residue. Anywhere labels are
        /// keyed by their site's amino acid letter.
        /// </summary>
        private static string GetSpecificity(Modification label) {
            var modP = label.Position;
            switch (modP) {
                case ModificationPosition.AnyNterm:
                    return "-N";
                case ModificationPosition.AnyCterm:
                    return "-C";
            }
            ModificationSite site = label.Sites[0];
            return site.Aa.ToString();
        }
        /// <summary>
        /// True if any variable or multi modification targets an amino acid that some label
        /// modification also targets. Label names are resolved through Tables.Modifications,
        /// including the synthetic names that GetLabels builds for NeuCode runs.
        /// </summary>
        public bool LabelsAndVarModsOverlap() {
            var aas = new HashSet<char>();
            foreach (var labs in GetLabels()) {
                foreach (var lab in labs) {
                    Modification m = Tables.Modifications[lab];
                    for (int i = 0; i < m.AaCount; i++) {
                        aas.Add(m.GetAaAt(i));
                    }
                }
            }
            foreach (var v in variableModifications) {
                var m = Tables.Modifications[v];
                for (int i = 0; i < m.AaCount; i++) {
                    if (aas.Contains(m.GetAaAt(i))) {
                        return true;
                    }
                }
            }
            foreach (var v in MultiModifications) {
                var m = Tables.Modifications[v];
                for (int i = 0; i < m.AaCount; i++) {
                    if (aas.Contains(m.GetAaAt(i))) {
                        return true;
                    }
                }
            }
            return false;
        }
        /// <summary>
        /// Each text equals the enum member's name, so StringToCrosslinkMode reads it back
        /// unchanged. A value outside the listed members throws.
        /// </summary>
        private static string CrosslinkModeToString(CrosslinkMode b) {
            switch (b) {
                case CrosslinkMode.AllProteinsXAllProteins:
                    return "AllProteinsXAllProteins";
                case CrosslinkMode.AllProteinsXIdentifiedProteins:
                    return "AllProteinsXIdentifiedProteins";
                case CrosslinkMode.AllProteinsXPeptidesWithMod:
                    return "AllProteinsXPeptidesWithMod";
                case CrosslinkMode.AllProteinsXSpecificProteins:
                    return "AllProteinsXSpecificProteins";
                case CrosslinkMode.AllProteinsXSpecificSites:
                    return "AllProteinsXSpecificSites";
                case CrosslinkMode.IdentifiedProteinsXIdentifiedProteins:
                    return "IdentifiedProteinsXIdentifiedProteins";
                case CrosslinkMode.IdentifiedProteinsXPeptidesWithMod:
                    return "IdentifiedProteinsXPeptidesWithMod";
                case CrosslinkMode.IdentifiedProteinsXSpecificProteins:
                    return "IdentifiedProteinsXSpecificProteins";
                case CrosslinkMode.IdentifiedProteinsXSpecificSites:
                    return "IdentifiedProteinsXSpecificSites";
                case CrosslinkMode.PeptidesWithModXPeptidesWithMod:
                    return "PeptidesWithModXPeptidesWithMod";
                case CrosslinkMode.PeptidesWithModXSpecificProteins:
                    return "PeptidesWithModXSpecificProteins";
                case CrosslinkMode.PeptidesWithModXSpecificSites:
                    return "PeptidesWithModXSpecificSites";
                case CrosslinkMode.SpecificProteinsXSpecificProteins:
                    return "SpecificProteinsXSpecificProteins";
                case CrosslinkMode.SpecificProteinsXSpecificSites:
                    return "SpecificProteinsXSpecificSites";
                case CrosslinkMode.SpecificSitesXSpecificSites:
                    return "SpecificSitesXSpecificSites";
                case CrosslinkMode.ProteinNetwork:
                    return "ProteinNetwork";
            }
            throw new Exception("Never get here.");
        }

        /// <summary>
        /// Matching ignores case. Text that names no mode maps to AllProteinsXAllProteins rather
        /// than throwing.
        /// </summary>
        internal static CrosslinkMode StringToCrosslinkMode(string b) {

            switch (b.ToLower()) {
                case "allproteinsxallproteins":
                    return CrosslinkMode.AllProteinsXAllProteins;
                case "allproteinsxidentifiedproteins":
                    return CrosslinkMode.AllProteinsXIdentifiedProteins;
                case "allproteinsxpeptideswithmod":
                    return CrosslinkMode.AllProteinsXPeptidesWithMod;
                case "allproteinsxspecificproteins":
                    return CrosslinkMode.AllProteinsXSpecificProteins;
                case "allproteinsxspecificsites":
                    return CrosslinkMode.AllProteinsXSpecificSites;
                case "identifiedproteinsxidentifiedproteins":
                    return CrosslinkMode.IdentifiedProteinsXIdentifiedProteins;
                case "identifiedproteinsxpeptideswithmod":
                    return CrosslinkMode.IdentifiedProteinsXPeptidesWithMod;
                case "identifiedproteinsxspecificproteins":
                    return CrosslinkMode.IdentifiedProteinsXSpecificProteins;
                case "identifiedproteinsxspecificsites":
                    return CrosslinkMode.IdentifiedProteinsXSpecificSites;
                case "peptideswithmodxpeptideswithmod":
                    return CrosslinkMode.PeptidesWithModXPeptidesWithMod;
                case "peptideswithmodxspecificproteins":
                    return CrosslinkMode.PeptidesWithModXSpecificProteins;
                case "peptideswithmodxspecificsites":
                    return CrosslinkMode.PeptidesWithModXSpecificSites;
                case "specificproteinsxspecificproteins":
                    return CrosslinkMode.SpecificProteinsXSpecificProteins;
                case "specificproteinsxspecificsites":
                    return CrosslinkMode.SpecificProteinsXSpecificSites;
                case "specificsitesxspecificsites":
                    return CrosslinkMode.SpecificSitesXSpecificSites;
                case "proteinnetwork":
                    return CrosslinkMode.ProteinNetwork;
            }
            return CrosslinkMode.AllProteinsXAllProteins;
        }
        /// <summary>
        /// All NeuCode label names flattened in group order and, within each group, in mass order.
        /// </summary>
        public string[] GetNeucodeLabelsConsecutive() {
            return ArrayUtils.Concat(GetNeucodeLabels());
        }
        /// <summary>
        /// Groups NeuCode labels by delta mass rounded to the nearest integer. Groups are sorted by
        /// that integer, and names inside a group by exact delta mass. For example, delta masses
        /// 8.04, 8.01 and 4.02 give [[4.02], [8.01, 8.04]] as names. Duplicate names are kept.
        /// </summary>
        public string[][] GetNeucodeLabels() {
            var d = new Dictionary<int, List<Modification>>();
            foreach (string neuCodeLabel in neucodeLabels) {
                Modification mod = Tables.Modifications[neuCodeLabel];
                int roundedMass = (int)Math.Round(mod.DeltaMass);
                if (!d.ContainsKey(roundedMass)) {
                    d.Add(roundedMass, new List<Modification>());
                }
                d[roundedMass].Add(mod);
            }
            int[] rm = d.Keys.ToArray();
            Array.Sort(rm);
            string[][] re = new string[rm.Length][];
            for (int i = 0; i < re.Length; i++) {
                var list = d[rm[i]];
                double[] mass = new double[list.Count];
                for (int j = 0; j < mass.Length; j++) {
                    mass[j] = list[j].DeltaMass;
                }
                var ind = mass.Order();
                string[] names = new string[ind.Length];
                for (int j = 0; j < names.Length; j++) {
                    names[j] = list[ind[j]].Name;
                }
                re[i] = names;
            }
            return re;
        }



        /// <summary>
        /// For NeuCode runs, each mass group becomes one channel holding a single synthetic name
        /// built from the amino acid of the first reduced label, the mean delta mass of the reduced
        /// labels and the channel index. The mean goes through the default double-to-string
        /// formatting. Otherwise each labelMods entry is split on ';', so "a;b" gives [a, b] and ""
        /// gives an empty channel.
        /// </summary>
        public string[][] GetLabels() {
            string[][] labs;
            if (Equals(lcmsRunType, LcmsRunTypes.neuCode)) {
                string[][] neuCodeLabels = GetNeucodeLabels();
                string[][] constructedLabels = new string[neuCodeLabels.Length][];
                for (int i = 0; i < neuCodeLabels.Length; i++) {
                    string[] lab = Reduce(neuCodeLabels[i]);
                    char aa = Tables.Modifications[lab[0]].GetAaAt(0);
                    double av = CalcAvMass(lab);
                    string name = "Mass:" + aa + ":" + av + ":" + i;
                    constructedLabels[i] = new[] { name };
                }
                return constructedLabels;
            }
            labs = new string[labelMods.Length][];
            for (int i = 0; i < labs.Length; i++) {
                labs[i] = labelMods[i].Length > 0 ? labelMods[i].Split(';') : new string[0];
            }
            return labs;
        }
        /// <summary>
        /// Parallel to GetLabels, and for NeuCode runs it produces the same synthetic names. Here
        /// each channel carries an AminoAcidLabel with the averaged composition from GetAvComp.
        /// Other labels become AminoAcidLabel objects when internal (first target residue) and
        /// TerminalLabel objects otherwise.
        /// </summary>
        public LabelModification[][] GetLmods() {
            if (Equals(lcmsRunType, LcmsRunTypes.neuCode)) {
                string[][] neuCodeLabels = GetNeucodeLabels();
                LabelModification[][] constructedLabels = new LabelModification[neuCodeLabels.Length][];
                for (int i = 0; i < neuCodeLabels.Length; i++) {
                    string[] lab = Reduce(neuCodeLabels[i]);
                    char aa = Tables.Modifications[lab[0]].GetAaAt(0);
                    string av = GetAvComp(lab);
                    double mass = CalcAvMass(lab);
                    string name = "Mass:" + aa + ":" + mass + ":" + i;
                    constructedLabels[i] = new LabelModification[] { new AminoAcidLabel(name, av, aa) };
                }
                return constructedLabels;
            }
            LabelModification[][] labs = new LabelModification[labelMods.Length][];
            for (int i = 0; i < labs.Length; i++) {
                string[] lab = labelMods[i].Length > 0 ? labelMods[i].Split(';') : new string[0];
                labs[i] = new LabelModification[lab.Length];
                for (int j = 0; j < labs[i].Length; j++) {
                    Modification m = Tables.Modifications[lab[j]];
                    if (m.IsInternal) {
                        labs[i][j] = new AminoAcidLabel(m.Name, m.GetFormula(), m.GetAaAt(0));
                    } else {
                        labs[i][j] = new TerminalLabel(m.Name, m.GetFormula(), m.IsNterminal);
                    }
                }
            }
            return labs;
        }

        /// <summary>
        /// Composition of the one or two reduced labels. A single label keeps its own formula. For
        /// two labels the formulas are summed and then halved atom by atom, giving their mean
        /// composition.
        /// </summary>
        private static string GetAvComp(string[] lab) {
            if (lab.Length == 1) {
                Modification m = Tables.Modifications[lab[0]];
                return m.GetFormula();
            }
            Modification lab0 = Tables.Modifications[lab[0]];
            Modification lab1 = Tables.Modifications[lab[1]];
            string f0 = lab0.GetFormula();
            string f1 = lab1.GetFormula();
            Molecule m0 = new Molecule(f0);
            Molecule m1 = new Molecule(f1);
            Molecule mg = Molecule.Sum(m0, m1);
            // An odd Cx count is made even by adding one C and one Nx while removing one Cx and
            // one N, and an odd Hx count is handled the same way with H and Hx. These swaps leave
            // the total atom count unchanged.
            if (mg.CountAtoms("Cx") % 2 == 1) {
                mg = Molecule.Sum(mg, new Molecule("NxN-1Cx-1C"));
            }
            if (mg.CountAtoms("Hx") % 2 == 1) {
                mg = Molecule.Sum(mg, new Molecule("NxN-1Hx-1H"));
            }
            // Halving is exact only for even counts. Any atom type still odd after the two swaps
            // throws instead of rounding.
            for (int i = 0; i < mg.AtomCount.Length; i++) {
                if (mg.AtomCount[i] % 2 == 1) {
                    throw new Exception("Cannot apply NeuCode labels.");
                }
                mg.AtomCount[i] /= 2;
            }
            return mg.GetEmpiricalFormula();
        }

        /// <summary>
        /// Keeps the middle of a mass-ordered group: indices 1 and 2 of four labels, or index 1 of
        /// three.
        /// </summary>
        private static string[] Reduce(string[] labels) {
            return labels.Length % 2 == 0 ? new[] { labels[labels.Length / 2 - 1], labels[labels.Length / 2] } : new[] { labels[labels.Length / 2] };
        }

        /// <summary>
        /// Arithmetic mean of the delta masses. An empty list gives 0/0, which is NaN for doubles.
        /// </summary>
        private static double CalcAvMass(IList<string> mods) {
            double av = 0;
            foreach (string t in mods) {
                Modification m = Tables.Modifications[t];
                av += m.DeltaMass;
            }
            av /= mods.Count;
            return av;
        }

        /// <summary>
        /// Inverse of the non-NeuCode path of GetLabels: each channel's names are joined with ';'
        /// into labelMods.
        /// </summary>
        public void SetLabels(string[][] val) {
            labelMods = new string[val.Length];
            for (int i = 0; i < labelMods.Length; i++) {
                labelMods[i] = StringUtils.Concat(";", val[i]);
            }
        }

        /// <summary>
        /// Only NeuCode runs get entries. Channel i's synthetic label is keyed by ushort.MaxValue -
        /// 1 - i, so channel 0 gets 65534 and channel 1 gets 65533. This keeps these keys at the
        /// top of the ushort range.
        /// </summary>
        public Dictionary<ushort, Modification2> GetSpecialMods() {
            Dictionary<ushort, Modification2> dict = new Dictionary<ushort, Modification2>();
            if (Equals(lcmsRunType, LcmsRunTypes.neuCode)) {
                string[][] lab = GetLabels();
                for (int i = 0; i < lab.Length; i++) {
                    UInt16 ind = UInt16.MaxValue;
                    ind -= (UInt16)i;
                    ind--;
                    dict.Add(ind, new Modification2(lab[i][0]));
                }
            }
            return dict;
        }
        /// <summary>
        /// Maps each amino acid letter to the internal variable modifications that target it. A
        /// modification that targets several residues is listed under each of them.
        /// </summary>
        public Dictionary<char, Modification[]> GetInternalVariableModifications() {
            Dictionary<char, List<Modification>> dict = new Dictionary<char, List<Modification>>();
            foreach (Modification mod in GetInternalModifications()) {
                for (int i = 0; i < mod.AaCount; i++) {
                    char c = mod.GetAaAt(i);
                    if (!dict.ContainsKey(c)) {
                        dict.Add(c, new List<Modification>());
                    }
                    dict[c].Add(mod);
                }
            }
            Dictionary<char, Modification[]> dict2 = new Dictionary<char, Modification[]>();
            foreach (KeyValuePair<char, List<Modification>> p in dict) {
                dict2.Add(p.Key, p.Value.ToArray());
            }
            return dict2;
        }

        /// <summary>
        /// Maps each residue to the delta mass of its fixed modification. Two fixed modifications
        /// on the same residue make Dictionary.Add throw.
        /// </summary>
        public Dictionary<char, double> GetFixedModificationMasses() {
            Dictionary<char, double> dict = new Dictionary<char, double>();
            foreach (string f in fixedModifications) {
                Modification m = Tables.Modifications[f];
                double mass = m.DeltaMass;
                for (int i = 0; i < m.AaCount; i++) {
                    dict.Add(m.GetAaAt(i), mass);
                }
            }
            return dict;
        }

        /// <summary>
        /// The setter treats the value as a position in the list returned by
        /// MsInstruments.GetAllInstruments(true). The getter returns the instrument's own Index.
        /// </summary>
        public int MsInstrument {
            get {
                return msInstrument.Index;
            }
            set {
                msInstrument = MsInstruments.GetAllInstruments(true)[value];
            }
        }
        public int IntensityDetermination {
            get {
                return (int)intensityDetermination;
            }
            set {
                intensityDetermination = (IntensityDetermination)value;
            }
        }
        public int CentroidPosition {
            get {
                return (int)centroidPosition;
            }
            set {
                centroidPosition = (CentroidPosition)value;
            }
        }
        /// <summary>
        /// These overrides expose the backing fields to BasicGroupParams without conversion.
        /// </summary>
        public override CentroidPosition CentroidPosition1 {
            get {
                return centroidPosition;
            }
        }

        /// <summary>
        /// Exact, case-sensitive match on the four stored names. Any other text throws.
        /// </summary>
        public MatchType GetMatchType() {
            switch (matchType) {
                case "NoMatching": return MatchType.NoMatching;
                case "MatchFrom": return MatchType.MatchFrom;
                case "MatchTo": return MatchType.MatchTo;
                case "MatchFromAndTo": return MatchType.MatchFromAndTo;
            }
            throw new Exception("Never get here.");
        }
        /// <summary>
        /// Writes the same four names GetMatchType reads. Any other enum value throws.
        /// </summary>
        public void SetMatchType(MatchType type) {
            switch (type) {
                case MatchType.NoMatching: matchType = "NoMatching"; break;
                case MatchType.MatchFrom: matchType = "MatchFrom"; break;
                case MatchType.MatchTo: matchType = "MatchTo"; break;
                case MatchType.MatchFromAndTo: matchType = "MatchFromAndTo"; break;
                default:
                    throw new Exception("Never get here.");
            }
        }
        public override double CentroidMatchTol {
            get {
                return centroidMatchTol;
            }
        }

        public override bool CentroidMatchTolInPpm {
            get {
                return centroidMatchTolInPpm;
            }
        }

        public override double CentroidHalfWidth {
            get {
                return centroidHalfWidth;
            }
        }

        public override bool CentroidHalfWidthInPpm {
            get {
                return centroidHalfWidthInPpm;
            }
        }

        public override double ValleyFactor {
            get {
                return valleyFactor;
            }
        }

        public override bool AdvancedPeakSplitting {
            get {
                return advancedPeakSplitting;
            }
        }

        public override bool CutPeaks {
            get {
                return cutPeaks;
            }
        }

        public override MsInstrument MsInstrument1 {
            get {
                return msInstrument;
            }
        }

        public override double MinTime {
            get {
                return minTime;
            }
        }

        public override double MaxTime {
            get {
                return maxTime;
            }
        }

        public override bool UseMs1Centroids {
            get {
                return useMs1Centroids;
            }
        }

        public override double IntensityThresholdMs1 {
            get {
                return intensityThresholdMs1;
            }
        }

        public override double IntensityThresholdMs2 {
            get {
                return intensityThresholdMs2;
            }
        }

        public override IntensityDetermination IntensityDetermination1 {
            get {
                return intensityDetermination;
            }
        }

        public override int GapScans {
            get {
                return gapScans;
            }
        }

        public override int MinPeakLen {
            get {
                return minPeakLen;
            }
        }

        public override int DiaMinPeakLen {
            get {
                return diaMinPeakLen;
            }
        }

        public override int MaxCharge {
            get {
                return maxCharge;
            }
        }
        /// <summary>
        /// Builds the label-name map once under locker, then returns the same dictionary on later
        /// calls. Later changes to isobaricLabels are not picked up. Each entry is indexed by its
        /// internal label name and by its terminal label name, and empty names are skipped. A name
        /// used twice makes Dictionary.Add throw.
        /// </summary>
        public Dictionary<string, IsobaricLabelInfo> GetLabelInfoMap() {
            lock (locker) {
                if (labelInfoMap == null) {
                    labelInfoMap = new Dictionary<string, IsobaricLabelInfo>();
                    foreach (IsobaricLabelInfo info in isobaricLabels) {
                        if (!string.IsNullOrEmpty(info.internalLabel)) {
                            labelInfoMap.Add(info.internalLabel, info);
                        }
                        if (!string.IsNullOrEmpty(info.terminalLabel)) {
                            labelInfoMap.Add(info.terminalLabel, info);
                        }
                    }

                }
                return labelInfoMap;
            }
        }

        /// <summary>
        /// Nonzero diaLibraryType counts as one library. Type 0 counts one library per evidence
        /// path, so it needs a non-null diaEvidencePaths array.
        /// </summary>
        public int GetDiaLibraryCount() {
            if (diaLibraryType != 0) {
                return 1;
            } else {
                return diaEvidencePaths.Length;
            }
        }

        private Dictionary<string, IsobaricLabelInfo> labelInfoMap;
        /// <summary>
        /// Only DIA run types can report multiple intensities, and then only for the quantification
        /// methods listed in HasMultIntensities.
        /// </summary>
        public bool HasMultipleIntensities {
            get {
                if (!lcmsRunType.IsDia) { return false; }
                return HasMultIntensities(diaQuantMethod);
            }
        }
        /// <summary>
        /// Nnls, Mnnls, SuperMnnls, Dynamic and Tmp return true. Every other method returns false.
        /// </summary>
        private static bool HasMultIntensities(DiaQuantMethod s) {
            switch (s) {
                case BaseLibS.Ms.DiaQuantMethod.Nnls:
                case BaseLibS.Ms.DiaQuantMethod.Mnnls:
                case BaseLibS.Ms.DiaQuantMethod.SuperMnnls:
                case BaseLibS.Ms.DiaQuantMethod.Dynamic:
                case BaseLibS.Ms.DiaQuantMethod.Tmp:
                    return true;
                default:
                    return false;
            }
        }
    }
}
