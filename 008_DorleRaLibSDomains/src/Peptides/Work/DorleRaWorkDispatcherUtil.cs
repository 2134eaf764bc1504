using BaseLibS.Util;

using DorleRaLibS.Base;
using DorleRaLibS.Domains.Peptides.Basic;
using DorleRaLibS.Domains.Peptides.Cross;
using DorleRaLibS.Domains.Peptides.Features;
using DorleRaLibS.Domains.Peptides.Matching;
using DorleRaLibS.Domains.Peptides.Neucode;
using DorleRaLibS.Domains.Peptides.ProteinTasks;
using DorleRaLibS.Domains.Peptides.Search;
using DorleRaLibS.Domains.Peptides.Table;
using WorkNgs = DorleRaLibS.Domains.Peptides.WorkNgs;

using QueueingSystem;

using System;
using WorkDispatcher=QueueingSystem.WorkDispatcher;

namespace DorleRaLibS.Domains.Peptides.Work {
    public class DorleRaWorkDispatcherUtil {
        
        /// <summary>
        /// Runs one step inside a worker. The task type is the Id that the dispatcher reported when
        /// it queued the job, and args are that job's GetArguments values, received as strings.
        /// </summary>
        public static void PerformTask(int taskType, string[] args, Responder responder) {
            GetWorker(taskType).Calculation(args, responder);
        }

