using System.Linq;
using DorleRaLibS.Domains.Peptides.Basic;

namespace DorleRaLibS.Domains.Peptides.Dependent
{
    public static class Utils
    {
        /// <summary>The indices of all raw files except the given one, in file order.</summary>
        public static int[] GetOtherFileIndices(int fileIndex, DorleRaParams param)
        {
            return Enumerable.Range(0, param.FilePaths.Length).Where(i => i != fileIndex).ToArray();
        }
    }
}
