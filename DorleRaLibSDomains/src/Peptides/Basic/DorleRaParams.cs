/*
 * Holds every setting of one peptide-search run and answers questions about it. Global settings
 * are public fields. Per-group settings live in `groups`. Per-file settings are parallel arrays
 * (FilePaths, Experiments, Fractions, Ptms, ParamGroupIndices, ReferenceChannel) indexed by file
 * index, and ParamGroupIndices maps each file to its entry in `groups`. Loading a file reads its
 * dorleRaVersion element first and hands the instance to a reader chosen by that version; saving
 * always goes through the V002 writer. The derived properties either scan `groups` or scan the
 * per-file arrays, and folder paths are built from the first file's directory or from
 * fixedCombinedFolder.
 */
using BaseLibS.Data;
using BaseLibS.Mol;
using BaseLibS.Ms;
using BaseLibS.Ms.Decoy;
using BaseLibS.Ms.Search;
using BaseLibS.Num;
using BaseLibS.Util;
using DorleRaLibS.Base;
using DorleRaLibS.Domains.Peptides.Data.RunTypes;
using DorleRaLibS.Domains.Peptides.Matching;
using MsLib.Data.Peptide;
using MsLib.Data.Protein;
using MsLib.Fragment;
using MsLib.Search;
using MsLib.Util;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace DorleRaLibS.Domains.Peptides.Basic {
   /// <summary>
   /// Each entry in `vals` pairs with a public field or property of the same shape. Where its two
   /// names differ, the second one matches an int or string property (CompositionPrediction,
   /// QuantMode, VariationMode) or a per-file array property, and the declared type follows that
   /// property rather than the underlying enum field.
   /// </summary>
   [Serializable]
   public class DorleRaParams : BasicParams, IFileIndexProvider {
      /// <summary>
      /// Every descriptor in `vals`, keyed by its Name. It is filled once in the parameterless
      /// constructor, so the file-reading constructor has it ready before its reader runs.
      /// </summary>
      internal readonly Dictionary<string, InputParameter> map;
      /// <summary>
      /// The subset of `map` whose descriptors report IsFastaFileInfo, kept apart so those entries
      /// can be found without scanning all parameters.
      /// </summary>
      internal readonly Dictionary<string, InputParameter> mapFasta;

      /// <summary>
      /// Per-parameter-group settings, indexed by the values in ParamGroupIndices. Most Has*
      /// properties, SpecialAas, LfqGroupCount and the enzyme helpers loop over this array, so it
      /// must be assigned before they are read.
      /// </summary>
      public GroupParams[] groups;

      /// <summary>
      /// When non-empty, GetSearchFolder returns this path as it stands instead of the "search"
      /// folder under CombinedFolder.
      /// </summary>
      public string fixedSearchFolder;

      public bool advancedRatios;

      public bool rtShift;

      public bool lfqStabilizeLargeRatios;

      public double minDeltaScoreUnmodifiedPeptides;
      public double minDeltaScoreModifiedPeptides;

      public double minScoreUnmodifiedPeptides;
      public double minScoreModifiedPeptides;

      public bool matchBetweenRuns;
      public bool matchUnidentifiedFeatures;
      public bool matchBetweenRunsFdr;
      public bool dependentPeptides;
      public double dependentPeptideFdr;
      public double dependentPeptideMassBin;
      public bool dependentPeptidesBetweenRuns;
      public bool dependentPeptidesWithinExperiment;
      public bool dependentPeptidesWithinParameterGroup;

      public bool dependentPeptidesRestrictFractions;
      public int dependentPeptidesFractionDifference;

      public bool ibaq;
      public bool top3;
      public bool independentEnzymes;
      public bool useDeltaScore;
      public bool splitProteinGroupsByTaxonomy;
      public string taxonomyLevel;
      public bool avalon;
      public bool deNovoSequencing;
      public bool deNovoVarMods;
      public bool massDifferenceSearch;
      public bool isotopeCalc;
      public string writePeptidesForSpectrumFile;
      public double psmFdrCrosslink;
      public double peptideFdr;
      public double proteinFdr;
      public double siteFdr;
      public bool useNormRatiosForOccupancy;
      public int minPeptides;
      public int minRazorPeptides;
      public int minUniquePeptides;
      public bool useCounterparts;
      public bool advancedSiteIntensities;
      public bool customProteinQuantification;
      public string customProteinQuantificationFile;
      public int minRatioCount;
      public bool restrictProteinQuantification;
      /// <summary>
      /// Modification names consulted by IsLfqOccModification (only while
      /// restrictProteinQuantification is set) and by GetAllInVivoVarMods (always).
      /// </summary>
      public string[] restrictMods;
      public double matchingTimeWindow;
      public double alignmentTimeWindow;
      public string[] massDifferenceMods;
      public bool writeMzTab;
      public bool disableMd5;
      public bool etdIncludeB;
      public double ms2PrecursorShift;
      public string variationParseRule;
      public bool useSeriesReporters;

      /// <summary>
      /// Stored as an enum but read and written through the int property CompositionPrediction. Its
      /// descriptor in `vals` is therefore typed int.
      /// </summary>
      public CompositionPredictionMode compositionPrediction;
      public QuantMode quantMode;
      public string name;
      public string dorleRaVersion;
      public string pluginFolder;
      public bool sendEmail;
      public string emailAddress;
      public string smtpHost;
      public string emailFromAddress;
      public string fixedCombinedFolder;
      public bool ionCountIntensities;
      public bool verboseColumnHeaders;
      public bool calcPeakProperties;
      public bool showCentroidMassDifferences;
      public bool showIsotopeMassDifferences;
      public bool useDotNetCore;
      public bool profilePerformance;

      /// <summary>
      /// Descriptor list for all persisted parameters. The list is built per instance because it is
      /// an instance field initializer, so each object gets its own descriptors and maps. Wherever
      /// a default is given as the third argument, it repeats the initializer of the matching field
      /// below (for example, andromedaCacheSize is 350000 in both places). A default changed in one
      /// place therefore has to be checked in the other.
      /// </summary>
      internal readonly List<InputParameter> vals = new List<InputParameter> {
         new InputParameter<FastaFileInfo[]>("fastaFiles", "fastaFiles", new FastaFileInfo[0]),
         new InputParameter<FastaFileInfo[]>("fastaFilesProteogenomics", "fastaFilesProteogenomics", new FastaFileInfo[0]),
         new InputParameter<FastaFileInfo[]>("fastaFilesFirstSearch", "fastaFilesFirstSearch", new FastaFileInfo[0]),
         new InputParameter<string>("fixedSearchFolder", "fixedSearchFolder"),
         new InputParameter<int>("andromedaCacheSize", "andromedaCacheSize", 350000),
         new InputParameter<bool>("advancedRatios", "advancedRatios"),
         new InputParameter<double>("pvalThres", "pvalThres", 0.005),
         new InputParameter<bool>("rtShift", "rtShift"),
         new InputParameter<bool>("separateLfq", "separateLfq", true),
         new InputParameter<bool>("lfqStabilizeLargeRatios", "lfqStabilizeLargeRatios"),
         new InputParameter<bool>("lfqRequireMsms", "lfqRequireMsms", true),
         new InputParameter<string>("decoyMode", "decoyMode"),
         new InputParameter<string>("boxCarMode", "boxCarMode"),
         new InputParameter<bool>("includeContaminants", "includeContaminants", true),
         new InputParameter<double>("maxPeptideMass", "maxPeptideMass", 5000d),
         new InputParameter<bool>("epsilonMutationScore", "epsilonMutationScore", true),
         new InputParameter<bool>("mutatedPeptidesSeparately", "mutatedPeptidesSeparately", true),
         new InputParameter<bool>("proteogenomicPeptidesSeparately", "proteogenomicPeptidesSeparately", true),
         new InputParameter<double>("minDeltaScoreUnmodifiedPeptides", "minDeltaScoreUnmodifiedPeptides"),
         new InputParameter<double>("minDeltaScoreModifiedPeptides", "minDeltaScoreModifiedPeptides"),
         new InputParameter<double>("minScoreUnmodifiedPeptides", "minScoreUnmodifiedPeptides"),
         new InputParameter<double>("minScoreModifiedPeptides", "minScoreModifiedPeptides"),
         new InputParameter<bool>("secondPeptide", "secondPeptide", true),
         new InputParameter<bool>("matchBetweenRuns", "matchBetweenRuns"),
         new InputParameter<bool>("matchUnidentifiedFeatures", "matchUnidentifiedFeatures"),
         new InputParameter<bool>("matchBetweenRunsFdr", "matchBetweenRunsFdr"),
         new InputParameter<bool>("dependentPeptides", "dependentPeptides"),
         new InputParameter<double>("dependentPeptideFdr", "dependentPeptideFdr"),
         new InputParameter<double>("dependentPeptideMassBin", "dependentPeptideMassBin"),
         new InputParameter<bool>("dependentPeptidesBetweenRuns", "dependentPeptidesBetweenRuns"),
         new InputParameter<bool>("dependentPeptidesWithinExperiment", "dependentPeptidesWithinExperiment"),
         new InputParameter<bool>("dependentPeptidesWithinParameterGroup", "dependentPeptidesWithinParameterGroup"),
         new InputParameter<bool>("dependentPeptidesRestrictFractions", "dependentPeptidesRestrictFractions"),
         new InputParameter<int>("dependentPeptidesFractionDifference", "dependentPeptidesFractionDifference"),
         new InputParameter<bool>("ibaq", "ibaq"),
         new InputParameter<bool>("top3", "top3"),
         new InputParameter<bool>("independentEnzymes", "independentEnzymes"),
         new InputParameter<bool>("useDeltaScore", "useDeltaScore"),
         new InputParameter<bool>("splitProteinGroupsByTaxonomy", "splitProteinGroupsByTaxonomy"),
         new InputParameter<string>("taxonomyLevel", "taxonomyLevel"),
         new InputParameter<bool>("avalon", "avalon"),
         new InputParameter<int>("nModColumns", "nModColumns", 3),
         new InputParameter<bool>("ibaqLogFit", "ibaqLogFit", true),
         new InputParameter<bool>("razorProteinFdr", "razorProteinFdr", true),
         new InputParameter<bool>("deNovoSequencing", "deNovoSequencing"),
         new InputParameter<bool>("deNovoVarMods", "deNovoVarMods"),
         new InputParameter<bool>("massDifferenceSearch", "massDifferenceSearch"),
         new InputParameter<bool>("isotopeCalc", "isotopeCalc"),
         new InputParameter<string>("writePeptidesForSpectrumFile", "writePeptidesForSpectrumFile"),
         new InputParameter<string[]>("intensityPredictionsFile", "intensityPredictionsFile", new string[0]),
         new InputParameter<int>("minPepLen", "minPepLen", 7),
         new InputParameter<double>("psmFdrCrosslink", "psmFdrCrosslink"),
         new InputParameter<double>("peptideFdr", "peptideFdr"),
         new InputParameter<double>("proteinFdr", "proteinFdr"),
         new InputParameter<double>("siteFdr", "siteFdr"),
         new InputParameter<int>("minPeptideLengthForUnspecificSearch", "minPeptideLengthForUnspecificSearch", 8),
         new InputParameter<int>("maxPeptideLengthForUnspecificSearch", "maxPeptideLengthForUnspecificSearch", 25),
         new InputParameter<bool>("useNormRatiosForOccupancy", "useNormRatiosForOccupancy"),
         new InputParameter<int>("minPeptides", "minPeptides"),
         new InputParameter<int>("minRazorPeptides", "minRazorPeptides"),
         new InputParameter<int>("minUniquePeptides", "minUniquePeptides"),
         new InputParameter<bool>("useCounterparts", "useCounterparts"),
         new InputParameter<bool>("advancedSiteIntensities", "advancedSiteIntensities"),
         new InputParameter<bool>("customProteinQuantification", "customProteinQuantification"),
         new InputParameter<string>("customProteinQuantificationFile", "customProteinQuantificationFile"),
         new InputParameter<int>("minRatioCount", "minRatioCount"),
         new InputParameter<bool>("restrictProteinQuantification", "restrictProteinQuantification"),
         new InputParameter<string[]>("restrictMods", "restrictMods"),
         new InputParameter<double>("matchingTimeWindow", "matchingTimeWindow"),
         new InputParameter<double>("matchingIonMobilityWindow", "matchingIonMobilityWindow", 0.05),
         new InputParameter<double>("alignmentTimeWindow", "alignmentTimeWindow"),
         new InputParameter<double>("alignmentIonMobilityWindow", "alignmentIonMobilityWindow", 1d),
         new InputParameter<int>("numberOfCandidatesMsms", "numberOfCandidatesMsms", 15),
         new InputParameter<int>("compositionPrediction", "CompositionPrediction"),
         new InputParameter<int>("quantMode", "QuantMode"),
         new InputParameter<string[]>("massDifferenceMods", "massDifferenceMods"),
         new InputParameter<int>("mainSearchMaxCombinations", "mainSearchMaxCombinations", 400),
         new InputParameter<bool>("writeMsScansTable", "writeMsScansTable", true),
         new InputParameter<bool>("writeMsmsScansTable", "writeMsmsScansTable", true),
         new InputParameter<bool>("writePasefMsmsScansTable", "writePasefMsmsScansTable", true),
         new InputParameter<bool>("writeAccumulatedPasefMsmsScansTable", "writeAccumulatedPasefMsmsScansTable", false),
         new InputParameter<bool>("writeMs3ScansTable", "writeMs3ScansTable", true),
         new InputParameter<bool>("writeAllPeptidesTable", "writeAllPeptidesTable", true),
         new InputParameter<bool>("writeMzRangeTable", "writeMzRangeTable", true),
         new InputParameter<bool>("writeDiaFragmentTable", "writeDiaFragmentTable", true),
         new InputParameter<bool>("writeMzTab", "writeMzTab"),
         new InputParameter<bool>("disableMd5", "disableMd5"),
         new InputParameter<bool>("cacheBinInds", "cacheBinInds", true),
         new InputParameter<bool>("etdIncludeB", "etdIncludeB"),
         new InputParameter<double>("ms2PrecursorShift", "ms2PrecursorShift"),
         new InputParameter<double>("complementaryIonPpm", "complementaryIonPpm", 20d),
         new InputParameter<string>("variationParseRule", "variationParseRule"),
         new InputParameter<string>("variationMode", "VariationMode"),
         new InputParameter<bool>("useSeriesReporters", "useSeriesReporters"),
         new InputParameter<string>("name", "name"),
         new InputParameter<string>("dorleRaVersion", "dorleRaVersion"),
         new InputParameter<string>("pluginFolder", "pluginFolder"),
         new InputParameter<int>("numThreads", "numThreads", 1),
         new InputParameter<int>("batchSize", "batchSize", 1),
         new InputParameter<string>("emailAddress", "emailAddress"),
         new InputParameter<string>("smtpHost", "smtpHost"),
         new InputParameter<string>("emailFromAddress", "emailFromAddress"),
         new InputParameter<string>("fixedCombinedFolder", "fixedCombinedFolder"),
         new InputParameter<double>("fullMinMz", "fullMinMz", double.MinValue),
         new InputParameter<double>("fullMaxMz", "fullMaxMz", double.MaxValue),
         new InputParameter<bool>("sendEmail", "sendEmail"),
         new InputParameter<bool>("ionCountIntensities", "ionCountIntensities"),
         new InputParameter<bool>("verboseColumnHeaders", "verboseColumnHeaders"),
         new InputParameter<bool>("calcPeakProperties", "calcPeakProperties"),
         new InputParameter<bool>("showCentroidMassDifferences", "showCentroidMassDifferences"),
         new InputParameter<bool>("showIsotopeMassDifferences", "showIsotopeMassDifferences"),
         new InputParameter<bool>("useDotNetCore", "useDotNetCore"),
         new InputParameter<bool>("profilePerformance", "profilePerformance", false),
         new InputParameter<string[]>("filePaths", "FilePaths"),
         new InputParameter<string[]>("experiments", "Experiments"),
         new InputParameter<short[]>("fractions", "Fractions"),
         new InputParameter<bool[]>("ptms", "Ptms"),
         new InputParameter<int[]>("paramGroupIndices", "ParamGroupIndices"),
         new InputParameter<string[]>("referenceChannel", "ReferenceChannel"),
         new InputParameter<bool>("intensPred", "intensPred", false),
         new InputParameter<bool>("intensPredModelReTrain", "intensPredModelReTrain", false),
         new InputParameter<int>("lfqTopNPeptides", "lfqTopNPeptides", 0)
      };

      /// <summary>
      /// These initializers are the values an instance holds before any reader overwrites them.
      /// They are also the values that remain for parameters a file does not contain.
      /// </summary>
      public FastaFileInfo[] fastaFiles = new FastaFileInfo[0];
      public FastaFileInfo[] fastaFilesProteogenomics = new FastaFileInfo[0];
      public FastaFileInfo[] fastaFilesFirstSearch = new FastaFileInfo[0];
      public int andromedaCacheSize = 350000;
      public double pvalThres = 0.005;
      public bool separateLfq = true;
      public int lfqTopNPeptides = 0;
      public bool lfqRequireMsms = true;
      public string decoyMode = "revert";
      public string boxCarMode = "all";
      public bool includeContaminants = true;
      public double maxPeptideMass = 5000d;
      public bool epsilonMutationScore = true;
      public bool mutatedPeptidesSeparately = true;
      public bool proteogenomicPeptidesSeparately = true;
      public bool secondPeptide = true;
      public int nModColumns = 3;
      public bool ibaqLogFit = true;
      public bool razorProteinFdr = true;
      public string[] intensityPredictionsFile = new string[0];
      public int minPepLen = 7;
      public int minPeptideLengthForUnspecificSearch = 8;
      public int maxPeptideLengthForUnspecificSearch = 25;
      public double matchingIonMobilityWindow = 0.05;
      public double alignmentIonMobilityWindow = 1d;
      public int numberOfCandidatesMsms = 15;
      public bool intensPred = false;
      public bool intensPredModelReTrain = false;
      public int mainSearchMaxCombinations = 400;
      public bool writeMsScansTable = true;
      public bool writeMsmsScansTable = true;
      public bool writePasefMsmsScansTable = true;
      public bool writeAccumulatedPasefMsmsScansTable = false;
      public bool writeMs3ScansTable = true;
      public bool writeAllPeptidesTable = true;
      public bool writeMzRangeTable = true;
      public bool writeDiaFragmentTable = true;
      public bool cacheBinInds = true;
      public double complementaryIonPpm = 20d;
      /// <summary>
      /// Keyed by upper-case mass analyzer name, because
      /// GetFragmentSpectrumSettings(MassAnalyzerEnum) upper-cases the enum name before the lookup.
      /// </summary>
      public Dictionary<string, FragmentSpectrumSettings> msmsParams = new Dictionary<string, FragmentSpectrumSettings>();
      /// <summary>
      /// Keyed by upper-case fragmentation type name, for the same reason, through
      /// GetFragmentationTypeSettings(FragmentationTypeEnum).
      /// </summary>
      public Dictionary<string, FragmentationTypeSettings> fragmentationSettings = new Dictionary<string, FragmentationTypeSettings>();
      /// <summary>
      /// Exposed to the parameter list as a string through the VariationMode property, which
      /// converts in both directions with the AndromedaParams helpers.
      /// </summary>
      public VariationMode variationMode;
      public int numThreads = 1;
      public int batchSize = 1;
      /// <summary>
      /// The extreme double values leave the m/z range effectively unbounded unless a file sets
      /// narrower limits.
      /// </summary>
      public double fullMinMz = double.MinValue;
      public double fullMaxMz = double.MaxValue;

      /// <summary>
      /// Fields and `vals` are initialized before this body runs. Dictionary.Add throws on a
      /// repeated key, so every Name in `vals` must be unique or construction fails.
      /// </summary>
      public DorleRaParams() {
         map = new Dictionary<string, InputParameter>();
         mapFasta = new Dictionary<string, InputParameter>();
         foreach (InputParameter parameter in vals) {
            map.Add(parameter.Name, parameter);
            if (parameter.IsFastaFileInfo) {
               mapFasta.Add(parameter.Name, parameter);
            }
         }
      }

      /// <summary>
      /// Stamps the given version before writing so the file records which reader layout to use
      /// when loaded again; a null version keeps whatever dorleRaVersion already holds.
      /// </summary>
      public void Write(string filename, Version version) {
         if (version != null) {
            dorleRaVersion = version.ToString();
         }

         var writer = GetCurrentWriter();
         writer.Write(filename);
      }

      /// <summary>
      /// Int view of compositionPrediction. The cast does no range check, so any int is stored even
      /// if it names no enum member.
      /// </summary>
      public int CompositionPrediction {
         get => (int)compositionPrediction;
         set => compositionPrediction = (CompositionPredictionMode)value;
      }

      public int QuantMode {
         get => (int)quantMode;
         set => quantMode = (QuantMode)value;
      }

      /// <summary>
      /// String view of variationMode, translated both ways by AndromedaParams so the descriptor
      /// "VariationMode" can be persisted as text.
      /// </summary>
      public string VariationMode {
         get => AndromedaParams.VariationModeStringFromEnum(variationMode);
         set => variationMode = AndromedaParams.StringToVariationMode(value);
      }
      public bool UseFixedSearchFolder => !string.IsNullOrEmpty(fixedSearchFolder);

      /// <summary>
      /// Falls back to the main fastaFiles when no first-search list is set. A null or zero-length
      /// fastaFilesFirstSearch means the first search uses the same databases as the main search.
      /// </summary>
      public FastaFileInfo[] FastaFilesFirstSearch {
         get {
            if (fastaFilesFirstSearch != null && fastaFilesFirstSearch.Length > 0) {
               return fastaFilesFirstSearch;
            }

            return fastaFiles;
         }
      }

      /// <summary>
      /// Parsed again on every read. Matching is case-insensitive, so "Revert" and "revert" both
      /// give DecoyMode.revert; any other text throws, and a null decoyMode fails at ToLower.
      /// </summary>
      public DecoyMode DecoyMode => StringToDecoyMode(decoyMode);
      public BoxCarMode BoxCarMode => StringToBoxCarMode(boxCarMode);

      /// <summary>
      /// Accepts exactly three names after lower-casing; anything else reaches the throw at the
      /// end.
      /// </summary>
      private static DecoyMode StringToDecoyMode(string b) {
         switch (b.ToLower()) {
            case "revert":
               return DecoyMode.revert;
            case "randomize":
               return DecoyMode.randomize;
            case "reward":
               return DecoyMode.reward;
         }

         throw new Exception("Never get here.");
      }
      /// <summary>
      /// "all" maps to All, "full" to FullScans and "boxcar" to BoxCarScans, case-insensitively.
      /// Any other value throws.
      /// </summary>
      private static BoxCarMode StringToBoxCarMode(string b) {
         switch (b.ToLower()) {
            case "all":
               return BoxCarMode.All;
            case "full":
               return BoxCarMode.FullScans;
            case "boxcar":
               return BoxCarMode.BoxCarScans;
         }

         throw new Exception("Never get here.");
      }

      public override bool CalcPeakProperties => calcPeakProperties;

      /// <summary>
      /// Collects the distinct special amino-acid letters over all groups. It returns an empty
      /// string once there are four or more of them. Otherwise it returns them sorted: groups
      /// contributing {'P','K'} and {'K'} give "KP". The result feeds GetDecoyStrategy.
      /// </summary>
      public string SpecialAas {
         get {
            HashSet<char> set = new HashSet<char>();
            foreach (GroupParams group in groups) {
               IEnumerable<char> specialAas = group.SpecialAas;
               foreach (char c in specialAas) {
                  set.Add(c);
               }
            }
            if (set.Count >= 4) {
               return "";
            }
            var specialAAs = set.ToArray();
            Array.Sort(specialAAs);
            return new string(specialAAs);
         }
      }

      /// <summary>
      /// True when any group has a non-zero lfqMode. LfqGroupCount and GetLfqFileInds use this to
      /// decide whether there is anything to quantify.
      /// </summary>
      public bool HasLfq {
         get {
            foreach (GroupParams gs in groups) {
               if (gs.lfqMode != 0) {
                  return true;
               }
            }
            return false;
         }
      }

      /// <summary>
      /// True only when some group uses the Lfq20 variant; HasLfq covers any non-zero mode.
      /// </summary>
      public bool HasLfq20 {
         get {
            foreach (GroupParams gs in groups) {
               if (gs.lfqMode == MsLib.Data.Protein.LfqMode.Lfq20) {
                  return true;
               }
            }
            return false;
         }
      }

      /// <summary>
      /// True when any group has a non-zero crossLinkingType.
      /// </summary>
      public bool HasCrosslink {
         get {
            foreach (GroupParams g in groups) {
               if (g.crossLinkingType != 0) {
                  return true;
               }
            }
            return false;
         }
      }

      /// <summary>
      /// Compares run types with object.Equals, the same test GetNeucodeGroup uses to find the
      /// group.
      /// </summary>
      public bool HasNeuCode {
         get {
            foreach (GroupParams gs in groups) {
               if (Equals(gs.lcmsRunType, LcmsRunTypes.neuCode)) {
                  return true;
               }
            }
            return false;
         }
      }

      /// <summary>
      /// Compares each group's fixed modifications with group 0's through ArrayUtils.EqualArrays.
      /// With zero or one group there is nothing to compare, so the result is true.
      /// </summary>
      public bool HasSameFixedMods {
         get {
            if (groups.Length < 2) {
               return true;
            }
            for (int i = 1; i < groups.Length; i++) {
               if (!ArrayUtils.EqualArrays(groups[i].fixedModifications, groups[0].fixedModifications)) {
                  return false;
               }
            }

            return true;
         }
      }

      /// <summary>
      /// Only the timsDda and diaTimsLibrary run types count here; other DIA or TIMS-like types do
      /// not.
      /// </summary>
      public bool HasTims {
         get {
            foreach (GroupParams gs in groups) {
               if (Equals(gs.lcmsRunType, LcmsRunTypes.timsDda) || Equals(gs.lcmsRunType, LcmsRunTypes.diaTimsLibrary)) {
                  return true;
               }
            }

            return false;
         }
      }

      public bool HasDia {
         get {
            foreach (GroupParams gs in groups) {
               if (gs.lcmsRunType.IsDia) {
                  return true;
               }
            }
            return false;
         }
      }

      public bool HasBackgroundSubtraction {
         get {
            foreach (GroupParams gs in groups) {
               if (gs.diaBackgroundSubtraction) {
                  return true;
               }
            }
            return false;
         }
      }

      /// <summary>
      /// Both flags must hold for the same group; one DIA group plus another library group is not
      /// enough.
      /// </summary>
      public bool HasLibraryDia {
         get {
            foreach (GroupParams gs in groups) {
               if (gs.lcmsRunType.IsDia && gs.lcmsRunType.UsesLibrary) {
                  return true;
               }
            }
            return false;
         }
      }

      /// <summary>
      /// True as soon as one group's run type uses a FASTA database.
      /// </summary>
      public bool NeedsFasta {
         get {
            foreach (GroupParams gs in groups) {
               if (gs.lcmsRunType.UsesFasta) {
                  return true;
               }
            }
            return false;
         }
      }

      /// <summary>
      /// With separateLfq off, all LFQ files form one combined group, so the count is 0 or 1. With
      /// it on, each group with a non-zero lfqMode is its own LFQ group. For example, lfqModes [0,
      /// x, y] with x and y non-zero give 2 when separated and 1 when combined. Valid lfqInd values
      /// for GetLfqFileInds run from 0 to this count minus one.
      /// </summary>
      public int LfqGroupCount {
         get {
            if (!separateLfq) {
               return HasLfq ? 1 : 0;
            }
            int n = 0;
            foreach (GroupParams gs in groups) {
               if (gs.lfqMode!=0) {
                  n++;
               }
            }
            return n;
         }
      }

      /// <summary>
      /// Returns group 0's own array, not a copy, when all groups agree, so changes to the result
      /// change group 0. It returns an empty array when the groups differ.
      /// </summary>
      public string[] GetCanonicalFixedMods() {
         return HasSameFixedMods ? groups[0].fixedModifications : new string[] { };
      }

      /// <summary>
      /// In separated mode lfqInd counts only LFQ groups. With lfqModes [0, x, y], lfqInd 1 skips
      /// group 0 and group 1 and returns group 2's non-PTM files. An lfqInd past the last LFQ group
      /// throws. In combined mode it returns every non-PTM file; when Ptms is null, every file
      /// counts as non-PTM.
      /// </summary>
      public int[] GetLfqFileInds(int lfqInd) {
         if (separateLfq) {
            int n = 0;
            for (int i = 0; i < groups.Length; i++) {
               GroupParams gs = groups[i];
               if (gs.lfqMode!=0) {
                  if (n == lfqInd) {
                     return GetFileIndsForParamGroupNoPtm(i);
                  }
                  n++;
               }
            }
            throw new Exception("Never get here.");
         }
         if (!HasLfq) {
            return new int[] { };
         }
         if (Ptms == null) {
            return ArrayUtils.ConsecutiveInts(FilePaths.Length);
         }
         List<int> list = new List<int>();
         for (int i = 0; i < FilePaths.Length; i++) {
            if (!Ptms[i]) {
               list.Add(i);
            }
         }
         return list.ToArray();
      }

      /// <summary>
      /// Scans files in order, so the indices come back ascending.
      /// </summary>
      private int[] GetFileIndsForParamGroup(int groupIndex) {
         List<int> n = new List<int>();
         for (int i = 0; i < FilePaths.Length; i++) {
            if (ParamGroupIndices[i] == groupIndex) {
               n.Add(i);
            }
         }
         return n.ToArray();
      }

      /// <summary>
      /// Like GetFileIndsForParamGroup but drops files flagged in Ptms. A null Ptms means no file
      /// is flagged.
      /// </summary>
      private int[] GetFileIndsForParamGroupNoPtm(int groupIndex) {
         if (Ptms == null) {
            return GetFileIndsForParamGroup(groupIndex);
         }
         List<int> n = new List<int>();
         for (int i = 0; i < FilePaths.Length; i++) {
            if (!Ptms[i] && ParamGroupIndices[i] == groupIndex) {
               n.Add(i);
            }
         }
         return n.ToArray();
      }

      public static DorleRaParams Read(string filename) {
         return new DorleRaParams(filename);
      }

      /// <summary>
      /// fixedSearchFolder wins whenever it is set. Otherwise the result is the "search" folder
      /// under CombinedFolder, and it is null when there are no files, even if fixedCombinedFolder
      /// is set.
      /// </summary>
      public string GetSearchFolder() {
         if (UseFixedSearchFolder) {
            return fixedSearchFolder;
         }
         return FilePaths.Length == 0 ? null : Path.Combine(CombinedFolder, "search");
      }

      /// <summary>
      /// Returns the first NeuCode group, or null when none exists, using the same test as
      /// HasNeuCode.
      /// </summary>
      public GroupParams GetNeucodeGroup() {
         foreach (GroupParams g in groups) {
            if (Equals(g.lcmsRunType, LcmsRunTypes.neuCode)) {
               return g;
            }
         }
         return null;
      }

      /// <summary>
      /// Combines the parsed decoyMode with SpecialAas. An unrecognised decoyMode string throws
      /// here, through DecoyMode.
      /// </summary>
      public DecoyStrategy GetDecoyStrategy() {
         return ProteinUtil.GetDecoyStrategy(DecoyMode, SpecialAas);
      }

      /// <summary>
      /// Uses GetSearchFolder as the controller's folder and passes the FASTA lists, decoy
      /// strategy, contaminant flag and disableMd5 as they currently stand.
      /// </summary>
      public BaseLibS.Ms.Data.Protein.ProteinSet GetProteinSet() {
         var p = new PeptideListController(GetSearchFolder());
         return p.GetProteinSet(fastaFiles, fastaFilesProteogenomics, GetDecoyStrategy(), includeContaminants, disableMd5);
      }

      /// <summary>
      /// A null or empty name gives null. A name missing from msmsParams throws
      /// KeyNotFoundException from the indexer.
      /// </summary>
      public FragmentSpectrumSettings GetFragmentSpectrumSettings(string name) {
         return string.IsNullOrEmpty(name) ? null : msmsParams[name];
      }

      /// <summary>
      /// Upper-cases the enum name (for example, "ftms" would become "FTMS"), so msmsParams keys
      /// must be stored in upper case to be found.
      /// </summary>
      public FragmentSpectrumSettings GetFragmentSpectrumSettings(MassAnalyzerEnum e) {
         string name = e.ToString().ToUpper();
         return GetFragmentSpectrumSettings(name);
      }

      /// <summary>
      /// A null or empty name gives null. An unknown name throws KeyNotFoundException.
      /// </summary>
      public FragmentationTypeSettings GetFragmentationTypeSettings(string name) {
         return string.IsNullOrEmpty(name) ? null : fragmentationSettings[name];
      }

      public FragmentationTypeSettings GetFragmentationTypeSettings(FragmentationTypeEnum e) {
         string name = e.ToString().ToUpper();
         return GetFragmentationTypeSettings(name);
      }

      /// <summary>
      /// While restrictProteinQuantification is off, every modification is allowed. Otherwise a
      /// modification is allowed only when it is absent from restrictMods.
      /// </summary>
      public bool IsLfqOccModification(string mod) {
         if (!restrictProteinQuantification) {
            return true;
         }
         return ArrayUtils.IndexOf(restrictMods, mod) < 0;
      }

      /// <summary>
      /// Unlike IsLfqOccModification, this removes every restrictMods entry whether or not
      /// restrictProteinQuantification is set.
      /// </summary>
      public string[] GetAllInVivoVarMods() {
         string[] vm = GetAllVarMods();
         var builder = new List<string>();
         foreach (string m in vm) {
            if (!restrictMods.Contains(m)) {
               builder.Add(m);
            }
         }
         return builder.ToArray();
      }

      /// <summary>
      /// Union over groups with duplicates removed by the HashSet. The output order is the set's
      /// enumeration order, not sorted.
      /// </summary>
      public string[] GetAllVarMods() {
         var builder = new HashSet<string>();
         foreach (GroupParams g in groups) {
            foreach (string modi in g.variableModifications) {
               builder.Add(modi);
            }
         }
         return builder.ToArray();
      }

      /// <summary>
      /// ParamGroupIndices[fileIndex] must be a valid index into groups, or the array access
      /// throws.
      /// </summary>
      public GroupParams GetGroupParamsForFile(int fileIndex) {
         int groupIndex = ParamGroupIndices[fileIndex];
         return groups[groupIndex];
      }

      /// <summary>
      /// Chaining to this() builds map and mapFasta before the version is read and the chosen
      /// reader fills the fields.
      /// </summary>
      public DorleRaParams(string filePath)
         : this() {
         Version version = ReadVersion(filePath);
         DorleRaParamsReader reader = GetReader(version);
         reader.Read(filePath);
      }

      public static Version ReadVersion(string filePath) {
         using (var reader = new StreamReader(filePath)) {
            string line;
            while ((line = reader.ReadLine()) != null) {
               line = StringUtils.RemoveWhitespace(line);
               try {
                  if (line.StartsWith("<dorleRaVersion>")) {
                     int i = line.IndexOf(">", StringComparison.InvariantCulture);
                     int j = line.IndexOf("</", StringComparison.InvariantCulture);
                     line = line.Substring(i + 1, j - i - 1);
                     return new Version(line);
                  }
               } catch (Exception) { }
            }
         }

         return null;
      }

      /// <summary>
      /// GetFileVersion only produces 0, 1 or 2, so the default branch is reached only when an int
      /// outside that set comes from elsewhere.
      /// </summary>
      public DorleRaParamsReader GetReader(Version version) {
         int fileVersion = GetFileVersion(version);
         switch (fileVersion) {
            case 0:
               return new DorleRaParamsReaderV000(this);
            case 1:
               return new DorleRaParamsReaderV001(this);
            case 2:
               return new DorleRaParamsReaderV002(this);
            default:
               throw new Exception("Version not supported.");
         }
      }

      public DorleRaParamsWriter GetCurrentWriter() {
         return new DorleRaParamsWriterV002(this);
      }

      public static int GetFileVersion(Version version) {
         if (version < new Version("1.6.2.0")) {
            return 0;
         }

         if (version < new Version("1.6.3.0")) {
            return 1;
         }

         // current version is 2
         return 2;
      }

      /// <summary>
      /// This and the following per-file arrays are parallel: position i in each describes the file
      /// FilePaths[i].
      /// </summary>
      public override string[] FilePaths { get; set; }

      public override string[] Experiments { get; set; }

      public override short[] Fractions { get; set; }

      public override bool[] Ptms { get; set; }

      public override int[] ParamGroupIndices { get; set; }

      public override string[] ReferenceChannel { get; set; }

      /// <summary>
      /// Always returns FileCount entries. When ReferenceChannel is null, every file gets an empty
      /// channel array. Otherwise each entry is parsed by ServerSession.ParseChannels, so
      /// ReferenceChannel needs at least FileCount elements.
      /// </summary>
      public int[][] ReferenceChannels {
         get {
            if (ReferenceChannel == null) {
               var result = new int[FileCount][];
               for (int i = 0; i < result.Length; i++) {
                  result[i] = new int[0];
               }
               return result;
            }
            var ret = new int[FileCount][];
            for (int i = 0; i < ret.Length; i++) {
               ret[i] = ServerSession.ParseChannels(ReferenceChannel[i]);
            }

            return ret;
         }
      }
      
      public override CalculationType CalculationType => Utils.BuildType.calculationType;

      /// <summary>
      /// The directory of the first file. Assignments are ignored.
      /// </summary>
      public override string GlobalBaseFolder {
         get { return FilePaths.Length == 0 ? null : Path.GetDirectoryName(FilePaths[0]); }
         set { }
      }

      /// <summary>
      /// fixedCombinedFolder takes precedence even with no files: "/out" gives "/out/combined".
      /// Otherwise the first file "/data/a.raw" gives "/data/combined", and no files gives null.
      /// </summary>
      public override string CombinedFolder {
         get {
            if (!string.IsNullOrEmpty(fixedCombinedFolder)) {
               return Path.Combine(fixedCombinedFolder, "combined");
            }
            return FilePaths.Length == 0 ? null : Path.Combine(GlobalBaseFolder, "combined");
         }
      }

      /// <summary>
      /// Checks FilePaths before CombinedFolder, so with no files this is null even when
      /// fixedCombinedFolder is set; the same holds for TxtFolder, SerFolder and MspFolder.
      /// </summary>
      public override string ProcessFolder => FilePaths.Length == 0 ? null : Path.Combine(CombinedFolder, "proc");

      public override string TxtFolder => FilePaths.Length == 0 ? null : Path.Combine(CombinedFolder, "txt");

      public string SerFolder => FilePaths.Length == 0 ? null : Path.Combine(CombinedFolder, "ser");

      public string MspFolder => FilePaths.Length == 0 ? null : Path.Combine(CombinedFolder, "msp");

      public string RawFilePath(int fileIndex) {
         return FilePaths[fileIndex];
      }

      /// <summary>
      /// Drops the extension, so "/data/a.raw" becomes "/data/a".
      /// </summary>
      public string BaseFolder(int fileIndex) {
         return Path.ChangeExtension(FilePaths[fileIndex], null);
      }

      /// <summary>
      /// Replaces the file's extension with Suffix.index, keeping the index file beside the raw
      /// file.
      /// </summary>
      public override string IndexFilePath(int fileIndex) {
         return Path.ChangeExtension(FilePaths[fileIndex], Suffix.index);
      }

      public override string GetFileNameWithoutExtension(int index) {
         return Path.GetFileNameWithoutExtension(FilePaths[index]);
      }

      public string[] GetAllFileNames() {
         var n = new string[FilePaths.Length];
         for (int i = 0; i < n.Length; i++) {
            n[i] = Path.GetFileNameWithoutExtension(FilePaths[i]);
         }
         return n;
      }

      /// <summary>
      /// Dictionary.Add throws when two files share a name without extension, for example the same
      /// file name in two folders.
      /// </summary>
      public Dictionary<string, int> GetFileName2Index() {
         string[] fileNames = GetAllFileNames();
         var result = new Dictionary<string, int>();
         for (int i = 0; i < fileNames.Length; i++) {
            result.Add(fileNames[i], i);
         }
         return result;
      }

      /// <summary>
      /// short.MaxValue marks a file without a fraction. The result is true as soon as one file
      /// carries any other value, and AllFractionValues removes that same marker.
      /// </summary>
      public override bool HasFractions {
         get {
            foreach (short fraction in Fractions) {
               if (fraction != short.MaxValue) {
                  return true;
               }
            }
            return false;
         }
      }

      /// <summary>
      /// True when at least one file has a non-empty experiment name.
      /// </summary>
      public override bool HasExperiments {
         get {
            foreach (string exp in Experiments) {
               if (!string.IsNullOrEmpty(exp)) {
                  return true;
               }
            }
            return false;
         }
      }

      public override string[] AllExperimentValues => Experiments.UniqueValues();

      public short[] AllFractionValues {
         get {
            var fracs = Fractions.UniqueValues();
            return fracs.Remove(short.MaxValue);
         }
      }

      public override int FileCount => FilePaths.Length;

      /// <summary>
      /// Matching is ordinal and case-sensitive, and a null experiment entry throws at Equals.
      /// </summary>
      public override HashSet<int> GetFileIndices(string exp) {
         var n = new HashSet<int>();
         for (int i = 0; i < Experiments.Length; i++) {
            if (Experiments[i].Equals(exp)) {
               n.Add(i);
            }
         }
         return n;
      }

      /// <summary>
      /// Places the parameter file beside the first input file.
      /// </summary>
      public override string ParameterFilename => Path.Combine(GlobalBaseFolder, "mqpar.xml");

      /// <summary>
      /// Same matching as GetFileIndices, but files flagged in Ptms are left out. A null Ptms
      /// leaves all files in.
      /// </summary>
      public HashSet<int> GetFileIndicesNoPtm(string exp) {
         if (Ptms == null) {
            return GetFileIndices(exp);
         }
         var n = new HashSet<int>();
         for (int i = 0; i < Experiments.Length; i++) {
            if (!Ptms[i] && Experiments[i].Equals(exp)) {
               n.Add(i);
            }
         }
         return n;
      }

      /// <summary>
      /// Compares against names without extension, case-sensitively, and returns the first match,
      /// or -1 when none matches.
      /// </summary>
      public override int GetRawFileIndex(string rawFileName) {
         for (int i = 0; i < FilePaths.Length; i++) {
            if (GetFileNameWithoutExtension(i).Equals(rawFileName)) {
               return i;
            }
         }
         return -1;
      }

      /// <summary>
      /// Distinct experiment names among the given files.
      /// </summary>
      public string[] GetExperimentValues(int[] fileIndices) {
         return ArrayUtils.SubArray(Experiments, fileIndices).UniqueValues();
      }

      public override bool UseDotNetCore => useDotNetCore;

      public override string SmtpHost {
         get => smtpHost;
         set => smtpHost = value;
      }

      public override string EmailFromAddress {
         get => emailFromAddress;
         set => emailFromAddress = value;
      }

      public override string EmailAddress {
         get => emailAddress;
         set => emailAddress = value;
      }

      public override bool SendEmail {
         get => sendEmail;
         set => sendEmail = value;
      }

      public override string Name {
         get => name;
         set => name = value;
      }

      public override int NumThreads {
         get => numThreads;
         set => numThreads = value;
      }

      public int BatchSize {
         get => batchSize;
         set => batchSize = value;
      }

      public override string DorleRaVersion {
         get => dorleRaVersion;
         set => dorleRaVersion = value;
      }

      /// <summary>
      /// The returned function looks up the group on each call. An experiment with no files makes
      /// GetGroupParams return null, and the call then fails on the null group.
      /// </summary>
      public Func<string, byte> GetExp2Multiplicity() {
         return exp => GetGroupParams(exp).Multiplicity;
      }

      public Func<string, int> GetExp2ReporerMultiplicity() {
         return exp => GetGroupParams(exp).ReporterMultiplicity;
      }

      /// <summary>
      /// A null experiment falls back to the group of file 0. An experiment with no files gives
      /// null. Otherwise the group of the file First() yields from the index set is used, so if one
      /// experiment spans several groups, which group is returned depends on the set's enumeration
      /// order.
      /// </summary>
      public GroupParams GetGroupParams(string exp) {
         if (exp == null) {
            return GetGroupParamsForFile(0);
         }
         var fileIndices = GetFileIndices(exp);
         if (fileIndices.Count == 0) {
            return null;
         }
         return GetGroupParamsForFile(fileIndices.First());
      }

      /// <summary>
      /// Returns null unless the experiment's group uses EnzymeMode.Specific.
      /// </summary>
      public EquatableArray<string> GetEnzymes(string exp)
      {
         GroupParams g = GetGroupParams(exp);
         return g.enzymeMode != EnzymeMode.Specific ? null : new EquatableArray<string>(g.enzymes);
      }

      /// <summary>
      /// Collects the enzyme lists of all files whose group is Specific and returns the list only
      /// when exactly one distinct list exists. It returns null when there are none or several. A
      /// run with one Specific trypsin group and one non-specific group still returns the trypsin
      /// list, because non-specific groups are skipped.
      /// </summary>
      public EquatableArray<string> GetEnzymes() {
         var hs = new HashSet<EquatableArray<string>>();
         {
            for (int i = 0; i < FileCount; i++) {
               GroupParams g = GetGroupParamsForFile(i);
               if (g.enzymeMode != EnzymeMode.Specific) {
                  continue;
               }
               hs.Add(new EquatableArray<string>(g.enzymes));
            }
         }
         return hs.Count != 1 ? null : hs.First();
      }

      /// <summary>
      /// Copies the reporter settings from the experiment's group, resolved the same way as in
      /// GetGroupParams.
      /// </summary>
      public ReporterQuantParams GetReporterQuantParams(string exp) {
         GroupParams g = GetGroupParams(exp);
         return new ReporterQuantParams() {
            reporterPif = g.reporterPif,
            filterPif = g.filterPif,
            reporterFraction = g.reporterFraction,
            reporterBasePeakRatio = g.reporterBasePeakRatio,
            complementaryReporterType = g.complementaryReporterType,
            reporterNormalization = g.reporterNormalization,
            isobaricWeightExponent = g.isobaricWeightExponent
         };
      }

      /// <summary>
      /// The first file of parameter group groupIndex; -1 when no file is in it.
      /// </summary>
      public int GetIndexForGroup(int groupIndex) {
         return Array.IndexOf(ParamGroupIndices, groupIndex);
      }

      /// <summary>
      /// Same result as GetFileIndsForParamGroup, ascending, but the loop is bounded by
      /// ParamGroupIndices instead of FilePaths.
      /// </summary>
      public int[] GetFileIndicesForGroup(int gInd) {
         var n = new List<int>();
         for (int rawFileIndex = 0; rawFileIndex < ParamGroupIndices.Length; rawFileIndex++) {
            int pgInd = ParamGroupIndices[rawFileIndex];
            if (pgInd == gInd) {
               n.Add(rawFileIndex);
            }
         }
         return n.ToArray();
      }

      /// <summary>
      /// Order-sensitive fold over the path hashes with unchecked int overflow: two files with
      /// hashes a and b give 17*a + b. On .NET Core string hash codes differ between processes, so
      /// the value can change from one run of the program to the next.
      /// </summary>
      public int GetFileHashCode() {
         if (FileCount == 0) {
            return 0;
         }
         int h = RawFilePath(0).GetHashCode();
         for (int i = 1; i < FileCount; i++) {
            h = 17 * h + RawFilePath(i).GetHashCode();
         }
         return h;
      }

      /// <summary>
      /// Largest maxCharge over all groups, starting from 0, so it is 0 when there are no groups.
      /// </summary>
      public int TotalMaxCharge {
         get {
            int c = 0;
            foreach (GroupParams gs in groups) {
               c = Math.Max(c, gs.maxCharge);
            }
            return c;
         }
      }

      /// <summary>
      /// True when any group enables DIA retention-time prediction.
      /// </summary>
      public bool HasDiaRtPrediction {
         get {
            foreach (GroupParams gs in groups) {
               if (gs.diaRtPrediction) {
                  return true;
               }
            }
            return false;
         }
      }

      /// <summary>
      /// True when any group enables the second round of DIA retention-time prediction.
      /// </summary>
      public bool HasDiaRtPredictionSecondRound {
         get {
            foreach (GroupParams gs in groups) {
               if (gs.diaRtPredictionSecondRound) {
                  return true;
               }
            }
            return false;
         }
      }

      /// <summary>
      /// True when any group sets diaNoMl.
      /// </summary>
      public bool HasDiaNoMl {
         get {
            foreach (GroupParams gs in groups) {
               if (gs.diaNoMl) {
                  return true;
               }
            }
            return false;
         }
      }

      /// <summary>
      /// Groups parameter groups by enzyme mode plus enzyme list and returns (null, null) unless at
      /// least two distinct combinations exist. For example, groups 0 and 2 with one combination
      /// and group 1 with another give two sorted entries: the files of groups 0 and 2 merged, and
      /// the files of group 1. The local `map` hides the field of the same name. The method relies
      /// on EnzymeCombination's equality for the dictionary and its ordering for Array.Sort.
      /// </summary>
      public (EnzymeCombination[], HashSet<int>[]) GetEnzymeMapping() {
         if (groups.Length < 2) {
            return (null, null);
         }
         var map = new Dictionary<EnzymeCombination, List<int>>();
         for (int i = 0; i < groups.Length; i++) {
            GroupParams gr = groups[i];
            var x = new EnzymeCombination(gr.enzymeMode, gr.enzymes);
            if (!map.ContainsKey(x)) {
               map.Add(x, new List<int>());
            }
            map[x].Add(i);
         }
         if (map.Count < 2) {
            return (null, null);
         }
         var enzymes = map.Keys.ToArray();
         Array.Sort(enzymes);
         var inds = new HashSet<int>[enzymes.Length];
         for (int i = 0; i < enzymes.Length; i++) {
            EnzymeCombination enzymeCombination = enzymes[i];
            var ginds = map[enzymeCombination];
            inds[i] = GetFileInds(ginds);
         }
         return (enzymes, inds);
      }

      /// <summary>
      /// Union of the files of the given parameter groups. A single group takes the direct path
      /// without merging.
      /// </summary>
      private HashSet<int> GetFileInds(List<int> ginds) {
         if (ginds.Count == 1) {
            return new HashSet<int>(GetFileIndsForParamGroup(ginds[0]));
         }

         var inds = new HashSet<int>();
         foreach (int gind in ginds) {
            foreach (int ind in GetFileIndsForParamGroup(gind)) {
               inds.Add(ind);
            }
         }
         return inds;
      }
   }
}
