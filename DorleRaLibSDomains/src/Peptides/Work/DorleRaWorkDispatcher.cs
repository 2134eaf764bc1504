/*
 * Defines the shared base for pipeline steps. It holds a table of integer step ids and
 * constructors that pass thread count, task count, info folder, calculation type and runtime flags
 * straight to WorkDispatcher. It also has two internal accessors that expose one task's arguments
 * and the step id. Each concrete step picks one constant as its Id, builds positional arguments
 * per task index in GetArguments, and parses the same positions back from strings in Calculation.
 * A step created through a parameterless constructor has none of its own fields set, so its
 * Calculation can rely only on the args it is handed.
 */
using BaseLibS.Util;
using QueueingSystem;
using System;

namespace DorleRaLibS.Domains.Peptides.Work
{
    /// <summary>
    /// Base class for DorleRa pipeline steps. Subclasses turn their state into positional
    /// arguments in GetArguments and read them back in Calculation inside the worker process, so
    /// both sides must agree on order and text form.
    /// </summary>
    public abstract class DorleRaWorkDispatcher : WorkDispatcher
    {
        /// <summary>
        /// Step ids, one per concrete step; each subclass in these files returns a different
        /// constant from Id. The values run from 0 to 123, with no constant for 69, 77 or 98.
        /// Renumbering a constant changes the id that every step using it reports, so values should
        /// stay fixed and unique.
        /// </summary>
        public const int taskFeatureDetection = 0;
        public const int taskFeatureDetectionTims = 1;
        public const int taskFeatureDetectionTimsCluster = 2;
        public const int taskDeisotopingTims = 3;
        public const int msmsPreparationMainTims = 4;
        public const int taskCompositionPredictionTrain = 5;
        public const int taskCompositionPredictionPredict = 6;
        public const int taskBetweenRunsMatch1 = 7;
        public const int taskBetweenRunsMatch2 = 8;
        public const int taskBetweenRunsMatch3 = 9;
        public const int taskBetweenRunsMatch4 = 10;
        public const int taskDeisotoping = 11;
        public const int taskComplexityCalculation = 12;
        public const int taskDeNovoSequencing = 13;
        public const int taskFeatureDetectionTimsCreatePeaks = 14;
        public const int taskReporterIon = 15;
        public const int taskDistributeResults = 16;
        public const int taskFeatureDetectionTimsMatchSlices = 17;
        public const int taskMsmsPreparation = 18;
        public const int taskMassCalculation = 19;
        public const int taskMassRecalibration = 20;
        public const int taskRequantification = 21;
        public const int taskWriteTablePrepare = 22;
        public const int taskWriteTable = 23;
        public const int taskWriteTableFinish = 24;
        public const int taskRunInfoAssembly = 25;
        public const int taskFinishRunInfoAssembly = 26;
        public const int taskMsmsPreparation2 = 27;
        public const int taskAssembleSecpepMsms = 28;
        public const int taskRtAlign = 29;
        public const int taskDependentPep = 30;
        public const int taskDependentExtendedPep = 31;
        public const int taskDependentRequant = 32;
        public const int taskDependentPepHistogram = 33;
        public const int taskDependentPeptidePep = 34;
        public const int taskDependentPeptideFdr = 35;
        public const int taskResultReader = 36;
        public const int taskDeNovoFinishing = 37;
        public const int taskResultReaderSp = 38;
        public const int taskBetweenRunsMatchFdr = 39;
        public const int taskIdentificationFilter = 40;
        public const int taskCombineFiles = 41;
        public const int taskAssembleSecpepMsmsTims = 42;
        public const int taskFinishDependentPep = 43;
        public const int taskIdentificationFilterSp = 44;
        public const int taskSecpepCombineFiles = 45;
        public const int taskProteinAssembly = 46;
        public const int taskPrepareProteinAssembly = 47;
        public const int taskFinishProteinAssembly = 48;
        public const int taskPeakProperties = 49;
        public const int taskIbaq = 50;
        public const int taskTop3Quant = 51;
        public const int taskSecpepCombineFilesTims = 52;
        public const int taskConfigure = 53;
        public const int taskFinishReadingResults = 54;
        public const int taskLabelFreeCollect = 55;
        public const int taskBackgroundSubtraction = 56;
        public const int taskLabelFreeNorm = 57;
        public const int taskFinishReadingResultsSp = 58;
        public const int taskLabelFreeQuant = 59;
        public const int taskErrorCorrection = 60;
        public const int taskFileTester = 61;
        public const int taskConfigureCombinedFolder = 62;
        public const int taskFdrFilter = 63;
        public const int taskFdrFilterSp = 64;
        public const int taskCreateProteinFiles = 65;
        public const int taskQuantOnly = 66;
        public const int taskIdentifyMatches = 67;
        public const int taskMassDifferenceSearch = 68;
        public const int taskPrepareSearches = 70;
        public const int taskUpdateIdentifications = 71;
        public const int taskUPeptideAssembly = 72;
        public const int taskCombinedSearcher = 73;
        public const int taskSecpepSearch = 74;
        public const int taskGridValues = 75;
        public const int taskMassTraces = 76;
        public const int taskCrosslinkSearchPrepare = 78;
        public const int taskCombineFilesCrosslink = 79;
        public const int taskCombinedSearcherCrosslink = 80;
        public const int taskResultReaderCross = 81;
        public const int taskFinishReadingResultsCross = 82;
        public const int taskNeucodeQuantification = 83;
        public const int taskNeucodeRecalibration = 84;
        public const int taskCombineFilesTims = 85;
        public const int taskVariantExtraction = 86;
        public const int taskVariantMerge = 87;
        public const int taskVariantAnnotation = 88;
        public const int taskIdentificationFilterXl = 89;
        public const int taskFdrFilterXl = 90;
        public const int taskIsotopeCalculations = 91;
        public const int taskDiaPreparation1 = 92;
        public const int taskDiaPreparation2 = 93;
        public const int taskFastaFileTester = 94;
        public const int taskSecpepCombineFilesCross = 95;
        public const int taskPrepareReverse = 96;
        public const int taskDiaLibrarySearch1 = 97;
        public const int taskSecpepSearchCross = 99;
        public const int taskResultReaderSpCross = 100;
        public const int taskFinishReadingResultsSpCross = 101;
        public const int taskIdentificationFilterSpCross = 102;
        public const int taskFdrFilterSpCross = 103;
        public const int taskAssembleSecpepMsmsCross = 104;
        public const int taskIonMobilityAlign = 105;
        public const int taskPeakPropertiesTims = 106;
        public const int msmsPreparationFirstTimsSplit = 107;
        public const int msmsPreparationFirstTimsCombine = 108;
        public const int taskDependentProt = 109;
        public const int taskDiaQuantPreparation = 110;
        public const int taskDiaProcessQuantMatches = 111;
        public const int taskPepCalculation = 112;
        public const int taskCopyIdentifications = 113;
        public const int taskDiaLibrarySearch2 = 114;
        public const int taskDiaLibrarySearch3 = 115;
        public const int taskDiaRtTrain = 116;
        public const int taskDiaRtPredict = 117;
        public const int taskDiaPeptideFdr1 = 118;
        public const int taskDiaPeptideFdr2 = 119;
        public const int taskBatchWrapper = 120;
        public const int taskLfqPreparation = 121;
        public const int taskLfq20Preparation = 122;
        public const int taskDiaPreparation0 = 123;

