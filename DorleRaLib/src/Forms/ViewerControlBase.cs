/*
 * Loads raw files into a viewer in the background and builds its sample table. RawFileLoading asks
 * the server session for a combined result folder, queues the paths and starts a map-loading
 * thread unless a live one is already set. That thread drains the queue into allRawFilePaths and
 * hands the whole list to DoWorkOnLoadQueue. A second thread delivers the result folder to
 * LoadCombinedFolder and loadCombinedFolder. CreateRawFileTable, AddToRawFileList and
 * ReloadFileListForm build the sample table and show it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using DorleRaLibS.Masses;
using System.IO;
using System.Windows.Forms;
using System.Threading;
using BaseLibS.Table;
using DorleRaLibS.Base;

namespace DorleRaLib.Forms
{
    public abstract class ViewerControlBase : ViewerControlForm
    {
        /// <summary>
        /// Holds distinct paths in the order they were first drained. Only WorkOnLoadQueue adds to
        /// it, and every DoWorkOnLoadQueue call gets the whole list, not just the new paths.
        /// </summary>
        internal List<string> allRawFilePaths = new List<string>();
        /// <summary>
        /// Filled on the UI thread by RawFileLoading and drained by the map-loading thread, both
        /// under a lock on this queue.
        /// </summary>
        internal Queue<string> loadQueue = new Queue<string>();

        internal Action clearTables;
        internal Action enableTables;

        internal FileListForm _FileListForm;

        public ViewerControlBase(IDorleRaMainForm mainWindow, DorleRaLibS.Base.IWorkflowModel wmodel, IClientModel cmodel, DorleRaLibS.Base.IServerSessionProxy serverSession, bool disableMap)
            : base(mainWindow, wmodel, cmodel,serverSession, disableMap)
        {
            RawFilesLoading += (object sender, IList<string> list) => RawFileLoading(list);
            DoClearViewer += (object sender, EventArgs args) => Clear();

            ServerSession = serverSession;
            Wmodel = wmodel;
        }

        public IServerSessionProxy ServerSession { get; set; }
        public IWorkflowModel Wmodel { get; set; }

        public abstract MassInfoData MassInfoData { get; }
        public abstract BaseLibS.Table.DataTable2 _RawFileTable { get; set; }

        public void Clear()
        {
            clearTables?.Invoke();
        }

        /// <summary>
        /// Does nothing for a null table. Name is the bare file name, for example C:\data\run7.raw
        /// gives run7, and it is also the key for the parameter lookups. Fraction and Experiment
        /// are written under the same conditions CreateRawFileTable uses to add those columns.
        /// </summary>
        protected void AddToRawFileList(string rawFilePath, IDataTable rawFileTable1)
        {
            if (rawFileTable1 != null)
            {
                var file = System.IO.Path.GetFileNameWithoutExtension(rawFilePath);
                DataRow2 newRow = rawFileTable1.NewRow();
                newRow["Name"] = file;

                if (ServerSession.HasParams)
                {
                    if (ServerSession.BasicParams.HasFractions)
                    {
                        int index = ServerSession.BasicParams.GetRawFileIndex(file);
                        int fraction = ServerSession.BasicParams.Fractions[index];

                        // A fraction equal to int.MaxValue leaves the cell unset.
                        if (fraction != int.MaxValue) newRow["Fraction"] = fraction;
                    }

                    int rawFileIndex = ServerSession.BasicParams.GetRawFileIndex(file);
                    if (ServerSession.BasicParams.HasExperiments)
                    {
                        string exp = ServerSession.BasicParams.Experiments[rawFileIndex];
                        if (exp != null) newRow["Experiment"] = exp;
                    }
                }
                rawFileTable1.AddRow(newRow);
            }
        }

        /// <summary>
        /// Without session parameters the table has only Name. The integer Fraction column and the
        /// Experiment column are added only when the parameters report them.
        /// </summary>
        protected DataTable2 CreateRawFileTable()
        {
            var result = new DataTable2("SampleTable", "");
            result.AddColumn("Name", 400, ColumnType.String);
            if (!ServerSession.HasParams) return result;
            if (ServerSession.BasicParams.HasFractions) result.AddColumn("Fraction", 50, ColumnType.Integer);
            if (ServerSession.BasicParams.HasExperiments) result.AddColumn("Experiment", 80, ColumnType.String);

            return result;
        }

        /// <summary>
        /// Runs as the map-loading thread. Each pass drains the queue under the lock, skipping
        /// known paths. It then raises DoWorkOnLoadQueue outside the lock, so RawFileLoading can
        /// keep queueing in the meantime. Example: known [a] and queue [a, b] give known [a, b],
        /// and the handler gets [a, b].
        /// </summary>
        protected void WorkOnLoadQueue()
        {
            bool more = true;
            while (more)
            {
                lock (loadQueue)
                {
                    while (loadQueue.Count > 0)
                    {
                        var file = loadQueue.Dequeue();
                        if (!allRawFilePaths.Contains(file))
                        {
                            allRawFilePaths.Add(file);
                        }
                    }
                }
                DoWorkOnLoadQueue?.Invoke(this, allRawFilePaths);
                // The queue check and the clearing of loadMapThread happen in one locked step. A
                // path enqueued after this check therefore finds no thread reference, and
                // RawFileLoading starts a new worker for it.
                lock (loadQueue)
                {
                    more = loadQueue.Count > 0;
                    if (!more) loadMapThread = null;
                }
            }
        }

        /// <summary>
        /// Every control access goes through Invoke, so a worker thread may call this. The table is
        /// attached, with sorting off, only when the view has no model yet, so an existing model is
        /// kept.
        /// </summary>
        protected void ReloadFileListForm(FileListForm fileListForm, DataTable2 rawfileTable)
        {
            bool isNull = false;
            Invoke(new Action(() =>
            {
                isNull = fileListForm.RawFilesTableView.TableModel == null;
            }));

            if (isNull && rawfileTable != null)
            {
                Invoke(new Action(() =>
                {
                    fileListForm.RawFilesTableView.TableModel = rawfileTable;
                    fileListForm.RawFilesTableView.Sortable = false;
                }));
            }

            Invoke(new Action(() =>
            {
                fileListForm.RawFilesTableView.Select();
                fileListForm.RawFilesTableView.Invalidate(true);
            }));

            // Any exception from selecting the first row is caught, so the reload still returns
            // normally.
            if (rawfileTable != null)
            {
                try
                {
                    Invoke(new Action(() => fileListForm.RawFilesTableView.SetSelectedIndex(0)));
                }
                catch (Exception)
                {
                }
            }
        }

        /// <summary>
        /// Unlike ReloadFileListForm, this touches the view directly, so it has to run on the UI
        /// thread.
        /// </summary>
        private void RepaintRawFileTable()
        {
            _FileListForm.RawFilesTableView.Select();
            _FileListForm.RawFilesTableView.Invalidate(true);
        }

        /// <summary>
        /// InitCombinedData runs first, on the calling thread. Paths are queued under the same lock
        /// WorkOnLoadQueue takes. A map thread starts only if none is set or the last one has
        /// ended.
        /// </summary>
        internal void RawFileLoading(IList<string> fileNames)
        {
            var resultFolder = ServerSession.InitCombinedData(fileNames);

            lock (loadQueue)
            {
                foreach (var entry in fileNames) loadQueue.Enqueue(entry);
                if (loadMapThread == null || !loadMapThread.IsAlive)
                {
                    loadMapThread = new Thread(WorkOnLoadQueue);
                    loadMapThread.Start();
                }
            }

            // A result thread starts only when none is alive and the folder is non-empty. The
            // folder is passed as the thread's start argument.
            if (loadResultThread == null || !loadResultThread.IsAlive) if (!string.IsNullOrEmpty(resultFolder))
                {
                    loadResultThread = new Thread(SetResultTable);
                    loadResultThread.Start(resultFolder);
                }
        }

        public event EventHandler<string> LoadCombinedFolder;

        /// <summary>
        /// Runs on loadResultThread, so the folder arrives as object and anything but a string is
        /// ignored. LoadCombinedFolder handlers run on this background thread. loadCombinedFolder
        /// runs on the UI thread through Invoke, and this thread waits until it returns.
        /// </summary>
        private void SetResultTable(object obj)
        {
            if (!(obj is string combinedFolder)) return;
            LoadCombinedFolder?.Invoke(this, combinedFolder);

            if (loadCombinedFolder != null) Invoke(new Action(() => loadCombinedFolder.Invoke(combinedFolder)));
        }

        internal Action<string> loadCombinedFolder;
        public EventHandler<List<string>> DoWorkOnLoadQueue;
        internal Thread loadMapThread;
        internal Thread loadResultThread;

        public abstract void ShowMassLists();
        public abstract void HideMassLists();

        public abstract void SetViewerRanges(int fileIndex);
    }
}
