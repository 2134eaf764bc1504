/*
 * Deconvolves the MS1 spectra of one raw file with each active deconvolution plugin, one task per
 * raw file index. Calculation opens the preprocessed file when preprocessing is on and the
 * original file otherwise, then buffers its MS1 layer. Before each plugin runs over all spectra,
 * three plugin events are hooked. Their handlers write results into the file's sub folder: spectra
 * through a shared writer spanning the first to last scan time, features as numbered serialized
 * batches, and messages into one log file. The writer and the log are closed only after the last
 * plugin and a short wait.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using BaseLibS.Param;
using BaseLibS.Util;
using DeconPluginLib;
using DorleRaLibS.Base;
using DorleRaLibS.Domains.TopDown.Basic;
using DorleRaLibS.Domains.TopDown.Data;
using DorleRaLibS.Domains.TopDown.Deconvolution;
using DorleRaLibS.Domains.TopDown.Properties;
using MsLib.Raw;
using QueueingSystem;
using Parser = BaseLibS.Util.Parser;

namespace DorleRaLibS.Domains.TopDown.Work
{
    public class RunDeconvolutionPlugins : DorleRaTdWorkDispatcher
    {
        private readonly ExecutionParams _executionParams;
        private string _procFileName;
        private string _fileSubPath;
        private RawLayerMs1 _rawFileLayer;
        private StreamWriter _logFile;
        private readonly object _logLock = new object();
        private DeconvolutionData.SpectrumWriter _spectrumWriter;
        /// <summary>
        /// This counts feature batches across all plugins of the task, so numbering continues
        /// instead of restarting for each plugin.
        /// </summary>
        private int _featureFileIndex;

        public RunDeconvolutionPlugins(ExecutionParams epar)
            : base(
                epar.Nthreads, epar.Nfiles, epar.InfoFolder, epar.CalculationType, epar.UseDotNetCore,
                epar.ProfilePerformance)
        {
            _executionParams = epar;
        }

        public RunDeconvolutionPlugins()
        {
        }

        protected override object[] GetArguments(int taskIndex)
        {
            // taskIndex becomes the raw file index, so with Nfiles tasks each raw file is handled
            // by exactly one task.
            return new object[] { _executionParams.ParameterFile, _executionParams.GlobalBaseFolder, taskIndex };
        }

        public override void Calculation(string[] args, Responder responder)
        {
            DorleRaTdParameters parameters = DorleRaTdParameters.Load(args[0]);
            parameters.GlobalBaseFolder = args[1];
            int rawFileIndex = int.Parse(args[2]);
            DorleRaTdParameters.RawFileParamsTd rawFileParams = parameters.RawFileParams[rawFileIndex];
            _procFileName = rawFileParams.GroupParams.PreProcessing.PreprocessSpectra
                ? rawFileParams.PreProcessedFilePath
                : rawFileParams.FilePath;
            _fileSubPath = rawFileParams.FileSubPath;
            RunTd run = new RunTd(_procFileName);
            RunLayerTd runLayer = run.GetLayer(true);
            _rawFileLayer = new RawLayerMs1(runLayer.RawFileLayer) {Buffered = true};
            _spectrumWriter = new DeconvolutionData.SpectrumWriter(rawFileParams.FileSubPath, _rawFileLayer.GetTime(0),
                _rawFileLayer.GetTime(_rawFileLayer.Count - 1));
            foreach (IDeconvolutionPlugin deconvolutionPlugin in rawFileParams.GroupParams.ActiveDeconvolutionPlugins)
            {
                // Handlers are attached before DeconvolveAllSpectra so that events raised during
                // the run are received. They are not detached afterwards.
                deconvolutionPlugin.WriteSpectrumToXml += DeconvolutionAlgorithmOnWriteSpectrumToXml;
                deconvolutionPlugin.WriteLogMessage += DeconvolutionAlgorithmOnWriteLogMessage;
                deconvolutionPlugin.WriteFeatures += DeconvolutionPluginOnWriteFeatures;
                DeconvolveRawLayerWithPlugin.DeconvolveAllSpectra(_rawFileLayer, deconvolutionPlugin, _procFileName);
            }
            // delay the code a bit such that all threads can write the data
            Thread.Sleep(500);
            _spectrumWriter?.Close();
            _logFile?.Close();
        }

        private void DeconvolutionPluginOnWriteFeatures(object sender, List<IsotopicCluster> features)
        {
            var deconvolutionPlugin = (IDeconvolutionPlugin) sender;
            // Each batch takes the next index. For example, a plugin raising three batches after
            // another raised two writes indices 2, 3 and 4.
            DeconvolutionData.SerializeIsotopicFeatures(_fileSubPath, deconvolutionPlugin.Name,
                _featureFileIndex++, features, true);
        }

        private void DeconvolutionAlgorithmOnWriteLogMessage(object sender, (int index, string mes) msg)
        {
            var deconvolutionPlugin = (IDeconvolutionPlugin) sender;
            string outF = Path.Combine(_fileSubPath,
                Resources.Tmp_spectrum_name_mass + " [" + deconvolutionPlugin.Name + "].log");
            // Messages may arrive from several threads. The lock serializes creating the writer
            // and each write-and-flush.
            lock (_logLock)
            {
                // The file is created on the first message and named after the plugin that sent
                // it. Later messages from any plugin go to that same file.
                if (_logFile == null)
                    _logFile = new StreamWriter(outF);
                _logFile.Write(DateTime.Now + " " + msg.index + " " + msg.mes + "\n");
                _logFile.Flush();
            }
        }

        private void DeconvolutionAlgorithmOnWriteSpectrumToXml(
            object sender,
            (int num, double rt, double[] mass, double[] percentage, string tagToAppend) e)
        {
            // Events from senders that are not plugins are ignored.
            var plugin = sender as IDeconvolutionPlugin;
            if (plugin != null)
            {
                // Locking on the writer object keeps concurrent spectrum writes from interleaving.
                lock (_spectrumWriter)
                    _spectrumWriter.WriteSpectrum(plugin.Name, e.num, e.rt, e.mass, e.percentage, e.tagToAppend);
            }
        }

        protected override int Id
        {
            get { return (int) TaskType.TaskDeconvolution; }
        }

        protected override string MessagePrefix
        {
            get { return "Running deconvolution plugins"; }
        }
    }
}
