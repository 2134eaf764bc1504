/*
 * Wraps the stages of peptide processing as DorleRaWorkDispatcher subclasses, and each stage hands
 * its work to one static worker method. The stages cover MS/MS preparation, TIMS splitting and
 * combining, quantification, recalibration, result reading, protein assembly and table
 * preparation. For each task index, GetArguments builds an object array, and Calculation later
 * receives the same values as strings and parses them back by position, so the order in both
 * methods must match. Most stages read folders and sizes from a shared ExecutionParams and run
 * once per raw file, while a few run a single task or a computed split count.
 */
using System;
using BaseLibS.Util;
using DorleRaLibS.Base;
using DorleRaLibS.Domains.Peptides.Basic;
using DorleRaLibS.Domains.Peptides.Features;
using DorleRaLibS.Domains.Peptides.Matching;
using DorleRaLibS.Domains.Peptides.Search;
using DorleRaLibS.Domains.Peptides.Table;
using QueueingSystem;

namespace DorleRaLibS.Domains.Peptides.Work {
    /// <summary>
    /// Runs the MS/MS preparation once per raw file and carries an ion polarity flag through to
    /// FeatureDetectionUtil.MsmsPreparation.
    /// </summary>
    internal class MsmsPreparation : DorleRaWorkDispatcher {
        /// <summary>
        /// Holds the run settings; it stays null when the parameterless constructor is used.
        /// </summary>
        private readonly ExecutionParams epar;
        /// <summary>
        /// Polarity flag fixed at construction and sent as the third argument of every task.
        /// </summary>
        private readonly bool positiveMode;

        /// <summary>
        /// Passes epar.Nthreads and epar.Nfiles as the first two base arguments. GetComment indexes
        /// epar.Filenames with the task index, so the index is expected to stay below epar.Nfiles.
        /// </summary>
        internal MsmsPreparation(ExecutionParams epar, bool positiveMode)
            : base(epar.Nthreads, epar.Nfiles, epar.InfoFolder, epar.CalculationType, epar.UseDotNetCore, epar.ProfilePerformance) {
            this.epar = epar;
            this.positiveMode = positiveMode;
        }

        /// <summary>
        /// Leaves epar null, so only Calculation is usable on an instance made this way, because it
        /// reads nothing but args.
        /// </summary>
        internal MsmsPreparation() {
        }

        /// <summary>
        /// Parses args in the order GetArguments emits them: the parameter file, then the task
        /// index as the file number, then the polarity flag.
        /// </summary>
        public override void Calculation(string[] args, Responder responder) {
            FeatureDetectionUtil.MsmsPreparation(args[0], int.Parse(args[1]), bool.Parse(args[2]));
        }

        /// <summary>
        /// The element order here is the contract with Calculation; reordering one without the
        /// other makes int.Parse or bool.Parse throw or feed the wrong values.
        /// </summary>
        protected override object[] GetArguments(int taskIndex) {
            return new object[] {epar.ParameterFile, taskIndex, positiveMode};
        }

        protected override int Id {
            get { return taskMsmsPreparation2; }
        }

        protected override string MessagePrefix {
            get { return "MS/MS preparation"; }
        }

        /// <summary>
        /// Labels each task with the raw file name at the same index.
        /// </summary>
        protected override string GetComment(int taskIndex) {
            return epar.Filenames[taskIndex];
        }
    }

    /// <summary>
    /// Follows the same per-file pattern, but the task index comes first and the parameter file
    /// second, matching the argument order of MsmsFileWriting.PrepareMsmsMainSearch.
    /// </summary>
    internal class MsmsPreparationForMainSearch : DorleRaWorkDispatcher {
        private readonly ExecutionParams epar;

        internal MsmsPreparationForMainSearch(ExecutionParams epar)
            : base(epar.Nthreads, epar.Nfiles, epar.InfoFolder, epar.CalculationType, epar.UseDotNetCore, epar.ProfilePerformance) {
            this.epar = epar;
        }

        internal MsmsPreparationForMainSearch() {
        }

        /// <summary>
        /// args[0] is the task index and args[1] the parameter file, the reverse of most other
        /// stages here.
        /// </summary>
        public override void Calculation(string[] args, Responder responder) {
            MsmsFileWriting.PrepareMsmsMainSearch(int.Parse(args[0]), args[1]);
        }

