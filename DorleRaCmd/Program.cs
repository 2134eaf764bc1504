using System.Linq;
using DorleRaLibS.Base;
using DorleRaLibS.Domains.Metabolites.Basic;
using DorleRaLibS.Domains.Peptides.Basic;
using DorleRaLibS.Domains.TopDown.Basic;

namespace DorleRaCmd
{
    /// <summary>
    /// The command-line runner: runs the analysis of a parameter file (see CommandLine for the
    /// options), a peptide analysis unless the first argument is --metabolites or --topdown.
    /// </summary>
    public static class Program
    {
        public static int Main(string[] args)
        {
            string kind = args.Length > 0 ? args[0] : null;
            if (kind == "--metabolites" || kind == "--topdown")
            {
                IWorkflowModel model = kind == "--metabolites" ? (IWorkflowModel)new WorkflowModelM() : new WorkflowModelTd();
                return DorleRaLibS.Base.CommandLine.Run(args.Skip(1).ToArray(), model);
            }
            return DorleRaLibS.Base.CommandLine.Run(args, new WorkflowModel());
        }
    }
}