        /// <summary>
        /// Zero threads, zero tasks, an empty info folder, external-process mode and both flags
        /// off. The subclasses' empty parameterless constructors chain here implicitly, so such an
        /// instance has default (null or zero) values in all of its own fields.
        /// </summary>
        protected DorleRaWorkDispatcher() : this(0, 0, "", CalculationType.ExternalProcess, false, false)
        {
        }

        /// <summary>
        /// Adds numInternalThreads. The single-task steps here dispatch one task on one thread and
        /// pass MaxThreadsPerNode through this argument, while still handing Nthreads to the task
        /// as a positional argument.
        /// </summary>
        protected DorleRaWorkDispatcher(int nThreads, int nTasks, string infoFolder,
            CalculationType calculationType, bool dotNetCore, bool profile, int numInternalThreads)
            : base(nThreads, nTasks, infoFolder, calculationType, dotNetCore, profile, numInternalThreads)
        {
        }

        /// <summary>
        /// Used by the multi-task steps here, which pass Nthreads as thread count and usually
        /// Nfiles as task count, so task index i corresponds to input file i; LfqQuant passes
        /// Nthreads for both instead.
        /// </summary>
        protected DorleRaWorkDispatcher(int nThreads, int nTasks, string infoFolder, CalculationType calculationType,
            bool dotNetCore, bool profile)
            : base(nThreads, nTasks, infoFolder, calculationType, dotNetCore, profile)
        {
        }

        /// <summary>
        /// Takes the task count as a delegate rather than a fixed number and hands it to the base
        /// unchanged.
        /// </summary>
        protected DorleRaWorkDispatcher(int nThreads, Func<int> nTasks, string infoFolder, CalculationType calculationType,
            bool dotNetCore, bool profile)
            : base(nThreads, nTasks, infoFolder, calculationType, dotNetCore, profile)
        {
        }

        /// <summary>
        /// The arguments of one task and the step's id, for BatchWrapper, which runs several tasks
        /// of a step as one.
        /// </summary>
        internal object[] GetTaskArguments(int taskIndex) => GetArguments(taskIndex);
        /// <summary>
        /// Exposes the protected Id to code in the same assembly without needing a subclass.
        /// </summary>
        internal int TaskId => Id;

        /// <summary>
        /// Zero for every step derived from this class; none of the steps shown overrides it again.
        /// </summary>
        protected override int SoftwareId => 0;
    }
}
