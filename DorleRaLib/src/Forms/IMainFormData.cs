/*
 * Declares the state and operations behind the main window: references to the window, the file and
 * process tables, global and per-group parameter panels, tab indices, mode and child panels. It
 * also declares the handlers that the buttons and menus call. Raw files are added into a file
 * table and read back through ReadTable, and parameters are kept per group index and loaded from
 * files. The performance table, the done check and the message check each come as a Start, Stop
 * and Loop method.
 */
using BaseLib.Forms;
using BaseLib.Forms.Table;
using BaseLib.Param;
using BaseLibS.Param;
using BaseLibS.Table;
using DorleRaLibS;
using DorleRaLibS.Base;
using QueueingSystem;
using System;
using System.Collections.Generic;
using System.Windows.Forms;

namespace DorleRaLib.Forms
{
    public interface IMainFormData
    {
        IDorleRaMainForm MainForm { get; set; }
        TableView FileTableView { get; set; }
        TableView ProcessTableView { get; set; }
        IClientModel Cmodel { get; set; }
        ParameterPanel[] GlobalParameterPanels { get; set; }
        /// <summary>
        /// The dictionary is keyed by group index and has no setter, so callers can change its
        /// contents but cannot replace it.
        /// </summary>
        Dictionary<int, ParameterPanel[]> GroupParameterPanels { get; }
        IServerSessionProxy ServerSessionProxy { get; set; }
        Parameters Parameters { get; set; }
        IWorkflowModel Wmodel { get; set; }
        string FileName { get; set; }
        bool ViewerFirstTime { get; set; }
        int PerformanceTabIndex { get; set; }
        int ViewerTabIndex { get; set; }
        int ConfigTabIndex { get; set; }
        int ServerTabIndex { get; set; }
        int PreviouslySelectedTabInd { get; set; }
        int GlobalHeadingsIndex { get; set; }
        int GroupHeadingsIndex { get; set; }
        int ParameterGroupIndex { get; set; }
        ApplicationMode Mode { get; set; }
        ViewerControlFormBase ViewerControl { get; set; }
        Control ConfigPanel { get; set; }
        ServerControl ServerPanel { get; set; }
        DorleRaAuxForm AuxWindow { get; set; }
        Button PartialProcessingButton { get; set; }
        Button StartButton { get; set; }
        NumericUpDown NumUpDown { get; set; }
        /// <summary>
        /// FileTable is get-only, so callers reach the table through this reference and cannot swap
        /// it out.
        /// </summary>
        DataTable2 FileTable { get; }
        void StopPerformanceTable();
        void StopCheckDoneThread();
        void StopCheckMessageThread();
        void Message(string text);
        void EnableParameterPanels();
        void AddOnStartFunction();
        int AddRawFiles(string[] sourceList, string exp, bool showError);
        void SetInstrumentType(BaseLibS.Ms.MsInstrument instrument);
        /// <summary>
        /// The Action&lt;int&gt; callbacks receive a group index, so the caller decides how the
        /// window reacts when groups are removed or added during the scan.
        /// </summary>
        int AddRawFilesInFolderRecursive(string path, string expName, Action<int> removeGroup, Action<int> addGroup);
        Tuple<int[], int[]> SetGroups();
        int[] GetCurrentParamGroups(int columnindex);
        Parameters GetGroupParameters(int i);
        void AddGroupParameters(int i, Parameters p);
        int[] GetGroupParameterKeys();
        /// <summary>
        /// ReadTable fills six out arrays: file paths, group indices, experiments, fractions as
        /// shorts, ptm flags and common channels.
        /// </summary>
        void ReadTable(out string[] filePaths, out int[] groupIndices, out string[] experiments, out short[] fractions, out bool[] ptms, out string[] commonChannel);
        /// <summary>
        /// Every side effect of this overload, including table invalidation and error reporting,
        /// goes through a callback; a parameterless OpenFolder is also declared.
        /// </summary>
        void OpenFolder(string path, bool recursive, Action<int> removeGroup, Action<int> addGroup, Action invalidateFileTable, Action<string> messageErrorDispatched);
        void RemoveGroupParameterPanels(int grp);
        void ClosePartialProcessing();
        void InvalidateFileTable();
        void ReadFromFileButton_OnClick();
        void MessageErrorDispatched(string text);
        void MessageDispatched(string text);
        bool MessageYesNo(string text, string text2);
        void StartPerformanceTable();
        void StartCheckDoneThread();
        void StartCheckMessageThread();
        void UpdatePerformanceTableLoop();
        void CheckDoneLoop();
        void CheckMessageLoop();
        BasicParams LoadParameters(string filename);
        /// <summary>
        /// The Func has the same shape as GetGroupParams, and GetNumThreads and GetSendEmail return
        /// the types of the other two arguments, so these members fit together for this call.
        /// </summary>
        void UpdateMqParameters(int numThreads, bool sendEmail, Func<Parameters, BasicGroupParams> getGroupParams);
        TableLayoutPanel AddButtonRow(float sfX = 1.0f);
        void EmailButton_OnClick(object sender, EventArgs e);
        void EmailToggleButton_OnChecked(object sender, EventArgs e);
        void StartButton_OnClick(object sender, EventArgs e);
        Tuple<bool, int[]> PartialProcessing(List<WorkDispatcher> jobs);
        void StopButton_OnClick(object sender, EventArgs e);
        void Disable();
        void Enable();
        void ClearViewer();
        void UpdateParameters();
        BasicGroupParams GetGroupParams(Parameters p);
        bool GetSendEmail();
        int GetNumThreads();
        void PartialProcessingButton_OnClick(object sender, EventArgs e);
        void DisableParameterPanels();
        void SetSelectedParameterGroups(string value);
        void SetSelectedExperiment(string value);
        void SetSelectedFraction(int value1, int value2);
        void SetSelectedPtm();
        bool AreAllTrue(int col, int[] sel);
        bool LoadParams(string filename);
        void SetExecutionDetails(int numThreads, bool sendEmail);
        void OpenFiles();
        void LoadButton_OnClick();
        void OpenFolder();
        void SaveParametersMenuItem_OnClick();
        void NoFractionsButton_OnClick();
        void SetParameterButton_OnClick();
        void SetFractionsButton_OnClick();
        void SetPtmButton_OnClick();
        void SetReferenceChannelButton_OnClick();
        void SetExperimentButton_OnClick();
        void WriteTemplateButton_OnClick();
        void ChangeFolderButton_OnClick();
        void LoadFolderButton_OnClick();
        void RemoveButton_OnClick();
        void Help();
        string[] GetAllGroupHeadings();
        /// <summary>
        /// The event carries an int array, the same type that GetCurrentParamGroups returns.
        /// </summary>
        event EventHandler<int[]> ParameterGroupsChanged;
        /// <summary>
        /// StartJobs takes its thread count and the mqparFile name directly, rather than reading
        /// them from the form like the button handlers.
        /// </summary>
        void StartJobs(int numOfThreads, string mqparFile);

    }
}
