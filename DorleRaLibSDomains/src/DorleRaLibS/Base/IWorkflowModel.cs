using System.Collections.Generic;
using BaseLibS.Ms;
using BaseLibS.Param;
using QueueingSystem;

namespace DorleRaLibS.Base
{
    /// <summary>
    /// One kind of analysis (peptides, metabolites, top-down): its parameters, their files and
    /// their forms, and the jobs that run it.
    /// </summary>
    public interface IWorkflowModel
    {
        BasicParams BasicParams { get; }
        /// <summary>
        /// The jobs of a run of the parameter file mqparFile, in the order they must run.
        /// </summary>
        List<WorkDispatcher> GetAllJobs(int numThreads, string mqparFile);
        /// <summary>
        /// Reads the parameter file into BasicParams; groupParameters gets each parameter group's
        /// form values by group index. False when the file is not of this kind.
        /// </summary>
        bool ReadParameterFile(string filename, out Dictionary<int, Parameters> groupParameters);
        void WriteParameterFile(string filename);
        BasicGroupParams GetGroupParams(Parameters parameters);
        void SetGroupParams(BasicGroupParams[] groupParams);
        /// <summary>
        /// A new form of one parameter group, with default values.
        /// </summary>
        Parameters GetGroupParameters();
        /// <summary>
        /// A new form of the global parameters, with default values.
        /// </summary>
        Parameters GetGlobalParameters();
        /// <summary>
        /// Takes the global parameter values from the form into BasicParams.
        /// </summary>
        void UpdateParameters(Parameters parameters);
        /// <summary>
        /// Starts BasicParams afresh.
        /// </summary>
        void InitParameters();
        /// <summary>
        /// Puts the global values of BasicParams into the form.
        /// </summary>
        void SetParametersInGui(Parameters parameters);
        /// <summary>
        /// Puts the values of parameter group groupIndex of BasicParams into the form.
        /// </summary>
        void SetGroupParamsInParameters(int groupIndex, Parameters parameters);
        bool HasFractions { get; }
        bool HasPtm { get; }
        bool HasCommonChannel { get; }
        bool HasConfig { get; }
        bool HasViewer { get; }
        bool HasServer { get; }
        MsDataType DataType { get; }
        string Version { get; }
        string GetFileDialogFilter();
        /// <summary>
        /// Null when all files can be analysed, else the reason why not.
        /// </summary>
        string AreSuitableFiles(string[] files);
    }
}
