using DorleRaLibS.Domains.Peptides.Basic;

namespace DorleRaCmd
{
    /// <summary>
    /// The command-line runner: runs the analysis of a parameter file (see CommandLine for the
    /// options).
    /// </summary>
    public static class Program
    {
        public static int Main(string[] args)
        {
            return DorleRaLibS.Base.CommandLine.Run(args, new WorkflowModel());
        }
    }
}
