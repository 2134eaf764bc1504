/*
 * Work step that, for one raw file per task, loads the run parameters and turns the
 * isotopic-cluster output of each active deconvolution plugin into a mass spectrum. GetArguments
 * supplies the parameter file, base folder and task index, and Calculation reads them back in that
 * order, so the task index serves as the raw file index.
 */
using System;
using DeconPluginLib;
using DorleRaLibS.Base;
using BaseLibS.Util;
using DorleRaLibS.Domains.TopDown.Basic;
using DorleRaLibS.Domains.TopDown.Data;
using DorleRaLibS.Domains.TopDown.Deconvolution;

namespace DorleRaLibS.Domains.TopDown.Work {
    public class DeconvolutionDataCompletion : DorleRaTdWorkDispatcher {
        private readonly ExecutionParams _executionParams;

        protected override int Id => 2;
        protected override string MessagePrefix => "Completing deconvolution data";

        public DeconvolutionDataCompletion(ExecutionParams epar) : base(epar.Nthreads, epar.Nfiles, epar.InfoFolder, epar.CalculationType, epar.UseDotNetCore, epar.ProfilePerformance) {
            _executionParams = epar;
        }

        public DeconvolutionDataCompletion() : base() {}

        public override void Calculation(string[] args, Responder responder) {
            DorleRaTdParameters pars = DorleRaTdParameters.Load(args[0]);
            pars.GlobalBaseFolder = args[1];
            int rawFileIndex = Int32.Parse(args[2]);
            DorleRaTdParameters.RawFileParamsTd rfpar = pars.RawFileParams[rawFileIndex];

            foreach (IDeconvolutionPlugin plugin in rfpar.GroupParams.ActiveDeconvolutionPlugins) {
                // Conversion runs only if it is enabled globally, the plugin returns isotopic
                // clusters and it doesn't already return a zero-charge spectrum.
                if (pars.GlobalParams.DeconvDataCompletion.GenerateMassSpectrum && !plugin.ReturnsZeroChargeSpectrum) {
                    if (plugin.ReturnsIsotopicClusters) DeconvolutionDataConversion.IsotopicClustersToMassSpectrum(plugin, rfpar.FileSubPath, 0.05);
                }
            }
        }

        protected override object[] GetArguments(int taskIndex) {
            return new object[] { _executionParams.ParameterFile, _executionParams.GlobalBaseFolder, taskIndex };
        }
    }
}