        /// <summary>
        /// Keep this order in step with the int.Parse on args[0] in Calculation.
        /// </summary>
        protected override object[] GetArguments(int taskIndex) {
            return new object[] {taskIndex, epar.ParameterFile};
        }

        protected override int Id {
            get { return taskMsmsPreparation; }
        }

        protected override string MessagePrefix {
            get { return "MS/MS preparation for main search"; }
        }

        protected override string GetComment(int taskIndex) {
            return epar.Filenames[taskIndex];
        }
    }

    /// <summary>
    /// TIMS variant of the main-search MS/MS preparation, sized by epar.Nthreads and epar.Nfiles
    /// like the other per-file stages.
    /// </summary>
    internal class MsmsPreparationMainTims : DorleRaWorkDispatcher {
        private readonly ExecutionParams epar;

        internal MsmsPreparationMainTims(ExecutionParams epar)
            : base(epar.Nthreads, epar.Nfiles, epar.InfoFolder, epar.CalculationType, epar.UseDotNetCore, epar.ProfilePerformance) {
            this.epar = epar;
        }

        internal MsmsPreparationMainTims() {
        }

        /// <summary>
        /// The task index arrives in args[1] and is used directly as the file number for
        /// FeatureDetectionTimsUtil.PrepareMsmsMain.
        /// </summary>
        public override void Calculation(string[] args, Responder responder) {
            var fileNumber = int.Parse(args[1]);
            Features.FeatureDetectionTimsUtil.PrepareMsmsMain(args[0], fileNumber);
        }

        protected override object[] GetArguments(int taskIndex) {
            return new object[] {epar.ParameterFile, taskIndex};
        }

        protected override int Id {
            get { return msmsPreparationMainTims; }
        }

        protected override string MessagePrefix {
            get { return "MS/MS preparation TIMS main search"; }
        }

        protected override string GetComment(int taskIndex) {
            return epar.Filenames[taskIndex/Nthreads];
        }
    }

    /// <summary>
    /// Dispatcher for the combine stage of the TIMS first-search MS/MS preparation; each task
    /// builds a MsmsPreparationTimsCombineImpl for a working folder and runs its Work method.
    /// </summary>
    public class MsmsPreparatoionTimsCombine : DorleRaWorkDispatcher {
        
        private readonly ExecutionParams epar;

        internal MsmsPreparatoionTimsCombine(ExecutionParams epar)
            : base(epar.Nthreads, epar.Nfiles, epar.InfoFolder, epar.CalculationType, epar.UseDotNetCore, epar.ProfilePerformance) {
            this.epar = epar;
        }

        internal MsmsPreparatoionTimsCombine() {
        }

        /// <summary>
        /// Parses the working folder and two integers, and builds the implementation object per
        /// task, dropping it once Work returns.
        /// </summary>
        public override void Calculation(string[] args, Responder responder) {
            var workingFolder = args[0];
            var nFilesToWorkOn = int.Parse(args[1]);
            var index = int.Parse(args[2]);
            var file = new Features.MsmsPreparationTimsCombineImpl(workingFolder, nFilesToWorkOn);
            file.Work(index);
        }

        protected override object[] GetArguments(int taskIndex) {
            // Uses the same split formula as MsmsPreparationTimsSplit, so both stages agree on the
            // split count for a given file and thread total.
            var nSplitsPerFile = MsmsPreparationTimsSplit.GetNumberOfSplitsPerFile(epar.Nfiles, epar.Nthreads);
            return new object[] {epar.ParameterFile, taskIndex, nSplitsPerFile};
        }

        protected override int Id {
            get { return msmsPreparationFirstTimsCombine; }
        }

        protected override string MessagePrefix {
            get { return "MS/MS preparation TIMS first search combine"; }
        }

        /// <summary>
        /// Labels the task with the file name plus the task index; for example, task index 3 gives
        /// the fourth file name followed by "_3".
        /// </summary>
        protected override string GetComment(int taskIndex) {
            var rawFile = epar.Filenames[taskIndex];
            return $"{rawFile}_{taskIndex}";
        }
    }

