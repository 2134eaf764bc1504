using BaseLibS.Util;

namespace DorleRaLibS.Domains.Metabolites.Work
{
    /// <summary>
    /// Matches the features of all runs of one charge per task, from charge 1 to maxCharge; each
    /// task writes the mass lists of its charge to a temporary file of its own.
    /// </summary>
    internal class BetweenRunsMatchM : DorleRaMWorkDispatcher
    {
        private readonly string combinedFolder;
        private readonly string mqparFile;

        internal BetweenRunsMatchM(int nThreads, string infoFolder, string combinedFolder, int maxCharge, string mqparFile, CalculationType calculationType, bool dotNetCore, bool profile)
            : base(nThreads, maxCharge, infoFolder, calculationType, dotNetCore, profile)
        {
            this.combinedFolder = combinedFolder;
            this.mqparFile = mqparFile;
        }

        internal BetweenRunsMatchM()
        {
        }

        public override void Calculation(string[] args, Responder responder)
        {
            Matching.BetweenRunsMatchingM.Match(args[0], args[1], int.Parse(args[2]));
        }

        protected override object[] GetArguments(int taskIndex)
        {
            return new object[] { combinedFolder, mqparFile, taskIndex + 1 };
        }

        protected override int Id
        {
            get { return 7; }
        }

        protected override string MessagePrefix
        {
            get { return "Matching between runs"; }
        }
    }
}
