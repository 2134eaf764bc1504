/*
 * Holds the peptide workflow's parameters in mqpar and serves them through IWorkflowModel. It
 * reads and writes parameter files and moves group and global settings to and from Parameters
 * forms through WorkflowModelGroupParams and WorkflowModelGlobalParams. GetAllJobs wraps the
 * current parameters in ExecutionParams and hands them to AddJobs, whose body lives in the other
 * part of this partial class. ReadRunInfo works only after a run has written combinedRunInfo,
 * which is why job building passes it on as a deferred call.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BaseLibS.Ms;
using BaseLibS.Param;
using BaseLibS.Util;
using DorleRaLibS.Base;
using DorleRaLibS.Domains.Peptides.Features;
using MsLib.Raw;
using QueueingSystem;

namespace DorleRaLibS.Domains.Peptides.Basic
{
    /// <summary>
    /// The peptide analysis: its parameters (DorleRaParams), their forms, and the jobs of a run.
    /// </summary>
    [Serializable]
    public partial class WorkflowModel : IWorkflowModel
    {
        /// <summary>
        /// Replaced as a whole by InitParameters and ReadParameterFile; every other member reads or
        /// edits this one object.
        /// </summary>
        private DorleRaParams mqpar;

        public WorkflowModel()
        {
            // Ensures mqpar is never null after construction.
            InitParameters();
        }

        public BasicParams BasicParams => mqpar;

        /// <summary>
        /// The task counts per file that FinishAssemblingRunInfo wrote into the combined folder.
        /// </summary>
        public static CombinedRunInfo ReadRunInfo(DorleRaParams mqpar)
        {
            // Throws if the file is missing, so calling it before FinishAssemblingRunInfo has run
            // fails.
            using (var reader = FileUtils.GetBinaryReader(Path.Combine(mqpar.CombinedFolder, "combinedRunInfo")))
            {
                return new CombinedRunInfo(reader);
            }
        }

        /// <summary>
        /// The jobs of a run of the current parameters, whose tasks read them from mqparFile.
        /// </summary>
        public List<WorkDispatcher> GetAllJobs(int numThreads, string mqparFile)
        {
            var jobs = new List<WorkDispatcher>();
            // The tasks receive mqparFile, not mqpar, so the caller must have written the current
            // parameters to that file.
            AddJobs(jobs, new ExecutionParams(mqparFile, numThreads, mqpar, mqpar.profilePerformance));
            return jobs;
        }

        /// <summary>
        /// If no part implements this partial method, the compiler drops the call and GetAllJobs
        /// returns an empty list.
        /// </summary>
        partial void AddJobs(List<WorkDispatcher> jobs, ExecutionParams epar);

        public bool ReadParameterFile(string filename, out Dictionary<int, Parameters> groupParameters)
        {
            var read = DorleRaParams.Read(filename);
            groupParameters = new Dictionary<int, Parameters>();
            // Builds one form per parameter group, keyed by its index, from 0 to groups.Length -
            // 1.
            for (int i = 0; i < read.groups.Length; i++)
            {
                var p = WorkflowModelGroupParams.GetGroupParameters();
                WorkflowModelGroupParams.SetGroupParamsInGui(i, p, read);
                groupParameters.Add(i, p);
            }
            // Assigned only after every group has converted, so an exception earlier leaves the
            // previous parameters in place.
            mqpar = read;
            return true;
        }

        /// <summary>
        /// Stamps the file with this program's version, which picks the reader layout when the
        /// file is read again.
        /// </summary>
        public void WriteParameterFile(string filename)
        {
            // The assembly version string is parsed into a System.Version for the file stamp.
            mqpar.Write(filename, new Version(Version));
        }

        public BasicGroupParams GetGroupParams(Parameters parameters)
        {
            return WorkflowModelGroupParams.GetGroupParams(parameters);
        }

        public void SetGroupParams(BasicGroupParams[] groupParams)
        {
            // Cast throws if any element is not a GroupParams. Because ToArray runs before the
            // assignment, groups stays unchanged in that case.
            mqpar.groups = groupParams.Cast<GroupParams>().ToArray();
        }

        public Parameters GetGroupParameters()
        {
            return WorkflowModelGroupParams.GetGroupParameters();
        }

        public Parameters GetGlobalParameters()
        {
            return WorkflowModelGlobalParams.GetGlobalParameters();
        }

        public void UpdateParameters(Parameters parameters)
        {
            WorkflowModelGlobalParams.UpdateParameters(parameters, mqpar);
        }

        public void InitParameters()
        {
            // Uses empty arrays rather than null, so code looping over files or groups simply sees
            // zero of them.
            mqpar = new DorleRaParams
            {
                FilePaths = new string[0], Experiments = new string[0], Fractions = new short[0], Ptms = new bool[0],
                ParamGroupIndices = new int[0], ReferenceChannel = new string[0], groups = new GroupParams[0]
            };
        }

        public void SetParametersInGui(Parameters parameters)
        {
            WorkflowModelGlobalParams.SetParametersInGui(parameters, mqpar);
        }

        public void SetGroupParamsInParameters(int groupIndex, Parameters parameters)
        {
            WorkflowModelGroupParams.SetGroupParamsInGui(groupIndex, parameters, mqpar);
        }

        public bool HasFractions => true;
        public bool HasPtm => true;
        public bool HasCommonChannel => true;
        public bool HasConfig => true;
        public bool HasViewer => true;
        public bool HasServer => true;
        /// <summary>
        /// The instrument defaults of the peptide groups are those for generic data.
        /// </summary>
        public MsDataType DataType => MsDataType.Generic;
        public string Version => typeof(WorkflowModel).Assembly.GetName().Version.ToString();

        public string GetFileDialogFilter()
        {
            // Uses the dialog filter format of description|pattern pairs, with ';' separating the
            // patterns inside a pair.
            return "Raw files (*.raw;*.d;*.mzXML;*.mzML)|*.raw;*.d;*.mzXML;*.mzML|All files (*.*)|*.*";
        }

        public string AreSuitableFiles(string[] files)
        {
            foreach (string file in files)
            {
                (RawFile template, int code) = RawFileUtil.FindSuitableTemplate(file);
                // Code 3 returns the template's own InstallMessage. Any other nonzero code returns
                // a generic message, and the check stops at the first failing file.
                if (code == 3)
                {
                    return template.InstallMessage;
                }
                if (code != 0)
                {
                    return file + " is not a raw file that can be read.";
                }
            }
            // Null means every file passed, which includes an empty array.
            return null;
        }
    }
}