    /// <summary>
    /// Splits the TIMS first-search MS/MS preparation of each file into several parts. The flat
    /// range of task indices covers Nfiles times the split count, and each index maps back to one
    /// file and one part.
    /// </summary>
    public class MsmsPreparationTimsSplit : DorleRaWorkDispatcher {

        private readonly ExecutionParams epar;

        /// <summary>
        /// Uses integer division, raised to at least 10. With 32 threads and 4 files, 32/4 = 8
        /// becomes 10; with 100 threads and 2 files it stays 50. A numFiles of zero throws
        /// DivideByZeroException.
        /// </summary>
        internal static int GetNumberOfSplitsPerFile(int numFiles, int numThreads) 
        {
            return Math.Max(numThreads/numFiles, 10);
        }

        /// <summary>
        /// The second base argument is Nfiles times the split count, and that product is the range
        /// of flat task indices that Calculation and GetComment decompose.
        /// </summary>
        internal MsmsPreparationTimsSplit(ExecutionParams epar)
            : base(epar.Nthreads, epar.Nfiles * GetNumberOfSplitsPerFile(epar.Nfiles, epar.Nthreads) ,
                epar.InfoFolder, epar.CalculationType, epar.UseDotNetCore, epar.ProfilePerformance) {
            this.epar = epar;
        }

        internal MsmsPreparationTimsSplit() {
        }

        /// <summary>
        /// Receives the flat task index and the split count, as written by GetArguments.
        /// </summary>
        public override void Calculation(string[] args, Responder responder) {
            var workingFolder = args[0];
            var currentIndex = int.Parse(args[1]);
            var numSplitsPerFile = int.Parse(args[2]);

            // Integer division picks the file and the remainder picks the part; with 10 splits,
            // task 23 becomes file 2, part 3.
            var index = currentIndex/numSplitsPerFile;
            var part = currentIndex%numSplitsPerFile;

            // Creates one implementation object per task for the chosen file, then asks it for one
            // part out of numSplitsPerFile.
            var file = new Features.MsmsPreparationTimsSplitImpl(workingFolder, index);
            file.Work(part, numSplitsPerFile);
        }

        /// <summary>
        /// Recomputes the split count instead of storing it; the formula depends only on epar, so
        /// it matches the value used in the constructor.
        /// </summary>
        protected override object[] GetArguments(int taskIndex) {
            var nSplitsPerFile = GetNumberOfSplitsPerFile(epar.Nfiles, epar.Nthreads);
            return new object[] {epar.ParameterFile, taskIndex, nSplitsPerFile};
        }

        protected override int Id {
            get { return msmsPreparationFirstTimsSplit; }
        }

        protected override string MessagePrefix {
            get { return "MS/MS preparation TIMS first search split"; }
        }

        /// <summary>
        /// Maps the flat index back to its file the same way Calculation does, then appends the
        /// flat index; task 23 with 10 splits gives the name of file 2 followed by "_23".
        /// </summary>
        protected override string GetComment(int taskIndex) {
            var nSplitsPerFile = GetNumberOfSplitsPerFile(epar.Nfiles, epar.Nthreads);
            var rawFile = epar.Filenames[taskIndex/nSplitsPerFile];
            return $"{rawFile}_{taskIndex}";
        }
    }

    /// <summary>
    /// Runs NeuCode quantification once per raw file through NeucodeQuant.Quantify, passing the
    /// parameter file and the file index.
    /// </summary>
    internal class NeucodeQuantification : DorleRaWorkDispatcher {
        private readonly ExecutionParams epar;

        internal NeucodeQuantification(ExecutionParams epar)
            : base(epar.Nthreads, epar.Nfiles, epar.InfoFolder, epar.CalculationType, epar.UseDotNetCore, epar.ProfilePerformance) {
            this.epar = epar;
        }

        internal NeucodeQuantification() {
        }

        public override void Calculation(string[] args, Responder responder) {
            Neucode.NeucodeQuant.Quantify(args[0], int.Parse(args[1]));
        }

        protected override object[] GetArguments(int taskIndex) {
            return new object[] {epar.ParameterFile, taskIndex};
        }

        protected override int Id {
            get { return taskNeucodeQuantification; }
        }

        protected override string MessagePrefix {
            get { return "NeuCode quantification"; }
        }

        protected override string GetComment(int taskIndex) {
            return epar.Filenames[taskIndex];
        }
    }

