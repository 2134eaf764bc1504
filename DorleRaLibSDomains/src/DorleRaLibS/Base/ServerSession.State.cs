using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Mail;
using System.Threading;
using BaseLibS.Table;
using DorleRaLibS.Domains.Peptides.Basic;
using DorleRaLibS.Graph;
using QueueingSystem;

namespace DorleRaLibS.Base
{
    /// <summary>
    /// The state of a desktop session: the workflow model, the raw-file table, the analysis run
    /// with its process table, and the viewer data. It lives as long as the process, so that every
    /// ServerSessionProxy, including one made for a single remote call, serves the same session.
    /// </summary>
    public partial class ServerSession
    {
        public static ServerSession Current { get; } = new ServerSession();

        /// <summary>
        /// A job of the running analysis and how far it got.
        /// </summary>
        private class Activity
        {
            public WorkDispatcher Job;
            public string Status = "waiting";
            public DateTime? Start, End;
        }

        private readonly DataTable2 fileTable = new DataTable2("Raw files");
        private readonly DataTable2 processTable = new DataTable2("Processes");
        private readonly List<Activity> activities = new List<Activity>();
        private bool showAllActivities;
        private volatile bool stopped;
        private WorkDispatcher runningJob;

        private ServerSession()
        {
            fileTable.AddColumn("File", 400, ColumnType.String);
            fileTable.AddColumn("Parameter group", 100, ColumnType.String);
            fileTable.AddColumn("Experiment", 100, ColumnType.String);
            processTable.AddColumn("Job", 300, ColumnType.String);
            processTable.AddColumn("Threads", 60, ColumnType.Integer);
            processTable.AddColumn("Status", 80, ColumnType.String);
            processTable.AddColumn("Start date", 130, ColumnType.String);
            processTable.AddColumn("End date", 130, ColumnType.String);
            processTable.AddColumn("Running time [min]", 100, ColumnType.Double);
        }

        public IWorkflowModel Wmodel { get; private set; }
        public bool IsExpress { get; set; }
        public bool IsDone { get; set; }
        public string Message { get; set; }
        public HeatMapData ViewerData { get; private set; } = new ShotgunViewerData();

        /// <summary>
        /// Starts the session afresh on the model: a new viewer, and the raw-file table holding the
        /// files of the model's parameters.
        /// </summary>
        public void Init(IWorkflowModel wmodel, bool isExpress)
        {
            Wmodel = wmodel;
            IsExpress = isExpress;
            ViewerData = new ShotgunViewerData();
            ClearRawFileTable();
            BasicParams p = wmodel.BasicParams;
            string[] files = p?.FilePaths ?? new string[0];
            for (int i = 0; i < files.Length; i++)
            {
                AddRawFile(files[i], p.ParamGroupIndices?[i] ?? 0, p.Experiments?[i] ?? "", p.Fractions?[i] ?? short.MaxValue,
                    wmodel.HasFractions, p.Ptms?[i] ?? false, wmodel.HasPtm, p.ReferenceChannel?[i] ?? "", wmodel.HasCommonChannel);
            }
        }

        public string GetTitle() => "DorleRa " + Wmodel?.Version;

        public DataTable2 GetFileTable() => fileTable;

        public DataTable2 GetProcessTable() => processTable;

        /// <summary>
        /// Adds a row to the raw-file table. The Fraction, PTM and Reference channels columns exist
        /// once a file is added with them; an unset fraction (short.MaxValue) stays empty.
        /// </summary>
        public void AddRawFile(string path, int group, string exp, short frac, bool hasFractions, bool ptm, bool hasPtm,
            string commonChannel, bool hasCommonChannel)
        {
            lock (fileTable)
            {
                if (hasFractions) fileTable.AddColumn("Fraction", 60, ColumnType.Integer);
                if (hasPtm) fileTable.AddColumn("PTM", 40, ColumnType.Flag);
                if (hasCommonChannel) fileTable.AddColumn("Reference channels", 100, ColumnType.String);
                DataRow2 row = fileTable.NewRow();
                row["File"] = path;
                row["Parameter group"] = "Group " + group;
                row["Experiment"] = exp ?? "";
                if (hasFractions) row["Fraction"] = frac == short.MaxValue ? (object) null : frac;
                if (hasPtm) row["PTM"] = ptm;
                if (hasCommonChannel) row["Reference channels"] = commonChannel ?? "";
                fileTable.AddRow(row);
            }
        }

