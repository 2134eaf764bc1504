/*
 * Keeps one DorleRaMParams as the state of the metabolite workflow and builds the forms for it and
 * its groups through ParameterForms, which copies only bool, int, double and string settings by
 * reflection. Reading a parameter file replaces that state, and form edits are written back into
 * it field by field. GetAllJobs wraps the current settings in ExecutionParams and returns the
 * worker sequence of a run.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BaseLibS.Ms;
using BaseLibS.Param;
using DorleRaLibS.Base;
using DorleRaLibS.Domains.Metabolites.Work;
using MsLib.Raw;
using QueueingSystem;

namespace DorleRaLibS.Domains.Metabolites.Basic
{
    /// <summary>
    /// The metabolite analysis: its parameters (DorleRaMParams with GroupParamsM groups), their
    /// forms, and the jobs of a run.
    /// </summary>
    public class WorkflowModelM : IWorkflowModel
    {
        /// <summary>
        /// Replaced whole by InitParameters and ReadParameterFile; every other member reads or
        /// edits this one instance.
        /// </summary>
        private DorleRaMParams mqpar;

        public WorkflowModelM()
        {
            InitParameters();
        }

        public BasicParams BasicParams => mqpar;

        public List<WorkDispatcher> GetAllJobs(int numThreads, string mqparFile)
        {
            return GetAllJobs(new ExecutionParams(mqparFile, numThreads, mqpar, false));
        }

        /// <summary>
        /// The workers in the order their inputs and outputs require: the combined folder, the
        /// features of each raw file, their retention time alignment, the mass lists matched
        /// between runs, the features assembled from them and the tables.
        /// </summary>
        public static List<WorkDispatcher> GetAllJobs(ExecutionParams epar)
        {
            return new List<WorkDispatcher>
            {
                new InitializeWorkflowM(epar),
                new ConfigureCombinedFolderM(epar),
                new RawFileTesterM(epar),
                new FeatureDetectionM(epar),
                new RtAlignM(epar),
                new MatchBetweenRunsM(epar),
                new PrepareMoleculeAssembly(epar),
                new UFeatureAssemblerM(epar),
                new FinishMoleculeAssemblyM(epar),
                new PrepareTableM(epar),
                // Four whole tables and five tables per raw file, one task each (TableUtilsM).
                new WriteTableM(epar, 4 + 5 * epar.Nfiles),
                new FinishTableM(epar)
            };
        }

        public bool ReadParameterFile(string filename, out Dictionary<int, Parameters> groupParameters)
        {
            DorleRaMParams read = DorleRaMParams.Read(filename);
            groupParameters = new Dictionary<int, Parameters>();
            // Each group's form is keyed by its position in the file, so group 0 gets key 0; a
            // file without groups gives an empty dictionary.
            for (int i = 0; i < read.groups.Length; i++)
            {
                groupParameters.Add(i, ParameterForms.GetParameters(read.groups[i].vals, read.groups[i]));
            }
            // Assigned only after every group form is built, so an exception from Read or from
            // building a form leaves the previous settings in place; that is also why this method
            // returns true and never false.
            mqpar = read;
            return true;
        }

        public void WriteParameterFile(string filename)
        {
            // The assembly version string is parsed back into a Version to stamp the file.
            mqpar.Write(filename, new Version(Version));
        }

        public BasicGroupParams GetGroupParams(Parameters parameters)
        {
            // Starts from a fresh group, so any setting whose field is not found in the form keeps
            // GroupParamsM's default value.
            GroupParamsM group = new GroupParamsM();
            ParameterForms.SetValues(parameters, group.vals, group);
            return group;
        }

        public void SetGroupParams(BasicGroupParams[] groupParams)
        {
            // Cast throws InvalidCastException if any element is not a GroupParamsM.
            mqpar.groups = groupParams.Cast<GroupParamsM>().ToArray();
        }

        public Parameters GetGroupParameters()
        {
            GroupParamsM group = new GroupParamsM();
            return ParameterForms.GetParameters(group.vals, group);
        }

        public Parameters GetGlobalParameters()
        {
            // The global form shows defaults; SetParametersInGui then fills in the current values
            // of mqpar.
            DorleRaMParams defaults = new DorleRaMParams();
            return ParameterForms.GetParameters(defaults.vals, defaults);
        }

        public void UpdateParameters(Parameters parameters)
        {
            // Only scalar settings are copied, so arrays such as FilePaths and the groups stay as
            // they were.
            ParameterForms.SetValues(parameters, mqpar.vals, mqpar);
        }

        public void InitParameters()
        {
            // Empty arrays give a run with no raw files and no groups, which is the state the
            // constructor leaves.
            mqpar = new DorleRaMParams
            {
                FilePaths = new string[0], Experiments = new string[0], Fractions = new short[0], Ptms = new bool[0],
                ParamGroupIndices = new int[0], ReferenceChannel = new string[0], groups = new GroupParamsM[0]
            };
        }

        public void SetParametersInGui(Parameters parameters)
        {
            ParameterForms.SetInGui(parameters, mqpar.vals, mqpar);
        }

        public void SetGroupParamsInParameters(int groupIndex, Parameters parameters)
        {
            // groupIndex must lie within mqpar.groups, or the array access throws.
            ParameterForms.SetInGui(parameters, mqpar.groups[groupIndex].vals, mqpar.groups[groupIndex]);
        }

        public bool HasFractions => true;
        public bool HasPtm => false;
        public bool HasCommonChannel => false;
        public bool HasConfig => false;
        public bool HasViewer => true;
        public bool HasServer => true;
        public MsDataType DataType => MsDataType.Generic;
        public string Version => typeof(WorkflowModelM).Assembly.GetName().Version.ToString();

        public string GetFileDialogFilter()
        {
            return "Raw files (*.raw;*.d)|*.raw;*.d|All files (*.*)|*.*";
        }

        public string AreSuitableFiles(string[] files)
        {
            foreach (string file in files)
            {
                (RawFile template, int code) = RawFileUtil.FindSuitableTemplate(file);
                // Code 3 means a reader exists but needs installing, so its message is returned;
                // any other nonzero code rejects the file, and the first rejected file ends the
                // check.
                if (code == 3)
                {
                    return template.InstallMessage;
                }
                if (code != 0)
                {
                    return file + " is not a raw file that can be read.";
                }
            }
            // Null means every file is usable, and it is also returned for an empty array.
            return null;
        }
    }
}