        /// <summary>
        /// Builds a worker with its parameterless constructor, so its fields stay unset. Only
        /// Calculation may be called on the result, because it reads args alone and never the
        /// fields. Each case number must equal the Id property of the class it creates. If two
        /// classes share a number, or a number maps to the wrong class, the job runs the wrong step
        /// with arguments parsed in the wrong order, and nothing here reports it.
        /// </summary>
        private static WorkDispatcher GetWorker(int taskType) {
            // The cases are not in numeric order. Before adding a step, search for its number to
            // confirm it is not already taken, since the compiler rejects a duplicate case label
            // but not a duplicate Id on a class.
            switch (taskType) {
                case 0: return new FeatureDetection();
                case 56: return new BackgroundSubtraction();
                case 11: return new Deisotoping();
                case 1: return new FeatureDetectionTims();
                case 2: return new FeatureDetectionTimsCluster();
                case 14: return new FeatureDetectionTimsCreatePeaks();
                case 17: return new FeatureDetectionTimsMatchSlices();
                case 3: return new DeisotopingTims();
                case 4: return new MsmsPreparationMainTims();
                case 5: return new CompositionPredictionTrain();
                case 6: return new CompositionPredictionPredict();
                case 7: return new BetweenRunsMatch1();
                case 8: return new BetweenRunsMatch2();
                case 9: return new BetweenRunsMatch3();
                case 10: return new BetweenRunsMatch4();
                case 12: return new ComplexityCalculator();
                case 45: return new SecpepCombineFiles();
                case 52: return new SecpepCombineFilesTims();
                case 95: return new SecpepCombineFileCrosss();
                case 13: return new DenovoSequencer();
                case 37: return new DenovoFinish();
                case 15: return new ReporterIonQuant();
                case 16: return new ResultReaderForRecalibration();
                case 18: return new MsmsPreparationForMainSearch();
                case 27: return new MsmsPreparation();
                case 20: return new MassRecalibration();
                case 19: return new MassCalculator();
                case 21: return new ReQuantifier();
                case 23: return new WriteTable();
                case 24: return new FinishTable();
                case 25: return new AssembleRunInfo();
                case 26: return new FinishAssemblingRunInfo();
                case 22: return new PrepareTable();
                case 28: return new SecPepMsmsGenerator();
                case 42: return new SecPepMsmsGeneratorTims();
                case 104: return new SecPepMsmsGeneratorCross();
                case 29: return new RtAlign();
                case 57: return new LfqNorm();
                case 59: return new LfqQuant();
                case 30: return new DependentPeptide();
                case 43: return new DependentCalculator();
                case 31: return new DependentExtendedPeptide();
                case 32: return new DependentRequantification();
                case 33: return new DependentPeptideHistogram();
                case 34: return new DependentPeptidePep();
                case 35: return new DependentPeptideApplyFdr();
                case 36: return new ResultsReader();
                case 38: return new ResultsReaderSp();
                case 81: return new ResultsReaderCross();
                case 100: return new ResultsReaderSpCross();
                case 54: return new ResultsReaderFinish();
                case 58: return new ResultsReaderSpFinish();
                case 82: return new ResultsReaderCrossFinish();
                case 101: return new ResultsReaderSpCrossFinish();
                case 55: return new LfqCollect();
                case 40: return new IdentificationFilter();
                case 44: return new IdentificationFilterSp();
                case 89: return new IdentificationFilterXl();
                case 102: return new IdentificationFilterSpCross();
                case 47: return new PrepareProteinAssembly();
                case 48: return new FinishProteinAssembly();
                case 49: return new CalcPeakProperties();
                case 106: return new CalcPeakPropertiesTims();
                case 39: return new MatchingBetweenRunsFdr();
                case 50: return new IbaqWorker();
                case 51: return new TopNQuant();
                case 53: return new InitializeWorkflow();
                case 60: return new ErrorCorrection();
                case 61: return new RawFileTester();
                case 94: return new FastaFileTester();
                case 62: return new ConfigureCombinedFolder();
                case 41: return new CombineFiles();
                case 63: return new FdrFilter();
                case 64: return new FdrFilterSp();
                case 90: return new FdrFilterXl();
                case 103: return new FdrFilterSpCross();
                case 46: return new ProteinAssembler();
                case 65: return new ProteinFileCreator();
                case 66: return new QuantOnlyRecalibration();
                case 68: return new MassDifferenceFinder();
                case 70: return new SearchPreparation();
                case 71: return new UpdateIdentifications();
                case 72: return new UPeptideAssembler();
                case 80: return new CombinedSearcherCrosslink();
                case 73: return new CombinedSearcher();
                case 75: return new GridValues();
                case 76: return new MassTraceValues();
                case 74: return new SecpepSearcher();
                case 99: return new SecpepSearcherCross();
                case 67: return new IdentifyMatches();
                case 78: return new PrepareCrosslinkSearch();
                case 79: return new CombineFilesCrosslink();
                case 83: return new NeucodeQuantification();
                case 84: return new NeucodeRecalibration();
                case 85: return new CombineFilesTims();
                case 86: return new WorkNgs.VariantExtraction();
                case 87: return new WorkNgs.VariantMerge();
                case 88: return new WorkNgs.VariantAnnotation();
                case 91: return new IsotopeCalc();
                case 123: return new DiaPrep0();
                case 92: return new DiaPrep1();
                case 93: return new DiaPrep2();
                case 96: return new PrepareReverse();
                case 105: return new IonMobilityAlign();
                case 107: return new MsmsPreparationTimsSplit();
                case 108: return new MsmsPreparatoionTimsCombine();
                case 109: return new DependentProteinGroups();
                case 110: return new DiaPrepareQuant();
                case 121: return new LfqPreparation();
                case 122: return new Lfq20Preparation();
                case 111: return new DiaProcessQuantMatches();
                case 112: return new PepCalculation();
                case 113: return new CopyIdentifications();
                case 97: return new DiaLibrarySearch1();
                case 114: return new DiaLibrarySearch2();
                case 115: return new DiaLibrarySearch3();
                case 116: return new DiaRtTrain();
                case 117: return new DiaRtPrediction();
                case 118: return new DiaGlobalMl1();
                case 119: return new DiaGlobalMl2();
                case 120: return new BatchWrapper();
                // An unknown number means the queuing side and this table disagree. Throwing here
                // stops that job instead of letting it run as some other step.
                default: throw new ArgumentException("Invalid task type: " + taskType);
            }
        }
    }
}