    /// <summary>
    /// Per-file NeuCode recalibration with the same argument layout as NeucodeQuantification: the
    /// parameter file, then the task index.
    /// </summary>
    internal class NeucodeRecalibration : DorleRaWorkDispatcher {
        private readonly ExecutionParams epar;

        internal NeucodeRecalibration(ExecutionParams epar)
            : base(epar.Nthreads, epar.Nfiles, epar.InfoFolder, epar.CalculationType, epar.UseDotNetCore, epar.ProfilePerformance) {
            this.epar = epar;
        }

        internal NeucodeRecalibration() {
        }

        public override void Calculation(string[] args, Responder responder) {
            Neucode.NeucodeRecalibrate.Recalibrate(args[0], int.Parse(args[1]));
        }

        protected override object[] GetArguments(int taskIndex) {
            return new object[] {epar.ParameterFile, taskIndex};
        }

        protected override int Id {
            get { return taskNeucodeRecalibration; }
        }

        protected override string MessagePrefix {
            get { return "NeuCode recalibration"; }
        }

        protected override string GetComment(int taskIndex) {
            return epar.Filenames[taskIndex];
        }
    }

    /// <summary>
    /// Single-task stage that computes PEP in one call and hands the callee the per-node thread
    /// limit, instead of splitting the work across task indices.
    /// </summary>
    public class PepCalculation : DorleRaWorkDispatcher {
        private readonly ExecutionParams epar;
        /// <summary>
        /// Passes 1 and 1 as the first two base arguments and adds epar.MaxThreadsPerNode as an
        /// extra one, unlike the per-file stages.
        /// </summary>
        public PepCalculation(ExecutionParams epar)
              : base(1, 1, epar.InfoFolder, epar.CalculationType, epar.UseDotNetCore, epar.ProfilePerformance, epar.MaxThreadsPerNode) {
            this.epar = epar;
        }
        internal PepCalculation() {
        }
        /// <summary>
        /// Ignores taskIndex; the one task always receives the parameter file, the thread limit and
        /// the combined folder.
        /// </summary>
        protected override object[] GetArguments(int taskIndex) {
            return new object[] { epar.ParameterFile, epar.MaxThreadsPerNode, epar.CombinedFolder };
        }

        public override void Calculation(string[] args, Responder responder) {
            AndromedaEnhancement.PepCalculation(args[0], int.Parse(args[1]), args[2]);
        }

        public override bool IsFallbackPosition {
            get { return false; }
        }

        protected override int Id {
            get { return taskPepCalculation; }
        }

        protected override string MessagePrefix {
            get { return "Calculating PEP"; }
        }
    }


    /// <summary>
    /// Single-task stage that prepares the crosslink search from the parameter file, combined
    /// folder, thread count, info folder and search folder.
    /// </summary>
    internal class PrepareCrosslinkSearch : DorleRaWorkDispatcher {
        private readonly ExecutionParams epar;
        /// <summary>
        /// Folder for the crosslink search, supplied by the caller rather than taken from epar.
        /// </summary>
        private readonly string searchFolder;
        /// <summary>
        /// Copy of epar.InfoFolder taken at construction and sent as the fourth task argument.
        /// </summary>
        private readonly string infoFolder;

        internal PrepareCrosslinkSearch(ExecutionParams epar, string searchFolder)
            : base(1, 1, epar.InfoFolder, epar.CalculationType, epar.UseDotNetCore, epar.ProfilePerformance, epar.MaxThreadsPerNode) {
            this.epar = epar;
            this.searchFolder = searchFolder;
            this.infoFolder = epar.InfoFolder;
        }

        internal PrepareCrosslinkSearch() {
        }

        /// <summary>
        /// Takes five positional arguments; the thread count at args[2] is the only one parsed.
        /// </summary>
        public override void Calculation(string[] args, Responder responder) {
            Cross.CrosslinkUtils.PrepareSearch(args[0], args[1], int.Parse(args[2]), args[3], args[4]);
        }

        protected override object[] GetArguments(int taskIndex) {
            return new object[] {epar.ParameterFile, epar.CombinedFolder, epar.Nthreads, infoFolder, searchFolder};
        }

        protected override int Id {
            get { return taskCrosslinkSearchPrepare; }
        }

