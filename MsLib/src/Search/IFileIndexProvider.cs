/*
 * Maps an experiment name to a set of file indices, plus a NoPtm variant.
 */
using System.Collections.Generic;

namespace MsLib.Search
{
    public interface IFileIndexProvider
    {
        HashSet<int> GetFileIndices(string exp);
        HashSet<int> GetFileIndicesNoPtm(string exp);
    }
}