        public void ClearRawFileTable()
        {
            lock (fileTable)
            {
                fileTable.Clear();
            }
        }

        /// <summary>
        /// Without fractions, the fractions of all files are cleared.
        /// </summary>
        public void NoFractions(bool hasFractions)
        {
            int col = fileTable.GetColumnIndex("Fraction");
            if (hasFractions || col < 0) return;
            foreach (DataRow2 row in fileTable.Rows)
            {
                row[col] = null;
            }
        }

        public string[] GetFilenames() => fileTable.Rows.Select(r => (string) r["File"]).ToArray();

        /// <summary>
        /// The files, and the combined folder beside the first of them.
        /// </summary>
        public IEnumerable<string> GetFilenames(out string combinedFolder)
        {
            string[] files = GetFilenames();
            combinedFolder = files.Length == 0 ? null : Path.Combine(Path.GetDirectoryName(files[0]), "combined");
            return files;
        }

        /// <summary>
        /// True when every raw file (or raw folder) of the table is there.
        /// </summary>
        public bool CheckIfFilesExist() => GetFilenames().All(f => File.Exists(f) || Directory.Exists(f));

        /// <summary>
        /// Moves the selected rows' files to the folder path, keeping their names.
        /// </summary>
        public void ChangeFolder(int[] sel, string path, IWorkflowModel wmodel)
        {
            foreach (int i in sel)
            {
                DataRow2 row = fileTable.GetRow(i);
                row["File"] = Path.Combine(path, Path.GetFileName((string) row["File"]));
            }
        }

        /// <summary>
        /// Reads an experimental design: a tab-separated file with a header line naming the columns
        /// Name (the raw file's name without extension), and optionally Fraction, Experiment and
        /// PTM. Returns a message naming the files that are not in the table, or null.
        /// </summary>
        public string ReadFromFile(string filename, bool hasFractions)
        {
            string[] lines = File.ReadAllLines(filename).Where(l => l.Trim().Length > 0).ToArray();
            string[] header = lines.Length == 0 ? new string[0] : lines[0].Split('\t').Select(h => h.Trim()).ToArray();
            int nameCol = Array.IndexOf(header, "Name");
            if (nameCol < 0) return "The file " + filename + " has no column 'Name'.";
            int fracCol = hasFractions ? Array.IndexOf(header, "Fraction") : -1;
            int expCol = Array.IndexOf(header, "Experiment");
            int ptmCol = Array.IndexOf(header, "PTM");
            if (fracCol >= 0) fileTable.AddColumn("Fraction", 60, ColumnType.Integer);
            if (ptmCol >= 0) fileTable.AddColumn("PTM", 40, ColumnType.Flag);
            var missing = new List<string>();
            foreach (string[] w in lines.Skip(1).Select(l => l.Split('\t')))
            {
                string Cell(int c) => c >= 0 && c < w.Length ? w[c].Trim() : "";
                DataRow2[] rows = fileTable.Rows.Where(r => Path.GetFileNameWithoutExtension((string) r["File"]) == Cell(nameCol)).ToArray();
                if (rows.Length == 0) missing.Add(Cell(nameCol));
                foreach (DataRow2 row in rows)
                {
                    if (expCol >= 0) row["Experiment"] = Cell(expCol);
                    if (fracCol >= 0) row["Fraction"] = short.TryParse(Cell(fracCol), out short f) ? (object) f : null;
                    if (ptmCol >= 0) row["PTM"] = bool.TryParse(Cell(ptmCol), out bool b) && b;
                }
            }
            return missing.Count == 0 ? null : "These files are not in the table: " + string.Join(", ", missing);
        }

