/*
 * Prepares the working folder for one raw file per task. When preprocessing is enabled for the
 * file's group, it also bins the raw spectra into a preprocessed file. RunDeconvolutionPlugins
 * reads that file and writes into the sub folder created here, so this step must run first.
 */
using System.IO;
using DorleRaLibS.Base;
using DorleRaLibS.Domains.TopDown.Basic;
using DorleRaLibS.Domains.TopDown.PreProcessing;
using BaseLibS.Util;
using QueueingSystem;

namespace DorleRaLibS.Domains.TopDown.Work
{
    public class SpectraPreProcessing : DorleRaTdWorkDispatcher
    {
        private readonly ExecutionParams _executionParams;

        public SpectraPreProcessing(ExecutionParams epar)
            : base(
                epar.Nthreads, epar.Nfiles, epar.InfoFolder, epar.CalculationType, epar.UseDotNetCore,
                epar.ProfilePerformance)
        {
            _executionParams = epar;
        }

        public SpectraPreProcessing()
        {
        }

        public override void Calculation(string[] args, Responder responder)
        {
            DorleRaTdParameters parameters = DorleRaTdParameters.Load(args[0]);
            parameters.GlobalBaseFolder = args[1];
            int rawFileIndex = int.Parse(args[2]);
            DorleRaTdParameters.RawFileParamsTd rawFileParams = parameters.RawFileParams[rawFileIndex];
            // Deleting and recreating the sub folder discards anything an earlier run left there,
            // so later steps start from an empty folder.
            if (Directory.Exists(rawFileParams.FileSubPath))
                Directory.Delete(rawFileParams.FileSubPath, true);
            Directory.CreateDirectory(rawFileParams.FileSubPath);
            // With preprocessing off, no file is written and deconvolution reads FilePath
            // directly.
            if (rawFileParams.GroupParams.PreProcessing.PreprocessSpectra)
                PreProcessing.PreProcessing.Binning(rawFileParams.FilePath, rawFileParams.PreProcessedFilePath,
                    rawFileParams.GroupParams.PreProcessing);
        }

        protected override object[] GetArguments(int taskIndex)
        {
            return new object[] { _executionParams.ParameterFile, _executionParams.GlobalBaseFolder, taskIndex };
        }

        protected override int Id
        {
            get { return (int) TaskType.TaskPreprocessing; }
        }

        protected override string MessagePrefix
        {
            get { return "Preprocessing spectra"; }
        }
    }
}
