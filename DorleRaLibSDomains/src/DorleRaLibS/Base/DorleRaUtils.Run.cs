/*
 * Routes a task to the work dispatcher of one analysis domain, chosen by a numeric software ID;
 * the task type, arguments and responder pass through unchanged.
 */
using System;
using BaseLibS.Util;

namespace DorleRaLibS.Base {
	public static partial class DorleRaUtils {
		/// <summary>
		/// IDs 0 to 7 are recognised; 4 returns without running anything, and any other value
		/// throws before a task starts.
		/// </summary>
		public static void Run(int softwareId, int taskType, string[] args, Responder responder)
		{
			switch (softwareId)
			{
				case 0:
					Domains.Peptides.Work.DorleRaWorkDispatcherUtil.PerformTask(taskType, args, responder);
					break;
				case 1:
					Domains.TopDown.Work.DorleRaTdWorkDispatcher.PerformTask(taskType, args, responder);
					break;
				case 2:
					Domains.Metabolites.Work.DorleRaMWorkDispatcher.PerformTask(taskType, args, responder);
					break;
				case 3:
					MsLib.Work.MsLibWorkDispatcher.PerformTask(taskType, args, responder);
					break;
				case 4:
					break;
				case 5:
					Domains.Lipids.Work.DorleRaLWorkDispatcher.PerformTask(taskType, args, responder);
					break;
				case 6:
					Domains.Brain.Work.DorleRaBWorkDispatcher.PerformTask(taskType, args, responder);
					break;
				case 7:
					Domains.Ngs.Work.DorleRaNWorkDispatcher.PerformTask(taskType, args, responder);
					break;
				default:
					throw new Exception("Unknown software ID.");
			}
		}
	}
}
