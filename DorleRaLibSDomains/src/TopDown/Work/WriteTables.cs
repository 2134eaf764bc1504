/*
 * Writes the isotopic cluster tables for all raw files as one task, by loading the parameter file
 * and calling TableUtilsTd.WriteTables.
 */
using BaseLibS.Util;
using DorleRaLibS.Base;
using DorleRaLibS.Domains.TopDown.Basic;
using DorleRaLibS.Domains.TopDown.Table;
using QueueingSystem;

namespace DorleRaLibS.Domains.TopDown.Work
{
	public class WriteTables : DorleRaTdWorkDispatcher
	{
		private readonly ExecutionParams _executionParams;

		/// <summary>
		/// The task count is fixed at 1 because one call covers every raw file.
		/// </summary>
		public WriteTables(ExecutionParams epar)
            : base(
                epar.Nthreads, 1, epar.InfoFolder, epar.CalculationType, epar.UseDotNetCore,
                epar.ProfilePerformance)
        {
			_executionParams = epar;
		}

		public WriteTables()
		{
		}

		public override void Calculation(string[] args, Responder responder)
		{
			DorleRaTdParameters parameters = DorleRaTdParameters.Load(args[0]);
			// The base folder from the arguments replaces the loaded value before any paths are
			// used.
			parameters.GlobalBaseFolder = args[1];
			TableUtilsTd.WriteTables(parameters);
		}

		protected override object[] GetArguments(int taskIndex)
		{
			// taskIndex is not passed on, since the single task handles all files.
			return new object[]{_executionParams.ParameterFile, _executionParams.GlobalBaseFolder};
		}

		protected override int Id
		{
			get { return (int) TaskType.TaskWriteTables; }
		}

		protected override string MessagePrefix
		{
			get { return "Writing tables"; }
		}
	}
}