        /// <summary>
        /// Writes the model's parameter file and runs the chosen jobs of its workflow (all with
        /// jobInds null) one after the other on a thread. Each job's progress shows in the process
        /// table; at the end IsDone is set, after a failure with the reason in Message, and an e-mail
        /// goes out when the parameters ask for one. Returns why the run could not start, or null.
        /// </summary>
        public string RunAnalysis(int numThreads, int[] jobInds, IWorkflowModel wmodel, string fileName, string password)
        {
            Wmodel = wmodel;
            BasicParams p = wmodel.BasicParams;
            List<WorkDispatcher> jobs;
            try
            {
                string mqparFile = p.ParameterFilename;
                wmodel.WriteParameterFile(mqparFile);
                jobs = wmodel.GetAllJobs(numThreads, mqparFile);
            }
            catch (Exception e)
            {
                return e.Message;
            }
            if (jobInds != null) jobs = jobInds.Select(i => jobs[i]).ToList();
            lock (activities)
            {
                activities.Clear();
                activities.AddRange(jobs.Select(j => new Activity {Job = j}));
            }
            UpdateProcessTable();
            stopped = false;
            IsDone = false;
            new Thread(() => Run(numThreads, p, fileName, password)) {IsBackground = true}.Start();
            return null;
        }

        private void Run(int numThreads, BasicParams p, string fileName, string password)
        {
            string error = null;
            foreach (Activity a in activities.ToArray())
            {
                if (stopped || error != null) break;
                a.Status = "running";
                a.Start = DateTime.Now;
                runningJob = a.Job;
                UpdateProcessTable();
                try
                {
                    var ws = new DorleRaWorkspace {numThreads = numThreads};
                    ws.SetJobs(new List<WorkDispatcher> {a.Job});
                    ws.Work(p.ProcessFolder);
                    a.Status = stopped ? "stopped" : "done";
                }
                catch (Exception e)
                {
                    a.Status = "failed";
                    error = a.Job.GetMessagePrefix().Trim() + ": " + e.Message;
                }
                a.End = DateTime.Now;
                UpdateProcessTable();
            }
            runningJob = null;
            if (stopped) return;
            if (p.SendEmail) SendEmail(p, fileName, password, error);
            if (error != null) Message = error;
            IsDone = true;
        }

        private void SendEmail(BasicParams p, string fileName, string password, string error)
        {
            try
            {
                using (var client = new SmtpClient(p.SmtpHost) {EnableSsl = true, Credentials = new NetworkCredential(p.EmailFromAddress, password)})
                {
                    client.Send(p.EmailFromAddress, p.EmailAddress, "DorleRa: " + fileName, error ?? "The analysis is done.");
                }
            }
            catch (Exception e)
            {
                Message = "Could not send the e-mail: " + e.Message;
            }
        }

        /// <summary>
        /// Stops the run: the running job is aborted and no further job starts.
        /// </summary>
        public void StopIt()
        {
            stopped = true;
            runningJob?.Abort();
            foreach (Activity a in activities.ToArray().Where(a => a.End == null))
            {
                a.Status = "stopped";
            }
            UpdateProcessTable();
        }

        /// <summary>
        /// With b, the process table lists the finished jobs too, else only those waiting or
        /// running.
        /// </summary>
        public void SetShowAllActivities(bool b)
        {
            showAllActivities = b;
            UpdateProcessTable();
        }

        private void UpdateProcessTable()
        {
            lock (processTable)
            {
                processTable.Clear();
                foreach (Activity a in activities.ToArray().Where(a => showAllActivities || a.End == null))
                {
                    DataRow2 row = processTable.NewRow();
                    row["Job"] = a.Job.GetMessagePrefix().Trim();
                    row["Threads"] = a.Job.Nthreads;
                    row["Status"] = a.Status;
                    row["Start date"] = a.Start?.ToString("s") ?? "";
                    row["End date"] = a.End?.ToString("s") ?? "";
                    row["Running time [min]"] = a.Start == null ? double.NaN : ((a.End ?? DateTime.Now) - a.Start.Value).TotalMinutes;
                    processTable.AddRow(row);
                }
            }
        }

        public void AbortViewerCalculations() => ViewerData.AbortViewerCalculations();
    }
}