        protected override string MessagePrefix {
            get { return "Prepare crosslink search "; }
        }
    }

    /// <summary>
    /// Single-task preparation for protein assembly; the whole thread count goes to the callee
    /// inside that one task.
    /// </summary>
    internal class PrepareProteinAssembly : DorleRaWorkDispatcher {
        private readonly ExecutionParams epar;

        internal PrepareProteinAssembly(ExecutionParams epar)
            : base(1, 1, epar.InfoFolder, epar.CalculationType, epar.UseDotNetCore, epar.ProfilePerformance, epar.MaxThreadsPerNode) {
            this.epar = epar;
        }

        internal PrepareProteinAssembly() {
        }

        public override void Calculation(string[] args, Responder responder) {
            ProteinTasks.ProteinAssembly.PrepareProteinAssembly(args[0], args[1], int.Parse(args[2]));
        }

        /// <summary>
        /// The combined folder comes first here and the parameter file second, matching the order
        /// read in Calculation.
        /// </summary>
        protected override object[] GetArguments(int taskIndex) {
            return new object[] { epar.CombinedFolder, epar.ParameterFile, epar.Nthreads };
        }

        protected override int Id {
            get { return taskPrepareProteinAssembly; }
        }

        protected override string MessagePrefix {
            get { return "Prepare protein assembly"; }
        }
        public override bool IsFallbackPosition {
            get { return true; }
        }
    }

    /// <summary>
    /// Single task that prepares the reverse hits from the parameter file and the combined folder.
    /// </summary>
    public class PrepareReverse : DorleRaWorkDispatcher {
        private readonly ExecutionParams epar;

        internal PrepareReverse(ExecutionParams epar)
            : base(1, 1, epar.InfoFolder, epar.CalculationType, epar.UseDotNetCore, epar.ProfilePerformance) {
            this.epar = epar;
        }

        internal PrepareReverse() {
        }

        public override void Calculation(string[] args, Responder responder) {
            ReadAndromedaResults.PrepareReverse(args[0], args[1]);
        }

        protected override object[] GetArguments(int taskIndex) {
            return new object[] { epar.ParameterFile, epar.CombinedFolder };
        }

        protected override int Id {
            get { return taskPrepareReverse; }
        }

        protected override string MessagePrefix {
            get { return "Preparing reverse hits"; }
        }

        /// <summary>
        /// Returns a fixed label, because the single task belongs to no particular raw file.
        /// </summary>
        protected override string GetComment(int taskIndex) {
            return "Preparing reverse hits";
        }
    }

    /// <summary>
    /// Single task that picks one of three table preparation paths, for TIMS, DDA or DIA data, from
    /// two flags.
    /// </summary>
    internal class PrepareTable : DorleRaWorkDispatcher {
        private readonly ExecutionParams epar;
        private readonly bool hasTims;
        /// <summary>
        /// Starts false so the two-argument constructor leads to the non-DIA path; Calculation
        /// overwrites it from the task arguments.
        /// </summary>
        private bool hasDia = false;

        internal PrepareTable(ExecutionParams epar, bool hasTims, bool hasDia)
            : base(1, 1, epar.InfoFolder, epar.CalculationType, epar.UseDotNetCore, epar.ProfilePerformance) {
            this.epar = epar;
            this.hasTims = hasTims;
            this.hasDia = hasDia;
        }


        internal PrepareTable(ExecutionParams epar, bool hasTims)
            : base(1, 1, epar.InfoFolder, epar.CalculationType, epar.UseDotNetCore, epar.ProfilePerformance) {
            this.epar = epar;
            this.hasTims = hasTims;
        }

        internal PrepareTable() {
        }

        /// <summary>
        /// Both flags come from args rather than the fields, so the outcome depends only on what
        /// GetArguments sent.
        /// </summary>
        public override void Calculation(string[] args, Responder responder) {
            var paramFile = args[0];
            // This local hides the field of the same name.
            var hasTims = bool.Parse(args[1]);
            this.hasDia = bool.Parse(args[2]);
            // TIMS wins over DIA: when hasTims is true, PrepareTablesTims runs whatever hasDia
            // says; otherwise hasDia false picks DDA and true picks DIA.
            if (hasTims) {
                TableUtilsP.PrepareTablesTims(paramFile);
            }
            else if (!hasDia) {
                TableUtilsP.PrepareTablesDda(paramFile);
            }
            else {
                TableUtilsP.PrepareTablesDia(paramFile);
            }
        }

