using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BaseLibS.Ms;
using BaseLibS.Param;
using BaseLibS.Util;
using DorleRaLibS.Base;
using DorleRaLibS.Domains.Metabolites.Basic;
using DorleRaLibS.Domains.TopDown.Work;
using MsLib.Raw;
using QueueingSystem;

namespace DorleRaLibS.Domains.TopDown.Basic
{
    /// <summary>
    /// The top-down analysis: its parameters (DorleRaTdParameters, a JSON file), their forms, and
    /// the jobs of a run. The raw files and their groups' pre-processing and deconvolution plug-ins
    /// are set in the file; the forms hold the peak settings of GroupParamsTd and a few global
    /// settings.
    /// </summary>
    public class WorkflowModelTd : IWorkflowModel
    {
        private static readonly List<InputParameter> globalVals = new List<InputParameter>
        {
            new InputParameter<string>("name", "Name"),
            new InputParameter<int>("numThreads", "NumThreads", 1),
            new InputParameter<bool>("writeIsotopicClustersTable", "WriteIsotopicClustersTable", true),
            new InputParameter<bool>("useDotNetCore", "useDotNetCore", true),
        };

        private DorleRaTdParameters pars;
        private GroupParamsTd[] groups;

        public WorkflowModelTd()
        {
            InitParameters();
        }

        public BasicParams BasicParams => pars;

        public List<WorkDispatcher> GetAllJobs(int numThreads, string mqparFile)
        {
            return GetAllJobs(new ExecutionParams(mqparFile, numThreads, pars, false));
        }

        /// <summary>
        /// Per raw file its folder and pre-processed spectra, then the plug-ins' isotopic clusters
        /// and the mass spectra made of them, then the tables of all files.
        /// </summary>
        public static List<WorkDispatcher> GetAllJobs(ExecutionParams epar)
        {
            return new List<WorkDispatcher>
            {
                new InitializeWorkflowTd(epar),
                new SpectraPreProcessing(epar),
                new RunDeconvolutionPlugins(epar),
                new DeconvolutionDataCompletion(epar),
                new WriteTables(epar),
                new FinishTables(epar)
            };
        }

        /// <summary>
        /// The file does not hold its base folder: the raw file names are taken relative to the
        /// folder of the parameter file.
        /// </summary>
        public bool ReadParameterFile(string filename, out Dictionary<int, Parameters> groupParameters)
        {
            DorleRaTdParameters read = DorleRaTdParameters.Load(filename);
            read.GlobalBaseFolder = Path.GetDirectoryName(Path.GetFullPath(filename));
            groups = read.GroupParams.Select(g => new GroupParamsTd()).ToArray();
            groupParameters = new Dictionary<int, Parameters>();
            for (int i = 0; i < groups.Length; i++)
            {
                groupParameters.Add(i, ParameterForms.GetParameters(groups[i].vals, groups[i]));
            }
            pars = read;
            return true;
        }

        public void WriteParameterFile(string filename)
        {
            pars.DorleRaVersion = Version;
            pars.Save(filename);
        }

        public BasicGroupParams GetGroupParams(Parameters parameters)
        {
            GroupParamsTd group = new GroupParamsTd();
            ParameterForms.SetValues(parameters, group.vals, group);
            return group;
        }

        /// <summary>
        /// One top-down group per group given, its plug-ins at their defaults where it is new.
        /// </summary>
        public void SetGroupParams(BasicGroupParams[] groupParams)
        {
            groups = groupParams.Cast<GroupParamsTd>().ToArray();
            pars.GroupParams = groups.Select((g, i) => i < pars.GroupParams.Count ? pars.GroupParams[i] : new DorleRaTdParameters.GroupParamsTd { Index = i }).ToList();
        }

        public Parameters GetGroupParameters()
        {
            GroupParamsTd group = new GroupParamsTd();
            return ParameterForms.GetParameters(group.vals, group);
        }

        public Parameters GetGlobalParameters()
        {
            return ParameterForms.GetParameters(globalVals, new DorleRaTdParameters());
        }

        public void UpdateParameters(Parameters parameters)
        {
            ParameterForms.SetValues(parameters, globalVals, pars);
        }

        public void InitParameters()
        {
            pars = new DorleRaTdParameters();
            groups = new GroupParamsTd[0];
        }

        public void SetParametersInGui(Parameters parameters)
        {
            ParameterForms.SetInGui(parameters, globalVals, pars);
        }

        public void SetGroupParamsInParameters(int groupIndex, Parameters parameters)
        {
            ParameterForms.SetInGui(parameters, groups[groupIndex].vals, groups[groupIndex]);
        }

        public bool HasFractions => false;
        public bool HasPtm => false;
        public bool HasCommonChannel => false;
        public bool HasConfig => false;
        public bool HasViewer => true;
        public bool HasServer => true;
        public MsDataType DataType => MsDataType.Generic;
        public string Version => typeof(WorkflowModelTd).Assembly.GetName().Version.ToString();

        public string GetFileDialogFilter()
        {
            return "Raw files (*.raw)|*.raw|All files (*.*)|*.*";
        }

        public string AreSuitableFiles(string[] files)
        {
            foreach (string file in files)
            {
                (RawFile template, int code) = RawFileUtil.FindSuitableTemplate(file);
                if (code == 3)
                {
                    return template.InstallMessage;
                }
                if (code != 0)
                {
                    return file + " is not a raw file that can be read.";
                }
            }
            return null;
        }
    }
}
