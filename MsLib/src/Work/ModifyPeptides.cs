/*
 * Applies variable modifications to the peptide list as a set of range tasks run on ncores
 * threads. Task i covers startInds[i] to endInds[i] in the folder. It also forwards the
 * calculation type and the runtime and profile flags to ModPepUtil.ApplyVariableModificationsImpl,
 * which receives them parsed from strings.
 */
using System;
using BaseLibS.Util;
using MsLib.Util;
using MsLib.Data.ModPep;
using QueueingSystem;
using MsLib.Util;

namespace MsLib.Work
{
    public class ModifyPeptides : MsLibWorkDispatcher
    {
        private readonly string folder;
        private readonly long[] startInds;
        private readonly long[] endInds;
        private readonly BaseLibS.Util.CalculationType calculationType;
        private readonly bool useDotNetCore;
        private readonly bool profile;

        /// <summary>
        /// The task count is startInds.Length, so endInds must have at least that many entries.
        /// </summary>
        public ModifyPeptides(string infoFolder, long[] startInds, long[] endInds, string folder, BaseLibS.Util.CalculationType calculationType, bool useDotNetCore, bool profile, int ncores)
            : base(ncores, startInds.Length, infoFolder, calculationType, useDotNetCore, profile)
        {
            this.folder = folder;
            this.startInds = startInds;
            this.endInds = endInds;
            this.calculationType = calculationType;
            this.useDotNetCore = useDotNetCore;
            this.profile = profile;
        }

        internal ModifyPeptides() { }

        public override void Calculation(string[] args, Responder responder)
        {
            // Enum.Parse accepts the calculation type as its name or number in text, and all seven
            // positions must stay in step with GetArguments.
            ModPepUtil.ApplyVariableModificationsImpl(args[0], long.Parse(args[1]), long.Parse(args[2]), int.Parse(args[3]), (BaseLibS.Util.CalculationType)Enum.Parse(typeof(BaseLibS.Util.CalculationType), args[4]), bool.Parse(args[5]), bool.Parse(args[6]));
        }

        protected override object[] GetArguments(int taskIndex)
        {
            return new object[] { folder, startInds[taskIndex], endInds[taskIndex], taskIndex, calculationType, useDotNetCore, profile };
        }

        protected override int Id
        {
            get { return taskModifyPeptides; }
        }

        protected override string MessagePrefix
        {
            get { return "Creating peptide list"; }
        }
    }
}
