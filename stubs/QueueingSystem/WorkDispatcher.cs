// Stand-in for the QueueingSystem job dispatcher: runs a job's tasks on threads here or in task-runner processes.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using BaseLibS.Util;

namespace QueueingSystem
{
	/// <summary>
	/// A job of NTasks tasks. With CalculationType.Local they run one after the other in the calling
	/// thread; otherwise at most Nthreads run at a time, on threads of this process (Thread) or each
	/// in its own task-runner process (ExternalProcess), which gets
	/// infoFolder, message prefix, task index, comment, internal threads and profile flag at
	/// positions 0 to 5, Id at 6, SoftwareId at 7 and GetArguments(i) from 8 on, and sends its
	/// comments back as lines on its standard output. Either way Calculation receives the
	/// arguments as invariant-culture strings.
	/// </summary>
	public abstract class WorkDispatcher
	{
		private readonly Func<int> nTasks;
		private readonly int numInternalThreads;
		private readonly string infoFolder;
		private readonly CalculationType calculationType;
		private readonly bool dotNetCore;
		private readonly bool profile;
		private static readonly object commentLock = new object();
		private volatile bool aborted;
		private readonly List<Process> processes = new List<Process>();

		public int Nthreads { get; }
		public int NTasks => nTasks();

		protected WorkDispatcher(int nThreads, int nTasks, string infoFolder, CalculationType calculationType,
			bool dotNetCore, bool profile, int numInternalThreads = 1)
			: this(nThreads, () => nTasks, infoFolder, calculationType, dotNetCore, profile, numInternalThreads)
		{
		}

		protected WorkDispatcher(int nThreads, Func<int> nTasks, string infoFolder, CalculationType calculationType,
			bool dotNetCore, bool profile, int numInternalThreads = 1)
		{
			Nthreads = nThreads;
			this.nTasks = nTasks;
			this.infoFolder = infoFolder;
			this.calculationType = calculationType;
			this.dotNetCore = dotNetCore;
			this.profile = profile;
			this.numInternalThreads = numInternalThreads;
		}

		/// <summary>
		/// Runs one task from its arguments; called in the process that runs the task.
		/// </summary>
		public abstract void Calculation(string[] args, Responder responder);
		protected abstract object[] GetArguments(int taskIndex);
		protected abstract int Id { get; }
		protected abstract string MessagePrefix { get; }
		protected abstract int SoftwareId { get; }
		protected virtual string GetComment(int taskIndex) => "";
		private const string Executable = "DorleRaTaskCore.exe";
		/// <summary>
		/// The task runner started with dotnet when the job runs under .NET Core.
		/// </summary>
		protected virtual string ExecutableCore => "DorleRaTaskCore.dll";
		/// <summary>
		/// How many of the job's threads one task takes; at most Nthreads.
		/// </summary>
		public virtual int GetNumInternalThreads(int taskIndex) => numInternalThreads;
		/// <summary>
		/// Whether a partial run may start at this job.
		/// </summary>
		public virtual bool IsFallbackPosition => true;
		public string GetMessagePrefix() => MessagePrefix;

		/// <summary>
		/// Runs all tasks and returns when they are done. After a task fails no further task starts,
		/// and the failures are thrown together once the running ones have ended.
		/// </summary>
		public void Start()
		{
			if (calculationType == CalculationType.Local)
			{
				for (var i = 0; i < NTasks && !aborted; i++) RunTask(i);
				return;
			}
			var threads = Math.Max(1, Nthreads);
			var free = threads;
			var lk = new object();
			var errors = new ConcurrentQueue<string>();
			var running = new List<Thread>();
			for (var i = 0; i < NTasks && errors.IsEmpty && !aborted; i++)
			{
				var taskIndex = i;
				var need = Math.Min(Math.Max(1, GetNumInternalThreads(i)), threads);
				lock (lk)
				{
					while (free < need) Monitor.Wait(lk);
					free -= need;
				}
				var t = new Thread(() =>
				{
					try
					{
						RunTask(taskIndex);
					}
					catch (Exception e)
					{
						errors.Enqueue(MessagePrefix + " " + (GetComment(taskIndex) + " ").TrimStart() + "(task " + taskIndex + "): " + e.Message);
					}
					finally
					{
						lock (lk)
						{
							free += need;
							Monitor.PulseAll(lk);
						}
					}
				});
				running.Add(t);
				t.Start();
			}
			foreach (var t in running) t.Join();
			if (!errors.IsEmpty) throw new Exception(string.Join(Environment.NewLine, errors));
		}

