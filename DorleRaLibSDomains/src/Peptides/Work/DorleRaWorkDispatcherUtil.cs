/*
 * Maps a numeric task type to a worker class and runs that worker's Calculation with the job's
 * string arguments. PerformTask is the entry point: it asks GetWorker for a newly constructed
 * WorkDispatcher, then calls Calculation on it with the args and responder it was given. GetWorker
 * is a single switch over constants of DorleRaWorkDispatcher, so a constant's numeric value alone
 * decides which class runs. No state is kept between calls, because every call builds a new worker
 * object. The WorkDispatcher alias fixes that name to the QueueingSystem type, and classes from
 * the WorkNgs namespace are named through that alias.
 */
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
    /// <summary>
    /// Holds only static members and keeps no fields, so calls from different jobs share nothing
    /// through this class.
    /// </summary>
    public class DorleRaWorkDispatcherUtil {
        
        /// <summary>
        /// Runs one step inside a worker. The task type is the Id that the dispatcher reported when
        /// it queued the job, and args are that job's GetArguments values, received as strings.
        /// </summary>
        public static void PerformTask(int taskType, string[] args, Responder responder) {
            // GetWorker runs first. For an unknown taskType it throws ArgumentException before any
            // Calculation starts. Exceptions raised inside Calculation are not caught here, so
            // they reach whoever called PerformTask. The responder is passed on as is.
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
                // Case labels in C# must be compile-time constants, so each DorleRaWorkDispatcher
                // member used here is a const. Matching is by value alone, so the order of the
                // cases has no effect on which one is chosen.
                case DorleRaWorkDispatcher.taskFeatureDetection: return new FeatureDetection();
                case DorleRaWorkDispatcher.taskBackgroundSubtraction: return new BackgroundSubtraction();
                case DorleRaWorkDispatcher.taskDeisotoping: return new Deisotoping();
                case DorleRaWorkDispatcher.taskFeatureDetectionTims: return new FeatureDetectionTims();
                case DorleRaWorkDispatcher.taskFeatureDetectionTimsCluster: return new FeatureDetectionTimsCluster();
                case DorleRaWorkDispatcher.taskFeatureDetectionTimsCreatePeaks: return new FeatureDetectionTimsCreatePeaks();
                case DorleRaWorkDispatcher.taskFeatureDetectionTimsMatchSlices: return new FeatureDetectionTimsMatchSlices();
                case DorleRaWorkDispatcher.taskDeisotopingTims: return new DeisotopingTims();
                // Some constants start with msmsPreparation rather than task, as here and in the
                // two TIMS split and combine cases further down. Search for both prefixes when
                // checking whether a step is already mapped.
                case DorleRaWorkDispatcher.msmsPreparationMainTims: return new MsmsPreparationMainTims();
                case DorleRaWorkDispatcher.taskCompositionPredictionTrain: return new CompositionPredictionTrain();
                case DorleRaWorkDispatcher.taskCompositionPredictionPredict: return new CompositionPredictionPredict();
                // Each of the four numbered matching constants has its own class with the same
                // digit. The pairing comes only from this switch, so swapping two of these lines
                // would swap the steps without any compile error.
                case DorleRaWorkDispatcher.taskBetweenRunsMatch1: return new BetweenRunsMatch1();
                case DorleRaWorkDispatcher.taskBetweenRunsMatch2: return new BetweenRunsMatch2();
                case DorleRaWorkDispatcher.taskBetweenRunsMatch3: return new BetweenRunsMatch3();
                case DorleRaWorkDispatcher.taskBetweenRunsMatch4: return new BetweenRunsMatch4();
                // Here the constant and the class have different names, as in several later cases.
                // To find the class that runs for a step, look up its constant in this switch
                // rather than guessing from the name.
                case DorleRaWorkDispatcher.taskComplexityCalculation: return new ComplexityCalculator();
                case DorleRaWorkDispatcher.taskSecpepCombineFiles: return new SecpepCombineFiles();
                case DorleRaWorkDispatcher.taskSecpepCombineFilesTims: return new SecpepCombineFilesTims();
                // The class name is used exactly as declared and differs from the constant's
                // wording. Search for it by this spelling.
                case DorleRaWorkDispatcher.taskSecpepCombineFilesCross: return new SecpepCombineFileCrosss();
                case DorleRaWorkDispatcher.taskDeNovoSequencing: return new DenovoSequencer();
                case DorleRaWorkDispatcher.taskDeNovoFinishing: return new DenovoFinish();
                case DorleRaWorkDispatcher.taskReporterIon: return new ReporterIonQuant();
                // The constant taskDistributeResults builds ResultReaderForRecalibration. This is
                // one of the clearest cases where the constant's name does not predict the class.
                case DorleRaWorkDispatcher.taskDistributeResults: return new ResultReaderForRecalibration();
                // taskMsmsPreparation builds MsmsPreparationForMainSearch, while the next line
                // maps taskMsmsPreparation2 to the class named plain MsmsPreparation. The
                // unsuffixed constant therefore does not create the class with the matching name.
                case DorleRaWorkDispatcher.taskMsmsPreparation: return new MsmsPreparationForMainSearch();
                case DorleRaWorkDispatcher.taskMsmsPreparation2: return new MsmsPreparation();
                case DorleRaWorkDispatcher.taskMassRecalibration: return new MassRecalibration();
                case DorleRaWorkDispatcher.taskMassCalculation: return new MassCalculator();
                case DorleRaWorkDispatcher.taskRequantification: return new ReQuantifier();
                case DorleRaWorkDispatcher.taskWriteTable: return new WriteTable();
                case DorleRaWorkDispatcher.taskWriteTableFinish: return new FinishTable();
                case DorleRaWorkDispatcher.taskRunInfoAssembly: return new AssembleRunInfo();
                case DorleRaWorkDispatcher.taskFinishRunInfoAssembly: return new FinishAssemblingRunInfo();
                case DorleRaWorkDispatcher.taskWriteTablePrepare: return new PrepareTable();
                case DorleRaWorkDispatcher.taskAssembleSecpepMsms: return new SecPepMsmsGenerator();
                case DorleRaWorkDispatcher.taskAssembleSecpepMsmsTims: return new SecPepMsmsGeneratorTims();
                case DorleRaWorkDispatcher.taskAssembleSecpepMsmsCross: return new SecPepMsmsGeneratorCross();
                // Worked trace: PerformTask called with the value of taskRtAlign reaches this
                // case, gets a new RtAlign, and passes the same args and responder to its
                // Calculation.
                case DorleRaWorkDispatcher.taskRtAlign: return new RtAlign();
                case DorleRaWorkDispatcher.taskLabelFreeNorm: return new LfqNorm();
                case DorleRaWorkDispatcher.taskLabelFreeQuant: return new LfqQuant();
                case DorleRaWorkDispatcher.taskDependentPep: return new DependentPeptide();
                // The finishing step for dependent peptides creates DependentCalculator, not a
                // class with Finish in its name.
                case DorleRaWorkDispatcher.taskFinishDependentPep: return new DependentCalculator();
                case DorleRaWorkDispatcher.taskDependentExtendedPep: return new DependentExtendedPeptide();
                case DorleRaWorkDispatcher.taskDependentRequant: return new DependentRequantification();
                case DorleRaWorkDispatcher.taskDependentPepHistogram: return new DependentPeptideHistogram();
                case DorleRaWorkDispatcher.taskDependentPeptidePep: return new DependentPeptidePep();
                case DorleRaWorkDispatcher.taskDependentPeptideFdr: return new DependentPeptideApplyFdr();
                // The result-reader group has four variants (plain, Sp, Cross, SpCross), each with
                // a matching finish class below. Adding a variant means adding both a reader case
                // and a finish case, each with its own constant.
                case DorleRaWorkDispatcher.taskResultReader: return new ResultsReader();
                case DorleRaWorkDispatcher.taskResultReaderSp: return new ResultsReaderSp();
                case DorleRaWorkDispatcher.taskResultReaderCross: return new ResultsReaderCross();
                case DorleRaWorkDispatcher.taskResultReaderSpCross: return new ResultsReaderSpCross();
                case DorleRaWorkDispatcher.taskFinishReadingResults: return new ResultsReaderFinish();
                case DorleRaWorkDispatcher.taskFinishReadingResultsSp: return new ResultsReaderSpFinish();
                case DorleRaWorkDispatcher.taskFinishReadingResultsCross: return new ResultsReaderCrossFinish();
                case DorleRaWorkDispatcher.taskFinishReadingResultsSpCross: return new ResultsReaderSpCrossFinish();
                case DorleRaWorkDispatcher.taskLabelFreeCollect: return new LfqCollect();
                case DorleRaWorkDispatcher.taskIdentificationFilter: return new IdentificationFilter();
                case DorleRaWorkDispatcher.taskIdentificationFilterSp: return new IdentificationFilterSp();
                case DorleRaWorkDispatcher.taskIdentificationFilterXl: return new IdentificationFilterXl();
                case DorleRaWorkDispatcher.taskIdentificationFilterSpCross: return new IdentificationFilterSpCross();
                case DorleRaWorkDispatcher.taskPrepareProteinAssembly: return new PrepareProteinAssembly();
                case DorleRaWorkDispatcher.taskFinishProteinAssembly: return new FinishProteinAssembly();
                case DorleRaWorkDispatcher.taskPeakProperties: return new CalcPeakProperties();
                case DorleRaWorkDispatcher.taskPeakPropertiesTims: return new CalcPeakPropertiesTims();
                case DorleRaWorkDispatcher.taskBetweenRunsMatchFdr: return new MatchingBetweenRunsFdr();
                case DorleRaWorkDispatcher.taskIbaq: return new IbaqWorker();
                // taskTop3Quant maps to TopNQuant. The class is reached only through this
                // constant.
                case DorleRaWorkDispatcher.taskTop3Quant: return new TopNQuant();
                // taskConfigure builds InitializeWorkflow. Nothing in this file ties the two names
                // together except this line.
                case DorleRaWorkDispatcher.taskConfigure: return new InitializeWorkflow();
                case DorleRaWorkDispatcher.taskErrorCorrection: return new ErrorCorrection();
                case DorleRaWorkDispatcher.taskFileTester: return new RawFileTester();
                case DorleRaWorkDispatcher.taskFastaFileTester: return new FastaFileTester();
                case DorleRaWorkDispatcher.taskConfigureCombinedFolder: return new ConfigureCombinedFolder();
                case DorleRaWorkDispatcher.taskCombineFiles: return new CombineFiles();
                // The FDR filter cases follow the same four-way split as the identification
                // filters above: plain, Sp, Xl and SpCross. Each uses a separate constant.
                case DorleRaWorkDispatcher.taskFdrFilter: return new FdrFilter();
                case DorleRaWorkDispatcher.taskFdrFilterSp: return new FdrFilterSp();
                case DorleRaWorkDispatcher.taskFdrFilterXl: return new FdrFilterXl();
                case DorleRaWorkDispatcher.taskFdrFilterSpCross: return new FdrFilterSpCross();
                case DorleRaWorkDispatcher.taskProteinAssembly: return new ProteinAssembler();
                case DorleRaWorkDispatcher.taskCreateProteinFiles: return new ProteinFileCreator();
                case DorleRaWorkDispatcher.taskQuantOnly: return new QuantOnlyRecalibration();
                case DorleRaWorkDispatcher.taskMassDifferenceSearch: return new MassDifferenceFinder();
                case DorleRaWorkDispatcher.taskPrepareSearches: return new SearchPreparation();
                case DorleRaWorkDispatcher.taskUpdateIdentifications: return new UpdateIdentifications();
                case DorleRaWorkDispatcher.taskUPeptideAssembly: return new UPeptideAssembler();
                case DorleRaWorkDispatcher.taskCombinedSearcherCrosslink: return new CombinedSearcherCrosslink();
                case DorleRaWorkDispatcher.taskCombinedSearcher: return new CombinedSearcher();
                case DorleRaWorkDispatcher.taskGridValues: return new GridValues();
                case DorleRaWorkDispatcher.taskMassTraces: return new MassTraceValues();
                case DorleRaWorkDispatcher.taskSecpepSearch: return new SecpepSearcher();
                case DorleRaWorkDispatcher.taskSecpepSearchCross: return new SecpepSearcherCross();
                case DorleRaWorkDispatcher.taskIdentifyMatches: return new IdentifyMatches();
                case DorleRaWorkDispatcher.taskCrosslinkSearchPrepare: return new PrepareCrosslinkSearch();
                case DorleRaWorkDispatcher.taskCombineFilesCrosslink: return new CombineFilesCrosslink();
                case DorleRaWorkDispatcher.taskNeucodeQuantification: return new NeucodeQuantification();
                case DorleRaWorkDispatcher.taskNeucodeRecalibration: return new NeucodeRecalibration();
                case DorleRaWorkDispatcher.taskCombineFilesTims: return new CombineFilesTims();
                // This namespace is reached only through the WorkNgs alias, so its classes need
                // the WorkNgs. prefix. A new class from it would fail to compile without the
                // prefix.
                case DorleRaWorkDispatcher.taskVariantExtraction: return new WorkNgs.VariantExtraction();
                case DorleRaWorkDispatcher.taskVariantMerge: return new WorkNgs.VariantMerge();
                case DorleRaWorkDispatcher.taskVariantAnnotation: return new WorkNgs.VariantAnnotation();
                case DorleRaWorkDispatcher.taskIsotopeCalculations: return new IsotopeCalc();
                // The DIA preparation steps are numbered 0 to 2. As with the matching steps, the
                // digit in the constant and the class agree only because these lines pair them.
                case DorleRaWorkDispatcher.taskDiaPreparation0: return new DiaPrep0();
                case DorleRaWorkDispatcher.taskDiaPreparation1: return new DiaPrep1();
                case DorleRaWorkDispatcher.taskDiaPreparation2: return new DiaPrep2();
                case DorleRaWorkDispatcher.taskPrepareReverse: return new PrepareReverse();
                case DorleRaWorkDispatcher.taskIonMobilityAlign: return new IonMobilityAlign();
                case DorleRaWorkDispatcher.msmsPreparationFirstTimsSplit: return new MsmsPreparationTimsSplit();
                // The class name is used as declared, spelled differently from
                // MsmsPreparationTimsSplit on the line above.
                case DorleRaWorkDispatcher.msmsPreparationFirstTimsCombine: return new MsmsPreparatoionTimsCombine();
                case DorleRaWorkDispatcher.taskDependentProt: return new DependentProteinGroups();
                case DorleRaWorkDispatcher.taskDiaQuantPreparation: return new DiaPrepareQuant();
                case DorleRaWorkDispatcher.taskLfqPreparation: return new LfqPreparation();
                case DorleRaWorkDispatcher.taskLfq20Preparation: return new Lfq20Preparation();
                case DorleRaWorkDispatcher.taskDiaProcessQuantMatches: return new DiaProcessQuantMatches();
                case DorleRaWorkDispatcher.taskPepCalculation: return new PepCalculation();
                case DorleRaWorkDispatcher.taskCopyIdentifications: return new CopyIdentifications();
                // The three library-search steps and the two global steps below follow the
                // numbered pattern, and each number needs its own distinct constant value.
                case DorleRaWorkDispatcher.taskDiaLibrarySearch1: return new DiaLibrarySearch1();
                case DorleRaWorkDispatcher.taskDiaLibrarySearch2: return new DiaLibrarySearch2();
                case DorleRaWorkDispatcher.taskDiaLibrarySearch3: return new DiaLibrarySearch3();
                case DorleRaWorkDispatcher.taskDiaRtTrain: return new DiaRtTrain();
                case DorleRaWorkDispatcher.taskDiaRtPredict: return new DiaRtPrediction();
                case DorleRaWorkDispatcher.taskDiaPeptideFdr1: return new DiaGlobalMl1();
                case DorleRaWorkDispatcher.taskDiaPeptideFdr2: return new DiaGlobalMl2();
                // The last mapped case. A new step can be added at any position before default,
                // because case order does not affect matching. Its constant value must not equal
                // any other Id, or jobs of one step will run as the other.
                case DorleRaWorkDispatcher.taskBatchWrapper: return new BatchWrapper();
                // An unknown number means the queuing side and this table disagree. Throwing here
                // stops that job instead of letting it run as some other step.
                default: throw new ArgumentException("Invalid task type: " + taskType);
            }
        }
    }
}