        protected override object[] GetArguments(int taskIndex) {
            return new object[] {epar.ParameterFile, hasTims, hasDia};
        }

        protected override int Id {
            get { return taskWriteTablePrepare; }
        }

        protected override string MessagePrefix {
            get { return "Prepare writing tables "; }
        }
    }

    /// <summary>
    /// Per-file protein assembly through ProteinAssembly.ProcessPeptidesX, with the first base
    /// argument capped at 60.
    /// </summary>
    internal class ProteinAssembler : DorleRaWorkDispatcher {
		private readonly ExecutionParams epar;
		
		/// <summary>
		/// Math.Min caps the first base argument; for example, 96 threads become 60, while 16 stay
		/// 16.
		/// </summary>
		public ProteinAssembler(ExecutionParams epar)
            : base(Math.Min(epar.Nthreads, 60), epar.Nfiles, epar.InfoFolder, epar.CalculationType, epar.UseDotNetCore, epar.ProfilePerformance) {
            this.epar = epar;
		}

	    internal ProteinAssembler() {
	    }

	    public override bool IsFallbackPosition {
            get { return false; }
        }

        public override void Calculation(string[] args,Responder responder) {
			ProteinTasks.ProteinAssembly.ProcessPeptidesX(args[0], args[1], int.Parse(args[2]));
		}
        /// <summary>
        /// Sends the combined folder, the parameter file and then the task index, in the order
        /// Calculation reads them.
        /// </summary>
        protected override object[] GetArguments(int taskIndex) {
            return new object[] { epar.CombinedFolder, epar.ParameterFile, taskIndex };
        }

        protected override int Id {
            get { return taskProteinAssembly; }
        }

        protected override string MessagePrefix {
            get { return "Assembling proteins"; }
        }
	}

    /// <summary>
    /// Builds protein files with nCores tasks, each given the search folder, the parameter file,
    /// the core count and its own index.
    /// </summary>
    public class ProteinFileCreator : DorleRaWorkDispatcher {
        private readonly string searchFolder;
        private readonly string mqparFile;
        /// <summary>
        /// Sent to every task as the total, alongside that task's index.
        /// </summary>
        private readonly int nCores;

        /// <summary>
        /// Takes its settings directly instead of from ExecutionParams, and uses nCores as both of
        /// the first two base arguments.
        /// </summary>
        public ProteinFileCreator(string infoFolder, int nCores, string searchFolder,
            string mqparFile, CalculationType calculationType, bool dotNetCore, bool profile)
            : base(nCores, nCores, infoFolder, calculationType, dotNetCore, profile) {
            this.searchFolder = searchFolder;
            this.mqparFile = mqparFile;
            this.nCores = nCores;
        }

        public ProteinFileCreator() {
        }

        /// <summary>
        /// args[2] is the total count and args[3] the index of this task.
        /// </summary>
        public override void Calculation(string[] args, Responder responder) {
            DatabaseWishList.CreateProteinFilesImpl(args[0], args[1], int.Parse(args[2]), int.Parse(args[3]));
        }

        protected override object[] GetArguments(int taskIndex) {
            return new object[] {searchFolder, mqparFile, nCores, taskIndex};
        }

        protected override int Id {
            get { return taskCreateProteinFiles; }
        }

        protected override string MessagePrefix {
            get { return "Creating protein files"; }
        }
    }

    /// <summary>
    /// Per-file quantification-only stage that calls QuantificationOnly.QuantOnly with the
    /// parameter file and the file index.
    /// </summary>
    internal class QuantOnlyRecalibration : DorleRaWorkDispatcher {
        private readonly ExecutionParams epar;

        public QuantOnlyRecalibration(ExecutionParams epar)
            : base(epar.Nthreads, epar.Nfiles, epar.InfoFolder, epar.CalculationType, epar.UseDotNetCore, epar.ProfilePerformance) {
            this.epar = epar;
        }

        internal QuantOnlyRecalibration() {
        }

        protected override string GetComment(int taskIndex) {
            return epar.Filenames[taskIndex];
        }

        public override void Calculation(string[] args, Responder responder) {
            QuantificationOnly.QuantOnly(args[0], int.Parse(args[1]));
        }

