/*
 * Manages the main window's raw-file table and its parameter groups, and the steps that start,
 * watch and stop an analysis run. Files enter the proxy's table through AddRawFiles, OpenFolder or
 * LoadParams. After each change, SetGroups compares the group numbers used by rows with the keys
 * of groupParameters and returns groups to remove and to add, so the UI can update its panels.
 * StartButton_OnClick disables the controls, starts three one-second polling threads and packs the
 * table and group settings into Wmodel.BasicParams through UpdateMqParameters. StartJobs then runs
 * the jobs on a worker thread, optionally after a partial-processing pick. Work that background
 * threads must do on the UI thread goes through MainForm.DispatcherInvoke.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using BaseLib.Forms.Table;
using BaseLib.Param;
using BaseLib.Query;
using BaseLibS.Ms;
using BaseLibS.Num;
using BaseLibS.Param;
using BaseLibS.Table;
using BaseLibS.Util;
using DorleRaLib;
using DorleRaLib.Forms;
using DorleRaLibS.Base;
using DorleRaLibS.Data;
using DorleRaLibS.Domains.Peptides.Data.RunTypes;
using MsLib.Instrument;
using QueueingSystem;

namespace DorleRaLib.Forms
{
    /// <summary>
    /// Shared flags such as blocked and editWorkflow are written on one thread and read on another.
    /// Their effect depends on the order in which StartButton_OnClick, StartJobs and
    /// PartialProcessing run.
    /// </summary>
    public class MainFormData  :IMainFormData {
        public DorleRaAuxForm AuxWindow { get; set; }

        public Button PartialProcessingButton { get; set; }
        public Button StartButton { get; set; }
        public NumericUpDown NumUpDown { get; set; }
        
        /// <summary>
        /// Set to true by PartialProcessing on the job thread and cleared by
        /// ClosePartialProcessing. While it is true, that thread sleeps in a wait loop and does not
        /// start the analysis.
        /// </summary>
        private bool blocked;
        /// <summary>
        /// Set by PartialProcessingButton_OnClick and consumed by the next PartialProcessing call.
        /// StartButton_OnClick also clears it when collecting parameters throws, so a failed
        /// partial start does not carry over to the next plain Start.
        /// </summary>
        private bool editWorkflow;

        /// <summary>
        /// emailTo, smtpServer and emailFrom come from a loaded parameter file or the Details
        /// dialog. password is set only by the dialog. It goes to RunAnalysis and not into
        /// BasicParams.
        /// </summary>
        private string emailTo, smtpServer, emailFrom, password;   
        
        /// <summary>
        /// Each Start method replaces its reference and the matching Stop method sets it back to
        /// null. Null means this object has no poller of that kind running.
        /// </summary>
        Thread updatePerformanceTableThread;
        Thread checkDoneThread;
        Thread checkMessageThread;

        public IDorleRaMainForm MainForm { get; set; }
        public TableView FileTableView { get; set; }
        public TableView ProcessTableView { get; set; }
        public IClientModel Cmodel { get; set; }
        
        public ParameterPanel[] GlobalParameterPanels { get; set; }
        /// <summary>
        /// Panels per parameter group, keyed by the same group numbers as groupParameters. Inside
        /// this class, only RemoveGroupParameterPanels removes entries.
        /// </summary>
        public Dictionary<int, ParameterPanel[]> GroupParameterPanels { get; set; } = new Dictionary<int, ParameterPanel[]>();
        public IServerSessionProxy ServerSessionProxy { get; set; }
        public Parameters Parameters { get; set; }
        /// <summary>
        /// Keys are the numbers written in the table's "Parameter group" column, such as 0, 3 and
        /// 7, not dense positions. SetGroups removes keys that no row uses. AddGroupParameters and
        /// LoadParameters add or replace entries.
        /// </summary>
        private Dictionary<int, Parameters> groupParameters = new Dictionary<int, Parameters>();
        public bool ViewerFirstTime { get; set; } = true;
        public int PreviouslySelectedTabInd { get; set; } = 0;
        public IWorkflowModel Wmodel { get; set; }
        public string FileName { get; set; }

        public int PerformanceTabIndex { get; set; }
        
        public int ViewerTabIndex { get; set; }
        public int ConfigTabIndex { get; set; }
        public int ServerTabIndex { get; set; }
        public int GlobalHeadingsIndex { get; set; }
        public int GroupHeadingsIndex { get; set; }
        public int ParameterGroupIndex { get; set; }
        public ApplicationMode Mode { get; set; }

        public ViewerControlFormBase ViewerControl { get; set; }

        public Control ConfigPanel { get; set; }
        public ServerControl ServerPanel { get; set; }

        /// <summary>
        /// Aborts the poller and drops the reference. When no thread is stored, the call does
        /// nothing, which lets each Start method call its Stop first without a check.
        /// </summary>
        public void StopPerformanceTable(){
            if (updatePerformanceTableThread != null){
                updatePerformanceTableThread.Abort();
                updatePerformanceTableThread = null;
            }
        }

        public void StopCheckDoneThread(){
            if (checkDoneThread != null){
                checkDoneThread.Abort();
                checkDoneThread = null;
            }
        }

        public void StopCheckMessageThread(){
            if (checkMessageThread != null){
                checkMessageThread.Abort();
                checkMessageThread = null;
            }
        }

        /// <summary>
        /// Each read asks ServerSessionProxy.GetFileTable again. A loop that reads this property,
        /// such as GetCurrentParamGroups, fetches the table once per access.
        /// </summary>
        public DataTable2 FileTable => ServerSessionProxy.GetFileTable();

        public void Message(string text){
            MessageBox.Show(text);
        }
        /// <summary>
        /// Turns on every global and group panel, the reverse of DisableParameterPanels. Both need
        /// GlobalParameterPanels to be assigned before they run.
        /// </summary>
        public void EnableParameterPanels(){
            foreach (ParameterPanel p in GlobalParameterPanels){
                p.Enabled = true;
            }
            foreach (ParameterPanel[] pps in GroupParameterPanels.Values){
                foreach (ParameterPanel p in pps){
                    p.Enabled = true;
                }
            }
        }
        /// <summary>
        /// Adds the paths that Wmodel.AreSuitableFiles accepts, where an empty result means
        /// accepted, and returns how many were added. One rejected path does not stop the others.
        /// For example, three paths with one rejected return 2 and, because n is not zero, show no
        /// error box.
        /// </summary>
        public int AddRawFiles(string[] sourceList, string exp, bool showError){
            string errors = "";
            MsInstrument setInstType = null;
            int n = 0;
            foreach (string s in sourceList){
                // Checks one path at a time so that each file's rejection text can be collected on
                // its own line.
                string e = Wmodel.AreSuitableFiles(new []{s});
                if (string.IsNullOrEmpty(e)){
                    // New rows enter group 0 with the fraction unset, which is stored as
                    // short.MaxValue.
                    ServerSessionProxy.AddRawFile(s, 0, exp, short.MaxValue, Wmodel.HasFractions, false, Wmodel.HasPtm, "", Wmodel.HasCommonChannel);
                    // The instrument is taken from the first accepted file only. thermoOrbi is the
                    // fallback when its template names no default instrument.
                    if (setInstType == null){
                        setInstType = MsLib.Raw.RawFileUtil.FindSuitableTemplate(s).Item1.DefaultInstrument;
                    }

                    if (setInstType == null){
                        setInstType = MsInstruments.thermoOrbi;
                    }

                    n++;
                } else{
                    errors += e + "\n";
                }
            }

            // Errors are shown only when every file was rejected. A partly successful batch drops
            // the messages of the rejected files.
            if (showError && !string.IsNullOrEmpty(errors) && n == 0){
                MessageBox.Show(errors, Properties.Resources.MainFormData_AddRawFiles_Error);
            }

            // When nothing was added, setInstType is still null and group 0's instrument setting
            // stays as it was.
            if (n > 0){
                SetInstrumentType(setInstType);
            }

            return n;
        }
        /// <summary>
        /// Writes the instrument's position in the GetAllInstruments list into group 0's
        /// "Instrument type" parameter and refreshes its control. An instrument that is not in the
        /// list leaves the parameters unchanged.
        /// </summary>
        public void SetInstrumentType(MsInstrument instrument){
            // Returns without effect until group 0 exists, because the instrument is applied only
            // to group 0's parameters.
            if (!groupParameters.ContainsKey(0)){
                return;
            }

            int instGlobInd = -1;
            // The stored value is the index into this list. The list depends on the build type, so
            // the same instrument can map to a different index in another build.
            MsInstrument[] insts = MsInstruments.GetAllInstruments(!Utils.BuildType.publicVersion);
            for (int i = 0; i < insts.Length; i++){
                // Matching uses MsInstrument.Equals, and the first matching position wins.
                if (insts[i].Equals(instrument)){
                    instGlobInd = i;
                    break;
                }
            }
            if (instGlobInd >= 0){
                Parameters p = groupParameters[0];
                // The names "Instrument type" and "Type" must match parameter names in group 0's
                // Parameters for these lookups to find them.
                ParameterWithSubParams<int> instType = p.GetParamWithSubParams<int>("Instrument type");
                instType.Value = instGlobInd;
                instType.UpdateControlFromValue();
                // Bruker TIMS data also needs the run type set to the TIMS DDA entry of
                // LcmsRunTypes.allTypes.
                if (instrument == MsInstruments.brukerTims){ // especially fix data type
                    instType = p.GetParamWithSubParams<int>("Type");
                    instType.Value = Array.IndexOf(LcmsRunTypes.allTypes, LcmsRunTypes.timsDda);
                    instType.UpdateControlFromValue();
                }
            }
        }

        /// <summary>
        /// Walks the folder depth first and adds raw entries one by one. Group changes are
        /// therefore passed to removeGroup and addGroup after each single addition, not once at the
        /// end. A path that is not a directory returns 0.
        /// </summary>
        public int AddRawFilesInFolderRecursive(string path, string expName, Action<int> removeGroup, Action<int> addGroup){
            if (!Directory.Exists(path)){
                return 0;
            }

            // Each entry is classified by FindSuitableTemplate before the Directory.Exists check.
            // A folder that is itself a raw source is therefore added as one file and is not
            // descended into.
            var files = Directory.EnumerateFileSystemEntries(path);
            int n = 0;
            foreach (string file in files){
                int dtype = MsLib.Raw.RawFileUtil.FindSuitableTemplate(file).Item2;
                // Type 0 from FindSuitableTemplate marks a raw file. Other entries are recursed
                // into only if they are directories.
                if (dtype == 0){ // it's a raw file
                    // showError is false here, so rejected files met during a folder walk produce
                    // no message box.
                    int na = AddRawFiles(new[]{file}, expName, false);
                    if (na > 0){
                        (int[] delGinds, int[] addGinds) = SetGroups();
                        foreach (int gind in delGinds){
                            removeGroup(gind);
                        }
                        foreach (int gind in addGinds){
                            addGroup(gind);
                        }
                    }

                    // Counts every raw-typed entry, including files that AddRawFiles rejected.
                    n++;
                } else if (Directory.Exists(file)){
                    string en;
                    // At the top level, expName is empty, so each subfolder's name becomes its
                    // experiment. Files that sit directly in the top folder get an empty
                    // experiment.
                    if (expName.Equals("")){
                        en = Path.GetFileName(file);
                    } else{
                        // Nested folder names are joined with "_" into the experiment name. For
                        // example, folders A/B give the experiment "A_B".
                        en = expName + "_"+ Path.GetFileName(file);
                    }
                    n += AddRawFilesInFolderRecursive(file, en, removeGroup, addGroup);
                }
            }

            return n;
        }
        /// <summary>
        /// Raised by SetGroups with the distinct group numbers currently used in the table, before
        /// they are compared with groupParameters.
        /// </summary>
        public event EventHandler<int[]> ParameterGroupsChanged;

        /// <summary>
        /// Returns (groups to remove, groups to add) for the caller to mirror in the UI. Only
        /// removed groups are dropped from groupParameters here. Entries for added groups are
        /// expected to be created by the caller.
        /// </summary>
        public Tuple<int[], int[]> SetGroups(){
            // The column is found by its header text, so the table must have a "Parameter group"
            // column.
            int ginIndex = FileTable.GetColumnIndex("Parameter group");
            int[] ginds = GetCurrentParamGroups(ginIndex);
            // Subscribers receive the unique current groups before the sort below.
            ParameterGroupsChanged?.Invoke(this, ginds);
            Array.Sort(ginds);
            int[] oldGinds = groupParameters.Keys.ToArray();
            Array.Sort(oldGinds);
            // Both arrays are sorted first because BinarySearch on an unsorted array gives
            // undefined results. del holds groups that are no longer used by any row. add holds
            // groups used by rows but missing from groupParameters.
            int[] del = oldGinds.Where(oldGind => Array.BinarySearch(ginds, oldGind) < 0).ToArray();
            int[] add = ginds.Where(gind => Array.BinarySearch(oldGinds, gind) < 0).ToArray();
            // A second pass over oldGinds that removes the same keys listed in del. Keys that are
            // still used stay in place with their existing Parameters.
            foreach (int oldGind in oldGinds){
                if (Array.BinarySearch(ginds, oldGind) < 0){
                    if (groupParameters.ContainsKey(oldGind)){
                        groupParameters.Remove(oldGind);
                    }
                }
            }

            return new Tuple<int[], int[]>(del, add);
        }
        /// <summary>
        /// Reads every row's group text, removes "Group", parses the rest and returns the distinct
        /// values through UniqueValues. With no rows the result is empty, so SetGroups then marks
        /// every existing group for removal.
        /// </summary>
        public int[] GetCurrentParamGroups(int columnindex){
            List<int> l = new List<int>();
            for (int i = 0; i < FileTable.RowCount; i++){
                // Accepts entries such as "Group 3". The text must reduce to an integer, or
                // int.Parse throws.
                l.Add(int.Parse(((string) FileTable.GetEntry(i, columnindex)).Replace("Group", "").Trim()));
            }

            return l.UniqueValues();
        }
        public Parameters GetGroupParameters(int i){
            // Uses the dictionary indexer, so an unregistered group number throws
            // KeyNotFoundException.
            return groupParameters[i];
        }
        /// <summary>
        /// Replaces any existing entry for i, so adding the same group twice keeps only the last
        /// Parameters.
        /// </summary>
        public void AddGroupParameters(int i, Parameters p){
            if (groupParameters.ContainsKey(i)){
                groupParameters.Remove(i);
            }

            groupParameters.Add(i, p);
        }
        /// <summary>
        /// Returns keys in the dictionary's own order. Callers that need ascending order sort the
        /// result, as LoadParameters does.
        /// </summary>
        public int[] GetGroupParameterKeys(){
            return groupParameters.Keys.ToArray();
        }
        /// <summary>
        /// Takes the text after the first space, so "Group 12" gives 12. If there is no space,
        /// IndexOf returns -1 and the whole string is parsed.
        /// </summary>
        static int ToGroup(string x){
            // Parses differently from GetCurrentParamGroups, which removes the word "Group"
            // instead of cutting at the first space. Both give 3 for "Group 3".
            int k = x.IndexOf(' ');
            string u = x.Substring(k + 1);
            return int.Parse(u);
        }
        /// <summary>
        /// Copies the file table into parallel arrays, one entry per row in table order. Arrays for
        /// columns the workflow does not use stay at their defaults: 0 for fractions, false for PTM
        /// and null for common channels.
        /// </summary>
        public void ReadTable(out string[] filePaths, out int[] groupIndices, out string[] experiments, out short[] fractions, out bool[] ptms, out string[] commonChannel){
            DataTable2 table = FileTable;
            int n = (int) table.RowCount;
            string[] qfilePaths = new string[n];
            int[] qgroupIndices = new int[n];
            string[] qexperiments = new string[n];
            short[] qfractions = new short[n];
            bool[] qPtms = new bool[n];
            string[] qCommonChannel = new string[n];
            for (int i = 0; i < n; i++){
                DataRow2 row = table.GetRow(i);
                qfilePaths[i] = (string) row["File"];
                string qexp = (string) row["Experiment"];
                // The experiment cell is cast to string and trimmed, so " A1 " is stored as "A1".
                qexperiments[i] = qexp.Trim();
                if (Wmodel.HasFractions){
                    if (row["Fraction"] == null){
                        // Missing or unparsable fractions become short.MaxValue, the same value
                        // used for unset fractions elsewhere. Math.Min on a short cannot change v.
                        qfractions[i] = short.MaxValue;
                    } else{
                        string s1 = row["Fraction"].ToString();
                        // For example, "12" gives 12. Text such as "abc" or "40000", which is
                        // beyond the short range, fails TryParse and becomes short.MaxValue.
                        if (!short.TryParse(s1, out short v)){
                            v = short.MaxValue;
                        }

                        qfractions[i] = Math.Min(v, short.MaxValue);
                    }
                }

                if (Wmodel.HasPtm){
                    if (row["PTM"] == null){
                        qPtms[i] = false;
                    } else{
                        string s1 = row["PTM"].ToString();
                        // Only text that bool.TryParse accepts, such as "True" or "false", sets
                        // the flag. Anything else counts as false.
                        if (!bool.TryParse(s1, out bool flag)){
                            flag = false;
                        }

                        qPtms[i] = flag;
                    }
                }
                if (Wmodel.HasCommonChannel){
                    if (row["Reference channels"] == null){
                        qCommonChannel[i] = "";
                    } else{
                        qCommonChannel[i] = row["Reference channels"].ToString();
                    }
                }
                // Read on every row whatever the workflow flags are, so every row needs a
                // "Parameter group" entry that ToGroup can parse.
                qgroupIndices[i] = ToGroup((string) row["Parameter group"]);
            }

            filePaths = qfilePaths;
            groupIndices = qgroupIndices;
            experiments = qexperiments;
            fractions = qfractions;
            ptms = qPtms;
            commonChannel = qCommonChannel;
            // Checked after all outputs are assigned. A single file whose base path is longer than
            // 250 characters aborts the caller with an exception after the message is shown.
            foreach (string filePath in filePaths){
                // The 250-character limit on the base path length is enforced here.
                if (MsUtil.CalcBasePathPos(filePath).Length > 250){
                    Message("Your fully qualified path is too long.");
                    throw new Exception("Your fully qualified path is too long.");
                }
            }
        }

        /// <summary>
        /// The code returned by FindSuitableTemplate decides how path is handled. Code 3 reports a
        /// missing reader, code 0 adds path itself as one raw source, and any other code treats
        /// path as a folder, walked recursively or one level deep. An empty or null path does
        /// nothing.
        /// </summary>
        public void OpenFolder(string path, bool recursive, Action<int> removeGroup, Action<int> addGroup, Action invalidateFileTable, Action<string> messageErrorDispatched){
            if (string.IsNullOrEmpty(path)){
                return;
            }
            (RawFile t, int code) = MsLib.Raw.RawFileUtil.FindSuitableTemplate(path);
            // Type 3 means the matching reader is not installed. Its install message is shown
            // instead of adding anything.
            if (code == 3){
                messageErrorDispatched(t.InstallMessage);
            } else if (code == 0){
                int na = AddRawFiles(new[]{path}, "", true);
                if (na > 0){
                    (int[] delGinds, int[] addGinds) = SetGroups();
                    foreach (int gind in delGinds){
                        removeGroup(gind);
                    }
                    foreach (int gind in addGinds){
                        addGroup(gind);
                    }
                }

                invalidateFileTable();
            } else if (recursive){
                AddRawFilesInFolderRecursive(path, "", removeGroup, addGroup);
                invalidateFileTable();
            } else{
                var files = Directory.EnumerateFileSystemEntries(path);
                // An empty folder gets a message and returns before the table view is refreshed.
                if (!files.Any()){
                    messageErrorDispatched("The chosen path, " + path + ", is not a recognized raw data source and does not contain any items.");
                    return;
                }

                // In the non-recursive case, only the direct entries of the folder are tried.
                // Subfolders are not descended into.
                int na = AddRawFiles(Directory.EnumerateFileSystemEntries(path).ToArray(), "", true);
                if (na > 0){
                    (int[] delGinds, int[] addGinds) = SetGroups();
                    foreach (int gind in delGinds){
                        removeGroup(gind);
                    }
                    foreach (int gind in addGinds){
                        addGroup(gind);
                    }
                }

                invalidateFileTable();
            }
        }

        /// <summary>
        /// Removes only the group's panels. The group's Parameters entry is removed separately by
        /// SetGroups.
        /// </summary>
        public void RemoveGroupParameterPanels(int grp){
            GroupParameterPanels.Remove(grp);
        }
        /// <summary>
        /// Ends the wait loop in PartialProcessing. The job thread sees the change at its next
        /// one-second check.
        /// </summary>
        public void ClosePartialProcessing(){
            blocked = false;
        }

        /// <summary>
        /// In Client and Standalone modes the view is given a fresh table from the proxy. In other
        /// modes only the counts and the repaint are refreshed. The repaint is dispatched, so
        /// worker threads can call this method.
        /// </summary>
        public void InvalidateFileTable(){
            switch (Mode){
                case ApplicationMode.Client:
                case ApplicationMode.Standalone:
                    FileTableView.TableModel = ServerSessionProxy.GetFileTable();
                    break;
            }

            MainForm.DispatcherInvoke(() => {
                FileTableView.SetCounts();
                FileTableView.Invalidate(true);
            });
        }

        /// <summary>
        /// Loads an experimental design from a tab-separated text file chosen by the user. Any
        /// non-empty text the proxy returns is shown, and the table is refreshed either way.
        /// </summary>
        public void ReadFromFileButton_OnClick(){
            var openFileDialog1 = new OpenFileDialog{
                Title = Properties.Resources.MainFormData_ReadFromFileButton_OnClick_Read_experimental_design___,
                Filter = Properties.Resources.MainFormData_ReadFromFileButton_OnClick_Tab_separated_text_files + @"|*.txt;*.TXT"
            };
            if (openFileDialog1.ShowDialog() != DialogResult.OK){
                return;
            }

            string res = ServerSessionProxy.ReadFromFile(openFileDialog1.FileName, Wmodel.HasFractions);
            if (!string.IsNullOrEmpty(res)){
                Message(res);
            }

            InvalidateFileTable();
        }

        /// <summary>
        /// Shows the error box on the UI thread, so polling and job threads can report errors
        /// through this method.
        /// </summary>
        public void MessageErrorDispatched(string text){
            MainForm.DispatcherInvoke(() => MessageBox.Show(text, Properties.Resources.MainFormData_AddRawFiles_Error, MessageBoxButtons.OK, MessageBoxIcon.Error));
        }

        /// <summary>
        /// Same marshalling as MessageErrorDispatched, but without the error title and icon.
        /// </summary>
        public void MessageDispatched(string text){
            MainForm.DispatcherInvoke(() => { MessageBox.Show(text); });
        }

        /// <summary>
        /// Builds a delegate that kills every running process with each given name after a Yes
        /// answer. An exception from any lookup or kill ends the whole loop quietly, so processes
        /// not yet reached keep running.
        /// </summary>
        public static Action GetKillProcessesAction(string[] names){
            return delegate{
                if (MessageBox.Show(Properties.Resources.MainFormData_GetKillProcessesAction_Do_you_really_want_to_kill_all_sub_processes_, Loc.PleaseConfirm, MessageBoxButtons.YesNo) == DialogResult.No){
                    return;
                }

                try{
                    foreach (string name in names){
                        foreach (Process proc in Process.GetProcessesByName(name)){
                            proc.Kill();
                        }
                    }
                } catch (Exception){
                }
            };
        }

        public bool MessageYesNo(string text, string text2){
            return MessageBox.Show(text, text2, MessageBoxButtons.YesNo) == DialogResult.Yes;
        }
        public void StartPerformanceTable(){
            // The previous thread is stopped first so repeated starts never leave two loops
            // running.
            StopPerformanceTable();
            updatePerformanceTableThread = new Thread(UpdatePerformanceTableLoop);
            updatePerformanceTableThread.Start();
        }

        public void StartCheckDoneThread(){
            StopCheckDoneThread();
            checkDoneThread = new Thread(CheckDoneLoop);
            checkDoneThread.Start();
        }

        public void StartCheckMessageThread(){
            StopCheckMessageThread();
            checkMessageThread = new Thread(CheckMessageLoop);
            checkMessageThread.Start();
        }

        /// <summary>
        /// The process table is reloaded from the proxy only in Client and Standalone modes. In
        /// other modes the view is only repainted.
        /// </summary>
        public void UpdatePerformanceTableLoop(){
            while (true){
                // This polls once a second for the life of the thread. Exceptions are swallowed so
                // the loop survives UI teardown races.
                Thread.Sleep(1000);
                try{
                    MainForm.DispatcherInvoke(() => {
                        switch (Mode){
                            case ApplicationMode.Client:
                            case ApplicationMode.Standalone:
                                ProcessTableView.TableModel = ServerSessionProxy.GetProcessTable();
                                break;
                        }

                        ProcessTableView.Invalidate(true);
                    });
                } catch (Exception){
                }

            }
        }

        /// <summary>
        /// Polls IsDone every second. When it is set, the loop turns off the progress bar, shows
        /// "Done." and re-enables the checked items. The method is virtual, so a subclass can
        /// replace this completion handling.
        /// </summary>
        public virtual void CheckDoneLoop(){
            while (true){
                Thread.Sleep(1000);
                bool done = ServerSessionProxy.IsDone;
                if (!done){
                    continue;
                }
                MainForm.SetProgressBar(false);
                MessageDispatched("Done.");
                MainForm.EnableChecked();

                // The flag is reset so each completion is reported once. The loop keeps running
                // until StopCheckDoneThread aborts it.
                ServerSessionProxy.IsDone = false;
            }
        }

        /// <summary>
        /// Checks about once a second for a pending server message, shows it and clears it. Message
        /// calls MessageBox.Show on this thread, so the loop waits until the box is closed before
        /// it polls again.
        /// </summary>
        public void CheckMessageLoop(){
            while (true){
                Thread.Sleep(1000);
                try{
                    if (!string.IsNullOrEmpty(ServerSessionProxy.Message)){
                        Message(ServerSessionProxy.Message);
                        ServerSessionProxy.Message = null;
                    }
                } catch (Exception){
                }
            }
        }

        /// <summary>
        /// Reads a parameter file through Wmodel. On failure it returns null and leaves the groups
        /// unchanged. On success it replaces groupParameters, adds the file's raw files to the
        /// table, pushes the global settings and then each group's settings into the GUI, and
        /// stores the mail settings and name for UpdateMqParameters.
        /// </summary>
        public BasicParams LoadParameters(string filename){ 
           
            bool suc = Wmodel.ReadParameterFile(filename, out Dictionary<int, Parameters> gpSetup);
            if (!suc){
                return null;
            }

            // The loaded group set replaces the current one entirely, including groups that no
            // file row uses.
            groupParameters = gpSetup;


            BasicParams readParams = Wmodel.BasicParams;
            if (readParams?.FilePaths != null){
                for (int i = 0; i < readParams.FilePaths.Length; i++){
                    // Optional arrays fall back row by row: a missing fraction becomes
                    // short.MaxValue, a missing PTM becomes false and a missing reference channel
                    // becomes empty text. ParamGroupIndices is indexed directly.
                    ServerSessionProxy.AddRawFile(readParams.FilePaths[i], readParams.ParamGroupIndices[i], readParams.Experiments?[i], readParams.Fractions?[i] ?? short.MaxValue, Wmodel.HasFractions, readParams.Ptms?[i] ?? false, Wmodel.HasPtm, readParams.ReferenceChannel?[i] ?? "", Wmodel.HasCommonChannel);
                }
            }
            // The global Parameters object is filled first, then each group in the sorted loop
            // below.
            Wmodel.SetParametersInGui(Parameters);
            int[] gInds = GetGroupParameterKeys();
            Array.Sort(gInds);
            // Groups are applied in ascending order of key.
            foreach (int gi in gInds){ // set global last
                Wmodel.SetGroupParamsInParameters(gi, groupParameters[gi]);
            }
            // readParams is dereferenced here without a null check, unlike on the FilePaths line
            // above.
            emailTo = readParams.EmailAddress;
            smtpServer = readParams.SmtpHost;
            emailFrom = readParams.EmailFromAddress;
            FileName = readParams.Name;
            return readParams;
        }

        /// <summary>
        /// Rebuilds Wmodel.BasicParams from the current table. It calls InitParameters, then
        /// ReadTable, then builds one BasicGroupParams per distinct group in ascending order, and
        /// finally rewrites each row's group number as a position in that list. ReadTable can
        /// throw, for example on a path that is too long. StartButton_OnClick catches that.
        /// </summary>
        public void UpdateMqParameters(int numThreads, bool sendEmail, Func<Parameters, BasicGroupParams> getGroupParams){        
            Wmodel.InitParameters();
            ReadTable(out string[] filePaths, out int[] groupIndices, out string[] experiments, out short[] fractions, out bool[] ptms, out string[] commonChannel);
            List<BasicGroupParams> gp = new List<BasicGroupParams>();
            // Group keys found in the file table are sorted ascending and distinct, so a group's
            // position in this array is its dense index into gp1. For example, table groups {0, 3,
            // 7} become 0, 1 and 2.
            int[] qGlobalGroupIndices = groupIndices.UniqueValues(); // these are not the "real" indices that can be removed
            foreach (int gi in qGlobalGroupIndices){
                // Throws KeyNotFoundException if a group used in the file table has no entry in
                // groupParameters. SetGroups or LoadParameters must have registered it first.
                gp.Add(getGroupParams(groupParameters[gi]));
            }
            BasicGroupParams[] gp1 = gp.ToArray();

            // adapt filed group indices
            for (int i = 0; i < groupIndices.Length; i++){
                // Every value is present in qGlobalGroupIndices, so BinarySearch returns its
                // position and never a negative result. This rewrites sparse table group numbers
                // into dense positions that match the order of gp1.
                groupIndices[i] = Array.BinarySearch(qGlobalGroupIndices, groupIndices[i]);
            }
            // The group array is set before ParamGroupIndices. Positions in groupIndices point
            // into gp1, so the two must come from the same pass.
            Wmodel.SetGroupParams(gp1);
            Wmodel.BasicParams.FilePaths = filePaths;
            Wmodel.BasicParams.ParamGroupIndices = groupIndices;
            Wmodel.BasicParams.Experiments = experiments;
            Wmodel.BasicParams.Fractions = fractions;
            Wmodel.BasicParams.Ptms = ptms;
            Wmodel.BasicParams.ReferenceChannel = commonChannel;
            Wmodel.BasicParams.NumThreads = numThreads;
            Wmodel.BasicParams.SendEmail = sendEmail;
            Wmodel.BasicParams.EmailAddress = emailTo;
            Wmodel.BasicParams.SmtpHost = smtpServer;
            Wmodel.BasicParams.EmailFromAddress = emailFrom;
            Wmodel.BasicParams.Name = FileName;
            // Stores the running assembly's version in the parameters that are saved or run.
            Wmodel.BasicParams.DorleRaVersion = Assembly.GetExecutingAssembly().GetName().Version.ToString();
        }

        /// <summary>
        /// Writes experimentalDesignTemplate.txt in path with one row per name, creating the folder
        /// if needed. Returns false when the user declines to overwrite or the file cannot be
        /// opened for writing.
        /// </summary>
        static bool WriteExperimentalDesignTemplate(string path, IEnumerable<string> names, Action<string> message, Func<string, string, bool> messageYesNo){
            if (!Directory.Exists(path)){
                Directory.CreateDirectory(path);
            }

            string fileName = path + Path.DirectorySeparatorChar + "experimentalDesignTemplate.txt";
            if (File.Exists(fileName)){
                bool d = messageYesNo("The file '" + fileName + "' exists. Are you sure you want to overwrite it.", "Please confirm");
                if (!d){
                    return false;
                }
            }

            StreamWriter wr;
            try{
                wr = new StreamWriter(fileName);
            } catch (Exception){
                message("Could not write file " + fileName + ". Maybe it already exists and is open in another software.");
                return false;
            }

            wr.WriteLine("Name" + '\t' + "Fraction" + '\t' + "Experiment" + '\t' + "PTM");
            foreach (string name in names){
                // Searches for the platform's separator only. For a name that contains no such
                // separator, j is -1 and the substring starts at the beginning of the name.
                int j = name.LastIndexOf(Path.DirectorySeparatorChar.ToString(), StringComparison.Ordinal);
                int k = name.LastIndexOf(".", StringComparison.Ordinal);
                // The file name is written without its directory or extension. For example,
                // "C:\d\run1.raw" gives "run1". A name with no "." makes k equal -1, which makes
                // the length negative and throws.
                string s = name.Substring(j + 1, k - j - 1);
                // Each row has an empty Fraction and Experiment and a trailing tab, matching the
                // four-column header.
                string l = s + '\t' + "" + '\t' + "" + '\t';
                wr.WriteLine(l);
            }

            wr.Close();
            return true;
        }

        /// <summary>
        /// Created by AddButtonRow. PartialProcessing disables it while the job picker is open and
        /// enables it again afterwards.
        /// </summary>
        private TableLayoutPanel lowerButtonPanel;
        
        private Button stopButton;
        private Button emailButton;
        private CheckBox emailToggleButton;
        /// <summary>
        /// Builds the bottom strip of six columns scaled by sfX. For example, sfX 1.5 makes the
        /// four fixed columns 180 pixels wide and the e-mail column 195. It must run before any
        /// method that uses NumUpDown, StartButton, stopButton, PartialProcessingButton or the
        /// e-mail controls, because those fields are created here.
        /// </summary>
        public TableLayoutPanel AddButtonRow(float sfX){
            bool unix = FileUtils.IsUnix();
            lowerButtonPanel = new TableLayoutPanel{
                BackColor = Color.FromArgb(255, 232, 242, 245),
                Dock = DockStyle.Fill,
                Margin = new Padding(0),
                Font = new Font(FontFamily.GenericSansSerif, (float)(8.1 * sfX))
            };
            lowerButtonPanel.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 120 * sfX));
            // Columns 0 to 4 hold the processors box, Start, Stop, Partial processing and e-mail.
            // Column 5 takes the remaining width.
            lowerButtonPanel.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 120 * sfX));
            lowerButtonPanel.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 120 * sfX));
            lowerButtonPanel.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 120 * sfX));
            lowerButtonPanel.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 130 * sfX));
            lowerButtonPanel.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            lowerButtonPanel.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
            // Group box captions use a font of 4 times sfX on Unix and 6 times sfX elsewhere.
            var numThreadsPanel = new GroupBox{
                Text = LocMq.NumberOfProcessors,
                Margin = new Padding(0, 0, 0, 2),
                Dock = DockStyle.Fill,
                Font = new Font(FontFamily.GenericSansSerif, (float) ((unix ? 4 : 6) * sfX))
            };
            // The default is 4 processors and the minimum is 1.
            NumUpDown = new NumericUpDown{
                Value = 4,
                Minimum = 1,
                Maximum = 999999999,
                Dock = DockStyle.Fill,
                Margin = new Padding(0),
                Font = new Font(FontFamily.GenericSansSerif, (float) (8.1 * sfX))
            };
            numThreadsPanel.Controls.Add(NumUpDown);
            lowerButtonPanel.Controls.Add(numThreadsPanel);
            StartButton = new Button{
                Margin = new Padding(3),
                BackColor = DorleRaUtil.unselectedColor,
                Text = Loc.Start,
                Dock = DockStyle.Fill,
                Font = new Font(FontFamily.GenericSansSerif, (float)(8.1 * sfX))
            };
            StartButton.Click += StartButton_OnClick;
            lowerButtonPanel.Controls.Add(StartButton, 1, 0);
            // Starts disabled. Disable turns it on while a run is active and Enable turns it off
            // again.
            stopButton = new Button{
                Margin = new Padding(3),
                BackColor = DorleRaUtil.unselectedColor,
                Text = Loc.Stop,
                Enabled = false,
                Dock = DockStyle.Fill,
                Font = new Font(FontFamily.GenericSansSerif, (float)(8.1 * sfX))
            };
            stopButton.Click += StopButton_OnClick;
            lowerButtonPanel.Controls.Add(stopButton, 2, 0);
            PartialProcessingButton = new Button{
                Margin = new Padding(3),
                BackColor = DorleRaUtil.unselectedColor,
                Text = LocMq.PartialProcessing,
                Dock = DockStyle.Fill,
                Font = new Font(FontFamily.GenericSansSerif, (float)(7.1 * sfX))
            };
            PartialProcessingButton.Click += PartialProcessingButton_OnClick;
            lowerButtonPanel.Controls.Add(PartialProcessingButton, 3, 0);
            var emailPanel = new GroupBox{
                Text = Properties.Resources.MainFormData_AddButtonRow_Send_email_when_done,
                Margin = new Padding(0, 0, 0, (int)(2 * sfX)),
                Dock = DockStyle.Fill,
                Font = new Font(FontFamily.GenericSansSerif, (float) ((unix ? 4 : 6) * sfX))
            };
            lowerButtonPanel.Controls.Add(emailPanel, 4, 0);
            var emailTablePanel = new TableLayoutPanel{
                Dock = DockStyle.Fill,
                Margin = new Padding(0)
            };
            emailTablePanel.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 20 * sfX));
            emailTablePanel.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            emailTablePanel.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
            emailPanel.Controls.Add(emailTablePanel);
            // Checking the box enables the Details button. The checked state is also read by
            // GetSendEmail when a run starts.
            emailToggleButton = new CheckBox();
            emailToggleButton.CheckedChanged += EmailToggleButton_OnChecked;
            emailTablePanel.Controls.Add(emailToggleButton, 0, 0);
            emailButton = new Button{
                Dock = DockStyle.Fill,
                Margin = new Padding(0)
            };
            emailButton.Click += EmailButton_OnClick;
            emailButton.Enabled = false;
            emailButton.BackColor = DorleRaUtil.unselectedColor;
            emailButton.Text = Properties.Resources.MainFormData_AddButtonRow_Details;
            emailButton.Margin = new Padding(0, (int)(2 * sfX), 0, 0);
            emailButton.Font = new Font(FontFamily.GenericSansSerif, (float)(8.1 * sfX));
            emailTablePanel.Controls.Add(emailButton, 1, 0);
            lowerButtonPanel.Controls.Add(new Control{
                Dock = DockStyle.Fill,
                Margin = new Padding(0)
            }, 5, 0);
            return lowerButtonPanel;
        }

        /// <summary>
        /// Opens the mail dialog filled with the current settings. Only OK copies the four values
        /// back, so Cancel keeps the old ones.
        /// </summary>
        public void EmailButton_OnClick(object sender, EventArgs e){
            var emailQueryForm = new EmailQueryForm{EmailTo = emailTo, SmtpServer = smtpServer, EmailFrom = emailFrom, Password = password};
            Point pos = emailButton.PointToScreen(new Point(0, 0));
            // The dialog opens 170 pixels above the Details button.
            emailQueryForm.Top = pos.Y - 170;
            emailQueryForm.Left = pos.X;
            if (emailQueryForm.ShowDialog() == DialogResult.OK){
                emailTo = emailQueryForm.EmailTo;
                smtpServer = emailQueryForm.SmtpServer;
                emailFrom = emailQueryForm.EmailFrom;
                password = emailQueryForm.Password;
            }
        }

        public void EmailToggleButton_OnChecked(object sender, EventArgs e){
            emailButton.Enabled = emailToggleButton.Checked;
        }

        /// <summary>
        /// If UpdateMqParameters throws, everything set up above is undone: the partial flag is
        /// cleared, the pollers stop and the controls are enabled again. Any exception type is
        /// caught, and this method shows no message itself.
        /// </summary>
        public void StartButton_OnClick(object sender, EventArgs e){
            if (FileTable.RowCount == 0){
                Message("Please load some raw data.");
                return;
            }
            // The order matters. The controls are disabled and the polling threads start before
            // the parameters are collected and the jobs are launched.
            ClearViewer();
            MainForm.DispatcherInvoke(Disable);
            StartPerformanceTable();
            StartCheckDoneThread();
            StartCheckMessageThread();
            AddOnStartFunction();
            // UpdateMqParameters must run before Wmodel.BasicParams.GlobalBaseFolder is read
            // below, because it rebuilds BasicParams from the file table.
            try{
                UpdateMqParameters(GetNumThreads(), GetSendEmail(), GetGroupParams);
            } catch (Exception){
                editWorkflow = false;
                StopPerformanceTable();
                StopCheckDoneThread();
                StopCheckMessageThread();
                MainForm.DispatcherInvoke(Enable);
                return;
            }
            UpdateParameters();
            string globalBaseFolder = Wmodel.BasicParams.GlobalBaseFolder;
            // The parameter file passed to the jobs is mqpar.xml inside GlobalBaseFolder, which is
            // set by the rebuild above.
            string mqparFile = Path.Combine(globalBaseFolder, "mqpar.xml");
            StartJobs(GetNumThreads(), mqparFile);
        }

        /// <summary>
        /// Gets the job list on the calling thread, then starts a worker thread. That thread runs
        /// the optional picker, turns on the progress bar, runs the analysis with the chosen
        /// sub-part (null means the whole workflow) and switches to tab 3. A non-null text from
        /// RunAnalysis is shown as an error.
        /// </summary>
        public void StartJobs(int numOfThreads, string mqparFile){
            List<WorkDispatcher> jobs = Wmodel.GetAllJobs(numOfThreads, mqparFile);
            // The job run happens on a separate thread because PartialProcessing can block for as
            // long as the user keeps the picker open. Any UI work from this thread goes through
            // DispatcherInvoke.
            var thread = new Thread(() => {
                (bool blocked1, int[] subPart) = PartialProcessing(jobs);
                if (blocked1){
                    return;
                }

                MainForm.SetProgressBar(true);
                string message = ServerSessionProxy.RunAnalysis(numOfThreads, subPart, Wmodel, FileName, password);
                if (message != null){
                    MessageErrorDispatched(message);
                }
                MainForm.DispatcherInvoke(() => MainForm.SetSelectedTab(3));
            });
            thread.Start();
        }

        /// <summary>
        /// Empty hook that StartButton_OnClick calls after the pollers start and before parameters
        /// are collected. Being virtual, it can be overridden.
        /// </summary>
        public virtual void AddOnStartFunction(){
        }

        /// <summary>
        /// Returns a pair of blocked and the chosen job indices. When editWorkflow is set, it must
        /// run off the UI thread, because it waits in a sleep loop while the UI thread serves the
        /// picker.
        /// </summary>
        public Tuple<bool, int[]> PartialProcessing(List<WorkDispatcher> jobs){
            PartialProcessingControl ppf = null;
            // The flag is consumed here, so only the run started by
            // PartialProcessingButton_OnClick shows the job picker. A plain Start returns (false,
            // null), meaning the whole workflow runs.
            if (editWorkflow){
                editWorkflow = false;
                List<WorkDispatcher> jobs1 = jobs;
                // The picker control is built and shown on the UI thread. The ribbon and the
                // button row are disabled until the wait ends.
                MainForm.DispatcherInvoke(() => {
                    ppf = new PartialProcessingControl(jobs1, MainForm){
                        BackColor = DorleRaUtil.partialProcessingColor
                    };
                    MainForm.SetRibbonIsEnabled(false);
                    lowerButtonPanel.Enabled = false;
                    MainForm.PartialProcessingInit(ppf);
                });
                blocked = true;
                // Runs on the worker thread started by StartJobs and polls once a second until
                // ClosePartialProcessing clears the flag. The UI thread stays free to drive the
                // partial processing control meanwhile.
                while (blocked){
                    Thread.Sleep(1000);
                }

                MainForm.DispatcherInvoke(() => {
                    MainForm.SetRibbonIsEnabled(true);
                    lowerButtonPanel.Enabled = true;
                    MainForm.PartialProcessingCleanup();
                });
                // ppf is assigned inside the DispatcherInvoke above, so it is set by the time the
                // wait ends. Cancelling re-enables the form and reports blocked, and StartJobs
                // then returns without running.
                if (ppf.Ok){
                    return new Tuple<bool, int[]>(false, ppf.GetIndices());
                }

                MainForm.DispatcherInvoke(Enable);
                return new Tuple<bool, int[]>(true, null);
            }

            return new Tuple<bool, int[]>(false, null);
        }

        /// <summary>
        /// After confirmation, stops the pollers before asking the proxy to stop, so the done
        /// poller cannot report "Done." for this run afterwards.
        /// </summary>
        public void StopButton_OnClick(object sender, EventArgs e){
            var doit = MessageYesNo("Do you really want to stop the calculations?", Loc.PleaseConfirm);
            if (!doit){
                return;
            }

            StopPerformanceTable();
            StopCheckDoneThread();
            StopCheckMessageThread();
            ServerSessionProxy.StopIt();
            MainForm.SetProgressBar(false);
            MainForm.DispatcherInvoke(Enable);
        }
        /// <summary>
        /// The reverse of Enable. In express sessions the parameter panels keep their current
        /// state.
        /// </summary>
        public void Disable(){
            StartButton.Enabled = false;
            PartialProcessingButton.Enabled = false;
            stopButton.Enabled = true;
            if (!ServerSessionProxy.IsExpress){
                DisableParameterPanels();
            }
            MainForm.DisableForm();
        }
        public void Enable(){
            StartButton.Enabled = true;
            PartialProcessingButton.Enabled = true;
            stopButton.Enabled = false;
            if (!ServerSessionProxy.IsExpress){
                EnableParameterPanels();
            }
            MainForm.EnableForm();
        }

        /// <summary>
        /// Delegates to MainForm. StartButton_OnClick calls it first, before each run.
        /// </summary>
        public void ClearViewer(){
            MainForm.InvokeClearViewer();
        }

        /// <summary>
        /// Passes Parameters to Wmodel.UpdateParameters on the UI thread.
        /// </summary>
        public void UpdateParameters(){
            MainForm.DispatcherInvoke(() => { Wmodel.UpdateParameters(Parameters); });
        }

        /// <summary>
        /// The local is assigned inside the dispatched action and read after DispatcherInvoke
        /// returns. The result is set only if that call runs the action before returning, otherwise
        /// null comes back.
        /// </summary>
        public BasicGroupParams GetGroupParams(Parameters p){
            BasicGroupParams gp1 = null;
            MainForm.DispatcherInvoke(() => {
                gp1 = Wmodel.GetGroupParams(p);
            });
            return gp1;
        }

        /// <summary>
        /// Reads the checkbox on the UI thread, with the same dependence on DispatcherInvoke
        /// finishing first. The default is false.
        /// </summary>
        public bool GetSendEmail(){
            bool sendEmail = false;
            MainForm.DispatcherInvoke(() => {
                sendEmail = emailToggleButton.Checked;
            });
            return sendEmail;
        }

        /// <summary>
        /// Reads the spinner on the UI thread. The NumericUpDown decimal is cast to int, so the
        /// bounds of 1 to 999999999 set in AddButtonRow keep it within int range.
        /// </summary>
        public int GetNumThreads(){
            int nThreads = 1;
            bool success = true;
            MainForm.DispatcherInvoke(() => {
                success = true;
                nThreads = (int)NumUpDown.Value;
            });
            // success is never set to false, so the fallback of 1 is not reached.
            if (!success){
                Message("Cannot parse number of threads.");
                return 1;
            }
            
            return nThreads;
        }

        /// <summary>
        /// Sets the flag before the shared start path, so the picker step appears inside StartJobs.
        /// </summary>
        public void PartialProcessingButton_OnClick(object sender, EventArgs e){
            editWorkflow = true;
            StartButton_OnClick(sender, e);
        }
        public void DisableParameterPanels(){
            foreach (ParameterPanel p in GlobalParameterPanels){
                p.Enabled = false;
            }
            foreach (ParameterPanel[] pps in GroupParameterPanels.Values){
                foreach (ParameterPanel p in pps){
                    p.Enabled = false;
                }
            }
        }

        /// <summary>
        /// Writes the chosen text, such as "Group 4", into each selected row, then lets SetGroups
        /// work out the group changes. Removed groups leave MainForm first, then new groups are
        /// added with null Parameters.
        /// </summary>
        public void SetSelectedParameterGroups(string value){
            int columnIndex = FileTable.GetColumnIndex("Parameter group");
            foreach (int row in FileTableView.GetSelectedRows()){
                FileTable.SetEntry(row, columnIndex, value);
            }
            InvalidateFileTable();
            (int[] dels, int[] adds) = SetGroups();
            foreach (int del in dels){
                MainForm.RemoveGroup(del);
            }
            foreach (int add in adds){
                MainForm.AddGroup(add, null);
            }
        }

        public void SetSelectedExperiment(string value){
            int columnIndex = FileTable.GetColumnIndex("Experiment");
            foreach (int row in FileTableView.GetSelectedRows()){
                FileTable.SetEntry(row, columnIndex, value);
            }
            InvalidateFileTable();
        }

        /// <summary>
        /// The cast to short matches ReadTable, which parses fraction cells as short.
        /// </summary>
        public void SetSelectedFraction(int value1, int value2){
            int columnIndex = FileTable.GetColumnIndex("Fraction");
            // Values cycle through value1 to value2 in selection order. For example, 1 to 3 across
            // 5 rows gives 1, 2, 3, 1, 2.
            int range = value2 - value1 + 1;
            int currentRange = 0;
            foreach (int row in FileTableView.GetSelectedRows()){
                FileTable.SetEntry(row, columnIndex, (short)(currentRange % range + value1));
                currentRange++;
            }
            InvalidateFileTable();
        }
        public void SetSelectedPtm(){
            int columnIndex = FileTable.GetColumnIndex("PTM");
            int[] sel = FileTableView.GetSelectedRows();
            // This toggles as a group. If all selected rows are true they become false, otherwise
            // all become true. An empty selection counts as all true.
            bool are = AreAllTrue(columnIndex, sel);
            foreach (int row in sel){
                FileTable.SetEntry(row, columnIndex, !are);
            }
            InvalidateFileTable();
        }
        /// <summary>
        /// Stops at the first false cell. With an empty selection it returns true.
        /// </summary>
        public bool AreAllTrue(int col, int[] sel){
            foreach (int index in sel){
                // The cast throws if the PTM cell is not a bool.
                bool a = (bool)FileTable.GetEntry(index, col);
                if (!a){
                    return false;
                }
            }
            return true;
        }
        /// <summary>
        /// Clears the table, loads the file, then rebuilds all group UI from groupParameters. If
        /// the load fails, groupParameters is unchanged, so the old groups are added back to an
        /// empty table.
        /// </summary>
        public bool LoadParams(string filename){
            // The file table is cleared before loading, so loaded rows replace rather than append.
            ServerSessionProxy.ClearRawFileTable();
            InvalidateFileTable();
            BasicParams par = LoadParameters(filename);
            MainForm.RemoveAllGroups();
            // Keys are copied to an array before the loop. Each group is added with its loaded
            // Parameters, unlike the null passed after SetGroups.
            foreach (int gi in groupParameters.Keys.ToArray()){
                MainForm.AddGroup(gi, groupParameters[gi]);
            }
            // Resets the selected parameter group to the first one after a load.
            ParameterGroupIndex = 0;
            
            if (par != null){
                SetExecutionDetails(par.NumThreads, par.SendEmail);
            } 
            // This is false when loading failed or when the file lists no raw files.
            return par?.FilePaths?.Length > 0;
        }
        /// <summary>
        /// Setting NumUpDown.Value throws if numThreads is outside the spinner's range of 1 to
        /// 999999999.
        /// </summary>
        public void SetExecutionDetails(int numThreads, bool sendEmail){
            NumUpDown.Value = numThreads;
            emailToggleButton.Checked = sendEmail; 
        }
        /// <summary>
        /// Both branches add the picked files and sync groups the same way.
        /// DorleRaConstants.hasNewOpenFileDialog only decides which dialog is shown. The table view
        /// is not refreshed here. Callers such as LoadButton_OnClick do that.
        /// </summary>
        public void OpenFiles(){
            if (DorleRaConstants.hasNewOpenFileDialog){
                var openFileDialog1 = new DorleRaOpenFileDialog{
                    Filter = Wmodel.GetFileDialogFilter()
                };
                if (openFileDialog1.ShowDialog() != DialogResult.OK){
                    return;
                }
                int na = AddRawFiles(openFileDialog1.FileNames, "", true);
                if (na > 0){
                    (int[] delGinds, int[] addGinds) = SetGroups();
                    foreach (int gind in delGinds){
                        MainForm.RemoveGroup(gind);
                    }
                    foreach (int gind in addGinds){
                        MainForm.AddGroup(gind, null);
                    }
                }
            } else{
                var openFileDialog1 = new OpenFileDialog{
                    Multiselect = true,
                    Filter = Wmodel.GetFileDialogFilter(),
                    ShowHelp = true
                };
                if (openFileDialog1.ShowDialog() != DialogResult.OK){
                    return;
                }

                int na = AddRawFiles(openFileDialog1.FileNames, "", true);
                if (na > 0){
                    (int[] delGinds, int[] addGinds) = SetGroups();
                    foreach (int gind in delGinds){
                        MainForm.RemoveGroup(gind);
                    }
                    foreach (int gind in addGinds){
                        MainForm.AddGroup(gind, null);
                    }
                }
            }
        }

        public void LoadButton_OnClick(){
            OpenFiles();
            InvalidateFileTable();
            // For Thermo data, fraction settings are reapplied after loading.
            if (Wmodel.DataType == MsDataType.Thermo){
                ServerSessionProxy.NoFractions(Wmodel.HasFractions);
                InvalidateFileTable();
            }
        }
        /// <summary>
        /// Shows the folder dialog near the table's top-left corner and forwards the choice to
        /// OpenFolder, with MainForm's group methods as callbacks.
        /// </summary>
        public void OpenFolder(){
            Point pos = FileTableView.PointToScreen(new Point(0, 0));
            var folderQueryForm = new FolderQueryForm{HasRecursiveBox = true, Top = pos.Y - 40, Left = pos.X + 10};
            if (folderQueryForm.ShowDialog() != DialogResult.OK){
                return;
            }
            OpenFolder(folderQueryForm.Value, folderQueryForm.Recursive, MainForm.RemoveGroup, gind => MainForm.AddGroup(gind, null), InvalidateFileTable, MessageErrorDispatched);
        }
        /// <summary>
        /// Parameters are gathered before the dialog opens so GlobalBaseFolder can set its starting
        /// folder. Cancelling still leaves BasicParams rebuilt. Exceptions from UpdateMqParameters
        /// are not caught here.
        /// </summary>
        public void SaveParametersMenuItem_OnClick(){
            UpdateMqParameters(GetNumThreads(), GetSendEmail(), GetGroupParams);
            UpdateParameters();
            var saveFileDialog1 = new SaveFileDialog{
                FileName = "mqpar.xml",
                Filter = Properties.Resources.MainFormData_SaveParametersMenuItem_OnClick_DorleRa_parameter_file____xml____xml
            };
            if (Wmodel.BasicParams.GlobalBaseFolder != null){
                saveFileDialog1.InitialDirectory = Wmodel.BasicParams.GlobalBaseFolder;
            }
            if (saveFileDialog1.ShowDialog() != DialogResult.OK){
                return;
            }

            string fileName = saveFileDialog1.FileName;
            Wmodel.WriteParameterFile(fileName);
        }
        /// <summary>
        /// Passes Wmodel.HasFractions to the proxy's NoFractions call, then refreshes the view.
        /// </summary>
        public void NoFractionsButton_OnClick(){
            ServerSessionProxy.NoFractions(Wmodel.HasFractions);
            InvalidateFileTable();
        }

        public void SetParameterButton_OnClick(){
            int[] selected = FileTableView.GetSelectedRows();
            if (selected.Length == 0){
                Message(Loc.PleaseSelectSomeRows);
                return;
            }

            // Only groups 0 to 19 are offered. The choice text is parsed later by ToGroup and
            // GetCurrentParamGroups.
            var singleChoiceQueryForm = new SingleChoiceQueryForm(new[]{"Group 0", "Group 1", "Group 2", "Group 3", "Group 4", "Group 5", "Group 6", "Group 7", "Group 8", "Group 9", "Group 10", "Group 11", "Group 12", "Group 13", "Group 14", "Group 15", "Group 16", "Group 17", "Group 18", "Group 19"}){Label = "Parameter group"};
            Point pos = FileTableView.PointToScreen(new Point(0, 0));
            singleChoiceQueryForm.Top = pos.Y;
            singleChoiceQueryForm.Left = pos.X;
            if (singleChoiceQueryForm.ShowDialog() != DialogResult.OK){
                return;
            }

            // The chosen text is stored as it stands, so this path writes entries of the form
            // "Group n" into the column.
            SetSelectedParameterGroups(singleChoiceQueryForm.SelectedText);
        }

        public void SetFractionsButton_OnClick(){
            int[] selected = FileTableView.GetSelectedRows();
            if (selected.Length == 0){
                Message(Loc.PleaseSelectSomeRows);
                return;
            }

            // The fraction range offered is 1 to short.MaxValue, to keep fractions within the
            // short column type.
            var intMinMaxQueryForm = new IntMinMaxQueryForm(1, 1, -1, short.MaxValue);
            Point pos = FileTableView.PointToScreen(new Point(0, 0));
            intMinMaxQueryForm.Top = pos.Y;
            intMinMaxQueryForm.Left = pos.X;
            if (intMinMaxQueryForm.ShowDialog() != DialogResult.OK){
                return;
            }

            SetSelectedFraction(intMinMaxQueryForm.Value1, intMinMaxQueryForm.Value2);
        }
        public void SetPtmButton_OnClick(){
            int[] selected = FileTableView.GetSelectedRows();
            if (selected.Length == 0){
                Message(Loc.PleaseSelectSomeRows);
                return;
            }
            SetSelectedPtm();
        }
        /// <summary>
        /// An OK result sets one channel, Add merges it into the existing list and Clear empties
        /// the cell. Cancel leaves the rows unchanged.
        /// </summary>
        public void SetReferenceChannelButton_OnClick(){
            int[] selected = FileTableView.GetSelectedRows();
            if (selected.Length == 0){
                Message(Loc.PleaseSelectSomeRows);
                return;
            }
            var f = new ReferenceChannelForm();
            Point pos = FileTableView.PointToScreen(new Point(0, 0));
            f.Top = pos.Y;
            f.Left = pos.X;
            f.ShowDialog();
            if (f.FormStatus == FormStatus.Cancel){
                return;
            }

            SetSelectedReferenceChannel(f.Channel, f.FormStatus);
        }

        private void SetSelectedReferenceChannel(int value, FormStatus status){
            int columnIndex = FileTable.GetColumnIndex("Reference channels");
            foreach (int row in FileTableView.GetSelectedRows()){
                switch (status){
                    case FormStatus.Ok:
                        FileTable.SetEntry(row, columnIndex, value + "");
                        break;
                    case FormStatus.Add:
                        string currentValue = FileTable.GetEntry(row, columnIndex)?.ToString() ?? "";
                        currentValue = currentValue.Trim();
                        if (string.IsNullOrEmpty(currentValue)){
                            FileTable.SetEntry(row, columnIndex, value + "");
                        } else{
                            // The Add status merges the new channel into the existing
                            // ";"-separated list without duplicates. For example, "2;5" plus 3
                            // gives "2;3;5" if UniqueValues sorts.
                            int[] vals = GetIntValues(currentValue).Concat(value).UniqueValues();
                            FileTable.SetEntry(row, columnIndex, StringUtils.Concat(";", vals) ?? "");
                        }
                        break;
                    case FormStatus.Clear:
                        FileTable.SetEntry(row, columnIndex, "");
                        break;
                }
            }
            InvalidateFileTable();
        }

        /// <summary>
        /// Each ";"-separated piece goes through Parser.Int. Empty pieces, as from a trailing ";",
        /// are passed through as they stand.
        /// </summary>
        static int[] GetIntValues(string currentValue){
            string[] vals = currentValue.Split(';');
            int[] ivals = new int[vals.Length];
            for (int i = 0; i < ivals.Length; i++){
                ivals[i] = Parser.Int(vals[i]);
            }

            return ivals;
        }

        /// <summary>
        /// The dialog is filled with the first selected row's experiment. The trimmed answer is
        /// written to every selected row.
        /// </summary>
        public void SetExperimentButton_OnClick(){
            int[] selected = FileTableView.GetSelectedRows();
            if (selected.Length == 0){
                Message(Loc.PleaseSelectSomeRows);
                return;
            }

            int s = -1;
            if (selected.Length != 0){
                s = selected.First();
            }

            string defVal = "";
            if (s != -1){
                defVal = FileTable.GetEntry(s, "Experiment").ToString();
            }

            var stringQueryForm = new StringQueryForm(defVal);
            Point pos = FileTableView.PointToScreen(new Point(0, 0));
            stringQueryForm.Top = pos.Y;
            stringQueryForm.Left = pos.X;
            if (stringQueryForm.ShowDialog() != DialogResult.OK){
                return;
            }

            SetSelectedExperiment(stringQueryForm.Value.Trim());
        }

        /// <summary>
        /// The proxy supplies both the file names and the folder to write into. Disable and Enable
        /// are called directly on the calling thread.
        /// </summary>
        public void WriteTemplateButton_OnClick(){
            if (FileTable.RowCount == 0){
                Message("Please specify some raw files.");
                return;
            }

            string path;
            IEnumerable<string> names = ServerSessionProxy.GetFilenames(out path);
            // The controls are disabled while the template is being written.
            Disable();
            bool b = WriteExperimentalDesignTemplate(path, names, Message, MessageYesNo);
            if (b){
                Message("Done writing a template file to " + path + Path.DirectorySeparatorChar + "experimentalDesignTemplate.txt");
            }
            Enable();
        }
        /// <summary>
        /// The first selected file's folder fills the dialog, and the proxy moves all selected rows
        /// to the chosen folder. Only Cancel stops the change. Any other dialog result goes ahead.
        /// </summary>
        public void ChangeFolderButton_OnClick(){
            int[] selected = FileTableView.GetSelectedRows();
            if (selected.Length == 0){
                Message(Loc.PleaseSelectSomeRows);
                return;
            }

            string name = (string) FileTable.GetRow(selected[0])["File"];
            var b = new FolderQueryForm(Path.GetDirectoryName(name));
            Point pos = FileTableView.PointToScreen(new Point(0, 0));
            b.Top = pos.Y - 40;
            b.Left = pos.X + 130;
            if (b.ShowDialog() == DialogResult.Cancel){
                return;
            }

            ServerSessionProxy.ChangeFolder(selected, b.Value, Wmodel);
            InvalidateFileTable();
        }
        /// <summary>
        /// Applies the same Thermo fraction reset as LoadButton_OnClick, after OpenFolder has
        /// refreshed the table.
        /// </summary>
        public void LoadFolderButton_OnClick(){
            OpenFolder();
            if (Wmodel.DataType == MsDataType.Thermo){
                ServerSessionProxy.NoFractions(Wmodel.HasFractions);
                InvalidateFileTable();
            }
        }

        /// <summary>
        /// Rows are removed without a SetGroups pass, so groupParameters can keep groups that no
        /// row uses until the next sync.
        /// </summary>
        public void RemoveButton_OnClick(){
            int[] selected = FileTableView.GetSelectedRows();
            if (selected.Length == 0){
                Message(Loc.PleaseSelectSomeRows);
                return;
            }

            FileTable.RemoveRows(selected);
            InvalidateFileTable();
        }

        public void Help(){
            Utils.Util.NetworkingUtils.TryOpenUrl("http://www.docs.example/doku.php?id=dorlera:start");
        }

        /// <summary>
        /// Headings come from group 0, so group 0 must be registered, or GetGroupParameters throws.
        /// </summary>
        public string[] GetAllGroupHeadings(){
            return GetGroupParameters(0).GetAllGroupHeadings();
        }
    }
}