		/// <summary>
		/// Stops the job: no further task starts, and the running task-runner processes are killed.
		/// </summary>
		public void Abort()
		{
			aborted = true;
			lock (processes)
			{
				foreach (var p in processes)
				{
					try { p.Kill(); } catch (InvalidOperationException) { }
				}
			}
		}

		private void RunTask(int taskIndex)
		{
			var args = GetArguments(taskIndex).Select(ToArg).ToArray();
			var responder = new Responder(comment => WriteComment(taskIndex, comment));
			if (calculationType != CalculationType.ExternalProcess)
			{
				Calculation(args, responder);
				return;
			}
			var dir = Path.GetDirectoryName(typeof(WorkDispatcher).Assembly.Location);
			var all = new[]
			{
				infoFolder ?? "", MessagePrefix, taskIndex.ToString(), GetComment(taskIndex),
				GetNumInternalThreads(taskIndex).ToString(), profile.ToString(), Id.ToString(), SoftwareId.ToString()
			}.Concat(args).ToList();
			string program;
			// Under .NET Core only when its task runner is installed beside the program.
			if (dotNetCore && File.Exists(Path.Combine(dir, ExecutableCore)))
			{
				program = "dotnet";
				all.Insert(0, Path.Combine(dir, ExecutableCore));
			}
			else if (Environment.OSVersion.Platform == PlatformID.Unix)
			{
				program = "mono";
				all.Insert(0, Path.Combine(dir, Executable));
			}
			else
			{
				program = Path.Combine(dir, Executable);
			}
			var info = new ProcessStartInfo(program, string.Join(" ", all.Select(Quote)))
			{
				UseShellExecute = false, CreateNoWindow = true, RedirectStandardOutput = true, RedirectStandardError = true
			};
			using (var p = Process.Start(info))
			{
				lock (processes) processes.Add(p);
				var error = p.StandardError.ReadToEndAsync();
				string line;
				while ((line = p.StandardOutput.ReadLine()) != null)
				{
					responder.Comment(line);
				}
				p.WaitForExit();
				lock (processes) processes.Remove(p);
				if (aborted) return;
				if (p.ExitCode != 0) throw new Exception("task runner exited with code " + p.ExitCode + ": " + error.Result.Trim());
			}
		}

		/// <summary>
		/// Appends a task's comment to comments.txt in the info folder, when there is one.
		/// </summary>
		private void WriteComment(int taskIndex, string comment)
		{
			if (string.IsNullOrEmpty(infoFolder)) return;
			lock (commentLock)
			{
				Directory.CreateDirectory(infoFolder);
				File.AppendAllText(Path.Combine(infoFolder, "comments.txt"),
					DateTime.Now.ToString("s") + "\t" + MessagePrefix + "\t" + taskIndex + "\t" + comment + Environment.NewLine);
			}
		}

		/// <summary>
		/// Numbers in invariant culture, doubles and floats in round-trip form.
		/// </summary>
		private static string ToArg(object o) =>
			o is IFormattable f ? f.ToString(o is double || o is float ? "R" : null, CultureInfo.InvariantCulture) : o?.ToString() ?? "";

		/// <summary>
		/// Quotes an argument so that the started program receives it unchanged: in single quotes
		/// for mono on Unix, which splits a command line as a shell does, else by the Windows rules.
		/// </summary>
		private static string Quote(string arg)
		{
			if (Environment.OSVersion.Platform == PlatformID.Unix) return "'" + arg.Replace("'", "'\\''") + "'";
			if (arg.Length > 0 && arg.IndexOfAny(new[] {' ', '\t', '"'}) < 0) return arg;
			var sb = new StringBuilder("\"");
			var backslashes = 0;
			foreach (var c in arg)
			{
				if (c == '\\')
				{
					backslashes++;
					continue;
				}
				sb.Append('\\', c == '"' ? 2 * backslashes + 1 : backslashes).Append(c);
				backslashes = 0;
			}
			return sb.Append('\\', 2 * backslashes).Append('"').ToString();
		}
	}
}