        protected override object[] GetArguments(int taskIndex) {
            return new object[] {epar.ParameterFile, taskIndex};
        }

        protected override int Id {
            get { return taskQuantOnly; }
        }

        protected override string MessagePrefix {
            get { return "Quantification-only"; }
        }
    }

    /// <summary>
    /// Per-file raw file test; DorleRaTasks.TestFile takes the index first and the parameter file
    /// second.
    /// </summary>
    internal class RawFileTester : DorleRaWorkDispatcher {
        private readonly ExecutionParams epar;

        internal RawFileTester(ExecutionParams epar)
            : base(epar.Nthreads, epar.Nfiles, epar.InfoFolder, epar.CalculationType, epar.UseDotNetCore, epar.ProfilePerformance) {
            this.epar = epar;
        }

        internal RawFileTester() {
        }

        public override void Calculation(string[] args, Responder responder) {
            DorleRaTasks.TestFile(int.Parse(args[0]), args[1]);
        }

        protected override object[] GetArguments(int taskIndex) {
            return new object[] {taskIndex, epar.ParameterFile};
        }

        protected override int Id {
            get { return taskFileTester; }
        }

        protected override string MessagePrefix {
            get { return "Testing raw files"; }
        }

        protected override string GetComment(int taskIndex) {
            return epar.Filenames[taskIndex];
        }
    }

    /// <summary>
    /// Per-file reporter ion quantification through ReporterQuantification.Quantify; it defines no
    /// GetComment override.
    /// </summary>
    internal class ReporterIonQuant : DorleRaWorkDispatcher {
        private readonly ExecutionParams epar;

        internal ReporterIonQuant(ExecutionParams epar)
            : base(epar.Nthreads, epar.Nfiles, epar.InfoFolder, epar.CalculationType, epar.UseDotNetCore, epar.ProfilePerformance) {
            this.epar = epar;
        }

        internal ReporterIonQuant() {
        }

        public override void Calculation(string[] args, Responder responder) {
            ProteinTasks.ReporterQuantification.Quantify(args[0], int.Parse(args[1]));
        }

        protected override object[] GetArguments(int taskIndex) {
            return new object[] {epar.ParameterFile, taskIndex};
        }

        protected override int Id {
            get { return taskReporterIon; }
        }

        protected override string MessagePrefix {
            get { return "Reporter quantification"; }
        }
    }

    /// <summary>
    /// Per-file re-quantification through ReQuantification.ReQuantify, labelled with the raw file
    /// name.
    /// </summary>
    internal class ReQuantifier : DorleRaWorkDispatcher {
        private readonly ExecutionParams epar;

        internal ReQuantifier(ExecutionParams epar)
            : base(epar.Nthreads, epar.Nfiles, epar.InfoFolder, epar.CalculationType, epar.UseDotNetCore, epar.ProfilePerformance) {
            this.epar = epar;
        }

        internal ReQuantifier() {
        }

        public override void Calculation(string[] args, Responder responder) {
            ReQuantification.ReQuantify(args[0], int.Parse(args[1]));
        }

        protected override object[] GetArguments(int taskIndex) {
            return new object[] {epar.ParameterFile, taskIndex};
        }

        protected override int Id {
            get { return taskRequantification; }
        }

        protected override string MessagePrefix {
            get { return "Re-quantification"; }
        }

        protected override string GetComment(int taskIndex) {
            return epar.Filenames[taskIndex];
        }
    }

    /// <summary>
    /// Reads search results for recalibration, sized by the thread count rather than by the number
    /// of files.
    /// </summary>
    internal class ResultReaderForRecalibration : DorleRaWorkDispatcher {
        private readonly ExecutionParams epar;

        /// <summary>
        /// Passes epar.Nthreads as both of the first two base arguments, so the size of this stage
        /// follows the thread count, not epar.Nfiles.
        /// </summary>
        internal ResultReaderForRecalibration(ExecutionParams epar)
            : base(epar.Nthreads, epar.Nthreads, epar.InfoFolder, epar.CalculationType, epar.UseDotNetCore, epar.ProfilePerformance) {
            this.epar = epar;
        }

        internal ResultReaderForRecalibration() {
        }

        public override void Calculation(string[] args, Responder responder) {
            ReadAndromedaResults.ReadResultsForCalibration(args[0], args[1], int.Parse(args[2]), int.Parse(args[3]));
        }

        /// <summary>
        /// Sends the task index together with epar.Nthreads, so the callee receives both this
        /// task's index and the total.
        /// </summary>
        protected override object[] GetArguments(int taskIndex) {
            return new object[] {epar.CombinedFolder, epar.ParameterFile, taskIndex, epar.Nthreads};
        }

        protected override int Id {
            get { return taskDistributeResults; }
        }

        protected override string MessagePrefix {
            get { return "Read search results for recalibration"; }
        }
    }

    /// <summary>
    /// Per-file reading of search engine results, with the first base argument capped at 64.
    /// </summary>
    internal class ResultsReader : DorleRaWorkDispatcher {
        private readonly ExecutionParams epar;

        /// <summary>
        /// Math.Min caps the thread argument; for example, 128 threads become 64.
        /// </summary>
        internal ResultsReader(ExecutionParams epar)
            : base(Math.Min(epar.Nthreads, 64), epar.Nfiles, epar.InfoFolder, epar.CalculationType, epar.UseDotNetCore, epar.ProfilePerformance) {
            this.epar = epar;
        }

        internal ResultsReader() {
        }

        public override void Calculation(string[] args, Responder responder) {
            ReadAndromedaResults.ReadSearchEngineResultsNormalTask(args[0], args[1], int.Parse(args[2]));
        }

        protected override object[] GetArguments(int taskIndex) {
            return new object[] {epar.ParameterFile, epar.CombinedFolder, taskIndex};
        }

        protected override int Id {
            get { return taskResultReader; }
        }

        protected override string MessagePrefix {
            get { return "Reading search engine results"; }
        }

        protected override string GetComment(int taskIndex) {
            return epar.Filenames[taskIndex];
        }
    }

    /// <summary>
    /// Per-file reading of crosslink search engine results through ReadAndromedaResultsCross.
    /// </summary>
    internal class ResultsReaderCross : DorleRaWorkDispatcher {
        private readonly ExecutionParams epar;

        internal ResultsReaderCross(ExecutionParams epar)
            : base(epar.Nthreads, epar.Nfiles, epar.InfoFolder, epar.CalculationType, epar.UseDotNetCore, epar.ProfilePerformance) {
            this.epar = epar;
        }

        internal ResultsReaderCross() {
        }

        public override void Calculation(string[] args, Responder responder) {
            ReadAndromedaResultsCross.ReadSearchEngineResultsCrossTask(args[0], args[1], int.Parse(args[2]));
        }

        protected override object[] GetArguments(int taskIndex) {
            return new object[] {epar.ParameterFile, epar.CombinedFolder, taskIndex};
        }

        protected override int Id {
            get { return taskResultReaderCross; }
        }

        protected override string MessagePrefix {
            get { return "Reading crosslink search engine results"; }
        }

        protected override string GetComment(int taskIndex) {
            return epar.Filenames[taskIndex];
        }


    }

    /// <summary>
    /// Second crosslink reading stage, which calls FinishSearchEngineResultsCross per task with the
    /// same three arguments as ResultsReaderCross.
    /// </summary>
    internal class ResultsReaderCrossFinish : DorleRaWorkDispatcher {
        private readonly ExecutionParams epar;

        internal ResultsReaderCrossFinish(ExecutionParams epar)
            : base(epar.Nthreads, epar.Nfiles, epar.InfoFolder, epar.CalculationType, epar.UseDotNetCore, epar.ProfilePerformance) {
            this.epar = epar;
        }

        internal ResultsReaderCrossFinish() {
        }

        public override void Calculation(string[] args, Responder responder) {
            ReadAndromedaResultsCross.FinishSearchEngineResultsCross(args[0], args[1], int.Parse(args[2]));
        }

        protected override object[] GetArguments(int taskIndex) {
            return new object[] { epar.ParameterFile, epar.CombinedFolder, taskIndex };
        }

        protected override int Id {
            get { return taskFinishReadingResultsCross; }
        }

        protected override string MessagePrefix {
            get { return "Finish crosslink search engine results"; }
        }

        public override bool IsFallbackPosition {
            get { return false; }
        }

    }

}
